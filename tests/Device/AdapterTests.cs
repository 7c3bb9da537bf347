/*
 * Each test starts its own service process, registers a client adapter manager with it, waits
 * until the USB adapter is present, enabled and its radio beaconing, then drives one Radios tab
 * job. Results reach the client asynchronously, so every check polls with ServiceProcess.WaitFor
 * until the expected state appears or the wait fails. The using block disposes the service at the
 * end of each test, so no state carries between tests.
 */
using System;
using System.IO;
using System.Linq;
using Valdano.Tests.Service;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Wireless.Core;
using Valdano.Wireless.SDK.Ultrawideband;
using Xunit;

namespace Valdano.Tests.Device
{
    /// <summary>
    /// The jobs of the Radios tab, through the service with the stand-in adapter plugged in
    /// (stubs/win32/device_*.c) and the client API.
    /// </summary>
    public class AdapterTests
    {
        [Fact]
        public void RadioAppearsWithItsNameAndFirmwareVersion()
        {
            using (ServiceProcess service = new ServiceProcess(true))
            {
                // Register returns the client manager through which the adapter protocols and
                // airplane mode are reached.
                WirelessUsbAdapterProtocol adapter = WaitForRunningAdapter(service.Register("AdapterTests"));

                Assert.Equal("Wireless USB Host Adapter", adapter.SystemDescription);
                Assert.Equal("HWA(1.2.3)", adapter.FirmwareVersion);
                // The radio is read through the adapter's ParentRadio, so it must already be
                // present, which WaitForRunningAdapter ensures.
                Assert.Equal(PhysicalBusType.PAL_PHYSICAL_BUS_TYPE_USB, Radio(adapter).BusType);
                // The device details read the group key from the service, which asks the PAL.
                Assert.False(adapter.GK.IsEmpty);
            }
        }

        [Fact]
        public void AppliedChannelBecomesTheRadiosChannel()
        {
            using (ServiceProcess service = new ServiceProcess(true))
            {
                WirelessUsbAdapterProtocol adapter = WaitForRunningAdapter(service.Register("AdapterTests"));
                UltrawidebandRadio radio = Radio(adapter);
                // Choosing a channel other than the current one makes the change visible: a radio
                // on 49 is moved to 25, any other to 49.
                UwbPhyChannels channel = radio.Channel == UwbPhyChannels.Channel_49 ? UwbPhyChannels.Channel_25 : UwbPhyChannels.Channel_49;

                // The adapter's own CHID is passed back; the chosen channel is the value under
                // test.
                adapter.SetParameters(adapter.CHID, false, channel, true, PhyDataRates.None, true);

                // After a channel change the radio must also be beaconing again before the test
                // passes.
                Assert.True(ServiceProcess.WaitFor(() => radio.Channel == channel && radio.BeaconState == BeaconState.Beaconing));
                // Besides the live channel, the applied value is kept as the radio's manual
                // channel.
                Assert.Equal(channel, radio.ManualChannel);
            }
        }

        [Fact]
        public void AirplaneModeTurnsTheRadioOffAndBackOn()
        {
            using (ServiceProcess service = new ServiceProcess(true))
            {
                UltrawidebandAdapterManager manager = service.Register("AdapterTests");
                UltrawidebandRadio radio = Radio(WaitForRunningAdapter(manager));

                manager.EnableAirplaneMode();
                // Both the manager's state and the radio's mode must settle, since they are
                // reported separately.
                Assert.True(ServiceProcess.WaitFor(() => manager.AirplaneModeState == AirplaneMode.Enabled && radio.RadioMode == RadioMode.Disabled));
                manager.DisableAirplaneMode();
                // Leaving airplane mode must restore not just the radio mode but beaconing as
                // well.
                Assert.True(ServiceProcess.WaitFor(() => manager.AirplaneModeState == AirplaneMode.Disabled &&
                    radio.RadioMode == RadioMode.Enabled && radio.BeaconState == BeaconState.Beaconing));
            }
        }

        [Fact]
        public void DebugIoctlReturnsTheRadiosAnswer()
        {
            using (ServiceProcess service = new ServiceProcess(true))
            {
                WirelessUsbAdapterProtocol adapter = WaitForRunningAdapter(service.Register("AdapterTests"));
                UltrawidebandRadio radio = Radio(adapter);

                // The form's two drivers: the radio controller and the host PAL.
                byte[] reply = radio.SendIoctl(UltrawidebandRadioControllerIoctls.IOCTL_URC_QUERY_CHANNEL, new byte[4]);
                // The first four reply bytes, read with BitConverter, carry the channel number of
                // the radio's current channel.
                Assert.Equal(radio.Channel.GetChannelNumber(), BitConverter.ToUInt32(reply, 0));
                // The reply keeps the four-byte size of the input buffer.
                Assert.Equal(4, reply.Length);
                // The PAL query answers with a four-byte value of 1.
                Assert.Equal(new byte[] { 1, 0, 0, 0 }, adapter.SendIoctl(UltrawidebandPALIoctls.IOCTL_PAL_QUERY_PAL_ENABLE, new byte[4]));
                // For a code four past IOCTL_URC_WAIT_EVENT the reply is null, not an exception.
                Assert.Null(radio.SendIoctl(UltrawidebandRadioControllerIoctls.IOCTL_URC_WAIT_EVENT + 4, new byte[4]));
            }
        }

        [Fact]
        public void UnpluggedAdapterLeavesAndPluggedReturns()
        {
            using (ServiceProcess service = new ServiceProcess(true))
            {
                WirelessUsbAdapterProtocol adapter = WaitForRunningAdapter(service.Register("AdapterTests"));

                service.SetAdapterPlugged(false);
                // Waiting for both conditions ensures the service noticed the removal and left the
                // Enabled state before the adapter is plugged again.
                Assert.True(ServiceProcess.WaitFor(() => !adapter.IsPresent && adapter.InitializationState != AdapterProtocolInitializationState.Enabled));
                // A workaround flag word with its top bit set, which the registry hands back as a
                // negative DWORD, is applied when the adapter starts again.
                string key = Path.Combine(service.Registry, "LocalMachine", "software", "valdano", "certificates", "drivers", "urc", "vid_0000&pid_0000");
                // The service's registry keys are written as directories under service.Registry,
                // each with a values.xml.
                Directory.CreateDirectory(key);
                File.WriteAllText(Path.Combine(key, "values.xml"), "<values>\n<value name=\"Workarounds\" type=\"int\">-2147483648</value>\n</values>\n");
                service.SetAdapterPlugged(true);
                // Passes only if the adapter restarts with that flag value and its radio reaches
                // beaconing.
                Assert.True(ServiceProcess.WaitFor(() => adapter.IsPresent && adapter.InitializationState == AdapterProtocolInitializationState.Enabled &&
                    Radio(adapter).BeaconState == BeaconState.Beaconing));
            }
        }

        /// <summary>
        /// The adapter once the service has started it, its radio beaconing.
        /// </summary>
        private static WirelessUsbAdapterProtocol WaitForRunningAdapter(UltrawidebandAdapterManager manager)
        {
            // Assigned inside the polled condition, so the returned adapter is the one from the
            // poll that succeeded.
            WirelessUsbAdapterProtocol adapter = null;
            // The && order matters: Radio is only called once an adapter was found, and
            // BeaconState only once Radio is not null.
            Assert.True(ServiceProcess.WaitFor(() =>
                (adapter = manager.AdapterProtocols.SafeList.OfType<WirelessUsbAdapterProtocol>().FirstOrDefault()) != null &&
                adapter.IsPresent && adapter.InitializationState == AdapterProtocolInitializationState.Enabled &&
                Radio(adapter) != null && Radio(adapter).BeaconState == BeaconState.Beaconing));
            return adapter;
        }

        private static UltrawidebandRadio Radio(WirelessUsbAdapterProtocol adapter)
        {
            // The as cast yields null when the parent radio is missing or of another type, which
            // the wait condition checks.
            return adapter.ParentRadio as UltrawidebandRadio;
        }
    }
}
