using System;

namespace Valdano.Replication
{
    /// <summary>
    ///     This class provides a mechanism for implementing replicated EventArgs objects.
    /// </summary>
    public abstract class ReplicationEventArgs : ReplicationBase
    {

        private bool _alreadyDisposed = false;
        /// <summary>
        ///     The default constructor for this class.
        /// </summary>
        protected ReplicationEventArgs()
            : base()
        {
        }

        /// <summary>
        ///     Disposes of the internal resources of this class.  Repeated calls are ignored.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            // The flag is set before the base call, so base disposal runs at most once per
            // instance, even when Dispose is re-entered.
            if (this._alreadyDisposed) {return;}
            this._alreadyDisposed = true;
            
            base.Dispose(isDisposing);
        }
    }
}
