/*
 * Keeps a cache of Windows PnP device nodes, keyed by device instance handle, and refreshes their
 * properties after hardware changes. Start creates the cache and two idle one-shot timers.
 * GetDeviceList walks a node's children through Configuration Manager calls and fills the cache
 * via FindOrCreatePnpDevice, which registers a hardware watcher when the first device enters the
 * cache. Watcher events arm both timers, whose callbacks run UpdateDevices under fUpdateLock to
 * refresh or drop cached devices. Devices leave the cache when they report disposal, during
 * updates, or in Stop, and the watcher is unregistered once the cache is empty.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using Valdano.Utility;
using Valdano.Utility.Helpers;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;

namespace Valdano.Wireless.SDK.Ultrawideband.Pnp
{
    internal static class PnpEnumerator
    {
        #region Private Data

        private const int PnpDeviceTimerMs = 2000;
        private const uint WAIT_TIMEOUT = 258u;

        /// <summary>
        /// Cache of device wrappers keyed by device instance handle. It doubles as its own lock
        /// object and is null before Start and after Stop, so RemovePnpDevice and UpdateDevices
        /// check it for null before locking.
        /// </summary>
        private static Dictionary<uint, PnpDevice> PnpDevices = null;
        /// <summary>
        /// Set by Start and cleared first in Stop. GetDeviceList, FindOrCreatePnpDevice,
        /// UpdateDevices and the watcher handler test it and only log when it is false.
        /// </summary>
        private static bool Started = false;

        /// <summary>
        /// Registration handle returned by HardwareWatcher, where zero means not registered. It is
        /// set when the cache gains its first device and cleared when the cache empties or Stop
        /// runs.
        /// </summary>
        private static IntPtr fWatcherHandle = IntPtr.Zero;
        /// <summary>
        /// Serializes UpdateDevices runs from both timers with each other and with the teardown in
        /// Stop, so Stop waits for a running update to finish before emptying the cache.
        /// </summary>
        private static object fUpdateLock = new object();
        /// <summary>
        /// One-shot timers armed by HardwareWatcherEventHandler. Both call UpdateDevices: the
        /// immediate one fires 1000 ms after the latest hardware event and the delayed one 6000 ms
        /// after it.
        /// </summary>
        private static Timer fUpdateTimerDelayed = null;
        private static Timer fUpdateTimerImmediate = null;

        #endregion

        #region Public Methods

        public static void Start()
        {
            try
            {
                // A second Start while running is ignored, so the existing cache and timers are
                // kept.
                if (!Started)
                {
                    // Reload Dictionary storing all PnpDevice objects
                    PnpDevices = new Dictionary<uint, PnpDevice>();

                    // Create the Hardware Watcher Timers, but don't start them
                    fUpdateTimerDelayed = new Timer(
                        new TimerCallback(UpdateDevices),
                        null,
                        Timeout.Infinite,
                        Timeout.Infinite);
                    fUpdateTimerImmediate = new Timer(
                        new TimerCallback(UpdateDevices),
                        null,
                        Timeout.Infinite,
                        Timeout.Infinite);

                    Started = true;
                    Logging.Add("PnpEnumerator.Start: Completed", MessageLevel.Trace);
                }
            }
            catch (Exception exc)
            {
                Logging.Add(exc);
            }
        }

        public static void Stop()
        {
            List<PnpDevice> PnpDeviceList = null;
            try
            {
                if (Started)
                {
                    // Cleared before teardown so that timer callbacks or watcher events racing
                    // with Stop see the enumerator as stopped and return early.
                    Started = false;

                    Logging.Add("PnpEnumerator.Stop", MessageLevel.Trace);

                    if (fWatcherHandle != IntPtr.Zero)
                    {
                        HardwareWatcher.UnregisterDeviceInterface(fWatcherHandle);
                    }
                    fWatcherHandle = IntPtr.Zero;

                    // Disposing the timers stops further callbacks from being scheduled. An update
                    // already running still holds fUpdateLock, which the block below waits for.
                    if (fUpdateTimerDelayed != null) fUpdateTimerDelayed.Dispose();
                    fUpdateTimerDelayed = null;
                    if (fUpdateTimerImmediate != null) fUpdateTimerImmediate.Dispose();
                    fUpdateTimerImmediate = null;

                    lock (fUpdateLock)
                    {
                        lock (PnpDevices)
                        {
                            // The values are copied first because RemovePnpDevice removes entries
                            // from PnpDevices, which would break enumeration of the live
                            // collection.
                            PnpDeviceList = new List<PnpDevice>(PnpDevices.Values);
                        }
                        foreach (PnpDevice dev in PnpDeviceList)
                        {
                            // Each removal also unhooks the disposal handler, so later disposal of
                            // these devices no longer calls back into the enumerator.
                            RemovePnpDevice(dev);
                        }

                        PnpDevices.Clear();
                        PnpDevices = null;
                    }
                }
            }
            catch (Exception exc)
            {
                Logging.Add(exc);
            }
        }

        /// <summary>
        /// Depth-first search that works without Start. Each listed device's own DriverKey is
        /// compared case-insensitively, then its children are searched through FindChildDevice, and
        /// the loop stops at the first non-null result. An empty list returns null. Throws when the
        /// list is null or the key is null or empty.
        /// </summary>
        public static PnpDevice FindPnpDevice(List<PnpDevice> deviceList, string driverKey)
        {
            if (deviceList == null) throw new ArgumentNullException("deviceList");
            if (string.IsNullOrEmpty(driverKey)) throw new ArgumentNullException("driverKey");

            PnpDevice pnpDevice = null;
            foreach (PnpDevice dev in deviceList)
            {
                if (string.Equals(dev.DriverKey, driverKey,
                    StringComparison.OrdinalIgnoreCase))
                {
                    pnpDevice = dev;
                    break;
                }

                // A miss on the device itself leaves pnpDevice holding whatever the child search
                // returned, so the loop only continues while that is null.
                pnpDevice = dev.FindChildDevice(driverKey);
                if (pnpDevice != null) break;
            }

            return pnpDevice;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Lists the direct children of node hDevInst, reusing cached wrappers for handles already
        /// seen, and returns an empty list when not started. The parameter itself is reused as the
        /// walk cursor. Example: for a node with present children C1 and C2, CM_Get_Child moves the
        /// cursor to C1, C1 is added, CM_Get_Sibling moves it to C2, C2 is added, and the loop ends
        /// once the cursor is 0.
        /// </summary>
        public static List<PnpDevice> GetDeviceList(uint hDevInst)
        {
            DnProblem pnpStatus = 0;
            CmProblem pnpProblem = 0;

            // hDevInst is unsigned, so this rejects only 0.
            if (hDevInst <= 0)
                throw new ArgumentException("hDevInst");

            List<PnpDevice> pnpList = new List<PnpDevice>();
            PnpDevice pnpDevice = null;

            if (Started)
            {
                // Walk the device tree until we reach the end
                SetupApi.CM_Get_Child(ref hDevInst, hDevInst, 0);
                // The loop ends only when a child or sibling step leaves the cursor at 0.
                while (hDevInst > 0)
                {
                    // Try to get the current status of the current device.
                    // If we get a 'device not installed' error, then 
                    // try the next
                    // A node reported as absent is not added; the walk moves on to that node's
                    // child instead.
                    if (SetupApi.CM_Get_DevNode_Status(ref pnpStatus, ref pnpProblem, hDevInst, 0) == CrStatus.CR_NO_SUCH_DEVNODE)
                    {
                        SetupApi.CM_Get_Child(ref hDevInst, hDevInst, 0);
                        continue;
                    }

                    if (hDevInst > 0)
                    {
                        pnpDevice = FindOrCreatePnpDevice(hDevInst);
                        pnpList.Add(pnpDevice);
                        // Stepping to the sibling keeps the walk on one level; only absent nodes
                        // send it a level down.
                        SetupApi.CM_Get_Sibling(ref hDevInst, hDevInst, 0);
                    }
                }
            }
            else
            {
                Logging.Add("PnpEnumerator.GetDeviceList: Not started!", MessageLevel.Warning);
            }

            return pnpList;
        }

        /// <summary>
        /// Returns the cached wrapper for a handle, or builds one from the device ID read through
        /// CM_Get_Device_ID. All of this runs under the PnpDevices lock, so concurrent walks cannot
        /// create two wrappers for the same handle. Returns null when not started.
        /// </summary>
        private static PnpDevice FindOrCreatePnpDevice(uint pnpDevInst)
        {
            if (pnpDevInst == 0)
                throw new ArgumentOutOfRangeException("pnpDevInst");

            PnpDevice pnpDevice = null;
            StringBuilder strBuilder;

            if (Started)
            {
                lock (PnpDevices)
                {
                    if (PnpDevices.ContainsKey(pnpDevInst))
                    {
                        pnpDevice = PnpDevices[pnpDevInst];
                    }
                    else
                    {
                        // Get the PnP device ID
                        strBuilder = new StringBuilder(257);
                        // The builder's capacity is passed as the buffer length, so the call is
                        // told no more room than the builder holds.
                        SetupApi.CM_Get_Device_ID(pnpDevInst, strBuilder, (uint)strBuilder.Capacity, 0);

                        // Create new PnP Device object
                        pnpDevice = new PnpDevice(pnpDevInst, strBuilder.ToString());
                        // Subscribing lets a device that disposes itself be dropped from the cache
                        // through pnpDevice_OnDisposed.
                        pnpDevice.OnDisposed += new EventHandler(pnpDevice_OnDisposed);
                        PnpDevices.Add(pnpDevInst, pnpDevice);

                        // Attach to hardware watcher as soon as the first
                        // PnpDevice is found
                        if (PnpDevices.Count == 1)
                        {
                            // The handle check avoids a second registration if one is still active
                            // when the count returns to 1.
                            if (fWatcherHandle == IntPtr.Zero)
                            {
                                // Register hardware watcher - opportunity for optimization - call this only once
                                // for all drivers/devices supported in this software. Call once for the USB interface GUID.
                                fWatcherHandle = HardwareWatcher.RegisterDeviceInterface(
                                    Guid.Empty,
                                    new HardwareWatcherEventDelegate(HardwareWatcherEventHandler));
                            }
                            // A failed registration is only logged. Devices are still cached, but
                            // no hardware event will arm the update timers.
                            if (fWatcherHandle == IntPtr.Zero)
                            {
                                Logging.Add("PnpEnumerator.Start: Failed to register for hardware update events.", MessageLevel.Warning);
                            }
                        }
                        Logging.Add(string.Format("PnpEnumerator.FindOrCreatePnpDevice: Created PnPDevice: {0}", pnpDevInst), MessageLevel.Trace);
                        Logging.Add(string.Format("PnpEnumerator.FindOrCreatePnpDevice: PnPDevice Count  : {0}", PnpDevices.Count), MessageLevel.Trace);
                    }
                }
            }
            else
            {
                Logging.Add("PnpEnumerator.FindOrCreatePnpDevice: Not Started!", MessageLevel.Warning);
            }

            return pnpDevice;
        }

        private static void RemovePnpDevice(PnpDevice pnpDevice)
        {
            try
            {
                // A new delegate for the same static method compares equal to the one added in
                // FindOrCreatePnpDevice, so this removes that subscription.
                pnpDevice.OnDisposed -= new EventHandler(pnpDevice_OnDisposed);

                if (PnpDevices != null)
                {
                    lock (PnpDevices)
                    {
                        if (PnpDevices.ContainsKey(pnpDevice.DeviceInst))
                        {
                            PnpDevices.Remove(pnpDevice.DeviceInst);
                        }
                        else
                        {
                            Logging.Add("PnpEnumerator.RemovePnpDevice: DeviceInst was not found in PnpDevice list", MessageLevel.Warning);
                        }
                        Logging.Add(string.Format("PnpEnumerator.RemovePnpDevice: DeviceCount: {0}", PnpDevices.Count), MessageLevel.Trace);

                        // An empty cache releases the watcher, mirroring its registration on the
                        // first device, and the next created device registers it again.
                        if (PnpDevices.Count == 0)
                        {
                            if (fWatcherHandle != IntPtr.Zero)
                            {
                                HardwareWatcher.UnregisterDeviceInterface(fWatcherHandle);
                            }
                            fWatcherHandle = IntPtr.Zero;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Logging.Add(exc);
            }
        }

        /// <summary>
        /// Timer callback; state is unused. Running under fUpdateLock keeps the two timers from
        /// refreshing at the same time. Disposed devices are dropped from the cache and the rest
        /// re-read their properties. A failure for one device is logged without stopping the
        /// others.
        /// </summary>
        public static void UpdateDevices(object state)
        {
            try
            {
                if (Started)
                {
                    lock (fUpdateLock)
                    {
                        Logging.Add("PnpEnumerator.UpdateDevices: Updating list of device properties...", MessageLevel.Warning); 

                        if (PnpDevices != null)
                        {
                            List<PnpDevice> pnpDevList = null;
                            lock (PnpDevices)
                            {
                                // The snapshot lets RemovePnpDevice change the dictionary while
                                // the loop runs, and keeps the PnpDevices lock from being held
                                // during property reads.
                                pnpDevList = new List<PnpDevice>(PnpDevices.Values);
                            }

                            foreach (PnpDevice dev in pnpDevList)
                            {
                                if (dev.AlreadyDisposed)
                                {
                                    RemovePnpDevice(dev);
                                }
                                else
                                {
                                    try
                                    {
                                        dev.UpdateDeviceProperties();
                                    }
                                    catch (Exception exc)
                                    {
                                        Logging.Add(exc);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    Logging.Add("PnpEnumerator.UpdateDevices: PnpEnumerator isn't started.", MessageLevel.Trace);
                }
            }
            catch (Exception exc)
            {
                Logging.Add(exc);
            }
        }

        /// <summary>
        /// Order-insensitive comparison: the counts must match and each element of list1 must be
        /// found in list2 by Contains. Duplicates are not matched one to one, so [A, A, B] and [A,
        /// B, B] compare equal, while [A, B] and [A, B, C] do not.
        /// </summary>
        public static bool AreListsEqual(List<PnpDevice> list1, List<PnpDevice> list2)
        {
            bool result = true;
            if (list1.Count != list2.Count)
            {
                result = false;
            }
            else
            {
                foreach (PnpDevice dev in list1)
                {
                    if (!list2.Contains(dev))
                    {
                        result = false;
                        break;
                    }
                }
            }
            return result;
        }

        #endregion

        #region Windows Event Handlers

        /// <summary>
        /// Called by HardwareWatcher on device changes. Change restarts both one-shot countdowns,
        /// so a burst of events yields one refresh about 1000 ms after the last event and a second
        /// about 6000 ms after it. Example: events at 0 ms and 500 ms give updates near 1500 ms and
        /// 6500 ms.
        /// </summary>
        private static void HardwareWatcherEventHandler(HardwareWatcherEventArgs args)
        {
            try
            {
                Logging.Add("PnpEnumerator.HardwareWatcherEventHandler", MessageLevel.Trace);

                if (Started)
                {
                    if (fUpdateTimerImmediate != null) 
                    {
                        fUpdateTimerImmediate.Change(1000, Timeout.Infinite);  
                    }

                    if (fUpdateTimerDelayed != null)
                    {
                        fUpdateTimerDelayed.Change(6000, Timeout.Infinite);
                    }
                }
                else
                {
                    Logging.Add("PnpEnumerator.HardwareWatcherEventHandler: Not Started!", MessageLevel.Warning);
                }
            }
            catch (Exception exc)
            {
                Logging.Add(exc);
            }
        }

        /// <summary>
        /// Raised by a PnpDevice that disposed itself; the sender is taken as that device and
        /// removed from the cache.
        /// </summary>
        private static void pnpDevice_OnDisposed(object sender, EventArgs e)
        {
            PnpDevice dev = sender as PnpDevice;
            Logging.Add(string.Format("PnpEnumerator.pnpDevice_OnDisposed: {0}", dev.DriverInstanceId), MessageLevel.Trace);
            RemovePnpDevice(dev);
        }

        #endregion
    }
}
