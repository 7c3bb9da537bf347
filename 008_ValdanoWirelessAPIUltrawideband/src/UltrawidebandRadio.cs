using System;
using Valdano.Wireless.Core;
using Valdano.Replication;

namespace Valdano.Wireless.API.Ultrawideband
{
    /// <summary>
    /// UltrawidebandRadio - Represents a physical UWB Radio within the system
    /// </summary>
    [ReplicationItem("53F28AA0-40BC-4929-B3E8-32D9DC1C484C")]
    [ReplicationClientItem]
    public class UltrawidebandRadio : AdapterRadio
    {
        /// <summary>
        /// Identifiers for UltrawidebandRadio properties
        /// </summary>
        [ReplicationIdentifier("6B961E6E-B15F-4316-8CE4-873AB7D9F8A5")]
        public enum UltrawidebandRadioProperty
        {
            /// <summary>
            /// Phy Channel property identifier
            /// </summary>
            Channel,
            /// <summary>
            /// Beacon Enabled property identifier
            /// </summary>
            BeaconEnabled,
            /// <summary>
            /// Beacon Mode property identifier
            /// </summary>
            BeaconMode,
            /// <summary>
            /// Beacon State property identifier
            /// </summary>
            BeaconState,
            /// <summary>
            /// Radio Mode property identifier
            /// </summary>
            RadioMode,
            /// <summary>
            /// Manual Phy Channel property identifier
            /// </summary>
            ManualChannel,            
            /// <summary>
            /// Band Group property identifier
            /// </summary>
            BandGroup,
            /// <summary>
            /// Enable the Automatic Physical Channel Selection Method
            /// </summary>
            AutomaticPhyChannelSelection,
            /// <summary>
            /// Gets or sets the UWB Phy Data Rate
            /// </summary>
            PhyDataRate,
            /// <summary>
            /// Physical Bus Type Property
            /// </summary>
            BusType,
            /// <summary>
            /// Physical Device Type Property
            /// </summary>
            DeviceType,
            /// <summary>
            /// Supported Band Group Property
            /// </summary>
            SupportedBandgroups,
            /// <summary>
            /// Supported Phy Data Rates Property
            /// </summary>
            SupportedPhyDataRates,
            /// <summary>
            /// Supported Phy Channels Property
            /// </summary>
            SupportedChannels,
            Intent
        }

        /// <summary>
        /// Identifiers for UltrawidebandRadio methods
        /// </summary>
        [ReplicationIdentifier("ED5F5EF1-7A75-478c-89E2-BD25797672AD")]
        public enum UltrawidebandRadioMethod
        {
            /// <summary>
            /// Send Ioctl Method - Used for sending a Ioctl to the radio
            /// </summary>
            SendIoctl
        }

        /// <summary>
        /// The constructor is internal, so callers outside this assembly cannot create radios
        /// directly.
        /// </summary>
        internal UltrawidebandRadio() { }

        /// <summary>
        /// Gets or sets the Phy Channel for this radio
        /// </summary>
        [ReplicationProperty(UltrawidebandRadioProperty.Channel)]
        public UwbPhyChannels Channel
        {
            // Values of UltrawidebandRadioProperty follow member order, so new members go at the
            // end to keep each later property's identifier. Channel itself is not persistent,
            // while ManualChannel and AutomaticPhyChannelSelection are.
            get { return GetProperty<UwbPhyChannels>(UltrawidebandRadioProperty.Channel); }
            // Like every property of this class, the setter is protected internal, so outside
            // callers see the radio as read-only.
            protected internal set { SetProperty<UwbPhyChannels>(UltrawidebandRadioProperty.Channel, value); }
        }

        /// <summary>
        /// UWB Beacon Enabled Property
        /// </summary>
        [ReplicationProperty(UltrawidebandRadioProperty.BeaconEnabled)]
        public bool BeaconEnabled
        {
            get { return GetProperty<bool>(UltrawidebandRadioProperty.BeaconEnabled); }
            protected internal set { SetProperty<bool>(UltrawidebandRadioProperty.BeaconEnabled, value); }
        }

        /// <summary>
        /// UWB Beacon Mode Property
        /// </summary>
        [ReplicationProperty(UltrawidebandRadioProperty.BeaconMode)]
        public BeaconMode BeaconMode
        {
            get { return GetProperty<BeaconMode>(UltrawidebandRadioProperty.BeaconMode); }
            protected internal set { SetProperty<BeaconMode>(UltrawidebandRadioProperty.BeaconMode, value); }
        }

        /// <summary>
        /// UWB Beacon State Property
        /// </summary>
        [ReplicationProperty(UltrawidebandRadioProperty.BeaconState)]
        public BeaconState BeaconState
        {
            get { return GetProperty<BeaconState>(UltrawidebandRadioProperty.BeaconState); }
            protected internal set { SetProperty<BeaconState>(UltrawidebandRadioProperty.BeaconState, value); }
        }

        /// <summary>
        /// UWB Radio Mode Property
        /// </summary>
        [ReplicationProperty(UltrawidebandRadioProperty.RadioMode)]
        public RadioMode RadioMode
        {
            get { return GetProperty<RadioMode>(UltrawidebandRadioProperty.RadioMode); }
            protected internal set { SetProperty<RadioMode>(UltrawidebandRadioProperty.RadioMode, value); }
        }

        /// <summary>
        /// Gets or sets the Manual Phy Channel for this radio
        /// </summary>
        [ReplicationProperty(UltrawidebandRadioProperty.ManualChannel, IsPersistant = true),System.ComponentModel.DefaultValue(UwbPhyChannels.Channel_14)]
        public UwbPhyChannels ManualChannel
        {
            // DefaultValue(UwbPhyChannels.Channel_14) only records the default; the attribute
            // assigns nothing by itself.
            get { return GetProperty<UwbPhyChannels>(UltrawidebandRadioProperty.ManualChannel); }
            protected internal set { SetProperty<UwbPhyChannels>(UltrawidebandRadioProperty.ManualChannel, value); }
        }

        /// <summary>
        /// Gets or sets the Band Group for this Radio
        /// </summary>
        [ReplicationProperty(UltrawidebandRadioProperty.BandGroup)]
        public UwbBandGroups BandGroup
        {
            // BandGroup uses the same UwbBandGroups type as SupportedBandGroups but is not
            // persistent.
            get { return GetProperty<UwbBandGroups>(UltrawidebandRadioProperty.BandGroup); }
            protected internal set { SetProperty<UwbBandGroups>(UltrawidebandRadioProperty.BandGroup, value); }
        }

        /// <summary>
        /// Gets or sets the Phy Channel for this radio
        /// </summary>
        [ReplicationProperty(UltrawidebandRadioProperty.AutomaticPhyChannelSelection, IsPersistant = true),System.ComponentModel.DefaultValue(true)]
        public bool AutomaticPhyChannelSelection
        {
            // This holds the persistent automatic-selection flag, defaulting to true, not a
            // channel value.
            get { return GetProperty<bool>(UltrawidebandRadioProperty.AutomaticPhyChannelSelection); }
            protected internal set { SetProperty<bool>(UltrawidebandRadioProperty.AutomaticPhyChannelSelection, value); }
        }

        /// <summary>
        /// Gets or sets the UWB Phy Data Rate
        /// </summary>
        [ReplicationProperty(UltrawidebandRadioProperty.PhyDataRate)]
        public PhyDataRates PhyDataRate
        {
            get { return GetProperty<PhyDataRates>(UltrawidebandRadioProperty.PhyDataRate); }
            protected internal set { SetProperty<PhyDataRates>(UltrawidebandRadioProperty.PhyDataRate, value); }
        }

        /// <summary>
        /// Physical Bus Type Property
        /// </summary>
        [ReplicationProperty(UltrawidebandRadioProperty.BusType,IsPersistant=true)]
        public PhysicalBusType BusType
        {
            // BusType and DeviceType are persistent, unlike the beacon, mode, channel and rate
            // properties above.
            get { return GetProperty<PhysicalBusType>(UltrawidebandRadioProperty.BusType); }
            protected internal set { SetProperty<PhysicalBusType>(UltrawidebandRadioProperty.BusType, value); }
        }

        /// <summary>
        /// Physical Device Type Property
        /// </summary>
        [ReplicationProperty(UltrawidebandRadioProperty.DeviceType, IsPersistant = true)]
        public PhysicalDeviceType DeviceType
        {
            get { return GetProperty<PhysicalDeviceType>(UltrawidebandRadioProperty.DeviceType); }
            protected internal set { SetProperty<PhysicalDeviceType>(UltrawidebandRadioProperty.DeviceType, value); }
        }

        /// <summary>
        /// Supported Band Group Property
        /// </summary>
        [ReplicationProperty(UltrawidebandRadioProperty.SupportedBandgroups, IsPersistant = true)]
        public UwbBandGroups SupportedBandGroups
        {
            // The Supported properties reuse the single-value types UwbBandGroups, PhyDataRates
            // and UwbPhyChannels, and are persistent like BusType.
            get { return GetProperty<UwbBandGroups>(UltrawidebandRadioProperty.SupportedBandgroups); }
            protected internal set { SetProperty<UwbBandGroups>(UltrawidebandRadioProperty.SupportedBandgroups, value); }
        }

        /// <summary>
        /// Supported Phy Data Rates Property
        /// </summary>
        [ReplicationProperty(UltrawidebandRadioProperty.SupportedPhyDataRates, IsPersistant = true)]
        public PhyDataRates SupportedPhyDataRates
        {
            get { return GetProperty<PhyDataRates>(UltrawidebandRadioProperty.SupportedPhyDataRates); }
            protected internal set { SetProperty<PhyDataRates>(UltrawidebandRadioProperty.SupportedPhyDataRates, value); }
        }

        /// <summary>
        /// Supported Phy Channels Property
        /// </summary>
        [ReplicationProperty(UltrawidebandRadioProperty.SupportedChannels, IsPersistant = true)]
        public UwbPhyChannels SupportedChannels
        {
            get { return GetProperty<UwbPhyChannels>(UltrawidebandRadioProperty.SupportedChannels); }
            protected internal set { SetProperty<UwbPhyChannels>(UltrawidebandRadioProperty.SupportedChannels, value); }
        }

        /// <summary>
        /// Sends a operating system specific control code directly to the driver controlling the device.
        /// </summary>
        /// <param name="ioctl">I/O control code</param>
        /// <param name="inData">Byte array of input data</param>        
        [ReplicationMethod(UltrawidebandRadioMethod.SendIoctl)]
        public virtual byte[] SendIoctl(int ioctl, byte[] inData)
        {
            // The control code and input bytes go to Invoke unchanged, with no check on the code
            // here. The returned array is whatever the call yields.
            return base.Invoke<byte[]>(UltrawidebandRadioMethod.SendIoctl, ioctl, inData);
        }
    }
}
