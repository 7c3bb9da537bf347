/*
 * Runs a Windows service that hosts the wireless SDK daemon. Start configures logging from
 * ServiceRegistry, records or checks the OS version in the registry, then loads plugin assemblies
 * and starts WiCenterDaemon. Stop, shutdown and the daemon's HardwareWatcher stop and shutdown
 * events all run the reverse path. Custom commands 128 and 129 start and drop the SDK while the
 * service keeps running. Each state change is reported through SetServiceStatus using one shared
 * SERVICE_STATUS, whose checkpoint advances while start is pending.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Valdano.Replication;
using Valdano.Utility.Log;
using Valdano.Utility.Plugins;
using Valdano.Utility.WindowsAPI;
using Valdano.Wireless.SDK;
using Microsoft.Win32;

namespace Valdano.WiCenterService
{
    public class BelvoNex : ServiceBase
    {
        #region *** Member Variables ***
        private IContainer components;
        private SERVICE_STATUS _serviceStatus = new SERVICE_STATUS();
        private List<Assembly> _assemblyList = new List<Assembly>();
        /// <summary>
        /// This is the next checkpoint to report while start is pending. It begins at 1 and is
        /// reset to 1 on RUNNING or STOPPED, so each start sequence counts 1, 2, 3 and so on.
        /// </summary>
        private uint _checkPointValue = 1;
        #endregion

        #region *** Constructors ***
        public BelvoNex()
        {
	        InitializeComponent();

            CanHandlePowerEvent = true;
            CanHandleSessionChangeEvent = true;
            CanPauseAndContinue = false;
            CanShutdown = true;
            CanStop = true;

            Advapi32.QueryServiceStatus(ServiceHandle, out _serviceStatus);
        }
        #endregion

        #region *** Cascaded Overloads ***
        protected override void OnCustomCommand(int command)
        {
            // Windows reserves codes 128–255 for user-defined service commands. Here 128 starts
            // the SDK and 129 stops it without stopping the service. Every code, handled or not,
            // is also passed to the base class.
            switch (command)
            {
                case 128: InitializeSDK(); break;
                case 129: StopSDK(); break;
            }
            base.OnCustomCommand(command);
        }

        protected override void OnStart(string[] args)
        {
            // START_PENDING is reported first so the Service Control Manager waits, with a
            // 60-second hint, while StartEverything runs; it can poll for about 5 seconds. RUNNING
            // is reported after StartEverything returns, even if the SDK failed to start.
            UpdateServiceState(SERVICE_STATE.SERVICE_START_PENDING);
            StartEverything();
            UpdateServiceState(SERVICE_STATE.SERVICE_RUNNING);
        }

        protected override void OnStop()
        {
            // STOPPED is reported even when stopping the SDK threw, because StopEverything logs or
            // swallows every error.
            UpdateServiceState(SERVICE_STATE.SERVICE_STOP_PENDING);
            StopEverything();
            UpdateServiceState(SERVICE_STATE.SERVICE_STOPPED);
        }

        protected override void OnShutdown()
        {
            OnStop();
        }
        #endregion

        #region *** Private Methods ***

        private void StopEverything()
        {
            // Logging is stopped after StopSDK so StopSDK's messages are still recorded. Because
            // it runs in finally, it happens even when StopSDK throws. Any failure in Logging.Stop
            // is ignored.
            try { StopSDK(); }
            catch (Exception ex) { Logging.Add(ex); }
            finally
            {
                try { Logging.Stop(); }
                catch (Exception) { }
            }
        }

        private void UpdateServiceState(SERVICE_STATE state)
        {
            // Checkpoints only count during a pending start, so this reset lets the next start
            // sequence begin at 1.
            if (state == SERVICE_STATE.SERVICE_RUNNING || state == SERVICE_STATE.SERVICE_STOPPED)
            {
                _checkPointValue = 1;
            }

            // Stop is the only control accepted, and only in RUNNING; while a state is pending, no
            // controls are accepted.
            if (state == SERVICE_STATE.SERVICE_RUNNING)
                _serviceStatus.dwControlsAccepted = SERVICE_ACCEPT.SERVICE_ACCEPT_STOP;
            else _serviceStatus.dwControlsAccepted = 0;
            _serviceStatus.dwWin32ExitCode = 0;
            _serviceStatus.dwCurrentState = state;
            _serviceStatus.dwWaitHint = 60000; // 1 minute
            _serviceStatus.dwServiceSpecificExitCode = 0;
            // Example: OnStart reports checkpoint 1, each poll in InitializeSDK reports 2, 3 and
            // so on, and RUNNING reports 0 and resets the counter. STOP_PENDING and STOPPED always
            // report 0.
            _serviceStatus.dwCheckPoint = (state == SERVICE_STATE.SERVICE_START_PENDING) ? _checkPointValue++ : 0;
            _serviceStatus.dwServiceType = SERVICE_TYPES.SERVICE_WIN32_OWN_PROCESS;

            Advapi32.SetServiceStatus(ServiceHandle, ref _serviceStatus);
        }

        /// <summary>
        /// Finds all plugin assemblies in the folder of the executable
        /// and loads them (if they are valid).
        /// </summary>
        private void LoadAssemblies()
        {
            // The list is cleared because InitializeSDK can run again after StopSDK, for instance
            // through command 128. The list is then passed whole to WiCenterDaemon.Start.
            _assemblyList.Clear();
            foreach (string rDLL in TalriTroPluginManager.FindPlugins(
                typeof(ReplicationServerAssemblyAttribute),
                System.IO.Path.GetDirectoryName(
                System.Reflection.Assembly.GetEntryAssembly().Location)))
            {
                // A path that fails to load is logged and skipped, so one bad file does not stop
                // the others from loading.
                try
                {
                    Assembly rAssembly = Assembly.LoadFile(rDLL);
                    _assemblyList.Add(rAssembly);
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
            }
        }

        private void StartEverything()
        {
            try
            {
                // Settings are applied before Logging.Start. Any failure here, including an
                // unparsable MessageLevel, is ignored, and startup continues without logging
                // started.
                Logging.AllowTcpClients = Valdano.WiCenterService.ServiceRegistry.LogToSocket;
                Logging.MinimumMessageLevel = Valdano.WiCenterService.ServiceRegistry.MessageLevel;
                Logging.WriteToFile = Valdano.WiCenterService.ServiceRegistry.LogToFile;
                Logging.WriteToDebugger = Valdano.WiCenterService.ServiceRegistry.LogToDebugger;
                Logging.DisplayCallingMethod = false;
                Logging.CatchExceptions = true;
                Logging.ShowExceptionErrorReport = false;
                Logging.Start();
            }
            catch (System.Exception) { }

            // Check to see if the major OS version has changed.
            try
            {
                Logging.Add("BelvoNex: OS Check", MessageLevel.Debug);
                // The key is opened writable because the first run stores the version values. If
                // the key is absent, the OS check is skipped.
                RegistryKey rInstallerKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    "SOFTWARE\\Valdano\\BelvoNex", RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (rInstallerKey != null)
                {
                    object rInstalledOsMajorVersion = rInstallerKey.GetValue("InstalledOsMajorVersion");
                    object rInstalledOsMinorVersion = rInstallerKey.GetValue("InstalledOsMinorVersion");

                    // Both values must exist to compare; if either is missing, both are written
                    // with the current version. Example: a stored 6.1 against a current 10.0 logs
                    // one critical message and the two versions, and startup carries on.
                    if ((rInstalledOsMajorVersion != null) &
                        (rInstalledOsMinorVersion != null))
                    {
                        int rMajor = Convert.ToInt32(rInstalledOsMajorVersion);
                        int rMinor = Convert.ToInt32(rInstalledOsMinorVersion);
                        if (rMajor != Environment.OSVersion.Version.Major ||
                            rMinor != Environment.OSVersion.Version.Minor)
                        {
                            // Ok the operating system has changed. (Prompt if needed)
                            Logging.Add("BelvoNex: The Operating System has changed since this program was installed. Please upgrade.", MessageLevel.Critical);
                            Logging.Add(string.Format("BelvoNex: Original OS = {0}.{1}",
                                rMajor, rMinor), MessageLevel.Warning);
                            Logging.Add(string.Format("BelvoNex: Current OS  = {0}.{1}",
                                Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor), MessageLevel.Warning);
                        }
                    }
                    else
                    {
                        // This is the first time up, after installation, so lets set the major version number.
                        Logging.Add("BelvoNex: Save OS Check info", MessageLevel.Warning);
                        rInstallerKey.SetValue("InstalledOsMajorVersion", Environment.OSVersion.Version.Major);
                        rInstallerKey.SetValue("InstalledOsMinorVersion", Environment.OSVersion.Version.Minor);
                    }
                    rInstallerKey.Close();
                }
            }
            catch (Exception ex10)
            {
                Logging.Add(ex10);
            }

            try
            {
                InitializeSDK();
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private void InitializeSDK()
        {
            try
            {
                // If the daemon is already running, for instance command 128 sent twice, only an
                // informational message is logged.
                if (WiCenterDaemon.Started == false)
                {
                    LoadAssemblies();
                    // The service handle and name let the daemon register device notifications
                    // against this service.
                    WiCenterDaemon.Start(_assemblyList, NotifyHandleType.DEVICE_NOTIFY_SERVICE_HANDLE, ServiceHandle, ServiceName);

                    // Wait until the WiCenterDaemon is up-and-running (and handling)
                    // the control messages.
                    int retryCount = 0;
                    // Polls every 100 ms for at most 50 tries, about 5 seconds. It reports
                    // START_PENDING on each try so the checkpoint advances and the Service Control
                    // Manager sees progress.
                    while (WiCenterDaemon.Started == false && retryCount < 50)
                    {
                        UpdateServiceState(SERVICE_STATE.SERVICE_START_PENDING);
                        Thread.Sleep(100);
                        retryCount++;
                    }

                    HardwareWatcher.OnStop += new EventHandler(HardwareWatcher_OnStop);
                    HardwareWatcher.OnShutdown += new EventHandler(HardwareWatcher_OnShutdown);
                    HardwareWatcher.OnPowerEvent += new EventHandler<PowerEventArgs>(HardwareWatcher_OnPowerEvent);

                    // retryCount is 50 when the loop used every try, and the SDK is then torn
                    // down.
                    if (retryCount == 50)
                    {
                        Logging.Add("BelvoNex: Cannot initialize SDK, do to timeout", MessageLevel.Critical);
                        StopSDK();
                    }
                }
                else
                {
                    Logging.Add("BelvoNex: Cannot initialize SDK, because its already started", MessageLevel.Informational);
                }
                ReclaimActiveMemory();
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private void StopSDK()
        {
            try
            {
                if (WiCenterDaemon.Started)
                {
                    WiCenterDaemon.Stop();
                    // A new delegate for the same instance and method compares equal to the one
                    // added in InitializeSDK, so this detaches it.
                    HardwareWatcher.OnStop -= new EventHandler(HardwareWatcher_OnStop);
                    HardwareWatcher.OnShutdown -= new EventHandler(HardwareWatcher_OnShutdown);
                    HardwareWatcher.OnPowerEvent -= new EventHandler<PowerEventArgs>(HardwareWatcher_OnPowerEvent);
                }
                else
                {
                    Logging.Add("BelvoNex: Cannot Stop SDK - because its not started", MessageLevel.Debug);
                }
            }
            catch (Exception ex10)
            {
                Logging.Add(ex10);
            }
            finally
            {
                // This runs even when the SDK was not started or Stop threw: a full collection
                // first, then the working-set limits are reapplied.
                GC.Collect();
                ReclaimActiveMemory();
            }
        }

        private void ReclaimActiveMemory()
        {
            try
            {
                Process rCurrentProcess = System.Diagnostics.Process.GetCurrentProcess();
                if (rCurrentProcess != null)
                {
                    // The bounds are in bytes: minimum 300,000 and maximum 300,000 × 2 + 150,000 =
                    // 750,000. Any exception from setting them is logged.
                    const int resourceMinimum = 300 * 1000;
                    const int resourceMaximum = resourceMinimum * 2 + (resourceMinimum / 2);
                    rCurrentProcess.MinWorkingSet = (IntPtr)resourceMinimum;
                    rCurrentProcess.MaxWorkingSet = (IntPtr)resourceMaximum;
                }
            }
            catch (Exception ex10)
            {
                Logging.Add(ex10);
            }
        }
        #endregion

        #region *** HardwareWatcher Events ***
        void HardwareWatcher_OnShutdown(object sender, EventArgs e)
        {
            OnShutdown();
        }

        void HardwareWatcher_OnStop(object sender, EventArgs e)
        {
            OnStop();
        }

        void HardwareWatcher_OnPowerEvent(object sender, PowerEventArgs e)
        {
            // Power changes are only logged; suspend and resume leave the SDK as it is.
            if (e.PowerEvent == PowerEvents.PBT_APMSUSPEND ||
                e.PowerEvent == PowerEvents.PBT_APMSTANDBY)
            {
                Logging.Add("BelvoNex: Going into Suspend or Standby", MessageLevel.Debug);
            }
            else if (e.PowerEvent == PowerEvents.PBT_APMRESUMESTANDBY
                || e.PowerEvent == PowerEvents.PBT_APMRESUMESUSPEND)
            {
                Logging.Add("BelvoNex: Resuming from Suspend or Standby", MessageLevel.Debug);
            }
        }
        #endregion

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "BelvoNex";
        }
    }

}
