namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// The bus a system device sits on, from the enumerator that names its instance id.
    /// </summary>
    public enum SystemDeviceType
    {
        Unknown,
        Pci,
        Usb,
        /// <summary>
        /// CompactFlash, on the PCMCIA bus.
        /// </summary>
        CF,
    }
}
