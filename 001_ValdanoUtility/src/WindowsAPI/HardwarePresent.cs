namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Whether a system device is present (SystemDevice.DeviceAvailibility), and which devices a
    /// SetupApi search returns: Present also returns devices that are installed but not
    /// present, each with its availability; HardwarePresentOnly returns present ones alone.
    /// </summary>
    public enum HardwarePresent
    {
        NotPresent,
        Present,
        HardwarePresentOnly,
    }
}
