using System;
using System.Runtime.InteropServices;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Win32 DEV_BROADCAST_DEVICEINTERFACE_W: the filter of User32.RegisterDeviceNotification and
    /// the event data of a device-interface event. The device path, a null-terminated UTF-16
    /// string, starts at dbcc_name and runs past the end of the structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DEV_BROADCAST_DEVICEINTERFACE
    {
        /// <summary>
        /// DBT_DEVTYP_DEVICEINTERFACE, the dbcc_devicetype of a device-interface broadcast.
        /// </summary>
        public const int DBT_DEVTYP_DEVICEINTERFACE = 5;

        public int dbcc_size;
        public int dbcc_devicetype;
        public int dbcc_reserved;
        public Guid dbcc_classguid;
        public short dbcc_name;
    }
}
