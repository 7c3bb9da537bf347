namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Bus a device is attached through.
    /// </summary>
    public enum SystemDeviceType
    {
        Unknown,
        Pci,
        Usb,
        CF
    }
}
