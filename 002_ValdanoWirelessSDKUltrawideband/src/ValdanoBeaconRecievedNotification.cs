using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Wireless.Core;

namespace Valdano.Wireless.SDK.Ultrawideband
{
    /// <summary>
    /// What a Valdano device announces in its beacon: its addresses, CDID, name, type, firmware and
    /// Wireless USB capabilities. Sent with the ValdanoBeaconRecieved radio event.
    /// </summary>
    internal class ValdanoBeaconRecievedNotification
    {
        public MacAddress DeviceAddress { get; set; }
        public uint WimediaDevAddr { get; set; }
        public WusbRadioId CDID { get; set; }
        public string FriendlyName { get; set; }
        public string FirmwareVersion { get; set; }
        public ValdanoWusbDeviceType DeviceType { get; set; }
        public MacAddress LinkedRadioAddress { get; set; }
        public bool LongPinSupport { get; set; }
        public bool HostConnectSupport { get; set; }
        public bool AutoAssociateSupport { get; set; }
        public bool IsBootSelectable { get; set; }
    }
}
