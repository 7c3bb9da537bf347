using System;
using System.Runtime.InteropServices;

namespace Valdano.Wireless.SDK.Ultrawideband.Usb
{
    /// <summary>
    /// Kind of node a hub handle reports.
    /// </summary>
    internal enum USB_HUB_NODE
    {
        UsbHub = 0,
        UsbMIParent = 1,
    }

    /// <summary>
    /// Standard USB descriptor types, the high byte of wValue in a GET_DESCRIPTOR request.
    /// </summary>
    internal enum UsbDescriptorType : byte
    {
        Device = 0x01,
        Configuration = 0x02,
        String = 0x03,
        Interface = 0x04,
        Endpoint = 0x05,
    }

    /// <summary>
    /// Connection state of a hub port.
    /// </summary>
    internal enum USB_CONNECTION_STATUS
    {
        NoDeviceConnected = 0,
        DeviceConnected = 1,
    }

    /// <summary>
    /// The 18-byte standard device descriptor, as the hub returns it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct USB_DEVICE_DESCRIPTOR
    {
        public byte bLength;
        public byte bDescriptorType;
        public ushort bcdUSB;
        public byte bDeviceClass;
        public byte bDeviceSubClass;
        public byte bDeviceProtocol;
        public byte bMaxPacketSize0;
        public ushort idVendor;
        public ushort idProduct;
        public ushort bcdDevice;
        public byte iManufacturer;
        public byte iProduct;
        public byte iSerialNumber;
        public byte bNumConfigurations;
    }

    /// <summary>
    /// The 9-byte head of a configuration descriptor; wTotalLength covers the interfaces and
    /// endpoints that follow it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct USB_CONFIGURATION_DESCRIPTOR
    {
        public byte bLength;
        public byte bDescriptorType;
        public ushort wTotalLength;
        public byte bNumInterfaces;
        public byte bConfigurationValue;
        public byte iConfiguration;
        public byte bmAttributes;
        public byte MaxPower;
    }

    /// <summary>
    /// A string descriptor; bLength counts the two header bytes and the UTF-16 text.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    internal struct USB_STRING_DESCRIPTOR
    {
        public byte bLength;
        public byte bDescriptorType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
        public string bString;
    }

    /// <summary>
    /// The control request of a GET_DESCRIPTOR sent through a hub port.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct USB_SETUP_PACKET
    {
        public byte bmRequest;
        public byte bRequest;
        public ushort wValue;
        public ushort wIndex;
        public ushort wLength;
    }

    /// <summary>
    /// Input of IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION; the descriptor comes back right
    /// after it in the same buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct USB_DESCRIPTOR_REQUEST
    {
        public uint ConnectionIndex;
        public USB_SETUP_PACKET SetupPacket;
    }

    /// <summary>
    /// The hub class descriptor; the removable and power masks take the rest of its 71 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct USB_HUB_DESCRIPTOR
    {
        public byte bDescriptorLength;
        public byte bDescriptorType;
        public byte bNumberOfPorts;
        public ushort wHubCharacteristics;
        public byte bPowerOnToPowerGood;
        public byte bHubControlCurrent;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] bRemoveAndPowerMask;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct USB_HUB_INFORMATION
    {
        public USB_HUB_DESCRIPTOR HubDescriptor;
        public byte HubIsBusPowered;
    }

    /// <summary>
    /// Sent and returned by the node information IOCTL; NodeType is set to UsbHub before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct USB_NODE_INFORMATION
    {
        public int NodeType;
        public USB_HUB_INFORMATION HubInformation;
    }

    /// <summary>
    /// One port of a hub: the device descriptor, address and state of what is plugged in there.
    /// The open pipes follow as raw bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct USB_NODE_CONNECTION_INFORMATION_EX
    {
        public uint ConnectionIndex;
        public USB_DEVICE_DESCRIPTOR DeviceDescriptor;
        public byte CurrentConfigurationValue;
        public byte Speed;
        public byte DeviceIsHub;
        public ushort DeviceAddress;
        public uint NumberOfOpenPipes;
        public USB_CONNECTION_STATUS ConnectionStatus;
        /// <summary>
        /// Room for 30 pipe entries of 11 bytes (endpoint descriptor and schedule offset).
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30 * 11)]
        public byte[] PipeList;

        public bool IsConnected
        {
            get { return ConnectionStatus == USB_CONNECTION_STATUS.DeviceConnected; }
        }

        public bool IsHub
        {
            get { return DeviceIsHub != 0; }
        }
    }

    /// <summary>
    /// Input and output of IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    internal struct USB_NODE_CONNECTION_DRIVERKEY_NAME
    {
        public int ConnectionIndex;
        public int ActualLength;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string DriverKeyName;
    }

    /// <summary>
    /// Input and output of IOCTL_USB_GET_NODE_CONNECTION_NAME: the name of the hub on a port.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    internal struct USB_NODE_CONNECTION_NAME
    {
        public uint ConnectionIndex;
        public uint ActualLength;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string NodeName;
    }
}
