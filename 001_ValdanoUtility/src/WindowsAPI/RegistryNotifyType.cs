using System;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// REG_NOTIFY_CHANGE_* filters for Advapi32.RegNotifyChangeKeyValue.
    /// </summary>
    [Flags]
    public enum RegistryNotifyType : uint
    {
        REG_NOTIFY_CHANGE_NAME = 0x1,
        REG_NOTIFY_CHANGE_ATTRIBUTES = 0x2,
        REG_NOTIFY_CHANGE_LAST_SET = 0x4,
        REG_NOTIFY_CHANGE_SECURITY = 0x8,
    }
}
