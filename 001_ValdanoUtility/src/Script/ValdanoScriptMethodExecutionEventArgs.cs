using System;

namespace Valdano.Utility.Script
{
    /// <summary>
    /// Carries one script command call to handlers, once before it runs and once when it completes.
    /// </summary>
    public sealed class ValdanoScriptMethodExecutionEventArgs : EventArgs, IDisposable
    {
        public enum MethodState 
        {
            BeforeExecution,
            ExecutionComplete
        }

        /// <summary>
        /// Gets or sets the name of the method.
        /// </summary>
        /// <value>The name of the method.</value>
        private string _methodName;
        /// <summary>
        /// Whether the script command is about to execute or has completed
        /// </summary>
        private MethodState _eventType;
        /// <summary>
        /// Result of the command; stays null until set.
        /// </summary>
        private object _returnObject;
        /// <summary>
        /// If the script command succeeded or not, true is success, false otherwise
        /// </summary>
        private bool _success;

        private ValdanoScriptCommand _command;

        /// <summary>
        /// A new instance reports BeforeExecution and Success false until the properties are set.
        /// </summary>
        public ValdanoScriptMethodExecutionEventArgs() { }

        ~ValdanoScriptMethodExecutionEventArgs()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only drops references so that a held args object no longer keeps the command and its
        /// result alive. There is nothing unmanaged to free, so the finalizer path does nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                _methodName = null;
                _returnObject = null;
                _command = null;
            }
        }

        public ValdanoScriptCommand Command { get { return _command; } set { _command = value; } }

        /// <summary>
        /// Gets or sets the name of the method.
        /// </summary>
        /// <value>The name of the method.</value>
        public string MethodName { get { return _methodName; } set { _methodName = value; } }
        /// <summary>
        /// Gets or sets whether the script command is about to execute or has completed.
        /// </summary>
        /// <value>The execution state of the method.</value>
        public MethodState EventType { get { return _eventType; } set { _eventType = value; } }
        public object ReturnObject { get { return _returnObject; } set { _returnObject = value; } }
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ValdanoScriptMethodExecutionEventArgs"/> is success.
        /// </summary>
        /// <value><c>True</c> if success; otherwise, <c>false</c>.</value>
        public bool Success { get { return _success; } set { _success = value; } }
    }
}
