namespace Valdano.Replication
{
    using System;

    /// <summary>
    /// Holds one pending call's target, arguments and outcome; every field stays at its default
    /// until set through the properties.
    /// </summary>
    internal class ReplicationInvokeRequest : EventArgs, IDisposable
    {
        private Type _returnType;
        private Guid _enumIdentifier = Guid.Empty;
        private bool _forceBlocking;
        private Object[] _parameters;
        private ReplicationBase _baseObject;
        private object _returnObject;
        private Enum _methodEnum;
        private ReplicationInvocationRequest _request;
        private bool _timedOut;

        #region Constructor/Destructor

        /// <summary>
        ///     Default Constructor.  Properties must be populated manually after construction.
        /// </summary>
        internal ReplicationInvokeRequest ()
        {
        }

        /// <summary>
        ///     Finalizing destructor.  Usually the object will have already been deterministically destroyed by
        ///     calling <see cref="Dispose()" />.
        /// </summary>
        ~ReplicationInvokeRequest ()
        {
            // Passes false so the finalizer leaves the fields alone; only an explicit Dispose()
            // clears them.
            this.Dispose(false);
        }

        /// <summary>
        ///     Our own proper implementation of Dispose that releases the references held by this request.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                // Dropping these references lets the target, arguments and result be collected
                // even while this request is still reachable.
                _baseObject = null;
                _parameters = null;
                _returnObject = null;
                _returnType = null;
            }
        }

        /// <summary>
        ///     Public-facing Dispose function for this class.  Calls the <see cref="Dispose(bool)" /> function to
        ///     execute our disposal logic and removes the object from the finalizer queue.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // Cleanup has already run, so the finalizer is skipped; calling Dispose() again only
            // clears the same fields again.
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Properties

        public Type ReturnType
        {
            get { return this._returnType; }
            set { _returnType = value; }
        }

        public ReplicationInvocationRequest Request
        {
            get { return this._request; }
            set { _request = value; }
        }

        public Guid EnumGuidIdentifier
        {
            get { return this._enumIdentifier; }
            set { _enumIdentifier = value; }
        }

        public Enum MethodEnum
        {
            get { return this._methodEnum; }
            set { _methodEnum = value; }
        }

        public Object[] Parameters
        {
            get { return this._parameters; }
            set { _parameters = value; }
        }

        public Boolean ForceBlocking
        {
            get { return this._forceBlocking; }
            set { _forceBlocking = value; }
        }

        public ReplicationBase BaseObject
        {
            get { return this._baseObject; }
            set { _baseObject = value; }
        }

        public object ReturnObject
        {
            get { return this._returnObject; }
            set { _returnObject = value; }
        }

        /// <summary>
        /// Set independently of ReturnObject; nothing in this class ties the two together.
        /// </summary>
        public Boolean TimedOut
        {
            get { return this._timedOut; }
            set { _timedOut = value; }
        }
        #endregion
    }
}
