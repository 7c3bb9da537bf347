using System;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// KEY_* access rights for Advapi32.RegOpenKeyEx.
    /// </summary>
    [Flags]
    public enum RegistryRights : uint
    {
        KEY_QUERY_VALUE = 0x1,
        KEY_SET_VALUE = 0x2,
        KEY_CREATE_SUB_KEY = 0x4,
        KEY_ENUMERATE_SUB_KEYS = 0x8,
        KEY_NOTIFY = 0x10,
        KEY_READ = 0x20019,
    }
}
