/*
 * Declares native advapi32 entry points and constants for running a Windows service, preparing a
 * security descriptor, and reading or watching registry keys. The service and security calls
 * signal failure with a false or zero return plus the thread's last error. The registry calls
 * return their status directly as Win32ErrorCodes, where NO_ERROR means success.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;

namespace Valdano.Utility.WindowsAPI
{
    public static class Advapi32
    {
        const string AdvapiLibrary = "advapi32.dll";

        public const uint NO_ERROR = 0;

        /// <summary>
        /// Control codes a service's handler receives; the accept bit below goes into the status's
        /// accepted-controls mask instead.
        /// </summary>
        public const uint SERVICE_CONTROL_STOP = 0x1;
        public const uint SERVICE_CONTROL_SHUTDOWN = 0x5;
        public const uint SERVICE_CONTROL_DEVICEEVENT = 0xb;
        public const uint SERVICE_CONTROL_POWEREVENT= 0xd;
        public const uint SERVICE_ACCEPT_SESSIONCHANGE = 0x80;

        #region HKEYs

        [SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass")]
        [DllImport(AdvapiLibrary, SetLastError = true)]
        public static extern bool QueryServiceStatus(
            IntPtr hService,
            out SERVICE_STATUS lpServiceStatus);

        [SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass")]
        [DllImport(AdvapiLibrary, SetLastError = true)]
        public static extern bool SetServiceStatus(
            IntPtr hServiceStatus,
            ref SERVICE_STATUS lpServiceStatus);

        /// <summary>
        /// Call InitializeSecurityDescriptor on the same struct first; this call then sets or
        /// clears its DACL.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass")]
        [DllImport(AdvapiLibrary, SetLastError = true)]
        public static extern bool SetSecurityDescriptorDacl(
            ref SECURITY_DESCRIPTOR sd,
            [MarshalAs(UnmanagedType.Bool)] bool bDaclPresent,
            IntPtr Dacl,
            [MarshalAs(UnmanagedType.Bool)] bool bDaclDefaulted);

        [SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass")]
        [DllImport(AdvapiLibrary, SetLastError = true)]
        public static extern bool InitializeSecurityDescriptor(
            out SECURITY_DESCRIPTOR sd,
            int dwRevision);

        /// <summary>
        /// Returns the handle later passed to SetServiceStatus, or zero on failure; the delegate
        /// behind lpHandlerProc must stay referenced while the service runs.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass")]
        [DllImport(AdvapiLibrary, SetLastError = true)]
        public static extern IntPtr RegisterServiceCtrlHandlerEx(
            [MarshalAs(UnmanagedType.LPStr)] string lpServiceName,
            IntPtr lpHandlerProc,
            IntPtr lpContext);

        /// <summary>
        /// Predefined root key value; it must be converted to IntPtr to serve as hKey.
        /// </summary>
        public const UInt32 HKEY_LOCAL_MACHINE = 0x80000002;
        [SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass")]
        [DllImport(AdvapiLibrary, SetLastError = true)]
        public static extern Win32ErrorCodes RegOpenKeyEx(IntPtr hKey, string lpSubKey, uint ulOptions, RegistryRights samDesired, out IntPtr phkResult);
        [SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass")]
        [DllImport(AdvapiLibrary, SetLastError = true)]
        public static extern Win32ErrorCodes RegCloseKey(IntPtr hKey);
        /// <summary>
        /// Bound to the wide-character entry point, so lpcbData holds the buffer size in bytes on
        /// entry and the bytes written on return: a 256-character StringBuilder is passed as 512.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass")]
        [DllImport(AdvapiLibrary, EntryPoint = "RegQueryValueExW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern Win32ErrorCodes RegQueryValueEx(IntPtr hKey, string lpValueName, int lpReserved, out uint lpType, StringBuilder lpData, ref uint lpcbData);
        /// <summary>
        /// In asynchronous mode, hEvent is signalled once on the next change and the call returns
        /// at once; the watch must be registered again after each signal.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass")]
        [DllImport(AdvapiLibrary, SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern Win32ErrorCodes RegNotifyChangeKeyValue(IntPtr hKey, bool bWatchSubtree, RegistryNotifyType dwNotifyFilter, IntPtr hEvent, bool fAsynchronous);
        #endregion
    }
}
