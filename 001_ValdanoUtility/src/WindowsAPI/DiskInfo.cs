using System.Runtime.InteropServices;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// DEVICE_MEDIA_INFO.DiskInfo: one media record of IOCTL_STORAGE_GET_MEDIA_TYPES_EX.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DiskInfo
    {
        public long Cylinders;
        public MEDIA_TYPE MediaType;
        public uint TracksPerCylinder;
        public uint SectorsPerTrack;
        public uint BytesPerSector;
        public uint NumberMediaSides;
        public uint MediaCharacteristics;
    }
}
