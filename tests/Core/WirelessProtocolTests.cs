/*
 * Follows the time stamps a wireless protocol keeps as its connection state changes on the server
 * endpoint.
 */
using System;
using Valdano.Replication;
using Valdano.Wireless.Core;
using Xunit;

namespace Valdano.Tests.Core
{
    public class WirelessProtocolTests
    {
        [ReplicationItem("6F5B5E0A-3D5B-4C1E-9C39-2E0B1D7A4F10")]
        [ReplicationServerItem]
        private class RemoteDevice : WirelessProtocol
        {
        }

        [Fact]
        public void ConnectionStateKeepsTheTimesTheDeviceListShows()
        {
            ReplicationManager.RegisterEndPoint(ReplicationEndPoint.Server);
            try
            {
                var device = new RemoteDevice();
                Assert.Equal(WirelessProtocolConnectionState.NotConnected, device.ConnectionState);
                Assert.Equal(DateTime.MinValue, device.LastConnected);

                // Connecting alone does not set LastConnected; only reaching Connected does.
                device.SetConnectionState(WirelessProtocolConnectionState.Connecting);
                Assert.Equal(DateTime.MinValue, device.LastConnected);

                device.SetConnectionState(WirelessProtocolConnectionState.Connected);
                DateTime up = device.LastConnected;
                // The stamp is the time of the call, allowed five seconds of slack.
                Assert.True(DateTime.Now - up < TimeSpan.FromSeconds(5));

                // A partial link and a pending disconnect keep the connection running.
                device.SetConnectionState(WirelessProtocolConnectionState.ConnectedInterferenceCheck);
                device.SetConnectionState(WirelessProtocolConnectionState.Disconnecting);
                Assert.Equal(up, device.LastConnected);

                // Twenty milliseconds pass, so the disconnect time is later than the connect time.
                System.Threading.Thread.Sleep(20);
                device.SetConnectionState(WirelessProtocolConnectionState.NotConnected);
                Assert.Equal(WirelessProtocolConnectionState.NotConnected, device.ConnectionState);
                // Going to NotConnected moves LastConnected to the disconnect time, and
                // ConnectionTimeSpan is that time minus the connect time.
                Assert.True(device.LastConnected > up);
                Assert.Equal(device.LastConnected - up, device.ConnectionTimeSpan);
                // Disposed inside try, so it happens before the endpoint is set back to Invalid.
                device.Dispose();
            }
            finally
            {
                ReplicationManager.RegisterEndPoint(ReplicationEndPoint.Invalid);
            }
        }
    }
}
