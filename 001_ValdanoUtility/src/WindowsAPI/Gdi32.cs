using System;
using System.Runtime.InteropServices;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// gdi32.dll functions.
    /// </summary>
    public static class Gdi32
    {
        private const string Gdi32Dll = "gdi32.dll";

        [DllImport(Gdi32Dll)]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport(Gdi32Dll)]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        [DllImport(Gdi32Dll)]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport(Gdi32Dll)]
        public static extern bool DeleteDC(IntPtr hdc);
    }
}
