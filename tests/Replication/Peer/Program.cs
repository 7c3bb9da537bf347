using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Valdano.Replication;

[assembly: Guid("b51dc97c-7886-4e4e-9239-188dfaf5725e")]

namespace Valdano.Tests.ReplicationPeer
{
    /// <summary>
    /// "server pipe|tcp": serves an item named "host", prints "ready", runs until stdin closes.
    /// "client pipe|tcp": registers, prints the server's process id got through the host, runs
    /// until stdin closes.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            ReplicationIpc ipc = args[1] == "tcp" ? ReplicationIpc.TcpSocket : ReplicationIpc.NamedPipes;
            if (args[0] == "client")
            {
                Console.WriteLine(StartClient(ipc).ServerProcessId());
                Console.In.ReadToEnd();
                return 0;
            }
            ReplicationManager.RegisterEndPoint(ReplicationEndPoint.Server);
            ReplicationManager.RegisterIpcMethod(ipc);
            ReplicationManager.RegisterAssembly(typeof(PeerItem).Assembly);
            new PeerItem().Name = "host";
            if (!ReplicationManager.StartReplication()) return 1;
            Console.WriteLine("ready");
            Console.In.ReadToEnd();
            ReplicationManager.StopReplication();
            return 0;
        }

        /// <summary>
        /// Starts this process as a client and returns the server's host once registration is
        /// complete.
        /// </summary>
        public static PeerItem StartClient(ReplicationIpc ipc)
        {
            ManualResetEvent registered = new ManualResetEvent(false);
            ReplicationManager.RegisterEndPoint(ReplicationEndPoint.Client);
            ReplicationManager.RegisterIpcMethod(ipc);
            ReplicationManager.RegisterAssembly(typeof(PeerItem).Assembly);
            ClientReplication.RegisterClient("ReplicationPeer", Guid.NewGuid());
            ClientReplication.ClientRegistered += delegate { registered.Set(); };
            if (!ReplicationManager.StartReplication() || !registered.WaitOne(10000))
            {
                throw new TimeoutException("The client did not register with the server.");
            }
            return ReplicationManager.ReplicatedItemsCopy.Values.OfType<PeerItem>().Single(i => i.Name == "host");
        }
    }
}
