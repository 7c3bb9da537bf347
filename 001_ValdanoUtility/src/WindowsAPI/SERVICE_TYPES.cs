using System;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Win32 service types (SERVICE_STATUS.dwServiceType).
    /// </summary>
    [Flags]
    public enum SERVICE_TYPES : int
    {
        SERVICE_KERNEL_DRIVER = 0x1,
        SERVICE_FILE_SYSTEM_DRIVER = 0x2,
        SERVICE_WIN32_OWN_PROCESS = 0x10,
        SERVICE_WIN32_SHARE_PROCESS = 0x20,
        /// <summary>
        /// Only valid together with SERVICE_WIN32_OWN_PROCESS or SERVICE_WIN32_SHARE_PROCESS.
        /// </summary>
        SERVICE_INTERACTIVE_PROCESS = 0x100,
    }
}
