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

        [DllImport(User32Dll)]
        public static extern IntPtr BeginPaint(IntPtr hwnd, ref PAINTSTRUCT lpPaint);

        [DllImport(User32Dll)]
        public static extern bool EndPaint(IntPtr hWnd, ref PAINTSTRUCT lpPaint);

        [DllImport(User32Dll)]
        public static extern bool GetWindowRect(IntPtr hWnd, ref RECT lpRect);

        [DllImport(User32Dll)]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport(User32Dll)]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport(User32Dll)]
        public static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref POINT pptDst, ref SIZE psize, IntPtr hdcSrc, ref POINT pptSrc, int crKey, ref BLENDFUNCTION pblend, LayeredWindowFlags dwFlags);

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
