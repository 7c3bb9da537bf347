namespace Valdano.Wireless.SDK.Ultrawideband.WirelessUSB.HostControl
{
    /// <summary>
    /// USB interface class codes.
    /// </summary>
    internal enum UsbClass : byte
    {
        /// <summary>
        /// Miscellaneous class, which holds the cable based association interfaces.
        /// </summary>
        MISC = 0xEF,
    }

    /// <summary>
    /// Subclass codes within the miscellaneous class.
    /// </summary>
    internal enum UsbSubClass : byte
    {
        /// <summary>
        /// The Wireless USB cable based association framework.
        /// </summary>
        WIRELESS_USB = 0x03,
    }
}
