/*
 * Connects a client to a script server over TCP on a fixed port and moves RemoteScriptMessage
 * objects between them with BinaryFormatter. FindScriptServer keeps trying to connect to the given
 * address for up to a minute, then wraps the connection in a ValdanoRemoteScriptClient and keeps
 * it only if the remote side accepts the script. The send and receive helpers work in pairs:
 * SendMessage writes one serialized message, and WaitRecieveMessage blocks until the next one
 * arrives and reads it straight off the stream.
 */
using Valdano.Utility.Log;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace Valdano.Utility.Script.Remote
{
    public static class ValdanoRemoteScriptHelper
    {
        /// <summary>
        /// Every connection attempt in FindScriptServer targets this port.
        /// </summary>
        internal static readonly int PortNumber = 31648;

        /// <summary>
        /// Resolves the host's own name and returns the first IPv4 address in the order DNS lists
        /// them, or null when there is none.
        /// </summary>
        public static IPAddress LocalIPAddress
        {
            get
            {
                IPHostEntry host = null;
                IPAddress localIP = null;

                host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (IPAddress ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        localIP = ip;
                        break;
                    }
                }
                return localIP;
            }
        }

        /// <summary>
        /// Creates a new script server
        /// </summary>
        /// <returns>The new script server</returns>
        public static ValdanoRemoteScriptServer RegisterScriptServer()
        {
            return new ValdanoRemoteScriptServer();
        }

        /// <summary>
        /// Finds a script server hosting a script by name
        /// </summary>
        /// <param name="ipaddress">ip address of the server</param>
        /// <param name="script">script context</param>
        /// <returns></returns>
        public static ValdanoRemoteScriptClient FindScriptServer(IPAddress ipaddress, ValdanoScript script)
        {
            ValdanoRemoteScriptClient proxy = null;

            DateTime start = DateTime.Now;
            TcpClient client = new TcpClient();
            // Retries once a second until 60 seconds have passed since start, so a server that is
            // still starting can be reached; each failed attempt is logged as a warning.
            while (DateTime.Now.Subtract(start).TotalSeconds < 60)
            {
                //search for server
                try
                {
                    Logging.Add(string.Format("Attempting to connect to: {0}:{1}...", ipaddress, PortNumber), MessageLevel.Trace);
                    client.Connect(ipaddress, PortNumber);

                    // client is never null here, so reaching this line means Connect succeeded and
                    // the loop ends.
                    if (client != null)
                    {
                        Logging.Add("Connection with target has been established.", MessageLevel.Trace);
                        break;
                    }
                }
                catch (SocketException se)
                {
                    Logging.Add(se.Message, MessageLevel.Warning);
                }
                Thread.Sleep(1000);
            }

            // After the time runs out client.Connected is false and null is returned; a connected
            // peer that rejects the script type also gives null.
            if ((client != null) && (client.Connected))
            {
                proxy = new ValdanoRemoteScriptClient(client);

                Logging.Add("Verifying that remote script host supports our script type...", MessageLevel.Trace);
                if (proxy.CanSupportScript(script))
                {
                    Logging.Add("Script type is supported...", MessageLevel.Trace);
                }
                else
                {
                    Logging.Add("Script type is not supported...", MessageLevel.Warning);
                    proxy = null;
                }
            }
            return proxy;
        }

        /// <summary>
        /// Returns null without reading when the send fails; otherwise blocks until the reply
        /// arrives.
        /// </summary>
        internal static RemoteScriptMessage SendMessageAndRecieveResult(RemoteScriptMessage msg, TcpClient client)
        {
            if (SendMessage(msg, client))
                return WaitRecieveMessage(client);
            return null;
        }

        internal static bool SendMessage(RemoteScriptMessage msg, TcpClient client)
        {
            #region validate parmater
            // Bad arguments throw; only serialization or network errors are logged and turned into
            // false.
            if (msg == null)
                throw new ArgumentNullException("msg");

            if (client == null)
                throw new ArgumentNullException("client");

            if(msg.MessageType == RemoteScriptMessageType.None)
                throw new Exception("Invalid message type");

            if(!client.Connected)
                throw new Exception("Client is not connected");
            #endregion

            // Serializing into memory first sends the whole message in one Write; no length is
            // written, so the reader relies on BinaryFormatter's own format to find where the
            // message ends.
            MemoryStream ms = new MemoryStream();
            BinaryFormatter bf = new BinaryFormatter();

            byte[] buffer = null;
            NetworkStream ns = null;

            try
            {
                ns = client.GetStream();
                //write the request to the output stream
                bf.Serialize(ms, msg);
                buffer = ms.ToArray();
                ns.Write(buffer, 0, buffer.Length);
                ns.Flush();
                return true;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return false;
        }

        internal static RemoteScriptMessage WaitRecieveMessage(TcpClient client)
        {
            #region validate parmater
            if (client == null)
                throw new ArgumentNullException("client");

            if (!client.Connected)
                throw new Exception("Client is not connected");
            #endregion

            NetworkStream ns = null;
            // Only the first byte of this buffer is used, by the peek.
            byte[] buffer = new Byte[4096];
            int totalBytesRead = 0;

            RemoteScriptMessage msg = null;

            MemoryStream ms = new MemoryStream();
            BinaryFormatter bf = new BinaryFormatter();

            ns = client.GetStream();
            // Peek blocks until at least one byte can be read and leaves it in place, so
            // Deserialize still sees the whole message; a return of 0 means the peer closed the
            // connection, and null is returned.
            totalBytesRead = client.Client.Receive(buffer, 1, SocketFlags.Peek);
            if (totalBytesRead > 0)
            {
                // Deserialize reads one object graph from the network stream; a result that is not
                // a RemoteScriptMessage becomes null through the as cast.
                msg = bf.Deserialize(ns) as RemoteScriptMessage;
            }

            return msg;
        }
    }
}
