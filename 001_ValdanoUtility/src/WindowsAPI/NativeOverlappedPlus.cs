using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// A NativeOverlapped followed by a caller context, so a completion can be matched to its
    /// request.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NativeOverlappedPlus
    {
        public NativeOverlapped Overlapped;
        public IntPtr Context;
    }
}
