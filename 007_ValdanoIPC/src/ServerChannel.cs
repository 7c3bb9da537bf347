/*
 * Receives client messages from a named pipe, dispatches them, and keeps a list of connected
 * clients to which it broadcasts asynchronous messages. Pipe data arrives through DataAvailable;
 * it is queued and signals an event, and a one-shot thread-pool wait then runs
 * ServerProccessThread. That callback drains the queue under _objLock, rejoins any partial frame
 * left from the previous chunk, and parses the frames. Control frames either register a new client
 * channel or are keep-alives. Other frames are raised as WiCenterMessageRecieved, but only for
 * senders whose Guid is already in the list. Start builds the collections before opening the pipe,
 * and Stop stops processing before closing the pipe and tearing down the lists.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;
using Valdano.IPC.Channels;

namespace Valdano.IPC
{
    public class ServerChannel : IWiCenterServerChannel
    {
        private static readonly String ServerProccessThreadName = "ServerProccessThread";
        /// <summary>
        /// Name of the pipe that OpenReadPipe creates.
        /// </summary>
        private static readonly String ServerReadPipe = "ALWiCenterServiceRead";

        #region events

        public event EventHandler ClientConnected;
        public event EventHandler ClientDisconnected;
        public event EventHandler ConnectionError;
        public event EventHandler<IpcMessageRecievedEventArgs> WiCenterMessageRecieved;

        #endregion

        /// <summary>
        /// Guards _clientInfoList for sending, lookup, registration and disconnect handling.
        /// </summary>
        object _clientObjectLock = new object();
        /// <summary>
        /// Held by the processing callback for its whole drain and by Stop around DestroyLists, so
        /// the collections are not destroyed in the middle of a parse.
        /// </summary>
        object _objLock = new object();

        #region locals

        /// <summary>
        /// Volatile because Start and Stop write it on one thread while the thread-pool callback
        /// reads it; it decides whether RegisterForThreadPoolEvent re-arms.
        /// </summary>
        volatile Boolean _serverThreadShouldBeRunning;
        Boolean _started; //Prevent multiple calls to start
        RegisteredWaitHandle _waitHandle;
        /// <summary>
        /// Tail of a frame split across pipe reads; it is only touched inside _objLock.
        /// </summary>
        Byte[] _leftOverData;
        AutoResetEvent _serverThreadData;
        Queue<Byte[]> _messageQueue;
        List<IpcClientInfo> _clientInfoList;
        Win32NamedPipe _serverReadPipe;
        Boolean _alreadyDisposed;

        #endregion

        #region dispose

        ~ServerChannel()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// On the disposing path this calls Stop, which logs an error if the channel was never
        /// started, and then drops the lock object and any leftover bytes.
        /// </summary>
        protected virtual void Dispose(Boolean isDisposing)
        {
            if (_alreadyDisposed) return;
            if (isDisposing)
            {
                Stop();
                _clientObjectLock = null;
                _leftOverData = null;

                _alreadyDisposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region start / stop

        /// <summary>
        /// The queue and event must exist before the pipe is opened so DataAvailable has somewhere
        /// to put data. Returns true only when the pipe is created without ending in the
        /// InternalError state.
        /// </summary>
        public Boolean Start()
        {
            if (!_started)
            {
                _clientInfoList = new List<IpcClientInfo>();
                _messageQueue = new Queue<Byte[]>();
                _serverThreadData = new AutoResetEvent(false);
                StartServerProccessThread();
                if (OpenReadPipe())
                {
                    _started = true;
                    return true;
                }
            }
            else
            {
                Logging.Add("Failed To start ServerNamedPipeChannel - because it was already started", MessageLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Processing is stopped first and the pipe closed next so no new data arrives. The lists
        /// are then destroyed under _objLock, so a callback already running finishes its drain
        /// before the collections are released.
        /// </summary>
        public Boolean Stop()
        {
            if (_started)
            {
                StopServerProccessThread();
                DestroyReadPipe();
                lock (_objLock)
                {
                    DestroyLists();
                }
                _started = false;
            }
            else
            {
                Logging.Add("Failed To stop ServerNamedPipeChannel - because it was not started", MessageLevel.Error);
            }
            return false;
        }

        #endregion

        #region public methods

        /// <summary>
        /// The server channel only pushes messages; it has no request and response path.
        /// </summary>
        public bool SendSyncMessage(ref Byte[] msg, out Byte[] returnMsgBytes)
        {
            throw new NotSupportedException("Syncronous messages are not supported by the server channel.");
        }

        /// <summary>
        /// The same array is passed to every client. The client lock keeps a concurrent disconnect
        /// from changing the list during the loop.
        /// </summary>
        public void SendAsyncMessage(ref Byte[] msg)
        {
            lock (_clientObjectLock)
            {
                for (int i = 0; i < _clientInfoList.Count; i++)
                {
                    SendAsyncMessageToClient(_clientInfoList[i], ref msg);
                }
            }
        }

        /// <summary>
        /// Sends only to clients whose ClientGuid appears in clientFilter; Guids with no matching
        /// client are ignored.
        /// </summary>
        public void SendAsyncMessage(ref Byte[] msg, List<Guid> clientFilter)
        {
            lock (_clientObjectLock)
            {
                for (int i = 0; i < _clientInfoList.Count; i++)
                {
                    IpcClientInfo ci = _clientInfoList[i];
                    if (clientFilter.Contains(ci.ClientGuid)) SendAsyncMessageToClient(ci, ref msg);
                }
            }
        }

        #endregion

        #region main thread - processing requests

        /// <summary>
        /// Setting the flag before registering matters because RegisterForThreadPoolEvent only arms
        /// the wait while the flag is true.
        /// </summary>
        void StartServerProccessThread()
        {
            _serverThreadShouldBeRunning = true;
            RegisterForThreadPoolEvent();
        }

        /// <summary>
        /// With the flag cleared, RegisterForThreadPoolEvent only unregisters.
        /// </summary>
        void StopServerProccessThread()
        {
            _serverThreadShouldBeRunning = false;
            RegisterForThreadPoolEvent();
        }

        /// <summary>
        /// Rejoins the stored tail with each chunk; for example, 10 leftover bytes plus a 90-byte
        /// chunk form a 100-byte buffer. _leftOverData is cleared before parsing so the out
        /// argument always holds just the new tail. An error in one chunk is logged and the loop
        /// continues, and finally re-arms the wait even after an exception.
        /// </summary>
        private void ServerProccessThread(Object state, Boolean timedOut)
        {
            Byte[] queueData = null;
            try
            {
                lock (_objLock)
                {
                    while (!_alreadyDisposed && _serverThreadShouldBeRunning && _messageQueue.Count > 0)
                    {
                        lock (_messageQueue)
                        {
                            queueData = _messageQueue.Dequeue();
                        }
                        try
                        {
                            if (_leftOverData != null)
                            {
                                Byte[] data = new Byte[_leftOverData.Length + queueData.Length];
                                Buffer.BlockCopy(_leftOverData, 0, data, 0, _leftOverData.Length);
                                Buffer.BlockCopy(queueData, 0, data, _leftOverData.Length, queueData.Length);
                                queueData = data;
                                _leftOverData = null;
                            }
                            ProccessWiCenterMessage(ref queueData, out _leftOverData);
                        }
                        catch (Exception ex)
                        {
                            Logging.Add(ex.Message, MessageLevel.Error);
                        }
                    }
                }
            }
            finally
            {
                RegisterForThreadPoolEvent();
            }
        }

        /// <summary>
        /// One-shot with an infinite timeout, so each signal runs ServerProccessThread once and
        /// that callback re-arms.
        /// </summary>
        void RegisterForThreadPoolEvent()
        {
            if (_waitHandle != null)
            {
                _waitHandle.Unregister(null);
            }
            _waitHandle = null;
            if (_serverThreadShouldBeRunning)
            {
                _waitHandle = ThreadPool.RegisterWaitForSingleObject(_serverThreadData, ServerProccessThread, this, -1, true);
            }
        }

        /// <summary>
        /// Creates a NamedPipeClientInfo for the originating Guid, adds it to the list, subscribes
        /// to its disconnect, starts it, and raises ClientConnected with the client as sender. Any
        /// exception is logged and is not passed to the parser.
        /// </summary>
        void ProccessClientOpenChannelMessage(ref IpcControlMessage msg)
        {
            NamedPipeClientInfo clientInfo = null;
            try
            {
                clientInfo = new NamedPipeClientInfo(msg.BaseMessage.OriginatingGuid);
                lock (_clientObjectLock)
                {
                    _clientInfoList.Add(clientInfo);
                }
                clientInfo.ClientDisconnected += new EventHandler(ci_ClientDisconnected);
                clientInfo.Start();
                if (ClientConnected != null) ClientConnected(clientInfo, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Each frame starts with an IpcMessage header whose MessageLength covers the whole frame,
        /// header included. Example: 100 bytes holding frames of 40 and 50 bytes gives two messages
        /// and 10 bytes of leftOver. A message whose handler throws is logged and the next one is
        /// read; if the parsing throws, leftOver stays null and the rest of the buffer is dropped.
        /// </summary>
        void ProccessWiCenterMessage(ref Byte[] msgData, out Byte[] leftOver)
        {
            Int32 offset = 0;
            IpcMessage ipcMessage = new IpcMessage();
            leftOver = null;
            try
            {
                // A buffer exactly one header long is parsed too, as a message may be a header
                // alone.
                while (offset + IpcMessage.SizeOf <= msgData.Length)
                {
                    MarshalHelper.ByteArrayToObject<IpcMessage>(msgData, offset, ref ipcMessage);
                    // A length below the header size would not move the offset forward, so the
                    // rest of the buffer is dropped.
                    if (ipcMessage.MessageLength < IpcMessage.SizeOf)
                    {
                        Logging.Add("Recieved a message with an invalid length - discarding the remaining data.", MessageLevel.Error);
                        offset = msgData.Length;
                        break;
                    }
                    // The frame is incomplete; its bytes become the leftover for the next chunk.
                    if (ipcMessage.MessageLength > msgData.Length - offset) break;
                    if (ipcMessage.MessageType == IpcMessageType.Control)
                    {
                        IpcControlMessage ipcControlMsg = new IpcControlMessage();
                        // The same bytes are read again, from the frame's start, as the larger
                        // IpcControlMessage layout.
                        MarshalHelper.ByteArrayToObject<IpcControlMessage>(msgData, offset, ref ipcControlMsg);
                        ProccessControlMessage(ref ipcControlMsg);
                    }
                    else
                    {
                        ProccessNonControlMessage(ipcMessage, offset, ref msgData);
                    }
                    offset += ipcMessage.MessageLength;
                }
                if (msgData.Length > offset)
                {
                    leftOver = new Byte[msgData.Length - offset];
                    Buffer.BlockCopy(msgData, offset, leftOver, 0, leftOver.Length);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// A frame is only dispatched when its sender's Guid is in the client list, so a client
        /// must send OpenClientChannel first. The ManagedIpcMessage is disposed as soon as the
        /// handlers return.
        /// </summary>
        void ProccessNonControlMessage(IpcMessage ipcMessage, int offset, ref byte[] msgData)
        {
            IpcClientInfo ci = FindClient(ipcMessage.OriginatingGuid);
            if (ci != null)
            {
                try
                {
                    using (ManagedIpcMessage msg = new ManagedIpcMessage(ref ipcMessage, offset, ref msgData))
                    {
                        if (WiCenterMessageRecieved != null) WiCenterMessageRecieved(this, new IpcMessageRecievedEventArgs(ci, msg));
                    }
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
            }
            else
            {
                Logging.Add("Recieved a message from a client which was not located within our known client list - ignoring this message.", MessageLevel.Error);
            }
        }

        /// <summary>
        /// OpenClientChannel registers the client; KeepAlive needs no action; any other type is
        /// logged.
        /// </summary>
        void ProccessControlMessage(ref IpcControlMessage ipcControlMsg)
        {
            if (ipcControlMsg.ControlMessage == IpcControlMessageType.OpenClientChannel)
            {
                ProccessClientOpenChannelMessage(ref ipcControlMsg);
            }
            else if (ipcControlMsg.ControlMessage == IpcControlMessageType.KeepAlive)
            {
                return;
            }
            else
            {
                Logging.Add(String.Format("Recieved an unhandled control message type: {0}", ipcControlMsg.ControlMessage), MessageLevel.Error);
            }
        }

        #endregion

        #region asyncronous sending

        void SendAsyncMessageToClient(IpcClientInfo ci, ref Byte[] msg)
        {
            if (ci == null) throw new ArgumentNullException("ClientInfo");
            ci.SendAsyncMessage(ref msg);
        }

        #endregion

        #region helpers

        /// <summary>
        /// Linear search under the client lock; returns null when no client has that Guid.
        /// </summary>
        IpcClientInfo FindClient(Guid clientGuid)
        {
            lock (_clientObjectLock)
            {
                foreach (IpcClientInfo ci in _clientInfoList)
                {
                    if (ci.ClientGuid == clientGuid) return ci;
                }
            }
            return null;
        }

        /// <summary>
        /// Clients are disposed from a copy, so the list can change while the loop runs without
        /// breaking the enumeration.
        /// </summary>
        void DestroyLists()
        {
            if (_clientInfoList != null)
            {
                lock (_clientObjectLock)
                {
                    IpcClientInfo[] clients = _clientInfoList.ToArray();
                    foreach (IpcClientInfo ci in clients)
                    {
                        ci.Dispose();
                    }
                    _clientInfoList.Clear();
                }
                _clientInfoList = null;
            }

            if (_serverThreadData != null)
            {
                _serverThreadData.Close();
                _serverThreadData = null;
            }
            if (_messageQueue != null)
            {
                _messageQueue.Clear();
                _messageQueue = null;
            }
        }

        #endregion

        #region read pipe handling

        /// <summary>
        /// The handler is removed before disposal so no further data is queued.
        /// </summary>
        void DestroyReadPipe()
        {
            if (_serverReadPipe != null)
            {
                _serverReadPipe.DataAvailable -= new EventHandler<FileDataEventArgs>(_serverReadPipe_DataAvailable);
                _serverReadPipe.Dispose();
                _serverReadPipe = null;
            }
        }

        /// <summary>
        /// The handler is attached before CreatePipe so no early data is missed. Returns false on
        /// an exception or when the pipe ends in the InternalError state.
        /// </summary>
        Boolean OpenReadPipe()
        {
            try
            {
                _serverReadPipe = new Win32NamedPipe(ServerReadPipe);
                _serverReadPipe.DataAvailable += new EventHandler<FileDataEventArgs>(_serverReadPipe_DataAvailable);
                _serverReadPipe.CreatePipe();
                return _serverReadPipe.PipeState != Win32PipeState.InternalError;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return false;
        }

        /// <summary>
        /// Runs on the pipe's thread; the chunk is enqueued before the event is set so the woken
        /// callback finds it.
        /// </summary>
        void _serverReadPipe_DataAvailable(object sender, FileDataEventArgs e)
        {
            lock (_messageQueue)
            {
                _messageQueue.Enqueue(e.Data);
            }
            _serverThreadData.Set();
        }

        #endregion

        #region clientinfo events

        /// <summary>
        /// Removes the client from the list, unsubscribes, raises ClientDisconnected with the
        /// client as sender, and disposes the client last so handlers can still use it.
        /// </summary>
        void ci_ClientDisconnected(object sender, EventArgs e)
        {
            NamedPipeClientInfo ci = sender as NamedPipeClientInfo;
            lock (_clientObjectLock)
            {
                if (_clientInfoList.Contains(ci)) _clientInfoList.Remove(ci);
            }
            ci.ClientDisconnected -= new EventHandler(ci_ClientDisconnected);
            if (ClientDisconnected != null) ClientDisconnected(ci, EventArgs.Empty);
            ci.Dispose();
        }

        #endregion
    }
}
