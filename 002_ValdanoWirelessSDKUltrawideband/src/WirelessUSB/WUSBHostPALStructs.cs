using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.Core;

namespace Valdano.Wireless.SDK.Ultrawideband.WirelessUSB
{
    /// <summary>
    /// Driver workarounds for one device model, read from the registry; an unset value is sent as
    /// zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DEVICE_WORKAROUND_FLAGS
    {
        public uint WorkaroundFlags;
        public uint WorkaroundFlags2;
        public uint WorkaroundFlags3;
        public uint WorkaroundFlags4;
        public ushort MaxPacketSizeOverride;
    }

    /// <summary>
    /// Whether the host PAL accepts associations with devices it does not know yet.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WUSBHOSTPAL_ASSOCIATIONMODE
    {
        public enum AssociationModeEnum : uint
        {
            Disabled = 0,
            Enabled = 1,
        }

        public AssociationModeEnum AssociationMode;

        public WUSBHOSTPAL_ASSOCIATIONMODE(AssociationModeEnum associationMode)
        {
            AssociationMode = associationMode;
        }
    }

    /// <summary>
    /// Removes the connection key of one device; an empty CDID removes every key.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WUSBHOSTPAL_DELETESECURITYDATA
    {
        public WusbRadioId CDID;

        public WUSBHOSTPAL_DELETESECURITYDATA(WusbRadioId cdid)
        {
            CDID = cdid;
        }
    }

    /// <summary>
    /// The connection key the host PAL authenticates a device with.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WUSBHOSTPAL_SECURITYDATA
    {
        public WusbRadioId CDID;
        public WusbRadioId CK;
    }

    /// <summary>
    /// The host's answer to the numeric association result: whether the user saw the same number
    /// on both sides.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WUSBHOSTPAL_NUMERICASSOCIATIONRESULTDATA
    {
        public enum NumericAssociationResultDataStatus : uint
        {
            Accepted = 0,
            Rejected = 1,
        }

        public uint DeviceAddress;
        public NumericAssociationResultDataStatus Status;
    }

    /// <summary>
    /// The host PAL's parameters; Size is set to SizeOf before the send.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WUSBHOSTPAL_PARAMETERS
    {
        public uint Size;
        public WusbRadioId CHID;
        public WusbRadioId GroupKey;

        public static readonly int SizeOf = Marshal.SizeOf(typeof(WUSBHOSTPAL_PARAMETERS));
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct WUSBHOSTPAL_QUERYDEVICEINFORMATIONDATA_REQUEST
    {
        public uint DeviceAddress;
    }

    /// <summary>
    /// One connected device. LinkQuality holds the LQI in bits 0-7 and the RSSI in bits 8-15, with
    /// bit 31 set.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WUSBHOSTPAL_QUERYDEVICEINFORMATIONDATA_RESULT
    {
        public WusbRadioId CDID;
        public uint DeviceAddress;
        public uint LinkQuality;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct WUSBHostPALBandwidthStatisticsClear_t
    {
        public WusbRadioId Cdid;
    }

    /// <summary>
    /// Traffic of one device below a host PAL or DWA, named by the device's PDO path.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WUSB_CHILD_BANDWIDTH_INFO
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string PdoPath;
        public DEVICE_BANDWIDTH_STATISTICS DeviceStatistics;
    }

    /// <summary>
    /// Sent with Size and Version set and overwritten with the traffic of up to 16 child devices.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WUSBHostPALBandwidthStatisticsRequest_t
    {
        public const int MaximumChildDevices = 16;

        public enum PalBandwidthStaticsticsRequestVersion : uint
        {
            Version1 = 1,
        }

        public uint Size;
        public PalBandwidthStaticsticsRequestVersion Version;
        public uint NumberOfChildDevices;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaximumChildDevices)]
        public WUSB_CHILD_BANDWIDTH_INFO[] Children;

        /// <summary>
        /// The reported children, at most MaximumChildDevices of them.
        /// </summary>
        public IEnumerable<WUSB_CHILD_BANDWIDTH_INFO> ChildDevices
        {
            get
            {
                List<WUSB_CHILD_BANDWIDTH_INFO> children = new List<WUSB_CHILD_BANDWIDTH_INFO>();
                if (Children != null)
                {
                    for (int i = 0; i < NumberOfChildDevices && i < Children.Length; i++)
                    {
                        children.Add(Children[i]);
                    }
                }
                return children;
            }
        }
    }

    /// <summary>
    /// Tells a device which image to boot next, addressed by its MAC address.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WUSBHostPALDeviceBootSelect_t
    {
        /// <summary>
        /// The values are those of the firmware's boot select byte.
        /// </summary>
        public enum BootSelectImage : uint
        {
            ProductFirmware = 0x00,
            WirelessAdmin = 0xFD,
        }

        public BootSelectImage BootSelect;
        public MacAddress MacAddress;
        public ushort Reserved;
    }

    /// <summary>
    /// The host's answer to a device information request: which device it is and whether the PAL
    /// associates it or authenticates it with the key it already holds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WUSBHostPALDeviceConnectionData_t
    {
        [Flags]
        public enum DeviceConnectionDataFlag : uint
        {
            None = 0x0,
            PerformAssociation = 0x1,
            PerformAuthentication = 0x2,
        }

        public WusbRadioId CDID;
        public uint DeviceAddress;
        public WusbRadioId CK;
        public DeviceConnectionDataFlag Flags;
    }

    /// <summary>
    /// Event 0x1006: a device's connection changed. LinkQuality has the layout of the device
    /// information query.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WUSBHostPALEventDeviceConnectionStatusEvent_t
    {
        public enum EventConnectionStatus : uint
        {
            Connected = 0,
            Disconnected = 1,
            ConfigurationChanged = 2,
            ConfigurationFailed = 3,
            SelectInterfaceFailed = 4,
            AuthenticationFailed = 5,
            AuthorizationFailed = 6,
            LinkQualityChanged = 7,
        }

        public PALEventDataHeader_t EventHeader;
        public EventConnectionStatus Status;
        public uint DeviceAddress;
        public WusbRadioId CDID;
        public uint LinkQuality;
        public uint Reason;
    }

    /// <summary>
    /// Event 0x1002: a device asks to be associated by numeric comparison.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WUSBHostPALEventNumericAssociationRequestEvent_t
    {
        public PALEventDataHeader_t EventHeader;
        public uint DeviceAddress;
        public WusbRadioId CDID;
    }

    /// <summary>
    /// Event 0x1004: the number both sides show, to be confirmed by the user, and the connection
    /// key that comes into use once it is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct WUSBHostPALEventNumericAssociationResultEvent_t
    {
        public PALEventDataHeader_t EventHeader;
        public uint DeviceAddress;
        public WusbRadioId CDID;
        public WusbRadioId CK;
        public MacAddress DeviceMacAddress;
        public uint NumberOfDisplayDigits;
        public uint DisplayNumber;
    }

    /// <summary>
    /// Asks the host PAL to connect to a device that offered itself; the second address is the
    /// device's linked radio, if it has one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WUSBHostPALHostConnect_t
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public MacAddress[] MacAddresses;
        [MarshalAs(UnmanagedType.Bool)]
        public bool HostConnectEnabled;
    }

    /// <summary>
    /// The PIN the user entered for a device, or a refusal. ToBytes gives the wire form: the
    /// address, the status, the PIN length and the PIN's ASCII digits.
    /// </summary>
    internal struct WUSBHostPALNumericAssociationPINRequestData_t
    {
        public enum HostPalStatus : uint
        {
            HostNumericAssociationPinSuccess = 0,
            HostNumericAssociationPinFailure = 1,
        }

        public const int MaximumPinLength = 16;

        public uint DeviceAddress;
        public string PinCode;
        public HostPalStatus Status;

        public byte[] ToBytes
        {
            get
            {
                byte[] pin = Encoding.ASCII.GetBytes(PinCode ?? string.Empty);
                int pinLength = Math.Min(pin.Length, MaximumPinLength);
                byte[] bytes = new byte[12 + MaximumPinLength];

                Buffer.BlockCopy(BitConverter.GetBytes(DeviceAddress), 0, bytes, 0, 4);
                Buffer.BlockCopy(BitConverter.GetBytes((uint)Status), 0, bytes, 4, 4);
                Buffer.BlockCopy(BitConverter.GetBytes((uint)pinLength), 0, bytes, 8, 4);
                Buffer.BlockCopy(pin, 0, bytes, 12, pinLength);
                return bytes;
            }
        }
    }

    /// <summary>
    /// The host's part of a numeric association: its name, language and random number. GetBytes
    /// gives the wire form: address, status, language, the 32 random bytes, the name length and
    /// the UTF-8 name of at most 64 bytes.
    /// </summary>
    internal struct WUSBHostPALNumericAssociationRequestData_t
    {
        public enum NumericAssociationRequestDataStatus : uint
        {
            Success = 0,
            Failure = 1,
        }

        public const int MaximumHostFriendlyNameLength = 64;

        public string HostFriendlyName;
        public NumericAssociationRequestDataStatus Status;
        public uint LanguageID;
        public uint DeviceAddress;
        public WUSB_NumericAssociationRandomNumber_t RandomNumber;

        /// <summary>
        /// Bytes of the UTF-8 host name that are sent, at most MaximumHostFriendlyNameLength.
        /// </summary>
        public int HostFriendlyNameLength
        {
            get { return Math.Min(Encoding.UTF8.GetByteCount(HostFriendlyName ?? string.Empty), MaximumHostFriendlyNameLength); }
        }

        public byte[] GetBytes()
        {
            byte[] name = Encoding.UTF8.GetBytes(HostFriendlyName ?? string.Empty);
            byte[] random = RandomNumber.Bytes;
            int nameLength = HostFriendlyNameLength;
            byte[] bytes = new byte[16 + random.Length + MaximumHostFriendlyNameLength];

            Buffer.BlockCopy(BitConverter.GetBytes(DeviceAddress), 0, bytes, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((uint)Status), 0, bytes, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(LanguageID), 0, bytes, 8, 4);
            Buffer.BlockCopy(random, 0, bytes, 12, random.Length);
            Buffer.BlockCopy(BitConverter.GetBytes((uint)nameLength), 0, bytes, 12 + random.Length, 4);
            Buffer.BlockCopy(name, 0, bytes, 16 + random.Length, nameLength);
            return bytes;
        }
    }

    /// <summary>
    /// Answer to the extra device information query: the PDO the device was enumerated under.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WUSBHostPALQueryExtraDeviceInformationData_t
    {
        public uint DeviceAddress;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Pdo;
    }

    /// <summary>
    /// The host's 256-bit random number for numeric association; the fixed test vector replaces
    /// it when asked for.
    /// </summary>
    internal struct WUSB_NumericAssociationRandomNumber_t
    {
        public const int SizeOf = 32;

        private byte[] _bytes;

        public byte[] Bytes
        {
            get { return _bytes ?? new byte[SizeOf]; }
        }

        public void Initialize(bool useTestVector)
        {
            _bytes = new byte[SizeOf];
            if (useTestVector)
            {
                Buffer.BlockCopy(WirelessUSBPAL.RandomTestVector, 0, _bytes, 0, SizeOf);
            }
            else
            {
                RandomNumberGenerator.Create().GetBytes(_bytes);
            }
        }

        public override string ToString()
        {
            return BitConverter.ToString(Bytes);
        }
    }

    /// <summary>
    /// How many pre-paired devices the radio controller holds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WUSB_PREPAIR_CDID_INFORMATION
    {
        public byte Valid;
        public UIntPtr ListCount;
    }
}
