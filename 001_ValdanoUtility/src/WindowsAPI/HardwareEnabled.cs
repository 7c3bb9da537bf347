namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Whether a present device is enabled.
    /// </summary>
    public enum HardwareEnabled
    {
        Disabled,
        Enabled
    }
}
