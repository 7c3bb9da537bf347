using System;

namespace Valdano.Wireless.SDK.Ultrawideband.Pnp
{
    /// <summary>
    /// The kinds of HID function a device's children provide; a device can have several.
    /// </summary>
    [Flags]
    internal enum HidDeviceType
    {
        None = 0x0,
        Keyboard = 0x1,
        Mouse = 0x2,
        GameController = 0x4,
    }
}
