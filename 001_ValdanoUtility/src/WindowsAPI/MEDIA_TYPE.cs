namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Win32 MEDIA_TYPE values that tell fixed from removable media.
    /// </summary>
    public enum MEDIA_TYPE : uint
    {
        Unknown = 0,
        RemovableMedia = 11,
        FixedMedia = 12,
    }
}
