namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// SPDRP_* device registry properties; each is the CmDevNodeRegistry property of one less.
    /// </summary>
    public enum SetupDiRegistryFlag : uint
    {
        SPDRP_SERVICE = 0x4,
    }
}
