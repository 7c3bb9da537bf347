/*
 * Builds the control codes for requests to the radio controller driver. Each code comes from
 * UrcIoctl and is computed once, when the class is first used.
 */
using Valdano.Utility.WindowsAPI;

namespace Valdano.Wireless.SDK.Ultrawideband
{
    /// <summary>
    /// IOCTLs of the ultrawideband radio controller (URC) driver. Like the PAL codes, they are
    /// application codes on FILE_DEVICE_UNKNOWN with METHOD_BUFFERED; the URC functions follow the
    /// generic PAL range.
    /// </summary>
    internal static class UltrawidebandRadioControllerIoctls
    {
        /// <summary>
        /// Function codes of 0x800 and above are the vendor range in the Windows scheme. These
        /// fields are static readonly rather than const, so they cannot be used as case labels in a
        /// switch.
        /// </summary>
        public static readonly int IOCTL_URC_QUERY_URC_INFORMATION = UrcIoctl(0x840);
        public static readonly int IOCTL_URC_SET_RADIO_MODE = UrcIoctl(0x841);
        public static readonly int IOCTL_URC_QUERY_RADIO_MODE = UrcIoctl(0x842);
        public static readonly int IOCTL_URC_SET_CHANNEL = UrcIoctl(0x843);
        public static readonly int IOCTL_URC_QUERY_CHANNEL = UrcIoctl(0x844);
        public static readonly int IOCTL_URC_CHANNEL_CHANGE = UrcIoctl(0x845);
        public static readonly int IOCTL_URC_SET_BEACON_MODE = UrcIoctl(0x846);
        public static readonly int IOCTL_URC_QUERY_BEACON_MODE = UrcIoctl(0x847);
        public static readonly int IOCTL_URC_SET_SCAN_STATE = UrcIoctl(0x848);
        public static readonly int IOCTL_URC_QUERY_SCAN_STATE = UrcIoctl(0x849);
        public static readonly int IOCTL_URC_QUERY_SCAN_PACKET_EVENTS = UrcIoctl(0x84A);
        public static readonly int IOCTL_URC_SET_ADDRESS = UrcIoctl(0x84B);
        public static readonly int IOCTL_URC_QUERY_ADDRESS = UrcIoctl(0x84C);
        public static readonly int IOCTL_URC_QUERY_REGISTERED_PALS = UrcIoctl(0x84D);
        public static readonly int IOCTL_URC_QUERY_PAL_INFORMATION = UrcIoctl(0x84E);
        public static readonly int IOCTL_URC_SET_BANDWIDTH_PARAMETERS = UrcIoctl(0x84F);
        public static readonly int IOCTL_URC_QUERY_BANDWIDTH_PARAMETERS = UrcIoctl(0x850);
        public static readonly int IOCTL_URC_SET_NOTIFICATION_MASK = UrcIoctl(0x851);
        public static readonly int IOCTL_URC_SET_ASIE_NOTIFICATION_MASK = UrcIoctl(0x852);
        public static readonly int IOCTL_URC_SET_REGION_CODE = UrcIoctl(0x853);
        public static readonly int IOCTL_URC_GET_REGION_CODE = UrcIoctl(0x854);
        public static readonly int IOCTL_URC_SET_TX_POWER = UrcIoctl(0x855);
        public static readonly int IOCTL_URC_SET_DAA_MODE = UrcIoctl(0x856);
        public static readonly int IOCTL_URC_QUERY_FIRMWARE_VERSION = UrcIoctl(0x857);
        public static readonly int IOCTL_URC_GET_FIRMWARE_REVISION = UrcIoctl(0x858);
        public static readonly int IOCTL_URC_SET_PASS_THROUGH_MODE = UrcIoctl(0x859);
        public static readonly int IOCTL_URC_SEND_VENDOR_SPECIFIC_CMD = UrcIoctl(0x85A);
        public static readonly int IOCTL_URC_START_FLASH_UPDATE = UrcIoctl(0x85B);
        public static readonly int IOCTL_URC_WRITE_FLASH_UPDATE = UrcIoctl(0x85C);
        public static readonly int IOCTL_URC_FINISH_FLASH_UPDATE = UrcIoctl(0x85D);
        public static readonly int IOCTL_URC_GET_FLASH_INFORMATION = UrcIoctl(0x85E);
        public static readonly int IOCTL_URC_DFU_DETACH = UrcIoctl(0x85F);
        /// <summary>
        /// Kept pending by the monitor; it completes with one or more URC events.
        /// </summary>
        public static readonly int IOCTL_URC_WAIT_EVENT = UrcIoctl(0x860);

        /// <summary>
        /// The function code fills a 12-bit field, so values must stay within 0x800 to 0xFFF. With
        /// the Windows CTL_CODE layout (device type shifted left 16, access 14, function 2, method
        /// in the low bits), function 0x840 on FILE_DEVICE_UNKNOWN (0x22) gives 0x222100.
        /// </summary>
        private static int UrcIoctl(int function)
        {
            return Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN, function, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);
        }
    }
}
