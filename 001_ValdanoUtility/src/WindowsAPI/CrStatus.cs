namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// CR_* results of the configuration manager (cfgmgr32) functions.
    /// </summary>
    public enum CrStatus : uint
    {
        CR_SUCCESS = 0x0,
        CR_NO_SUCH_DEVNODE = 0xD,
        CR_BUFFER_SMALL = 0x1A,
        CR_NO_SUCH_VALUE = 0x25,
    }
}
