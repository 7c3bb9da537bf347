/*
 * Each test starts the service, registers a client and works on the Wireless USB device near the
 * adapter through the client API, waiting on the service with ServiceProcess.WaitFor polls.
 * Associate brings the device to a connected state by accepting a numeric comparison.
 * WaitForAssociation and WaitForDevice are the two waits the tests build on. The adapter is
 * plugged with names such as "pin" or "device out" to change how the device behaves or whether it
 * is in range. Most steps are checked by waiting for a state rather than at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valdano.Replication;
using Valdano.Tests.Service;
using Valdano.Wireless.API;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.Classes.WirelessUsb;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Wireless.Core;
using Xunit;

namespace Valdano.Tests.Device
{
    /// <summary>
    /// The jobs of the Devices tab and the host statistics, through the service with the stand-in
    /// adapter and the Wireless USB device in its range (stubs/win32/device_remote.c) and the
    /// client API.
    /// </summary>
    public class RemoteDeviceTests
    {
        /// <summary>
        /// The PIN the stand-in device asks for.
        /// </summary>
        private const string DevicePin = "2468";

        /// <summary>
        /// Accepting the numeric comparison is enough to connect and authenticate the device under
        /// the name the request gave.
        /// </summary>
        [Fact]
        public void NumericAssociationConnectsTheDevice()
        {
            using (ServiceProcess service = new ServiceProcess(true))
            {
                UltrawidebandAdapterManager manager = service.Register("RemoteDeviceTests");
                WirelessUsbNumericCompareAssociationEventArgs request = WaitForAssociation<WirelessUsbNumericCompareAssociationEventArgs>(manager,
                    e => e.AssociationStage == NumericCompareAssociationStage.WaitingForResponse);
                // The number shown for comparison has four characters.
                Assert.Equal(4, request.AssociationPinCode.Length);

                Assert.Equal(AssociationError.Success, manager.AssociationComplete(request.AssociationIdentifier, true));

                WirelessUsbRemoteRadio device = WaitForDevice(manager, d => d.ConnectionState == WirelessProtocolConnectionState.Connected);
                Assert.Equal(WirelessRadioAuthentication.Authenticated, device.AuthenticationState);
                Assert.Equal(request.AssociatingDeviceName, device.Name);
                // Signal, boot select support and firmware version are polled together, since they
                // can arrive after the connection.
                Assert.True(ServiceProcess.WaitFor(() => device.Signal != SignalStrength.None && device.IsValdanoBootSelectable &&
                    device.FirmwareVersion == "123"));
            }
        }

        /// <summary>
        /// Answering false ends the association with AssociationRefused, and no radio is added.
        /// </summary>
        [Fact]
        public void RefusedNumberLeavesTheDeviceUnknown()
        {
            using (ServiceProcess service = new ServiceProcess(true))
            {
                UltrawidebandAdapterManager manager = service.Register("RemoteDeviceTests");
                Guid association = WaitForAssociation<WirelessUsbNumericCompareAssociationEventArgs>(manager,
                    e => e.AssociationStage == NumericCompareAssociationStage.WaitingForResponse).AssociationIdentifier;

                // The answer goes in as the trigger, so the handler is already attached when the
                // refusal event comes.
                WirelessUsbNumericCompareAssociationEventArgs refused = WaitForAssociation<WirelessUsbNumericCompareAssociationEventArgs>(manager,
                    e => e.AssociationIdentifier == association && e.ErrorOccured, () => manager.AssociationComplete(association, false));
                Assert.Equal(AssociationError.AssociationRefused, refused.Error);
                Assert.Empty(manager.WirelessProtocols.SafeList.OfType<WirelessUsbRemoteRadio>());
            }
        }

        [Fact]
        public void PinAssociationConnectsTheDeviceWithItsPin()
        {
            using (ServiceProcess service = new ServiceProcess(true))
            {
                // Plugged with "pin" before the client registers, so the first request is already
                // a PIN association.
                service.SetAdapterPlugged(true, "pin");
                UltrawidebandAdapterManager manager = service.Register("RemoteDeviceTests");
                WirelessUsbPinAssociationEventArgs request = WaitForAssociation<WirelessUsbPinAssociationEventArgs>(manager,
                    e => e.AssociationStage == PinAssociationStage.WaitingForPin);
                // MaximumPINLength equals the length of DevicePin, four here.
                Assert.Equal(DevicePin.Length, request.MaximumPINLength);

                // The Assert inside the trigger checks the answer itself; the wait then looks for
                // Complete.
                WirelessUsbPinAssociationEventArgs complete = WaitForAssociation<WirelessUsbPinAssociationEventArgs>(manager,
                    e => e.AssociationStage == PinAssociationStage.Complete,
                    () => Assert.Equal(AssociationError.Success, manager.AssociationComplete(request.AssociationIdentifier, DevicePin, true)));
                Assert.False(complete.ErrorOccured);
                WaitForDevice(manager, d => d.ConnectionState == WirelessProtocolConnectionState.Connected);
            }
        }

        [Fact]
        public void WrongPinEndsTheAssociationWithoutADevice()
        {
            using (ServiceProcess service = new ServiceProcess(true))
            {
                service.SetAdapterPlugged(true, "pin");
                UltrawidebandAdapterManager manager = service.Register("RemoteDeviceTests");
                Guid association = WaitForAssociation<WirelessUsbPinAssociationEventArgs>(manager,
                    e => e.AssociationStage == PinAssociationStage.WaitingForPin).AssociationIdentifier;

                // "1111" is not DevicePin, so the association is refused as with a refused number.
                WirelessUsbPinAssociationEventArgs refused = WaitForAssociation<WirelessUsbPinAssociationEventArgs>(manager,
                    e => e.AssociationIdentifier == association && e.ErrorOccured, () => manager.AssociationComplete(association, "1111", true));

                Assert.Equal(AssociationError.AssociationRefused, refused.Error);
                Assert.Empty(manager.WirelessProtocols.SafeList.OfType<WirelessUsbRemoteRadio>());
            }
        }

        [Fact]
        public void DisconnectAndConnectChangeTheConnectionState()
        {
            using (ServiceProcess service = new ServiceProcess(true))
            {
                UltrawidebandAdapterManager manager = service.Register("RemoteDeviceTests");
                WirelessUsbRemoteRadio device = Associate(manager);

                // Disconnect returns Success at once; the state change follows and is polled.
                Assert.Equal(WiCenterResultCode.Success, device.Disconnect());
                // The device stays in range: its beacons make it connectable again.
                Assert.True(ServiceProcess.WaitFor(() => device.ConnectionState == WirelessProtocolConnectionState.Disconnected &&
                    device.ConnectionModel == WirelessUsbConnectionModel.ConnectToMe));

                Assert.True(device.ConnectToMe());
                Assert.True(ServiceProcess.WaitFor(() => device.ConnectionState == WirelessProtocolConnectionState.Connected));
            }
        }

        [Fact]
        public void DeviceThatLeavesIsDisconnected()
        {
            using (ServiceProcess service = new ServiceProcess(true))
            {
                UltrawidebandAdapterManager manager = service.Register("RemoteDeviceTests");
                WirelessUsbRemoteRadio device = Associate(manager);

                // Replugging with "device out" takes the device out of range while the adapter
                // stays plugged.
                service.SetAdapterPlugged(true, "device out");

                Assert.True(ServiceProcess.WaitFor(() => device.ConnectionState == WirelessProtocolConnectionState.NotConnected));
            }
        }

        [Fact]
        public void RenamedDeviceIsMeasuredUnderItsNewName()
        {
            using (ServiceProcess service = new ServiceProcess(true))
            {
                UltrawidebandAdapterManager manager = service.Register("RemoteDeviceTests");
                WirelessUsbRemoteRadio device = Associate(manager);

                device.Name = "Study drive";

                // PerformanceDescription follows the new name, not the one from association.
                Assert.True(ServiceProcess.WaitFor(() => device.PerformanceDescription == "Study drive"));
            }
        }

        [Fact]
        public void DefaultDeviceIsConnectedWhenItIsInRange()
        {
            using (ServiceProcess service = new ServiceProcess(true))
            {
                UltrawidebandAdapterManager manager = service.Register("RemoteDeviceTests");
                WirelessUsbRemoteRadio device = Associate(manager);
                // The result of Disconnect is left unchecked; the wait for Disconnected confirms
                // it.
                device.Disconnect();
                Assert.True(ServiceProcess.WaitFor(() => device.ConnectionState == WirelessProtocolConnectionState.Disconnected));

                // Marking the disconnected device as default is enough to bring it back to
                // Connected while it is in range.
                device.IsDefault = true;

                Assert.True(ServiceProcess.WaitFor(() => device.ConnectionState == WirelessProtocolConnectionState.Connected));
            }
        }

        [Fact]
        public void DeviceConnectsAgainAfterItsAutoConnectionIsSwitched()
        {
            using (ServiceProcess service = new ServiceProcess(true))
            {
                UltrawidebandAdapterManager manager = service.Register("RemoteDeviceTests");
                WirelessUsbRemoteRadio device = Associate(manager);
                // Associate leaves the security at Automatic, so setting Manual below is a change.
                Assert.Equal(RemoteConnectionSecurityStatus.Automatic, device.ConnectionSecurity);
                device.Disconnect();

                // The host gives the PAL its keys anew.
                device.ConnectionSecurity = RemoteConnectionSecurityStatus.Manual;
                Assert.True(ServiceProcess.WaitFor(() => device.ConnectionState == WirelessProtocolConnectionState.Disconnected));

                // After the switch, the device still connects on request.
                Assert.True(device.ConnectToMe());
                Assert.True(ServiceProcess.WaitFor(() => device.ConnectionState == WirelessProtocolConnectionState.Connected));
            }
        }

        [Fact]
        public void RemovedDeviceAsksToAssociateWhenItComesBack()
        {
            using (ServiceProcess service = new ServiceProcess(true))
            {
                UltrawidebandAdapterManager manager = service.Register("RemoteDeviceTests");
                WirelessUsbRemoteRadio device = Associate(manager);

                // The deletion goes through WiCenterAPI.DeviceManager, not through the adapter
                // manager the test watches.
                WiCenterAPI.DeviceManager.DeleteDevice(device);

                // The wait makes sure the radio has left the list before the device is taken out
                // of range.
                Assert.True(ServiceProcess.WaitFor(() => !manager.WirelessProtocols.SafeList.OfType<WirelessUsbRemoteRadio>().Any()));
                service.SetAdapterPlugged(true, "device out");
                // The device stays out for a second before a plain replug brings it back.
                System.Threading.Thread.Sleep(1000);
                service.SetAdapterPlugged(true);
                // Once deleted, the device is no longer known and asks for a numeric comparison
                // again.
                WaitForAssociation<WirelessUsbNumericCompareAssociationEventArgs>(manager,
                    e => e.AssociationStage == NumericCompareAssociationStage.WaitingForResponse);
            }
        }

        [Fact]
        public void MonitoredHostCountsTheTrafficUntilCleared()
        {
            using (ServiceProcess service = new ServiceProcess(true))
            {
                UltrawidebandAdapterManager manager = service.Register("RemoteDeviceTests");
                Associate(manager);
                // Single asserts that there is exactly one adapter protocol of this type.
                WirelessUsbAdapterProtocol adapter = manager.AdapterProtocols.SafeList.OfType<WirelessUsbAdapterProtocol>().Single();
                // The performance monitor lists only active objects.
                Assert.True(adapter.IsPerformanceActive);

                adapter.BeginPerformanceMonitor();
                // More than 1,000,000 bulk bytes received shows that traffic is being counted
                // while the monitor runs.
                Assert.True(ServiceProcess.WaitFor(() => adapter.DeviceBandwidthDetails.BulkBytesRecieved > 1000000));
                adapter.ClearDeviceBandwidthStatistics();
                // Clearing resets the totals, so the count drops back under the same mark.
                Assert.True(ServiceProcess.WaitFor(() => adapter.DeviceBandwidthDetails.TotalBytes < 1000000));
                adapter.EndPerformanceMonitor();

                // The total is read after EndPerformanceMonitor, and two seconds later it must be
                // unchanged.
                ulong total = adapter.DeviceBandwidthDetails.TotalBytes;
                System.Threading.Thread.Sleep(2000);
                Assert.Equal(total, adapter.DeviceBandwidthDetails.TotalBytes);
            }
        }

        [Fact]
        public void AdminBootSelectRestartsTheDeviceInItsAdminImage()
        {
            using (ServiceProcess service = new ServiceProcess(true))
            {
                UltrawidebandAdapterManager manager = service.Register("RemoteDeviceTests");
                WirelessUsbRemoteRadio device = Associate(manager);
                // Both the boot select support and a non-empty device address must be known before
                // the command is sent.
                Assert.True(ServiceProcess.WaitFor(() => device.IsValdanoBootSelectable && !device.DeviceAddress.IsEmpty));

                // Version "1" differs from the "123" the device reports after association, which
                // tells the admin image apart.
                device.AttemptWirelessBootSelectToAdmin();

                // The device takes the command, the host disconnects it, and it comes back in the
                // image it was told to boot.
                Assert.True(ServiceProcess.WaitFor(() => device.FirmwareVersion == "1" &&
                    device.ConnectionState != WirelessProtocolConnectionState.Connected));
            }
        }

        /// <summary>
        /// The device, associated by numeric comparison and connected.
        /// </summary>
        private static WirelessUsbRemoteRadio Associate(UltrawidebandAdapterManager manager)
        {
            // The numeric comparison request is accepted without checking the result of
            // AssociationComplete.
            Guid association = WaitForAssociation<WirelessUsbNumericCompareAssociationEventArgs>(manager,
                e => e.AssociationStage == NumericCompareAssociationStage.WaitingForResponse).AssociationIdentifier;
            manager.AssociationComplete(association, true);
            // Waits for ConnectToMe as well as Connected, which the disconnect tests rely on.
            return WaitForDevice(manager, d => d.ConnectionState == WirelessProtocolConnectionState.Connected &&
                d.ConnectionModel == WirelessUsbConnectionModel.ConnectToMe);
        }

        /// <summary>
        /// The association event that matches: one the service sends once this client listens
        /// (after trigger, if given), or one it sent before and still has pending.
        /// </summary>
        private static T WaitForAssociation<T>(UltrawidebandAdapterManager manager, Func<T, bool> match, Action trigger = null) where T : UltrawidebandAssociationEventArgs
        {
            // Matches are kept in arrival order, and the first is returned.
            List<T> received = new List<T>();
            // The handler filters by type and match before it stores, and it locks because the
            // wait below reads the same list.
            ReplicationEventHandler<UltrawidebandAssociationEventArgs> handler = (sender, e) =>
            {
                lock (received)
                    if (e is T && match((T)e))
                        received.Add((T)e);
            };
            // The handler is attached before the trigger and the resend, so no matching event
            // raised by them is missed.
            manager.AssociationEvent += handler;
            try
            {
                if (trigger != null)
                    trigger();
                // Asks the service to send again any association still pending, which catches
                // requests raised before this handler was attached.
                manager.ResendPendingAssociationEvents();
                // A failed wait throws from Assert.True, and the finally still detaches the
                // handler.
                Assert.True(ServiceProcess.WaitFor(() => { lock (received) return received.Count > 0; }));
                lock (received)
                    return received[0];
            }
            finally
            {
                // Detaching keeps later events from collecting into a list no one reads.
                manager.AssociationEvent -= handler;
            }
        }

        /// <summary>
        /// Polls the manager's wireless protocols for the first remote radio that matches and
        /// returns it; the assignment inside the lambda keeps the radio found by the last,
        /// successful poll.
        /// </summary>
        private static WirelessUsbRemoteRadio WaitForDevice(UltrawidebandAdapterManager manager, Func<WirelessUsbRemoteRadio, bool> match)
        {
            WirelessUsbRemoteRadio device = null;
            Assert.True(ServiceProcess.WaitFor(() => (device = manager.WirelessProtocols.SafeList.OfType<WirelessUsbRemoteRadio>().FirstOrDefault(match)) != null));
            return device;
        }
    }
}
