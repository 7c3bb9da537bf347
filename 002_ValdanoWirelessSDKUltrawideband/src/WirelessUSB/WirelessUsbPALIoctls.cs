/*
 * Builds the control codes for Wireless USB host PAL and device requests. Each public code is
 * WusbPalIoctl applied to its own explicit index, so that index alone decides which request the
 * driver sees. The codes are computed once, when the class is first used, and no request can be
 * sent with a code that is not listed here.
 */
using Valdano.Utility.WindowsAPI;

namespace Valdano.Wireless.SDK.Ultrawideband.WirelessUSB
{
    /// <summary>
    /// IOCTLs of the Wireless USB host PAL. They are PAL-specific codes, numbered from
    /// IOCTL_PAL_SPECIFIC_IOCTL_OFFSET_START on FILE_DEVICE_UNKNOWN with METHOD_BUFFERED.
    /// </summary>
    internal static class WirelessUsbPALIoctls
    {
        /// <summary>
        /// The indexes run from 0x00 to 0x15 without gaps. Each one has to match the driver's
        /// numbering, and reusing an index would give two names the same code.
        /// </summary>
        public static readonly int IOCTL_WUSB_HOST_PAL_SET_ASSOCIATION_MODE = WusbPalIoctl(0x00);
        public static readonly int IOCTL_WUSB_HOST_PAL_QUERY_ASSOCIATION_MODE = WusbPalIoctl(0x01);
        public static readonly int IOCTL_WUSB_HOST_PAL_SET_CONNECTION_DATA = WusbPalIoctl(0x02);
        public static readonly int IOCTL_WUSB_HOST_PAL_SET_SECURITY_DATA = WusbPalIoctl(0x03);
        public static readonly int IOCTL_WUSB_HOST_PAL_DELETE_SECURITY_DATA = WusbPalIoctl(0x04);
        public static readonly int IOCTL_WUSB_HOST_PAL_SET_NUMERIC_ASSOCIATION_REQUEST_DATA = WusbPalIoctl(0x05);
        public static readonly int IOCTL_WUSB_HOST_PAL_SET_NUMERIC_ASSOCIATION_RESULT_DATA = WusbPalIoctl(0x06);
        public static readonly int IOCTL_WUSB_HOST_PAL_SET_NUMERIC_ASSOCIATION_PIN_REQUEST_DATA = WusbPalIoctl(0x07);
        public static readonly int IOCTL_WUSB_HOST_PAL_QUERY_NUMBER_CONNECTED_DEVICES = WusbPalIoctl(0x08);
        public static readonly int IOCTL_WUSB_HOST_PAL_QUERY_CONNECTED_DEVICE_LIST = WusbPalIoctl(0x09);
        public static readonly int IOCTL_WUSB_HOST_PAL_QUERY_DEVICE_INFORMATION = WusbPalIoctl(0x0A);
        public static readonly int IOCTL_WUSB_HOST_PAL_QUERY_EXTRA_DEVICE_INFORMATION = WusbPalIoctl(0x0B);
        public static readonly int IOCTL_WUSB_HOST_PAL_DISCONNECT_DEVICE = WusbPalIoctl(0x0C);
        public static readonly int IOCTL_WUSB_HOST_PAL_WUSB_HOST_CONNECT = WusbPalIoctl(0x0D);
        public static readonly int IOCTL_WUSB_HOST_PAL_GET_BANDWIDTH_STATS = WusbPalIoctl(0x0E);
        public static readonly int IOCTL_WUSB_HOST_PAL_CLEAR_BANDWIDTH_STATS = WusbPalIoctl(0x0F);
        public static readonly int IOCTL_WUSB_HOST_PAL_QUERY_PREPAIR_CDID_INFORMATION = WusbPalIoctl(0x10);
        public static readonly int IOCTL_WUSB_HOST_PAL_QUERY_PREPAIR_CDID_LIST = WusbPalIoctl(0x11);
        public static readonly int IOCTL_WUSB_HOST_PAL_CLEAR_PREPAIR_EERPROM = WusbPalIoctl(0x12);
        public static readonly int IOCTL_WUSB_HOST_PAL_SET_PREPAIRED_CDID_CK_EERPROM = WusbPalIoctl(0x13);
        /// <summary>
        /// The last two codes carry device-level requests, but they share the PAL-specific base and
        /// continue the same numbering at 0x14 and 0x15.
        /// </summary>
        public static readonly int IOCTL_WUSB_DEVICE_BOOT_SELECT = WusbPalIoctl(0x14);
        public static readonly int IOCTL_WUSB_DEVICE_SET_WORKAROUND_FLAGS = WusbPalIoctl(0x15);

        /// <summary>
        /// The index is added to IOCTL_PAL_SPECIFIC_IOCTL_OFFSET_START to form the function number.
        /// For example, index 0x0A yields function IOCTL_PAL_SPECIFIC_IOCTL_OFFSET_START + 10. That
        /// number is then packed by CTL_CODE with the device type, buffered transfer method and
        /// any-access right.
        /// </summary>
        private static int WusbPalIoctl(int index)
        {
            return Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN,
                UltrawidebandPALIoctls.IOCTL_PAL_SPECIFIC_IOCTL_OFFSET_START + index,
                Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);
        }
    }
}
