using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Valdano.Wireless.API;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.Core;
using Xunit;

namespace Valdano.Tests.Service
{
    /// <summary>
    /// The service exe run under mono-service with a registry and a stand-in adapter control file
    /// of its own, and this process as its client once Register is called.
    /// </summary>
    public sealed class ServiceProcess : IDisposable
    {
        private readonly string _work = Path.Combine(Path.GetTempPath(), "wicenter-" + Guid.NewGuid().ToString("N"));
        private bool _registered;

        public string Log { get; private set; }
        public string Registry { get { return Path.Combine(_work, "registry"); } }
        public int Pid { get; private set; }

        /// <summary>
        /// Starts the service; the stand-in adapter (stubs/win32/device_adapter.c) is plugged in
        /// or not.
        /// </summary>
        public ServiceProcess(bool adapterPlugged)
        {
            string folder = Path.GetDirectoryName(typeof(Valdano.WiCenterService.BelvoNex).Assembly.Location);
            string registry = Registry;
            string lockFile = Path.Combine(_work, "service.lock");
            Log = Path.Combine(folder, "Valdano.WiCenterService.log");
            // The service reads its logging settings from the registry; Mono keeps it in files.
            string logging = Path.Combine(registry, "LocalMachine", "software", "valdano", "belvonex", "logging");
            Directory.CreateDirectory(logging);
            File.WriteAllText(Path.Combine(logging, "values.xml"),
                "<values>\n<value name=\"LogToFile\" type=\"string\">True</value>\n</values>\n");
            SetAdapterPlugged(adapterPlugged);
            File.Delete(Log);

            ProcessStartInfo start = new ProcessStartInfo("mono-service",
                string.Format("-l:{0} -d:{1} {2}", lockFile, folder, Path.Combine(folder, "Valdano.WiCenterService.exe")));
            start.UseShellExecute = false;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            start.EnvironmentVariables["WINSTUB_UWB_ADAPTER"] = Path.Combine(_work, "adapter");
            Process.Start(start).WaitForExit();

            bool started = WaitFor(() => File.Exists(Log) && ReadLog().Contains("WiCenterDaemon has successfully started."));
            string log = File.Exists(Log) ? ReadLog() : "no log";
            if (File.Exists(lockFile))
                Pid = int.Parse(File.ReadAllText(lockFile).Trim());
            // A service that did not start is not left running for the next test.
            if (!started)
                Dispose();
            Assert.True(started, log);
        }

        /// <summary>
        /// Plugs the stand-in adapter in or out, through its control file; the other lines are
        /// for the device in its range (stubs/win32/device_remote.c).
        /// </summary>
        public void SetAdapterPlugged(bool plugged, params string[] deviceLines)
        {
            File.WriteAllText(Path.Combine(_work, "adapter"), (plugged ? "plug\n" : "unplug\n") + string.Concat(deviceLines.Select(line => line + "\n")));
        }

        /// <summary>
        /// Registers this process with the service and returns the ultrawideband manager once it
        /// runs.
        /// </summary>
        public UltrawidebandAdapterManager Register(string name)
        {
            using (ManualResetEvent registered = new ManualResetEvent(false))
            {
                EventHandler onRegistered = delegate { registered.Set(); };
                WiCenterAPI.ApplicationRegisteredEvent += onRegistered;
                // The plug-in (002) lies beside the exe here; a client names the radio assembly it takes.
                WiCenterAPI.RegisterClientRadioExtension(typeof(UltrawidebandAdapterManager).Assembly);
                try
                {
                    Assert.Equal(RegistrationResult.Success, WiCenterAPI.RegisterApplication(Guid.NewGuid(), name));
                    _registered = true;
                    Assert.True(registered.WaitOne(20000), ReadLog());
                }
                finally
                {
                    WiCenterAPI.ApplicationRegisteredEvent -= onRegistered;
                }
            }
            Assert.NotNull(WiCenterAPI.DeviceManager);
            Assert.NotNull(WiCenterAPI.HardwareManager);
            UltrawidebandAdapterManager manager = null;
            Assert.True(WaitFor(() => WiCenterAPI.HardwareManager.AdapterManagers != null &&
                (manager = WiCenterAPI.HardwareManager.GetAdapterManager<UltrawidebandAdapterManager>()) != null &&
                manager.ManagerState == AdapterManagerState.Running));
            return manager;
        }

        /// <summary>
        /// Stops the service as the service control manager would, and waits for it to end.
        /// </summary>
        public void Stop()
        {
            Assert.True(End(), "the service process did not end");
        }

        public string ReadLog()
        {
            using (StreamReader reader = new StreamReader(new FileStream(Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// A service killed outright would leave its pipe behind for the next one.
        /// </summary>
        public void Dispose()
        {
            if (Pid != 0)
                End();
            Directory.Delete(_work, true);
        }

        private bool End()
        {
            if (_registered)
                WiCenterAPI.UnregisterApplication();
            _registered = false;
            Process.Start("kill", Pid.ToString()).WaitForExit();
            bool ended = WaitFor(() => !Directory.Exists("/proc/" + Pid));
            if (!ended)
                Process.Start("kill", "-9 " + Pid).WaitForExit();
            Pid = 0;
            return ended;
        }

        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 300; i++)
            {
                if (condition())
                    return true;
                Thread.Sleep(100);
            }
            return false;
        }
    }
}
