using System;
using System.Runtime.InteropServices;
using Valdano.Wireless.API.Ultrawideband;

namespace Valdano.Wireless.SDK.Ultrawideband
{
    /// <summary>
    /// Starts every URC event. The URC uses legacy sizing: EventDataSize counts the payload after
    /// this 8-byte header, so one event takes SizeOf + EventDataSize bytes of the wait buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct URC_MONITOR_EVENT_HEADER
    {
        public UrcMonitorEventCode EventType;
        public uint EventDataSize;

        public static readonly int SizeOf = Marshal.SizeOf(typeof(URC_MONITOR_EVENT_HEADER));
    }

    /// <summary>
    /// The answer to IOCTL_URC_QUERY_FIRMWARE_VERSION, delivered as event 0x22. A RequestResult
    /// of zero means the version fields are valid.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct URC_EventFirmwareVersion_t
    {
        public URC_MONITOR_EVENT_HEADER EventHeader;
        public uint RequestResult;
        public VALDANO_FIRMWARE_VERSION Version;

        public bool WasRequestSuccessful
        {
            get { return RequestResult == 0; }
        }

        /// <summary>
        /// "&lt;string&gt;(Major.Minor.Revision)", the form the PAL firmware versions use.
        /// </summary>
        public string FirmwareVersion
        {
            get { return string.Format("{0}({1}.{2}.{3})", Version.String, Version.Major, Version.Minor, Version.Revision); }
        }
    }

    /// <summary>
    /// The answer to IOCTL_URC_QUERY_PAL_INFORMATION for one registered PAL; Size is set before
    /// the query.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct URC_PALINFORMATION
    {
        public uint Size;
        public uint PALIdentifier;
        public PalType PALType;
        public uint MinimumNumberMAS;

        public void Initalize()
        {
            Size = (uint)Marshal.SizeOf(typeof(URC_PALINFORMATION));
        }
    }

    /// <summary>
    /// Which application-specific IEs the URC reports in scan results: those of ASIESpecifier,
    /// from any address unless IgnoreAddress is set.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct URC_SetASIENotificationMask
    {
        [MarshalAs(UnmanagedType.U1)]
        public bool FilterEnabled;
        [MarshalAs(UnmanagedType.U1)]
        public bool IgnoreAddress;
        public ushort ASIESpecifier;
        public ushort FilterAttributes;
    }

    /// <summary>
    /// Turns URC notifications on or off by mask.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct URC_SetNotificationMask_t
    {
        [Flags]
        public enum UrcNotificationMask : uint
        {
            None = 0x0000,
            BEACON_SIZE_CHANGE = 0x0001,
        }

        public bool MaskEnabled;
        public UrcNotificationMask NotificationMask;
    }

    /// <summary>
    /// The radio control event block that starts a vendor-specific event: type, command and the
    /// context of the command it answers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct UrcVendorSpecificEventHeader
    {
        public UrcVendorSpecificCommandReturnType bCommandType;
        public UrcVendorSpecificCommand wCommand;
        public byte bCommandContext;
    }

    /// <summary>
    /// A vendor-specific radio control command; Data holds up to 512 bytes of payload.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct T_S_VENDOR_SPECIFIC_COMMAND
    {
        public UrcVendorSpecificCommandReturnType bCommandType;
        public UrcVendorSpecificCommand wCommand;
        public byte bCommandContext;
        public ushort CommandLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
        public byte[] Data;
    }

    /// <summary>
    /// Event 0x21: the answer to a vendor-specific command. For general RET commands the
    /// confirmation carries the returned bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct T_S_VENDOR_SPECIFIC_EVENT
    {
        public URC_MONITOR_EVENT_HEADER EventHeader;
        public UrcVendorSpecificEventHeader VendorSpecificEventHeader;
        public DC_Ret_Cfm Confirmation;
    }

    /// <summary>
    /// The MAC capabilities a radio reports.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MacCapabilityBitmap
    {
        public uint Capabilities;

        public override string ToString()
        {
            return string.Format("0x{0:X8}", Capabilities);
        }
    }

    /// <summary>
    /// The PHY capabilities a radio reports: its data rates and band groups.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PhyCapabilityBitmap
    {
        public PhyDataRates SupportedDataRates;
        public UwbBandGroups SupportedBandGroups;
        public ushort Reserved;

        public override string ToString()
        {
            return string.Format("{0} - {1}", SupportedDataRates, SupportedBandGroups);
        }
    }
}
