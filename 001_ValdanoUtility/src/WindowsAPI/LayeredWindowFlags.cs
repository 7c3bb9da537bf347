using System;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// How User32.UpdateLayeredWindow combines the source bitmap with the screen.
    /// </summary>
    [Flags]
    public enum LayeredWindowFlags
    {
        /// <summary>
        /// Blend with the BLENDFUNCTION passed to UpdateLayeredWindow.
        /// </summary>
        ULW_ALPHA = 0x00000002,
    }
}
