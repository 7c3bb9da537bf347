using System;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// WT_* flags for Kernel32.CreateTimerQueueTimer.
    /// </summary>
    [Flags]
    public enum ExecuteFlags : uint
    {
        WT_EXECUTEDEFAULT = 0x00000000,
        WT_EXECUTEINIOTHREAD = 0x00000001,
        WT_EXECUTEINTIMERTHREAD = 0x00000020,
        WT_EXECUTEINPERSISTENTTHREAD = 0x00000080,
        WT_EXECUTELONGFUNCTION = 0x00000010,
        WT_EXECUTEONLYONCE = 0x00000008,
    }
}
