namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// FILE_DEVICE_* device types, as reported in GET_MEDIA_TYPES.DeviceType.
    /// </summary>
    public enum FILE_DEVICE : uint
    {
        Unknown = 0x22,
        CdRom = 0x02,
        Cd = 0x03,
        Disk = 0x07,
        DiskFileSystem = 0x08,
        Dvd = 0x33,
        MassStorage = 0x2d,
    }
}
