using System;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// The recipients of User32.BroadcastSystemMessage (the BSM_* values); the call passes them by
    /// reference and gets back the ones that received the message.
    /// </summary>
    [Flags]
    public enum MessageTargets : uint
    {
        /// <summary>
        /// BSM_APPLICATIONS: the top-level windows of the other running applications.
        /// </summary>
        Others = 0x00000008,
    }
}
