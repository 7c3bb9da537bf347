using System.Runtime.InteropServices;
using Valdano.Utility.WindowsAPI;

namespace Valdano.Wireless.SDK.Ultrawideband
{
    /// <summary>
    /// Output of IOCTL_DISK_GET_DRIVE_GEOMETRY.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DISK_GEOMETRY
    {
        public long Cylinders;
        public MEDIA_TYPE MediaType;
        public uint TracksPerCylinder;
        public uint SectorsPerTrack;
        public uint BytesPerSector;
    }

    /// <summary>
    /// Output of IOCTL_STORAGE_GET_DEVICE_NUMBER: the device type and its number among devices of
    /// that type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct STORAGE_DEVICE_NUMBER
    {
        public FILE_DEVICE DeviceType;
        public uint DeviceNumber;
        public uint PartitionNumber;
    }
}
