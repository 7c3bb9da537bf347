namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// CM_PROB_* problem numbers of a devnode (SetupApi.CM_Get_DevNode_Status).
    /// </summary>
    public enum CmProblem : uint
    {
        /// <summary>
        /// No problem.
        /// </summary>
        CM_PROB_OK = 0x0,
        CM_PROB_NOT_CONFIGURED = 0x1,
        CM_PROB_FAILED_START = 0xA,
        CM_PROB_NORMAL_CONFLICT = 0xC,
        CM_PROB_NEED_RESTART = 0xE,
        CM_PROB_REINSTALL = 0x12,
        CM_PROB_DISABLED = 0x16,
        CM_PROB_DRIVER_FAILED_LOAD = 0x27,
        /// <summary>
        /// The device failed after it started, as a USB device whose enumeration broke off does.
        /// </summary>
        CM_PROB_FAILED_POST_START = 0x2B,
        CM_PROB_HELD_FOR_EJECT = 0x2F,
    }
}
