using System;
using System.Linq;
using Valdano.Replication;
using Valdano.Utility;
using System.ComponentModel;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Wireless.Core;
using Valdano.Wireless.API.Ultrawideband.Classes;

namespace Valdano.Wireless.API.Ultrawideband.WirelessUSB
{
    /// <summary>
    /// Wireless USB Remote Radio class, which represents a visible Wireless USB adapter or partner device
    /// </summary>
    [ReplicationItem("C1EC5C6A-FEBD-419a-80EA-25DA2B9C5F15")]
    [ReplicationClientItem]
    public class WirelessUsbRemoteRadio : WirelessProtocol, IFirmwareUpdate, IPerformanceMeasure
    {
        #region Constructor
        /// <summary>
        /// Do not create an instance of this class yourself, it is instantiated by Valdano.Wireless.API
        /// </summary>
        internal WirelessUsbRemoteRadio()
        {
        }
        #endregion

        #region Identifier Enumerations
        /// <summary>
        /// Wireless USB Remote Radio Methods
        /// </summary>
        [ReplicationIdentifier("E564D465-BCCF-44fa-B41E-B3826ADFC92E")]
        public enum WirelessUsbRemoteRadioMethod
        {
            /// <summary>
            /// Initiates association with the adapter using the Valdano Auto Associate protocol.
            /// </summary>
            ConnectToMe,
            /// <summary>
            /// Attemps to boot select this radio's device into Admin mode wirelessly.
            /// </summary>
            AttemptWirelessBootSelectToAdmin
        }

        /// <summary>
        /// Wireless USB Remote Radio Properties
        /// </summary>
        [ReplicationIdentifier("4D719962-7A32-40de-8E27-BBC9F3277B19")]
        public enum WirelessUsbRemoteRadioProperty
        {
            /// <summary>
            /// True if there is an authenticated device address available
            /// </summary>
            HasAuthenticatedDeviceAddress,

            /// <summary>
            /// The USB language ID that the partner uses to communicate
            /// </summary>
            LanguageId,

            /// <summary>
            /// The beacon behavior of the adapter (Beacon or No beacon)
            /// </summary>
            BeaconBehavior,

            /// <summary>
            /// Whether the Partner is connected to an Adapter (Adapter) or is just an Adapter (Device).
            /// </summary>
            WirelessUsbConnection,

            /// <summary>
            /// The UWB band plan and group in use on the Partner device.
            /// </summary>
            ConnectionContext,

            /// <summary>
            /// Band groups that the partner device supports for wireless USB
            /// </summary>
            SupportedBandGroups,

            /// <summary>
            /// Underlying USB device this device is connected to
            /// </summary>
            UnderlyingUsbDevice,

            /// <summary>
            /// The method associated used by the partner (unknown, manual, left/right click)
            /// </summary>
            MethodAssociated,

            /// <summary>
            /// Whether the partner is set to manual or automatic
            /// </summary>
            ConnectionSecurity,

            /// <summary>
            /// Friendly name to assign to this device.  Can be friendly like "bob's desktop" or can be descriptive like "CRAP 699A Loader"
            /// </summary>
            FriendlyName,

            /// <summary>
            /// Identifier for the security token we wish to use, if the adapter supports multiple PTKs.
            /// </summary>
            PTK_ID1,

            /// <summary>
            /// Security token we wish to use, if the adapter supports multiple PTKs.
            /// </summary>
            PTK1,

            /// <summary>
            /// Identifier for the security token we wish to use, if the adapter supports multiple PTKs.
            /// </summary>
            PTK_ID2,

            /// <summary>
            /// Security token we wish to use, if the adapter supports multiple PTKs.
            /// </summary>
            PTK2,

            /// <summary>
            /// Whether a compound connection is active or not.
            /// A compound connection involves a connection to two seperate seperate adapters at once.
            /// This is commonly used just prior to changing from one band plan to another, as to
            /// allow "high latency/low priority" links on one band plan to survive a "low latency/high priority"
            /// link change.  The radio id used in a compound connection is the radio that we wish to connect to
            /// that is not in the current connection context.
            /// </summary>
            CompoundConnectionInUse,

            /// <summary>
            /// If CompoundConnectionInUse or ForceCompoundConnectionSupport are true, this 
            /// specifies the second radio id to connect to.
            /// </summary>
            CompoundConnectionContext,

            /// <summary>
            /// If CompoundConnectionInUse or ForceCompoundConnectionSupport are true, this 
            /// specifies the second adapter to connect to.
            /// </summary>
            CompoundDeviceAddress,

            /// <summary>
            /// Indicates whether or not the ConnectionSecurity can be changed.  Under
            /// the WUSB 1.0 standard, WUSB hosts drop connections when in manual
            /// mode once the disk loader application is exited.  Therefore, we cannot allow
            /// people to change to manual mode, and then unplug their cable, become unable
            /// to re-establish a connection even with the cable plugged in, unplug from the
            /// docking station, then dock in their car and have the radio magically reconnect,
            /// and worst of all - the connection takes normal security with full-access.
            /// </summary>
            CanChangeConnectionSecurity,

            /// <summary>
            /// Specifies the last radio layer WUSB error detected.
            /// </summary>
            WirelessUsbError,

            /// <summary>
            /// Specifies the Micro-Controller-Unit version
            /// </summary>
            MCUFirmwareVersion,

            /// <summary>
            /// Specifies whether it is a host or partner device
            /// </summary>
            ConnectionModel,

            /// <summary>
            /// Specifies if the WUSB device is an Valdano Autoassociate BM HID device
            /// </summary>
            IsValdanoAutoAssociateCapable,

            /// <summary>
            /// Specifies if the WUSB device is an Valdano Boot Select HID device
            /// </summary>
            IsValdanoBootSelectable,            

             /// <summary>
             /// Specifies if the WUSB device is an Valdano WUSB adapter or Valdano wirelessly
             /// BM HID NCB device.
             /// </summary>
            ValdanoDeviceType,

            /// <summary>
            /// Specifies if this adapter is the last used to attach to a device
            /// </summary>
            IsDefault,

            /// <summary>
            /// Specifies if this device is locked
            /// </summary>
            IsLocked,

            /// <summary>
            /// Specifies if the device runs in test mode
            /// </summary>
            TestModeEnabled
        }
        #endregion

        #region Collection properties
        /// <summary>
        /// Underlying USB device this device is connected to (typically a PosIt)
        /// </summary>
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.UnderlyingUsbDevice, IsPersistant = true )]
        public UsbDevice UnderlyingUsbDevice
        {
            // The value is stored by the base class under the UnderlyingUsbDevice key, not in a
            // field. The key in the attribute and the key used here must match, or replication and
            // local reads go to different slots.
            get { return GetProperty<UsbDevice>( WirelessUsbRemoteRadioProperty.UnderlyingUsbDevice ); }
            // Like most properties here, the setter is protected internal, so only the API
            // assembly or a subclass can change it. Client code only reads the replicated value.
            protected internal set { SetProperty<UsbDevice>( WirelessUsbRemoteRadioProperty.UnderlyingUsbDevice, value ); }
        }
        #endregion

        #region Common Properties

        /// <summary>
        /// True if there is an authenticated device address available
        /// </summary>
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.HasAuthenticatedDeviceAddress )]
        public bool HasAuthenticatedDeviceAddress
        {
            // No IsPersistant flag is given, so this value is not marked to be kept across
            // sessions, unlike LanguageId and the other persistent settings.
            get { return GetProperty<bool>( WirelessUsbRemoteRadioProperty.HasAuthenticatedDeviceAddress ); }
            protected internal set { SetProperty<bool>( WirelessUsbRemoteRadioProperty.HasAuthenticatedDeviceAddress, value ); }
        }

        /// <summary>
        /// The USB language ID that the partner will use.
        /// </summary>
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.LanguageId, IsPersistant = true)]
        public uint LanguageId
        {
            // This is a raw uint with no range check in this class. Any value the other side
            // replicates is returned as is.
            get { return GetProperty<uint>( WirelessUsbRemoteRadioProperty.LanguageId ); }
            protected internal set { SetProperty<uint>( WirelessUsbRemoteRadioProperty.LanguageId, value ); }
        }

        /// <summary>
        /// The beacon behavior of the adapter (Beacon or No beacon)
        /// </summary>
        [DefaultValue(BeaconType.NoBeacon)]
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.BeaconBehavior, IsPersistant = true )]
        public BeaconType BeaconBehavior
        {
            // DefaultValue is metadata only. Nothing in this getter substitutes NoBeacon, so what
            // an unset key returns depends on GetProperty.
            get { return GetProperty<BeaconType>( WirelessUsbRemoteRadioProperty.BeaconBehavior ); }
            protected internal set { SetProperty<BeaconType>( WirelessUsbRemoteRadioProperty.BeaconBehavior, value ); }
        }

        /// <summary>
        /// Whether the Partner is connected to an Adapter (Adapter) or is just an Adapter (Device).
        /// </summary>
        [DefaultValue( WirelessUsbConnectionType.Unknown )]
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.WirelessUsbConnection )]
        public WirelessUsbConnectionType WirelessUsbConnection
        {
            // This is not persistent, so the connection type is refreshed each session rather than
            // restored from stored state.
            get { return GetProperty<WirelessUsbConnectionType>( WirelessUsbRemoteRadioProperty.WirelessUsbConnection ); }
            protected internal set { SetProperty<WirelessUsbConnectionType>( WirelessUsbRemoteRadioProperty.WirelessUsbConnection, value ); }
        }

        /// <summary>
        /// The UWB band plan and group in use on the Partner device.
        /// </summary>
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.ConnectionContext, IsPersistant = true )]
        public WirelessUsbConnectionContext ConnectionContext
        {
            // This is persistent, so a band plan and group seen earlier can be restored before the
            // device reports again.
            get { return GetProperty<WirelessUsbConnectionContext>( WirelessUsbRemoteRadioProperty.ConnectionContext ); }
            protected internal set { SetProperty<WirelessUsbConnectionContext>( WirelessUsbRemoteRadioProperty.ConnectionContext, value ); }
        }

        /// <summary>
        /// Band groups that the partner device supports for wireless USB
        /// </summary>
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.SupportedBandGroups, IsPersistant = true )]
        public UwbBandGroups SupportedBandGroups
        {
            // This is persistent, like ConnectionContext, so both the last context and the
            // supported groups are restored together.
            get { return GetProperty<UwbBandGroups>( WirelessUsbRemoteRadioProperty.SupportedBandGroups ); }
            protected internal set { SetProperty<UwbBandGroups>( WirelessUsbRemoteRadioProperty.SupportedBandGroups, value ); }
        }

        /// <summary>
        /// The method associated used by the partner (unknown, manual, left/right click)
        /// </summary>
        [DefaultValue( AssociationMethod.Unknown )]
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.MethodAssociated, IsPersistant = true )]
        public AssociationMethod MethodAssociated
        {
            // DefaultValue(Unknown) is descriptive metadata; the getter itself adds no fallback.
            get { return GetProperty<AssociationMethod>( WirelessUsbRemoteRadioProperty.MethodAssociated ); }
            protected internal set { SetProperty<AssociationMethod>( WirelessUsbRemoteRadioProperty.MethodAssociated, value ); }
        }

        /// <summary>
        /// Whether the partner is set to manual or automatic
        /// </summary>
        [DefaultValue( RemoteConnectionSecurityStatus.Manual )]
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.ConnectionSecurity, IsPersistant = true )]
        public RemoteConnectionSecurityStatus ConnectionSecurity
        {
            // This value is persistent, so the last manual or automatic setting is restored along
            // with the other stored settings.
            get { return GetProperty<RemoteConnectionSecurityStatus>( WirelessUsbRemoteRadioProperty.ConnectionSecurity ); }
            // This is one of only two public setters in the class, so client code can write it
            // directly. This setter does not read CanChangeConnectionSecurity itself.
            set { SetProperty<RemoteConnectionSecurityStatus>( WirelessUsbRemoteRadioProperty.ConnectionSecurity, value ); }
        }

        /// <summary>
        /// Indicates whether or not the ConnectionSecurity can be changed.  Under
        /// the WUSB 1.0 standard, WUSB hosts drop connections when in manual
        /// mode once the disk loader application is exited.  Therefore, we cannot allow
        /// people to change to manual mode, and then unplug their cable, become unable
        /// to re-establish a connection even with the cable plugged in, unplug from the
        /// docking station, then dock in their car and have the radio magically reconnect,
        /// and worst of all - the connection takes normal security with full-access.
        /// </summary>
        [DefaultValue( true )]
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.CanChangeConnectionSecurity )]
        public bool CanChangeConnectionSecurity
        {
            // This is not persistent, so the permission is refreshed each session instead of being
            // restored from an earlier one.
            get { return GetProperty<bool>( WirelessUsbRemoteRadioProperty.CanChangeConnectionSecurity ); }
            protected internal set { SetProperty<bool>( WirelessUsbRemoteRadioProperty.CanChangeConnectionSecurity, value ); }
        }

        /// <summary>
        /// Specifies a friendly name for this radio (Shown in logging, errors, etc).
        /// </summary>
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.FriendlyName, IsPersistant = true)]
        public string FriendlyName
        {
            // This is persistent and may be null or empty when no name was assigned. Code that
            // logs or displays it should allow for that.
            get { return GetProperty<string>( WirelessUsbRemoteRadioProperty.FriendlyName ); }
            protected internal set { SetProperty<string>( WirelessUsbRemoteRadioProperty.FriendlyName, value ); }
        }

        /// <summary>
        /// Identifier for the security token we wish to use, if the adapter supports multiple PTKs.
        /// </summary>
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.PTK_ID1, IsPersistant = false )]
        public UInt32 PTK_ID1
        {
            // PTK_ID1 and PTK1 form a pair, as do PTK_ID2 and PTK2. Each is stored under its own
            // key, so nothing here keeps an identifier and its token in step when one of them
            // changes.
            get { return GetProperty<UInt32>( WirelessUsbRemoteRadioProperty.PTK_ID1 ); }
            // IsPersistant = false means this token identifier is not kept with the persistent
            // settings.
            protected internal set { SetProperty<UInt32>( WirelessUsbRemoteRadioProperty.PTK_ID1, value ); }
        }

        /// <summary>
        /// Security token we wish to use, if the adapter supports multiple PTKs.
        /// </summary>
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.PTK1, IsPersistant = false )]
        public WusbRadioId PTK1
        {
            // The token is typed as WusbRadioId and stored under the PTK1 key. It is marked
            // non-persistent, like its identifier.
            get { return GetProperty<WusbRadioId>( WirelessUsbRemoteRadioProperty.PTK1 ); }
            protected internal set { SetProperty<WusbRadioId>( WirelessUsbRemoteRadioProperty.PTK1, value ); }
        }

        /// <summary>
        /// Identifier for the security token we wish to use, if the adapter supports multiple PTKs.
        /// </summary>
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.PTK_ID2, IsPersistant = false )]
        public UInt32 PTK_ID2
        {
            // This is the second identifier slot, handled the same way as PTK_ID1 and likewise not
            // persistent.
            get { return GetProperty<UInt32>( WirelessUsbRemoteRadioProperty.PTK_ID2 ); }
            protected internal set { SetProperty<UInt32>( WirelessUsbRemoteRadioProperty.PTK_ID2, value ); }
        }

        /// <summary>
        /// Security token we wish to use, if the adapter supports multiple PTKs.
        /// </summary>
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.PTK2, IsPersistant = false )]
        public WusbRadioId PTK2
        {
            // This is the second token slot, paired with PTK_ID2 and not persistent.
            get { return GetProperty<WusbRadioId>( WirelessUsbRemoteRadioProperty.PTK2 ); }
            protected internal set { SetProperty<WusbRadioId>( WirelessUsbRemoteRadioProperty.PTK2, value ); }
        }

        /// <summary>
        /// This flag, CompoundConnectionContext and CompoundDeviceAddress are three separate
        /// persistent keys. Setting the flag does not by itself fill or clear the other two.
        /// </summary>
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.CompoundConnectionInUse, IsPersistant = true )]
        public bool CompoundConnectionInUse
        {
            // This is persistent, so a compound connection flag set in an earlier session can be
            // restored.
            get { return GetProperty<bool>( WirelessUsbRemoteRadioProperty.CompoundConnectionInUse ); }
            protected internal set { SetProperty<bool>( WirelessUsbRemoteRadioProperty.CompoundConnectionInUse, value ); }
        }
        
        /// <summary>
        /// This is the second context used when a compound connection is in use. It is stored
        /// independently of ConnectionContext.
        /// </summary>
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.CompoundConnectionContext, IsPersistant = true )]
        public WirelessUsbConnectionContext CompoundConnectionContext
        {
            // This reuses the WirelessUsbConnectionContext type, so the primary and compound
            // contexts have the same shape but separate keys.
            get { return GetProperty<WirelessUsbConnectionContext>( WirelessUsbRemoteRadioProperty.CompoundConnectionContext ); }
            protected internal set { SetProperty<WirelessUsbConnectionContext>( WirelessUsbRemoteRadioProperty.CompoundConnectionContext, value ); }
        }

        /// <summary>
        /// The MAC address of the device of the compound connection.
        /// </summary>
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.CompoundDeviceAddress, IsPersistant = true )]
        public MacAddress CompoundDeviceAddress
        { 
            // This may be unset when no compound connection has been configured. Read it together
            // with CompoundConnectionInUse.
            get { return GetProperty<MacAddress>( WirelessUsbRemoteRadioProperty.CompoundDeviceAddress ); }
            protected internal set { SetProperty<MacAddress>( WirelessUsbRemoteRadioProperty.CompoundDeviceAddress, value); }
        }


        /// <summary>
        /// Specifies the last radio layer WUSB error detected.
        /// </summary>
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.WirelessUsbError )]
        public WirelessUsbRemoteRadioError WirelessUsbError
        {
            // This holds only the last error, so each new error replaces the previous one. It is
            // not persistent.
            get { return GetProperty<WirelessUsbRemoteRadioError>( WirelessUsbRemoteRadioProperty.WirelessUsbError ); }
            protected internal set { SetProperty<WirelessUsbRemoteRadioError>( WirelessUsbRemoteRadioProperty.WirelessUsbError, value ); }
        }

        #endregion

        #region IFirmwareUpdate interface support

        /// <summary>
        /// The firmware version in ASCII format, if available (only wirelessly accessible)
        /// </summary>
        [ReplicationPropertyAttribute( IFirmwareUpdateProperty.FirmwareVersion, IsPersistant = true )]
        public string FirmwareVersion
        {
            // The key comes from IFirmwareUpdateProperty rather than
            // WirelessUsbRemoteRadioProperty, because this member implements the shared firmware
            // interface.
            get { return GetProperty<String>( IFirmwareUpdateProperty.FirmwareVersion ); }
            protected internal set { SetProperty<String>( IFirmwareUpdateProperty.FirmwareVersion, value ); }
        }

        /// <summary>
        /// The firmware of the MCU core
        /// </summary>
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.MCUFirmwareVersion, IsPersistant = true )]
        public string MCUFirmwareVersion
        {
            // The MCU version uses this class's own enum key, unlike FirmwareVersion, so the two
            // versions are stored and replicated separately.
            get { return GetProperty<String>( WirelessUsbRemoteRadioProperty.MCUFirmwareVersion ); }
            protected internal set { SetProperty<String>( WirelessUsbRemoteRadioProperty.MCUFirmwareVersion, value ); }
        }

        /// <summary>
        /// The product string value associated in the device while firmware is updating (only wirelessly accessable)
        /// </summary>
        [ReplicationPropertyAttribute( IFirmwareUpdateProperty.FirmwareProductString, IsPersistant = true )]
        public string FirmwareProductString
        {
            // This is persisted under the interface key, so it is shared in naming with other
            // IFirmwareUpdate implementers.
            get { return GetProperty<String>( IFirmwareUpdateProperty.FirmwareProductString ); }
            protected internal set { SetProperty<String>( IFirmwareUpdateProperty.FirmwareProductString, value ); }
        }

        /// <summary>
        /// The device description name (e.g. "Valdano Multi-band Antenna Reference Design") (only accessable wirelessly)
        /// </summary>
        [ReplicationPropertyAttribute( IFirmwareUpdateProperty.DeviceDescriptionName, IsPersistant = true )]
        public string DeviceDescriptionName
        {
            // This is a persistent, read-only string for clients, set only from inside the API.
            get { return GetProperty<String>( IFirmwareUpdateProperty.DeviceDescriptionName ); }
            protected internal set { SetProperty<String>( IFirmwareUpdateProperty.DeviceDescriptionName, value ); }
        }

        /// <summary>
        /// True if this device can flash firmware, false if it cannot.
        /// </summary>
        [ReplicationPropertyAttribute( IFirmwareUpdateProperty.CanFlashFirmware )]
        [DefaultValue( false )]
        public bool CanFlashFirmware
        {
            // The attributes are listed in the other order here, but attribute order has no effect
            // in C#.
            get { return GetProperty<bool>( IFirmwareUpdateProperty.CanFlashFirmware ); }
            protected internal set { SetProperty<bool>( IFirmwareUpdateProperty.CanFlashFirmware, value ); }
        }

        /// <summary>
        /// Whether the device is plugged in and available to flash
        /// </summary>
        [ReplicationPropertyAttribute( IFirmwareUpdateProperty.IsPresent )]
        public bool IsPresent
        {
            // IsPresent, IsFirmwareFlashable and CanFlashFirmware are separate keys. Reading one
            // does not imply anything about the others.
            get { return GetProperty<Boolean>( IFirmwareUpdateProperty.IsPresent ); }
            protected internal set { SetProperty<Boolean>( IFirmwareUpdateProperty.IsPresent, value ); }
        }

        /// <summary>
        /// Whether this device currently has firmware flashable (e.g. not currently flashing or MCU not in UART mode)
        /// </summary>
        [ReplicationPropertyAttribute( IFirmwareUpdateProperty.IsFirmwareFlashable )]
        public bool IsFirmwareFlashable
        {
            // This is not persistent, so flashability reflects the current session only.
            get { return GetProperty<Boolean>( IFirmwareUpdateProperty.IsFirmwareFlashable ); }
            protected internal set { SetProperty<Boolean>( IFirmwareUpdateProperty.IsFirmwareFlashable, value ); }
        }

        /// <summary>
        /// Whether flashing the firmware on this device requires a computer restart (either USB or computer) in order to function properly.
        /// </summary>
        [ReplicationPropertyAttribute( IFirmwareUpdateProperty.FirmwareUpdateRequiresComputerRestart )]
        public bool FirmwareUpdateRequiresComputerRestart
        {
            // This is an informational flag for callers after a flash. This class does not act on
            // it.
            get { return GetProperty<Boolean>( IFirmwareUpdateProperty.FirmwareUpdateRequiresComputerRestart ); }
            protected internal set { SetProperty<bool>( IFirmwareUpdateProperty.FirmwareUpdateRequiresComputerRestart, value ); }
        }

        /// <summary>
        /// Whether flashing the firmware on this device requires a power cycle in order to function properly.
        /// </summary>
        [ReplicationPropertyAttribute( IFirmwareUpdateProperty.FirmwareUpdateUpdateRequiresPowerCycle )]
        public bool FirmwareUpdateUpdateRequiresPowerCycle
        {
            // The doubled word in the name is part of the interface key, so renaming it here alone
            // would break the match with the enum member.
            get { return GetProperty<Boolean>( IFirmwareUpdateProperty.FirmwareUpdateUpdateRequiresPowerCycle ); }
            protected internal set { SetProperty<bool>( IFirmwareUpdateProperty.FirmwareUpdateUpdateRequiresPowerCycle, value ); }
        }

        /// <summary>
        /// Firmware image date.
        /// </summary>
        [ReplicationPropertyAttribute( IFirmwareUpdateProperty.FirmwareDate )]
        public DateTime FirmwareDate
        {
            // DateTime is a value type, so an unset key cannot yield null here.
            get { return GetProperty<DateTime>( IFirmwareUpdateProperty.FirmwareDate ); }
            protected internal set { SetProperty<DateTime>( IFirmwareUpdateProperty.FirmwareDate, value ); }
        }

        /// <summary>
        /// Specifies whether it is a host or partner device
        /// </summary>
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.ConnectionModel, IsPersistant = true )]
        public WirelessUsbConnectionModel ConnectionModel
        {
            // This is stored under this class's enum, although it sits in the firmware region.
            get { return GetProperty<WirelessUsbConnectionModel>( WirelessUsbRemoteRadioProperty.ConnectionModel ); }
            protected internal set { SetProperty<WirelessUsbConnectionModel>( WirelessUsbRemoteRadioProperty.ConnectionModel, value ); }
        }

        /// <summary>
        /// Flashes the Valdano Firmware specified to the device.  Asynchronous, wait for
        /// the event to determine flash completion.
        /// </summary>
        /// <param name="firmwarePath">Path to location of firmware</param>
        [ReplicationMethodAttribute( IFirmwareUpdateMethod.FlashDevice )]
        public virtual FirmwareFlashWrapper FlashDevice( String firmwarePath )
        {
            // The flash runs asynchronously, so the returned wrapper is not a sign of completion.
            // The "as" cast yields null instead of throwing when Invoke returns anything other
            // than a FirmwareFlashWrapper, so callers must check for null.
            return Invoke( IFirmwareUpdateMethod.FlashDevice, firmwarePath ) as FirmwareFlashWrapper;
        }

        /// <summary>
        /// Prepares the device to flash firmware
        /// </summary>
        [ReplicationMethodAttribute( IFirmwareUpdateMethod.FlashPrepareDevice )]
        public virtual void FlashPrepareDevice()
        {
            // This forwards the call with no arguments. Any ordering against FlashDevice and
            // FlashEnd is left to the caller, since this class does not enforce it.
            Invoke( IFirmwareUpdateMethod.FlashPrepareDevice );
        }

        /// <summary>
        /// Performed when flashing is complete
        /// </summary>
        [ReplicationMethodAttribute( IFirmwareUpdateMethod.FlashEnd )]
        public virtual void FlashEnd()
        {
            // This also forwards with no arguments and no check that a flash was started first.
            Invoke( IFirmwareUpdateMethod.FlashEnd );
        }

        #endregion

        #region Wireless USB Adapter Methods

        /// <summary>
        /// Connects to the WUSB HID Infrastructure to establish a communications channel with the target device of this adapter.
        /// </summary>
        [ReplicationMethodAttribute( WirelessUsbRemoteRadioMethod.ConnectToMe )]
        public virtual Boolean ConnectToMe()
        {
            // Unlike the other calls, this passes an explicit null argument. The direct (Boolean)
            // cast throws if Invoke returns null or a non-Boolean, instead of yielding false.
            return (Boolean) Invoke( WirelessUsbRemoteRadioMethod.ConnectToMe, null );
        }
        #endregion

        #region IPerformanceMeasure

        /// <summary>
        /// Bandwidth statistics.
        /// </summary>
        [ReplicationPropertyAttribute( IPerformanceMeasureProperty.DeviceBandwidthDetails )]
        public DEVICE_BANDWIDTH_STATISTICS DeviceBandwidthDetails
        {
            // This is a snapshot of replicated statistics. ClearDeviceBandwidthStatistics resets
            // them on the other side, and this property is not changed locally.
            get { return GetProperty<DEVICE_BANDWIDTH_STATISTICS>( IPerformanceMeasureProperty.DeviceBandwidthDetails ); }
            protected internal set { SetProperty<DEVICE_BANDWIDTH_STATISTICS>( IPerformanceMeasureProperty.DeviceBandwidthDetails, value ); }
        }

        /// <summary>
        /// Whether performance measurement is true.
        /// </summary>
        [ReplicationPropertyAttribute( IPerformanceMeasureProperty.PerformanceMonitoringEnabled )]
        public Boolean PerformanceMonitoringEnabled
        {
            // Begin and EndPerformanceMonitor do not set this locally; the value changes only
            // through the setter from inside the API.
            get { return GetProperty<Boolean>( IPerformanceMeasureProperty.PerformanceMonitoringEnabled ); }
            protected internal set { SetProperty<Boolean>( IPerformanceMeasureProperty.PerformanceMonitoringEnabled, value ); }
        }


        /// <summary>
        /// User-defined description of counter.
        /// </summary>
        [ReplicationPropertyAttribute( IPerformanceMeasureProperty.PerformanceDescription )]
        public String PerformanceDescription
        {
            // This may be null when no description has been set.
            get { return GetProperty<String>( IPerformanceMeasureProperty.PerformanceDescription ); }
            protected internal set { SetProperty<String>( IPerformanceMeasureProperty.PerformanceDescription, value ); }
        }


        /// <summary>
        /// Parent protocol for interfaces layered off of the BM Device interface.
        /// </summary>
        [ReplicationPropertyAttribute( IPerformanceMeasureProperty.PerformanceParent )]
        public IPerformanceMeasure PerformanceParent
        {
            // This may be null for a top-level item. IsPerformanceParent is a separate key and is
            // not derived from this value.
            get { return GetProperty<IPerformanceMeasure>( IPerformanceMeasureProperty.PerformanceParent ); }
            protected internal set { SetProperty<IPerformanceMeasure>( IPerformanceMeasureProperty.PerformanceParent, value ); }
        }

        /// <summary>
        /// Whether this IPerformanceMeasure is a top level performance parent.
        /// </summary>
        [ReplicationPropertyAttribute( IPerformanceMeasureProperty.IsPerformanceParent )]
        public Boolean IsPerformanceParent
        {
            // This flag is stored independently of PerformanceParent, so the two can disagree if
            // only one is updated.
            get { return GetProperty<Boolean>( IPerformanceMeasureProperty.IsPerformanceParent ); }
            protected internal set { SetProperty<Boolean>( IPerformanceMeasureProperty.IsPerformanceParent, value ); }
        }


        /// <summary>
        /// Whether this IPerformanceMeASURE has started measurement or not.
        /// </summary>
        [ReplicationPropertyAttribute( IPerformanceMeasureProperty.IsPerformanceActive )]
        public Boolean IsPerformanceActive
        {
            // This is only a replicated flag. Calling BeginPerformanceMonitor does not set it in
            // this class.
            get { return GetProperty<Boolean>( IPerformanceMeasureProperty.IsPerformanceActive ); }
            protected internal set { SetProperty<Boolean>( IPerformanceMeasureProperty.IsPerformanceActive, value ); }
        }

        /// <summary>
        /// Uniquely identifies this item in case multiple instances type  of this interface class exist.  For local interfaces, this will be the radio node id.  For remote interfaces located remote from the radio interface using it, someone else is going to need to give them a unique string to help identifier themselves (e.g. "USM FW Upgrade Tool USB 3.0").
        /// </summary>
        [ReplicationPropertyAttribute( IPerformanceMeasureProperty.PerformanceUniqueString, IsPersistant = false )]
        public String PerformanceUniqueString
        {
            // This is not persistent, so the unique string must be supplied again each session.
            get { return GetProperty<String>( IPerformanceMeasureProperty.PerformanceUniqueString ); }
            protected internal set { SetProperty<String>( IPerformanceMeasureProperty.PerformanceUniqueString, value ); }
        }

        /// <summary>
        /// Clear device bandwidth statistics
        /// </summary>
        [ReplicationMethodAttribute( IPerformanceMeasureMethod.ClearDeviceBandwidthStatistics )]
        public virtual void ClearDeviceBandwidthStatistics()
        {
            // This is a fire-and-forget forward with no return value and no local reset of
            // DeviceBandwidthDetails.
            Invoke( IPerformanceMeasureMethod.ClearDeviceBandwidthStatistics );
        }


        /// <summary>
        /// Begins performance monitor
        /// </summary>
        [ReplicationMethodAttribute( IPerformanceMeasureMethod.BeginPerformanceMonitor )]
        public virtual void BeginPerformanceMonitor()
        {
            // This only forwards the call; no state in this class changes here.
            Invoke( IPerformanceMeasureMethod.BeginPerformanceMonitor );
        }

        /// <summary>
        /// Ends performance monitor
        /// </summary>
        [ReplicationMethodAttribute( IPerformanceMeasureMethod.EndPerformanceMonitor )]
        public virtual void EndPerformanceMonitor()
        {
            // This mirrors BeginPerformanceMonitor and only forwards the call.
            Invoke( IPerformanceMeasureMethod.EndPerformanceMonitor );
        }

        #endregion

        #region Auto Detect Parameters

        /// <summary>
        /// Specifies if the WUSB device is an Valdano Autoassociate BM HID device.  WUSB specification releated inquiry in regards to this feature: if ( Device[ PostItDevice.PostItCategory ] == ReplicatedObjectId.WusbHostDevice && ( Device.UsbInterfaces.Contains( UsbVidPidToId( 0x050D0163, 0xFF ) ) || Device.UsbInterfaces.Contains( UsbVidPidToId( 0x050D0163, 0xFD ) ) ) )
        /// </summary>
        [DefaultValue( false )]
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.IsValdanoAutoAssociateCapable, IsPersistant = true )]
        public Boolean IsValdanoAutoAssociateCapable
        {
            // The getter reads the key as bool while the property type is Boolean; both name the
            // same type.
            get { return GetProperty<bool>( WirelessUsbRemoteRadioProperty.IsValdanoAutoAssociateCapable ); }
            protected internal set { SetProperty<bool>( WirelessUsbRemoteRadioProperty.IsValdanoAutoAssociateCapable, value ); }
        }

           /// <summary>
        /// Specifies if the WUSB device is an Valdano Boot Select HID device.  WUSB specification releated inquiry in regards to this feature: if ( Device[ PostItDevice.PostItCategory ] == ReplicatedObjectId.WusbHostDevice && ( Device.UsbInterfaces.Contains( UsbVidPidToId( 0x050D0163, 0xFD )
            /// </summary>
        [DefaultValue( false )]
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.IsValdanoBootSelectable, IsPersistant = false )]
        public Boolean IsValdanoBootSelectable
        {
            // This is not persistent, unlike IsValdanoAutoAssociateCapable, so it must be
            // detected again each session.
            get { return GetProperty<Boolean>( WirelessUsbRemoteRadioProperty.IsValdanoBootSelectable ); }
            protected internal set { SetProperty<Boolean>( WirelessUsbRemoteRadioProperty.IsValdanoBootSelectable, value ); }
        }

        /// <summary>
        /// Specifies the type of the Valdano Wireless USB device
        /// </summary>
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.ValdanoDeviceType, IsPersistant = true ), DefaultValue( false )]
        public ValdanoWusbDeviceType ValdanoDeviceType
        {
            // This is persistent, so the detected device type is restored from earlier sessions.
            get { return GetProperty<ValdanoWusbDeviceType>( WirelessUsbRemoteRadioProperty.ValdanoDeviceType ); }
            protected internal set { SetProperty<ValdanoWusbDeviceType>( WirelessUsbRemoteRadioProperty.ValdanoDeviceType, value ); }
        }

        /// <summary>
        /// Specifies if this adapter is the last used to attach to a device
        /// </summary>
        [ReplicationPropertyAttribute( WirelessUsbRemoteRadioProperty.IsDefault, IsPersistant = true ), DefaultValue( false )]
        public Boolean IsDefault
        {
            // This is the second public setter in the class, so client code can mark or unmark the
            // default adapter. Nothing here clears IsDefault on other adapters.
            get { return GetProperty<Boolean>( WirelessUsbRemoteRadioProperty.IsDefault ); }
            set { SetProperty<Boolean>( WirelessUsbRemoteRadioProperty.IsDefault, value ); }
        }

        #endregion

        /// <summary>
        /// Attempts to wirelessly boot select this device into Admin mode via the USB Hub HID driver volume SRW.
        /// </summary>
        [ReplicationMethodAttribute( WirelessUsbRemoteRadioMethod.AttemptWirelessBootSelectToAdmin )]
        public virtual void AttemptWirelessBootSelectToAdmin()
        {
            // This forwards with no arguments and no local check of IsValdanoBootSelectable.
            Invoke( WirelessUsbRemoteRadioMethod.AttemptWirelessBootSelectToAdmin );
        }
    }
}
