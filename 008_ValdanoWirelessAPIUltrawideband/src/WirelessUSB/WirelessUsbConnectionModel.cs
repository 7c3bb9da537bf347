using Valdano.Replication;

namespace Valdano.Wireless.API.Ultrawideband.WirelessUSB
{
    // This indicates the Wireless Usb Connection Model that the Dwa device
    // should be invoking when it initialized the link with the Wireless
    // Usb Host.  The Connect To Me connection model is the one that can
    // be invoked outside of proximity (via Remote Connection Policy)
    public enum WirelessUsbConnectionModel
    {
        /// <summary>
        /// Normal is ordinal 0 and is the default. ConnectToMe is 1 and is the model usable outside
        /// proximity.
        /// </summary>
        Normal,
        ConnectToMe,
        Unknown,
        SeparateRfAndData,
        SharedRfAndData,
        AlwaysAssociateLegacy,
        IPv6AndAvc
    };
}
