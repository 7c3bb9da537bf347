using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Valdano.Wireless.API;
using Xunit;

namespace Valdano.Tests.Service
{
    public class ServiceTests
    {
        [Fact]
        public void StartsUnderMonoServiceServesAClientAndEndsOnStop()
        {
            string folder = Path.GetDirectoryName(typeof(Valdano.WiCenterService.BelvoNex).Assembly.Location);
            string log = Path.Combine(folder, "Valdano.WiCenterService.log");
            string work = Path.Combine(Path.GetTempPath(), "wicenter-" + Guid.NewGuid().ToString("N"));
            string registry = Path.Combine(work, "registry");
            string lockFile = Path.Combine(work, "service.lock");
            // The service reads its logging settings from the registry; Mono keeps it in files.
            string logging = Path.Combine(registry, "LocalMachine", "software", "valdano", "belvonex", "logging");
            Directory.CreateDirectory(logging);
            File.WriteAllText(Path.Combine(logging, "values.xml"),
                "<values>\n<value name=\"LogToFile\" type=\"string\">True</value>\n</values>\n");
            File.Delete(log);

            int pid = 0;
            try
            {
                ProcessStartInfo start = new ProcessStartInfo("mono-service",
                    string.Format("-l:{0} -d:{1} {2}", lockFile, folder, Path.Combine(folder, "Valdano.WiCenterService.exe")));
                start.UseShellExecute = false;
                start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
                Process.Start(start).WaitForExit();

                Assert.True(WaitFor(() => File.Exists(log) && ReadShared(log).Contains("WiCenterDaemon has successfully started.")),
                    File.Exists(log) ? ReadShared(log) : "no log");
                pid = int.Parse(File.ReadAllText(lockFile).Trim());

                using (ManualResetEvent registered = new ManualResetEvent(false))
                {
                    EventHandler onRegistered = delegate { registered.Set(); };
                    WiCenterAPI.ApplicationRegisteredEvent += onRegistered;
                    try
                    {
                        Assert.Equal(RegistrationResult.Success, WiCenterAPI.RegisterApplication(Guid.NewGuid(), "ServiceTests"));
                        Assert.True(registered.WaitOne(20000));
                        Assert.NotNull(WiCenterAPI.DeviceManager);
                        Assert.NotNull(WiCenterAPI.HardwareManager);
                    }
                    finally
                    {
                        WiCenterAPI.ApplicationRegisteredEvent -= onRegistered;
                        WiCenterAPI.UnregisterApplication();
                    }
                }

                Process.Start("kill", pid.ToString()).WaitForExit();
                Assert.True(WaitFor(() => !Directory.Exists("/proc/" + pid)), "the service process did not end");
                pid = 0;
                Assert.Contains("WiCenterDaemon has successfully been stopped.", ReadShared(log));
            }
            finally
            {
                if (pid != 0)
                    Process.Start("kill", "-9 " + pid).WaitForExit();
                Directory.Delete(work, true);
            }
        }

        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 300; i++)
            {
                if (condition())
                    return true;
                Thread.Sleep(100);
            }
            return false;
        }

        private static string ReadShared(string file)
        {
            using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }
    }
}
