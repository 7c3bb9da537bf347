namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Presence of a device; HardwarePresentOnly asks an enumeration for present devices only.
    /// </summary>
    public enum HardwarePresent
    {
        NotPresent,
        Present,
        HardwarePresentOnly
    }
}
