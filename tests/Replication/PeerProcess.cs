using System.Diagnostics;
using Valdano.Tests.ReplicationPeer;

namespace Valdano.Tests.Replication
{
    /// <summary>
    /// Runs the peer program (tests/Replication/Peer) as a second process under Mono.
    /// </summary>
    static class PeerProcess
    {
        public static Process Start(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + typeof(PeerItem).Assembly.Location + "\" " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        /// <summary>
        /// Closing stdin ends a server peer.
        /// </summary>
        public static void Stop(Process peer)
        {
            peer.StandardInput.Close();
            if (!peer.WaitForExit(10000)) peer.Kill();
            peer.Dispose();
        }
    }
}
