using Valdano.Utility.WindowsAPI;

namespace Valdano.Wireless.SDK.Ultrawideband.Usb
{
    /// <summary>
    /// IOCTLs of a USB hub handle. USB hubs use the FILE_DEVICE_UNKNOWN device type; the function
    /// numbers are those of the hub driver.
    /// </summary>
    internal static class UsbIoctls
    {
        /// <summary>
        /// Fills a USB_NODE_INFORMATION for the hub the handle belongs to.
        /// </summary>
        public static readonly int IOCTL_USB_GET_NODE_INFORMATION = Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN, 258, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);
        public static readonly int IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION = Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN, 260, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);
        public static readonly int IOCTL_USB_GET_NODE_CONNECTION_NAME = Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN, 261, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);
        public static readonly int IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME = Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN, 264, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);
        public static readonly int IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX = Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN, 274, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);
    }
}
