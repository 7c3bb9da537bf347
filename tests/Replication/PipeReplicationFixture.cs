using System;
using System.Diagnostics;
using Valdano.Replication;
using Valdano.Tests.ReplicationPeer;
using Xunit;

namespace Valdano.Tests.Replication
{
    /// <summary>
    /// A server peer on the named pipes, with this process registered as its client.
    /// </summary>
    public sealed class PipeReplicationFixture : IDisposable
    {
        public Process Server { get; private set; }
        public PeerItem Host { get; private set; }

        public PipeReplicationFixture()
        {
            Server = PeerProcess.Start("server pipe");
            Assert.Equal("ready", Server.StandardOutput.ReadLine());
            Host = Program.StartClient(ReplicationIpc.NamedPipes);
        }

        public void Dispose()
        {
            ReplicationManager.StopReplication();
            PeerProcess.Stop(Server);
        }
    }
}
