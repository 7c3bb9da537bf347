using System;
using System.Runtime.InteropServices;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// user32.dll functions.
    /// </summary>
    public static class User32
    {
        private const string User32Dll = "user32.dll";

        [DllImport(User32Dll)]
        public static extern int GetSystemMetrics(SystemMetric smIndex);

        [DllImport(User32Dll, SetLastError = true)]
        public static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Returns the notification handle, or IntPtr.Zero on failure. For a service, hRecipient
        /// is the status handle from Advapi32.RegisterServiceCtrlHandlerEx.
        /// </summary>
        [DllImport(User32Dll, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, ref DEV_BROADCAST_DEVICEINTERFACE notificationFilter, NotifyHandleType flags);

        [DllImport(User32Dll, SetLastError = true)]
        public static extern bool UnregisterDeviceNotification(IntPtr handle);
    }
}
