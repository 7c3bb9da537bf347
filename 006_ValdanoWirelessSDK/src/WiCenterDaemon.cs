/*
 * Runs the wireless daemon's lifecycle: startup, shutdown, and suspend and resume driven by power
 * events. On the caller's thread, Start tunes the thread pool, collects radio assemblies and
 * starts the hardware watcher. A background thread then starts Server, creates the two replicated
 * managers, subscribes to power events, stores persistent values and opens a global mutex before
 * setting started. Started, Stop and the manager properties depend on that background step
 * finishing. Stop undoes the steps roughly in reverse, and the power handler drives
 * EnterSuspendMode and LeaveSuspendMode, which walk the hardware manager's adapter managers under
 * one shared lock.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Reflection;
using System.Windows.Forms;

using Valdano.Replication;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;
using Valdano.Wireless.Core;

namespace Valdano.Wireless.SDK
{
	#region Privates
    
	static public class WiCenterDaemon
	{
		#region Private Constants
		#endregion

		#region Private Data - Members
		/// <summary>
		/// Handle opened at the end of initialization and closed by ReleaseGlobalMutex during Stop;
		/// it is null while no handle is open.
		/// </summary>
		static private Mutex fMutex = null;
        
        /// <summary>
        /// Set only by CompleteInitilization after every step succeeds, and cleared by a successful
        /// Stop. It therefore stays false while background initialization is still running.
        /// </summary>
        private static bool started = false;
		/// <summary>
		/// Filled by LoadRadioAssemblies and emptied by UnloadRadioAssemblies, each under a lock on
		/// the list itself; Server.Start registers its contents for replication.
		/// </summary>
		private static List<Assembly> ExtensionAssemblies = new List<Assembly>();
        private static List<ApplicationContext> _applicationList = new List<ApplicationContext>();

        /// <summary>
        /// Null until InitializeManagers runs and again after Cleanup; the public properties return
        /// null during those periods.
        /// </summary>
        private static WiCenterLocalHardwareManager _hardwareManager = null;
        private static RemoteDeviceManager _deviceManager = null;
        
        /// <summary>
        /// Serializes EnterSuspendMode and LeaveSuspendMode, so one never runs its adapter loop
        /// while the other is partway through.
        /// </summary>
        static private object fSuspendLock = new object();
        /// <summary>
        /// True between an EnterSuspendMode and the next LeaveSuspendMode; repeated calls in the
        /// same direction do nothing.
        /// </summary>
        static private bool fSuspended = false;

		static private Thread fStartupThread = null;
		#endregion

		#region Private Accessors
		#endregion

		#region Public Accessors
        static public bool SuspendModeEnabled
        {
            get { return fSuspended; }
        }

        static public bool Started
        {
            get { return started; }
        }

        static public RemoteDeviceManager RemoteDeviceManager
        {
            get { return _deviceManager; }
        }

        static public WiCenterLocalHardwareManager HardwareManager
        {
            get { return _hardwareManager; }
        }

        /// <summary>
        /// Reads the count under a lock on the list and returns 0 when the list is null.
        /// </summary>
        static public int ApplicationCount
        {
            get
            {
                int count = 0;
                if (_applicationList != null)
                {
                    lock (_applicationList)
                    {
                        count = _applicationList.Count;
                    }
                }
                return count;
            }
        }
		#endregion

		#region Public Methods
        /// <summary>
        /// Returns true as soon as the background initialization thread is launched, not when
        /// initialization finishes; Started reports completion. A null assemblyList throws inside
        /// LoadRadioAssemblies, and the exception is caught here, giving false. The handle type,
        /// handle and name are passed unchanged to HardwareWatcher.StartHardwareWatcher.
        /// </summary>
        static public bool Start(List<Assembly> assemblyList, NotifyHandleType handleType, IntPtr handle, string name)
        {
            try
            {
                if (started == false)
                {
                    Logging.Add("WiCenterDaemon is now starting...");
                    Logging.Add(string.Format("Handle Type: {0}", handleType));
                    Logging.Add(string.Format("Handle Ptr : {0}", handle.ToInt64()));
                    Logging.Add(string.Format("Name       : {0}", name));
                    SetupThreadPool();
                    if (LoadRadioAssemblies(assemblyList))
                    {
                        if (HardwareWatcher.StartHardwareWatcher(handleType, handle, name))
                        {
                            fStartupThread = new Thread(new ParameterizedThreadStart(CompleteInitilization));
                            // As a background thread, it does not keep the process alive, and
                            // Start returns without waiting for it.
                            fStartupThread.IsBackground = true;
                            fStartupThread.Name = "WiCenterDaemonInit";
                            fStartupThread.Start(null);
                            return true;
                        }
                        Logging.Add("WiCenterDaemon failed to start the Hardware Watcher", MessageLevel.Error);
                    }
                    else
                    {
                        Logging.Add("WiCenterDaemon failed to load radio assemblies", MessageLevel.Error);
                    }
                }
                else
                {
                    Logging.Add("Cannot Start WiCenterDaemon - It's already Started", MessageLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return false;
        }
		#endregion

		#region Private Methods
        /// <summary>
        /// Runs on the startup thread. Managers are created only after Server.Start succeeds. The
        /// power handler is attached only once the managers exist, because it walks
        /// HardwareManager, which is null before then. started is set last, so Stop cannot tear
        /// down a half-built daemon. Any failure is logged and leaves started false.
        /// </summary>
        static private void CompleteInitilization(object state)
        {
            try
            {
                if (Server.Start())
                {
                    if (InitializeManagers())
                    {
                        HardwareWatcher.OnPowerEvent += new EventHandler<PowerEventArgs>(HardwareWatcher_OnPowerEvent);
                        PersistentReplication.StoreAllPersistantValues();
                        InitializeGlobalMutex();
                        started = true;
                        Logging.Add("WiCenterDaemon has successfully started.");
                    }
                    else
                    {
                        Logging.Add("WiCenterDaemon failed to initialize the managers", MessageLevel.Error);
                    }
                }
                else
                {
                    Logging.Add("WiCenterDaemon failed to start the server part", MessageLevel.Error);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        static private void ReleaseGlobalMutex()
        {
            try
            {
                // Closing the handle and nulling the field make a second call a no-op.
                if (fMutex != null)
                {
                    fMutex.Close();
                    fMutex = null;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        static private void InitializeGlobalMutex()
        {
            try
            {
                bool CreateNew = false;
                // The access rule gives the world SID, meaning all users, only the Synchronize
                // right.
                MutexAccessRule rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Synchronize, AccessControlType.Allow);
                MutexSecurity security = new MutexSecurity();
                security.AddAccessRule(rule);

                // The Global\ prefix places the name in the machine-wide namespace, so processes
                // in every session see the same object. It is created unowned, and CreateNew is
                // not read afterwards.
                fMutex = new Mutex(false, "Global\\{78A79E4E-7DA0-4432-B5B5-39797204F620}", out CreateNew, security);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        /// <summary>
        /// Requires a completed start. Power events are detached first, because the suspend
        /// handlers walk HardwareManager, which Cleanup later sets to null. If Server.Stop fails,
        /// the method returns false with started still true and the hardware watcher still running.
        /// </summary>
        static public bool Stop()
        {
            try
            {
                if (started)
                {
                    Logging.Add("WiCenterDaemon is stopping...");
                    // A newly built delegate removes the earlier subscription, because delegates
                    // compare equal by target and method.
                    HardwareWatcher.OnPowerEvent -= new EventHandler<PowerEventArgs>(HardwareWatcher_OnPowerEvent);
                    ReleaseGlobalMutex();
                    if (UnloadRadioAssemblies())
                    {
                        if (Server.Stop())
                        {
                            HardwareWatcher.StopHardwareWatcher();
                            Cleanup();
                            started = false;
                            Logging.Add("WiCenterDaemon has successfully been stopped.");
                            return true;
                        }
                        else
                        {
                            Logging.Add("WiCenterDaemon Server failed to Stop", MessageLevel.Warning);
                        }
                    }
                    else
                    {
                        Logging.Add("WiCenter Daemon Failed to unload radio assemblies", MessageLevel.Warning);
                    }
                }
                else
                {
                    Logging.Add("WiCenterDaemon failed to stop - It wasn't started", MessageLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return false;
        }
        /// <summary>
        /// Raises the minimum worker and completion-port thread counts to 4 when either is below 4;
        /// SetMinThreads sets both together, so a pool at 2:2 becomes 4:4. Failures are logged and
        /// do not stop Start.
        /// </summary>
        static private void SetupThreadPool()
        {
            int minThreadsAvailableWorkingThreads = 0;
            int minThreadsAvailableCompletionPortThreads = 0;
            try
            {
                ThreadPool.GetMinThreads(out minThreadsAvailableWorkingThreads, out minThreadsAvailableCompletionPortThreads);
                Logging.Add(string.Format("Minimum threads available: {0}:{1}", minThreadsAvailableWorkingThreads, minThreadsAvailableCompletionPortThreads));
                if ((minThreadsAvailableWorkingThreads < 4) || (minThreadsAvailableCompletionPortThreads < 4))
                {
                    Logging.Add("Requesting the minimum amount of threads availabe to be raised to 4");
                    ThreadPool.SetMinThreads(4, 4);
                    // Reads the values back so the log shows what the pool actually accepted.
                    ThreadPool.GetMinThreads(out minThreadsAvailableWorkingThreads, out minThreadsAvailableCompletionPortThreads);
                    Logging.Add(string.Format("Minimum threads available: {0}:{1}", minThreadsAvailableWorkingThreads, minThreadsAvailableCompletionPortThreads));
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        static private bool InitializeManagers()
        {
            Logging.Add("Initializing the WiCenterDaemon Managers...");
            try
            {
                // FindOrCreate results are cast with as. If the hardware manager comes back as
                // another type, the InitializeAdapterManagers call throws, and the catch turns
                // that into a false result.
                _deviceManager = ReplicationManager.FindOrCreate(typeof(RemoteDeviceManager)) as RemoteDeviceManager;
                _hardwareManager = ReplicationManager.FindOrCreate(typeof(WiCenterLocalHardwareManager)) as WiCenterLocalHardwareManager;
                _hardwareManager.InitializeAdapterManagers();
                return true;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return false;
        }
        static private void Cleanup()
        {
            try
            {
                // Each empty using block disposes its manager, hardware manager first, and using
                // skips a null field. Nulling the fields makes the public properties return null
                // afterwards.
                using (_hardwareManager)
                {
                }
                _hardwareManager = null;
                using (_deviceManager)
                {
                }
                _deviceManager = null;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        /// <summary>
        /// Notify All AdapterManagers
        /// </summary>
        static public void EnterSuspendMode()
        {
            try
            {
                lock (fSuspendLock)
                {
                    // The flag is set before the adapters are notified and stays set even if some
                    // of them throw. A second suspend event waits on the lock, then finds the flag
                    // set and returns.
                    if (fSuspended == false)
                    {
                        fSuspended = true;
                        Logging.Add(string.Format("WiCenterDaemon.EnterSuspendMode: Starting..."));
                        foreach (AdapterManager adapterManager in HardwareManager.AdapterManagers.SafeList)
                        {
                            // The per-adapter try means one failing adapter manager does not stop
                            // the others from being told to suspend.
                            try
                            {
                                adapterManager.EnterSuspendMode();
                            }
                            catch (Exception ex)
                            {
                                Logging.Add(ex);
                            }
                        }

                        Logging.Add("WiCenterDaemon.EnterSuspendMode: Completed.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        /// <summary>
        /// 1) Notify all adapter managers
        /// 2) Recreate the adapter protocols of each adapter manager
        /// </summary>
        static public void LeaveSuspendMode()
        {
            try
            {
                lock (fSuspendLock)
                {
                    // Does nothing unless a suspend was entered; the whole adapter loop runs while
                    // the shared lock is held.
                    if (fSuspended == true)
                    {
                        fSuspended = false;
                        Logging.Add(string.Format("WiCenterDaemon.LeaveSuspendMode: Starting..."));
                        foreach (AdapterManager adapterManager in HardwareManager.AdapterManagers.SafeList)
                        {
                            try
                            {
                                adapterManager.LeaveSuspendMode();
                                // Each adapter's protocols are recreated right after that adapter
                                // leaves suspend. An exception from either call skips only the
                                // rest of that adapter's work.
                                _hardwareManager.FindAndCreateAdapterManagersAdapterProtocols(adapterManager, false);
                            }
                            catch (Exception ex)
                            {
                                Logging.Add(ex);
                            }
                        }

                        Logging.Add("WiCenterDaemon.LeaveSuspendMode: Completed.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        static private bool UnloadRadioAssemblies()
        {
            // Clearing the list is all this does, and the method returns true unconditionally.
            lock (ExtensionAssemblies)
            {
                ExtensionAssemblies.Clear();
            }
            return true;
        }
        static private bool LoadRadioAssemblies(List<Assembly> assemblyList)
        {
            // The null check sits outside the try, so the exception reaches Start's catch instead
            // of being logged here. Inside the try, errors are logged and the method still returns
            // true.
            if (assemblyList == null) throw new ArgumentNullException("assemblyList");
            try
            {
                lock (ExtensionAssemblies)
                {
                    // The assembly holding Adapter and the one holding RemoteDeviceManager go in
                    // ahead of the caller's entries. Null entries are skipped, and duplicates are
                    // not removed.
                    ExtensionAssemblies.Add(Assembly.GetAssembly(typeof(Valdano.Wireless.Core.Adapter)));
                    ExtensionAssemblies.Add(Assembly.GetAssembly(typeof(RemoteDeviceManager)));

                    foreach (Assembly assembly in assemblyList)
                        if (assembly != null)
                            ExtensionAssemblies.Add(assembly);

                    foreach (Assembly assembly in ExtensionAssemblies)
                    {
                        Logging.Add(string.Format("Loading Assembly: {0}", assembly.ToString()));
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return true;
        }
        #endregion

        #region Internal
        
        internal static List<Assembly> RadioAssemblies
        {
            // Returns the live list, not a copy, so Server.Start sees exactly what
            // LoadRadioAssemblies stored.
            get { return ExtensionAssemblies; }
        }

        internal static void TestResultCode(WiCenterResultCode Code)
        {
            // Only logs, at Alert level, with both the numeric value and the name; Success logs
            // nothing, and nothing is thrown.
            if (Code != WiCenterResultCode.Success)
            {
                Logging.Add(string.Format("WiCenterAPI has encountered a failed result code [{0}:{1}]", (int)Code, Code.ToString()), MessageLevel.Alert);
            }
        }
        #endregion
        #region Event Handlers
        static private void HardwareWatcher_OnPowerEvent(object sender, PowerEventArgs e)
        {
            // Every event is logged. Suspend and standby enter suspend mode synchronously on the
            // event's thread, and any of the three resume events starts LeaveSuspendMode on a new
            // thread. Other events cause no further action.
            Logging.Add(string.Format("WiCenterDaemon.PowerEvent: {0}", e.PowerEvent));
            if (e.PowerEvent == PowerEvents.PBT_APMSUSPEND ||
                e.PowerEvent == PowerEvents.PBT_APMSTANDBY)
            {
                EnterSuspendMode();
            }
            else if (e.PowerEvent == PowerEvents.PBT_APMRESUMEAUTOMATIC ||
                     e.PowerEvent == PowerEvents.PBT_APMRESUMESTANDBY ||
                     e.PowerEvent == PowerEvents.PBT_APMRESUMESUSPEND)
            {
                // Created with the default IsBackground of false, so it keeps the process alive
                // until it finishes. Exceptions are swallowed so that none escapes the thread.
                Thread theThread = new Thread(() =>
                    {
                        try { LeaveSuspendMode(); }
                        catch (Exception) { }
                    });
                theThread.Start();
                
            }
        }
        #endregion
        #region Internal Accessors
        #endregion
        #region Build Methods
        #endregion
        #region Public Constants
        #endregion
    }
    #endregion
}
