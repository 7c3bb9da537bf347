using System;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// DN_* devnode status flags (SetupApi.CM_Get_DevNode_Status).
    /// </summary>
    [Flags]
    public enum DnProblem : uint
    {
        DN_DRIVER_LOADED = 0x2,
        DN_STARTED = 0x8,
        DN_HAS_PROBLEM = 0x400,
        DN_NO_SHOW_IN_DM = 0x40000000,
    }
}
