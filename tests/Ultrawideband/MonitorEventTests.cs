/*
 * Feeds hand-built event buffers to the radio controller, the Wireless USB host PAL and the PAL
 * event parser, and checks how each one splits its buffer into events. Every event starts with a
 * 32-bit type and a 32-bit size. The tests pin down whether that size counts the 8-byte header,
 * and that the controller drops an event whose declared size runs past the end of the buffer.
 */
using System.Collections.Generic;
using System.IO;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.SDK.Ultrawideband;
using Valdano.Wireless.SDK.Ultrawideband.WirelessUSB;
using Xunit;

namespace Valdano.Tests.Ultrawideband
{
    public class MonitorEventTests
    {
        private static readonly byte[] Cdid = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };

        [Fact]
        public void UrcBufferGivesEachWholeEventAndDropsACutOffTail()
        {
            // URC events: an 8-byte header whose size counts the payload only.
            MemoryStream buffer = new MemoryStream();
            BinaryWriter w = new BinaryWriter(buffer);
            // Payload of 16 bytes: four 32-bit fields, of which the state and channel 9 are
            // checked.
            w.Write((uint)UrcMonitorEventCode.ScanStatus); w.Write(16u);
            w.Write((uint)ScanningState.WhileInactive); w.Write(9u); w.Write((uint)ScanningState.WhileInactive); w.Write(0u);
            // 12 bytes of payload; the second and third fields are read as the previous and the
            // available MAS.
            w.Write((uint)UrcMonitorEventCode.URC_EVENT_TYPE_MAS_CHANGED); w.Write(12u);
            w.Write(10u); w.Write(20u); w.Write(30u);
            // Declares 100 bytes but only 4 follow, so this event is left out and the count stays
            // at 2.
            w.Write((uint)UrcMonitorEventCode.URC_EVENT_TYPE_FIRMWARE_VERSION); w.Write(100u); w.Write(0u);

            using (UltrawidebandRadioController urc = new UltrawidebandRadioController())
            {
                List<MonitorEventArgs> events = urc.ParseMonitorEvents(buffer.ToArray());

                Assert.Equal(2, events.Count);
                UrcMonitorEventArgs scan = Assert.IsType<UrcMonitorEventArgs>(events[0]);
                Assert.Equal(UrcMonitorEventCode.ScanStatus, scan.ArgsHeader.EventType);
                Assert.Equal(ScanningState.WhileInactive, scan.ScanStatus.ScanState);
                Assert.Equal(9u, scan.ScanStatus.ScanChannel);
                UrcMonitorEventArgs mas = Assert.IsType<UrcMonitorEventArgs>(events[1]);
                Assert.Equal(20u, mas.MasChangedResult.PreviousMas);
                Assert.Equal(30u, mas.MasChangedResult.MasAvailable);
            }
        }

        [Fact]
        public void HostPalBufferIsSplitOnEachEventsFullSize()
        {
            // Wireless USB host PAL events: the size counts the header too.
            MemoryStream buffer = new MemoryStream();
            BinaryWriter w = new BinaryWriter(buffer);
            // 40 = the 8-byte header + status + address + the 16-byte CDID + link quality + a
            // trailing zero, each field but the CDID 4 bytes long.
            w.Write((uint)WusbPalMonitorEventCode.WUSB_HOST_PAL_EVENT_TYPE_DEVICE_CONNECTION_STATUS); w.Write(40u);
            w.Write((uint)WUSBHostPALEventDeviceConnectionStatusEvent_t.EventConnectionStatus.Disconnected);
            w.Write(0x81u); w.Write(Cdid); w.Write(5u); w.Write(0u);
            // 28 = the 8-byte header + address + the 16-byte CDID, and the buffer ends exactly
            // with it.
            w.Write((uint)WusbPalMonitorEventCode.WUSB_HOST_PAL_EVENT_TYPE_NUMERIC_ASSOCIATION_REQUEST); w.Write(28u);
            w.Write(0x82u); w.Write(Cdid);

            using (WirelessUSBPAL pal = new WirelessUSBPAL())
            {
                List<MonitorEventArgs> events = pal.ParseMonitorEvents(buffer.ToArray());

                // Both events are parsed, so each size was counted from its own event's start,
                // header included.
                Assert.Equal(2, events.Count);
                WirelessUSBPALMonitorEventArgs status = Assert.IsType<WirelessUSBPALMonitorEventArgs>(events[0]);
                Assert.Equal(WUSBHostPALEventDeviceConnectionStatusEvent_t.EventConnectionStatus.Disconnected, status.DeviceConnStatus.Status);
                Assert.Equal(0x81u, status.DeviceConnStatus.DeviceAddress);
                Assert.Equal(Cdid, status.DeviceConnStatus.CDID.Bytes);
                Assert.Equal(5u, status.DeviceConnStatus.LinkQuality);
                WirelessUSBPALMonitorEventArgs request = Assert.IsType<WirelessUSBPALMonitorEventArgs>(events[1]);
                Assert.Equal(0x82u, request.NumericAssociationRequest.DeviceAddress);
                Assert.Equal(Cdid, request.NumericAssociationRequest.CDID.Bytes);
            }
        }

        [Fact]
        public void PalBehindTheRadioControllerCountsTheHeaderApartForItsOwnEvents()
        {
            MemoryStream buffer = new MemoryStream();
            BinaryWriter w = new BinaryWriter(buffer);
            w.Write((uint)PalMonitorEventCode.PAL_EVENT_TYPE_PAL_ACTIVE); w.Write(4u);
            w.Write((uint)PALEventPALActiveEvent_t.PalActiveStateEnum.Enabled);
            w.Write((uint)WusbPalMonitorEventCode.WUSB_HOST_PAL_EVENT_TYPE_NUMERIC_ASSOCIATION_REQUEST); w.Write(28u);
            w.Write(0x82u); w.Write(Cdid);
            byte[] data = buffer.ToArray();

            UltrawidebandPalMonitorEventArgs active = new UltrawidebandPalMonitorEventArgs(PhysicalDeviceType.PAL_PDT_UWBRC);
            // Parse returns the bytes it consumed: the PAL's own event declares 4, and the 8-byte
            // header makes 12.
            Assert.Equal(12, active.Parse(data, 0));
            Assert.Equal(PALEventPALActiveEvent_t.PalActiveStateEnum.Enabled, active.PalActive.ActiveState);
            // At offset 12 the host PAL event is consumed as its full declared 28 bytes, header
            // included, by the same parser type.
            Assert.Equal(28, new UltrawidebandPalMonitorEventArgs(PhysicalDeviceType.PAL_PDT_UWBRC).Parse(data, 12));
        }
    }
}
