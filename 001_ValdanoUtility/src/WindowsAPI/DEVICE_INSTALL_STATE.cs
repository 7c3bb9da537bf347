namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Win32 DEVICE_INSTALL_STATE, the CM_DRP_INSTALL_STATE property of a devnode.
    /// </summary>
    public enum DEVICE_INSTALL_STATE : uint
    {
        INSTALLSTATE_INSTALLED = 0,
        INSTALLSTATE_NEEDS_REINSTALL = 1,
        INSTALLSTATE_FAILED_INSTALL = 2,
        INSTALLSTATE_FINISH_INSTALL = 3,
    }
}
