/*
 * Talks to an ultrawideband PAL driver through the inherited SendCommand, one IOCTL per operation,
 * and turns each driver result into a bool or a value while logging progress. When the device
 * handle opens, the PAL information query fills _palInfo; the device type it reports then drives
 * both PalDeviceType and the event sizing in UltrawidebandPalMonitorEventArgs. When the device is
 * opened, the operational and MCU firmware versions are read into fields that the version-string
 * properties format. The sequential-layout structs mirror the native argument blocks, and several
 * carry a Size field that must hold the marshaled length before the call.
 */
using System;
using System.Runtime.InteropServices;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Utility;
using Valdano.Utility.Helpers;

namespace Valdano.Wireless.SDK.Ultrawideband
{   
    /// <summary>
    /// Every wrapper treats only WUSBErrorCode.Success as success and returns false otherwise, so a
    /// false result never says why the call failed. The state kept here is filled in by the two
    /// open handlers, so the properties return default values until those handlers have run.
    /// </summary>
    internal abstract class UltrawidebandPAL : SimpleHardware
    {
        /// <summary>
        /// Set only by OnOpenedEvent, and never cleared once set.
        /// </summary>
        bool                _isValdano = false;
        /// <summary>
        /// Filled by the information query in OnOpenedHandleEvent; its DeviceType field backs
        /// PalDeviceType and so reaches every monitor event args object this class creates.
        /// </summary>
        PALInformation_t    _palInfo = new PALInformation_t();
        /// <summary>
        /// Both version structs start with a null versionString array, so before a successful query
        /// VersionString yields an empty string and the formatted properties give "(0.0.0)".
        /// </summary>
        PAL_FIRMWARE_VERSION _firmwareVersion = new PAL_FIRMWARE_VERSION();
        PAL_FIRMWARE_VERSION _mcuFirmwareVersion = new PAL_FIRMWARE_VERSION();

        public UltrawidebandPAL() : base() { }
        protected override MonitorEventArgs CreateMonitorEventArgs()
        {
            // The args get the device type as it stands when they are created, so args created
            // before the information query succeeds carry the default DeviceType of _palInfo.
            return new UltrawidebandPalMonitorEventArgs(PalDeviceType);
        }
        protected override void Dispose(bool isDisposing)
        {
            base.Dispose(isDisposing);
        }
        /// <summary>
        /// Runs the PAL information query and logs every field. A failed query or an exception is
        /// only logged, so opening always continues to the base handler.
        /// </summary>
        protected override void OnOpenedHandleEvent()
        {
            try
            {
                if (!PalQueryPalInformation(ref _palInfo))
                {
                    Logging.Add("UltrawidebandPAL.OnOpenedEvent: PalQueryPalInformation Failed", MessageLevel.None);
                }
                else
                {
                    Logging.Add(String.Format("PAL BusType               : {0}", _palInfo.BusType), MessageLevel.None);
                    Logging.Add(String.Format("PAL Capabilities          : {0}", _palInfo.Capabilities), MessageLevel.None);
                    Logging.Add(String.Format("PAL DeviceType            : {0}", _palInfo.DeviceType), MessageLevel.None);
                    Logging.Add(String.Format("PAL MajorVersion          : {0}", _palInfo.MajorVersion), MessageLevel.None);
                    Logging.Add(String.Format("PAL MinorVersion          : {0}", _palInfo.MinorVersion), MessageLevel.None);
                    Logging.Add(String.Format("PAL ManufacturerID        : {0}", _palInfo.ManufacturerID), MessageLevel.None);
                    Logging.Add(String.Format("PAL VendorID              : {0}", _palInfo.VendorID), MessageLevel.None);
                    Logging.Add(String.Format("PAL MinimumServiceInterval: {0}", _palInfo.MinimumServiceInterval), MessageLevel.None);
                    Logging.Add(String.Format("PAL PALType               : {0}", _palInfo.PALType), MessageLevel.None);
                    Logging.Add(String.Format("PAL PHYCapabilities       : {0}", _palInfo.PHYCapabilities), MessageLevel.None);
                    // BitConverter.ToString prints the five channel bytes as hyphen-separated hex
                    // pairs; a null array throws here and the catch below logs it.
                    Logging.Add(String.Format("PAL SupportedChannels     : {0}", BitConverter.ToString(_palInfo.SupportedChannels)), MessageLevel.None);
                    Logging.Add(String.Format("PAL Size                  : {0}", _palInfo.Size), MessageLevel.None);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            // Called outside the try so the base open sequence runs even when the query threw.
            base.OnOpenedHandleEvent();
        }
        protected override void OnOpenedEvent()
        {
            try
            {
                WaitForBufferedEventsToEmpty();
                
                // _isValdano turns true only when the operational firmware query succeeds. A
                // failed MCU query does not affect it.
                if (QueryFirmwareInformation(QueryPalFirmwareInstanceId.PAL_QUERY_FIRMWARE_VERSION_OPERATIONAL, ref _firmwareVersion))
                {
                    _isValdano = true;
                    Logging.Add(String.Format("PAL Firmware Version       : {0}.{1}.{2}", _firmwareVersion.Major, _firmwareVersion.Minor, _firmwareVersion.Revision), MessageLevel.None);
                    Logging.Add(String.Format("PAL Firmware VersionString : {0}", _firmwareVersion.VersionString), MessageLevel.None);
                }
                // The MCU query runs whether or not the operational query succeeded; if it fails,
                // _mcuFirmwareVersion keeps its earlier contents.
                if (QueryFirmwareInformation(QueryPalFirmwareInstanceId.PAL_QUERY_FIRMWARE_VERSION_MCU, ref _mcuFirmwareVersion))
                {
                    Logging.Add(String.Format("MCU Firmware Version       : {0}.{1}.{2}", _mcuFirmwareVersion.Major, _mcuFirmwareVersion.Minor, _mcuFirmwareVersion.Revision), MessageLevel.None);
                    Logging.Add(String.Format("MCU Firmware VersionString : {0}", _mcuFirmwareVersion.VersionString), MessageLevel.None);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            // As in the handle-open handler, the base handler runs after both queries no matter
            // how they ended.
            base.OnOpenedEvent();
        }

        /// <summary>
        /// Returns true only when the driver reports Success. Instance picks which firmware
        /// image is asked about.
        /// </summary>
        public bool QueryFirmwareInformation( QueryPalFirmwareInstanceId firmwareInstance, ref PAL_FIRMWARE_VERSION firmwareVersion )
        {
            // Instance is the only input field set; the driver writes its answer into the caller's
            // firmwareVersion through the ref output.
            PAL_QueryFirmwareVersion_t firmwareVersionArgs = new PAL_QueryFirmwareVersion_t();
            
            Logging.Add("Waiting to get PAL Firmware Information...");
            firmwareVersionArgs.Instance = firmwareInstance;
            if (SendCommand(UltrawidebandPALIoctls.IOCTL_PAL_QUERY_PAL_FIRMWARE_VERSION, firmwareVersionArgs, ref firmwareVersion) == WUSBErrorCode.Success)
            {
                Logging.Add("Waiting to get PAL Firmware Information... Completed");
                return true;
            }
            else
            {
                Logging.Add("Waiting to get PAL Firmware Information... FAILED", MessageLevel.Error);
            }

            return false;
        }
        /// <summary>
        /// Unlike the other queries, this one logs only on failure.
        /// </summary>
        internal bool GetBandwithParameters(ref PAL_BANDWIDTHPARAMETERS bandwidthParams)
        {
            if (SendCommand(UltrawidebandPALIoctls.IOCTL_PAL_QUERY_BANDWIDTH_PARAMETERS, ref bandwidthParams) == WUSBErrorCode.Success)
            {
                return true;
            }
            else
            {
                Logging.Add("Waiting to get PAL Bandwidth Parameters... FAILED", MessageLevel.Error);
            }

            return false;
        }
        internal bool GetBandwithStatistics(ref PAL_BANDWIDTHSTATISTICS bandwidthStats)
        {
            Logging.Add("Waiting to get PAL Bandwidth Statistics...");
            if (SendCommand(UltrawidebandPALIoctls.IOCTL_PAL_QUERY_BANDWIDTH_STATISTICS, ref bandwidthStats) == WUSBErrorCode.Success)
            {
                Logging.Add("Waiting to get PAL Bandwidth Statistics... Completed");
                return true;
            }
            else
            {
                Logging.Add("Waiting to get PAL Bandwidth Statistics... FAILED", MessageLevel.Error);
            }

            return false;
        }
        /// <summary>
        /// Widens the requested rate set before sending it. The 53 Mbps flag is always added, so
        /// the set is never empty. Then every defined enum value numerically below the highest flag
        /// is ORed in. For example, if the highest requested flag is the third-lowest defined
        /// value, the two lower values are added as well, while values above it are left out.
        /// </summary>
        internal bool SetPhyParameters(PhyDataRates rates)
        {
            PAL_PHYPARAMETERS phyParams = new PAL_PHYPARAMETERS();
            PhyDataRates maxBit = 0;

            rates |= PhyDataRates.FIFTYTHREE_3_MEGA_BITS_VALUE; // 53Mbps by default
            // The comparison below is numeric, so the ORing only fills in a contiguous run when
            // the enum's flags rise with their rate.
            maxBit = FlagsEnumHelper<PhyDataRates>.MaxFlagValue(rates);
            foreach( PhyDataRates rate in Enum.GetValues(typeof(PhyDataRates)))
            {
                if( rate < maxBit ) rates |= rate;
            }

            // Initialize also writes Size, which the driver receives along with the rates.
            phyParams.Initialize(rates);
            Logging.Add(String.Format("Waiting to set Phy Parameters: {0}...", rates));
            if (SendCommand(UltrawidebandPALIoctls.IOCTL_PAL_SET_PHY_PARAMETERS, phyParams) == WUSBErrorCode.Success)
            {
                Logging.Add("Waiting to set Phy Parameters... Completed");
                return true;
            }
            else
            {
                Logging.Add("Waiting to set Phy Parameters... FAILED", MessageLevel.Error);
            }

            return false;
        }
        /// <summary>
        /// phyRates is written only on success; on failure the caller's value is left unchanged.
        /// </summary>
        internal bool GetPhyParameters(ref PhyDataRates phyRates)
        {
            PAL_PHYPARAMETERS phyParams = new PAL_PHYPARAMETERS();

            Logging.Add("Waiting to get Phy Parameters...");
            if (SendCommand(UltrawidebandPALIoctls.IOCTL_PAL_QUERY_PHY_PARAMETERS, ref phyParams) == WUSBErrorCode.Success)
            {
                phyRates = phyParams.AllowablePHYRates;
                Logging.Add(String.Format("Waiting to get Phy Parameters... Completed: {0}", phyParams.AllowablePHYRates));
                return true;
            }
            else
            {
                Logging.Add("Waiting to get Phy Parameters... FAILED", MessageLevel.Error);
            }

            return false;
        }

        internal bool QueryPalChannelInformation(ref PAL_CHANNELINFORMATION channelInfo)
        {
            // Size is written before the send so the driver sees the marshaled length of the
            // struct; any other input fields the caller set are sent as they are.
            channelInfo.Size = (uint)PAL_CHANNELINFORMATION.SizeOf;

            Logging.Add("Waiting to get PAL Channel Information...");
            if (SendCommand(
                UltrawidebandPALIoctls.IOCTL_PAL_QUERY_CHANNEL_INFORMATION,
                ref channelInfo) == WUSBErrorCode.Success)
            {
                Logging.Add("Waiting to get PAL Channel Information... Completed");
                return true;
            }
            else
            {
                Logging.Add("Waiting to get PAL Channel Information... FAILED", MessageLevel.Error);
            }

            return false;
        }
        internal bool PalQueryPalInformation(ref PALInformation_t palInfo)
        {
            // The method sets Size itself, so callers do not need to.
            palInfo.Size = (uint)PALInformation_t.SizeOf; //Needs to be set by the caller

            Logging.Add("Waiting to get URC Pal Information...");
            if(SendCommand(
                UltrawidebandPALIoctls.IOCTL_PAL_QUERY_PAL_INFORMATION,
                ref palInfo) == WUSBErrorCode.Success)
            {
                Logging.Add("Waiting to get URC Pal Information... Completed");
                return true;
            }
            else
            {
                Logging.Add("Waiting to get URC Pal Information... FAILED", MessageLevel.Error);
            }

            return false;
        }
        /// <summary>
        /// The driver receives 1 for enable and 0 for disable; any other value is never sent.
        /// </summary>
        internal bool EnablePal(bool bEnabled)
        {
            PAL_ENABLEPAL enablePal = new PAL_ENABLEPAL();

            enablePal.Enable = bEnabled ? (uint)1 : (uint)0;
            if (bEnabled)
            {
                Logging.Add("Waiting to _ENABLE_ WUSB PAL...");
            }
            else
            {
                Logging.Add("Waiting to _DISABLE_ WUSB PAL...");
            }
            if (SendCommand(UltrawidebandPALIoctls.IOCTL_PAL_SET_PAL_ENABLE, enablePal) == WUSBErrorCode.Success)
            {
                Logging.Add("IOCTL_PAL_SET_PAL_ENABLE... Completed");
                return true;
            }
            else
            {
                Logging.Add("IOCTL_PAL_SET_PAL_ENABLE... FAILED", MessageLevel.Error);
            }

            return false;
        }

        /// <summary>
        /// Each read sends a fresh query to the driver rather than using cached state. A false
        /// result means either that the PAL is disabled or that the query failed; only the log
        /// tells the two apart.
        /// </summary>
        internal bool PalEnabled
        {
            get
            {
                PAL_ENABLEPAL enablePal = new PAL_ENABLEPAL();

                Logging.Add("Waiting to get URC PalEnabled...");
                if (SendCommand(UltrawidebandPALIoctls.IOCTL_PAL_QUERY_PAL_ENABLE, ref enablePal) == WUSBErrorCode.Success)
                {
                    Logging.Add(String.Format("Waiting to get URC PalEnabled: {0} ... Completed", enablePal.Enable));
                    // Any nonzero Enable counts as enabled.
                    return (enablePal.Enable != 0 ? true : false);
                }
                else
                {
                    Logging.Add("Waiting to get URC PalEnabled... FAILED", MessageLevel.Error);
                }

                return false;
            }
        }

        /// <summary>
        /// Marshals the struct into a 260-byte unmanaged buffer, which is 4 bytes of NameLength
        /// plus 128 UTF-16 characters. The same buffer carries the request in and the driver's
        /// reply out. On failure, or when the driver returns no bytes, RadioName is never read back
        /// and stays null, so null is returned.
        /// </summary>
        internal String GetRadioName()
        {
            PAL_RADIONAME radioNameParams = new PAL_RADIONAME();
            IntPtr radioName = IntPtr.Zero;
            UInt32 argsLength = 260; //PAL_RADIONAME_LEN
            UInt32 bytesReturned = 0;

            Logging.Add("Waiting to get URC RadioName...");

            radioNameParams.Initialize();

            try
            {
                radioName = Marshal.AllocHGlobal((int)argsLength);
                // The struct is copied in so that the driver sees NameLength, which Initialize
                // sets to the buffer size.
                Marshal.StructureToPtr(radioNameParams, radioName, true);

                if (SendCommand(
                    UltrawidebandPALIoctls.IOCTL_PAL_QUERY_UWB_RADIO_NAME,
                    radioName,
                    argsLength,
                    out bytesReturned) == WUSBErrorCode.Success && bytesReturned > 0)
                    {
                        // The reply is copied back only when the driver reports Success and at
                        // least one byte was returned.
                        radioNameParams = (PAL_RADIONAME)Marshal.PtrToStructure(radioName, typeof(PAL_RADIONAME));
                        Logging.Add(String.Format("Waiting to get URC RadioName: {0}... Completed", radioNameParams.RadioName));
                    }
            }
            finally
            {
                // The unmanaged buffer is freed on every path, including when SendCommand throws.
                if (radioName != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(radioName);
                }
                radioName = IntPtr.Zero;
            }

            return radioNameParams.RadioName;
        }
        //
        // PROPERTIES
        //

        public bool IsValdano
        {
            get
            {
                return _isValdano;
            }
        }
        public string MCUFirmwareVersionString
        {
            get
            {
                // Produces "VersionString(Major.Minor.Revision)"; for example, a version string
                // "v1" with fields 1, 2 and 3 gives "v1(1.2.3)".
                return String.Format("{0}({1}.{2}.{3})", _mcuFirmwareVersion.VersionString, _mcuFirmwareVersion.Major, 
                    _mcuFirmwareVersion.Minor, _mcuFirmwareVersion.Revision);
            }
        }
        public string FirmwareVersionString
        {
            get
            {
                return String.Format("{0}({1}.{2}.{3})", _firmwareVersion.VersionString, _firmwareVersion.Major, 
                    _firmwareVersion.Minor, _firmwareVersion.Revision);
            }
        }
        /// <summary>
        /// The setter overrides what the information query reported, and monitor args created
        /// afterwards use the new value.
        /// </summary>
        public PhysicalDeviceType PalDeviceType
        {
            get
            {
                return _palInfo.DeviceType;
            }
            set
            {
                _palInfo.DeviceType = value;
            }
        }
    }

    //
    // Definitions
    //  

    #region Raw Event Packet APIs

    //
    // Event Event Classes
    //
    internal class UltrawidebandPalMonitorEventArgs : MonitorEventArgs
    {
        /// <summary>
        /// Holds the raw bytes of one event, header included, copied during Parse; it stays null
        /// until a Parse succeeds.
        /// </summary>
        protected Byte[]  _eventBytes = null;
        public PALEventDataHeader_t  ArgsHeader = new  PALEventDataHeader_t();
        /// <summary>
        /// Chooses the sizing rule in Parse; the default UNKNOWN value selects the plain
        /// EventDataSize path.
        /// </summary>
        PhysicalDeviceType _parentDevType = PhysicalDeviceType.PAL_PHYSICAL_DEVICE_TYPE_UNKNOWN;

        /// <summary>
        /// Private so that every instance is given a parent device type.
        /// </summary>
        private UltrawidebandPalMonitorEventArgs() : base() { }
        public UltrawidebandPalMonitorEventArgs(PhysicalDeviceType parentDevType)
            : base()
        {
            _parentDevType = parentDevType;
        }
        /// <summary>
        /// For the active, insufficient-buffer and PAL-error event types the size field leaves out
        /// the header, so the header size is added here. For example, EventDataSize 12 plus the
        /// 8-byte header gives 20. Every other type uses EventDataSize unchanged.
        /// </summary>
        protected virtual UInt32 GetExpectedEventLength(ref PALEventDataHeader_t dataHeader)
        {
            switch ((PalMonitorEventCode)dataHeader.EventType)
            {
                case PalMonitorEventCode.PAL_EVENT_TYPE_PAL_ACTIVE:
                case PalMonitorEventCode.PAL_EVENT_TYPE_EVENT_ERROR_INSUFFICIENT_BUFFER:
                case PalMonitorEventCode.PAL_EVENT_TYPE_PAL_ERROR:
                    return (UInt32)((long)ArgsHeader.EventDataSize + PALEventDataHeader_t.SizeOf);
                default:
                    return ArgsHeader.EventDataSize;

            }
        }
        /// <summary>
        /// Reads one event starting at offset and returns the number of bytes it took, so that a
        /// caller can move on to the next event. It returns 0 when messageData is null, when the
        /// header does not fit, or when an exception is thrown and logged.
        /// </summary>
        internal override int Parse(Byte[] messageData, int offset)
        {
            int eventLength = 0;

            if (messageData != null)
            {
                try
                {
                    // The header has to fit before it is read, since its EventDataSize decides how
                    // many bytes to copy.
                    if ((messageData.Length - offset) >= PALEventDataHeader_t.SizeOf)
                    {
                        MarshalHelper.ByteArrayToObject(messageData, offset, ref ArgsHeader);

                        if (_parentDevType == PhysicalDeviceType.PAL_PDT_UWBRC)
                        {
                            // URC Adapter uses legacy sizing, so correct it here.
                            eventLength = (Int32)GetExpectedEventLength(ref ArgsHeader);
                        }
                        else
                        {
                            // Every other device type's EventDataSize is taken as the full length
                            // of the event, header included.
                            eventLength = (Int32)ArgsHeader.EventDataSize;
                        }

                        // When fewer bytes remain than the event length, nothing is copied.
                        if ((messageData.Length - offset) >= eventLength)
                        {
                            _eventBytes = new Byte[eventLength];
                            // The copy starts at offset, so _eventBytes begins with the header
                            // rather than with the payload.
                            Buffer.BlockCopy(messageData, offset, _eventBytes, 0, eventLength);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
            }

            return _eventBytes == null ? 0 : _eventBytes.Length;
        }

        /// <summary>
        /// Decodes _eventBytes from its first byte into the active-event struct; when Parse copied
        /// nothing, the struct comes back with default values.
        /// </summary>
        public PALEventPALActiveEvent_t PalActive
        {
            get
            {
                PALEventPALActiveEvent_t palActive = new PALEventPALActiveEvent_t();

                if (_eventBytes != null)
                {
                    MarshalHelper.ByteArrayToObject(_eventBytes, ref palActive);
                }

                return palActive;
            }
        }
    }

    #endregion


    #region Old IOCTL Definitions from URC

    internal static class UltrawidebandPALIoctls
    {
        #region Ioctl Code Definitions

        // These codes conform to the DDK specs for application IOCTLs.
        // They are stated here, explicitly, so that applications don't need to
        // #include a WinIoctl.h just to get the constants defined.

        public static readonly int IOCTL_PAL_SPECIFIC_IOCTL_OFFSET_START = 0x900;
        /// <summary>
        /// Each code comes from the standard Windows CTL_CODE layout: unknown device type, buffered
        /// transfer, any access, and a function number in the 0x800-and-up range that Windows
        /// leaves to vendors. The codes must match the driver's own definitions exactly, or the
        /// driver will not recognise them.
        /// </summary>
        public static readonly int IOCTL_PAL_QUERY_PAL_INFORMATION = Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN, 0x00000800, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);
        public static readonly int IOCTL_PAL_QUERY_PAL_FIRMWARE_VERSION = Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN, 0x00000830, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);
        
        public static readonly int IOCTL_PAL_SET_PHY_PARAMETERS = Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN, 0x00000802, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);
        public static readonly int IOCTL_PAL_QUERY_PHY_PARAMETERS = Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN, 0x00000803, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);
        public static readonly int IOCTL_PAL_SET_PAL_PARAMETERS = Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN, 0x00000804, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);
        public static readonly int IOCTL_PAL_QUERY_PAL_PARAMETERS = Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN, 0x00000805, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);
        public static readonly int IOCTL_PAL_QUERY_CHANNEL_INFORMATION = Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN, 0x00000806, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);
        public static readonly int IOCTL_PAL_QUERY_UWB_RADIO_NAME = Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN, 0x00000808, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);
        public static readonly int IOCTL_PAL_SET_PAL_ENABLE = Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN, 0x0000080A, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);
        public static readonly int IOCTL_PAL_QUERY_PAL_ENABLE = Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN, 0x0000080B, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);
        public static readonly int IOCTL_PAL_QUERY_BANDWIDTH_PARAMETERS = Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN, 0x00000810, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);
        public static readonly int IOCTL_PAL_QUERY_BANDWIDTH_STATISTICS = Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN, 0x00000812, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);

        public static readonly int IOCTL_PAL_SET_DRIVER_SPECIFIC_PARAMETERS = Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN, 0x00000814, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);
        public static readonly int IOCTL_PAL_WAIT_EVENT = Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN, 0x00000820, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);

        #endregion
            
            
    } // UltrawidebandPALIoctls

    

    #endregion

    /// <summary>
    /// Sequential layout of two UInt32 fields, EventType then EventDataSize, which makes SizeOf 8.
    /// Parse reads this header from the front of each event.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PALEventDataHeader_t
    {
        #region Member Variabels

        /// <summary>
        /// UInt32
        /// </summary>
        public UInt32 EventType;
        /// <summary>
        /// UInt32
        /// </summary>
        public UInt32 EventDataSize;

        #endregion

        // Compute the marshaled size of this structure
        /// <summary>
        /// int
        /// </summary>
        public static int SizeOf = Marshal.SizeOf(typeof(PALEventDataHeader_t));

    }

    /// <summary>
    /// Field order and types must match the driver's layout, since the struct is marshaled as a
    /// whole. SupportedChannels is marshaled as exactly five bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PALInformation_t
    {
        #region Member Variables

        /// <summary>
        /// UInt32
        /// </summary>
        public UInt32 Size;
        /// <summary>
        /// These enum-typed fields marshal at the size of their underlying types, which must match
        /// the native field widths.
        /// </summary>
        public PalType PALType;
        public PhysicalDeviceType DeviceType;
        public PhysicalBusType BusType;
        /// <summary>
        /// UInt16
        /// </summary>
        public UInt16 ManufacturerID;
        /// <summary>
        /// UInt16
        /// </summary>
        public UInt16 VendorID;
        /// <summary>
        /// UInt16
        /// </summary>
        public UInt16 MajorVersion;
        /// <summary>
        /// UInt16
        /// </summary>
        public UInt16 MinorVersion;
        public MacCapabilityBitmap Capabilities;
        public PhyCapabilityBitmap PHYCapabilities;
        /// <summary>
        /// UInt32
        /// </summary>
        public UInt32 MinimumServiceInterval;
        /// <summary>
        /// Byte Array 5 elements
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public Byte[] SupportedChannels;

        #endregion
        // Compute the marshaled size of this structure
        public static int SizeOf = Marshal.SizeOf(typeof(PALInformation_t));
    }

    // This is the passing structure for PalPhyParameters
    [StructLayout(LayoutKind.Sequential)]
    internal struct PAL_PHYPARAMETERS
    {
        #region Member Variabls

        /// <summary>
        /// UInt32
        /// </summary>
        public UInt32 Size;
        public PhyDataRates AllowablePHYRates;

        #endregion

        /// <summary>
        /// Sets Size to the marshaled length along with the rates; SetPhyParameters relies on this
        /// before sending.
        /// </summary>
        public void Initialize( PhyDataRates phyRate)
        {
            Size = (UInt32)PAL_PHYPARAMETERS.SizeOf;
            AllowablePHYRates = phyRate;
        }

        // Compute the marshaled size of this structure
        public static readonly int SizeOf = Marshal.SizeOf(typeof(PAL_PHYPARAMETERS));
    }

    /// <summary>
    /// QueryPalChannelInformation sets Size before the send; the remaining fields are read back
    /// from the driver.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PAL_CHANNELINFORMATION
    {
        #region Member Variables

        /// <summary>
        /// UInt32
        /// </summary>
        public UInt32 Size;
        /// <summary>
        /// Byte
        /// </summary>
        public Byte Bandgroup;
        /// <summary>
        /// Byte
        /// </summary>
        public Byte ChannelNumber;
        public ChannelType ChannelType;

        #endregion

        // Compute the marshaled size of this structure
        public static readonly int SizeOf = Marshal.SizeOf(typeof(PAL_CHANNELINFORMATION));
    }


    #region Structure PAL_RADIONAME

    // 'Manually' convert this:

    // typedef struct _PAL_RADIONAME {
    //	 DWORD NameLength;
    //	 WCHAR RadioName[PAL_RADIONAME_LEN / sizeof(WCHAR)];
    // } PAL_RADIONAME, *PPAL_RADIONAME;
    // to a 260 byte-length UNICODE string.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct PAL_RADIONAME
    {
        #region Constants

        /// <summary>
        /// Equals the byte length of the whole struct and of the buffer that GetRadioName
        /// allocates.
        /// </summary>
        public const UInt32 MaxNameLength = 260;

        #endregion

        #region Member Variables

        /// <summary>
        /// UInt32
        /// </summary>
        public UInt32 NameLength;
        /// <summary>
        /// 128 UTF-16 characters take 256 bytes, which with the 4-byte NameLength makes the 260
        /// bytes used for the buffer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public String RadioName;

        #endregion

        public void Initialize()
        {
            // Tells the driver how large a buffer it may fill.
            this.NameLength = MaxNameLength;
        }
    }


    #endregion
    
    #region Structure PAL_FIRMWARE_VERSION

    /// <summary>
    /// Four UInt16 version fields followed by a fixed 32-byte version string, in the order the
    /// driver writes them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PAL_FIRMWARE_VERSION
    {
        #region Constants

        public const Int32 PAL_FIRMWARE_VERSION_STRING_SIZE = 32;

        #endregion

        #region Member Variables

        /// <summary>
        /// UInt16
        /// </summary>
        public UInt16 Major;
        /// <summary>
        /// UInt16
        /// </summary>
        public UInt16 Minor;
        /// <summary>
        /// UInt16
        /// </summary>
        public UInt16 Revision;
        /// <summary>
        /// UInt16
        /// </summary>
        public UInt16 Reserved;
        /// <summary>
        /// Byte
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = PAL_FIRMWARE_VERSION_STRING_SIZE)]
        public Byte[] versionString;

        #endregion

        /// <summary>
        /// Copies bytes up to the first NUL or 0xFF, decodes them as ASCII and trims the NUL
        /// padding. For example, "1.2" followed by NUL and then 0xFF bytes yields "1.2". Any
        /// exception, such as a null array, is logged and the result is an empty string.
        /// </summary>
        public string VersionString
        {
            get
            {
                String vs = String.Empty;
                Byte[] bytes = null;
                Int32 i = 0;

                try
                {
                    // Bytes that were not copied stay zero, so the Trim below removes them from
                    // the decoded text.
                    bytes = new Byte[versionString.Length];
                    for (i = 0; i < bytes.Length; i++)
                    {
                        if ((versionString[i] == '\0') || (versionString[i] == 0xFF))
                            break;
                        else
                            bytes[i] = versionString[i];
                    }
                    // Null terminate the buffer...
                    bytes[i] = (Byte)'\0';

                    vs = System.Text.Encoding.ASCII.GetString(bytes);
                    if (String.IsNullOrEmpty(vs) == false)
                    {
                        vs = vs.Trim('\0');
                    }

                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }

                return vs;
            }
        }
    }

    #endregion

}
