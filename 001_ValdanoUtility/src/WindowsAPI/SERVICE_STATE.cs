namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Win32 service states (SERVICE_STATUS.dwCurrentState).
    /// </summary>
    public enum SERVICE_STATE : int
    {
        /// <summary>
        /// The values are the Win32 ones; no state is 0, so a zeroed SERVICE_STATUS holds no valid
        /// state.
        /// </summary>
        SERVICE_STOPPED = 0x1,
        SERVICE_START_PENDING = 0x2,
        SERVICE_STOP_PENDING = 0x3,
        SERVICE_RUNNING = 0x4,
        SERVICE_CONTINUE_PENDING = 0x5,
        SERVICE_PAUSE_PENDING = 0x6,
        SERVICE_PAUSED = 0x7,
    }
}
