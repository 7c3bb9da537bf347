/*
 * Runs the service, registers a client and plugs the adapter with the cable device attached, then
 * accepts the cable association by hand. The test then unplugs and replugs the cable and expects
 * the service to report the device as already known instead of adding a second dock. Events go
 * into a list that the handler and Find share under a lock, and each step is awaited through
 * ServiceProcess.WaitFor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valdano.Tests.Service;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.Classes.WirelessUsb;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Wireless.Core;
using Xunit;

namespace Valdano.Tests.Device
{
    /// <summary>
    /// Cable association (the Devices tab's cable panel), through the service with the stand-in
    /// cable-association device (stubs/win32/device_cbaf.c) and the client API.
    /// </summary>
    public class CableAssociationTests
    {
        [Fact]
        public void AcceptedCableDeviceBecomesKnownAndIsRecognisedWhenPluggedInAgain()
        {
            using (ServiceProcess service = new ServiceProcess(true))
            {
                UltrawidebandAdapterManager manager = service.Register("CableAssociationTests");
                // Manual makes the association stop at WaitingForResponse until
                // AssociationComplete answers it.
                manager.CbafStatus = CbafAssociationStatus.Manual;
                List<WirelessUsbCableBasedAssociationEventArgs> events = new List<WirelessUsbCableBasedAssociationEventArgs>();
                manager.AssociationEvent += delegate(object sender, UltrawidebandAssociationEventArgs e)
                {
                    lock (events)
                        if (e is WirelessUsbCableBasedAssociationEventArgs)
                            events.Add((WirelessUsbCableBasedAssociationEventArgs)e);
                };

                // The device in the adapter's range is kept out of it: only the cable device associates.
                service.SetAdapterPlugged(true, "device out", "cbaf");
                WirelessUsbCableBasedAssociationEventArgs waiting = null;
                // The lambda stores the match in waiting, so the request found is the one answered
                // below.
                Assert.True(ServiceProcess.WaitFor(() => (waiting = Find(events, e => e.AssociationStage == CbafAssociationStage.WaitingForResponse)) != null));
                Assert.Equal("Wireless USB Dock", waiting.AssociatingDeviceName);
                // Passing true accepts; the identifier ties the answer to this association.
                Assert.Equal(AssociationError.Success, manager.AssociationComplete(waiting.AssociationIdentifier, true));

                WirelessUsbRemoteRadio device = null;
                // Complete alone is not enough: the dock must also be listed and have reached
                // Associated.
                Assert.True(ServiceProcess.WaitFor(() => Find(events, e => e.AssociationStage == CbafAssociationStage.Complete) != null &&
                    (device = Docks(manager).FirstOrDefault()) != null &&
                    device.ConnectionState == WirelessProtocolConnectionState.Associated));
                // Both the connection type and the association method record that the dock came by
                // cable.
                Assert.Equal(WirelessUsbConnectionType.Cable, device.WirelessUsbConnection);
                Assert.Equal(AssociationMethod.Cable, device.MethodAssociated);

                // Unplugged, the cable no longer holds the device; plugged in again, the device
                // names the CDID this host gave it.
                service.SetAdapterPlugged(true, "device out");
                Assert.True(ServiceProcess.WaitFor(() => device.ConnectionState == WirelessProtocolConnectionState.NotConnected));
                service.SetAdapterPlugged(true, "device out", "cbaf");
                // The replug is reported as an error event carrying KnownDeviceDetected rather
                // than as a new request.
                Assert.True(ServiceProcess.WaitFor(() => Find(events, e => e.ErrorOccured && e.Error == AssociationError.KnownDeviceDetected) != null));
                // There is still one dock by name, so the known device was not added again.
                Assert.Single(Docks(manager));
            }
        }

        private static WirelessUsbRemoteRadio[] Docks(UltrawidebandAdapterManager manager)
        {
            // Docks are told apart by name only.
            return manager.WirelessProtocols.SafeList.OfType<WirelessUsbRemoteRadio>().Where(d => d.Name == "Wireless USB Dock").ToArray();
        }

        private static WirelessUsbCableBasedAssociationEventArgs Find(List<WirelessUsbCableBasedAssociationEventArgs> events,
            Func<WirelessUsbCableBasedAssociationEventArgs, bool> match)
        {
            lock (events)
                return events.FirstOrDefault(match);
        }
    }
}
