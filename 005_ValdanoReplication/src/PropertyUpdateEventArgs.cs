/*
 * Holds a property's enum identifier and its new value as event arguments, and can only be created
 * inside its own assembly. An explicit Dispose clears both references once, after which both
 * properties return null. The finalizer passes false and so clears nothing.
 */
using System;
using Valdano.Utility;
using Valdano.Utility.Log;

namespace Valdano.Replication
{
    public class PropertyUpdateEventArgs: EventArgs, IDisposable
    {
        private bool _alreadyDisposed = false;

        private Enum _propertyIdentifier;
        private object _propertyValue;

        internal PropertyUpdateEventArgs(Enum propertyIdentifier, object propertyValue)
        {
            _propertyIdentifier = propertyIdentifier;
            _propertyValue = propertyValue;
        }

        ~PropertyUpdateEventArgs()
        {
            Dispose(false);
        }
        protected virtual void Dispose(bool isDisposing)
        {
            if (_alreadyDisposed)
            {
                return;
            }
            if (isDisposing)
            {
                // Set only on the explicit Dispose path, so a repeated Dispose returns early.
                _alreadyDisposed = true;

                _propertyIdentifier = null;
                _propertyValue = null;
            }

        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public object PropertyValue
        {
            get
            {
                return _propertyValue;
            }
        }

        public Enum PropertyIdentifier
        {
            get
            {
                return _propertyIdentifier;
            }
        }
    }
}
