using System.Runtime.InteropServices;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Win32 SP_PROPCHANGE_PARAMS, with its SP_CLASSINSTALL_HEADER (cbSize, InstallFunction)
    /// written out in front: the state change a DIF_PROPERTYCHANGE makes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SP_PROPCHANGE_PARAMS
    {
        public int cbSize;
        public uint InstallFunction;
        public uint StateChange;
        public uint Scope;
        public uint HwProfile;
    }
}
