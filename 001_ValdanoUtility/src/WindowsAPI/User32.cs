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

        /// <summary>
        /// A message number, from 0xC000 up, that is the same for every caller that registers the
        /// same name; 0 on failure.
        /// </summary>
        [DllImport(User32Dll, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegisterWindowMessage(string lpString);

        /// <summary>
        /// Returns a positive value when the message was broadcast, -1 when it could not be.
        /// </summary>
        [DllImport(User32Dll, SetLastError = true)]
        public static extern int BroadcastSystemMessage(BroadcastFlags flags, ref MessageTargets lpInfo, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport(User32Dll)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport(User32Dll, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport(User32Dll, SetLastError = true)]
        public static extern bool EndDialog(IntPtr hDlg, IntPtr nResult);

        private const uint SPI_GETSCREENSAVERRUNNING = 0x0072;

        [DllImport(User32Dll, SetLastError = true)]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref bool pvParam, uint fWinIni);

        /// <summary>
        /// Whether the screen saver runs now; false when that cannot be told.
        /// </summary>
        public static bool IsScreenSaverRunning
        {
            get
            {
                bool running = false;
                if (!SystemParametersInfo(SPI_GETSCREENSAVERRUNNING, 0, ref running, 0))
                    return false;
                return running;
            }
        }
    }
}
