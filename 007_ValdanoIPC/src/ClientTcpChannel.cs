/*
 * Connects to a local TCP server on the loopback address and exchanges length-framed IPC messages
 * with it. The send methods queue outgoing frames. A one-shot thread-pool wait then runs the
 * writer, which joins every pending frame into one write. Incoming bytes are read asynchronously
 * into a single reused buffer, copied into a receive queue, and parsed by a second thread-pool
 * callback that carries any incomplete frame tail over to the next chunk. Synchronous sends put a
 * request wrapper in a shared list and block until the parser finds a response with the same
 * message id, or until the timeout. Start must be called before sending, and both waits are
 * re-armed after each callback only while the channel is started.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Valdano.IPC.Channels;
using System.Net.Sockets;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;
using System.Net;

namespace Valdano.IPC
{
    public class ClientTcpChannel : IWiCenterClientChannel
    {
        /// <summary>
        /// Timeout for SendSyncMessage, in milliseconds (10 seconds).
        /// </summary>
        const Int32 MaxMillisecondsWaitForResponse = 10000;
        /// <summary>
        /// Size of the read buffer; one read returns at most this many bytes, so a larger frame
        /// arrives over several reads and is rejoined through _leftOverData.
        /// </summary>
        const Int32 MaxReadBytes = 8192;
        /// <summary>
        /// Port on the loopback address that Start connects to.
        /// </summary>
        const Int32 ClientPort = 2001;
        /// <summary>
        /// Interlocked.Increment returns the new value, so subtracting 1 hands out the old one: the
        /// first synchronous request gets id 1, the next gets 2, and so on, even across threads.
        /// </summary>
        Int32 _requestMessageId = 1;
        Boolean _alreadyDisposed;
        /// <summary>
        /// Stamped on every outgoing request; it stays Guid.Empty until Start sets it.
        /// </summary>
        Guid _clientGuid = Guid.Empty;
        String _applicationName = String.Empty;
        TcpClient _tcpClient;

        NetworkStream _serverStream;

        /// <summary>
        /// One-shot registration on _queuedDataEvent; it is replaced each time the writer re-arms.
        /// </summary>
        RegisteredWaitHandle _waitHandle;
        AutoResetEvent _queuedDataEvent;
        /// <summary>
        /// Outgoing frames, guarded by locking the queue itself; producers are the send methods and
        /// the consumer is WriteDataThreaded.
        /// </summary>
        Queue<byte[]> _queuedData;

        Boolean _started;

        /// <summary>
        /// One-shot registration on _recievedMessageEvent that runs ProccessReadData.
        /// </summary>
        RegisteredWaitHandle _recievedMessageWaitHandle;
        AutoResetEvent _recievedMessageEvent;
        /// <summary>
        /// Raw chunks copied out of _serverReadBytes, guarded by locking the queue itself.
        /// </summary>
        Queue<byte[]> _recievedQueuedData;
        /// <summary>
        /// Shared by every BeginRead; the callback copies the bytes out before it starts the next
        /// read, so queued data is never overwritten.
        /// </summary>
        Byte[] _serverReadBytes;
        /// <summary>
        /// Tail of a frame split across reads; it is prepended to the next read.
        /// </summary>
        Byte[] _leftOverData;
        /// <summary>
        /// Pending synchronous requests, guarded by locking the list itself and matched to
        /// responses by MessageId.
        /// </summary>
        List<SyncronousRequestWrapper> _requestMessages;

        #region events
        public event EventHandler ConnectionError;
        public event EventHandler<IpcMessageRecievedEventArgs> WiCenterMessageRecieved;
        #endregion

        /// <summary>
        /// Creates only the events and queues; no socket exists until Start.
        /// </summary>
        public ClientTcpChannel()
        {
            _queuedDataEvent = new AutoResetEvent(false);
            _queuedData = new Queue<byte[]>();

            _recievedMessageEvent = new AutoResetEvent(false);
            _recievedQueuedData = new Queue<byte[]>();

            _requestMessages = new List<SyncronousRequestWrapper>();
        }

        ~ClientTcpChannel()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// On the disposing path the channel is stopped if running, then the events are closed and
        /// the queues and pending requests are dropped. The finalizer path (false) releases
        /// nothing.
        /// </summary>
        protected virtual void Dispose(Boolean isDisposing)
        {
            if (_alreadyDisposed) return;
            if (isDisposing)
            {
                if (_started) Stop();

                if (_queuedDataEvent != null)
                {
                    _queuedDataEvent.Close();
                    _queuedDataEvent = null;
                }

                if (_queuedData != null)
                {
                    _queuedData.Clear();
                    _queuedData = null;
                }

                if (_recievedMessageEvent != null)
                {
                    _recievedMessageEvent.Close();
                    _recievedMessageEvent = null;
                }

                if (_recievedQueuedData != null)
                {
                    _recievedQueuedData.Clear();
                    _recievedQueuedData = null;
                }

                if (_requestMessages != null)
                {
                    _requestMessages.Clear();
                    _requestMessages = null;
                }

                if (_serverReadBytes != null)
                {
                    _serverReadBytes = null;
                }

                _alreadyDisposed = true;
            }
        }

        #region start / stop
        /// <summary>
        /// Returns false when already started or not connected. Connect throws SocketException if
        /// the server is not listening. _started is set before the waits are registered because
        /// both register methods only arm while it is true.
        /// </summary>
        public bool Start(Guid clientGuid, string applicationName)
        {
            if (!_started)
            {
                _clientGuid = clientGuid;
                _applicationName = applicationName;
                _tcpClient = new TcpClient();
                _tcpClient.Connect(
                    IPAddress.Loopback,
                    ClientPort);

                if (_tcpClient.Connected)
                {
                    _serverStream = _tcpClient.GetStream();
                    _started = true;
                    RegisterForThreadPoolEvent();
                    RegisterForThreadPoolRecieveEvent();
                    BeginServerStreamRead();
                    return true;
                }
            }
            else { Logging.Add("Cannot Start ClientTcpChannel - it's already started", MessageLevel.Error); }
            return false;
        }

        public bool Stop()
        {
            if (_started)
            {
                // Cleared first, so both waits are only unregistered; closing the connection
                // ends the pending read.
                _started = false;
                RegisterForThreadPoolEvent();
                RegisterForThreadPoolRecieveEvent();
                _tcpClient.Close();
                return true;
            }
            Logging.Add("Cannot Stop ClientTcpChannel - it's not started", MessageLevel.Error);
            return false;
        }

        #endregion


        #region msg sending

        /// <summary>
        /// The wrapper is added to _requestMessages before the frame is queued, so a fast response
        /// can already find it. Returns false with returnMsgBytes null on timeout; otherwise
        /// returns true with the response payload.
        /// </summary>
        public bool SendSyncMessage(ref byte[] msg, out byte[] returnMsgBytes)
        {
            if (msg == null) throw new ArgumentNullException("msg");
            SyncronousRequest syncReq = null;
            SyncronousRequestWrapper reqMessage = null;
            byte[] rt = null;
            returnMsgBytes = null;
            using (syncReq = new SyncronousRequest(msg, _clientGuid, Interlocked.Increment(ref _requestMessageId) - 1))
            {
                using (reqMessage = new SyncronousRequestWrapper(syncReq))
                {
                    lock (_requestMessages)
                    {
                        _requestMessages.Add(reqMessage);
                    }
                    QueueData(syncReq);
                    if (reqMessage.WaitForResponse(MaxMillisecondsWaitForResponse) == false)
                    {
                        // A reply that comes later then finds no request to complete.
                        lock (_requestMessages)
                        {
                            _requestMessages.Remove(reqMessage);
                        }
                        return false;
                    }
                    // Payload is read before the using blocks dispose the wrapper and the request.
                    rt = reqMessage.SyncResponse.Payload;
                }
            }
            returnMsgBytes = rt;
            return true;
        }

        /// <summary>
        /// Fire-and-forget: the message id is 0 because no response is ever matched to it.
        /// </summary>
        public void SendAsyncMessage(ref byte[] msg)
        {
            using (AsyncronousRequest asyncReq = new AsyncronousRequest(msg, _clientGuid, 0))
            {
                QueueData(asyncReq);
            }
        }

        #endregion

        #region queue's/ rendevous

        void QueueData(IToBytes toBytes)
        {
            Byte[] msgData = toBytes.ToBytes();
            QueueData(ref msgData);
        }

        /// <summary>
        /// An AutoResetEvent folds several Sets into one wake-up, which is why the writer empties
        /// the whole queue each time it runs.
        /// </summary>
        void QueueData(ref Byte[] msgData)
        {
            lock (_queuedData)
            {
                _queuedData.Enqueue(msgData);
            }
            _queuedDataEvent.Set(); //Signal the thread to run
        }

        #endregion

        #region sending

        /// <summary>
        /// Registered with executeOnlyOnce true and an infinite timeout (-1), so each signal runs
        /// WriteDataThreaded once and the callback must re-arm. When _started is false this only
        /// unregisters.
        /// </summary>
        void RegisterForThreadPoolEvent()
        {
            if (_waitHandle != null)
            {
                _waitHandle.Unregister(null);
            }
            if (_started)
            {
                _waitHandle = ThreadPool.RegisterWaitForSingleObject(_queuedDataEvent, WriteDataThreaded, null, -1, true);
            }
        }

        /// <summary>
        /// Batches the queue into one write: frames of 30 and 50 bytes become a single 80-byte
        /// buffer. The outer loop runs again if more frames arrived during the write. Any exception
        /// raises ConnectionError, and the wait is re-armed either way.
        /// </summary>
        void WriteDataThreaded(Object state, Boolean timedOut)
        {
            Byte[] queueData = null;
            Byte[] data = null;
            Queue<Byte[]> messagesToSend = new Queue<byte[]>();
            Int32 writeIndex = 0;
            Int32 length = 0;
            try
            {
                while (_queuedData.Count > 0 && _started)
                {
                    length = 0;
                    writeIndex = 0;
                    messagesToSend.Clear();
                    lock (_queuedData)
                    {
                        while (_queuedData.Count > 0)
                        {
                            queueData = _queuedData.Dequeue();
                            messagesToSend.Enqueue(queueData);
                            length += queueData.Length;
                        }
                    }
                    data = new Byte[length];
                    while (messagesToSend.Count > 0)
                    {
                        queueData = messagesToSend.Dequeue();
                        Array.Copy(queueData, 0, data, writeIndex, queueData.Length);
                        writeIndex += queueData.Length;
                    }
                    _serverStream.Write(data, 0, data.Length);
                }
            }
            catch (Exception)
            {
                // A dropped connection is reported as the read side reports it.
                if (ConnectionError != null) ConnectionError(this, EventArgs.Empty);
            }
            RegisterForThreadPoolEvent();
        }

        #endregion

        #region recieving

        /// <summary>
        /// The buffer is allocated on the first read and reused for every later one.
        /// </summary>
        void BeginServerStreamRead()
        {
            if (_serverReadBytes == null) _serverReadBytes = new Byte[MaxReadBytes];
            _serverStream.BeginRead(_serverReadBytes, 0, _serverReadBytes.Length, ServerDataReadAsyncCallback, null);
        }

        /// <summary>
        /// Same one-shot pattern as the sending side; the field is also cleared so no stale handle
        /// is unregistered twice.
        /// </summary>
        void RegisterForThreadPoolRecieveEvent()
        {
            if (_recievedMessageWaitHandle != null)
            {
                _recievedMessageWaitHandle.Unregister(null);
                _recievedMessageWaitHandle = null;
            }
            if (_started)
            {
                _recievedMessageWaitHandle = ThreadPool.RegisterWaitForSingleObject(_recievedMessageEvent, ProccessReadData, null, -1, true);
            }
        }

        /// <summary>
        /// Joins the carried tail with each chunk. For example, a 10-byte tail and a 100-byte chunk
        /// form a 110-byte buffer. Whatever incomplete frame remains becomes the new _leftOverData,
        /// or null when the buffer ends on a frame boundary. The loop stops early if the channel is
        /// stopped.
        /// </summary>
        void ProccessReadData(Object state, Boolean timedOut)
        {
            Byte[] queueData = null;
            Byte[] dataToProccess = null;
            while (_started && _recievedQueuedData.Count > 0)
            {
                lock (_recievedQueuedData)
                {
                    queueData = _recievedQueuedData.Dequeue();
                }
                if (_leftOverData != null)
                {
                    dataToProccess = new Byte[queueData.Length + _leftOverData.Length];
                    Array.Copy(_leftOverData, dataToProccess, _leftOverData.Length);
                    Array.Copy(queueData, 0, dataToProccess, _leftOverData.Length, queueData.Length);
                    _leftOverData = ProcessReadMessage(dataToProccess);
                }
                else
                {
                    _leftOverData = ProcessReadMessage(queueData);
                }
            }
            RegisterForThreadPoolRecieveEvent();
        }

        /// <summary>
        /// A zero-byte read means the server closed the connection: ConnectionError is raised and
        /// no further read is started. Otherwise the bytes are copied out, because the buffer is
        /// reused, then queued and signalled, and the next read is begun. An exception also raises
        /// ConnectionError and ends reading.
        /// </summary>
        void ServerDataReadAsyncCallback(IAsyncResult ar)
        {
            Int32 length = 0;
            Byte[] data = null;
            try
            {
                if (ar.IsCompleted)
                {
                    length = _serverStream.EndRead(ar);
                    if (length == 0)
                    {
                        if (ConnectionError != null) ConnectionError(this, EventArgs.Empty);
                        return;
                    }
                    data = new Byte[length];
                    Array.Copy(_serverReadBytes, 0, data, 0, length);
                }
                lock (_recievedQueuedData)
                {
                    _recievedQueuedData.Enqueue(data);
                }
                _recievedMessageEvent.Set();
                BeginServerStreamRead();
            }
            catch (Exception)
            {
                if (ConnectionError != null) ConnectionError(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Each frame begins with an IpcMessage header whose MessageLength covers the whole frame.
        /// Synchronous responses complete waiting requests; every other type raises
        /// WiCenterMessageRecieved with no client info. An exception in handling is logged, and
        /// parsing continues at the next frame. Returns the unparsed tail, or null if none.
        /// </summary>
        Byte[] ProcessReadMessage(Byte[] msgData)
        {
            Int32 offset = 0;
            IpcMessage ipcMessage = new IpcMessage();
            Byte[] leftOver = null;
            while (offset + IpcMessage.SizeOf <= msgData.Length)
            {
                MarshalHelper.ByteArrayToObject<IpcMessage>(msgData, offset, ref ipcMessage);
                // A length below the header size would not move the offset past this frame, so the
                // rest of the buffer is dropped instead.
                if (ipcMessage.MessageLength < IpcMessage.SizeOf)
                {
                    Logging.Add("Recieved a message with an invalid length - discarding the remaining data.", MessageLevel.Error);
                    offset = msgData.Length;
                    break;
                }
                // The frame is not complete yet; its bytes are returned as the leftover.
                if (ipcMessage.MessageLength > msgData.Length - offset) break;
                try
                {
                    using (ManagedIpcMessage msg = new ManagedIpcMessage(ref ipcMessage, offset, ref msgData))
                    {
                        if (ipcMessage.MessageType == IpcMessageType.SyncronousResponse)
                        {
                            ProcessSyncronousResponse(ipcMessage, msg.Payload);
                        }
                        else
                        {
                            if (WiCenterMessageRecieved != null) WiCenterMessageRecieved(this, new IpcMessageRecievedEventArgs(null, msg));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
                offset += ipcMessage.MessageLength;
            }
            if (msgData.Length > offset)
            {
                leftOver = new Byte[msgData.Length - offset];
                Array.Copy(msgData, offset, leftOver, 0, leftOver.Length);
            }
            return leftOver;
        }

        /// <summary>
        /// Linear search by message id; returns null if no pending request matches.
        /// </summary>
        SyncronousRequestWrapper FindRequest(int syncReqId)
        {
            lock (_requestMessages)
            {
                foreach (SyncronousRequestWrapper req in _requestMessages)
                {
                    if (req.SyncRequest.Message.MessageId == syncReqId) return req;
                }
            }
            return null;
        }

        /// <summary>
        /// Throws when no request is pending, for example after a timeout removed it;
        /// ProcessReadMessage catches and logs this. The request is removed before it is completed,
        /// so the same id cannot be matched twice.
        /// </summary>
        void ProcessSyncronousResponse(IpcMessage ipcMessage, byte[] msgData)
        {
            SyncronousRequestWrapper req = FindRequest(ipcMessage.MessageId);
            if (req == null) throw new Exception("Unable to find the syncronous request.");
            lock (_requestMessages)
            {
                _requestMessages.Remove(req);
            }
            req.ResponseWaitComplete(new SyncronousResponse(msgData));
        }

        #endregion
    }
}
