using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Valdano.Utility.Log
{
    /// <summary>
    /// The process-wide log. Messages at or above MinimumMessageLevel are written, while the log
    /// is started, to LogFileName (when WriteToFile) and to an attached debugger (when
    /// WriteToDebugger); Listeners receive every such message as well.
    /// </summary>
    public static class Logging
    {
        private static readonly object _sync = new object();
        private static StreamWriter _writer;
        private static bool _started;
        private static MessageLevel _minimumMessageLevel = MessageLevel.Warning;
        private static string _logFileName;

        /// <summary>
        /// Handed each message that is logged.
        /// </summary>
        public static event SyncLogMessageDelegate Listeners;

        public static MessageLevel MinimumMessageLevel
        {
            get { return _minimumMessageLevel; }
            set { _minimumMessageLevel = value; }
        }

        /// <summary>
        /// Defaults to the entry program's name with ".log" in its folder.
        /// </summary>
        public static string LogFileName
        {
            get
            {
                if (String.IsNullOrEmpty(_logFileName))
                {
                    string program = Process.GetCurrentProcess().MainModule.FileName;
                    System.Reflection.Assembly entry = System.Reflection.Assembly.GetEntryAssembly();
                    if (entry != null)
                        program = entry.Location;
                    return Path.ChangeExtension(program, ".log");
                }
                return _logFileName;
            }
            set { _logFileName = value; }
        }

        public static bool WriteToFile { get; set; }

        public static bool WriteToDebugger { get; set; }

        /// <summary>
        /// Log clients over TCP are not served; the setting is kept for the callers that set it.
        /// </summary>
        public static bool AllowTcpClients { get; set; }

        /// <summary>
        /// While started, exceptions that nothing caught are logged.
        /// </summary>
        public static bool CatchExceptions { get; set; }

        /// <summary>
        /// With CatchExceptions, an uncaught exception is also shown to the user.
        /// </summary>
        public static bool ShowExceptionErrorReport { get; set; }

        /// <summary>
        /// Records the file and line of the code that logged each message.
        /// </summary>
        public static bool DisplayCallingMethod { get; set; }

        public static bool Started
        {
            get { return _started; }
        }

        public static void Start()
        {
            lock (_sync)
            {
                if (_started)
                    return;
                if (WriteToFile)
                {
                    _writer = new StreamWriter(new FileStream(LogFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                    _writer.AutoFlush = true;
                }
                if (CatchExceptions)
                    AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
                _started = true;
            }
        }

        public static void Stop()
        {
            lock (_sync)
            {
                if (!_started)
                    return;
                AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
                if (_writer != null)
                {
                    _writer.Dispose();
                    _writer = null;
                }
                _started = false;
            }
        }

        public static void Add(string message)
        {
            Add(message, MessageLevel.Informational);
        }

        public static void Add(Exception exception)
        {
            Add(exception.ToString(), MessageLevel.Exception);
        }

        public static void Add(string message, MessageLevel level)
        {
            if (!_started || level < _minimumMessageLevel)
                return;

            LogEventArgs entry;
            if (DisplayCallingMethod)
            {
                StackFrame caller = FindCaller();
                entry = new LogEventArgs(message, level, caller == null ? null : caller.GetFileName(),
                    caller == null ? null : caller.GetFileLineNumber().ToString());
            }
            else
            {
                entry = new LogEventArgs(message, level);
            }

            string line = entry.ToString();
            lock (_sync)
            {
                if (_writer != null)
                    _writer.WriteLine(line);
            }
            if (WriteToDebugger && Debugger.IsLogging())
                Debugger.Log((int)level, level.ToString(), line + Environment.NewLine);

            SyncLogMessageDelegate listeners = Listeners;
            if (listeners != null)
                listeners(entry);
        }

        /// <summary>
        /// Logs the version resource of a loaded file.
        /// </summary>
        public static void AddDebugFileVersionInformation(string name, FileVersionInfo info)
        {
            Add(String.Format("{0}: {1} {2} ({3})", name, info.FileName, info.FileVersion, info.ProductVersion), MessageLevel.Debug);
        }

        private static StackFrame FindCaller()
        {
            StackTrace trace = new StackTrace(true);
            foreach (StackFrame frame in trace.GetFrames())
            {
                if (frame.GetMethod().DeclaringType != typeof(Logging))
                    return frame;
            }
            return null;
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception exception = e.ExceptionObject as Exception;
            if (exception == null)
                return;
            Add(exception);
            if (ShowExceptionErrorReport)
                MessageBox.Show(exception.ToString(), "Unhandled exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
