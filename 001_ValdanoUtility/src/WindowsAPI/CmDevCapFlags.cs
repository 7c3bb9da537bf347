using System;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// CM_DEVCAP_* device capabilities (the CM_DRP_CAPABILITIES property).
    /// </summary>
    [Flags]
    public enum CmDevCapFlags : uint
    {
        CM_DEVCAP_EJECTSUPPORTED = 0x2,
        CM_DEVCAP_REMOVABLE = 0x4,
        CM_DEVCAP_DOCKDEVICE = 0x8,
        CM_DEVCAP_SURPRISEREMOVALOK = 0x80,
    }
}
