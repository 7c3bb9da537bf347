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
    }
}
