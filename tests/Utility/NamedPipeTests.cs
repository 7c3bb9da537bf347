/*
 * Checks that a pipe reader delivers each writer's data in the order the writers connected, not in
 * the order they wrote or closed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Valdano.Utility.WindowsAPI;
using Xunit;

namespace Valdano.Tests.Utility
{
    public class NamedPipeTests
    {
        [Fact]
        public void WritersAreDeliveredInTheOrderTheyConnected()
        {
            string name = "test" + Guid.NewGuid().ToString("N");
            List<string> received = new List<string>();
            using (Win32NamedPipe reader = new Win32NamedPipe(name))
            using (Win32NamedPipe first = new Win32NamedPipe(name))
            using (Win32NamedPipe second = new Win32NamedPipe(name))
            {
                reader.DataAvailable += (s, e) => { lock (received) received.Add(Encoding.ASCII.GetString(e.Data)); };
                reader.CreatePipe();
                first.ConnectToPipe();
                Assert.Equal(Win32PipeState.Connected, first.PipeState);
                second.ConnectToPipe();
                Assert.Equal(Win32PipeState.Connected, second.PipeState);

                // The later writer sends and closes first; the earlier one's data still comes first.
                byte[] later = Encoding.ASCII.GetBytes("second");
                second.Write(ref later);
                second.Close();
                // The pause puts the later writer's send and close well ahead of the earlier
                // writer's.
                Thread.Sleep(200);
                byte[] earlier = Encoding.ASCII.GetBytes("first");
                first.Write(ref earlier);
                first.Close();

                // Polls up to 50 times at 100 ms, about 5 seconds, until both messages are in.
                for (int i = 0; i < 50 && received.Count < 2; i++)
                    Thread.Sleep(100);
            }
            // Exactly two messages in connection order; a third delivery or a swapped order fails.
            Assert.Equal(new[] { "first", "second" }, received);
        }
    }
}
