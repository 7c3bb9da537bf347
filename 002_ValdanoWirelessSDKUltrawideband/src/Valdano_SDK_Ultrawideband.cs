using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.Core;
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
namespace Valdano.Wireless.SDK.Ultrawideband
{
    using ElfToAlf;
    #region Structs
    /// <summary>
    /// Matches the Windows HID attribute block; Size must be set to the marshalled size of this
    /// struct before the native call, or the call is rejected.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct HIDD_ATTRIBUTES
    {
        public uint Size;
        public ushort VendorID;
        public ushort ProductID;
        public ushort VersionNumber;
    }
    /// <summary>
    /// Field order and widths follow the Windows HID capability block; the 17 reserved words keep
    /// the later counts at their native offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct HIDP_CAPS
    {
        public UInt16 Usage;
        public UInt16 UsagePage;
        public UInt16 InputReportByteLength;
        public UInt16 OutputReportByteLength;
        public UInt16 FeatureReportByteLength;
        /// <summary>
        /// SizeConst must stay 17, because changing it shifts every count field below it.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        public UInt16[] Reserved;
        public UInt16 NumberLinkCollectionNodes;
        public UInt16 NumberInputButtonCaps;
        public UInt16 NumberInputValueCaps;
        public UInt16 NumberInputDataIndices;
        public UInt16 NumberOutputButtonCaps;
        public UInt16 NumberOutputValueCaps;
        public UInt16 NumberOutputDataIndices;
        public UInt16 NumberFeatureButtonCaps;
        public UInt16 NumberFeatureValueCaps;
        public UInt16 NumberFeatureDataIndices;
    }
    /// <summary>
    /// Pack 1 keeps the payload directly after the 4-byte length, so the struct marshals to 4 + 512
    /// = 516 bytes with no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    unsafe struct DC_Ret_Cfm
    {
        /// <summary>
        /// Only the first u32RetDataLength bytes of RET_cfm_data hold data; the rest of the
        /// 512-byte buffer is left over.
        /// </summary>
        public uint u32RetDataLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4 * 128)]
        public byte[] RET_cfm_data;
    }
    /// <summary>
    /// With Pack 1 the layout is four 16-bit fields (8 bytes) followed by a 32-character inline
    /// string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct VALDANO_FIRMWARE_VERSION
    {
        public const int FIRMWARE_VERSION_STRING_SIZE = 32;
        public UInt16 Major;
        public UInt16 Minor;
        public UInt16 Revision;
        public UInt16 Reserved;
        /// <summary>
        /// ByValTStr truncates longer text to fit the 32 characters, and the last character is
        /// reserved for the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string String;
    }
    /// <summary>
    /// Region byte, mains byte and 16-bit reserved field make a 4-byte block with no padding under
    /// Pack 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct URC_GetRegionCode_t
    {
        public WiMediaRegionCodes RegionCode;
        public byte Mains;
        public UInt16 Reserved;
    }
    /// <summary>
    /// Same 4-byte layout as the get form, so one value can be read back and sent again unchanged.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct URC_SetRegionCode_t
    {
        public WiMediaRegionCodes RegionCode;
        public byte Mains;
        public UInt16 Reserved;
    }
    /// <summary>
    /// The mode and band are both 32-bit, which gives an 8-byte command.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    unsafe struct URC_DAA_Command_t
    {
        public enum DaaCommandEnum : uint
        {
            URC_DAA_MODE_ACTIVE = 0x00,
            URC_DAA_MODE_DISABLED = 0x01,
        }
        public DaaCommandEnum Mode;
        public uint Band;
    }
    /// <summary>
    /// Fixed 256-byte output buffer; the marshaller always copies the full 0x100 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct URC_DAA_Command_Output_t
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 0x100)]
        public byte[] Data;
    }
    /// <summary>
    /// There is no StructLayout attribute, so the default sequential layout applies; the single
    /// 32-bit field has no padding either way.
    /// </summary>
    unsafe struct URC_PassThroughMode_t
    {
        public enum PassThroughMode : uint
        {
            URC_PASS_THROUGH_MODE_DISABLED = 0x00,
            URC_PASS_THROUGH_MODE_ENABLED = 0x01,
        }
        public PassThroughMode Mode;
    }
    struct URC_ChannelChange_t
    {
        public uint Channel;
        public uint CountDown;
    }
    /// <summary>
    /// The two 16-bit counters wrap at 65535.
    /// </summary>
    unsafe struct URC_ScanPacketEvents_t
    {
        public UInt16 TotalFramesRecieved;
        public UInt16 GoodFramesRecieved;
    }
    #endregion
    /// <summary>
    /// This interface defines members a hardware link should have.
    /// </summary>
    interface IHardware
    {
        bool SetDevicePath(string devicePath);
        void Open(uint ioctlWaitEvent, bool useWaitEvent);
        void Close();
        void CloseDriver(bool unregister);
        bool IsOpen { get; }
        string DevicePath { get; }
        IntPtr DeviceHandle { get; }
    };
    /// <summary>
    /// Address information flags
    /// </summary>
    [Flags]
    enum AddressInfo : uint
    {
        None = 0x00000000,
        MAC_ADDRESS = 0x00000001,
        DEVICE_ADDRESS = 0x00000002,
        FROM_DEVICE = 0x00000004,
    }
    /// <summary>
    /// Pack 1 keeps the five 16-bit MAC header fields contiguous, 10 bytes in total.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct MAC_Header_t
    {
        public UInt16 FrameControl;
        public UInt16 DestAddr;
        public UInt16 SrcAddr;
        public UInt16 SequenceControl;
        public UInt16 AccessInformation;
    }
    /// <summary>
    /// Holds channel information.
    /// </summary>
    struct URC_CHANNELINFORMATION
    {
        public uint Channel;
    }
    /// <summary>
    /// Scanning state.
    /// </summary>
    enum ScanningState : uint
    {
        ScanOnly = 0,
        OutsideBeaconPeriod = 1,
        WhileInactive = 2,
        Disabled = 3,
        Invalid = 0xff,
    }
    /// <summary>
    /// This structure defines the scanning state.
    /// </summary>
    struct URC_SCANSTATE
    {
        public uint Channel;
        public ScanningState ScanState;
    }
    /// <summary>
    /// Define URC impulse-radio Monitor Event codes
    /// </summary>
    enum UrcMonitorEventCode : uint
    {
        InvalidType = 0,
        AddressChange = 1,
        AddressRequest = 2,
        RadioState = 3,
        ScanStatus = 4,
        BeaconState = 5,
        PalRegistration = 6,
        PalUnRegister = 7,
        BeaconRequestState = 8,
        AsProbeIEResponse = 9,
        ScanResult = 10,
        IeData = 11,
        BandwidthAllocationFailure = 12,
        InsufficientBufferSpace = 13,
        LicenseDataFailure = 14,
        TxPowerLevel = 15,
        URC_EVENT_TYPE_PASS_THROUGH_STATE = 0x20,
        URC_EVENT_TYPE_VENDOR_SPECIFIC = 0x21,
        URC_EVENT_TYPE_FIRMWARE_VERSION = 0x22,
        URC_EVENT_TYPE_MAS_CHANGED = 0x23,
        URC_EVENT_TYPE_CHANNEL_CHANGE = 0x24
    }
    /// <summary>
    /// Each event struct begins with the common monitor header, so a received buffer can be read as
    /// the header first and then cast by its event code.
    /// </summary>
    struct URC_EventChangeChannel_t
    {
        public URC_MONITOR_EVENT_HEADER EventHeader;
        public uint RequestResult;
    }
    /// <summary>
    /// Holds available bandwidth change information.
    /// </summary>
    struct URC_MASCHANGED_EVENT_HEADER
    {
        public URC_MONITOR_EVENT_HEADER EventHeader;
        public uint CurrentMas;
        public uint PreviousMas;
        public uint MasAvailable;
    }
    /// <summary>
    /// Holds address change information.
    /// </summary>
    struct URC_ADDRESS_CHANGE_EVENT_HEADER
    {
        public URC_MONITOR_EVENT_HEADER header;
        public URC_ADDRESSINFORMATION addressinfo;
        public uint result;
    }
    /// <summary>
    /// Holds address request information.
    /// </summary>
    struct URC_ADDRESS_REQUEST_EVENT_HEADER
    {
        public URC_MONITOR_EVENT_HEADER header;
        public URC_ADDRESSINFORMATION addressinfo;
        public uint result;
    }
    /// <summary>
    /// Holds radio state information.
    /// </summary>
    unsafe struct URC_RADIOSTATE_EVENT_HEADER
    {
        /// <summary>
        /// RequestResult has the RadioMode type, the same as the state field.
        /// </summary>
        public URC_MONITOR_EVENT_HEADER EventHeader;
        public RadioMode RadioState;
        public RadioMode RequestResult;
    }
    struct URC_RADIOMODE
    {
        public RadioMode Mode;
    }
    /// <summary>
    /// Holds scan state information.
    /// </summary>
    struct URC_SCANSTATUS_EVENT_HEADER
    {
        public URC_MONITOR_EVENT_HEADER EventHeader;
        public ScanningState ScanState;
        public uint ScanChannel;
        public ScanningState RequestedState;
        public uint RequestResult;
    }
    /// <summary>
    /// Holds beacon state information.
    /// </summary>
    unsafe struct URC_BEACONSTATE_EVENT_HEADER
    {
        public URC_MONITOR_EVENT_HEADER EventHeader;
        public BeaconState BeaconState;
        public BeaconState RequestResult;
    }
    struct URC_BEACONREQUESTSTATE_EVENT_HEADER
    {
        public URC_MONITOR_EVENT_HEADER EventHeader;
        public BeaconRequestState RequestState;
        public enum BeaconRequestState : uint
        {
            Stop = 0x00,
            Start = 0x01
        }
    }
    /// <summary>
    /// Holds PAL I/F registration information.
    /// </summary>
    unsafe struct URC_PALREGISTRATION_EVENT_HEADER
    {
        /// <summary>
        /// The channel restriction field is 5 inline bytes; it needs a marshalled copy, because its
        /// layout is not blittable.
        /// </summary>
        public URC_MONITOR_EVENT_HEADER EventHeader;
        public uint PALIdentifier;
        public uint MinimumNumberMAS;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public byte[] ChannelRestrictions;
    }
    /// <summary>
    /// Holds PAL I/F unregistration information.
    /// </summary>
    struct URC_PALUNREGISTER_EVENT_HEADER
    {
        public URC_MONITOR_EVENT_HEADER EventHeader;
        public uint PALIdentifier;
    }
    /// <summary>
    /// PALIdentifierList holds at most 5 entries; NumberPALs says how many of them are valid.
    /// </summary>
    struct URC_QUERYREGISTEREDPALS
    {
        public uint NumberPALs;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public uint[] PALIdentifierList;
    }
    /// <summary>
    /// Holds Beacon Mode information.
    /// </summary>
    struct URC_QUERYBEACONMODE
    {
        public BeaconMode Mode;
        public BeaconState State;
    }
    struct URC_SETBEACONMODE
    {
        public BeaconMode Mode;
    }
    struct URC_QUERYBANDWIDTHPARAMETERS
    {
        public uint PALIdentifier;
        public uint MinimumNumberMAS;
        public uint MaximumNumberMAS;
    }
    struct URC_SETBANDWIDTHPARAMETERS
    {
        public uint PALIdentifier;
        public uint MaximumNumberMAS;
    }
    /// <summary>
    /// Holds MAS scan event information.
    /// </summary>
    unsafe struct URC_SCANRESULT_EVENT_HEADER
    {
        /// <summary>
        /// Only the first BeaconInfoLength bytes of the 512-byte beaconInfo array are meaningful.
        /// </summary>
        public URC_MONITOR_EVENT_HEADER EventHeader;
        public uint ChannelNumber;
        public uint SuperframeTimeCounter;
        public uint BeaconType;
        public uint LQI;
        public uint RSSI;
        public uint DeviceAddress;
        public uint BeaconInfoLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128 * 4)]
        public byte[] beaconInfo;
    }
    /// <summary>
    /// This structure holds information regarding the inaccessible bandwidth of a peer device.
    /// </summary>
    unsafe struct URC_BANDWIDTHALLOCATIONFAILURE_EVENT_HEADER
    {
        /// <summary>
        /// Monitor event information.
        /// </summary>
        public URC_MONITOR_EVENT_HEADER EventHeader;
        /// <summary>
        /// Required MAS allocation.
        /// </summary>
        public uint MAS_Required;
        /// <summary>
        /// Available MAS allocation.
        /// </summary>
        public uint MAS_Available;
    }
    struct URC_ERRORINSUFFICIENTBUFFER_EVENT_HEADER
    {
        public URC_MONITOR_EVENT_HEADER EventHeader;
        public uint EventBufferSizeRequired;
    }
    /// <summary>
    /// RequestResult and CurrentTxPowerLevel are private and nothing here assigns them, so they are
    /// filled only by marshalling.
    /// </summary>
    unsafe struct URC_TXPOWERLEVEL_EVENT_HEADER
    {
        public URC_MONITOR_EVENT_HEADER EventHeader;
        uint RequestResult;
        byte CurrentTxPowerLevel;
    }
    /// <summary>
    /// This structure holds information regarding information elements.
    /// </summary>
    unsafe struct URC_IEDATA_EVENT_HEADER
    {
        /// <summary>
        /// Monitor event information.
        /// </summary>
        URC_MONITOR_EVENT_HEADER EventHeader;
        /// <summary>
        /// Requested information element data string.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] IEData;

    }

    /// <summary>
    /// Same layout as the IE data event; only the event code tells the two apart.
    /// </summary>
    struct URC_ASPROBEIE_EVENT_HEADER
    {
        public URC_MONITOR_EVENT_HEADER EventHeader;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] IEData;
    }

    /// <summary>
    /// License types supported.
    /// </summary>
    enum LicenseTypes : uint
    {
        /// <summary>
        /// MAC license.
        /// </summary>
        MAC = 0,
        /// <summary>
        /// PHY license.
        /// </summary>
        PHY = 1,
        /// <summary>
        /// MAC and PHY license.
        /// </summary>
        MAC_PHY = 2,
        /// <summary>
        /// WHCI license.
        /// </summary>
        WHCI = 3,
        /// <summary>
        /// WLP license.
        /// </summary>
        WLP = 4,
        /// <summary>
        /// Bluetooth 3.0 license.
        /// </summary>
        BLUETOOTH_3_0 = 5,
    }
    /// <summary>
    /// Size is the first field, so a receiver can check the struct version by its length.
    /// </summary>
    struct URC_INFORMATION
    {
        public uint Size;
        public PhysicalDeviceType DeviceType;
        public PhysicalBusType BusType;
        public UInt16 VendorID;
        public UInt16 DeviceID;
        public UInt16 MajorVersion;
        public UInt16 MinorVersion;
        public MacCapabilityBitmap MACCapabilities;
        public PhyCapabilityBitmap PHYCapabilities;
    }
    /// <summary>
    /// Flags say which of DeviceAddress and MacAddress are meaningful, and FROM_DEVICE marks values
    /// read back from the hardware.
    /// </summary>
    struct URC_ADDRESSINFORMATION
    {
        public AddressInfo Flags;
        public UInt32 DeviceAddress;
        public MacAddress MacAddress;
    }
    struct URC_QueryFirmwareVersion_t
    {
        public QueryFirmwareInstanceId Instance;
    }

    /// <summary>
    /// There is no Pack attribute, so default alignment puts a pad byte after valid; a native peer
    /// must use the same padding.
    /// </summary>
    struct URC_FIRMWARE_REVISION_INFO
    {
        public byte valid;
        public UInt16 version;
        public UInt16 subversion;
        public UInt16 buildNumber;
    }

    /// <summary>
    /// This enum specifies the available instance IDs for the URC Query Device Firmware Version command.
    /// </summary>
    enum QueryFirmwareInstanceId : uint
    {
        URC_QUERY_FIRMWARE_VERSION_OPERATIONAL = 0x01,
        URC_QUERY_FIRMWARE_VERSION_AUXILIARY = 0x02,
        URC_QUERY_FIRMWARE_VERSION_BOOTMANAGER = 0x03,
        URC_QUERY_FIRMWARE_VERSION_RET = 0x04,
    }
    /// <summary>
    /// This enum specifies the available instance IDs for the PAL Query Device Firmware Version command.
    /// </summary>
    enum QueryPalFirmwareInstanceId : uint
    {
        PAL_QUERY_FIRMWARE_VERSION_OPERATIONAL = 0x01,
        PAL_QUERY_FIRMWARE_VERSION_AUXILIARY = 0x02,
        PAL_QUERY_FIRMWARE_VERSION_BOOTMANAGER = 0x03,
        PAL_QUERY_FIRMWARE_VERSION_RET = 0x04,
        PAL_QUERY_FIRMWARE_VERSION_MCU = 0x05,

    }
    /// <summary>
    /// These values are type bytes sent with vendor commands; they are not sequential, so set them
    /// explicitly.
    /// </summary>
    enum UrcVendorSpecificCommandReturnType : byte
    {
        /// <summary>
        /// The return command is meant for the general RET command pipe.
        /// </summary>
        URC_CMD_TYPE_VENDOR_VALDANO_RET = 0xf0,
        /// <summary>
        /// The return command is a Vendor Specific Command.
        /// </summary>
        URC_CMD_TYPE_VENDOR_SPECIFIC_GENERAL_COMMAND = 0xf7,
        /// <summary>
        /// The return command is a Vendor Specific System State Command.
        /// </summary>
        URC_CMD_TYPE_VENDOR_SPECIFIC_SS1 = 0xfd,
        /// <summary>
        /// The return command is a version for a vendor specific command.
        /// </summary>
        URC_CMD_TYPE_VENDOR_SPECIFIC_VERSION = 0xfe,
        URC_CMD_TYPE_VENDOR_VALDANO = 0xfa
    }
    /// <summary>
    /// The CAA value 0xf704 carries the general command type 0xf7 in its high byte.
    /// </summary>
    enum UrcVendorSpecificCommand : ushort
    {
        URC_COMMAND_GENERAL_RET = 0x0001,
        URC_COMMAND_CAA = 0xf704
    }
    /// <summary>
    /// WiMedia region code values.
    /// </summary>
    enum WiMediaRegionCodes : byte
    {
        Unknown = 0x00,
        FCC = 0x01,
        Europe = 0x02,
        Japan = 0x03,
        Korea = 0x04,
        China = 0x05,
        Russia = 0x06,
    }
    /// <summary>
    /// Returned error codes.
    /// </summary>
    enum WUSBErrorCode
    {
        /// <summary>
        /// No errors.
        /// </summary>
        Success = 0,
        /// <summary>
        /// Generic error.
        /// </summary>
        Error = 1,
        /// <summary>
        /// Not open.
        /// </summary>
        NotOpen = 2,
        /// <summary>
        /// Invalid parameter type.
        /// </summary>
        InvalidParameter = 3,
        /// <summary>
        /// Access denied.
        /// </summary>
        AccessDenied = 4,
    }
    /// <summary>
    /// Defines PAL type IDs.
    /// </summary>
    enum PalType : uint
    {
        PAL_TYPE_WIRELESS_USB_HOST = 0x00000001,
        PAL_TYPE_WIRELESS_LINK_LEVEL_PROTOCOL = 0x00000002,
        PAL_TYPE_BLUETOOTH = 0x00000003,
        PAL_TYPE_1394 = 0x00000004,
        PAL_TYPE_UNKNOWN = 0x0000FFFF
    }
    /// <summary>
    /// This enum holds possible service interval lengths.
    /// </summary>
    enum PalServiceInterval : int
    {
        /// <summary>
        /// Defines that the service interval is 256 MAS slots.
        /// </summary>
        AllZones = 0,
        /// <summary>
        /// Defines that the service interval is 255 MAS slots (zones 1-15).
        /// </summary>
        AllZoneExceptZero,
        /// <summary>
        /// Defines that the service interval is 128 MAS slots (zones 0 and 8).
        /// </summary>
        TwoZones = 2,
        /// <summary>
        /// Defines that the service interval is 64 MAS slots (zones 0, 4, 8 and 12).
        /// </summary>
        FourZones = 4,
        /// <summary>
        /// Defines that the service interval is 32 MAS slots (zones 0, 2, 4, 6, 8, 10, 12 and 14).
        /// </summary>
        EightZones = 8,
        /// <summary>
        /// Defines that the service interval is one MAS slot (all zones).
        /// </summary>
        SixteenZones = 16,
    }
    /// <summary>
    /// This structure holds bandwidth parameter information.
    /// </summary>
    struct PALBandwidth_t
    {
        /// <summary>
        /// Service interval, in MAS slots, of the allocation.
        /// </summary>
        public UInt32 ServiceInterval;
        /// <summary>
        /// Number of MAS slots per superframe being requested within the service interval.
        /// </summary>
        public UInt32 NumberMAS;
    }
    /// <summary>
    /// The three pairs give the minimum, maximum and current allocation, each as a service interval
    /// plus a MAS count.
    /// </summary>
    struct PAL_BANDWIDTHPARAMETERS
    {
        public PALBandwidth_t MinimumBandwidth;
        public PALBandwidth_t MaximumBandwidth;
        public PALBandwidth_t CurrentBandwidth;
    }
    /// <summary>
    /// This structure holds PAL statistic information.
    /// </summary>
    struct PAL_BANDWIDTHSTATISTICS
    {
        /// <summary>
        /// Size of the statistics data structure.
        /// </summary>
        public UInt32 Size;
        /// <summary>
        /// Total number of bytes of service data transferred.
        /// </summary>
        public UInt64 TotalBytesTransferred;
        /// <summary>
        /// Total number of bytes of service data sent.
        /// </summary>
        public UInt64 TotalBytesSent;
        /// <summary>
        /// Total number of bytes of service data received.
        /// </summary>
        public UInt64 TotalBytesReceived;
    }
    struct PAL_DISCONNECTDEVICEDATA
    {
        public UInt32 DeviceAddress;
        public UInt32 Reason;
    }
    struct PAL_QueryFirmwareVersion_t
    {
        public QueryPalFirmwareInstanceId Instance;
    }

    struct PAL_ENABLEPAL
    {
        public UInt32 Enable;
    }
    /// <summary>
    /// Defines URC Event IDs for PALs.
    /// </summary>
    enum PalMonitorEventCode : uint
    {
        /// <summary>
        /// This event is sent when the PAL is active.
        /// </summary>
        PAL_EVENT_TYPE_PAL_ACTIVE = 0x00000001,
        PAL_EVENT_TYPE_EVENT_ERROR_INSUFFICIENT_BUFFER = 0x00000002,
        PAL_EVENT_TYPE_PAL_ERROR = 0x00000003,
    }
    struct PALEventPALActiveEvent_t
    {
        public PALEventDataHeader_t EventHeader;
        public PalActiveStateEnum ActiveState;
        public enum PalActiveStateEnum : uint
        {
            Disabled = 0,
            Enabled = 1
        }
    }
    struct PALEventErrorInsufficientBufferEvent_t
    {
        public PALEventDataHeader_t EventHeader;
        public uint EventType;
        /// <summary>
        /// This is a byte count the caller must provide before the event can be delivered.
        /// </summary>
        public uint EventBufferSizeRequired;/* Number of Byte required */
    }
    /// <summary>
    /// These values are not in ascending order; each is a fixed information element ID, so do not
    /// renumber them.
    /// </summary>
    enum ValdanoAsieTypes : byte
    {
        VALDANO_ASIE_WUSB_CAPABILITIES_IE_ID = 0x00,
        VALDANO_ASIE_WUSB_DEVICE_VERSION_ID = 0x03,
        VALDANO_ASIE_WUSB_HOST_CONNECT_CONNECT_IE_ID = 0x22,
        VALDANO_ASIE_WUSB_DEVICE_INFORMATION_ID = 0x80,
        VALDANO_ASIE_WUSB_DEVICE_TYPE_ID = 0x60,
        VALDANO_ASIE_MULTIPLE_RADIO_ID = 0xa0
    }
    enum ChannelType : UInt16
    {
        /// <summary>
        /// TFI accesses the ping-pong flash
        /// </summary>
        TFI = 0,
        /// <summary>
        /// FFI is the normal mode
        /// </summary>
        FFI = 1,
    }
    /// <summary>
    /// Structure containing layout of WI Media DRP Availability IE allocation information.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct WIMEDIA_DRP_IE_ALLOCATION
    {
        /// <summary>
        /// Bitmap of allocated zones.
        /// </summary>
        public UInt16 ZoneBitmap;
        /// <summary>
        /// Pattern of MAS slots within the zone(s).
        /// </summary>
        public UInt16 MASBitmap;
    }
    /// <summary>
    /// Enum containing PAL server events.
    /// </summary>
    enum UltrawidebandRadioServerEvents : int
    {
        Invalid = 0,
        MasChanged = 1,
        RadioDisabled = 2,
        RadioEnabled = 3,
        RadioPreInitialize = 4,
        RadioInitialized = 5,
        RadioClosed = 6,
        NoAcPower = 7,
        RadioUpdate = 8,
        LqiRssiUpdate = 9,
        ValdanoBeaconRecieved = 10,
    }
    /// <summary>
    /// USB Standard Configuration Descriptor structure
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    unsafe struct UsbConfigurationDescriptor
    {
        /// <summary>
        /// Common USB descriptor header with length and descriptor type
        /// </summary>
        public UsbCommonDescriptor header;
        /// <summary>
        /// Total length of data returned for this configuration, including total length of all interface and descriptors
        /// </summary>
        public UInt16 wTotalLength;
        /// <summary>
        /// Number of interfaces supported by the configuration
        /// </summary>
        public byte bNumInterfaces;
        /// <summary>
        /// Value used by SetConfiguration() to select the configuration
        /// </summary>
        public byte bConfigurationValue;
        /// <summary>
        /// Index of a string descriptor containing the configuration name
        /// </summary>
        public byte iConfiguration;
        /// <summary>
        /// Bitmapped attribute bits describing the configuration
        /// </summary>
        public byte bmAttributes;
        /// <summary>
        /// Maximum current draw in 2mA units
        /// </summary>
        public byte bMaxPower;
    }
    /// <summary>
    /// USB Standard Interface Descriptor structure
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    unsafe struct UsbInterfaceDescriptor
    {
        /// <summary>
        /// Common USB descriptor header with length and descriptor type
        /// </summary>
        public UsbCommonDescriptor header;
        /// <summary>
        /// Interface number, counts from zero to number of available interfaces
        /// </summary>
        public byte bInterfaceNumber;
        /// <summary>
        /// Alternate setting number, alternate firmware configurations that may be selected with SetInterface()
        /// </summary>
        public byte bAlternateSetting;
        /// <summary>
        /// Number of endpoints this interface supports
        /// </summary>
        public byte bNumEndpoints;
        /// <summary>
        /// Device class specific to this interface, selects device class functions
        /// </summary>
        public UsbInterfaceClass bInterfaceClass;
        /// <summary>
        /// Further identifies the class functions this interface supports
        /// </summary>
        public byte bInterfaceSubClass;
        /// <summary>
        /// Further classifies the class functions this interface supports, class specific to bInterfaceClass
        /// </summary>
        public byte bInterfaceProtocol;
        /// <summary>
        /// Index of string descriptor for this interface
        /// </summary>
        public byte iInterface;
    }
}
