using System;
using System.Runtime.InteropServices;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;

namespace Valdano.Wireless.SDK.Ultrawideband.Usb
{
    /// <summary>
    /// Entry points for walking USB hubs.
    /// </summary>
    internal static class UsbHelper
    {
        /// <summary>
        /// Opens the hub at the given device path and reads its information; its UsbDevices list
        /// then walks the ports.
        /// </summary>
        public static UsbHub EnumerateHub(string hubPath)
        {
            return new UsbHub(hubPath);
        }

        /// <summary>
        /// Reads what is connected to one port of an open hub. ConnectionIndex is set to the port
        /// before the call.
        /// </summary>
        public static bool GetUsbNodeInfo(IntPtr hubHandle, uint portIndex, ref USB_NODE_CONNECTION_INFORMATION_EX nodeInfo)
        {
            object output = null;
            uint bytesReturned = 0;
            try
            {
                nodeInfo.ConnectionIndex = portIndex;
                output = nodeInfo;
                if (Kernel32.SynchronousDeviceIoControl(hubHandle,
                    Convert.ToUInt32(UsbIoctls.IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX),
                    nodeInfo, ref output, out bytesReturned))
                {
                    nodeInfo = (USB_NODE_CONNECTION_INFORMATION_EX)output;
                    return true;
                }
                Logging.Add(string.Format("UsbHelper.GetUsbNodeInfo: Port {0} failed: {1}", portIndex, Kernel32.GetLastErrorCode()), MessageLevel.Warning);
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
            return false;
        }
    }
}
