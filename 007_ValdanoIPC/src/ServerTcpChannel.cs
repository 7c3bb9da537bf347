using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;
using Valdano.IPC.Channels;

namespace Valdano.IPC
{
    /// <summary>
    /// Service end of ClientTcpChannel: listens on loopback port 2001 and reads each connection on
    /// its own thread. A client sends no open-channel request, so it is known from the
    /// OriginatingGuid of its first frame; ClientConnected is raised before that frame is handed on.
    /// </summary>
    public class ServerTcpChannel : IWiCenterServerChannel
    {
        const Int32 ServerPort = 2001;
        const Int32 MaxReadBytes = 8192;

        #region events

        public event EventHandler ClientConnected;
        public event EventHandler ClientDisconnected;
        public event EventHandler<IpcMessageRecievedEventArgs> WiCenterMessageRecieved;

        #endregion

        #region locals

        TcpListener _listener;
        volatile Boolean _started;
        Boolean _alreadyDisposed;
        List<TcpClient> _connections = new List<TcpClient>();

        #endregion

        #region dispose

        public void Dispose()
        {
            if (_alreadyDisposed) return;
            Stop();
            _alreadyDisposed = true;
        }

        #endregion

        #region start / stop

        public Boolean Start()
        {
            if (_started)
            {
                Logging.Add("Failed To start ServerTcpChannel - because it was already started", MessageLevel.Error);
                return false;
            }
            try
            {
                _listener = new TcpListener(IPAddress.Loopback, ServerPort);
                _listener.Start();
                _started = true;
                _listener.BeginAcceptTcpClient(AcceptCallback, null);
                return true;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return false;
        }

        /// <summary>
        /// Closing the sockets ends each connection's read; their clients are reported as
        /// disconnected.
        /// </summary>
        public Boolean Stop()
        {
            if (!_started) return false;
            _started = false;
            _listener.Stop();
            lock (_connections)
            {
                foreach (TcpClient connection in _connections)
                {
                    connection.Close();
                }
            }
            return true;
        }

        #endregion

        #region connections

        void AcceptCallback(IAsyncResult ar)
        {
            TcpClient connection;
            try
            {
                connection = _listener.EndAcceptTcpClient(ar);
            }
            catch (Exception)
            {
                // Stop closed the listener.
                return;
            }
            lock (_connections)
            {
                _connections.Add(connection);
            }
            Thread readThread = new Thread(ReadConnectionThread);
            readThread.IsBackground = true;
            readThread.Start(connection);
            if (_started) _listener.BeginAcceptTcpClient(AcceptCallback, null);
        }

        /// <summary>
        /// Reads one connection until it closes. The tail of a frame split across reads is kept
        /// for the next read of the same connection.
        /// </summary>
        void ReadConnectionThread(Object state)
        {
            TcpClient connection = (TcpClient)state;
            TcpClientInfo clientInfo = null;
            Byte[] buffer = new Byte[MaxReadBytes];
            Byte[] leftOver = null;
            try
            {
                NetworkStream stream = connection.GetStream();
                Int32 length;
                while ((length = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    Int32 leftOverLength = leftOver == null ? 0 : leftOver.Length;
                    Byte[] data = new Byte[leftOverLength + length];
                    if (leftOver != null) Buffer.BlockCopy(leftOver, 0, data, 0, leftOverLength);
                    Buffer.BlockCopy(buffer, 0, data, leftOverLength, length);
                    leftOver = ProccessWiCenterMessage(ref data, stream, ref clientInfo);
                }
            }
            catch (Exception)
            {
                // The client or Stop closed the socket.
            }
            lock (_connections)
            {
                _connections.Remove(connection);
            }
            connection.Close();
            if (clientInfo != null)
            {
                if (ClientDisconnected != null) ClientDisconnected(clientInfo, EventArgs.Empty);
                clientInfo.Dispose();
            }
        }

        /// <summary>
        /// Same framing as ServerChannel: a frame is handed on once all MessageLength bytes are
        /// there; the bytes after the last whole frame are returned.
        /// </summary>
        Byte[] ProccessWiCenterMessage(ref Byte[] msgData, NetworkStream stream, ref TcpClientInfo clientInfo)
        {
            Int32 offset = 0;
            IpcMessage ipcMessage = new IpcMessage();
            while (offset + IpcMessage.SizeOf <= msgData.Length)
            {
                MarshalHelper.ByteArrayToObject<IpcMessage>(msgData, offset, ref ipcMessage);
                if (ipcMessage.MessageLength < IpcMessage.SizeOf)
                {
                    Logging.Add("Recieved a message with an invalid length - discarding the remaining data.", MessageLevel.Error);
                    return null;
                }
                if (ipcMessage.MessageLength > msgData.Length - offset) break;
                if (clientInfo == null)
                {
                    clientInfo = new TcpClientInfo(ipcMessage.OriginatingGuid, stream);
                    if (ClientConnected != null) ClientConnected(clientInfo, EventArgs.Empty);
                }
                try
                {
                    using (ManagedIpcMessage msg = new ManagedIpcMessage(ref ipcMessage, offset, ref msgData))
                    {
                        if (WiCenterMessageRecieved != null) WiCenterMessageRecieved(this, new IpcMessageRecievedEventArgs(clientInfo, msg));
                    }
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
                offset += ipcMessage.MessageLength;
            }
            if (msgData.Length == offset) return null;
            Byte[] leftOver = new Byte[msgData.Length - offset];
            Buffer.BlockCopy(msgData, offset, leftOver, 0, leftOver.Length);
            return leftOver;
        }

        #endregion
    }
}
