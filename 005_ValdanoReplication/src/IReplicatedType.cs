using Valdano.Utility;
using Valdano.Utility.Log;

namespace Valdano.Replication
{
    /// <summary>
    /// This abstract class defines a type that can be passed via the replication system.
    /// </summary>
    public abstract class IReplicatedType
    {
        /// <summary>
        /// FromBytes must accept exactly what ToBytes produces, so a value survives the trip
        /// between processes.
        /// </summary>
        public abstract byte[] ToBytes();

        public abstract void FromBytes( byte[] bytes);
    }
}
