using System;
using System.Collections.Generic;
using System.Linq;
using Valdano.Replication;
using Valdano.Tests.Service;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.Classes.WirelessUsb;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Wireless.Core;
using Xunit;

namespace Valdano.Tests.Device
{
    /// <summary>
    /// The jobs of the Devices tab, through the service with the stand-in adapter and its remote
    /// device (stubs/win32/device_remote.c) and the client API.
    /// </summary>
    public class RemoteDeviceTests
    {
        [Fact]
        public void NumericAssociationConnectsTheDevice()
        {
            using (ServiceProcess service = new ServiceProcess(true))
            {
                UltrawidebandAdapterManager manager = service.Register("RemoteDeviceTests");
                WirelessUsbNumericCompareAssociationEventArgs request = WaitForAssociation<WirelessUsbNumericCompareAssociationEventArgs>(manager,
                    e => e.AssociationStage == NumericCompareAssociationStage.WaitingForResponse);
                Assert.Equal(4, request.AssociationPinCode.Length);

                Assert.Equal(AssociationError.Success, manager.AssociationComplete(request.AssociationIdentifier, true));

                WirelessUsbRemoteRadio device = WaitForDevice(manager, d => d.ConnectionState == WirelessProtocolConnectionState.Connected);
                Assert.Equal(WirelessRadioAuthentication.Authenticated, device.AuthenticationState);
                Assert.Equal(request.AssociatingDeviceName, device.Name);
            }
        }

        /// <summary>
        /// The association event the service sends (or has sent before this client registered)
        /// that matches.
        /// </summary>
        private static T WaitForAssociation<T>(UltrawidebandAdapterManager manager, Func<T, bool> match) where T : UltrawidebandAssociationEventArgs
        {
            List<T> received = new List<T>();
            ReplicationEventHandler<UltrawidebandAssociationEventArgs> handler = (sender, e) =>
            {
                lock (received)
                    if (e is T && match((T)e))
                        received.Add((T)e);
            };
            manager.AssociationEvent += handler;
            try
            {
                manager.ResendPendingAssociationEvents();
                Assert.True(ServiceProcess.WaitFor(() => { lock (received) return received.Count > 0; }));
                lock (received)
                    return received[0];
            }
            finally
            {
                manager.AssociationEvent -= handler;
            }
        }

        private static WirelessUsbRemoteRadio WaitForDevice(UltrawidebandAdapterManager manager, Func<WirelessUsbRemoteRadio, bool> match)
        {
            WirelessUsbRemoteRadio device = null;
            Assert.True(ServiceProcess.WaitFor(() => (device = manager.WirelessProtocols.SafeList.OfType<WirelessUsbRemoteRadio>().FirstOrDefault(match)) != null));
            return device;
        }
    }
}
