/*
 * Configures the shared logging settings, writes messages of several levels and an exception, and
 * checks that the file keeps only those at or above Warning and nothing added after Stop.
 */
using System;
using System.IO;
using Valdano.Utility.Log;
using Xunit;

namespace Valdano.Tests.Utility
{
    public class LoggingTests
    {
        [Fact]
        public void WritesMessagesAtOrAboveTheMinimumLevelToItsFile()
        {
            // GetTempFileName creates the empty file that the log is written to.
            string file = Path.GetTempFileName();
            try
            {
                Logging.LogFileName = file;
                Logging.WriteToFile = true;
                Logging.MinimumMessageLevel = MessageLevel.Warning;
                Logging.Start();
                Logging.Add("kept warning", MessageLevel.Warning);
                Logging.Add("kept error", MessageLevel.Error);
                Logging.Add("dropped trace", MessageLevel.Trace);
                Logging.Add("dropped debug", MessageLevel.Debug);
                Logging.Add(new InvalidOperationException("kept exception"));
                Logging.Stop();
                // Even a Fatal message, once added after Stop, must not reach the file.
                Logging.Add("after stop", MessageLevel.Fatal);

                string log = File.ReadAllText(file);
                Assert.Contains("[Warning]: kept warning", log);
                Assert.Contains("[Error]: kept error", log);
                Assert.Contains("kept exception", log);
                Assert.DoesNotContain("dropped", log);
                Assert.DoesNotContain("after stop", log);
            }
            finally
            {
                // The settings are static, so they are reset here to keep file logging out of
                // other tests; Stop therefore runs twice when the test passes.
                Logging.Stop();
                Logging.WriteToFile = false;
                File.Delete(file);
            }
        }
    }
}
