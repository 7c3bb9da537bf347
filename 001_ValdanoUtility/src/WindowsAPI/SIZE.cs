using System.Runtime.InteropServices;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Win32 SIZE (User32.UpdateLayeredWindow).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SIZE
    {
        /// <summary>
        /// Width, then height, both in pixels.
        /// </summary>
        public int cx;
        public int cy;
    }
}
