/*
 * Pairs an event's backing delegate field with its EventArgs type so that the event can be raised
 * by reflection. The constructor rejects a null field or type. Invoke reads the delegate stored in
 * that field on the sender object, builds a new args instance from the given values, and calls the
 * delegate with the sender and those args. Dispose clears both references.
 */
using System;
using System.Reflection;

namespace Valdano.Replication
{
    public class ReplicatedEventInfo: IDisposable
    {
        private FieldInfo _fieldInfo;
        private Type _eventArgsType;

        internal ReplicatedEventInfo(FieldInfo fieldInfo, Type eventArgsType)
        {
            if (fieldInfo == null)
            {
                throw new ArgumentNullException("given fieldInfo is null");
            }
            if (eventArgsType == null)
            {
                throw new ArgumentNullException("given eventArgsType is null");
            }

            _eventArgsType = eventArgsType;
            _fieldInfo = fieldInfo;
        }

        ~ReplicatedEventInfo()
        {
            Dispose(false);
        }

        private void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                _fieldInfo = null;
                _eventArgsType = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Invoke(object sender, object[] args)
        {
            // The field holds null when no handler is subscribed, and then nothing is raised.
            Delegate eventDelegate = (Delegate)FieldInfo.GetValue(sender);

            if (eventDelegate != null)
            {
                // Activator.CreateInstance picks the args constructor whose parameters match args.
                // For example, { 5 } needs a constructor that takes one int-compatible parameter,
                // and a MissingMethodException is thrown otherwise.
                eventDelegate.DynamicInvoke(new object[] { sender, Activator.CreateInstance(_eventArgsType, args) });
            }
        }

        public FieldInfo FieldInfo
        {
            get
            {
                return _fieldInfo;
            }
        }

        public Type EventArgsType
        {
            get
            {
                return _eventArgsType;
            }
        }

    }
}
