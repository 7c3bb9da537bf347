/*
 * Classifies USB devices from their descriptors and vendor/product ids, and maps each device type
 * to a device family through an XML table embedded in the assembly. It also finds the drive
 * letters that belong to a USB mass storage device. StartMassStorageEnumeration queues a
 * thread-pool worker that waits for the device node to stop reporting a problem, then retries
 * EnumerateMassStorageDevice up to MaxDriveEnumerationAttempts times. Each try runs FindDrives,
 * which walks the child device nodes, opens each storage device and asks DetermineDriveType for
 * its volumes; letters are resolved through the MountedDevices registry key or by matching storage
 * device numbers against every logical drive. The family map is static state loaded on demand by
 * GetDeviceFamily and emptied by UnloadUsbDeviceMap, while EnumStartLock guards each device's
 * in-progress flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Valdano.Utility.WindowsAPI;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Wireless.Core;
using Valdano.Wireless.SDK.Ultrawideband.Pnp;
using Valdano.Wireless.SDK.Ultrawideband.WirelessUSB;
using Valdano.Utility.Log;

namespace Valdano.Wireless.SDK.Ultrawideband
{
    /// <summary>
    /// All members are static; the mutable shared state is the family map with its loaded flag, the
    /// enumeration start lock and the open-handle counter declared in the helpers region.
    /// </summary>
    internal static class UsbUtil
    {
        /// <summary>
        /// Empties the static map so that the next LoadUsbDeviceMaps or GetDeviceFamily call
        /// rebuilds it from the embedded XML; any exception is logged, not thrown.
        /// </summary>
        public static void UnloadUsbDeviceMap()
        {
            try
            {
                // Clearing the flag first means the next load call parses again instead of
                // returning early on a map that is about to be emptied.
                MapsLoaded = false;

                if (UsbFamilyMap != null)
                {
                    UsbFamilyMap.Clear();
                }

                UsbFamilyMap = null;
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// This method will load the xml files that map usb usb devices to family devices
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void LoadUsbDeviceMaps()
        {
            // Once a load has succeeded this returns at once, so later calls skip both the parse
            // and the coverage check at the end of the method.
            if (MapsLoaded) return;
            System.Xml.XmlNodeReader reader = null;

            // The resource is looked up in the assembly that contains this class, not in the
            // caller's assembly.
            var assembly = Assembly.GetExecutingAssembly();

            assembly.GetName();
            System.IO.Stream xmlStream = null;
            System.Xml.XmlDocument xmlDoc = null;
            string sUsbDeviceType = null;
            string sFamily = null;
            Valdano.Wireless.API.Ultrawideband.UsbDeviceType usbDevType;
            Valdano.Wireless.Core.DeviceFamily devFamily;

            try
            {
                // The new dictionary is created before the resource lookup, so even when loading
                // fails the map is non-null and the lock and coverage check after the try have an
                // object to work on.
                UsbFamilyMap = new Dictionary<UsbDeviceType, DeviceFamily>();

                // The overload taking a Type prefixes the name with that type's namespace. The
                // resource must therefore be embedded as
                // Valdano.Wireless.SDK.Ultrawideband.WirelessUsb.UsbMapping.xml.
                xmlStream = assembly.GetManifestResourceStream(typeof(UsbUtil), UsbMapFile);
                // A missing resource throws here and lands in the catch below, which logs it;
                // MapsLoaded then stays false, so a later call tries the whole load again.
                if (xmlStream == null) throw new Exception("Stream could not be found.");
                xmlDoc = new System.Xml.XmlDocument();
                // The whole document is loaded into memory first and then walked node by node with
                // an XmlNodeReader.
                xmlDoc.Load(xmlStream);
                reader = new System.Xml.XmlNodeReader(xmlDoc);

                // The map instance is the same lock object GetDeviceFamily takes with
                // Monitor.Enter, so a lookup waits until every entry of this pass has been added.
                lock (UsbFamilyMap)
                {
                    while (reader.Read())
                    {
                        // Only start tags named FamilyMap, in any letter case, are used; end tags
                        // and other elements are skipped. For example <FamilyMap
                        // UsbDeviceType="Hub" family="Unknown"/> adds the entry Hub -> Unknown.
                        if (string.Equals(reader.Name, "FamilyMap", StringComparison.OrdinalIgnoreCase) &&
                            reader.IsStartElement())
                        {
                            sUsbDeviceType = reader.GetAttribute("UsbDeviceType");
                            sFamily = reader.GetAttribute("family");

                            // Enum.Parse is case-sensitive here and also accepts numeric strings;
                            // a missing attribute (null) or an unknown name throws, which ends the
                            // whole load through the catch below.
                            usbDevType = (Valdano.Wireless.API.Ultrawideband.UsbDeviceType) Enum.Parse(typeof (Valdano.Wireless.API.Ultrawideband.UsbDeviceType), sUsbDeviceType);
                            devFamily = (Valdano.Wireless.Core.DeviceFamily) Enum.Parse(typeof (Valdano.Wireless.Core.DeviceFamily), sFamily);
                            // Dictionary.Add throws on a repeated key, so each UsbDeviceType may
                            // appear in only one FamilyMap element; a duplicate ends the load the
                            // same way as a bad name.
                            UsbFamilyMap.Add(usbDevType, devFamily);
                        }
                    }
                }

                // Reached only when every FamilyMap element parsed and was added without an
                // exception.
                MapsLoaded = true;
            }
            catch (Exception err)
            {
                // Errors are logged and swallowed; the map keeps whatever entries were added
                // before the failure and the coverage check below still runs on it.
                Logging.Add(err);
            }
            finally
            {
                // The reader is closed whether or not parsing succeeded; the XML document is
                // dropped with it.
                if (reader != null) reader.Close();
                reader = null;
                xmlDoc = null;
            }

            // Runs on every path past the early return, including after a failed parse. Any
            // UsbDeviceType value with no entry throws out of this method to its caller, so
            // GetDeviceFamily can throw for an incomplete XML table even though the load itself
            // only logs errors.
            lock (UsbFamilyMap)
            {
                // Lets make sure all of our device types exist
                foreach(var thisType in Enum.GetValues(typeof(Valdano.Wireless.API.Ultrawideband.UsbDeviceType)))
                {
                    if (!UsbFamilyMap.ContainsKey((Valdano.Wireless.API.Ultrawideband.UsbDeviceType) thisType))
                        throw new Exception(string.Format("This device family '{0}' must be mapped within our xml file - Developer error!", ((Valdano.Wireless.API.Ultrawideband.UsbDeviceType)thisType).ToString()));
                }
            }
        }

        /// <summary>
        /// This method will attempt to find the drives of the device and add them to its drive list
        /// </summary>
        /// <param name="pdoPath">The PDO path of the mass storage device</param>
        /// <param name="hDevInst">The device instance of the mass storage device</param>
        /// <param name="usbDevice">The device whose drives are enumerated</param>
        /// <returns>True if drives were found</returns>
        private static bool EnumerateMassStorageDevice(string pdoPath, UInt32 hDevInst, UsbDeviceServer usbDevice)
        {
            // Makes one attempt to find the drives of a device and, on success, replaces the
            // device's drive list with them; the retry loop lives in
            // EnumerateMassStorageDeviceThreaded.
            List<UsbDriveInfoServer> drivesFound = null;
            // An empty PDO path is rejected before FindDrives is called; inside FindDrives the
            // path appears only in a log message, while the device instance does the real work.
            if (!string.IsNullOrEmpty(pdoPath))
            {
                bool enumerationFailed;
                // FindDrives already returns an empty list whenever it flags a failure, so success
                // here needs both no failure flag and at least one drive; no failure with zero
                // drives still returns false.
                drivesFound = FindDrives(pdoPath, hDevInst, usbDevice, out enumerationFailed);
                if (!enumerationFailed && drivesFound.Count > 0)
                {
                    Logging.Add(String.Format("UsbUtil.EnumerateMassStorageDevice: Successfully enumerated {0} drives on {1}.", drivesFound.Count, usbDevice.Name), MessageLevel.Informational);
                    if (usbDevice.Drives != null)
                    {
                        // The old drive objects are disposed before the new ones are added, so the
                        // device's list is replaced rather than merged with the previous
                        // enumeration.
                        usbDevice.Drives.DisposeListItems();
                        foreach (UsbDriveInfoServer thisDrive in drivesFound)
                            usbDevice.Drives.Add(thisDrive);
                    }
                    else
                    {
                        Logging.Add("UsbUtil.EnumerateMassStorageDevice: Drives object was null - this is bad!", MessageLevel.Error);
                    }
                    // Returns true even when the Drives list was null and nothing could be stored,
                    // because the drives themselves were found.
                    return true;
                }
                // A false return lets the caller's loop decide whether to try again; this method
                // never retries on its own.
                Logging.Add(String.Format("Failed to enumerate drives on {0} - trying again.", usbDevice.Name), MessageLevel.Warning);
            }
            else
            {
                Logging.Add("Cannot find drive info, because PdoPath is not valid", MessageLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// This method starts the drive enumeration of the device on a background thread. If an enumeration
        /// is already in progress, the device is flagged so that it gets enumerated again.
        /// </summary>
        /// <param name="usbDevice">
        /// The device whose drives are enumerated
        /// </param>
        public static void StartMassStorageEnumeration(UsbDeviceServer usbDevice)
        {
            // With drive detection disabled on the SDK manager, no worker is queued and none of
            // the device's enumeration flags are touched.
            if (UltrawidebandSDK.Manager.DisableDriveDetection)
                return;

            // The lock makes testing and setting EnumerationInProgress one step, so two callers
            // can't both queue a worker for the same device.
            lock (EnumStartLock)
            {
                if (usbDevice.EnumerationInProgress)
                {
                    // The flag records that a request arrived during a run; the worker reads it
                    // only after all of its own attempts have failed, and then calls this method
                    // again.
                    usbDevice.EnumerationRequestWhileEnumerating = true;
                    Logging.Add(string.Format("UsbUtil.StartUsbDeviceEnumeration: Cannot Enumerate {0}, because it's already being attempted", usbDevice.Name), Valdano.Utility.Log.MessageLevel.Warning);
                    return;
                }

                // The flag is set before the work item is queued, so a request arriving while the
                // item waits in the pool is already treated as in progress.
                usbDevice.EnumerationInProgress = true;
                Logging.Add(String.Format("UsbUtil.StartUsbDeviceEnumeration: Device is starting enumeration..."), MessageLevel.Informational);
                // This thread is a critical thread that can NOT be aborted - once it starts it must be allowed to fail or succeed.
                // Otherwise it causes big time issues...Hence why we use a ThreadPool...ThreadPools cant individually be aborted.
                ThreadPool.QueueUserWorkItem(EnumerateMassStorageDeviceThreaded, usbDevice);
            }
        }

        /// <summary>
        /// Maps the Configuration Manager problem code of a device instance to a UsbErrorState.
        /// When SetupApi reports no problem, or the call throws, the result stays at the enum's
        /// zero value; the mass storage worker polls this until it returns UsbErrorState.None.
        /// </summary>
        public static UsbErrorState CheckErrorState(UInt32 hDevInst)
        {
            CmProblem problemState = 0;
            UsbErrorState usbErrorState = 0;
            try
            {
                // Check if the device is reporting state
                if (SetupApi.DoesDeviceHaveAProblem(hDevInst, ref problemState))
                {
                    // Worked mapping: CM_PROB_NEED_RESTART gives IncorrectDriver,
                    // CM_PROB_FAILED_POST_START gives DeviceFirmwareErr, and every other reported
                    // problem gives DeviceDriverErr.
                    Logging.Add(String.Format("UsbUtil.CheckErrorState: Device Problem: {0}: {1}", hDevInst, problemState), Valdano.Utility.Log.MessageLevel.Warning);
                    // Check if adapter has an incorrect driver
                    if (problemState == CmProblem.CM_PROB_NEED_RESTART)
                    {
                        usbErrorState = UsbErrorState.IncorrectDriver;
                    }
                        // Check if the Paring Process aborted because the coordinator was grabbed by another device
                    else if (problemState == CmProblem.CM_PROB_FAILED_POST_START)
                    {
                        usbErrorState = UsbErrorState.DeviceFirmwareErr;
                    }
                        // Check if there's an error or Check if there's an incorrect driver
                    else if (problemState == CmProblem.CM_PROB_FAILED_START || problemState == CmProblem.CM_PROB_NORMAL_CONFLICT)
                    {
                        usbErrorState = UsbErrorState.DeviceDriverErr;
                    }
                        // Default try again...
                    else
                    {
                        // Codes not named above get the same result as CM_PROB_FAILED_START and
                        // CM_PROB_NORMAL_CONFLICT, so callers can't tell those cases apart.
                        usbErrorState = UsbErrorState.DeviceDriverErr;
                    }
                }
            }
            catch (Exception error)
            {
                Logging.Add(error);
            }
            // An exception from SetupApi is logged and the zero value is returned, the same value
            // as when no problem was reported.
            return usbErrorState;
        }

        #region =============== private helpers ==========================
        /// <summary>
        /// Caps the retry loop in EnumerateMassStorageDeviceThreaded: the post-increment test lets
        /// attempt counts 0 through 99 pass, so at most 100 calls to EnumerateMassStorageDevice per
        /// run.
        /// </summary>
        private static readonly int MaxDriveEnumerationAttempts = 100;

        /// <summary>
        /// Relative resource name; the GetManifestResourceStream overload used in LoadUsbDeviceMaps
        /// joins it to UsbUtil's namespace. The two registry strings after it are the
        /// MountedDevices key, opened read-only under HKEY_LOCAL_MACHINE, and the value-name prefix
        /// stripped to leave a letter such as E:.
        /// </summary>
        private static readonly string UsbMapFile = "WirelessUsb.UsbMapping.xml";
        /// <summary>
        /// String that stores the \\DosDevices\ registry key
        /// </summary>
        private static readonly string MountedDevicesDosDevicesKey = @"\DosDevices\";
        /// <summary>
        /// Mounted Devices Registry Key
        /// </summary>
        private static readonly string MountedDevicesRegistryKey = @"SYSTEM\MountedDevices";
        /// <summary>
        /// Lock that guards the start of an enumeration
        /// </summary>
        private static object EnumStartLock = new object();

        /// <summary>
        /// Null until LoadUsbDeviceMaps runs and again after UnloadUsbDeviceMap; the dictionary
        /// instance is also the lock object for loading and lookups, so replacing it replaces the
        /// lock too.
        /// </summary>
        private static Dictionary<UsbDeviceType, DeviceFamily> UsbFamilyMap = null;
        private static bool MapsLoaded = false; // statically hold this so we only ever load it once.

        /// <summary>
        /// Count of drive handles opened by FindDrives, raised on open and lowered on close; it is
        /// only written into log messages and nothing branches on it.
        /// </summary>
        private static int HandlesOpen = 0;

        /// <summary>
        /// This method will loop through the device(s) - to find its drives and enumerate them - grabbing attributes etc.
        /// </summary>
        /// <param name="state"></param>
        private static void EnumerateMassStorageDeviceThreaded(Object state)
        {
            // The state is the UsbDeviceServer that StartMassStorageEnumeration passed to
            // QueueUserWorkItem.
            var thisDevice = state as UsbDeviceServer;
            UInt32 deviceInst = 0;
            // Starts true and is overwritten on every pass of the retry loop, which always runs at
            // least once with MaxDriveEnumerationAttempts at 100.
            bool enumerationSuccessful = true;
            PnpDevice massStorageDevice = null;
            try
            {
                // If MassStorageDevice is null the next line throws; the exception is logged by
                // the catch and CompleteEnumeration still runs in the finally.
                massStorageDevice = thisDevice.PnpDev.MassStorageDevice;
                deviceInst = massStorageDevice.DeviceInst;
                Logging.Add(String.Format("UsbUtil.EnumerateMassStorageDeviceThreaded: {0} starting...", deviceInst), Valdano.Utility.Log.MessageLevel.Informational);
                // Paired with CompleteEnumeration in the finally, which runs on success, failure
                // and exit requests alike.
                thisDevice.StartEnumeration();
                thisDevice.SafeToRemove = false; // Until we connect again set this to false.

                // First see if the device is in a stable install state
                Logging.Add(String.Format("UsbUtil.EnumerateMassStorageDeviceThreaded: {0} is checking install and error states...", thisDevice.Name), Valdano.Utility.Log.MessageLevel.Informational);
                // Polls CheckErrorState with no delay until the device reports UsbErrorState.None;
                // the only other way out is CheckForEnumerationExitRequest, and an
                // EnumerationExitedException is caught below and ends the worker without logging.
                while (true)
                {
                    if (CheckErrorState(deviceInst) == UsbErrorState.None)
                        break;
                    thisDevice.CheckForEnumerationExitRequest();
                }

                // Reset this object...from enumerating recently detected drives or its previous drives.
                thisDevice.EnumerationAttempts = 0;
                // Attempts restart at zero for each run, and existing drive objects are disposed
                // and removed first, so a failed run leaves the device with no drives rather than
                // stale ones.
                if (thisDevice.Drives.Count > 0)
                {
                    foreach (var thisDriveInfo in thisDevice.Drives.SafeList)
                        thisDriveInfo.Dispose();
                    thisDevice.Drives.Clear();
                }

                Logging.Add(String.Format("UsbUtil.EnumerateMassStorageDeviceThreaded: {0} : Device is masss storage - going to attempt to get its drives...", thisDevice.Name), Valdano.Utility.Log.MessageLevel.Informational);
                // Worked run: if the first two calls fail and the third succeeds,
                // EnumerationAttempts ends at 3 and enumerationSuccessful is true; if all 100
                // fail, the final test 100 < 100 ends the loop with the count at 101 and the flag
                // false.
                while (thisDevice.EnumerationAttempts++ < MaxDriveEnumerationAttempts)
                {
                    // Attempt to find the drives - if this device has any.
                    if (EnumerateMassStorageDevice(massStorageDevice.PdoPath, deviceInst, thisDevice))
                    {
                        enumerationSuccessful = true;
                        break;
                    }
                    enumerationSuccessful = false;
                    // Between attempts the device can be told to stop; there is no sleep here, so
                    // the pace of retries depends only on how long each FindDrives pass takes.
                    thisDevice.CheckForEnumerationExitRequest();
                }

                if (!enumerationSuccessful)
                {
                    Logging.Add(String.Format("UsbUtil.EnumerateMassStorageDeviceThreaded: {0} : Completed drive enumeration UNsuccessfully.", thisDevice.Name), MessageLevel.Warning);
                    // A request that arrived mid-run starts one more enumeration only after a
                    // failed run; after a success the flag is not read. The call is made inside
                    // the try, so the finally's CompleteEnumeration runs after it returns.
                    if (thisDevice.EnumerationRequestWhileEnumerating)
                        StartMassStorageEnumeration(thisDevice);
                }
                else
                {
                    // Both flags are set only on success; SafeToRemove, cleared at the start of
                    // the run, is not set back here.
                    thisDevice.SafelyRemoveAllowed = true;
                    thisDevice.MassStorageEnumCompleted = true;
                    Logging.Add(String.Format("UsbUtil.EnumerateMassStorageDeviceThreaded: {0} : Completed drive enumeration successfully.", thisDevice.Name), Valdano.Utility.Log.MessageLevel.Informational);
                }
            }
            catch (EnumerationExitedException) { /* Dont care */}
            catch (Exception err)
            {
                Logging.Add(err);
            }
            finally
            {
                // CompleteEnumeration runs on every exit path, even when an exception struck
                // before StartEnumeration was reached.
                thisDevice.CompleteEnumeration();
            }
        }

        /// <summary>
        /// Walks a raw configuration descriptor block and classifies the device from the first
        /// interface descriptor whose class, subclass and protocol map to a known UsbDeviceType.
        /// Every descriptor begins with a length and a type, so the offset advances by bLength; the
        /// scan starts at offset 0, where the configuration descriptor itself sits and is skipped
        /// by its own length.
        /// </summary>
        internal static UsbDeviceType ParseConfigDescriptor(byte[] configDescBytes)
        {
            // Null throws to the caller before the try; every later error is logged and the value
            // reached so far is returned.
            if (configDescBytes == null) throw new ArgumentNullException("configDescBytes");
            // Stays at the enum's zero value if the block holds no interface descriptor; once an
            // interface is examined, the result is that interface's type, Invalid included.
            UsbDeviceType usbDevType = 0;
            try
            {
                if (configDescBytes != null)
                {
                    UsbConfigurationDescriptor configDesc = new UsbConfigurationDescriptor();
                    UsbInterfaceDescriptor configInterface = new UsbInterfaceDescriptor();
                    UsbCommonDescriptor commonDesc = new UsbCommonDescriptor();

                    // Fill out our first configuration descriptor...
                    MarshalHelper.ByteArrayToObject<UsbConfigurationDescriptor>(configDescBytes, 0, ref configDesc);

                    // Cycle through the next descriptors if they exist
                    int offSet = 0;
                    // Worked example with the standard USB lengths: a 9-byte configuration
                    // descriptor at offset 0 moves the offset to 9; an interface descriptor there
                    // with class MassStorage and subclass 0x06 gives ScsiDevice, which ends the
                    // loop.
                    while (offSet < configDescBytes.Length)
                    {
                        // Lets make sure I don't parse anything that doesnt exist....
                        if (offSet + Marshal.SizeOf(typeof(UsbCommonDescriptor)) > configDescBytes.Length)
                            break;

                        // Get the next descriptor
                        MarshalHelper.ByteArrayToObject<UsbCommonDescriptor>(configDescBytes, offSet, ref commonDesc);

                        // Make sure the count is safe!
                        if (commonDesc.bLength <= 0) break;

                        // Check if its an interface descriptor...
                        if (commonDesc.bDescriptorType == UsbDescriptorType.Interface)
                        {
                            // The interface descriptor is read again from the same offset, this
                            // time as its full structure instead of the common header.
                            MarshalHelper.ByteArrayToObject<UsbInterfaceDescriptor>(configDescBytes, offSet, ref configInterface);
                            Logging.Add("Parsing Interface Descriptor...", MessageLevel.Informational);
                            Logging.Add(String.Format("bInterfaceNumber  : {0}", configInterface.bInterfaceNumber), MessageLevel.Informational);
                            Logging.Add(String.Format("bInterfaceClass   : {0}", configInterface.bInterfaceClass), MessageLevel.Informational);
                            Logging.Add(String.Format("bInterfaceSubClass: {0}", configInterface.bInterfaceSubClass), MessageLevel.Informational);
                            Logging.Add(String.Format("bInterfaceProtocol: {0}", configInterface.bInterfaceProtocol), MessageLevel.Informational);
                            Logging.Add(String.Format("iInterface        : {0}", configInterface.iInterface), MessageLevel.Informational);
                            // The interface fields are copied into a device descriptor so
                            // GetUsbDeviceType can classify them; vendor and product ids are not
                            // taken from the device, so the VID/PID fallback inside can't use the
                            // real device's ids.
                            usbDevType = GetUsbDeviceType(new UsbDeviceDescriptor() { bDeviceClass = configInterface.bInterfaceClass, bDeviceProtocol = configInterface.bInterfaceProtocol, bDeviceSubClass = configInterface.bInterfaceSubClass });
                            // Exit our loop, we found our device
                            if (usbDevType != UsbDeviceType.Invalid)
                                break;
                        }

                        // A zero bLength was rejected above, so each pass moves forward and the
                        // loop ends; a length that points past the end ends it at the header-size
                        // check.
                        offSet = offSet + commonDesc.bLength;
                    }
                }
            }
            catch (Exception error)
            {
                Logging.Add(error);
            }
            // Logging of any exception above happens before this return, so a malformed block
            // yields the last type computed rather than an error.
            return usbDevType;
        }

        /// <summary>
        /// Fallback used by GetUsbDeviceType when the class codes give Invalid: it switches on the
        /// vendor id, then tests the product id within that vendor. Every pair not listed returns
        /// Invalid; one vendor case maps all of its products to DWA without checking the product
        /// id.
        /// </summary>
        private static UsbDeviceType ParseVidPidLookupTable(UsbDeviceDescriptor deviceDesc)
        {
            // Both ids are cast to UInt16 before each comparison, so only their low 16 bits take
            // part. For example vendor 0x0918 with product 0x0514 matches, while 0x0918 with any
            // other product gives Invalid.
            UsbDeviceType usbDevType = UsbDeviceType.Invalid;

            // Lookup for Vid & Pid
            switch ((UInt16)deviceDesc.idVendor)
            {
                case 0x0930:
                    if ((UInt16)deviceDesc.idProduct == (UInt16)0x0514 ||
                        (UInt16)deviceDesc.idProduct == (UInt16)0x0515 ||
                        (UInt16)deviceDesc.idProduct == (UInt16)0x0516 ||
                        (UInt16)deviceDesc.idProduct == (UInt16)0x0518)
                    {
                        usbDevType = UsbDeviceType.DaneElecZen;
                    }
                    else if ((UInt16)deviceDesc.idProduct == (UInt16)0x051D)
                    {
                        usbDevType = UsbDeviceType.DaneElecStingray;
                    }
                    break;
                case 0x0918:
                    if ((UInt16)deviceDesc.idProduct == (UInt16)0x0514)
                    {
                        usbDevType = UsbDeviceType.DaneElecZen;
                    }
                    break;
                case 0x17E9:
                    if ((UInt16)deviceDesc.idProduct == (UInt16)0x0110 ||
                        (UInt16)deviceDesc.idProduct == (UInt16)0x0111 ||
                        (UInt16)deviceDesc.idProduct == (UInt16)0x8040)
                    {
                        usbDevType = UsbDeviceType.DaneElecZen;
                    }

                    break;
                case 0x058F:
                    if ((UInt16)deviceDesc.idProduct == (UInt16)0x6362)
                    {
                        usbDevType = UsbDeviceType.CardReader;
                    }
                    break;
                case 0x045E:
                    if ((UInt16)deviceDesc.idProduct == (UInt16)0x0027)
                    {
                        usbDevType = UsbDeviceType.GenericHID;
                    }
                    break;
                case 0x0BDA:
                    if ((UInt16)deviceDesc.idProduct == (UInt16)0x7105)
                    {
                        usbDevType = UsbDeviceType.DWA;
                    }
                    break;
                case 0x413C:
                    if ((UInt16)deviceDesc.idProduct == (UInt16)0x4005 ||
                        (UInt16)deviceDesc.idProduct == (UInt16)0x0FA1 ||
                        (UInt16)deviceDesc.idProduct == (UInt16)0x0FA2 ||
                        (UInt16)deviceDesc.idProduct == (UInt16)0x0FA3)
                    {
                        usbDevType = UsbDeviceType.ActiveSync;
                    }
                    break;
                case 0x05DC:
                    if ((UInt16)deviceDesc.idProduct == (UInt16)0xA575)
                    {
                        usbDevType = UsbDeviceType.FlashDrive;
                    }
                    break;
                case 0x0781:
                    if ((UInt16)deviceDesc.idProduct == (UInt16)0x5406)
                    {
                        usbDevType = UsbDeviceType.FlashDrive;
                    }
                    break;
                case 0x3495:
                    // Any product id under this vendor id is classified as DWA.
                    usbDevType = UsbDeviceType.DWA;
                    break;
                case 0x5084:
                    if ((UInt16)deviceDesc.idProduct == (UInt16)0x7703)
                    {
                        usbDevType = UsbDeviceType.DWA;
                    }
                    break;
                default:
                    break;
            }
            // Invalid here means neither the class codes nor the table knew the device.
            return usbDevType;
        }

        /// <summary>
        /// Loads the map on first use, then looks the type up under the map's own lock. Returns
        /// DeviceFamily.Unknown for a type with no entry, such as a UsbDeviceType cast from a
        /// number outside its defined names.
        /// </summary>
        public static DeviceFamily GetDeviceFamily(UsbDeviceType usbDeviceType)
        {
            // LoadUsbDeviceMaps may throw from its coverage check; that exception passes straight
            // through to this method's caller.
            LoadUsbDeviceMaps();
            
            bool lockWasTaken = false;
            try
            {
                // With the lockWasTaken form, Monitor.Exit runs only if Enter actually acquired
                // the lock; the return inside the try still passes through the finally.
                Monitor.Enter(UsbFamilyMap, ref lockWasTaken);
                if (UsbFamilyMap.ContainsKey(usbDeviceType))
                {
                    return UsbFamilyMap[usbDeviceType];
                }
            }
            finally
            {
                if (lockWasTaken)
                {
                    Monitor.Exit(UsbFamilyMap);
                }
            }
            
            // Reached only when the key is absent; a present key returns from inside the lock.
            return DeviceFamily.Unknown;
        }

        /// <summary>
        /// This method takes the Usb Device Descriptor and attempts to parse out a UsbDeviceType from it
        /// </summary>
        /// <param name="deviceDesc"></param>
        /// <returns></returns>
        internal static UsbDeviceType GetUsbDeviceType(UsbDeviceDescriptor deviceDesc)
        {
            // Classification runs in two stages: the class code, refined by subclass and protocol,
            // then the VID/PID table whenever the first stage gives Invalid. Worked case: class
            // Wireless, subclass 0x02, protocol 0x02 gives DWA without touching the table, while
            // class VendorSpecific always goes to the table.
            UsbInterfaceClass bDeviceClass = deviceDesc.bDeviceClass;
            byte bDevSubClass = deviceDesc.bDeviceSubClass;
            byte bDevProtocol = deviceDesc.bDeviceProtocol;
            UsbDeviceType usbDevType = UsbDeviceType.Invalid;

            // Determine the device type based on the class code
            switch (bDeviceClass)
            {
                // Audio devices are Audio whatever their subclass; the subclass tests below don't
                // change the result.
                case UsbInterfaceClass.Audio:
                    usbDevType = UsbDeviceType.Audio;

                    if ((bDevSubClass == (Byte)0x00) ||
                        (bDevSubClass == (Byte)0x01))
                    {
                    }
                    else if (bDevSubClass == (Byte)0x02)
                    {
                        return UsbDeviceType.Audio;
                    }


                    break;
                case UsbInterfaceClass.Communications:
                    // Communications: subclass 0x03 is Phone, 0x08 to 0x0B CellPhone, the rest of
                    // 0x01 to 0x07 Modem; 0x00 and anything above 0x0B stay Invalid and go on to
                    // the VID/PID table.
                    if (bDevSubClass == (Byte)0x00)
                    {
                        usbDevType = UsbDeviceType.Invalid;
                    }
                    else if (bDevSubClass == (Byte)0x01 ||
                        bDevSubClass == (Byte)0x02 ||
                        bDevSubClass == (Byte)0x04 ||
                        bDevSubClass == (Byte)0x05 ||
                        bDevSubClass == (Byte)0x06 ||
                        bDevSubClass == (Byte)0x07)
                    {
                        usbDevType = UsbDeviceType.Modem;
                    }
                    else if (bDevSubClass == (Byte)0x03)
                    {
                        usbDevType = UsbDeviceType.Phone;
                    }
                    else if (bDevSubClass == (Byte)0x08 ||
                        bDevSubClass == (Byte)0x09 ||
                        bDevSubClass == (Byte)0x0A ||
                        bDevSubClass == (Byte)0x0B)
                    {
                        usbDevType = UsbDeviceType.CellPhone;
                    }
                    else
                    {
                        usbDevType = UsbDeviceType.Invalid;
                    }

                    break;
                case UsbInterfaceClass.HID:
                    // HID is GenericHID unless subclass 0x01 carries protocol 0x01 (Keyboard) or
                    // 0x02 (Mouse); those two return at once.
                    usbDevType = UsbDeviceType.GenericHID;

                    if (bDevSubClass == (Byte)0x01)
                    {
                        if (bDevProtocol == (byte)0x01)
                        {
                            return UsbDeviceType.Keyboard;
                        }
                        else if (bDevProtocol == (byte)0x02)
                        {
                            return UsbDeviceType.Mouse;
                        }
                    }

                    break;
                case UsbInterfaceClass.Physical:
                    usbDevType = UsbDeviceType.GenericHID;

                    break;
                case UsbInterfaceClass.Image:
                    usbDevType = UsbDeviceType.ImagingGeneric;

                    break;
                case UsbInterfaceClass.Printer:
                    usbDevType = UsbDeviceType.Printer;

                    break;
                case UsbInterfaceClass.MassStorage:
                    // Mass storage starts as MassStorage_Generic and is narrowed by subclass 0x01
                    // to 0x06; any other subclass keeps the generic type, so it never reaches the
                    // table.
                    usbDevType = UsbDeviceType.MassStorage_Generic;

                    if (bDevSubClass == (Byte)0x01)
                    {
                        usbDevType = UsbDeviceType.FlashDrive;
                    }
                    else if (bDevSubClass == (Byte)0x02)
                    {
                        usbDevType = UsbDeviceType.CD_DVD_Drive;
                    }
                    else if (bDevSubClass == (Byte)0x03)
                    {
                        usbDevType = UsbDeviceType.TapeDrive;
                    }
                    else if (bDevSubClass == (Byte)0x04 ||
                        bDevSubClass == (Byte)0x05)
                    {
                        usbDevType = UsbDeviceType.Floppy_Drive;
                    }
                    else if (bDevSubClass == (Byte)0x06)
                    {
                        usbDevType = UsbDeviceType.ScsiDevice;
                    }

                    break;
                case UsbInterfaceClass.Hub:
                    usbDevType = UsbDeviceType.Hub;

                    break;
                case UsbInterfaceClass.CDCData:
                    usbDevType = UsbDeviceType.Network;

                    break;
                case UsbInterfaceClass.SmartCard:
                    usbDevType = UsbDeviceType.SmartCard;

                    break;
                case UsbInterfaceClass.Video:
                    usbDevType = UsbDeviceType.Video;

                    // Video with subclass 0x00 becomes Invalid and so goes on to the VID/PID
                    // table.
                    if (bDevSubClass == (Byte)0x00)
                    {
                        usbDevType = UsbDeviceType.Invalid;
                    }

                    break;
                case UsbInterfaceClass.Diagnostic:
                    usbDevType = UsbDeviceType.Diagnostic;

                    break;
                case UsbInterfaceClass.Wireless:
                    // Wireless: subclass 0x01 picks by protocol among BluetoothRadio, HWA and
                    // RemoteNDIS, subclass 0x02 between HWA and DWA; unmatched pairs keep the
                    // initial Invalid and fall through to the table.
                    if (bDevSubClass == (Byte)0x01)
                    {
                        if (bDevProtocol == (byte)0x01)
                        {
                            usbDevType = UsbDeviceType.BluetoothRadio;
                        }
                        else if (bDevProtocol == (byte)0x02)
                        {
                            usbDevType = UsbDeviceType.HWA;
                        }
                        else if (bDevProtocol == (byte)0x03)
                        {
                            usbDevType = UsbDeviceType.RemoteNDIS;
                        }
                    }
                    else if (bDevSubClass == (Byte)0x02)
                    {
                        if (bDevProtocol == (byte)0x01)
                        {
                            usbDevType = UsbDeviceType.HWA;
                        }
                        else if (bDevProtocol == (byte)0x02 ||
                            bDevProtocol == (byte)0x03)
                        {
                            usbDevType = UsbDeviceType.DWA;
                        }
                    }

                    break;
                case UsbInterfaceClass.Misc:
                    // Misc: subclass 0x01 with protocol 0x01 or 0x02, or subclass 0x03 with any
                    // protocol, are recognized; every other pair keeps the initial Invalid.
                    if (bDevSubClass == (Byte)0x01)
                    {
                        if (bDevProtocol == (byte)0x01)
                        {
                            usbDevType = UsbDeviceType.ActiveSync;
                        }
                        else if (bDevProtocol == (byte)0x02)
                        {
                            usbDevType = UsbDeviceType.PalmSync;
                        }
                    }
                    else if (bDevSubClass == (Byte)0x03)
                    {
                        usbDevType = UsbDeviceType.CBAF;
                    }

                    break;
                case UsbInterfaceClass.VendorSpecific:
                    // If the device type was not determined by the UsbDeviceDescriptor
                    // with the first look up, look it up with Manufacturer's Vendor Id and Product Id
                    usbDevType = UsbDeviceType.Invalid;

                    break;
                default:
                    usbDevType = UsbDeviceType.Invalid;
                    break;
            }

            // If the device type was not determined by the UsbDeviceDescriptor
            // with the first look up, look it up with Manufacturer's Vendor Id and Product Id
            if (usbDevType == UsbDeviceType.Invalid)
                usbDevType = ParseVidPidLookupTable(deviceDesc);

            // The early returns for Audio subclass 0x02, Keyboard and Mouse skip the table lookup,
            // which is harmless because all three are already valid types.
            return usbDevType;
        }

        /// <summary>
        /// Determines the class of the device.
        /// </summary>
        /// <param name="drivePath">The path to the device.</param>
        /// <param name="driveHandle">
        /// A Handle to the device to query for device type information.
        /// </param>
        /// <returns> Device type.</returns>
        private static List<System.IO.DriveInfo> DetermineDriveType(string drivePath, IntPtr driveHandle, UsbDeviceType usbDeviceType, out UsbDeviceType driveType)
        {
            // Classifies an open storage device and returns the volumes found on it, reporting the
            // type through driveType. Step one asks IOCTL_STORAGE_GET_MEDIA_TYPES_EX for the
            // device type and media list; step two, run only when step one found no volume, asks
            // IOCTL_DISK_GET_DRIVE_GEOMETRY and picks a removable, fixed or floppy lookup from its
            // media type.
            GET_MEDIA_TYPES mediaTypes;
            DISK_GEOMETRY diskGeo;

            IntPtr buffer = IntPtr.Zero;

            uint bufferSize = 0;
            uint bytesReturned = 0;

            List<System.IO.DriveInfo> driveInfos = new List<System.IO.DriveInfo>();
            System.IO.DriveInfo driveInfo = null;
            DiskInfo[] diskData = null;
            // Invalid unless one of the IOCTL branches below picks a type.
            driveType = UsbDeviceType.Invalid;
            Logging.Add("UsbUtil.DetermineDriveType: Starting...", MessageLevel.Informational);
            try
            {
                // Each IOCTL writes into its own 4096-byte unmanaged buffer, freed in the finally
                // block that follows it.
                bufferSize = 4096;
                buffer = Marshal.AllocHGlobal((int)bufferSize);
                Logging.Add("UsbUtil.DetermineDriveType: Starting IOCTL_STORAGE_GET_MEDIA_TYPES_EX...", MessageLevel.Informational);
                // A failure here is not fatal: it is logged and step two still runs.
                if (Kernel32.DeviceIoControl(driveHandle, (uint)Kernel32.IOCTL_STORAGE_GET_MEDIA_TYPES_EX, IntPtr.Zero, 0, buffer, bufferSize, out bytesReturned, IntPtr.Zero))
                {
                    Logging.Add("UsbUtil.DetermineDriveType: IOCTL_STORAGE_GET_MEDIA_TYPES_EX success.", MessageLevel.Informational);
                    mediaTypes = (GET_MEDIA_TYPES)Marshal.PtrToStructure(buffer, typeof(GET_MEDIA_TYPES));
                    diskData = mediaTypes.DiskInfoList;
                    Logging.Add(String.Format("UsbUtil.DetermineDriveType: DeviceType     : {0}", mediaTypes.DeviceType), MessageLevel.Informational);
                    Logging.Add(String.Format("UsbUtil.DetermineDriveType: MediaInfoCount : {0}", mediaTypes.MediaInfoCount), MessageLevel.Informational);
                    Logging.Add(String.Format("UsbUtil.DetermineDriveType: DiskInfo Count : {0}", diskData.Length), MessageLevel.Informational);
                    foreach (DiskInfo s in diskData)
                    {
                        Logging.Add(String.Format("UsbUtil.DetermineDriveType: BytesPerSector        : {0}", s.BytesPerSector), MessageLevel.Informational);
                        Logging.Add(String.Format("UsbUtil.DetermineDriveType: Cylinders             : {0}", s.Cylinders), MessageLevel.Informational);
                        Logging.Add(String.Format("UsbUtil.DetermineDriveType: MediaCharacteristics  : {0}", s.MediaCharacteristics), MessageLevel.Informational);
                        Logging.Add(String.Format("UsbUtil.DetermineDriveType: MediaType             : {0}", s.MediaType), MessageLevel.Informational);
                        Logging.Add(String.Format("UsbUtil.DetermineDriveType: NumberMediaSides      : {0}", s.NumberMediaSides), MessageLevel.Informational);
                        Logging.Add(String.Format("UsbUtil.DetermineDriveType: SectorsPerTrack       : {0}", s.SectorsPerTrack), MessageLevel.Informational);
                        Logging.Add(String.Format("UsbUtil.DetermineDriveType: TracksPerCylinder     : {0}", s.TracksPerCylinder), MessageLevel.Informational);
                    }
                    // CD and DVD devices get their type here but no volume, so step two still runs
                    // and may overwrite driveType.
                    if (mediaTypes.DeviceType == FILE_DEVICE.CdRom ||
                        mediaTypes.DeviceType == FILE_DEVICE.Dvd ||
                        mediaTypes.DeviceType == FILE_DEVICE.Cd)
                    {
                        driveType = UsbDeviceType.CD_DVD_Drive;
                    }
                    else if (mediaTypes.DeviceType == FILE_DEVICE.Disk && diskData.Length > 0)
                    {
                        // Only the first media entry is examined, and an empty media list leaves
                        // driveType Invalid. Fixed media only records the type here; its letters
                        // come from the partition table in step two.
                        if (diskData[0].MediaType == MEDIA_TYPE.FixedMedia)
                        {
                            driveType = UsbDeviceType.MassStorage_Generic;
                        }
                        else
                        {
                            driveType = UsbDeviceType.FlashDrive;
                            // If this lookup finds no matching letter, driveInfo stays null and
                            // step two runs as well.
                            driveInfo = GetRemovableMediaDriveLetter(driveHandle);
                        }
                    }
                }
                else
                {
                    Logging.Add(String.Format("UsbUtil.DetermineDriveType: IOCTL_STORAGE_GET_MEDIA_TYPES_EX: Failed: {0}", Kernel32.GetLastErrorCode()), Valdano.Utility.Log.MessageLevel.Informational);

                    // For a device already typed Floppy_Drive at the USB level, the failure is
                    // logged only at Informational level.
                    if (usbDeviceType != UsbDeviceType.Floppy_Drive)
                    {
                        Logging.Add(String.Format("IOCTL_STORAGE_GET_MEDIA_TYPES_EX Failed: {0}", Kernel32.GetLastErrorCode()), MessageLevel.Warning);
                    }
                }
            }
            finally
            {
                // The buffer is freed and zeroed here so step two allocates its own.
                if (Kernel32.IsHandleValid(buffer))
                {
                    Marshal.FreeHGlobal(buffer);
                }

                buffer = IntPtr.Zero;
            }

            // driveInfos is always still empty at this point, so this effectively tests whether
            // step one produced a volume.
            if (driveInfo == null && driveInfos.Count == 0)
            {
                try
                {
                    bufferSize = 4096;
                    buffer = Marshal.AllocHGlobal((int)bufferSize);
                    Logging.Add("UsbUtil.DetermineDriveType: Starting IOCTL_DISK_GET_DRIVE_GEOMETRY...", MessageLevel.Informational);
                    // On failure the device path is matched in MountedDevices as a floppy;
                    // driveType changes only if the caller's USB type was Floppy_Drive or
                    // CD_DVD_Drive, otherwise it keeps step one's value.
                    if (!Kernel32.DeviceIoControl(driveHandle, (uint)Kernel32.IOCTL_DISK_GET_DRIVE_GEOMETRY, IntPtr.Zero, 0, buffer, bufferSize, out bytesReturned, IntPtr.Zero))
                    {
                        Logging.Add(String.Format("UsbUtil.DetermineDriveType: IOCTL_DISK_GET_DRIVE_GEOMETRY Failed: {0}", Kernel32.GetLastErrorCode()), Valdano.Utility.Log.MessageLevel.Warning);
                        driveInfo = GetFloppyDriveLetter(drivePath, driveHandle);
                        if (usbDeviceType == UsbDeviceType.Floppy_Drive)
                            driveType = UsbDeviceType.Floppy_Drive;
                        else if (usbDeviceType == UsbDeviceType.CD_DVD_Drive)
                            driveType = UsbDeviceType.CD_DVD_Drive;

                    }
                    else
                    {
                        Logging.Add("UsbUtil.DetermineDriveType: Starting IOCTL_DISK_GET_DRIVE_GEOMETRY Success.", Valdano.Utility.Log.MessageLevel.Informational);
                        diskGeo = (DISK_GEOMETRY)Marshal.PtrToStructure(buffer, typeof(DISK_GEOMETRY));

                        Logging.Add(String.Format("UsbUtil.DetermineDriveType: DiskGeometry.MediaType: {0}", diskGeo.MediaType), MessageLevel.Informational);
                        // The geometry media type picks the lookup: removable media by storage
                        // number, fixed media by partition table, any other media type as a floppy
                        // by device path.
                        if (diskGeo.MediaType == MEDIA_TYPE.RemovableMedia)
                        {
                            driveType = UsbDeviceType.FlashDrive;
                            driveInfo = GetRemovableMediaDriveLetter(driveHandle);
                        }
                        else if (diskGeo.MediaType == MEDIA_TYPE.FixedMedia)
                        {
                            driveType = UsbDeviceType.MassStorage_Generic;

                            foreach (System.IO.DriveInfo thisDriveInfo in GetFixedMediaDriveLetter(driveHandle, diskGeo))
                                driveInfos.Add(thisDriveInfo);
                        }
                        else
                        {
                            driveType = UsbDeviceType.Floppy_Drive;
                            driveInfo = GetFloppyDriveLetter(drivePath, driveHandle);
                        }
                    }
                }
                finally
                {
                    if (Kernel32.IsHandleValid(buffer))
                    {
                        Marshal.FreeHGlobal(buffer);
                    }

                    buffer = IntPtr.Zero;
                }
            }
            // The fixed branch never sets driveInfo and the other branches never add partitions,
            // so the result holds either the fixed-media partitions or at most one volume.
            if (driveInfo != null)
                driveInfos.Add(driveInfo);
            Logging.Add(String.Format("UsbUtil.DetermineDriveType: Complete."), MessageLevel.Informational);
            return driveInfos;
        }

        /// <summary>
        /// Folds the IOCTL_STORAGE_GET_DEVICE_NUMBER result into one number, DeviceType shifted
        /// left by 8 plus DeviceNumber; a DeviceType of 7 and DeviceNumber 2 give 7 * 256 + 2 =
        /// 1794. Returns false when the handle is invalid, the IOCTL fails or the combined value is
        /// zero.
        /// </summary>
        private static bool GetStorageNumber(IntPtr handle, out uint storageNumber)
        {
            STORAGE_DEVICE_NUMBER thisSTORAGE_DEVICE_NUMBER;
            UInt32 written = 0;
            IntPtr buffer = IntPtr.Zero;
            storageNumber = 0;
            try
            {
                buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(STORAGE_DEVICE_NUMBER)));
                if (Kernel32.IsHandleValid(handle) && Kernel32.DeviceIoControl(handle, Kernel32.IOCTL_STORAGE_GET_DEVICE_NUMBER, IntPtr.Zero, 0, buffer, Convert.ToUInt32(Marshal.SizeOf(typeof(STORAGE_DEVICE_NUMBER))), out written, IntPtr.Zero))
                {
                    thisSTORAGE_DEVICE_NUMBER = (STORAGE_DEVICE_NUMBER)Marshal.PtrToStructure(buffer, typeof(STORAGE_DEVICE_NUMBER));
                    // The combined value is only compared with another result of this same method,
                    // in GetRemovableMediaDriveLetter.
                    storageNumber = (Convert.ToUInt32(thisSTORAGE_DEVICE_NUMBER.DeviceType) << 8) + thisSTORAGE_DEVICE_NUMBER.DeviceNumber;
                }
            }
            finally
            {
                if (Kernel32.IsHandleValid(buffer))
                {
                    Marshal.FreeHGlobal(buffer);
                }
                buffer = IntPtr.Zero;
            }
            // A device whose type and number are both zero gives the same false as a failed call.
            return (storageNumber != 0);
        }

        /// <summary>
        /// This method will find the drive letter to the partition
        /// </summary>
        /// <param name="driveSignature">Drive Signature that connects the partitions</param>
        /// <param name="partitionStartOffset">Physical Offset to the partition we are looking for</param>
        /// <returns></returns>
        private static string FigureOutPartitionDriveLetter(uint driveSignature, long partitionStartOffset)
        {
            // Scans each \DosDevices\ value under MountedDevices for binary data whose first 4
            // bytes equal the disk signature and next 8 bytes equal the partition's starting
            // offset, both read with BitConverter. Returns the letter part of the first match, or
            // null when nothing matches or the key can't be opened.
            Microsoft.Win32.RegistryKey mountedDevices = null;
            string partitionDriveLetter = null;
            byte[] buffer = null;
            uint bSig = 0;
            long SignatureOffset = 0;
            Object thisKey = null;
            try
            {
                mountedDevices = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(MountedDevicesRegistryKey);
                if (mountedDevices != null)
                {
                    foreach (string valueName in mountedDevices.GetValueNames())
                    {
                        if (!string.IsNullOrEmpty(valueName) && valueName.StartsWith(MountedDevicesDosDevicesKey))
                        {
                            thisKey = mountedDevices.GetValue(valueName);
                            if (thisKey != null && thisKey is byte[])
                            {
                                buffer = (byte[])thisKey;
                                // Values shorter than 12 bytes can't hold both signature and
                                // offset and are skipped; longer values are compared on their
                                // first 12 bytes only.
                                if (buffer.Length >= 12)
                                {
                                    bSig = BitConverter.ToUInt32(buffer, 0);
                                    SignatureOffset = BitConverter.ToInt64(buffer, 4);


                                    // if the partition signature matches add the drive letter to the list
                                    if (bSig == driveSignature && SignatureOffset == partitionStartOffset)
                                    {
                                        // Worked example: a value named \DosDevices\F: whose bytes
                                        // hold the wanted signature and offset returns F:, which
                                        // the caller passes to DriveInfo.
                                        partitionDriveLetter = valueName.Remove(0, MountedDevicesDosDevicesKey.Length);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Registry errors are logged and null is returned, which the caller treats as an
                // unresolved partition.
                Logging.Add(e);
            }
            finally
            {
                // The key is closed on every path, including the early break on a match.
                if (mountedDevices != null)
                    mountedDevices.Close();
                mountedDevices = null;
            }

            return partitionDriveLetter;
        }

        /// <summary>
        /// This method will retrieve the fixed media's drivee letters
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="diskGeo"></param>
        /// <returns></returns>
        private static List<System.IO.DriveInfo> GetFixedMediaDriveLetter(IntPtr handle, DISK_GEOMETRY diskGeo)
        {
            // Reads the partition table with IOCTL_DISK_GET_DRIVE_LAYOUT and resolves each
            // recognized partition to a letter through FigureOutPartitionDriveLetter, using the
            // layout's disk signature and the partition's starting offset.
            DRIVE_LAYOUT_INFORMATION thisDRIVE_LAYOUT_INFORMATION;
            // The layout IOCTL gets this fixed buffer size; if the call returns false nothing is
            // added and an empty list comes back.
            uint bufferSize = 5376;
            uint written = 0;
            IntPtr buffer = IntPtr.Zero;
            string driveLetter = null;
            List<System.IO.DriveInfo> driveInfos = new List<System.IO.DriveInfo>();
            List<string> drivesFound = new List<string>();
            Logging.Add("UsbUtil.GetFixedMediaDriveLetter: Starting...", MessageLevel.Informational);
            try
            {
                buffer = Marshal.AllocHGlobal((int)bufferSize);
                if (Kernel32.DeviceIoControl(handle, Kernel32.IOCTL_DISK_GET_DRIVE_LAYOUT, IntPtr.Zero, 0, buffer, bufferSize, out written, IntPtr.Zero))
                {
                    thisDRIVE_LAYOUT_INFORMATION = (DRIVE_LAYOUT_INFORMATION)Marshal.PtrToStructure(buffer, typeof(DRIVE_LAYOUT_INFORMATION));
                    Logging.Add(String.Format("UsbUtil.GetFixedMediaDriveLetter: PartitionCount  : {0}", thisDRIVE_LAYOUT_INFORMATION.PartitionCount), MessageLevel.Informational);
                    Logging.Add(String.Format("UsbUtil.GetFixedMediaDriveLetter: Signature       : {0}", thisDRIVE_LAYOUT_INFORMATION.Signature), MessageLevel.Informational);
                    foreach (PARTITION_INFORMATION p in thisDRIVE_LAYOUT_INFORMATION.Partitions)
                    {
                        Logging.Add(String.Format("UsbUtil.GetFixedMediaDriveLetter: RecognizedPartition: {0}", p.RecognizedPartition), MessageLevel.Informational);
                        Logging.Add(String.Format("UsbUtil.GetFixedMediaDriveLetter: StartingOffset     : {0}", p.StartingOffset), MessageLevel.Informational);
                        Logging.Add(String.Format("UsbUtil.GetFixedMediaDriveLetter: PartitionType      : {0}", p.PartitionType), MessageLevel.Informational);
                        Logging.Add(String.Format("UsbUtil.GetFixedMediaDriveLetter: PartitionNumber    : {0}", p.PartitionNumber), MessageLevel.Informational);
                        Logging.Add(String.Format("UsbUtil.GetFixedMediaDriveLetter: PartitionLength    : {0}", p.PartitionLength), MessageLevel.Informational);
                        Logging.Add(String.Format("UsbUtil.GetFixedMediaDriveLetter: BootIndicator      : {0}", p.BootIndicator), MessageLevel.Informational);
                        Logging.Add(String.Format("UsbUtil.GetFixedMediaDriveLetter: HiddenSectors      : {0}", p.HiddenSectors), MessageLevel.Informational);
                        Logging.Add(String.Format("UsbUtil.GetFixedMediaDriveLetter: RewritePartition   : {0}", p.RewritePartition), MessageLevel.Informational);
                        // Unrecognized partition entries are skipped without affecting the result.
                        if (p.RecognizedPartition)
                        {
                            driveLetter = FigureOutPartitionDriveLetter(thisDRIVE_LAYOUT_INFORMATION.Signature, p.StartingOffset);
                            // All-or-nothing: a recognized partition with no letter, or with a
                            // letter already taken by an earlier partition, empties the whole list
                            // and stops. Worked case: partitions 1 and 2 resolve to E: and F:,
                            // partition 3 has no MountedDevices entry, and the result is empty
                            // instead of E: and F:.
                            if (!string.IsNullOrEmpty(driveLetter) && !drivesFound.Contains(driveLetter))
                            {
                                driveInfos.Add(new System.IO.DriveInfo(driveLetter));
                                drivesFound.Add(driveLetter);
                            }
                            else
                            {
                                Logging.Add("UsbUtil.GetFixedMediaDriveLetter: Could not get the partition Name - Failed.", Valdano.Utility.Log.MessageLevel.Warning);
                                driveInfos.Clear();
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Marshalling or DriveInfo errors are logged and the list built so far is
                // returned.
                Logging.Add(e);
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
                buffer = IntPtr.Zero;
            }
            Logging.Add(String.Format("UsbUtil.GetFixedMediaDriveLetter: Completed - Found {0} drives.", driveInfos.Count), MessageLevel.Informational);
            return driveInfos;
        }

        /// <summary>
        /// This method will retrieve floppy's drive letter
        /// </summary>
        /// <param name="devicePath"></param>
        /// <param name="handle"></param>
        /// <returns></returns>
        private static System.IO.DriveInfo GetFloppyDriveLetter(string devicePath, IntPtr handle)
        {
            // Finds a letter by device path instead of by signature: the path is cut down and
            // searched for inside the data of each \DosDevices\ value, decoded as a Unicode
            // string.
            Microsoft.Win32.RegistryKey mountedDevices = null;
            System.IO.DriveInfo driveInfo = null;
            Logging.Add("UsbUtil.GetFloppyDriveLetter: Starting...", MessageLevel.Informational);
            Logging.Add(String.Format("UsbUtil.GetFloppyDriveLetter: DevicePath: {0} - DeviceHandle: {1}", devicePath, handle), MessageLevel.Informational);
            try
            {
                // Worked example: \\?\USBSTOR#Disk&Ven_X#123#{...} becomes usbstor#disk&ven_x#123#
                // after lowercasing, cutting at the first '{' and trimming leading '?' and '\'
                // characters. A path with no '{' makes Substring throw, which the outer catch logs
                // before null is returned.
                devicePath = devicePath.ToLower();
                devicePath = devicePath.Substring(0, devicePath.IndexOf('{'));
                devicePath = devicePath.TrimStart(new char[] { '?', '\\' });
                // Opened read-only, since the method only reads value names and data.
                mountedDevices = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(MountedDevicesRegistryKey, false);
                if (mountedDevices != null)
                {
                    foreach (string valueName in mountedDevices.GetValueNames())
                    {
                        if (valueName.StartsWith(UsbUtil.MountedDevicesDosDevicesKey))
                        {
                            Object mountedDevice = mountedDevices.GetValue(valueName);
                            if (mountedDevice is byte[])
                            {
                                // A value that fails to decode is logged and skipped, so one bad
                                // entry doesn't stop the scan.
                                try
                                {
                                    string deviceName = Valdano.Utility.WindowsAPI.MarshalHelper.ByteArrayToUnicodeString((byte[])mountedDevice);
                                    if (!String.IsNullOrEmpty(deviceName))
                                    {
                                        deviceName = deviceName.ToLower();
                                        // Matching is a lowercase substring test, so the first
                                        // value whose data contains the trimmed path wins.
                                        if (deviceName.Contains(devicePath))
                                        {
                                            string partitionDriveLetter = valueName.Remove(0, UsbUtil.MountedDevicesDosDevicesKey.Length);
                                            driveInfo = new System.IO.DriveInfo(partitionDriveLetter);
                                            break;
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Logging.Add(e);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
            finally
            {
                if (mountedDevices != null)
                    mountedDevices.Close();
                mountedDevices = null;
            }
            return driveInfo;
        }

        /// <summary>
        /// This method will retrieve a drive letter for the removable media device type
        /// </summary>
        /// <param name="handle"></param>
        /// <returns></returns>
        private static System.IO.DriveInfo GetRemovableMediaDriveLetter(IntPtr handle)
        {
            // Matches by storage number: the device handle's number is computed once, then every
            // non-network logical drive is opened and its number compared; the first equal number
            // gives the drive, otherwise null is returned.
            const string completeDeviceNamePrefix = @"\\.\";
            IntPtr logicalDiskHandle = IntPtr.Zero;
            uint deviceStorageNumber = 0;
            string logicalDriveDeviceName = string.Empty;
            uint logicalDriveStorageNumber = 0;
            System.IO.DriveInfo driveInfo = null;
            Logging.Add("UsbUtil.GetRemovableMediaDriveLetter: Starting...", MessageLevel.Informational);
            // If the device's own number can't be read, no drive is opened and null is returned.
            if (GetStorageNumber(handle, out deviceStorageNumber))
            {
                foreach (System.IO.DriveInfo thisDriveInfo in System.IO.DriveInfo.GetDrives())
                {
                    try
                    {
                        // Network drives are skipped before any handle is opened for them.
                        if (thisDriveInfo.DriveType == System.IO.DriveType.Network)
                        {
                            Logging.Add(String.Format("UsbUtil.GetRemovableMediaDriveLetter: Ignoring Drive {0} - {1}", thisDriveInfo.ToString(), thisDriveInfo.DriveType), MessageLevel.Informational);
                            continue;
                        }
                        // Worked example: a drive named E:\ is opened as \\.\E:, with the trailing
                        // backslash removed.
                        logicalDriveDeviceName = completeDeviceNamePrefix + thisDriveInfo.Name.TrimEnd(new char[] { '\\' });
                        Logging.Add(String.Format("UsbUtil.GetRemovableMediaDriveLetter: Opening Handle to Drive: {0}", logicalDriveDeviceName), MessageLevel.Informational);
                        logicalDiskHandle = Kernel32.CreateFile(logicalDriveDeviceName, Convert.ToUInt32(FileRead.Generic), Convert.ToUInt32(FileShare.ReadWrite), IntPtr.Zero, Convert.ToUInt32(CreateDisposition.OpenExisting), 0, IntPtr.Zero);
                        if (Kernel32.IsHandleValid(logicalDiskHandle))
                        {
                            Logging.Add(String.Format("UsbUtil.GetRemovableMediaDriveLetter: Opened Handle {0} to Logical Drive", logicalDiskHandle), MessageLevel.Informational);
                            if (GetStorageNumber(logicalDiskHandle, out logicalDriveStorageNumber))
                            {
                                Logging.Add(String.Format("UsbUtil.GetRemovableMediaDriveLetter: LogicalDriveNumber: {0}", logicalDriveStorageNumber), MessageLevel.Informational);
                                // Equal numbers mean the logical drive lives on the same storage
                                // device; the first match ends the scan.
                                if (logicalDriveStorageNumber == deviceStorageNumber)
                                {
                                    Logging.Add(String.Format("UsbUtil.GetRemovableMediaDriveLetter: Found matching drive: {0}", thisDriveInfo.Name), MessageLevel.Informational);
                                    driveInfo = thisDriveInfo;
                                    break;
                                }
                                else
                                {
                                    Logging.Add("UsbUtil.GetRemovableMediaDriveLetter: Drive storage numbers did not match", MessageLevel.Informational);
                                }
                            }
                            else
                            {
                                Logging.Add("UsbUtil.GetRemovableMediaDriveLetter: Failed to retrieve storage number for drive.", MessageLevel.Warning);
                            }
                        }
                        else
                        {
                            Logging.Add("UsbUtil.GetRemovableMediaDriveLetter: Failed to open handle for drive.", Valdano.Utility.Log.MessageLevel.Warning);
                        }
                    }
                    catch (Exception e)
                    {
                        // An error on one drive is logged and the scan moves on to the next.
                        Logging.Add(e);
                    }
                    finally
                    {
                        // The per-drive handle is closed on every path, including the break on a
                        // match, before the loop goes on or ends.
                        if (Kernel32.IsHandleValid(logicalDiskHandle))
                        {
                            Kernel32.CloseHandle(logicalDiskHandle);
                            Logging.Add(String.Format("UsbUtil.GetRemovableMediaDriveLetter: Closed Handle {0} to logical drive", logicalDiskHandle), MessageLevel.Informational);
                        }
                        logicalDiskHandle = IntPtr.Zero;
                    }
                }
            }
            else
            {
                Logging.Add(String.Format("UsbUtil.GetRemovableMediaDriveLetter: Failed to retrieve storage number for Handle: {0}", handle), Valdano.Utility.Log.MessageLevel.Warning);
            }
            Logging.Add("UsbUtil.GetRemovableMediaDriveLetter: Completed.", MessageLevel.Informational);
            return driveInfo;
        }
     
        /// <summary>    
        /// This method will find the drives available on an USB Device. It will set the volumes for a
        /// good Mass Storage Device. The volumes set will be 
        /// FDD   - 1 full drive.
        /// HD    - 1 full drive.
        /// ZIP   - 1 full drive.
        /// DVD   - 1 or more virtual drives.
        /// FLASH - 1 or more logical drives.
        /// </summary>   
        /// <param name="pdoPath">
        /// The PDO path of the mass storage device.
        /// </param> 
        /// <param name="hDevInst">
        /// The device instance of the mass storage device
        /// </param>  
        /// <param name="usbDevice">
        /// The mass storage device to work on.
        /// </param>
        /// <param name="enumerationFailed">
        /// An output variable which will tell if the enumeration has failed.
        /// </param>          
        private static List<UsbDriveInfoServer> FindDrives(string pdoPath, UInt32 hDevInst, UsbDeviceServer usbDevice, out bool enumerationFailed)
        {
            // The outer node is checked for a problem and a finished install, then its first child
            // and that child's siblings are each treated as a storage device: path from SetupApi,
            // handle opened, volumes from DetermineDriveType, each volume wrapped in a
            // UsbDriveInfoServer carrying the drive type. A failure on any child marks the whole
            // enumeration failed.
            Guid massStorageDeviceContainerPath = System.Guid.Empty;
            List<UsbDriveInfoServer> successfulOverlappedList = new List<UsbDriveInfoServer>();
            bool deviceReportingProblem = false;
            CmProblem thisProblem = 0;
            DEVICE_INSTALL_STATE deviceInstallStatus;

            // Starts false and is only ever set to true below, so any single failure sticks for
            // the rest of the walk.
            enumerationFailed = false;
            // If Drives have never been requested before, 
            // get the drive path from the IUsbDevice instance
            if (hDevInst != 0)
            {
                // A zero device instance skips every check and fails at once.
                deviceReportingProblem = SetupApi.DoesDeviceHaveAProblem(hDevInst, ref thisProblem);
                if (!deviceReportingProblem)
                {
                    deviceInstallStatus = SetupApi.GetDeviceInstallState(hDevInst);
                    if (deviceInstallStatus == DEVICE_INSTALL_STATE.INSTALLSTATE_INSTALLED)
                    {
                        Logging.Add(String.Format("UsbUtil.FindDrives: DeviceInstallState: {0}", deviceInstallStatus), Valdano.Utility.Log.MessageLevel.Informational);
                        // Child Device.
                        hDevInst = SetupApi.GetDevNodeChild(hDevInst);
                        // A node with no child raises no failure flag; the loop below doesn't run,
                        // and with no failure and an empty list EnumerateMassStorageDevice still
                        // returns false.
                        if (hDevInst == 0)
                        {
                            Logging.Add("UsbUtil.FindDrives: Failed to enumerate Child Instance", Valdano.Utility.Log.MessageLevel.Warning);
                        }
                        // Each pass handles one child node and then moves to its sibling; the walk
                        // ends when SetupApi returns 0.
                        while (hDevInst != 0)
                        {
                            // These locals are reset on each pass so one child's handle, path or
                            // volumes never carry into the next.
                            List<DriveInfo> driveInfoList = null;
                            UsbDriveInfoServer thisDriveInfo = null;
                            IntPtr driveHandle = IntPtr.Zero;
                            string massStorageDeviceLetter = string.Empty;
                            UsbDeviceType drivePartitionType = UsbDeviceType.Invalid;

                            deviceReportingProblem = SetupApi.DoesDeviceHaveAProblem(hDevInst, ref thisProblem);
                            if (!deviceReportingProblem)
                            {
                                deviceInstallStatus = SetupApi.GetDeviceInstallState(hDevInst);
                                if (deviceInstallStatus == DEVICE_INSTALL_STATE.INSTALLSTATE_INSTALLED)
                                {
                                    #region ============== Get the drive path for the mass storage device =============

                                    // Failure here is only logged; the empty path is what the
                                    // check below acts on.
                                    if (!SetupApi.GetMassStorageDevicePath(hDevInst, ref massStorageDeviceLetter))
                                    {
                                        // No point in continuing this is a required field.
                                        Logging.Add("UsbUtil.FindDrives: SetupApi failed to get the device path", Valdano.Utility.Log.MessageLevel.Warning);
                                    }

                                    #endregion

                                    if (!string.IsNullOrEmpty(massStorageDeviceLetter))
                                    {
                                        try
                                        {
                                            #region ************ if a drive path is set the drive can be and should be opened **************

                                            Logging.Add(String.Format("UsbUtil.FindDrives: Opening a handle to device path: {0}", massStorageDeviceLetter), MessageLevel.Informational);
                                            // Opened for generic read, sharing read and write, and
                                            // only if the device already exists.
                                            driveHandle = Kernel32.CreateFile(massStorageDeviceLetter, Convert.ToUInt32(FileRead.Generic), Convert.ToUInt32(FileShare.ReadWrite), IntPtr.Zero, Convert.ToUInt32(CreateDisposition.OpenExisting), 0, IntPtr.Zero);
                                            if (Kernel32.IsHandleValid(driveHandle))
                                            {
                                                // HandlesOpen is raised inside the log call, so the
                                                // logged count includes this handle.
                                                Logging.Add(String.Format("UsbUtil.FindDrives: Drive Handle Opened: {0} - HandlesOpen: {1}", driveHandle, ++HandlesOpen), MessageLevel.Informational);
                                                // The USB-level device type lets DetermineDriveType
                                                // keep a floppy or CD type when the geometry IOCTL
                                                // fails.
                                                driveInfoList = DetermineDriveType(massStorageDeviceLetter, driveHandle, usbDevice.DeviceType, out drivePartitionType);
                                                Logging.Add(String.Format("UsbUtil.FindDrives: Drive infos count returned: {0}", driveInfoList.Count), MessageLevel.Informational);
                                            }
                                            else
                                            {
                                                // Set this to true - to specifically state that I am trying to attempt to open drives...& something bad is happening..
                                                enumerationFailed = true;
                                                Logging.Add(String.Format("UsbUtil.FindDrives: Failed '{0}' - to open the drive handle for drive: {1}", Kernel32.GetLastError(), massStorageDeviceLetter), Valdano.Utility.Log.MessageLevel.Warning);
                                            }
                                        }
                                        finally
                                        {
                                            // The handle is closed before the volumes are wrapped,
                                            // because DetermineDriveType has already read all it
                                            // needs.
                                            if (Kernel32.IsHandleValid(driveHandle))
                                            {
                                                Kernel32.CloseHandle(driveHandle);
                                                Logging.Add(String.Format("UsbUtil.FindDrives: Closed Drive Handle: {0} - HandlesOpen: {1}", driveHandle, --HandlesOpen), MessageLevel.Informational);
                                            }
                                            driveHandle = IntPtr.Zero;
                                        }
                                        if (driveInfoList != null && driveInfoList.Count > 0)
                                        {
                                            foreach (DriveInfo thisDriveInfoInList in driveInfoList)
                                            {
                                                try
                                                {
                                                    thisDriveInfo = new UsbDriveInfoServer(usbDevice);
                                                    thisDriveInfo.InitializeDriveInfo(thisDriveInfoInList);
                                                    // Every volume from one child gets the same type,
                                                    // the one DetermineDriveType reported for that
                                                    // child.
                                                    thisDriveInfo.DriveType = drivePartitionType;
                                                    successfulOverlappedList.Add(thisDriveInfo);
                                                }
                                                catch (Exception e)
                                                {
                                                    Logging.Add(e);
                                                    // A volume that can't be wrapped fails the whole
                                                    // enumeration, not just itself.
                                                    enumerationFailed = true;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            Logging.Add("UsbUtil.FindDrives: No DriveInfo's were found.. Enumeration failed.", Valdano.Utility.Log.MessageLevel.Warning);
                                            enumerationFailed = true;
                                        }
                                    }
                                    else
                                    {
                                        enumerationFailed = true;
                                        Logging.Add(String.Format("UsbUtil.FindDrives: Failed to find mass storage device path for: {0}", hDevInst), Valdano.Utility.Log.MessageLevel.Warning);
                                    }
                                }
                                else
                                {
                                    enumerationFailed = true;
                                    Logging.Add(String.Format("UsbUtil.FindDrives: Device is not finished installing: {0}", deviceInstallStatus), Valdano.Utility.Log.MessageLevel.Warning);
                                }
                            }
                            else
                            {
                                enumerationFailed = true;
                                Logging.Add(String.Format("UsbUtil.FindDrives: Device is reporting that it has a problem: {0}", thisProblem), Valdano.Utility.Log.MessageLevel.Warning);
                            }

                            #endregion

                            // Sibling Device
                            hDevInst = SetupApi.GetDevNodeSibling(hDevInst); 
                        }
                    }
                    else
                    {
                        enumerationFailed = true;
                        Logging.Add(String.Format("UsbUtil.FindDrives: Device is not finished installing: {0}", deviceInstallStatus), Valdano.Utility.Log.MessageLevel.Warning);
                    }
                }
                else
                {
                    enumerationFailed = true;
                    Logging.Add(String.Format("UsbUtil.FindDrives: Device is reporting that it has a problem: {0}", thisProblem), Valdano.Utility.Log.MessageLevel.Warning);
                }
            }
            else
            {
                enumerationFailed = true;
                // This log message is the only place pdoPath is used.
                Logging.Add(String.Format("UsbUtil.FindDrives: Failed to find Drive Instance Id for PDO: {0}", pdoPath), Valdano.Utility.Log.MessageLevel.Warning);
            }

            // Clear out our list of objects if we abort it
            if (enumerationFailed)
            {
                Logging.Add(String.Format("UsbUtil.FindDrives: Enumeration has failed - clearing {0} drives from our list", successfulOverlappedList.Count), Valdano.Utility.Log.MessageLevel.Warning);
                // Callers see either every volume of every child or none; worked case: child A
                // yields E:, child B reports a problem, and the returned list is empty.
                successfulOverlappedList.Clear();
            }

            return successfulOverlappedList;
        }

        #endregion
    }
}
