using System;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Used in the AnimateWindow method. Multiple flags can be combined in a 
    /// single method call.
    /// </summary>
    [Flags]
    public enum AnimateWindowFlags : uint
    {
        /// <summary>
        /// Slide window from left to right. Can be used with SLIDE or ROLL.
        /// </summary>
        AW_HOR_POSITIVE = 0x00000001,

        /// <summary>
        /// Slide window from right to left. Can be used with SLIDE or ROLL.
        /// </summary>
        AW_HOR_NEGATIVE = 0x00000002,

        /// <summary>
        /// Slide window from top to bottom. Can be used with SLIDE or ROLL.
        /// </summary>
        AW_VER_POSITIVE = 0x00000004,

        /// <summary>
        /// Slide window from bottom to top. Can be used with SLIDE or ROLL.
        /// </summary>
        AW_VER_NEGATIVE = 0x00000008,

        /// <summary>
        /// Makes the window collapse inward if AW_HIDE is used, otherwise 
        /// expand outward.
        /// </summary>
        AW_CENTER = 0x00000010,

        /// <summary>
        /// Hides the window. By default, the window is shown.
        /// </summary>
        AW_HIDE = 0x00010000,

        /// <summary>
        /// Activates the window.
        /// </summary>
        AW_ACTIVATE = 0x00020000,

        /// <summary>
        /// Uses slide animation. By default, roll animation is used. This flag 
        /// is ignored when used with AW_CENTER.
        /// </summary>
        AW_SLIDE = 0x00040000,

        /// <summary>
        /// Uses a fade effect. This flag can be used only if hwnd is a top-level 
        /// window.
        /// </summary>
        AW_BLEND = 0x00080000,
    }
}
