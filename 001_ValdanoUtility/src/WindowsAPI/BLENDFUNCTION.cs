using System;
using System.Runtime.InteropServices;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Pack = 1 keeps the four bytes contiguous so the struct is exactly four bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BLENDFUNCTION
    {
        public Byte BlendOp; // only valid value in AC_SRC_OVER
        public Byte BlendFlags; // only valid value is zero
        public Byte SourceConstantAlpha; // only meaningful for per-pixel alpha
        public Byte AlphaFormat; // valid values are AC_SRC_OVER OR AC_SRC_ALPHA
    }
}
