using System;

namespace Valdano.Utility.Log
{
    /// <summary>
    ///     Provides an object that contains information about the message that has been logged
    /// </summary>
    /// <remarks>Also supplies a ToString override</remarks>
    public sealed class LogEventArgs : EventArgs, IDisposable
    {
        #region Variables
        private string _msg;
        private MessageLevel _level;
        private string _fileName;
        private string _lineNumber;
        /// <summary>
        /// Captured once, when the object is created, in local time. It records when the message
        /// was logged, not when it is read.
        /// </summary>
        private DateTime _eventTime = DateTime.Now;
        #endregion

        #region Constructors
        /// <summary>
        /// A default empty constructor (prevent <summary>LogEventArgs</summary> default construction )
        /// </summary>
        private LogEventArgs() { }

        /// <summary>
        /// Constructs a custom <paramref name="msg"/> with a <paramref name="lvl"/> (MessageLevel)
        /// </summary>
        /// <param name="msg">The message to log</param>
        /// <param name="lvl">The MessageLevel of the message</param>
        internal LogEventArgs(string msg, MessageLevel lvl)
        {
            _msg = msg;
            _level = lvl;
        } 

        /// <param name="msg">The message to log</param>
        /// <param name="lvl">The MessageLevel of the message</param>
        /// <param name="fileName">The file name from where the message was generated</param>
        /// <param name="lineNumber">The line number in the sourcecode where the message was generated</param>
        internal LogEventArgs(string msg, MessageLevel lvl, string fileName, string lineNumber)
        {
            _msg = msg;
            _level = lvl;
            _fileName = fileName;
            _lineNumber = lineNumber;
        }
        #endregion

        #region Destructor
        /// <summary>
        /// Dispose unmanaged resources before final release
        /// </summary>
        ~LogEventArgs()
        {
            Dispose(false);
        }
        #endregion

        #region IDisposable Members
        /// <summary>
        /// Public dispose - no args
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Private dispose that does the work of properly disposing off the unmanaged resources
        /// </summary>
        private void Dispose(bool isDisposing)
        {
            // Fields are cleared only on an explicit Dispose. Afterwards Message, FileName and
            // LineNumber return null, while Level and EventTime keep their values.
            if (isDisposing)
            {
                _fileName = null;
                _lineNumber = null;
                _msg = null;
                _fileName = null;
            }
        }
        #endregion

        #region Properties
        public string LineNumber
        {
            get { return _lineNumber; }
        }

        public string FileName
        {
            get { return _fileName; }
        }

        public DateTime EventTime
        {
            get { return _eventTime; }
        }

        public MessageLevel Level
        {
            get { return _level; }
        }

        public string Message
        {
            get { return _msg; }
        }
        #endregion

        #region ToString()
        public override string ToString()
        {
            // The time uses the current culture's default DateTime format.
            string timeStamp = string.Format("<{0}>: ", _eventTime.ToString());
            // Starts as null. Appending a string to null yields just that string, so file
            // "Main.cs" and line "42" give "Main.cs(42)", and a line alone gives "(42)".
            string file = null;

            if (!String.IsNullOrEmpty(_fileName))
                file += _fileName;

            if (!String.IsNullOrEmpty(_lineNumber))
                file += string.Format("({0})", _lineNumber);

            // With a location: "<time>: [Error] [Main.cs(42)]: text". Without one, the bracketed
            // location is left out: "<time>: [Error]: text".
            if (!String.IsNullOrEmpty(file))
                return string.Format("{0}[{1}] [{2}]: {3}", timeStamp, _level.ToString(), file, _msg);

            return string.Format("{0}[{1}]: {2}", timeStamp, _level.ToString(), _msg);
        }
        #endregion
    }
}
