/*
 * Tracks ultra-wideband radios, Wireless USB host adapters (PALs), remote wireless USB devices and
 * pairing associations on the server side. Each adapter that Plug and Play reports is sorted by
 * its device-interface GUID in FindCompatibleProtocolsForAdapter and sent to a handler. Depending
 * on the GUID, the handler builds a radio, starts a PAL, binds a DWA to its remote, passes the
 * adapter to CBAF handling or opens an admin driver. Remote devices live in the inherited
 * WirelessProtocols list and are found by USB device, CDID, MAC address, parent plus address or
 * driver key; the FindOrCreate variants add any that are missing. Adapter creation is ignored
 * unless ManagerState is Running. StartManagement moves only a Stopped manager to Starting before
 * handing over to HandleStartManagement. Changes to remote security and updates to the
 * connection-context cache both end in ReAuthenticateHostAdapterSecurityData.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

using Valdano.Replication;
using Valdano.Utility;
using Valdano.Utility.Helpers;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;
using Valdano.Wireless.API;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Wireless.Core;
using Valdano.Wireless.SDK.Ultrawideband.Pnp;
using Valdano.Wireless.SDK.Ultrawideband.WirelessUSB;
using Valdano.Wireless.SDK.Ultrawideband.WirelessUSB.Cbaf;

namespace Valdano.Wireless.SDK.Ultrawideband
{
	/// <summary>
	/// Server-side subclass of UltrawidebandAdapterManager. OnItemInitialized registers it as
	/// UltrawidebandSDK.Manager, and a completed StopManagement clears that registration again.
	/// </summary>
	[ReplicationServerItem]
    internal sealed class UltrawidebandAdapterManagerServer : UltrawidebandAdapterManager
    {
        /// <summary>
        /// Driver file names that OutputDebugDriverInformationToLog looks up in the system drivers
        /// folder. A missing file only logs a warning.
        /// </summary>
        static readonly string[] Drivers = new string[] { "ALURCU.sys", "ALURCP.sys", "ALCBAF.sys", "ALDWA.sys", "ALHWA.sys", "ALWHCI.sys", "DfuUWB.sys" };
        /// <summary>
        /// Read once, when the type is initialized, from AppInfo.ComputerName. Unlike the
        /// MasterFriendlyName default set in OnItemInitialized, it is not cut to 32 characters.
        /// </summary>
        public static readonly string DefaultFriendlyName = AppInfo.ComputerName;
        public static readonly string DefaultDwaName = "Wireless USB Hub";
        /// <summary>
        /// GenerateMasterChid applies this as both Name and FriendlyName to the remotes it seeds
        /// from stored settings.
        /// </summary>
        public static readonly string DefaultUsbRemoteName = "Wireless USB Device";
        /// <summary>
        /// These interface GUIDs are the ones tested in FindCompatibleProtocolsForAdapter and
        /// returned by GetSupportedDevices. Each one selects a single handler for an arriving
        /// adapter.
        /// </summary>
        public static readonly Guid WusbPalDeviceClass = new Guid("55860C6E-C571-4667-BBB1-FD9B085A2566");
        public static readonly Guid UwbUrcDeviceClass = new Guid("4D5C8F26-BAB0-4ce2-915A-76BF1CD35F89");
        public static readonly Guid CbafDeviceClass = new Guid("268F5571-CFC8-44f0-A3F9-0F2704AF739B");
        public static readonly Guid DwaDeviceClass = new Guid("569A6E90-D984-40a2-89F4-A8FF0D8BF847");
        public static readonly Guid ValdanoHwaDfuClass = new Guid("5FBFDA2B-2487-4a93-AEA7-EC83DE8135F0");
        /// <summary>
        /// The old admin class, the new admin class and the HWA admin class all reach
        /// HandleValdanoDfuAdapterCreated with forceOpen and assumeHWA false. Only the HWA DFU
        /// class forces the open and sets AssumeHWA.
        /// </summary>
        public static readonly Guid ValdanoAdminDeviceClassOld = new Guid("d01e4b68-dd7b-4cb8-89d4-8fb5eaa2c97e");
        public static readonly Guid ValdanoHwaAdminClass = new Guid("7FD94702-F2A5-49c8-B564-DC7B693B0741");
        public static readonly Guid ValdanoAdminDeviceClassNew = new Guid("6D3BA2F2-33D7-40fa-B2FD-6E51ECAFF609");

        /// <summary>
        /// Set once in Dispose. After that, AddNewAssociation, SendAssociationEvent and
        /// ClearRemoteDeviceConnectionState return without doing anything.
        /// </summary>
        bool _alreadyDisposed;
        /// <summary>
        /// Holds only the latest HID admin driver. Each matching HID adapter that arrives replaces
        /// it with a new instance.
        /// </summary>
        ValdanoAdminDriver _hidAdminDevice;
        /// <summary>
        /// Keyed by AssociationId. Every read or write locks the dictionary object itself.
        /// </summary>
        Dictionary<Guid, UltrawidebandAssociation> _associations = new Dictionary<Guid, UltrawidebandAssociation>();
        /// <summary>
        /// Keeps two callers, such as a cache-update event and a security swap, from reinitializing
        /// PAL security data at the same time.
        /// </summary>
        object _reAuthenticationLock = new object();
        /// <summary>
        /// Makes the delayed worker-thread opens in HandleValdanoDfuAdapterCreated run one at a
        /// time when several admin adapters arrive together.
        /// </summary>
        object _openAdminLock = new object();

        internal UltrawidebandAdapterManagerServer()
            : base()
        {
            // The USB device maps loaded here are unloaded again in Dispose(true).
            UsbUtil.LoadUsbDeviceMaps();
        }
        /// <summary>
        /// Writes version details for each name in Drivers to the debug log. The inner try lets one
        /// unreadable driver log its message and the loop move on to the next. The outer catch
        /// covers only building the system path.
        /// </summary>
        private void OutputDebugDriverInformationToLog()
        {
            String systemPath = null;
            try
            {
                // Builds the folder as the System special folder plus "\drivers\", for example
                // C:\Windows\System32\drivers\, and each driver name is appended to it.
                systemPath = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\drivers\\";
                foreach (string driverName in Drivers)
                {
                    try
                    {
                        String driverPath = systemPath + driverName;
                        if (File.Exists(driverPath))
                        {
                            FileVersionInfo driverVersionInfo = FileVersionInfo.GetVersionInfo(driverPath);
                            if (driverVersionInfo != null)
                            {
                                Logging.AddDebugFileVersionInformation(driverName, driverVersionInfo);
                            }
                            else
                            {
                                Logging.Add(string.Format("Driver {0} did not have version info.", driverName), MessageLevel.Warning);
                            }
                        }
                        else
                        {
                            Logging.Add(string.Format("Driver {0} was not found.", driverName), MessageLevel.Warning);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Add(ex.Message, MessageLevel.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        /// <summary>
        /// Reuses the PAL that GetAdapterProtocol finds for this instance id, or creates one. In
        /// both cases RadioParent and DeviceInstanceId are overwritten, so a PAL that arrives again
        /// is re-parented to the current radio. It is added to AdapterProtocols only when new,
        /// which keeps one entry per id under the case-insensitive match. If an exception occurs,
        /// whatever temp held at that point is returned.
        /// </summary>
        private WirelessUsbAdapterProtocolServer FindOrCreateAdapterProtocol(String deviceInstanceId, UltrawidebandRadioServer ultrawidebandRadio)
        {
            WirelessUsbAdapterProtocolServer temp = null;
            bool needToAdd = false;
            try
            {
                temp = GetAdapterProtocol(deviceInstanceId);
                if (temp == null)
                {
                    temp = new WirelessUsbAdapterProtocolServer();
                    needToAdd = true;
                }
                temp.RadioParent = ultrawidebandRadio;
                temp.DeviceInstanceId = deviceInstanceId;
                if (needToAdd)
                {
                    AdapterProtocols.Add(temp);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return temp;
        }

        /// <summary>
        /// Returns the first radio whose DeviceInstanceId or UrcDevicePath equals the argument,
        /// ignoring case, or null. Because the path is accepted too, a lookup by instance id or by
        /// device path both work.
        /// </summary>
        private UltrawidebandRadioServer FindUltrawidebandRadio(String deviceInstanceId)
        {
            UltrawidebandRadioServer temp = null;
            try
            {
                foreach (UltrawidebandRadioServer ultrawidebandRadio in Radios.SafeList)
                {
                    if (string.Equals(ultrawidebandRadio.DeviceInstanceId, deviceInstanceId, StringComparison.OrdinalIgnoreCase) || string.Equals(ultrawidebandRadio.UrcDevicePath, deviceInstanceId, StringComparison.OrdinalIgnoreCase))
                    {
                        temp = ultrawidebandRadio;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return temp;
        }
        /// <summary>
        /// Matches on the devnode handle that HandleUrcAdapterCreated stores in HDeviceInstance.
        /// HandleWusbAdapterCreated uses it to get from a PAL's parent devnode to its radio.
        /// </summary>
        private UltrawidebandRadioServer FindUltrawidebandRadio(uint hDeviceInstance)
        {
            UltrawidebandRadioServer temp = null;
            try
            {
                foreach (UltrawidebandRadioServer ultrawidebandRadio in Radios.SafeList)
                {
                    if (ultrawidebandRadio.HDeviceInstance == hDeviceInstance)
                    {
                        temp = ultrawidebandRadio;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return temp;
        }
        /// <summary>
        /// Entries that are not WirelessUsbAdapterProtocolServer are skipped.
        /// HandleDwaAdapterCreated calls this for each ancestor of a DWA devnode to find the PAL
        /// that owns it.
        /// </summary>
        private WirelessUsbAdapterProtocolServer FindWirelessUsbPal(uint hDeviceInstance)
        {
            WirelessUsbAdapterProtocolServer temp = null;
            try
            {
                foreach (AdapterProtocol adapterProtocol in AdapterProtocols.SafeList)
                {
                    if (adapterProtocol is WirelessUsbAdapterProtocolServer && (adapterProtocol as WirelessUsbAdapterProtocolServer).DeviceInstanceHandle == hDeviceInstance)
                    {
                        temp = adapterProtocol as WirelessUsbAdapterProtocolServer;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return temp;
        }
        /// <summary>
        /// Looks the radio up by the adapter's DeviceInstanceId and creates and adds one when there
        /// is none. UrcDevicePath is refreshed on every call, so a radio found again takes the
        /// adapter's current path.
        /// </summary>
        private UltrawidebandRadioServer FindOrCreateUltrawidebandRadio(Adapter adapter)
        {
            UltrawidebandRadioServer temp = null;
            try
            {
                temp = FindUltrawidebandRadio(adapter.DeviceInstanceId);
                if (temp == null)
                {
                    temp = new UltrawidebandRadioServer();
                    temp.DeviceInstanceId = adapter.DeviceInstanceId;
                    Radios.Add(temp);
                }
                temp.UrcDevicePath = adapter.AdapterDevicePath;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return temp;
        }
        /// <summary>
        /// Only the WUSB PAL branch fills the returned list. The other handlers work by side
        /// effect, so for those adapters, and for any unknown GUID, the list is empty and
        /// HandleAdapterCreation reports false.
        /// </summary>
        List<UltrawidebandAdapterProtocol> FindCompatibleProtocolsForAdapter(Adapter adapter)
        {
            List<UltrawidebandAdapterProtocol> adapterProtocols = new List<UltrawidebandAdapterProtocol>();
            try
            {
                if (adapter.DeviceInterface == CbafDeviceClass)
                {
                    // Cbaf Adapter
                    HandleCbafAdapterCreated(adapter);
                }
                else if (adapter.DeviceInterface == WusbPalDeviceClass)
                {
                    // Whci / Hwa Adapter
                    // Wusb Pal
                    HandleWusbAdapterCreated(adapter, ref adapterProtocols);
                }
                else if (adapter.DeviceInterface == UwbUrcDeviceClass)
                {
                    // Urc
                    HandleUrcAdapterCreated(adapter);
                }
                else if (adapter.DeviceInterface == DwaDeviceClass)
                {
                    // Dwa Adapter
                    HandleDwaAdapterCreated(adapter);
                }
                else if (adapter.DeviceInterface == ValdanoHwaDfuClass)
                {
                    // forceOpen true skips the mutex test, and assumeHWA true is copied onto the
                    // driver before it opens.
                    HandleValdanoDfuAdapterCreated(adapter, true, true);
                }
                else if (adapter.DeviceInterface == ValdanoAdminDeviceClassOld || adapter.DeviceInterface == ValdanoAdminDeviceClassNew)
                {
                    HandleValdanoDfuAdapterCreated(adapter, false, false);
                }
                else if (adapter.DeviceInterface == ValdanoHwaAdminClass)
                {
                    // Hwa Admin Adapter
                    HandleValdanoDfuAdapterCreated(adapter, false, false);
                }
                else if (adapter.DeviceInterface == Hid32.HidDeviceInterfaceGuid)
                {
                    // Hid Admin Adapter
                    HandleHidDeviceAdapterCreated(adapter);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return adapterProtocols;
        }

        /// <summary>
        /// Opens an admin driver only when DeviceInstanceId contains the fixed text "13DC",
        /// ignoring case; every other HID device is ignored. The open runs at once on the calling
        /// thread, unlike the delayed open used for DFU and admin classes.
        /// </summary>
        private void HandleHidDeviceAdapterCreated(Adapter adapter)
        {
            Logging.Add("HandleHidDeviceAdapterCreated", MessageLevel.Debug);
            try
            {
                String vidPidString = adapter.DeviceInstanceId;
                if (!String.IsNullOrEmpty(vidPidString) && vidPidString.IndexOf("13DC", 0, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _hidAdminDevice = new ValdanoAdminDriver();
                    _hidAdminDevice.SetDevicePath(adapter.AdapterDevicePath);
                    _hidAdminDevice.SetExpectedHardwareType(ValdanoAdminDriver.AdminDriverHardwareType.HidAdmin);
                    _hidAdminDevice.Open(0, false);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        /// <summary>
        /// Skips one fixed VID/PID pair parsed from the device path. Otherwise, unless forceOpen is
        /// set, it tests the named mutex and opens only when that test succeeds. The open itself
        /// runs on a new thread after a 2000 ms sleep, so this method returns before the device is
        /// open. The driver object is reachable only from that thread's closure.
        /// </summary>
        private void HandleValdanoDfuAdapterCreated(Adapter adapter, bool forceOpen, bool assumeHWA)
        {
            ValdanoAdminDriver adminDevice = null;
            Logging.Add("HandleValdanoDfuAdapterCreated", MessageLevel.Debug);
            try
            {
                ushort vendorId;
                ushort productId;
                ushort revId;
                UrcHelper.ParseVidPid(adapter.AdapterDevicePath, out vendorId, out productId, out revId);
                if (vendorId == 0xDA7 && productId == 0xBD1)
                {
                    Logging.Add("HandleValdanoDfuAdapterCreated: Ignoring this device because of its VID/PID.", MessageLevel.Warning);
                }
                else
                {
                    Mutex appExclusivityMutex = null;
                    if (!forceOpen)
                    {
                        Logging.Add("HandleValdanoDfuAdapterCreated: Not required to force open the interface - determine if we can own the device.", MessageLevel.Debug);
                        // see if we can lock onto our initialization mutex, if not this means another application is running, do not take hold of this device...
                        try
                        {
                            // The mutex is created without ownership, and WaitOne gives up after 1
                            // ms. The outcome becomes forceOpen, and the handle is closed right
                            // after, so the test reflects only this moment. An abandoned mutex
                            // makes WaitOne throw, which is logged and leaves forceOpen false.
                            appExclusivityMutex = new Mutex(false, "A58707B6-C27B-4153-9E8F-072A2458A379");
                            forceOpen = appExclusivityMutex.WaitOne(1, true);
                            appExclusivityMutex.Close();
                        }
                        catch (Exception ex)
                        {
                            Logging.Add(ex);
                        }
                    }

                    if (forceOpen)
                    {
                        // Several adapters can arrive together, and each worker sleeps 2000 ms and
                        // then opens under _openAdminLock, so their Open calls never overlap.
                        var workerThread = new Thread(() =>
                                                          {
                                                              Thread.Sleep(2000);
                                                              lock (_openAdminLock)
                                                              {
                                                                  adminDevice = new ValdanoAdminDriver();
                                                                  adminDevice.SetDevicePath(adapter.AdapterDevicePath);
                                                                  adminDevice.AssumeHWA = assumeHWA;
                                                                  adminDevice.Open(0, false);
                                                              }
                                                          });
                        workerThread.Start();
                    }
                    else
                    {
                        Logging.Add("HandleValdanoDfuAdapterCreated: Another application owns the mutex - not opening this device.", MessageLevel.Warning);
                    }
                }
            }

            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        /// <summary>
        /// Stores the devnode handle so that FindUltrawidebandRadio(uint) can later match a PAL's
        /// parent. A PAL that arrives before its URC finds no radio, which is why
        /// HandleWusbAdapterCreated retries.
        /// </summary>
        private void HandleUrcAdapterCreated(Adapter adapter)
        {
            UltrawidebandRadioServer ultrawidebandRadio = null;
            ultrawidebandRadio = FindOrCreateUltrawidebandRadio(adapter);
            ultrawidebandRadio.HDeviceInstance = adapter.DeviceInstanceHandle;
        }

        /// <summary>
        /// Makes up to 5 attempts, 500 ms apart, to find the URC radio that owns the PAL's parent
        /// devnode. The worst case is 5 × 500 = 2500 ms, because a sleep follows the last failure
        /// too. Once a radio is found, the PAL is created or reused, given the adapter's identity,
        /// started and added to the list. If no radio is ever found, the adapter gets no protocol.
        /// </summary>
        private void HandleWusbAdapterCreated(Adapter adapter, ref List<UltrawidebandAdapterProtocol> protocols)
        {
            uint parentDevice = 0;
            UltrawidebandRadioServer ultrawidebandRadio = null;
            WirelessUsbAdapterProtocolServer adapterProtocol = null;

            Logging.Add(string.Format("Whci/Hwa device detected: {0}", adapter.AdapterDevicePath), MessageLevel.Debug);
            for (int i = 0; i < 5; ++i)
            {
                SetupApi.CM_Get_Parent(ref parentDevice, adapter.DeviceInstanceHandle, 0);
                // Only a nonzero parent handle is looked up. A zero handle, or a parent with no
                // radio yet, leaves ultrawidebandRadio null and leads to the retry branch.
                if (parentDevice > 0)
                {
                    Logging.Add(string.Format("URC device detected: {0}", parentDevice), MessageLevel.Debug);
                    ultrawidebandRadio = FindUltrawidebandRadio(parentDevice);
                }
                if (ultrawidebandRadio == null)
                {
                    Logging.Add("Found a whci/hwa device, which did not have an URC parent...", MessageLevel.Warning);
                    Thread.Sleep(500);
                    continue;
                }
                adapterProtocol = FindOrCreateAdapterProtocol(adapter.DeviceInstanceId, ultrawidebandRadio);
                // All identity fields are set before StartManagement, so the PAL starts with its
                // path, handle and descriptions already in place.
                adapterProtocol.ParentAdapter = adapter;
                adapterProtocol.SystemName = adapter.AdapterDescription;
                adapterProtocol.PalDevicePath = adapter.AdapterDevicePath;
                adapterProtocol.DeviceInstanceId = adapter.DeviceInstanceId;
                adapterProtocol.DeviceInstanceHandle = adapter.DeviceInstanceHandle;
                adapterProtocol.SystemDescription = adapter.AdapterDescription;
                adapterProtocol.StartManagement();
                protocols.Add(adapterProtocol);
                break;
            }
        }
        private void HandleCbafAdapterCreated(Adapter adapter)
        {
            // ParentManager is set first so that SimpleCbafManager receives an adapter that
            // already points back to this manager.
            adapter.ParentManager = this;
            SimpleCbafManager.HandleAdapterCreation(adapter);
        }
        /// <summary>
        /// Walks up the devnode tree from the DWA until an ancestor is a known PAL. It then opens a
        /// DwaDevice using that PAL's device type, or Unknown when no PAL was found. Finally it
        /// waits for the remote that has the DWA's USB address under that PAL to be connected
        /// before binding them.
        /// </summary>
        private void HandleDwaAdapterCreated(Adapter dwaAdapter)
        {
            Logging.Add(string.Format("UltrawidebandAdapterManagerServer.HandleDwaAdapterCreated: Dwa arrived: {0}", dwaAdapter.AdapterDevicePath), MessageLevel.Debug);

            WirelessUsbRemoteRadioServer dwaParent = null;
            Valdano.Utility.WindowsAPI.SystemDevice systemDevice = null;
            DwaDevice dwaDevice = null;
            uint hParent = 0;
            WirelessUsbAdapterProtocolServer dwaParentPal = null;
            PhysicalDeviceType dwaParentType = PhysicalDeviceType.PAL_PHYSICAL_DEVICE_TYPE_UNKNOWN;
            int timeToWait = 0;

            // Looked up before the try. Its PdoPath is given to the DwaDevice, and its
            // DeviceAddress is what identifies the matching remote.
            systemDevice = SetupApi.GetSystemDevice(DwaDeviceClass, dwaAdapter.AdapterDevicePath, HardwarePresent.Present);
            try
            {
                hParent = dwaAdapter.DeviceInstanceHandle;
                // Each pass replaces hParent with its own parent. The walk ends when CM_Get_Parent
                // fails, when the handle is zero, or at the first ancestor that is a PAL. For a
                // DWA under a hub under a PAL, that takes two passes.
                while (SetupApi.CM_Get_Parent(ref hParent, hParent, 0) == CrStatus.CR_SUCCESS)
                {
                    if (hParent <= 0)
                    {
                        break;
                    }
                    dwaParentPal = FindWirelessUsbPal(hParent);
                    if (dwaParentPal != null)
                    {
                        dwaParentType = dwaParentPal.PalDeviceType;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            // Processing goes on even without a PAL. With dwaParentPal null,
            // FindWirelessDevice(parent, address) can match only remotes whose
            // ParentAdapterProtocol is null.
            if (dwaParentPal == null)
            {
                Logging.Add("UltrawidebandAdapterManagerServer.HandleDwaAdapterCreated: DwaParent could not be located", MessageLevel.Warning);
            }
            dwaDevice = new DwaDevice();
            dwaDevice.PdoPath = systemDevice.PdoPath;
            dwaDevice.OpenDwaDevice(dwaAdapter, dwaParentType);
            // The DWA is bound to its remote device only once that remote is Connected or
            // ConnectedInterferenceCheck. The loop polls every 50 ms and gives up after about 201 tries,
            // roughly ten seconds. It also ends at once if the DWA device closes.
            while (dwaDevice.IsOpen)
            {
                // Matches by parent PAL and by UnderlyingUsbDevice.UsbDeviceAddress equal to the
                // DWA's DeviceAddress.
                dwaParent = FindWirelessDevice(dwaParentPal, systemDevice.DeviceAddress);
                if (dwaParent != null)
                {
                    if (dwaParent.ConnectionState == WirelessProtocolConnectionState.Connected || dwaParent.ConnectionState == WirelessProtocolConnectionState.ConnectedInterferenceCheck)
                    {
                        dwaParent.SetDwaDevice(dwaDevice);
                        break;
                    }
                }
                // Logged on every pass that does not bind, including passes where the remote
                // exists but is not yet connected.
                Logging.Add("UltrawidebandAdapterManagerServer.HandleDwaAdapterCreated: Could not find remote device to match the DWA", MessageLevel.Warning);
                if (timeToWait++ > 200)
                {
                    Logging.Add("UltrawidebandAdapterManagerServer.HandleDwaAdapterCreated: Could not find remote device to match the DWA - Giving up!", MessageLevel.Error);
                    break;
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Returns the first remote whose UsbDev == usbDevice, or null.
        /// </summary>
        internal WirelessUsbRemoteRadioServer FindWirelessDevice(UsbDeviceServer usbDevice)
        {
            WirelessUsbRemoteRadioServer wirelessDevice = null;
            try
            {
                foreach (WirelessUsbRemoteRadioServer temp in WirelessProtocols.SafeList)
                {
                    if (temp.UsbDev == usbDevice)
                    {
                        wirelessDevice = temp;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return wirelessDevice;
        }
        /// <summary>
        /// A remote matches by its primary CDID or, when a compound connection is in use, by its
        /// compound CDID. The first match in list order wins either way, and the check after the if
        /// ends the loop on a primary match.
        /// </summary>
        internal WirelessUsbRemoteRadioServer FindWirelessDevice(WusbRadioId cdid)
        {
            WirelessUsbRemoteRadioServer wirelessDevice = null;
            try
            {
                foreach (WirelessUsbRemoteRadioServer temp in WirelessProtocols.SafeList)
                {
                    if (temp.ConnectionContext.CDID == cdid)
                    {
                        wirelessDevice = temp;
                    }
                    else if (temp.CompoundConnectionInUse && temp.CompoundConnectionContext.CDID == cdid)
                    {
                        wirelessDevice = temp;
                        break;
                    }
                    if (wirelessDevice != null)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return wirelessDevice;
        }
        /// <summary>
        /// The primary DeviceAddress of each remote is tested first. When includeChildCompound is
        /// true, its compound address is also tested, but only while a compound connection is in
        /// use. Across the list, the first remote that matches either way wins.
        /// </summary>
        internal WirelessUsbRemoteRadioServer FindWirelessDevice(MacAddress macAddress, bool includeChildCompound)
        {
            WirelessUsbRemoteRadioServer wirelessDevice = null;
            try
            {
                foreach (WirelessUsbRemoteRadioServer temp in WirelessProtocols.SafeList)
                {
                    if (temp.DeviceAddress == macAddress)
                    {
                        wirelessDevice = temp;
                        break;
                    }
                    else
                    {
                        if (includeChildCompound)
                        {
                            if (temp.CompoundConnectionInUse && temp.CompoundDeviceAddress == macAddress)
                            {
                                wirelessDevice = temp;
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
            return wirelessDevice;
        }
        internal WirelessUsbRemoteRadioServer FindWirelessDevice(WirelessUsbAdapterProtocolServer parent, uint usbDeviceAddress)
        {
            WirelessUsbRemoteRadioServer wirelessDevice = null;
            try
            {
                foreach (WirelessUsbRemoteRadioServer temp in WirelessProtocols.SafeList)
                {
                    if (temp.ParentAdapterProtocol == parent && temp.UnderlyingUsbDevice.UsbDeviceAddress == usbDeviceAddress)
                    {
                        wirelessDevice = temp;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return wirelessDevice;
        }
        /// <summary>
        /// The parent must be the same object, and the driver key is compared ignoring case.
        /// </summary>
        internal WirelessUsbRemoteRadioServer FindWirelessDevice(WirelessUsbAdapterProtocolServer parent, String driverKey)
        {
            WirelessUsbRemoteRadioServer wirelessDevice = null;
            try
            {
                foreach (WirelessUsbRemoteRadioServer temp in WirelessProtocols.SafeList)
                {
                    if (temp.ParentAdapterProtocol == parent && String.Equals(temp.DriverKey, driverKey, StringComparison.OrdinalIgnoreCase))
                    {
                        wirelessDevice = temp;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return wirelessDevice;
        }
        /// <summary>
        /// Wraps the bare CDID in a new context. When a remote with that CDID already exists, this
        /// context is discarded and the remote is returned unchanged.
        /// </summary>
        internal WirelessUsbRemoteRadioServer FindOrCreateWirelessDevice(WusbRadioId cdid)
        {
            WirelessUsbConnectionContext cc = new WirelessUsbConnectionContext();
            cc.CDID = cdid;
            return FindOrCreateWirelessDevice(cc);
        }
        /// <summary>
        /// An empty MAC skips the address lookup, and a non-empty one searches primary addresses
        /// only. If that finds nothing, the CDID lookup-or-create runs. A remote found by MAC is
        /// returned without cc being applied to it.
        /// </summary>
        internal WirelessUsbRemoteRadioServer FindOrCreateWirelessDevice(WirelessUsbConnectionContext cc, MacAddress macAddress)
        {
            WirelessUsbRemoteRadioServer wirelessDevice = null;
            try
            {
                if (!macAddress.IsEmpty)
                {
                    wirelessDevice = FindWirelessDevice(macAddress, false);
                }
                if (wirelessDevice == null)
                {
                    wirelessDevice = FindOrCreateWirelessDevice(cc);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return wirelessDevice;
        }

        /// <summary>
        /// A new remote gets a fresh UsbDeviceServer marked RemoteWusbLinked, and cc is stored
        /// directly as its ConnectionContext before it joins WirelessProtocols. A remote that
        /// already exists is returned unchanged.
        /// </summary>
        internal WirelessUsbRemoteRadioServer FindOrCreateWirelessDevice(WirelessUsbConnectionContext cc)
        {
            WirelessUsbRemoteRadioServer wirelessDevice = null;
            UsbDeviceServer usbDevice = null;
            try
            {
                wirelessDevice = FindWirelessDevice(cc.CDID);
                if (wirelessDevice == null)
                {
                    Logging.Add(string.Format("UltrawidebandAdapterManagerServer.FindOrCreateWirelessDevice: Creating Device: {0}", cc.CDID), MessageLevel.Debug);
                    usbDevice = new UsbDeviceServer();
                    usbDevice.RemoteWusbLinked = true;
                    wirelessDevice = new WirelessUsbRemoteRadioServer();
                    wirelessDevice.UnderlyingUsbDevice = usbDevice;
                    wirelessDevice.ConnectionContext = cc;
                    WirelessProtocols.Add(wirelessDevice);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return wirelessDevice;
        }

        internal void VerifyWirelessUsbDeviceConnectionAbility()
        {
        }

        /// <summary>
        /// Under _reAuthenticationLock, every PAL reinitializes its security info with a true
        /// argument. VerifyWirelessUsbDeviceConnectionAbility runs after the lock is released. This
        /// is reached from cache updates and from security swaps.
        /// </summary>
        internal void ReAuthenticateHostAdapterSecurityData()
        {
            try
            {
                lock (_reAuthenticationLock)
                {
                    foreach (WirelessUsbAdapterProtocolServer pal in AdapterProtocols.SafeList)
                    {
                        pal.InitializePalSecurityInfo(true);
                    }
                }
                VerifyWirelessUsbDeviceConnectionAbility();
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Keeps at most one Automatic dock and one Automatic monitor. Walking the list in order,
        /// the first Automatic remote of each kind is kept, and every later remote of that kind is
        /// set to Manual. For example, docks A Manual, B Automatic, C Automatic end as A Manual, B
        /// Automatic, C Manual. It does not read the limit settings itself; it runs when they
        /// change.
        /// </summary>
        public void EnsureConnectionSecurityValidity()
        {
            bool monitorAlreadySecure = false;
            bool dockAlreadySecure = false;
            try
            {
                foreach (WirelessUsbRemoteRadioServer radio in WirelessProtocols.SafeList)
                {
                    if (UltrawidebandHelper.IsDock(radio.ValdanoDeviceType))
                    {
                        if (dockAlreadySecure)
                        {
                            radio.ConnectionSecurity = RemoteConnectionSecurityStatus.Manual;
                        }
                        else if (radio.ConnectionSecurity == RemoteConnectionSecurityStatus.Automatic)
                        {
                            dockAlreadySecure = true;
                        }
                    }
                    else if (UltrawidebandHelper.IsMonitor(radio.ValdanoDeviceType))
                    {
                        if (monitorAlreadySecure)
                        {
                            radio.ConnectionSecurity = RemoteConnectionSecurityStatus.Manual;
                        }
                        else if (radio.ConnectionSecurity == RemoteConnectionSecurityStatus.Automatic)
                        {
                            monitorAlreadySecure = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// When a remote turns default on, every other remote is cleared. Whether default was
        /// turned on or off, every PAL then reprocesses auto quick link.
        /// </summary>
        internal void HandleIsDefaultPropertyChanged(WirelessUsbRemoteRadioServer remoteDevice, bool defaultEnabled)
        {
            try
            {
                if (defaultEnabled)
                {
                    foreach (WirelessUsbRemoteRadioServer radio in WirelessProtocols.SafeList)
                    {
                        if (radio != remoteDevice)
                        {
                            radio.IsDefault = false;
                        }
                    }
                }
                foreach (WirelessUsbAdapterProtocolServer pal in AdapterProtocols.SafeList)
                {
                    pal.ProccessAutoQuickLink();
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Unlike EnsureConnectionSecurityValidity, this checks the limit settings itself and
        /// demotes every other remote of the same type, not only later ones.
        /// </summary>
        internal void WirelessUsbDeviceConnectionSecuritySwapped(WirelessUsbRemoteRadioServer remoteRadio, RemoteConnectionSecurityStatus val)
        {
            try
            {
                ValdanoWusbDeviceType remoteType = remoteRadio.ValdanoDeviceType;
                if (val == RemoteConnectionSecurityStatus.Automatic)
                {
                    // Encrypting one remote downgrades the others, but only those with exactly the
                    // same ValdanoDeviceType, and only when the matching limit-to-one setting is
                    // on. Host adapter security is re-initialised afterwards whether or not val is
                    // Encrypted.
                    if ((UltrawidebandHelper.IsDock(remoteType) && UltrawidebandSDK.Manager.LimitConnectedDockDevicesToOne) || (UltrawidebandHelper.IsMonitor(remoteType) && UltrawidebandSDK.Manager.LimitConnectedMonitorDevicesToOne))
                    {
                        foreach (WirelessUsbRemoteRadioServer radio in WirelessProtocols.SafeList)
                        {
                            if (radio != remoteRadio)
                            {
                                if (radio.ValdanoDeviceType == remoteType)
                                {
                                    radio.ConnectionSecurity = RemoteConnectionSecurityStatus.Manual;
                                }
                            }
                        }
                    }
                }
                ReAuthenticateHostAdapterSecurityData();
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        /// <summary>
        /// Only primary CDIDs count, and only when the remote is Authenticated. A compound CDID or
        /// an unauthenticated match returns false.
        /// </summary>
        internal Boolean IsCdidKnown(WusbRadioId cdid)
        {
            bool retVal = false;
            try
            {
                foreach (WirelessUsbRemoteRadioServer remoteDevice in WirelessProtocols.SafeList)
                {
                    if (remoteDevice.ConnectionContext.CDID == cdid && remoteDevice.AuthenticationState == WirelessRadioAuthentication.Authenticated)
                    {
                        retVal = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return retVal;
        }
        /// <summary>
        /// TryGetValue leaves association null when the id is absent, so callers get null rather
        /// than an exception.
        /// </summary>
        internal UltrawidebandAssociation FindAssociation(Guid assoicationGuid)
        {
            UltrawidebandAssociation association = null;
            try
            {
                lock (_associations)
                {
                    _associations.TryGetValue(assoicationGuid, out association);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return association;
        }

        /// <summary>
        /// Scans linearly under the lock for the first association whose Tag == tag, and returns
        /// null when there is none.
        /// </summary>
        internal UltrawidebandAssociation GetAssociation(Object tag)
        {
            UltrawidebandAssociation association = null;
            try
            {
                lock (_associations)
                {
                    foreach (KeyValuePair<Guid, UltrawidebandAssociation> kvp in _associations)
                    {
                        if (kvp.Value.Tag == tag)
                        {
                            association = kvp.Value;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return association;
        }
        /// <summary>
        /// Removes the entry under the lock but disposes the association outside it. It disposes
        /// even when the id was not in the dictionary. A null argument is ignored.
        /// </summary>
        internal void RemoveAssociation(UltrawidebandAssociation assoc)
        {
            try
            {
                if (assoc != null)
                {
                    lock (_associations)
                    {
                        if (_associations.ContainsKey(assoc.AssociationId))
                        {
                            _associations.Remove(assoc.AssociationId);
                        }
                    }
                    assoc.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        /// <summary>
        /// Ignored after disposal. A second association with an id already present is not stored,
        /// and the first one stays.
        /// </summary>
        internal void AddNewAssociation(UltrawidebandAssociation assoc)
        {
            if (_alreadyDisposed)
            {
                return;
            }
            try
            {
                lock (_associations)
                {
                    if (!_associations.ContainsKey(assoc.AssociationId))
                    {
                        _associations.Add(assoc.AssociationId, assoc);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        /// <summary>
        /// Disposes each association, logging a failing Dispose and carrying on with the rest, then
        /// empties the dictionary. StartManagement, StopManagement and Dispose all call it.
        /// </summary>
        void ClearAssociationList()
        {
            try
            {
                lock (_associations)
                {
                    foreach (UltrawidebandAssociation assoc in _associations.Values)
                    {
                        try
                        {
                            assoc.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Logging.Add(ex);
                        }
                    }
                    _associations.Clear();
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        /// <summary>
        /// Sets MasterCHID once; it does nothing when destroyed or when a value is already set.
        /// Sources are tried in order: the cache's MasterCHID, then the stored settings, and
        /// finally a newly generated CHID. StartManagement calls it after InitializeInvokeObject.
        /// </summary>
        void GenerateMasterChid()
        {
            if (Destroyed)
            {
                return;
            }
            if (!MasterCHID.IsEmpty)
            {
                return;
            }
            WusbRadioId cdid = WusbRadioId.Empty;
            cdid = GlobalConnectionContextCache.MasterCHID;

            if (cdid.IsEmpty)
            {
                List<WirelessUsbConnectionContext> contexts = null;
                WirelessUsbRemoteRadioServer foundDevice = null;
                WusbRadioId karenCDID = WusbRadioId.Empty;
                // Each stored context finds or creates a remote by CDID. That remote is then
                // forced to Authenticated, both band groups, the default names and direct
                // association, overwriting the fields of a remote that already existed.
                if (WusbConstants.GetKarenWirelessUsbSettings(out karenCDID, out contexts))
                {
                    cdid = karenCDID;
                    foreach (WirelessUsbConnectionContext cc in contexts)
                    {
                        foundDevice = FindOrCreateWirelessDevice(cc);
                        foundDevice.AuthenticationState = WirelessRadioAuthentication.Authenticated;
                        foundDevice.SupportedBandGroups = UwbBandGroups.BandGroup1AndBandGroup2;
                        foundDevice.Name = DefaultUsbRemoteName;
                        foundDevice.FriendlyName = DefaultUsbRemoteName;
                        foundDevice.MethodAssociated = AssociationMethod.Direct; // Hard code as direct associated...
                    }
                }
            }
            // Also covers stored settings that loaded successfully but held an empty CDID.
            if (cdid.IsEmpty)
            {
                cdid = WusbRadioId.GenerateChid();
            }
            MasterCHID = cdid;
        }
        /// <summary>
        /// Detaches every remote from its PAL. Afterwards the FindWirelessDevice overloads that
        /// take a parent match a remote only through a null parent, until something assigns one
        /// again.
        /// </summary>
        void ClearDevicesParentProperty()
        {
            foreach (WirelessUsbRemoteRadioServer wusbRemote in WirelessProtocols.SafeList)
            {
                wusbRemote.ParentAdapterProtocol = null;
            }
        }
        /// <summary>
        /// Stores the event on its association, when one is found, so that
        /// ResendPendingAssociationEvents can replay it. The event is raised whether or not an
        /// association exists. After disposal, neither happens.
        /// </summary>
        internal void SendAssociationEvent(UltrawidebandAssociationEventArgs e)
        {
            if (_alreadyDisposed)
            {
                return;
            }
            UltrawidebandAssociation assoc = null;
            try
            {
                assoc = FindAssociation(e.AssociationIdentifier);
                if (assoc != null)
                {
                    assoc.AddAssociationEventArgs(e);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            base.RaiseEvent(UltrawidebandAdapterManagerEvents.AssociationEvent, e);
        }

        internal override void EnterSuspendMode()
        {
            try
            {
                // Only protocols in the Enabled state are stopped. LeaveSuspendMode does not
                // restart them.
                foreach (WirelessUsbAdapterProtocolServer adapterProtocol in AdapterProtocols.SafeList)
                {
                    // Unload the devices...
                    if (adapterProtocol.InitializationState == AdapterProtocolInitializationState.Enabled)
                    {
                        adapterProtocol.StopManagement();
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        internal override void LeaveSuspendMode()
        {
        }

        /// <summary>
        /// Only the first disposing call does the cleanup: StopManagement, then unloading the maps,
        /// then clearing associations. base.Dispose runs on every call.
        /// </summary>
        protected override void Dispose(Boolean isDisposing)
        {
            try
            {
                if (isDisposing && !_alreadyDisposed)
                {
                    _alreadyDisposed = true;
                    StopManagement();
                    UsbUtil.UnloadUsbDeviceMap();
                    ClearAssociationList();
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            base.Dispose(isDisposing);
        }


        /// <summary>
        /// Replays every stored event of every association while the dictionary lock is held.
        /// SendAssociationEvent takes the same lock through FindAssociation, and because Monitor
        /// locks are re-entrant on one thread, this does not block.
        /// </summary>
        public override void ResendPendingAssociationEvents()
        {
            try
            {
                lock (_associations)
                {
                    foreach (UltrawidebandAssociation pair in _associations.Values)
                    {
                        foreach (UltrawidebandAssociationEventArgs args in pair.ArgsList)
                        {
                            SendAssociationEvent(args);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Remotes with the same CDID are ignored, so a device never collides with its own name.
        /// Each collision bumps the suffix and restarts the scan. For example, with "Dock" and
        /// "Dock (2)" taken, the tries are "Dock", "Dock (2)", "Dock (3)", and the result is "Dock
        /// (3)". The suffix "(1)" is never produced, and names are compared ignoring case.
        /// </summary>
        internal String EnsureUniqueDeviceName(String friendlyName, WusbRadioId cdid)
        {
            int appendIndex = 1;
            Boolean found = false;
            String foundName = friendlyName;
            try
            {
                do
                {
                    found = false;
                    foreach (WirelessUsbRemoteRadioServer remote in WirelessProtocols.SafeList)
                    {

                        if (remote.ConnectionContext.CDID == cdid)
                        {
                            // ok if same name since same device...
                            continue;
                        }
                        if (String.Equals(foundName, remote.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            appendIndex += 1;
                            found = true;
                            foundName = string.Format("{0} ({1})", friendlyName, appendIndex);
                            break;
                        }
                    }
                }
                while (found);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return foundName;
        }

        /// <summary>
        /// Disables airplane mode on all connected adapters
        /// </summary>
        public override void DisableAirplaneMode()
        {
            if (Destroyed)
            {
                return;
            }
            // Runs only from Enabled and passes through Disabling. The finally block sets Disabled
            // even if every adapter failed. Adapters that are not present are skipped, and each
            // adapter's failure is logged on its own.
            if (AirplaneModeState != AirplaneMode.Enabled)
            {
                return;
            }
            try
            {
                try
                {
                    AirplaneModeState = AirplaneMode.Disabling;
                    Logging.Add(string.Format("UltrawidebandAdapterManagerServer.DisableAirplaneMode: Start: {0}", AirplaneModeState), MessageLevel.Debug);
                    foreach (WirelessUsbAdapterProtocolServer session in AdapterProtocols.SafeList)
                    {
                        try
                        {
                            if (!session.IsPresent)
                            {
                                continue;
                            }
                            session.LeaveAirplaneMode();

                        }
                        catch (Exception ex)
                        {
                            Logging.Add(ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
            }
            finally
            {
                AirplaneModeState = AirplaneMode.Disabled;
            }
            Logging.Add(string.Format("UltrawidebandAdapterManagerServer.DisableAirplaneMode: Completed."), MessageLevel.Debug);
        }
        /// <summary>
        /// Enables airplane mode on all connected adapters
        /// </summary>
        public override void EnableAirplaneMode()
        {
            if (Destroyed)
            {
                return;
            }
            // Runs only from Disabled and passes through Enabling. The finally block sets Enabled
            // whatever the adapters did, and absent adapters are skipped.
            if (AirplaneModeState != AirplaneMode.Disabled)
            {
                return;
            }
            try
            {
                try
                {
                    AirplaneModeState = AirplaneMode.Enabling;

                    Logging.Add(string.Format("UltrawidebandAdapterManagerServer.EnableAirplaneMode: Inform Adapters."), MessageLevel.Debug);
                    foreach (WirelessUsbAdapterProtocolServer session in AdapterProtocols.SafeList)
                    {
                        try
                        {
                            if (!session.IsPresent)
                            {
                                continue;
                            }
                            session.EnterAirplaneMode();
                        }
                        catch (Exception ex)
                        {
                            Logging.Add(ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
            }
            finally
            {
                AirplaneModeState = AirplaneMode.Enabled;
            }
            Logging.Add(string.Format("UltrawidebandAdapterManagerServer.EnableAirplaneMode: Completed."), MessageLevel.Debug);
        }

        /// <summary>
        /// Besides registering and logging, it fills an empty MasterFriendlyName from the computer
        /// name. It also settles any stored Disabling or Enabling state to its end state, so the
        /// Enable and Disable guards never see a half-done state. The base method is called
        /// afterwards even when this part fails.
        /// </summary>
        protected internal override void OnItemInitialized()
        {
            try
            {
                UltrawidebandSDK.Manager = this;
                ManagerState = AdapterManagerState.Stopped;
                OutputDebugDriverInformationToLog();
                // VERIFICATION, if name is null set a default...
                if (string.IsNullOrEmpty(MasterFriendlyName))
                {
                    // A 40-character computer name keeps its first 32 characters, and a name of 32
                    // or fewer is used as is.
                    if (AppInfo.ComputerName.Length > 32)
                    {
                        MasterFriendlyName = AppInfo.ComputerName.Substring(0, 32);
                    }
                    else
                    {
                        MasterFriendlyName = AppInfo.ComputerName;
                    }
                }
                if (AirplaneModeState == AirplaneMode.Disabling)
                {
                    AirplaneModeState = AirplaneMode.Disabled;
                }
                else if (AirplaneModeState == AirplaneMode.Enabling)
                {
                    AirplaneModeState = AirplaneMode.Enabled;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            base.OnItemInitialized();
        }

        /// <summary>
        /// An over-long MasterFriendlyName is cut to 32 characters and written back, and every
        /// adapter protocol then gets base.MasterFriendlyName. A CbafStatus change marks the
        /// setting as changed by the user. Either limit setting triggers
        /// EnsureConnectionSecurityValidity. The base handler always runs last.
        /// </summary>
        protected override void OnCachedPropertyUpdateEvent(PropertyUpdateEventArgs args)
        {
            if (args.PropertyIdentifier is UltrawidebandAdapterManager.UltrawidebandAdapterManagerProperty)
            {
                UltrawidebandAdapterManagerProperty property = (UltrawidebandAdapterManagerProperty)args.PropertyIdentifier;
                if (property == UltrawidebandAdapterManagerProperty.MasterFriendlyName)
                {
                    String stringValue = args.PropertyValue as String;
                    if (!String.IsNullOrEmpty(stringValue))
                    {
                        if (stringValue.Length > 32)
                        {
                            base.MasterFriendlyName = stringValue.Substring(0, 32);
                        }
                    }
                    foreach (AdapterProtocol session in AdapterProtocols.SafeList)
                    {
                        session.FriendlyName = base.MasterFriendlyName;
                    }
                }
                else if (property == UltrawidebandAdapterManagerProperty.CbafStatus)
                {
                    HasUserCbafStatusBeenChanged = true;
                }
                else if (property == UltrawidebandAdapterManagerProperty.LimitConnectedDockDevicesToOne || property == UltrawidebandAdapterManagerProperty.LimitConnectedMonitorDevicesToOne)
                {
                    EnsureConnectionSecurityValidity();
                }
            }
            base.OnCachedPropertyUpdateEvent(args);
        }
        /// <summary>
        /// Unknown means the id was not found. CommandFailed remains only when an exception
        /// occurred; otherwise the association's own result is returned.
        /// </summary>
        public override AssociationError AssociationComplete(Guid associationId, bool success)
        {
            UltrawidebandAssociation assoc = null;
            AssociationError resultCode = AssociationError.CommandFailed;
            try
            {
                assoc = FindAssociation(associationId);
                if (assoc != null)
                {
                    resultCode = assoc.CompleteAssociation(success);
                }
                else
                {
                    Logging.Add("UltrawidebandAdapterManagerServer.AssociationComplete: Could not find the specified association", MessageLevel.Warning);
                    resultCode = AssociationError.Unknown;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return resultCode;
        }
        /// <summary>
        /// Same lookup and result codes as the overload without a PIN, but the PIN is passed to
        /// CompletePinAssociation.
        /// </summary>
        public override AssociationError AssociationComplete(Guid associationId, String pinCode, bool success)
        {
            UltrawidebandAssociation assoc = null;
            AssociationError resultCode = AssociationError.CommandFailed;
            try
            {
                assoc = FindAssociation(associationId);
                if (assoc != null)
                {
                    resultCode = assoc.CompletePinAssociation(pinCode, success);
                }
                else
                {
                    Logging.Add("UltrawidebandAdapterManagerServer.AssociationComplete: Could not find the specified association", MessageLevel.Warning);
                    resultCode = AssociationError.Unknown;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return resultCode;
        }

        public void ClearRemoteDeviceConnectionState(WirelessUsbAdapterProtocolServer parent)
        {
            if (_alreadyDisposed)
            {
                return;
            }
            try
            {
                foreach (WirelessUsbRemoteRadioServer temp in WirelessProtocols.SafeList)
                {
                    // Resets the connection state of every remote under this parent to NotConnected. After
                    // disposal it does nothing.
                    if (temp.ParentAdapterProtocol == parent)
                    {
                        temp.SetConnectionState(WirelessProtocolConnectionState.NotConnected);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Stops all of the adapter protocols, radios, etc., stops the global adaptermanager, adaptermanager
        /// </summary>
        public override WiCenterResultCode StopManagement()
        {
            try
            {
                if (ManagerState == AdapterManagerState.Running)
                {
                    ManagerState = AdapterManagerState.Stopping;
                    GlobalConnectionContextCache.Stop();
                    PnpEnumerator.Stop();
                    base.StopAdaptersManagement();
                    ClearAssociationList();
                    ManagerState = AdapterManagerState.Stopped;
                    UltrawidebandSDK.Manager = null;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return WiCenterResultCode.ObjectUnavailableError;
        }

        /// <summary>
        /// Starts all of the adapter protocols, radios, etc., starts the global adaptermanager, adaptermanager.
        /// </summary>
        public override WiCenterResultCode StartManagement()
        {
            try
            {
                if (ManagerState == AdapterManagerState.Stopped)
                {
                    ManagerState = AdapterManagerState.Starting;
                    GlobalConnectionContextCache.InitializeInvokeObject();
                    GenerateMasterChid();
                    GlobalConnectionContextCache.GlobalConnectionContextCacheUpdatedEvent += GlobalConnectionContextCache_GlobalConnectionContextCacheUpdatedEvent;
                    GlobalConnectionContextCache.Start();
                    PnpEnumerator.Start();
                    ClearAssociationList();
                    ClearDevicesParentProperty();
                    HandleStartManagement();
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return WiCenterResultCode.Success;
        }
        /// <summary>
        /// Returns the first PAL whose DeviceInstanceId matches, ignoring case, or null.
        /// </summary>
        internal WirelessUsbAdapterProtocolServer GetAdapterProtocol(String deviceInstanceId)
        {
            WirelessUsbAdapterProtocolServer retVal = null;
            try
            {
                foreach (WirelessUsbAdapterProtocolServer protocol in AdapterProtocols.SafeList)
                {
                    if (string.Equals(protocol.DeviceInstanceId, deviceInstanceId, StringComparison.OrdinalIgnoreCase))
                    {
                        retVal = protocol;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return retVal;
        }
        /// <summary>
        /// Does nothing unless Running. It returns true only when at least one protocol was added,
        /// so adapters handled purely by side effect still report false.
        /// </summary>
        internal override Boolean HandleAdapterCreation(Adapter adapter, ref List<AdapterProtocol> protocolList)
        {
            bool found = false;
            try
            {
                if (ManagerState == AdapterManagerState.Running)
                {
                    foreach (UltrawidebandAdapterProtocol protocol in FindCompatibleProtocolsForAdapter(adapter))
                    {
                        protocolList.Add(protocol);
                        found = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return found;
        }
        /// <summary>
        /// The same nine GUIDs that FindCompatibleProtocolsForAdapter dispatches on.
        /// </summary>
        internal override List<Guid> GetSupportedDevices()
        {
            return new List<Guid>()
                       {
                           CbafDeviceClass,
                           UwbUrcDeviceClass,
                           WusbPalDeviceClass,
                           DwaDeviceClass,
                           ValdanoAdminDeviceClassOld,
                           ValdanoAdminDeviceClassNew,
                           ValdanoHwaDfuClass,                           
                           ValdanoHwaAdminClass,
                           Hid32.HidDeviceInterfaceGuid
                       };
        }
        /// <summary>
        /// Every cache update reinitializes security data on all PALs.
        /// </summary>
        void GlobalConnectionContextCache_GlobalConnectionContextCacheUpdatedEvent(object sender, EventArgs e)
        {
            ReAuthenticateHostAdapterSecurityData();
        }
    }
}
