namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Whether a system device is enabled (SystemDevice.DeviceEnabled); a disabled device
    /// reports CmProblem.CM_PROB_DISABLED.
    /// </summary>
    public enum HardwareEnabled
    {
        Enabled,
        Disabled,
    }
}
