using System;
using System.Runtime.InteropServices;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// iphlpapi IP_ADDR_STRING, one entry of an address list.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct IP_ADDR_STRING
    {
        public IntPtr Next;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string IpAddress;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string IpMask;
        public int Context;
    }
}
