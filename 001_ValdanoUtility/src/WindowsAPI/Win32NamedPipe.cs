using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// A one-way named pipe, built on System.IO.Pipes (a Unix domain socket under Mono). An object
    /// either listens and reads (CreatePipe) or connects and writes (ConnectToPipe, Write, Close).
    /// The pipe carries a byte stream: each writer's data reaches DataAvailable whole and in
    /// order, and the data of two writers is never mixed, because the writers are delivered one
    /// after another, in the order they connected, each until it closes.
    /// </summary>
    public class Win32NamedPipe : IDisposable
    {
        private const int ReadBufferSize = 8192;
        /// <summary>
        /// A pipe that exists but does not accept a connection within this time is reported as
        /// an Error, so the caller may try again.
        /// </summary>
        private const int ConnectTimeout = 100;

        private readonly string _pipeName;
        private volatile Win32PipeState _pipeState = Win32PipeState.Unknown;
        private volatile bool _waitingForConnection;
        private volatile bool _alreadyDisposed;

        private NamedPipeServerStream _listeningStream;
        private List<NamedPipeServerStream> _connectedStreams = new List<NamedPipeServerStream>();
        /// <summary>
        /// Writers are numbered as they connect; _deliveringWriter is the number of the one whose
        /// data is delivered now, from its first read until it closes.
        /// </summary>
        private readonly object _turnLock = new object();
        private long _connectedWriters;
        private long _deliveringWriter;

        private NamedPipeClientStream _writeStream;
        private object _writeLock = new object();
        private bool _writeFailed;

        #region events

        public event EventHandler<FileDataEventArgs> DataAvailable;
        /// <summary>
        /// A writer connected to this listening pipe has closed its end.
        /// </summary>
        public event EventHandler PipeBrokenEvent;
        /// <summary>
        /// The reader of this writing pipe has gone; it is found at the next Write.
        /// </summary>
        public event EventHandler PipeClosed;

        #endregion

        public Win32NamedPipe(string pipeName)
        {
            _pipeName = pipeName;
        }

        #region properties

        public Win32PipeState PipeState
        {
            get { return _pipeState; }
        }

        /// <summary>
        /// True while the listening pipe waits for a writer to connect.
        /// </summary>
        public bool WaitingForConnection
        {
            get { return _waitingForConnection; }
        }

        #endregion

        #region listening / reading

        /// <summary>
        /// Creates the pipe and accepts writers one after another on a background thread. The
        /// next instance is created before the connected one is handed on, because writers that
        /// connect while no instance exists are lost.
        /// </summary>
        public void CreatePipe()
        {
            _pipeState = Win32PipeState.Creating;
            try
            {
                _listeningStream = NewServerStream();
            }
            catch (Exception)
            {
                _pipeState = Win32PipeState.InternalError;
                return;
            }
            _pipeState = Win32PipeState.Created;
            Thread listenThread = new Thread(ListenThread);
            listenThread.IsBackground = true;
            listenThread.Name = "Win32NamedPipe " + _pipeName;
            listenThread.Start();
        }

        private NamedPipeServerStream NewServerStream()
        {
            return new NamedPipeServerStream(_pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        private void ListenThread()
        {
            try
            {
                while (!_alreadyDisposed)
                {
                    NamedPipeServerStream stream = _listeningStream;
                    _waitingForConnection = true;
                    stream.WaitForConnection();
                    _waitingForConnection = false;
                    lock (_connectedStreams)
                    {
                        if (_alreadyDisposed)
                        {
                            stream.Dispose();
                            return;
                        }
                        _connectedStreams.Add(stream);
                        _listeningStream = NewServerStream();
                    }
                    Thread readThread = new Thread(ReadThread);
                    readThread.IsBackground = true;
                    readThread.Start(new KeyValuePair<NamedPipeServerStream, long>(stream, _connectedWriters++));
                }
            }
            catch (Exception)
            {
                // Dispose closed the listening instance.
            }
            finally
            {
                _waitingForConnection = false;
            }
        }

        /// <summary>
        /// Reads one writer until it closes. Example: writer A connects, then B; A's reads are all
        /// delivered, then B's, so a reader that cuts frames by length never sees half of A's frame
        /// followed by B's, and a client's messages arrive in the order it sent them.
        /// </summary>
        private void ReadThread(object state)
        {
            NamedPipeServerStream stream = ((KeyValuePair<NamedPipeServerStream, long>)state).Key;
            long writer = ((KeyValuePair<NamedPipeServerStream, long>)state).Value;
            byte[] buffer = new byte[ReadBufferSize];
            bool holdsTurn = false;
            bool aborted = false;
            try
            {
                int length;
                while ((length = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (!holdsTurn)
                    {
                        WaitForTurn(writer);
                        holdsTurn = true;
                    }
                    byte[] data = new byte[length];
                    Buffer.BlockCopy(buffer, 0, data, 0, length);
                    EventHandler<FileDataEventArgs> handler = DataAvailable;
                    if (!_alreadyDisposed && handler != null) handler(this, new FileDataEventArgs(data));
                }
            }
            catch (ThreadAbortException)
            {
                // This process is exiting; the writer did not close.
                aborted = true;
            }
            catch (Exception)
            {
                // The writer went away or Dispose closed the stream: the same as a close.
            }
            finally
            {
                if (!holdsTurn) WaitForTurn(writer);
                lock (_turnLock)
                {
                    _deliveringWriter++;
                    Monitor.PulseAll(_turnLock);
                }
                lock (_connectedStreams)
                {
                    _connectedStreams.Remove(stream);
                }
                stream.Dispose();
                EventHandler handler = PipeBrokenEvent;
                if (!_alreadyDisposed && !aborted && handler != null) handler(this, EventArgs.Empty);
            }
        }

        private void WaitForTurn(long writer)
        {
            lock (_turnLock)
            {
                while (_deliveringWriter != writer && !_alreadyDisposed)
                    Monitor.Wait(_turnLock);
            }
        }

        #endregion

        #region connecting / writing

        /// <summary>
        /// Connects to the pipe for writing, closing any earlier connection. PipeState is
        /// Connected on success, NoPipe when no pipe of that name exists, else Error.
        /// </summary>
        public void ConnectToPipe()
        {
            Close();
            if (!File.Exists(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + _pipeName)))
            {
                _pipeState = Win32PipeState.NoPipe;
                return;
            }
            _pipeState = Win32PipeState.Connecting;
            NamedPipeClientStream stream = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);
            try
            {
                stream.Connect(ConnectTimeout);
            }
            catch (Exception)
            {
                stream.Dispose();
                _pipeState = Win32PipeState.Error;
                return;
            }
            lock (_writeLock)
            {
                _writeStream = stream;
                _writeFailed = false;
            }
            _pipeState = Win32PipeState.Connected;
        }

        /// <summary>
        /// Writes the whole array before returning. A failed write closes the connection and
        /// raises PipeClosed on a pool thread, as a completion would on Windows, so the writer's
        /// caller is not re-entered (it may be looping over its connections). Later writes, made
        /// before that report is handled, are dropped as the failed one was.
        /// </summary>
        public void Write(ref byte[] data)
        {
            lock (_writeLock)
            {
                if (_writeFailed) return;
                if (_writeStream == null) throw new InvalidOperationException("The pipe is not connected.");
                try
                {
                    _pipeState = Win32PipeState.Writing;
                    _writeStream.Write(data, 0, data.Length);
                    _pipeState = Win32PipeState.Connected;
                    return;
                }
                catch (Exception)
                {
                    _writeStream.Dispose();
                    _writeStream = null;
                    _writeFailed = true;
                    _pipeState = Win32PipeState.Closed;
                }
            }
            EventHandler handler = PipeClosed;
            if (handler != null) ThreadPool.QueueUserWorkItem(state => handler(this, EventArgs.Empty));
        }

        public void WaitForWriteCompleted()
        {
            lock (_writeLock)
            {
                if (_writeStream != null) _writeStream.Flush();
            }
        }

        /// <summary>
        /// Closes the writing connection; ConnectToPipe may connect again afterwards.
        /// </summary>
        public void Close()
        {
            lock (_writeLock)
            {
                if (_writeStream != null)
                {
                    _writeStream.Dispose();
                    _writeStream = null;
                    _pipeState = Win32PipeState.Closed;
                }
            }
        }

        #endregion

        #region dispose

        public void Dispose()
        {
            if (_alreadyDisposed) return;
            _alreadyDisposed = true;
            lock (_turnLock)
            {
                Monitor.PulseAll(_turnLock);
            }
            Close();
            lock (_connectedStreams)
            {
                if (_listeningStream != null) _listeningStream.Dispose();
                _listeningStream = null;
                foreach (NamedPipeServerStream stream in _connectedStreams)
                {
                    stream.Dispose();
                }
            }
            _pipeState = Win32PipeState.Closed;
        }

        #endregion
    }
}
