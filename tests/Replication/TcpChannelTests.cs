/*
 * Tests the TCP channel two ways. End to end, it starts a server and a client peer process and
 * checks that the client prints the server's process id. In process, it serves a ClientTcpChannel
 * from a loopback listener on port 2001 and writes frames to it by hand. That second test splits a
 * frame across two writes, then sends a header-only frame, then checks that Stop closes the
 * socket.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Valdano.IPC;
using Valdano.IPC.Channels;
using Xunit;

namespace Valdano.Tests.Replication
{
    public class TcpChannelTests
    {
        [Fact]
        public void ClientRegistersAndInvokesTheServerOverTheTcpPair()
        {
            Process server = PeerProcess.Start("server tcp");
            try
            {
                // The client is started only after the server prints "ready" on its standard
                // output.
                Assert.Equal("ready", server.StandardOutput.ReadLine());
                Process client = PeerProcess.Start("client tcp");
                Assert.Equal(server.Id.ToString(), client.StandardOutput.ReadLine());
                PeerProcess.Stop(client);
            }
            finally
            {
                // Runs even when an assertion fails, so no server process outlives the test.
                PeerProcess.Stop(server);
            }
        }

        [Fact]
        public void FrameThatArrivesInTwoReadsIsParsedWhole()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 2001);
            listener.Start();
            try
            {
                ClientTcpChannel channel = new ClientTcpChannel();
                byte[] payload = null;
                channel.WiCenterMessageRecieved += (sender, e) => payload = e.Message.Payload;
                channel.Start(Guid.NewGuid(), "FrameTest");
                using (TcpClient service = listener.AcceptTcpClient())
                {
                    byte[] frame = new AsyncronousRequest(new byte[] { 1, 2, 3, 4, 5 }, Guid.Empty, 0).ToBytes();
                    NetworkStream stream = service.GetStream();
                    // Sends only the first 10 bytes and then pauses 300 ms, so the channel's first
                    // read likely gets a partial frame it must hold.
                    stream.Write(frame, 0, 10);
                    Thread.Sleep(300);
                    stream.Write(frame, 10, frame.Length - 10);
                    // The event fires on another thread, so this polls every 20 ms for up to 5000
                    // ms.
                    Stopwatch watch = Stopwatch.StartNew();
                    while (payload == null && watch.ElapsedMilliseconds < 5000) Thread.Sleep(20);
                    Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, payload);

                    // A frame of a header alone that ends the read is raised too.
                    payload = null;
                    frame = new AsyncronousRequest(new byte[0], Guid.Empty, 0).ToBytes();
                    stream.Write(frame, 0, frame.Length);
                    watch.Restart();
                    while (payload == null && watch.ElapsedMilliseconds < 5000) Thread.Sleep(20);
                    Assert.Equal(new byte[0], payload);

                    // Stop closes the connection.
                    channel.Stop();
                    stream.ReadTimeout = 5000;
                    // A read of 0 bytes means the peer closed. The timeout makes the read throw
                    // rather than hang if it did not.
                    Assert.Equal(0, stream.Read(new byte[1], 0, 1));
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
