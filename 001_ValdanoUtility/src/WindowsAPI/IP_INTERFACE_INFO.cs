using System.Runtime.InteropServices;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// iphlpapi IP_INTERFACE_INFO with room for the first 16 adapters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct IP_INTERFACE_INFO
    {
        public int NumAdapters;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public IP_ADAPTER_INDEX_MAP[] Adapter;
    }
}
