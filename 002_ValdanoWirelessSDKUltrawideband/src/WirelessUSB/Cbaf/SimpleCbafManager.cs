/*
 * Manages cable-based association (CBAF) interfaces: each adapter's device path maps to one
 * SimpleCbaf entry in a static list guarded by listLockObj. HandleAdapterCreation registers an
 * entry and opens it; opening creates the association record, claims the interface, waits for all
 * CBAF interfaces of the same composite USB device to start, then either reports a device that is
 * already known or begins association. Completion happens at once in automatic mode or later
 * through the association callback, which also completes other pending interfaces sharing that
 * composite parent. Every error report except KnownDeviceDetected, including the Success status
 * sent on close, destroys the entry. Band-group converters translate between the SDK flags and a
 * 6-bit mask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valdano.Wireless.SDK.Ultrawideband.WirelessUSB.HostControl;
using Valdano.Utility;
using Valdano.Wireless.Core;
using System.Threading;
using Valdano.Wireless.SDK.Ultrawideband.Usb;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;
using Valdano.Utility.Helpers;
using Valdano.Wireless.API.Ultrawideband.Classes.WirelessUsb;

namespace Valdano.Wireless.SDK.Ultrawideband.WirelessUSB.Cbaf
{
    /// <summary>
    /// All state is static and shared across adapters; list reads and writes take listLockObj, and
    /// the open sequence is serialized by openLockObj.
    /// </summary>
    internal static class SimpleCbafManager
    {
        #region Private Variables...

        /// <summary>
        /// Null whenever no entries exist: created on the first add and reset to null when the last
        /// entry is removed, so every reader checks for null inside the lock.
        /// </summary>
        private static List<SimpleCbaf> _cbafDeviceList = null;
        /// <summary>
        /// Serializes OpenSimpleCbaf, so one open sequence, including its wait of up to 20 seconds,
        /// runs at a time.
        /// </summary>
        private static object openLockObj = new object();
        private static readonly object listLockObj = new object();

        #endregion

        #region Public Methods...

        /// <summary>
        /// An entry already registered under the same device path is reused, and its event
        /// subscriptions are not added a second time; the open step runs in both cases and does
        /// nothing for an entry that is already open.
        /// </summary>
        public static void HandleAdapterCreation(Adapter adapter)
        {
            SimpleCbaf cbaf = null;

            cbaf = FindSimpleCbaf(adapter.AdapterDevicePath);

            if (cbaf == null)
            {
                // Subscribe for dispose event
                adapter.Disposed += adapter_Disposed;

                // New item to add to the list..
                cbaf = new SimpleCbaf(adapter);

                // Subscribe for close event
                cbaf.ClosedEvent += simpleCbaf_ClosedEvent;

                // The null check and creation happen inside the list lock, so two first adapters
                // arriving at once share one list.
                lock (listLockObj)
                {
                    if (_cbafDeviceList == null)
                        _cbafDeviceList = new List<SimpleCbaf>();

                    // Add the item to the list..
                    _cbafDeviceList.Add(cbaf);
                }
            }

            // Runs outside the list lock, so the slow device wait inside never blocks list
            // lookups.
            OpenSimpleCbaf(cbaf);
        }

        #endregion

        #region Private Methods...

        /// <summary>
        /// Sends a non-error stage event for this interface; with no association registered for it,
        /// the event is dropped and only logged.
        /// </summary>
        private static void SendAssocationEvent(SimpleCbaf simpleCbaf, CbafAssociationStage stage)
        {
            if (simpleCbaf == null)
                throw new ArgumentNullException("simpleCbaf");

            // The association supplies the identifier that ties the event to this request.
            UltrawidebandAssociation assocation = UltrawidebandSDK.Manager.GetAssociation(simpleCbaf);

            if (assocation == null)
            {
                Logging.Add("Cannot send an error for an association which doesn't exist", Valdano.Utility.Log.MessageLevel.Error);
                return;
            }

            WirelessUsbCableBasedAssociationEventArgs args = new WirelessUsbCableBasedAssociationEventArgs();

            args.AssociatingDeviceName = simpleCbaf.DeviceFriendlyName;
            args.AssociationIdentifier = assocation.AssociationId;
            args.Host = UltrawidebandProtocol.WirelessUsb;
            args.AssociationStage = stage;
            args.ErrorOccured = false;

            UltrawidebandSDK.Manager.SendAssociationEvent(args);

        }

        /// <summary>
        /// Reports an error event for the interface, then destroys the entry unless the device was
        /// already known; if no association exists the method returns early, so neither the event
        /// nor the destroy happens.
        /// </summary>
        private static void SendErrorOccured(SimpleCbaf simpleCbaf, AssociationError error)
        {
            if (simpleCbaf == null)
                throw new ArgumentNullException("simpleCbaf");

            UltrawidebandAssociation assocation = null;

            assocation = UltrawidebandSDK.Manager.GetAssociation(simpleCbaf);

            if (assocation == null)
            {
                Logging.Add("Cannot send an error for an association which doesn't exist", Valdano.Utility.Log.MessageLevel.Warning);
                return;
            }

            // Create new event
            WirelessUsbCableBasedAssociationEventArgs args = new WirelessUsbCableBasedAssociationEventArgs();

            // Fill in event
            args.AssociatingDeviceName = simpleCbaf.DeviceFriendlyName;
            args.AssociationIdentifier = assocation.AssociationId;
            args.Error = error;
            // Set to true even when error is Success, which is how CloseSimpleCbaf reports a
            // completed association.
            args.ErrorOccured = true;
            args.Host = UltrawidebandProtocol.WirelessUsb;

            // Send a failure event...
            UltrawidebandSDK.Manager.SendAssociationEvent(args);

            // A known device leaves the entry registered and open; every other status, Success
            // included, tears it down.
            if (error != AssociationError.KnownDeviceDetected)
            {
                // Lets close out this interface since it is an association error and we don't know what to do once we have gotten a bad status..
                DestroySimpleCbaf(simpleCbaf);
            }

        }

        /// <summary>
        /// Runs when the interface closes or its adapter is disposed; both branches go through
        /// SendErrorOccured, so both destroy the entry whenever an association exists.
        /// </summary>
        private static void CloseSimpleCbaf(SimpleCbaf simpleCbaf)
        {
            if (simpleCbaf == null)
            {
                Logging.Add("Cannot Close SimpleCbaf, because it was null", Valdano.Utility.Log.MessageLevel.Error);
                return;
            }

            // Throw error..
            if (!simpleCbaf.AssociationCompleted)
            {
                Logging.Add("SimpleCbaf interface was closed, and association was not completed...", Valdano.Utility.Log.MessageLevel.Warning);
                // An interface that closes before completing is reported as a failed command.
                SendErrorOccured(simpleCbaf, AssociationError.CommandFailed);
            }
            else
            {
                Logging.Add("SimpleCbaf interface was closed, and association is completed...", Valdano.Utility.Log.MessageLevel.Success);
                SendErrorOccured(simpleCbaf, AssociationError.Success);
            }
        }

        /// <summary>
        /// Teardown order: drop the entry from the list, remove its association from the SDK
        /// manager, unhook the adapter handler, then dispose the interface; an exception at any
        /// step is logged and the later steps are skipped.
        /// </summary>
        private static void DestroySimpleCbaf(SimpleCbaf simpleCbaf)
        {
            // destroy..
            UltrawidebandAssociation assoc = null;

            try
            {
                lock (listLockObj)
                {
                    if (_cbafDeviceList != null)
                    {
                        // Remove item from list..
                        _cbafDeviceList.Remove(simpleCbaf);

                        // Resetting to null keeps the rule that an empty list is represented by
                        // null.
                        if (_cbafDeviceList.Count == 0)
                            _cbafDeviceList = null;
                    }
                }

                // The lookup goes through the SDK manager rather than the list, so it still works
                // after the list removal above.
                assoc = UltrawidebandSDK.Manager.GetAssociation(simpleCbaf);

                UltrawidebandSDK.Manager.RemoveAssociation(assoc);

                if (simpleCbaf.CbafAdapter != null)
                    simpleCbaf.CbafAdapter.Disposed -= adapter_Disposed;

                simpleCbaf.Dispose();
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Open sequence: create the association, open the device, start association, wait for
        /// sibling interfaces, then branch on whether the device is already known; each failure is
        /// reported through SendErrorOccured, which destroys the entry.
        /// </summary>
        private static void OpenSimpleCbaf(SimpleCbaf simpleCbaf)
        {
            if (simpleCbaf == null)
                throw new ArgumentNullException("simpleCbaf");

            lock (openLockObj)
            {
                UltrawidebandAssociation cbafAssociation;

                // Already-open entries are skipped, which makes repeated adapter-creation calls
                // harmless.
                if (simpleCbaf.IsOpen == false)
                {
                    // Create the corrsponding association for this simpleCbaf
                    cbafAssociation = CreateAssociation(simpleCbaf);

                    // Lets open the device...
                    if (simpleCbaf.Open() == true)
                    {
                        // Start the association with simpleCbaf
                        if (simpleCbaf.StartAssociation() == AssociationError.Success)
                        {
                            // Wait for all associations to load
                            WaitForCompositeDeviceToFullyLoad(simpleCbaf);

                            // First determine if this is  something that we already knows about...
                            if (DetermineIfThisDeviceIsKnown(simpleCbaf))
                            {
                                // We already know about this device..
                                SendErrorOccured(simpleCbaf, AssociationError.KnownDeviceDetected);
                            }
                            else
                            {
                                // Start the process to associate with this device..
                                StartAssocation(simpleCbaf, cbafAssociation);
                            }
                        }
                        else
                        {
                            // A failed start is reported as a failed interface claim, which
                            // destroys the entry.
                            SendErrorOccured(simpleCbaf, AssociationError.CbafClaimInterfaceFailed);
                        }
                    }
                    else
                    {

                        // The device could not be opened; the entry is destroyed through the error
                        // report.
                        SendErrorOccured(simpleCbaf, AssociationError.DeviceNotOpen);
                    }
                }
            }
        }

        /// <summary>
        /// Finds this interface's device node and its parent; only when the parent's service is
        /// usbccgp does it poll the parent's children every 500 ms, counting started ALCBAF
        /// children, until the count reaches the expected number or 20000 ms pass. On any other
        /// parent, a missing device or an exception, it returns right away after logging.
        /// </summary>
        private static void WaitForCompositeDeviceToFullyLoad(SimpleCbaf cbaf)
        {
            SystemDevice cbafDevice = null;
            uint parent = 0;
            string service = null;
            AccurateTimer timer = new AccurateTimer();
            uint childNode = 0;
            DnProblem problem = default(DnProblem);
            CmProblem problemCode = default(CmProblem);
            // Default target of one interface, used if the parent is not a composite device.
            int numberOfInterfaces = 1;
            int cbafsFullyLoaded = 0;

            try
            {
                Logging.Add(string.Format("SimpleCbafManager.WaitForCompositeDeviceToFullyLoad: Starting..."));

                cbafDevice = SetupApi.GetSystemDevice(UltrawidebandAdapterManagerServer.CbafDeviceClass, cbaf.DevicePath, HardwarePresent.Present);

                if (cbafDevice != null)
                {
                    // Determine the parent of the device...
                    parent = SetupApi.GetDevNodeParent(cbafDevice.DeviceInstance);

                    if (parent > 0)
                    {
                        // Get the service of the parent, we are expecting to see usbccgp...
                        service = SetupApi.GetRegistryProperty(parent, CmDevNodeRegistry.CM_DRP_SERVICE);

                        // Not sure what should happen if this parent is anything other then USBCCGP...
                        if (string.Equals(service, "usbccgp", StringComparison.OrdinalIgnoreCase))
                        {
                            // Find out real number of expected CBAF Interfaces.
                            numberOfInterfaces = GetExpectedNumberOfCbafInterfaces(parent);

                            Logging.Add(string.Format("SimpleCbafManager.WaitForCompositeDeviceToFullyLoad: Expecting '{0}' CBAF interfaces.", numberOfInterfaces));

                            // A count of 0 from a failed lookup is raised to 1, so the loop still
                            // waits for at least this interface; with 0 the loop would not run at
                            // all.
                            if (numberOfInterfaces < 1)
                                numberOfInterfaces = 1;

                            // Start the timer for timeout mechanisms...
                            timer.StartTimer();

                            // Wait for device (with timeout)...
                            while ((cbafsFullyLoaded < numberOfInterfaces) && (!timer.HasTimerElapsed(20000)))
                            {
                                // Every half second check and see if the device is properly loaded...
                                cbafsFullyLoaded = 0;

                                Thread.Sleep(500);

                                SetupApi.CM_Get_Child(ref childNode, parent, 0);

                                // Walks the chain of siblings under the composite parent; the walk
                                // ends when the sibling query yields 0.
                                do
                                {
                                    if (childNode > 0)
                                    {
                                        service = SetupApi.GetRegistryProperty(childNode, CmDevNodeRegistry.CM_DRP_SERVICE);

                                        if (string.Equals(service, "ALCBAF", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Make sure it is in the correct status...
                                            SetupApi.CM_Get_DevNode_Status(ref problem, ref problemCode, childNode, 0);

                                            // A child counts only if the DN_STARTED flag is set
                                            // and the problem code is CM_PROB_OK; for example, a
                                            // started node carrying a problem code is not counted.
                                            if ((problem & DnProblem.DN_STARTED) == DnProblem.DN_STARTED && (problemCode == CmProblem.CM_PROB_OK))
                                            {
                                                // Its up and running...
                                                cbafsFullyLoaded++;
                                            }
                                            else
                                            {
                                                // This is a temporary state (it likes to flick between nothing to what we see here. Just dump it and keep going...
                                                Logging.Add(string.Format("SimpleCbafManager.WaitForCompositeDeviceToFullyLoad: CBAF is in error state {0} : {1}", problem, problemCode));
                                            }
                                        }
                                    }

                                    // Go check out next sibling...
                                    SetupApi.CM_Get_Sibling(ref childNode, childNode, 0);

                                } while (childNode > 0);
                            }

                        }
                    }
                }

                Logging.Add(string.Format("SimpleCbafManager.WaitForCompositeDeviceToFullyLoad: Completed."));
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Works out how many CBAF interfaces the composite device exposes. It reads the composite
        /// node's address as a port number, moves up to its parent, requires that parent's service
        /// to be usbhub, resolves the hub through its physical device object name, enumerates the
        /// hub, picks the device on that port and counts its interfaces with class MISC and
        /// subclass WIRELESS_USB. A failed step or any exception yields 0.
        /// </summary>
        private static int GetExpectedNumberOfCbafInterfaces(uint parentId)
        {
            uint usbDubParentId = 0;
            string hardwareId = null;
            SystemDevice usbHostController = null;
            UsbHub usbHub = null;
            uint port = 0;
            List<UsbInterfaceDescriptor> interfaces = null;
            int numberOfCbafInterfaces = 0;
            string service = null;

            try
            {
                // uint.Parse throws if the address property is missing or not numeric; the catch
                // below then makes the result 0.
                port = uint.Parse(SetupApi.GetRegistryProperty(parentId, CmDevNodeRegistry.CM_DRP_ADDRESS));

                // Get the parent of the parent (the iteration moves upwards on the tree)...
                usbDubParentId = SetupApi.GetDevNodeParent(parentId);

                // We would expect after two parents up, that we are at the USBHUB for our adapter...
                if (usbDubParentId > 0)
                {
                    service = SetupApi.GetRegistryProperty(usbDubParentId, CmDevNodeRegistry.CM_DRP_SERVICE);
                    if (string.Equals(service, "usbhub", StringComparison.OrdinalIgnoreCase))
                    {
                        hardwareId = SetupApi.GetRegistryProperty(usbDubParentId, CmDevNodeRegistry.CM_DRP_PHYSICAL_DEVICE_OBJECT_NAME);

                        usbHostController = SetupApi.GetSystemDevice(hardwareId);

                        // Any exception from resolving or enumerating the hub also ends in a
                        // result of 0.
                        usbHub = UsbHelper.EnumerateHub(usbHostController.DevicePath);

                        foreach (UsbDevice child in usbHub.UsbDevices)
                        {
                            // Only the first device on the matching port is used.
                            if (child.PortIndex == port)
                            {
                                interfaces = child.InterfaceDescList;
                                break;
                            }
                        }
                    }
                    else
                    {
                        Logging.Add("GetExpectedNumberOfCbafInterfaces: Expected hub does not appear to match!", MessageLevel.Warning);
                    }
                }
                else
                {
                    Logging.Add("GetExpectedNumberOfCbafInterfaces: Hub was not found!", MessageLevel.Warning);
                }


                if (interfaces != null)
                {
                    foreach (UsbInterfaceDescriptor i in interfaces)
                    {
                        // For example, a device with one MISC/WIRELESS_USB interface and one
                        // interface of another class yields 1.
                        if ((byte)i.bInterfaceClass == (byte)UsbClass.MISC && i.bInterfaceSubClass == (byte)UsbSubClass.WIRELESS_USB)
                            numberOfCbafInterfaces++;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            return numberOfCbafInterfaces;
        }

        /// <summary>
        /// Starts association only if it has not been started yet (OpenSimpleCbaf has normally done
        /// so already), then completes at once in automatic mode or sends a WaitingForResponse
        /// stage so completion arrives later through the association callback. Any non-success
        /// result is reported through SendErrorOccured, which destroys the entry, and is returned.
        /// </summary>
        private static AssociationError StartAssocation(SimpleCbaf simpleCbaf, UltrawidebandAssociation association)
        {
            AssociationError error = AssociationError.Success;

            // Do some checking...
            if (simpleCbaf == null)
                error = AssociationError.InvalidParameter;

            if (error == AssociationError.Success)
            {
                if (simpleCbaf.IsOpen)
                {
                    // Check to see if we haven't already started here...
                    if (simpleCbaf.AssociationStarted == false)
                    {
                        // Start process of negotiation...
                        error = simpleCbaf.StartAssociation();
                    }

                    if (error == AssociationError.Success)
                    {
                        // Determine if the association has been no started..
                        if (UltrawidebandSDK.Manager.CbafStatus == CbafAssociationStatus.Automatic)
                        {
                            // Complete the association right away..
                            error = UltrawidebandAssociationCompleteAssociation(association, true);
                        }
                        else
                        {
                            // Manual mode: the association stays pending until its completion
                            // callback is invoked.
                            SendAssocationEvent(simpleCbaf, CbafAssociationStage.WaitingForResponse);
                        }


                    }
                }
                else
                {
                    error = AssociationError.DeviceNotOpen;
                }
            }

            if (error != AssociationError.Success)
            {
                SendErrorOccured(simpleCbaf, error);
            }

            return error;
        }

        /// <summary>
        /// Checks whether any CDID listed by the interface belongs to a wireless device that is
        /// already authenticated. The first such device is linked to the interface, lends it its
        /// name and is marked connected, and association success is sent for it. Exceptions are
        /// logged and the flag is returned as it stands, so a failure after the match still returns
        /// true.
        /// </summary>
        private static bool DetermineIfThisDeviceIsKnown(SimpleCbaf simpleCbaf)
        {
            bool alreadyKnown = false;
            WirelessUsbRemoteRadioServer remoteServer = null;

            try
            {
                // Loop through the device list in this CBAF Interface..
                foreach (CbafDeviceAssociationInfo cbafInfo in simpleCbaf.DeviceInfoList)
                {
                    // Attempt to find this one...
                    remoteServer = UltrawidebandSDK.Manager.FindWirelessDevice(cbafInfo.Cdid);

                    // A device that is found but not authenticated does not count, and the search
                    // moves on to the next CDID.
                    if (remoteServer != null)
                    {
                        if (remoteServer.AuthenticationState == WirelessRadioAuthentication.Authenticated)
                        {
                            // Its already there...
                            simpleCbaf.RemoteDevice = remoteServer;
                            simpleCbaf.DeviceFriendlyName = remoteServer.Name;

                            remoteServer.SetConnectionState(WirelessProtocolConnectionState.Connected);

                            alreadyKnown = true;
                            // The break keeps remoteServer pointing at the matched device for the
                            // success call below.
                            break;
                        }
                    }
                }

                // Did we find any already known devices...
                if (alreadyKnown)
                {
                    simpleCbaf.SendAssociationSuccess(remoteServer);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            return alreadyKnown;
        }

        /// <summary>
        /// Reuses the association already registered for this interface, or registers a new one
        /// whose completion callback is UltrawidebandAssociationCompleteAssociation; the callback
        /// later finds the entry by comparing the association's Tag with the list entries.
        /// </summary>
        private static UltrawidebandAssociation CreateAssociation(SimpleCbaf simpleCbaf)
        {
            UltrawidebandAssociation association = null;

            // Allocate a new association for this request...
            association = UltrawidebandSDK.Manager.GetAssociation(simpleCbaf);

            if (association == null)
            {
                // First establish a new association for this request..
                association = new UltrawidebandAssociation(UltrawidebandAssociationCompleteAssociation, null, simpleCbaf);
                UltrawidebandSDK.Manager.AddNewAssociation(association);
            }

            return association;
        }

        /// <summary>
        /// Completes the association of the SimpleCbaf tied to the given association.
        /// </summary>
        /// <param name="sender">The association to complete.</param>
        /// <param name="success">Whether the association succeeded.</param>
        /// <returns>The resulting association error.</returns>
        private static AssociationError UltrawidebandAssociationCompleteAssociation(UltrawidebandAssociation sender, bool success)
        {
            // Stays CbafOperationInProgress when the entry is not found, when an exception is
            // thrown, and on the failure path, which never changes it.
            AssociationError error = AssociationError.CbafOperationInProgress;

            SimpleCbaf cbaf = null;
            WirelessUsbRemoteRadioServer parentDevice = null;

            try
            {
                // This is just another hook to us finishing up the negotiations on the SimpleCBAF end save the success/failure
                cbaf = FindSimpleCbaf(sender);

                if (cbaf != null)
                {
                    if (success)
                    {
                        // Determine if we have a parent already established...
                        parentDevice = FindParentForAssociation(cbaf);

                        // Report Success
                        error = cbaf.SendAssociationSuccess(parentDevice);

                        if (error == AssociationError.Success)
                        {
                            // Send good event....
                            SendAssocationEvent(cbaf, CbafAssociationStage.Complete);

                            // We need to find any other CBAF interfaces which are waiting for completion.. and send them their monies...
                            AutoCompleteRelatedCbafInterfaces(cbaf, true);
                        }
                        else
                        {
                            // Error has occured...
                            SendErrorOccured(cbaf, AssociationError.InternalError);
                        }
                    }
                    else
                    {
                        // Report Failure...
                        cbaf.SendAssociationFailure(AssociationStatusResult.WUSB_CBAF_ASSOCIATION_STATUS_UNSUCCESSFUL);

                        // Generate an association stage event here (we are done with this one)
                        SendAssocationEvent(cbaf, CbafAssociationStage.CompleteFailed);

                        // We need to find any other CBAF interfaces which are waiting for completion.. and send them their monies...
                        AutoCompleteRelatedCbafInterfaces(cbaf, false);
                    }
                }
                else
                {
                    Logging.Add("SimpleCbaf device does not exist somehow - big problem", MessageLevel.Error);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            return error;
        }

        /// <summary>
        /// Looks for a wireless device already associated through another interface of the same
        /// composite device: among the other entries with a completed association whose device node
        /// has the same usbccgp parent, the first completed CDID that resolves to a known device is
        /// returned. Null if none matches or any step throws.
        /// </summary>
        private static WirelessUsbRemoteRadioServer FindParentForAssociation(SimpleCbaf cbaf)
        {
            WirelessUsbRemoteRadioServer parentDevice = null;
            SystemDevice cbafDevice = null;
            SystemDevice currentDevice = null;
            uint parent = 0;
            string service = null;

            try
            {
                cbafDevice = SetupApi.GetSystemDevice(UltrawidebandAdapterManagerServer.CbafDeviceClass, cbaf.DevicePath, HardwarePresent.Present);

                if (cbafDevice != null)
                {
                    // Swing up two leaves to determine what parent this CBAF has in common with others..
                    parent = SetupApi.GetDevNodeParent(cbafDevice.DeviceInstance);

                    if (parent > 0)
                    {
                        service = SetupApi.GetRegistryProperty(parent, CmDevNodeRegistry.CM_DRP_SERVICE);

                        // We would expect after two parents up, that we are at the USBCCGP for our adapter...
                        if (string.Equals(service, "usbccgp", StringComparison.OrdinalIgnoreCase))
                        {
                            // Loop through all CBAF Interfaces...
                            foreach (SimpleCbaf tempCbaf in GetSimpleCbafs())
                            {
                                if (!object.ReferenceEquals(tempCbaf, cbaf) && tempCbaf.AssociationCompleted)
                                {
                                    currentDevice = SetupApi.GetSystemDevice(UltrawidebandAdapterManagerServer.CbafDeviceClass, tempCbaf.DevicePath, HardwarePresent.Present);

                                    if (SetupApi.GetDevNodeParent(currentDevice.DeviceInstance) == parent)
                                    {
                                        foreach (CbafDeviceAssociationInfo info in tempCbaf.DeviceInfoList)
                                        {
                                            // The parentDevice check keeps the first device found;
                                            // a CDID that resolves to null lets later entries
                                            // still be tried.
                                            if (info.AssociationCompleted && parentDevice == null)
                                            {
                                                parentDevice = UltrawidebandSDK.Manager.FindWirelessDevice(info.Cdid);
                                            }
                                        }
                                    }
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

            return parentDevice;
        }

        /// <summary>
        /// Completes, with the given outcome, every other entry that has not completed yet and
        /// shares this interface's usbccgp parent, by calling the completion callback with that
        /// entry's association. Each of those calls runs this method again for its own interface.
        /// Exceptions are logged and end the loop.
        /// </summary>
        private static void AutoCompleteRelatedCbafInterfaces(SimpleCbaf cbaf, bool complete)
        {
            SystemDevice cbafDevice = null;
            SystemDevice currentDevice = null;
            uint parent = 0;
            string service = null;

            try
            {
                cbafDevice = SetupApi.GetSystemDevice(UltrawidebandAdapterManagerServer.CbafDeviceClass, cbaf.DevicePath, HardwarePresent.Present);

                if (cbafDevice != null)
                {
                    // Swing up two leaves to determine what parent this CBAF has in common with others..
                    parent = SetupApi.GetDevNodeParent(cbafDevice.DeviceInstance);

                    if (parent > 0)
                    {
                        service = SetupApi.GetRegistryProperty(parent, CmDevNodeRegistry.CM_DRP_SERVICE);

                        // We would expect after two parents up, that we are at the USBCCGP for our adapter...
                        if (string.Equals(service, "usbccgp", StringComparison.OrdinalIgnoreCase))
                        {
                            // Loop through all CBAF Interfaces...
                            foreach (SimpleCbaf tempCbaf in GetSimpleCbafs())
                            {
                                // Entries that already completed, and the calling entry itself,
                                // are skipped.
                                if (!object.ReferenceEquals(tempCbaf, cbaf) && !tempCbaf.AssociationCompleted)
                                {
                                    currentDevice = SetupApi.GetSystemDevice(UltrawidebandAdapterManagerServer.CbafDeviceClass, tempCbaf.DevicePath, HardwarePresent.Present);

                                    if (SetupApi.GetDevNodeParent(currentDevice.DeviceInstance) == parent)
                                    {
                                        // Force the completion of this CBAF...

                                        UltrawidebandAssociationCompleteAssociation(UltrawidebandSDK.Manager.GetAssociation(tempCbaf), complete);
                                    }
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
        }

        #region Band Group Converters...

        /// <summary>
        /// Sets bit n of the mask only when both the TFI and FFI flags of band group n+1 are
        /// present; for example, group 1 with both flags plus group 3 with only TFI gives 0x1.
        /// </summary>
        internal static ushort ConvertBandGroup(UwbBandGroups bandGroups)
        {
            ushort result = 0;

            if (FlagsEnumHelper<UwbBandGroups>.IsSet(bandGroups, UwbBandGroups.BandGroup1_TFI) && FlagsEnumHelper<UwbBandGroups>.IsSet(bandGroups, UwbBandGroups.BandGroup1_FFI))
            {
                result |= 0x1;
            }
            if (FlagsEnumHelper<UwbBandGroups>.IsSet(bandGroups, UwbBandGroups.BandGroup2_TFI) && FlagsEnumHelper<UwbBandGroups>.IsSet(bandGroups, UwbBandGroups.BandGroup2_FFI))
            {
                result |= 0x2;
            }
            if (FlagsEnumHelper<UwbBandGroups>.IsSet(bandGroups, UwbBandGroups.BandGroup3_TFI) && FlagsEnumHelper<UwbBandGroups>.IsSet(bandGroups, UwbBandGroups.BandGroup3_FFI))
            {
                result |= 0x4;
            }
            if (FlagsEnumHelper<UwbBandGroups>.IsSet(bandGroups, UwbBandGroups.BandGroup4_TFI) && FlagsEnumHelper<UwbBandGroups>.IsSet(bandGroups, UwbBandGroups.BandGroup4_FFI))
            {
                result |= 0x8;
            }
            if (FlagsEnumHelper<UwbBandGroups>.IsSet(bandGroups, UwbBandGroups.BandGroup5_TFI) && FlagsEnumHelper<UwbBandGroups>.IsSet(bandGroups, UwbBandGroups.BandGroup5_FFI))
            {
                result |= 0x10;
            }
            if (FlagsEnumHelper<UwbBandGroups>.IsSet(bandGroups, UwbBandGroups.BandGroup6_TFI) && FlagsEnumHelper<UwbBandGroups>.IsSet(bandGroups, UwbBandGroups.BandGroup6_FFI))
            {
                result |= 0x20;
            }

            return result;
        }

        /// <summary>
        /// Each set bit of the 6-bit mask turns on both flags of its band group; bits above 0x20
        /// are ignored. For example, 0x5 gives both flags of groups 1 and 3. Converting back and
        /// forth drops any group that had only one of its two flags.
        /// </summary>
        internal static UwbBandGroups ConvertBandGroup(ushort bandGroup)
        {
            UwbBandGroups result = 0;

            if ((bandGroup & 0x1) == 0x1)
            {
                result |= UwbBandGroups.BandGroup1_TFI | UwbBandGroups.BandGroup1_FFI;
            }
            if ((bandGroup & 0x2) == 0x2)
            {
                result |= UwbBandGroups.BandGroup2_TFI | UwbBandGroups.BandGroup2_FFI;
            }
            if ((bandGroup & 0x4) == 0x4)
            {
                result |= UwbBandGroups.BandGroup3_TFI | UwbBandGroups.BandGroup3_FFI;
            }
            if ((bandGroup & 0x8) == 0x8)
            {
                result |= UwbBandGroups.BandGroup4_TFI | UwbBandGroups.BandGroup4_FFI;
            }
            if ((bandGroup & 0x10) == 0x10)
            {
                result |= UwbBandGroups.BandGroup5_TFI | UwbBandGroups.BandGroup5_FFI;
            }
            if ((bandGroup & 0x20) == 0x20)
            {
                result |= UwbBandGroups.BandGroup6_TFI | UwbBandGroups.BandGroup6_FFI;
            }

            return result;
        }

        #endregion

        #region Find SimpleCbaf...

        /// <summary>
        /// Returns a copy taken under the lock, or an empty array when the list is null, so callers
        /// can iterate without locking or null checks.
        /// </summary>
        private static SimpleCbaf[] GetSimpleCbafs()
        {
            lock (listLockObj)
            {
                return (_cbafDeviceList != null) ? _cbafDeviceList.ToArray() : new SimpleCbaf[0];
            }
        }

        /// <summary>
        /// Returns the first entry whose device path equals the given path by exact, case-sensitive
        /// string comparison, or null.
        /// </summary>
        private static SimpleCbaf FindSimpleCbaf(string devicePath)
        {
            lock (listLockObj)
            {
                if (_cbafDeviceList != null)
                {
                    foreach (SimpleCbaf item in _cbafDeviceList)
                    {
                        if (item.DevicePath == devicePath)
                            return item;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the entry that is the given association's Tag; returns null when none matches or
        /// the list is empty.
        /// </summary>
        private static SimpleCbaf FindSimpleCbaf(UltrawidebandAssociation assoc)
        {
            lock (listLockObj)
            {
                if (_cbafDeviceList != null)
                {
                    foreach (SimpleCbaf item in _cbafDeviceList)
                    {
                        if (assoc.Tag == item)
                            return item;
                    }
                }
            }

            return null;
        }

        #endregion

        #region Event Handlers...

        /// <summary>
        /// A sender that is not a SimpleCbaf becomes null, which CloseSimpleCbaf logs and ignores.
        /// </summary>
        private static void simpleCbaf_ClosedEvent(object sender, EventArgs e)
        {
            CloseSimpleCbaf(sender as SimpleCbaf);
        }

        /// <summary>
        /// Unsubscribes first so the handler runs once per adapter, then closes the matching entry,
        /// which reports its final status and destroys it if an association exists.
        /// </summary>
        private static void adapter_Disposed(object sender, EventArgs e)
        {
            SimpleCbaf cbaf = null;

            Adapter adapter = sender as Adapter;

            // Remove events..
            adapter.Disposed -= adapter_Disposed;

            cbaf = FindSimpleCbaf(adapter.AdapterDevicePath);

            if (cbaf != null)
            {
                CloseSimpleCbaf(cbaf);
            }

        }
        #endregion

        #endregion
    }
}
