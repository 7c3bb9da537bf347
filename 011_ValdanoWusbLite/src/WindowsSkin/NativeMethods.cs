using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Valdano.Utility.WindowsAPI;

namespace Valdano.WusbLite.WindowsSkin
{
    #region API Declarations

    /// <summary>
    /// Specifies how the source and destination colors should appear. Source colors are the colors in the
    /// bitmap on the display adapter, and destination colors are the colors in a bitmap you want to display.
    /// </summary>
    [Flags]
    enum LayeredWindowFlags
    {
        /// <summary>
        /// Use the crKey parameter to the UpdateLayeredWindow method as a transparent color.
        /// </summary>
        ULW_COLORKEY = 0x00000001,
        /// <summary>
        /// Use the pblend parameter to the UpdateLayeredWindow method for alpha transparency compensation.
        /// Use this flag when using UpdateLayeredWindow with layered windows that have the WS_EX_COMPOSITED
        /// style.
        /// </summary>
        ULW_ALPHA = 0x00000002,
        /// <summary>
        /// Draw an opaque layered window. If a source alpha value in the 32-bit alpha channel is set to a
        /// value greater than zero, the color is treated as being opaque for the purposes of Alpha Compositing.
        /// </summary>
        ULW_OPAQUE = 0x00000004,
        /// <summary>
        /// The window size cannot be changed.  Same as SWP_NOREIZE flag for SetWindowPos function. If you attempt
        /// to change the size, UpdateLayeredWindow fails.
        /// </summary>
        ULW_EX_NORESIZE = 0x00000008
    }

    /// <summary>
    /// Mirrors the native layout of three rectangles followed by a pointer to window position data.
    /// Field order must match the native structure because marshalling relies on it.
    /// </summary>
    struct NCCALCSIZE_PARAMS
    {
        public RECT rect0;
        public RECT rect1;
        public RECT rect2;
        public IntPtr lppos;
    }

    /// <summary>
    /// Sequential layout keeps x before y, as native point structures expect when passed to Win32
    /// calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct POINT
    {
        public int x;
        public int y;
    }

    /// <summary>
    /// Defines messages that can be used to peek at the message queue.
    /// </summary>
    [Flags]
    enum PeekMessageOptions
    {
        /// <summary>
        /// Tells peek messag not to remove messages
        /// </summary>
        PM_NOREMOVE = (0x0000),
        /// <summary>
        /// Tells peek messag to remove messages from queue.
        /// </summary>
        PM_REMOVE = (0x0001),
        /// <summary>
        /// Tells peek messag to return without giving control to other threads.
        /// </summary>
        PM_NOYIELD = (0x0002)
    }

    /// <summary>
    /// Width then height, in that order, for native calls that take a size structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct SIZE
    {
        public int cx;
        public int cy;
    }

    /// <summary>
    /// Specifies flags used to receive certain mouse and messages regarding hovering and leaving.
    /// </summary>
    [Flags]
    enum TrackMouseEventFlags : uint
    {
        /// <summary>
        /// Hover notifications after the mouse rests over the window.
        /// </summary>
        TME_HOVER = 0x00000001,
        /// <summary>
        /// Leave notification when the mouse exits, so hover styling can be reset.
        /// </summary>
        TME_LEAVE = 0x00000002,
        /// <summary>
        /// Applies tracking to the non-client area instead of the client area.
        /// </summary>
        TME_NONCLIENT = 0x00000010,
        /// <summary>
        /// High bit only; combined with another flag it cancels that tracking rather than
        /// requesting it.
        /// </summary>
        TME_CANCEL = 0x80000000
    };
    #endregion
}
