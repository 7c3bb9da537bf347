/*
 * Event data that carries the enum value identifying an invoked method, exposed read-only once
 * constructed.
 */
namespace Valdano.Replication
{
    using System;

    public class ReplicationMethodInvoked : EventArgs
    {
        #region Internal Constructors
        private Enum _methodEnum;

        /// <summary>
        /// Internal, so only code in this assembly can create instances.
        /// </summary>
        internal ReplicationMethodInvoked(Enum methodEnum)
        {
            this._methodEnum = methodEnum;
        }
        #endregion
        #region Properties

        public Enum MethodEnum { 
            get { return this._methodEnum; }
        }

        #endregion
    }
}
