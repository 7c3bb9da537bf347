/*
 * Runs against one server process, shared by all tests through the class fixture, with this
 * process as its client. Items spawned on the shared host pile up across tests, so each test uses
 * a name of its own. Checks that reach across processes poll with WaitFor rather than expecting
 * the change at once.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Valdano.Replication;
using Valdano.Tests.ReplicationPeer;
using Xunit;

namespace Valdano.Tests.Replication
{
    /// <summary>
    /// A server process and this process as its client, over the named pipes.
    /// </summary>
    public class ReplicationTests : IClassFixture<PipeReplicationFixture>
    {
        readonly PipeReplicationFixture _fixture;

        public ReplicationTests(PipeReplicationFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// The condition is checked before the clock, so a condition already true returns at once;
        /// otherwise it is polled every 20 ms until more than 10 000 ms have passed.
        /// </summary>
        static bool WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 10000) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        [Fact]
        public void ClientSeesAnItemTheServerCreatesAfterRegistration()
        {
            _fixture.Host.Spawn("spawned");
            Assert.True(WaitFor(() => ReplicationManager.ReplicatedItemsCopy.Values.OfType<PeerItem>().Any(i => i.Name == "spawned")));
        }

        [Fact]
        public void MethodInvokedOnTheClientRunsOnTheServerAndReturnsItsValue()
        {
            // The id of the process the fixture started must equal the one the server reports for
            // itself, proving the call ran there.
            Assert.Equal(_fixture.Server.Id, _fixture.Host.ServerProcessId());
        }

        [Fact]
        public void PropertyChangedOnTheServerReachesTheClient()
        {
            _fixture.Host.Rename("renamed");
            Assert.True(WaitFor(() => _fixture.Host.Name == "renamed"));
        }

        [Fact]
        public void EventRaisedOnTheServerReachesTheClientsHandler()
        {
            string text = null;
            _fixture.Host.Fired += (sender, e) => text = e.Text;
            _fixture.Host.Fire("fired");
            Assert.True(WaitFor(() => text == "fired"));
        }

        [Fact]
        public void ClientKilledWithoutUnregisteringCostsTheOtherClientsNothing()
        {
            Process killed = PeerProcess.Start("client pipe");
            // The killed client prints this only after it has registered and called the server, so
            // the kill comes after registration.
            Assert.Equal(_fixture.Server.Id.ToString(), killed.StandardOutput.ReadLine());
            killed.Kill();
            killed.WaitForExit();
            // Spawning after the kill makes the server send to its clients again, including the
            // one that vanished.
            _fixture.Host.Spawn("after kill");
            Assert.True(WaitFor(() => _fixture.Host.Items.ToArray().Any(i => i.Name == "after kill")));
        }

        [Fact]
        public void ListAddOnTheServerReachesTheClient()
        {
            _fixture.Host.Spawn("listed");
            Assert.True(WaitFor(() => _fixture.Host.Items.ToArray().Any(i => i.Name == "listed")));
        }
    }
}
