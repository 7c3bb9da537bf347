/*
 * Keeps the Wireless USB connection contexts of paired devices in a registry tree under
 * HKEY_LOCAL_MACHINE. The tree has one numbered subkey per host, holding that host's CHID, and one
 * braced-GUID subkey per device, holding its CK, properties and vendor data. Start marks the cache
 * running, writes the current host and its eligible devices through Save, then loads the stored
 * devices back into the SDK manager through LoadAssociatedDevicesForHost. Opening the root key
 * registers a registry watcher whose notifications re-arm a one-shot timer, so a burst of changes
 * causes one reload, and reloads soon after a Save or Delete are skipped as the cache's own
 * writes. Loading runs in two passes so standalone devices exist before compound children are
 * attached to them, and a reload that changed a device raises
 * GlobalConnectionContextCacheUpdatedEvent.
 */
using System;
using Valdano.Utility.Helpers;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Wireless.Core;
using Valdano.Wireless.SDK.Ultrawideband.WirelessUSB;
using Microsoft.Win32;

namespace Valdano.Wireless.SDK.Ultrawideband
{
    using Replication;

    /// <summary>
    /// All state is static and shared by the registry-watcher callback, the timer thread and
    /// callers of Start, Save and Delete; only the load body is serialized, by LoadLock.
    /// </summary>
    internal static class GlobalConnectionContextCache
    {
        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE. Opening it writable or creating it needs write access to
        /// that hive, and failures are logged so that callers see a null key.
        /// </summary>
        private static readonly string GlobalCacheKey = @"SYSTEM\CurrentControlSet\Control\Wireless USB";

        /// <summary>
        /// The value names below are written by SaveHost and SaveDevice and read back by
        /// LoadWusbDevice, MasterCHID and GetKeyForHost, so renaming one stops entries written
        /// earlier from being read.
        /// </summary>
        private static readonly string BandGroups = "BandGroups";

        private static readonly string CK = "CK";

        private static readonly string CHID = "CHID";

        private static readonly string DevFriendlyName = "DeviceFriendlyName";

        private static readonly string HostFriendlyName = "HostFriendlyName";

        private static readonly string LangId = "LangID";

        private static readonly string HostVendorID = "HostVendorID";

        private static readonly string AssocMethod = "AssocMethod";

        private static readonly string DeviceAddress = "DeviceAddress";

        /// <summary>
        /// Subkey names inside each device key: Properties holds friendly name, band groups,
        /// language and address; Keys holds CK; the vendor-named subkey under Vendor holds the user
        /// name, device type and compound parent link.
        /// </summary>
        private static readonly string SubKeyName_Properties = "Properties";

        private static readonly string SubKeyName_Keys = "Keys";

        private static readonly string SubKeyName_Vendor = "Vendor";

        private static readonly string SubKeyName_VendorName = "Valdano";

        private static readonly string SubKeyName_CompoundParent = "CompoundParent";

        private static readonly string SubKeyName_DeviceType = "UsbDeviceType";

        /// <summary>
        /// Milliseconds passed to Timer.Change as the one-shot delay; each watcher notification
        /// pushes the pending reload back by this amount.
        /// </summary>
        private static readonly int EventTimerTime = 500;

        /// <summary>
        /// Length of a GUID in braced "B" form, 38 characters. Device key names, CK values and
        /// compound parent ids must match it exactly, so the unbraced 36-character form is
        /// rejected.
        /// </summary>
        private static readonly int ExpectedGuidStrLength = Guid.Empty.ToString("B").Length;

        /// <summary>
        /// Created by Start with due time and period both Infinite, so it fires only after a
        /// watcher notification arms it; null while stopped.
        /// </summary>
        private static System.Threading.Timer EventTimer = null;

        /// <summary>
        /// Guards the entry points: Save, Delete, loading and both callbacks do nothing unless it
        /// is true.
        /// </summary>
        private static bool Started = false;

        private static bool Starting = false;

        private static Synchronizer SyncronizerObject = null;

        /// <summary>
        /// Records whether a watch on GlobalCacheKey is registered, so MasterGCCCKey registers only
        /// when none is; Stop resets it.
        /// </summary>
        private static bool WatchingRegistry = false;

        /// <summary>
        /// Serializes the load body between the timer thread and the thread calling Start; Save and
        /// Delete do not take it.
        /// </summary>
        private static object LoadLock = new object();

        /// <summary>
        /// Raised with a null sender after a load that changed at least one device; Stop sets it to
        /// null, dropping all subscribers.
        /// </summary>
        public static event EventHandler GlobalConnectionContextCacheUpdatedEvent;

        /// <summary>
        /// Opens a new writable handle on every access, which the caller must Close. If the key is
        /// missing it is created again, and null is returned if opening or creating throws.
        /// </summary>
        private static RegistryKey MasterGCCCKey
        {
            get
            {
                RegistryKey rk = null;
                if (rk == null)
                {
                    try
                    {
                        rk = Registry.LocalMachine.OpenSubKey(GlobalCacheKey, true);

                        if (rk == null)
                        {
                            // When the key had to be recreated, an existing registration is
                            // dropped so the block below registers again on the new key.
                            if (WatchingRegistry == true)
                            {
                                WatchingRegistry = false;
                                RegistryWatcher.UnregisterForUpdates(GlobalCacheKey);
                            }
                            
                            rk = Registry.LocalMachine.CreateSubKey(GlobalCacheKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                        }

                        if (WatchingRegistry == false)
                        {
                            WatchingRegistry = true;
                            // RegistryWatcherUpdateHandler receives the change notifications for
                            // this key.
                            RegistryWatcher.RegisterForRegistryUpdates((uint)RegistryWatcher.RootKey.HKLM, GlobalCacheKey, true, RegistryWatcherUpdateHandler);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Add(ex);
                    }
                }

                return rk;
            }
        }

        /// <summary>
        /// Picks the host key with the most subkeys, that is stored devices, among hosts that have
        /// a non-empty CHID value. The comparison is strict, so on a tie the first enumerated host
        /// wins, and maxKeys starts at -1 so a host with no devices still counts. Example: host 0
        /// with 2 device keys and host 1 with 3 give host 1's CHID. Returns WusbRadioId.Empty when
        /// no host has a CHID.
        /// </summary>
        internal static WusbRadioId MasterCHID
        {
            get
            {
                RegistryKey rk = null;
                RegistryKey hostRk = null;
                WusbRadioId masterCHID = WusbRadioId.Empty;
                string hostGuidStr = string.Empty;
                int maxKeys = -1;

                if (rk == null)
                {
                    try
                    {
                        rk = MasterGCCCKey;
                        if (rk != null)
                        {
                            foreach (string hostStr in rk.GetSubKeyNames())
                            {
                                // A CHID that is not a valid GUID makes new Guid throw; the catch
                                // logs it and moves on to the next host, keeping the best match
                                // found so far.
                                try
                                {
                                    if (hostRk == null)
                                    {
                                        hostRk = rk.OpenSubKey(hostStr, RegistryKeyPermissionCheck.ReadSubTree);
                                    }

                                    if (hostRk != null)
                                    {
                                        int numKeys = hostRk.GetSubKeyNames().Length;
                                        if (numKeys > maxKeys)
                                        {
                                            // maxKeys is updated only when the CHID is present, so
                                            // a host without one cannot block a host with fewer
                                            // devices that has one.
                                            hostGuidStr = hostRk.GetValue(CHID) as string;
                                            if (string.IsNullOrEmpty(hostGuidStr) == false)
                                            {
                                                maxKeys = numKeys;
                                                masterCHID = new WusbRadioId(new Guid(hostGuidStr));
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logging.Add(ex);
                                }
                                finally
                                {
                                    // Each host handle is closed within its own iteration, so the
                                    // next host opens a fresh one.
                                    if (hostRk != null)
                                    {
                                        hostRk.Close();
                                    }

                                    hostRk = null;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Add(ex);
                    }
                    finally
                    {
                        if (rk != null)
                        {
                            rk.Close();
                        }

                        rk = null;
                    }
                }

                return masterCHID;
            }
        }

        private static AccurateTimer LastSaveTime = new AccurateTimer();

        /// <summary>
        /// Ignores notifications while stopped. Otherwise re-arms the one-shot timer, so several
        /// notifications within 500 ms collapse into one TimerEventHandler call 500 ms after the
        /// last of them.
        /// </summary>
        private static void RegistryWatcherUpdateHandler(RegistryWatcherEventArgs args)
        {
            if (Started == false)
            {
                return;
            }
            
            Logging.Add("GlobalConnectionContextCache.RegistryWatcherUpdateHandler");

            EventTimer.Change(EventTimerTime, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Runs on a thread-pool thread. Skips the reload while LastSaveTime has not passed the
        /// 4000 given to HasTimerElapsed since the last Save or Delete. Changes made by others
        /// inside that window are not reloaded until a later notification or Start.
        /// </summary>
        private static void TimerEventHandler(object state)
        {
            bool wroteToRegistry = false;

            if (Started)
            {
                wroteToRegistry = !LastSaveTime.HasTimerElapsed(4000);
                if (wroteToRegistry == false)
                {
                    LoadAssociatedDevicesForHost();
                }
                else
                {
                    Logging.Add("GlobalConnectionContextCache.TimerEventHandler: Not going to load devices.. we changed the registry.");
                }
            }
        }

        /// <summary>
        /// Sets the invoker RegistryWatcher uses. Stop disposes and clears it and Start does not
        /// recreate it, so call this again before restarting.
        /// </summary>
        public static void InitializeInvokeObject()
        {
            SyncronizerObject = new Synchronizer();
            RegistryWatcher.Invoker = SyncronizerObject;
        }

        /// <summary>
        /// Started is set before Save and the load because both return at once otherwise. Save
        /// writes only if ReplicationManager has also started, but the load runs either way. A
        /// second call while started does nothing.
        /// </summary>
        public static void Start()
        {
            if (Started == false)
            {
                try
                {
                    Started = true;
                    Starting = true;
                    EventTimer = new System.Threading.Timer(TimerEventHandler, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                    Save();
                    LoadAssociatedDevicesForHost();
                }
                finally
                {
                    Starting = false;
                }
            }
        }

        public static void Stop()
        {
            if (Started == true)
            {
                // Clearing Started first makes a notification or timer callback that arrives
                // during teardown return early.
                Started = false;
                RegistryWatcher.Invoker = null;

                if (SyncronizerObject != null)
                {
                    SyncronizerObject.Dispose();
                }
                SyncronizerObject = null;

                if (EventTimer != null)
                {
                    EventTimer.Dispose();
                }
                EventTimer = null;

                // Subscribers must subscribe again after a new Start.
                GlobalConnectionContextCacheUpdatedEvent = null;

                // With this reset, the next MasterGCCCKey access registers a new watch.
                WatchingRegistry = false;
                RegistryWatcher.UnregisterForUpdates(GlobalCacheKey);
            }
        }

        /// <summary>
        /// Removes one device's key from the current host's entry. The timer is restarted before
        /// deleting, so the watcher notification this causes is ignored by TimerEventHandler.
        /// Nothing is removed when stopped, when no host key is available or when no subkey
        /// matches; GetKeyForHost may still create and seed a host key if none matches the CHID.
        /// </summary>
        internal static void Delete(WusbRadioId cdid)
        {
            RegistryKey hostRk = null;
            Logging.Add(string.Format("GlobalConnectionContextCache.Delete: {0}", cdid));
            LastSaveTime.StartTimer();
            try
            {
                if (Started)
                {
                    WusbRadioId hostChid = UltrawidebandSDK.Manager.MasterCHID;

                    hostRk = GetKeyForHost(hostChid);

                    if (hostRk != null)
                    {
                        bool subKeyFound = false;

                        // Checks for the subkey first, ignoring case, because DeleteSubKeyTree
                        // throws when the subkey is absent.
                        foreach (string keyStr in hostRk.GetSubKeyNames())
                        {
                            if (string.Equals(keyStr, cdid.ToString(), StringComparison.OrdinalIgnoreCase) == true)
                            {
                                subKeyFound = true;
                                break;
                            }
                        }

                        if (subKeyFound == true)
                        {
                            hostRk.DeleteSubKeyTree(cdid.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                if (hostRk != null)
                {
                    hostRk.Close();
                }

                hostRk = null;
            }
        }

        /// <summary>
        /// Writes the current host and its eligible devices, only when both this cache and
        /// ReplicationManager are started. Existing device keys are overwritten in place, but keys
        /// of devices that are no longer eligible stay, so removal goes through Delete. If no host
        /// key is obtained, SaveHost throws ArgumentNullException, which is logged here.
        /// </summary>
        internal static void Save()
        {
            RegistryKey hostRk = null;
            try
            {
                if (Started == true && ReplicationManager.Started == true)
                {
                    // Restarted before writing so the watcher notifications caused by the writes
                    // below fall inside TimerEventHandler's skip window.
                    LastSaveTime.StartTimer();
                    Logging.Add("GlobalConnectionContextCache.Save: Starting...");

                    WusbRadioId hostChid = UltrawidebandSDK.Manager.MasterCHID;

                    hostRk = GetKeyForHost(hostChid);

                    SaveHost(hostChid, hostRk);
                    Logging.Add("GlobalConnectionContextCache.Save: Completed...");
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                if (hostRk != null)
                {
                    hostRk.Close();
                }

                hostRk = null;
            }
        }

        /// <summary>
        /// Applies every stored device of the current host to the SDK manager; a missing host key
        /// leaves success false and raises no event.
        /// </summary>
        internal static void LoadAssociatedDevicesForHost()
        {
            RegistryKey hostRk = null;
            bool success = false;

            try
            {
                if (Started == true)
                {
                    lock (LoadLock)
                    {
                        Logging.Add("GlobalConnectionContextCache.LoadAssociatedDevicesForHost: Starting...");
                        WusbRadioId hostChid = UltrawidebandSDK.Manager.MasterCHID;

                        hostRk = GetKeyForHost(hostChid);

                        if (hostRk != null)
                        {
                            // Two passes over the same key names. The first skips compound
                            // children so every parent device exists in the manager. The second
                            // passes true and handles every key, attaching children to parents
                            // found through FindWirelessDevice and reapplying standalone devices.
                            foreach (string cdidStr in hostRk.GetSubKeyNames())
                            {
                                // success becomes true if any call reports a change; attaching a
                                // compound child never sets it, since only the standalone branch
                                // of LoadWusbDevice reports changes.
                                success |= LoadWusbDevice(hostRk, cdidStr, false);
                            }

                            foreach (string cdidStr in hostRk.GetSubKeyNames())
                            {
                                success |= LoadWusbDevice(hostRk, cdidStr, true);
                            }
                        }

                        Logging.Add("GlobalConnectionContextCache.LoadAssociatedDevicesForHost: Complete.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                if (hostRk != null)
                {
                    hostRk.Close();
                }

                hostRk = null;
            }

            // The event is raised after the lock is released and the host key is closed, so
            // handlers run without LoadLock held; exceptions from handlers are logged and not
            // rethrown.
            if (success == true)
            {
                try
                {
                    Logging.Add("GlobalConnectionContextCache.LoadAssociatedDevicesForHost: Sending Update Event...");
                    if (GlobalConnectionContextCacheUpdatedEvent != null)
                    {
                        GlobalConnectionContextCacheUpdatedEvent(null, EventArgs.Empty);
                    }
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
            }
        }

        /// <summary>
        /// Loads one device key into the manager. Returns true only when a standalone device was
        /// created, its connection context replaced or its authentication state changed. Key names
        /// that are not braced GUIDs are skipped with a log entry, and with loadCompoundDevices
        /// false, keys carrying a CompoundParent return false before anything else is read.
        /// </summary>
        private static bool LoadWusbDevice(RegistryKey hostRk, string cdidStr, bool loadCompoundDevices)
        {
            RegistryKey cdidRk = null;
            RegistryKey propRk = null;
            RegistryKey keysRk = null;
            RegistryKey useDevRk = null;

            string ckStr = string.Empty;
            string friendlyName = string.Empty;
            string userName = string.Empty;
            int bandGroups = 0;
            int langId = 0;

            WirelessUsbConnectionContext cc;
            WusbRadioId chid;
            WirelessUsbRemoteRadioServer remoteDevice = null;

            bool anyChanges = false;

            WusbRadioId compoundParent = WusbRadioId.Empty;
            bool deviceIsCompoundChild = false;

            UsbDeviceType deviceType = UsbDeviceType.Invalid;
            
            int deviceTypeNum = 0;
            long deviceMacAddressUlong = 0;
            
            try
            {
                chid = UltrawidebandSDK.Manager.MasterCHID;
                
                if (cdidStr.Length == ExpectedGuidStrLength)
                {
                    cdidRk = hostRk.OpenSubKey(cdidStr);
                    if (cdidRk != null)
                    {
                        compoundParent = GetCompoundParent(cdidRk);
                        deviceIsCompoundChild = !compoundParent.IsEmpty;

                        if (loadCompoundDevices == false)
                        {
                            if (deviceIsCompoundChild == true)
                            {
                                return false;
                            }
                        }

                        propRk = cdidRk.OpenSubKey(SubKeyName_Properties);
                        keysRk = cdidRk.OpenSubKey(SubKeyName_Keys);

                        // The vendor subkey is optional; without it userName stays empty and
                        // deviceType stays Invalid, and userName then falls back to the friendly
                        // name.
                        useDevRk = cdidRk.OpenSubKey(SubKeyName_Vendor, false);
                        if (useDevRk != null)
                        {
                            useDevRk = useDevRk.OpenSubKey(SubKeyName_VendorName, false);
                        }

                        if (useDevRk != null)
                        {
                            userName = RegistryWatcher.TryGetValue(useDevRk, DevFriendlyName, string.Empty) as string;
                            deviceTypeNum = (int)RegistryWatcher.TryGetValue(useDevRk, SubKeyName_DeviceType, 0);
                            deviceType = (UsbDeviceType)deviceTypeNum;
                        }

                        if (propRk != null && keysRk != null)
                        {
                            friendlyName = RegistryWatcher.TryGetValue(propRk, DevFriendlyName, string.Empty) as string;

                            ckStr = RegistryWatcher.TryGetValue(keysRk, CK, WusbRadioId.Empty.ToString()) as string;
                            // Each default has the boxed type its cast expects, for example 0L for
                            // the QWord address, because unboxing a boxed int as long would throw.
                            bandGroups = (int)RegistryWatcher.TryGetValue(propRk, BandGroups, 0);
                            langId = (int)RegistryWatcher.TryGetValue(propRk, LangId, 0);
                            deviceMacAddressUlong = (long)RegistryWatcher.TryGetValue(propRk, DeviceAddress, 0L);

                            // Name fallback chain: an empty stored friendly name becomes
                            // DefaultUsbRemoteName, and an empty user name then takes the friendly
                            // name.
                            if (string.IsNullOrEmpty(friendlyName) == true)
                            {
                                friendlyName = UltrawidebandAdapterManagerServer.DefaultUsbRemoteName;
                            }
                            if (string.IsNullOrEmpty(userName) == true)
                            {
                                userName = friendlyName;
                            }

                            // A missing CK yields the default string, which is then rejected
                            // either by this length check or, if it parses, by the IsEmpty check
                            // below.
                            if (ckStr != null && ckStr.Length == ExpectedGuidStrLength)
                            {
                                cc = new WirelessUsbConnectionContext();
                                cc.CK = new WusbRadioId(new Guid(ckStr));
                                cc.CDID = new WusbRadioId(new Guid(cdidStr));
                                cc.CHID = chid;

                                if (cc.CDID.IsEmpty == true || cc.CK.IsEmpty == true)
                                {
                                    Logging.Add("GlobalConnectionContextCache.LoadAssociatedDevicesForHost: Cdid or Ck was empty", MessageLevel.Notify);
                                    return false;
                                }

                                Logging.Add(string.Format("GlobalConnectionContextCache.LoadAssociatedDevicesForHost: Found Device: {0}:{1}", friendlyName, cc));

                                // A compound child is not registered as a device of its own; its
                                // context and stored address are handed to the parent through
                                // AddCompoundChild.
                                if (deviceIsCompoundChild == true)
                                {
                                    Logging.Add(string.Format("GlobalConnectionContextCache.LoadAssociatedDevicesForHost: Compound Device: {0} - Parent: {1}", cc.CDID, compoundParent));

                                    remoteDevice = UltrawidebandSDK.Manager.FindWirelessDevice(compoundParent);
                                    if (remoteDevice.AddCompoundChild(cc, new MacAddress(Convert.ToUInt64(deviceMacAddressUlong))) == true)
                                    {
                                        // When the child was added and the parent is in Automatic
                                        // security, the property is set to Initiating and straight
                                        // back, so it passes through a transition and ends on its
                                        // previous value.
                                        if (remoteDevice.ConnectionSecurity == RemoteConnectionSecurityStatus.Automatic)
                                        {
                                            remoteDevice.ConnectionSecurity = RemoteConnectionSecurityStatus.Initiating;
                                            remoteDevice.ConnectionSecurity = RemoteConnectionSecurityStatus.Automatic;
                                        }
                                    }
                                }
                                else
                                {
                                    // Devices already known to the manager keep their state; new
                                    // ones are created with Automatic security and the stored
                                    // device type, and count as a change.
                                    remoteDevice = UltrawidebandSDK.Manager.FindWirelessDevice(cc.CDID);

                                    if (remoteDevice == null)
                                    {
                                        remoteDevice = (WirelessUsbRemoteRadioServer)UltrawidebandSDK.Manager.FindOrCreateWirelessDevice(cc);
                                        remoteDevice.ConnectionSecurity = RemoteConnectionSecurityStatus.Automatic;
                                        remoteDevice.UnderlyingUsbDevice.DeviceType = deviceType;
                                        anyChanges = true;
                                    }

                                    // Stored names only fill blanks, so names set in the running
                                    // session take precedence over the registry, while language,
                                    // band groups and address are always overwritten from the
                                    // registry.
                                    if (string.IsNullOrEmpty(remoteDevice.Name) == true)
                                    {
                                        remoteDevice.Name = userName;
                                    }

                                    if (string.IsNullOrEmpty(remoteDevice.FriendlyName) == true)
                                    {
                                        remoteDevice.FriendlyName = friendlyName;
                                    }

                                    remoteDevice.LanguageId = (uint)langId;
                                    // Masked with 0x8fff and then narrowed to ushort, so bits
                                    // outside the mask are dropped; for example, a stored 0x10003
                                    // becomes 0x0003.
                                    remoteDevice.SupportedBandGroups = (UwbBandGroups)((ushort)(bandGroups & 0x8fff));
                                    remoteDevice.DeviceAddress = new MacAddress(Convert.ToUInt64(deviceMacAddressUlong));

                                    // The stored context replaces the live one only when they
                                    // differ, and only then does it count as a change.
                                    if (remoteDevice.ConnectionContext.Equals(cc) == false)
                                    {
                                        remoteDevice.ConnectionContext = cc;
                                        anyChanges = true;
                                    }

                                    // Devices with no known association method are marked
                                    // PrePaired; this does not count as a change.
                                    if (remoteDevice.MethodAssociated == AssociationMethod.Unknown)
                                    {
                                        remoteDevice.MethodAssociated = AssociationMethod.PrePaired;
                                    }

                                    if (remoteDevice.AuthenticationState != WirelessRadioAuthentication.Authenticated)
                                    {
                                        remoteDevice.AuthenticationState = WirelessRadioAuthentication.Authenticated;
                                        anyChanges = true;
                                    }
                                }
                            }
                            else
                            {
                                Logging.Add("GlobalConnectionContextCache.LoadAssociatedDevicesForHost: CK value was invalid.", MessageLevel.Notify);
                            }
                        }
                        else
                        {
                            Logging.Add("GlobalConnectionContextCache.LoadAssociatedDevicesForHost: Key does not have proper subkeys.", MessageLevel.Notify);
                        }
                    }
                    else
                    {
                        Logging.Add("GlobalConnectionContextCache.LoadAssociatedDevicesForHost: Key has at least 1 invalid property value.", MessageLevel.Notify);
                    }
                }
                else
                {
                    Logging.Add(string.Format("GlobalConnectionContextCache.LoadAssociatedDevicesForHost: CDID was an invalid format: {0}", cdidStr), MessageLevel.Notify);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                // Also reached on the early returns, so each opened key is closed on every path.
                if (cdidRk != null)
                {
                    cdidRk.Close();
                }

                cdidRk = null;

                if (propRk != null)
                {
                    propRk.Close();
                }

                propRk = null;

                if (keysRk != null)
                {
                    keysRk.Close();
                }

                keysRk = null;

                if (useDevRk != null)
                {
                    useDevRk.Close();
                }

                useDevRk = null;
            }

            return anyChanges;
        }

        /// <summary>
        /// Reads the CompoundParent string under the vendor subkey and returns it as an id. Returns
        /// WusbRadioId.Empty when the subkeys or value are missing, when the string is not 38
        /// characters, or when it fails to parse (logged). Standalone devices therefore get an
        /// empty parent, which is how LoadWusbDevice tells them apart.
        /// </summary>
        private static WusbRadioId GetCompoundParent(RegistryKey deviceRk)
        {
            WusbRadioId compundParent = WusbRadioId.Empty;
            RegistryKey useDevRk = null;
            string compundParentStr = null;

            try
            {
                if (deviceRk != null)
                {
                    useDevRk = deviceRk.OpenSubKey(SubKeyName_Vendor, RegistryKeyPermissionCheck.ReadSubTree);
                    if (useDevRk != null)
                    {
                        useDevRk = useDevRk.OpenSubKey(SubKeyName_VendorName, RegistryKeyPermissionCheck.ReadSubTree);

                        if (useDevRk != null)
                        {
                            compundParentStr = useDevRk.GetValue(SubKeyName_CompoundParent) as string;
                            
                            if (string.IsNullOrEmpty(compundParentStr) == false)
                            {
                                if (compundParentStr.Length == ExpectedGuidStrLength)
                                {
                                    compundParent = new WusbRadioId(new Guid(compundParentStr));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                if (useDevRk != null)
                {
                    useDevRk.Close();
                }

                useDevRk = null;
            }

            return compundParent;
        }

        /// <summary>
        /// Writes one device key under hostRk named after deviceCC.CDID: CK under Keys, descriptive
        /// values under Properties, and the user name and device type under the vendor subkey. With
        /// compoundDevice true, the key is marked as a child by writing CompoundParent as the CDID
        /// of remoteDevice's main connection context. A non-compound call for a device whose
        /// compound connection is in use also writes a key for CompoundConnectionContext, carrying
        /// the same descriptive values as the parent.
        /// </summary>
        private static void SaveDevice(WirelessUsbRemoteRadio remoteDevice, WirelessUsbConnectionContext deviceCC, RegistryKey hostRk, bool compoundDevice)
        {
            if (hostRk == null)
            {
                throw new ArgumentNullException("hostRk");
            }

            if (remoteDevice == null)
            {
                throw new ArgumentNullException("remoteDevice");
            }

            RegistryKey cdidRk = null;
            RegistryKey keysRk = null;
            RegistryKey propRk = null;
            RegistryKey useDev = null;

            WusbRadioId cdid = deviceCC.CDID;
            WusbRadioId ck = deviceCC.CK;

            uint bandGroups = 0;
            string friendlyName = null;
            uint langId = 0;

            string userName = null;

            UsbDeviceType deviceType = UsbDeviceType.Invalid;

            MacAddress deviceMacAddress = MacAddress.Empty;

            // Properties are read in their own try, so a failing getter still lets the key be
            // written with the values read so far and defaults for the rest.
            try
            {
                bandGroups = (uint)remoteDevice.SupportedBandGroups;
                friendlyName = remoteDevice.FriendlyName;
                langId = remoteDevice.LanguageId;

                userName = remoteDevice.Name;

                deviceType = remoteDevice.UnderlyingUsbDevice.DeviceType;

                deviceMacAddress = remoteDevice.DeviceAddress;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            try
            {
                // The device key is opened writable or created, and CreateSubKey below also opens
                // existing subkeys, so a save overwrites these values in place and leaves other
                // values alone.
                if ((cdidRk = hostRk.OpenSubKey(cdid.ToString(), RegistryKeyPermissionCheck.ReadWriteSubTree)) == null)
                {
                    cdidRk = hostRk.CreateSubKey(cdid.ToString(), RegistryKeyPermissionCheck.ReadWriteSubTree);
                }

                propRk = cdidRk.CreateSubKey(SubKeyName_Properties, RegistryKeyPermissionCheck.ReadWriteSubTree);
                keysRk = cdidRk.CreateSubKey(SubKeyName_Keys, RegistryKeyPermissionCheck.ReadWriteSubTree);

                keysRk.SetValue(CK, ck.ToString(), RegistryValueKind.String);
                
                propRk.SetValue(DevFriendlyName, friendlyName, RegistryValueKind.String);
                propRk.SetValue(BandGroups, bandGroups, RegistryValueKind.DWord);
                propRk.SetValue(LangId, langId, RegistryValueKind.DWord);
                // HostVendorID and AssocMethod are written as fixed numbers; LoadWusbDevice reads
                // neither of them.
                propRk.SetValue(HostVendorID, 0x13dc, RegistryValueKind.DWord);
                propRk.SetValue(AssocMethod, 1, RegistryValueKind.DWord);
                // Stored as a QWord, so LoadWusbDevice reads it back as a long.
                propRk.SetValue(DeviceAddress, deviceMacAddress.ToUInt64(), RegistryValueKind.QWord);

                useDev = cdidRk.CreateSubKey(SubKeyName_Vendor, RegistryKeyPermissionCheck.ReadWriteSubTree);
                useDev = useDev.CreateSubKey(SubKeyName_VendorName, RegistryKeyPermissionCheck.ReadWriteSubTree);
                useDev.SetValue(DevFriendlyName, userName);
                useDev.SetValue(SubKeyName_DeviceType, (int)deviceType);

                // The recursive call passes true and so never recurses again; at most two device
                // keys are written per device.
                if (compoundDevice == true)
                {
                    useDev.SetValue(SubKeyName_CompoundParent, remoteDevice.ConnectionContext.CDID.ToString(), RegistryValueKind.String);
                }
                else if (remoteDevice.CompoundConnectionInUse == true)
                {
                    SaveDevice(remoteDevice, remoteDevice.CompoundConnectionContext, hostRk, true);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                if (cdidRk != null)
                {
                    cdidRk.Close();
                }

                cdidRk = null;

                if (propRk != null)
                {
                    propRk.Close();
                }

                propRk = null;

                if (keysRk != null)
                {
                    keysRk.Close();
                }

                keysRk = null;

                if (useDev != null)
                {
                    useDev.Close();
                }

                useDev = null;
            }
        }

        /// <summary>
        /// Writes the host values, then one key per eligible device. The host values sit in a try
        /// of their own, so a failure there still lets devices be saved. Band groups is always
        /// 0x0003, and the language is the current culture's LCID, so saving under another culture
        /// rewrites it.
        /// </summary>
        private static void SaveHost(WusbRadioId hostChid, RegistryKey hostRk)
        {
            if (hostRk == null)
            {
                throw new ArgumentNullException("hostRk");
            }

            uint bandGroups = 0x0003;
            string compName = null;
            uint localeId = 0;

            try
            {
                compName = AppInfo.ComputerName;
                localeId = (uint)System.Globalization.CultureInfo.CurrentCulture.LCID;

                hostRk.SetValue(BandGroups, bandGroups, RegistryValueKind.DWord);
                hostRk.SetValue(CHID, hostChid.ToString(), RegistryValueKind.String);
                hostRk.SetValue(HostFriendlyName, compName, RegistryValueKind.String);
                hostRk.SetValue(LangId, localeId, RegistryValueKind.DWord);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            try
            {
                // A device is saved only if it is authenticated, not Replicated, bound to this
                // host's CHID and of known connection model. The try surrounds the whole loop, so
                // an exception from one device stops the devices after it from being saved.
                foreach (WirelessUsbRemoteRadio rr in UltrawidebandSDK.Manager.WirelessProtocols.SafeList)
                {
                    if (rr.AuthenticationState != WirelessRadioAuthentication.Authenticated)
                    {
                        continue;
                    }

                    if (rr.MethodAssociated == AssociationMethod.Replicated)
                    {
                        continue;
                    }

                    if (rr.ConnectionContext.CHID != hostChid)
                    {
                        continue;
                    }

                    if (rr.ConnectionModel == WirelessUsbConnectionModel.Unknown)
                    {
                        continue;
                    }

                    SaveDevice(rr, rr.ConnectionContext, hostRk, false);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Returns an open writable handle to the host key whose CHID value matches hostChid,
        /// ignoring case; the caller must Close it. If none matches, it creates a key named by the
        /// smallest unused non-negative integer and seeds it with SaveHost, which also writes that
        /// host's devices. Returns null for an empty hostChid or when the root key cannot be
        /// opened.
        /// </summary>
        private static RegistryKey GetKeyForHost(WusbRadioId hostChid)
        {
            RegistryKey rk = null;
            RegistryKey hostRk = null;
            string hostStr = null;
            RegistryKey matchingRk = null;

            try
            {
                rk = MasterGCCCKey;

                if (rk != null && hostChid.IsEmpty == false)
                {
                    foreach (string hostId in rk.GetSubKeyNames())
                    {
                        if ((hostRk = rk.OpenSubKey(hostId, RegistryKeyPermissionCheck.ReadWriteSubTree)) != null)
                        {
                            hostStr = hostRk.GetValue(CHID) as string;

                            if (string.Equals(hostStr, hostChid.ToString(), StringComparison.OrdinalIgnoreCase) == true)
                            {
                                matchingRk = hostRk;
                                break;
                            }
                            else
                            {
                                hostRk.Close();
                                hostRk = null;
                            }
                        }
                    }

                    if (matchingRk == null)
                    {
                        // Example: subkeys 0, 1 and 3 make i = 2 the first unused name. Names are
                        // compared exactly, so a subkey named 00 does not reserve 0.
                        for (int i = 0; ; ++i)
                        {
                            bool foundKey = true;

                            foreach (string hostId in rk.GetSubKeyNames())
                            {
                                if (hostId == i.ToString())
                                {
                                    foundKey = false;
                                    break;
                                }
                            }

                            if (foundKey == true)
                            {
                                matchingRk = rk.CreateSubKey(i.ToString(), RegistryKeyPermissionCheck.ReadWriteSubTree);
                                SaveHost(hostChid, matchingRk);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                // Closing the root key leaves matchingRk open, because it was opened as a handle
                // of its own and is returned to the caller.
                if (rk != null)
                {
                    rk.Close();
                }

                rk = null;
            }

            return matchingRk;
        }
    }
}
