namespace Valdano.Wireless.API.Ultrawideband.WirelessUSB
{
    using System;
    using System.ComponentModel;

    using Valdano.Replication;
    using Valdano.Wireless.API.Ultrawideband;
    using Valdano.Wireless.API.Ultrawideband.Classes;
    using Valdano.Wireless.Core;
    using Valdano.Wireless.Core.Interfaces;

    /// <summary>
    /// Represents an Ultrawideband device that uses the WirelessUSB 1.1 protocol.
    /// </summary>
    [ReplicationItem("F15CFDDC-BB97-42b5-8DDD-E8B59BB9CC26")]
    [ReplicationClientItem]
    public class WirelessUsbAdapterProtocol : UltrawidebandAdapterProtocol, IAllowConnectable, IFirmwareUpdate, IPerformanceMeasure
    {
        /// <summary>
        /// Method IDs for WirelessUsb Adapter Protocol.
        /// </summary>
        [ReplicationIdentifier("293CF906-ADF6-44e9-BC14-AAB1E0248E12")]
        public enum WirelessUsbAdapterProtocolMethods
        {
            /// <summary>
            /// Sets the parameters.
            /// </summary>
            SetParameters = 0,

            /// <summary>
            /// Sets the default parameters.
            /// </summary>
            SetDefaultParameters,

            /// <summary>
            /// Sets the connectable.
            /// </summary>
            SetConnectable,

            /// <summary>
            /// Sets the associated connections allowed.
            /// </summary>
            SetAssociatedConnectionsAllowed,

            /// <summary>
            /// Set the power amplification level during wireless transmissions
            /// </summary>
            SetPowerLevel,

            /// <summary>
            /// Pre-pair clear entries.
            /// </summary>
            PrePairedClearEntries,

            /// <summary>
            /// Pre-pair add entry.
            /// </summary>
            PrePairedAddEntry,

            /// <summary>
            /// Sends an IOCTL to the Wireless USB device.
            /// </summary>
            SendIoctl,

            /// <summary>
            /// Detaches the user mode DFU interface for firmware update (W1U only)
            /// </summary>
            DFUDetach,

            /// <summary>
            /// Connect to a WUSB Host WiDock
            /// </summary>
            ConnectToMe
        }

        /// <summary>
        /// Property IDS for WirelessUsb Adapter Protocol.
        /// </summary>
        [ReplicationIdentifier("27E7E838-AB3E-4f3a-A80A-0C134E65160C")]
        public enum WirelessUsbAdapterProtocolProperty
        {
            /// <summary>
            /// The error wireless USB
            /// </summary>
            ErrorWirelessUsb,

            /// <summary>
            /// The connectibility value
            /// </summary>
            ConnectibilityStatus,

            /// <summary>
            /// The channel host identifier.
            /// </summary>
            CHID,

            /// <summary>
            /// Are new connections allowed
            /// </summary>
            NewConnectionsAllowed,

            /// <summary>
            /// Is the device pre-paired?
            /// </summary>
            PrePairedSupported,

            /// <summary>
            /// Contains a list of hosts that are allowed to connect to my device.
            /// </summary>
            PrePairedAssociationList,

            /// <summary>
            /// The bitmap which shows our paired devices that are currently present
            /// wirelessly.
            /// </summary>
            GK,
            ConnectionContext
        }

        #region IFirmwareUpdate Properties
        /// <summary>
        /// Gets a value indicating whether [is firmware flashable].
        /// </summary>
        /// <value><c>true</c> if [is firmware flashable]; otherwise, <c>false</c>.</value>
        [ReplicationProperty(IFirmwareUpdateProperty.IsFirmwareFlashable)]
        public bool IsFirmwareFlashable
        {
            // Clients read this from the replicated state. The protected internal setter limits
            // writes to this assembly and to subclasses. The same pattern holds for every property
            // below that has a setter.
            get { return GetProperty<bool>(IFirmwareUpdateProperty.IsFirmwareFlashable); }
            protected internal set { SetProperty<bool>(IFirmwareUpdateProperty.IsFirmwareFlashable, value); }
        }

        /// <summary>
        /// Gets the firmware version.
        /// </summary>
        [ReplicationProperty(IFirmwareUpdateProperty.FirmwareVersion, IsPersistant = true)]
        public string FirmwareVersion
        {
            // IsPersistant = true marks this value for persistence by the replication layer.
            // Properties without the flag leave it at the attribute's default.
            get { return GetProperty<string>(IFirmwareUpdateProperty.FirmwareVersion); }
            protected internal set { SetProperty<string>(IFirmwareUpdateProperty.FirmwareVersion, value); }
        }

        /// <summary>
        /// Gets the firmware name of the SD device.
        /// </summary>
        /// <value>The firmware name of the SD device.</value>
        [ReplicationProperty(IFirmwareUpdateProperty.FirmwareProductString, IsPersistant = true)]
        public string FirmwareProductString
        {
            get { return GetProperty<string>(IFirmwareUpdateProperty.FirmwareProductString); }
            protected internal set { SetProperty<string>(IFirmwareUpdateProperty.FirmwareProductString, value); }
        }

        /// <summary>
        /// Gets a value indicating whether this instance [can flash firmware].
        /// </summary>
        /// <value><c>true</c> if this instance [can flash firmware]; otherwise, <c>false</c>.</value>
        [DefaultValue(false)]
        [ReplicationProperty(IFirmwareUpdateProperty.CanFlashFirmware)]
        public bool CanFlashFirmware
        {
            get { return GetProperty<bool>(IFirmwareUpdateProperty.CanFlashFirmware); }
            protected internal set { SetProperty<bool>(IFirmwareUpdateProperty.CanFlashFirmware, value); }
        }

        /// <summary>
        /// This is replicated under an IFirmwareUpdateProperty identifier rather than a
        /// WirelessUsbAdapterProtocolProperty one, so it belongs to the firmware update interface
        /// contract.
        /// </summary>
        [ReplicationProperty(IFirmwareUpdateProperty.DeviceDescriptionName)]
        public string DeviceDescriptionName
        {
            get { return this.GetProperty<string>(IFirmwareUpdateProperty.DeviceDescriptionName); }
            protected internal set { this.SetProperty<string>(IFirmwareUpdateProperty.DeviceDescriptionName, value); }
        }

        /// <summary>
        /// This is a flag a caller can read after a flash to decide whether the whole computer must
        /// restart.
        /// </summary>
        [ReplicationProperty(IFirmwareUpdateProperty.FirmwareUpdateRequiresComputerRestart)]
        public bool FirmwareUpdateRequiresComputerRestart
        {
            get { return this.GetProperty<bool>(IFirmwareUpdateProperty.FirmwareUpdateRequiresComputerRestart); }
            protected internal set { this.SetProperty<bool>(IFirmwareUpdateProperty.FirmwareUpdateRequiresComputerRestart, value); }
        }

        /// <summary>
        /// This is a flag a caller can read after a flash to decide whether the device must be
        /// power cycled.
        /// </summary>
        [ReplicationProperty(IFirmwareUpdateProperty.FirmwareUpdateUpdateRequiresPowerCycle)]
        public bool FirmwareUpdateUpdateRequiresPowerCycle
        {
            get { return this.GetProperty<bool>(IFirmwareUpdateProperty.FirmwareUpdateUpdateRequiresPowerCycle); }
            protected internal set { this.SetProperty<bool>(IFirmwareUpdateProperty.FirmwareUpdateUpdateRequiresPowerCycle, value); }
        }

        /// <summary>
        /// Gets the firmware date.
        /// </summary>
        /// <value>The firmware date.</value>
        [ReplicationProperty(IFirmwareUpdateProperty.FirmwareDate)]
        public DateTime FirmwareDate
        {
            get { return GetProperty<DateTime>(IFirmwareUpdateProperty.FirmwareDate); }
            protected internal set { SetProperty<DateTime>(IFirmwareUpdateProperty.FirmwareDate, value); }
        }
        #endregion

        #region IPerf Properties
        /// <summary>
        /// Gets the device bandwidth details.
        /// </summary>
        /// <value>The device bandwidth details.</value>
        [ReplicationProperty(IPerformanceMeasureProperty.DeviceBandwidthDetails)]
        public DEVICE_BANDWIDTH_STATISTICS DeviceBandwidthDetails
        {
            // The statistics are cleared by ClearDeviceBandwidthStatistics, which
            // BeginPerformanceMonitor calls first.
            get { return this.GetProperty<DEVICE_BANDWIDTH_STATISTICS>(IPerformanceMeasureProperty.DeviceBandwidthDetails); }
            protected internal set { this.SetProperty<DEVICE_BANDWIDTH_STATISTICS>(IPerformanceMeasureProperty.DeviceBandwidthDetails, value); }
        }

        /// <summary>
        /// Gets a value indicating whether [performance monitoring enabled].
        /// </summary>
        /// <value><c>true</c> if [performance monitoring enabled]; otherwise, <c>false</c>.</value>
        [ReplicationProperty(IPerformanceMeasureProperty.PerformanceMonitoringEnabled)]
        public bool PerformanceMonitoringEnabled
        {
            get { return this.GetProperty<bool>(IPerformanceMeasureProperty.PerformanceMonitoringEnabled); }
            protected internal set { this.SetProperty<bool>(IPerformanceMeasureProperty.PerformanceMonitoringEnabled, value); }
        }

        /// <summary>
        /// Gets the peformance description.
        /// </summary>
        /// <value>The peformance description.</value>
        [ReplicationProperty(IPerformanceMeasureProperty.PerformanceDescription)]
        public string PerformanceDescription
        {
            get { return this.GetProperty<string>(IPerformanceMeasureProperty.PerformanceDescription); }
            protected internal set { this.SetProperty<string>(IPerformanceMeasureProperty.PerformanceDescription, value); }
        }

        /// <summary>
        /// Gets the performance parent.
        /// </summary>
        /// <value>The performance parent.</value>
        [ReplicationProperty(IPerformanceMeasureProperty.PerformanceParent)]
        public IPerformanceMeasure PerformanceParent
        {
            // This points to another IPerformanceMeasure. IsPerformanceParent says whether this
            // instance is itself a parent.
            get { return this.GetProperty<IPerformanceMeasure>(IPerformanceMeasureProperty.PerformanceParent); }
            protected internal set { this.SetProperty<IPerformanceMeasure>(IPerformanceMeasureProperty.PerformanceParent, value); }
        }

        /// <summary>
        /// Gets a value indicating whether [performance parent].
        /// </summary>
        /// <value><c>true</c> if [performance parent]; otherwise, <c>false</c>.</value>
        [ReplicationProperty(IPerformanceMeasureProperty.IsPerformanceParent)]
        public bool IsPerformanceParent
        {
            get { return this.GetProperty<bool>(IPerformanceMeasureProperty.IsPerformanceParent); }
            protected internal set { this.SetProperty<bool>(IPerformanceMeasureProperty.IsPerformanceParent, value); }
        }

        /// <summary>
        /// Gets a value indicating whether [is performance active].
        /// </summary>
        /// <value><c>true</c> if [is performance active]; otherwise, <c>false</c>.</value>
        [ReplicationProperty(IPerformanceMeasureProperty.IsPerformanceActive)]
        public bool IsPerformanceActive
        {
            get { return this.GetProperty<bool>(IPerformanceMeasureProperty.IsPerformanceActive); }
            protected internal set { this.SetProperty<bool>(IPerformanceMeasureProperty.IsPerformanceActive, value); }
        }

        /// <summary>
        /// Gets the peformance unique string.
        /// </summary>
        /// <value>The peformance unique string.</value>
        [ReplicationProperty(IPerformanceMeasureProperty.PerformanceUniqueString, IsPersistant = false)]
        public string PerformanceUniqueString
        {
            // This is explicitly not persisted, so it is not kept the way the IsPersistant = true
            // properties are.
            get { return this.GetProperty<string>(IPerformanceMeasureProperty.PerformanceUniqueString); }
            protected internal set { this.SetProperty<string>(IPerformanceMeasureProperty.PerformanceUniqueString, value); }
        }
        #endregion

        /// <summary>
        /// Gets the channel host identifier.
        /// </summary>
        /// <returns>Returns the current CHID on this Wireless USB adapter.</returns>
        [ReplicationProperty(WirelessUsbAdapterProtocolProperty.CHID, IsPersistant = true)]
        public WusbRadioId CHID
        {
            // This is persisted with IsPersistant = true. SetParameters takes a CHID argument, but
            // this property only changes through its own setter.
            get { return this.GetProperty<WusbRadioId>(WirelessUsbAdapterProtocolProperty.CHID); }
            protected internal set { this.SetProperty<WusbRadioId>(WirelessUsbAdapterProtocolProperty.CHID, value); }
        }

        /// <summary>
        /// Gets the known host bitmap.
        /// </summary>
        /// <returns>Returns the current Known Host Bitmap on this Wireless USB adapter.</returns>
        /// <remarks>
        /// This is a bitmap array that corresponds to the cable-based remote pairings stored on
        /// the device.  The bit is set if the remote device is present, reset if not.
        /// </remarks>
        [ReplicationProperty(WirelessUsbAdapterProtocolProperty.GK, IsPersistant = false, IsCached = false)]
        public virtual WusbRadioId GK
        {
            // There is no setter here, and the attribute marks the value neither persisted nor
            // cached. It is only filled from the replicated side, and it is virtual so a subclass
            // can supply it.
            get { return GetProperty<WusbRadioId>(WirelessUsbAdapterProtocolProperty.GK); }
        }

        /// <summary>
        /// Returns whether connections are allowed, whether or not they are associated.  We need
        /// this in the device in case of reset (restarting the device after we shutoff the
        /// connectable state).
        /// </summary>
        [DefaultValue(true)]
        [ReplicationProperty(WirelessUsbAdapterProtocolProperty.NewConnectionsAllowed, IsPersistant = true)]
        public bool NewConnectionsAllowed
        {
            // This defaults to true and is persisted, so the device can restore the allowed state
            // after a reset once connectable has been switched off.
            get { return this.GetProperty<bool>(WirelessUsbAdapterProtocolProperty.NewConnectionsAllowed); }
            protected internal set { this.SetProperty<bool>(WirelessUsbAdapterProtocolProperty.NewConnectionsAllowed, value); }
        }

        /// <summary>
        /// Indicates whether the device pre-paired across the UWB radio.
        /// </summary>
        [DefaultValue(false)]
        [ReplicationProperty(WirelessUsbAdapterProtocolProperty.PrePairedSupported, IsPersistant = true)]
        public bool PrePairedSupported
        {
            get { return this.GetProperty<bool>(WirelessUsbAdapterProtocolProperty.PrePairedSupported); }
            protected internal set { this.SetProperty<bool>(WirelessUsbAdapterProtocolProperty.PrePairedSupported, value); }
        }

        /// <summary>
        /// Gets the authenticated host list.
        /// </summary>
        /// <returns>Returns a list of hosts previously authenticated with this device.</returns>
        [ReplicationProperty(WirelessUsbAdapterProtocolProperty.PrePairedAssociationList)]
        public ReplicatedList<WirelessUsbRemoteRadio> PrePairedAssociationList
        {
            // This is getter only. The list object comes from replication, and entries are changed
            // remotely through PrePairedClearEntries and PrePairedAddEntry.
            get { return GetProperty<ReplicatedList<WirelessUsbRemoteRadio>>(WirelessUsbAdapterProtocolProperty.PrePairedAssociationList); }
        }

        #region IAllowConnectable Members

        /// <summary>
        /// Gets the connectibility status of the device.
        /// </summary>
        [ReplicationProperty(WirelessUsbAdapterProtocolProperty.ConnectibilityStatus)]
        public Connectibility ConnectibilityStatus
        {
            // This is a [Flags] value. AssociatedDevices and NewConnections can both be set, and 0
            // means nothing may connect.
            get { return GetProperty<Connectibility>(WirelessUsbAdapterProtocolProperty.ConnectibilityStatus); }
            protected internal set { SetProperty<Connectibility>(WirelessUsbAdapterProtocolProperty.ConnectibilityStatus, value); }
        }

        /// <summary>
        /// Gets the last error on the adapter.
        /// </summary>
        /// <returns>Returns the last error in a the WirelessUsbAdapterProtocolError enumeration.</returns>
        [ReplicationProperty(WirelessUsbAdapterProtocolProperty.ErrorWirelessUsb)]
        public WirelessUsbAdapterProtocolError ErrorWirelessUsb
        {
            // This holds the last error reported by the adapter. It is not cleared by any method
            // shown here.
            get { return GetProperty<WirelessUsbAdapterProtocolError>(WirelessUsbAdapterProtocolProperty.ErrorWirelessUsb); }
            protected internal set { SetProperty<WirelessUsbAdapterProtocolError>(WirelessUsbAdapterProtocolProperty.ErrorWirelessUsb, value); }
        }

        #endregion

        #region RPC Methods

        /// <summary>
        /// Sets the device parameters.
        /// </summary>
        /// <param name="CHID">The CHID.</param>
        /// <param name="autoPhyChannelSelect">Auto phy channel selection flag.</param>
        /// <param name="PhyChannel">The phy channel.</param>
        /// <param name="autoPhyRateSelect">Auto phy rate selection flag.</param>
        /// <param name="manualPhyRate">If not auto-selecting phy rate, this is the phy rate to use.</param>
        /// <param name="enableRadio">Enable the Wireless USB Radio.</param>
        [ReplicationMethod(WirelessUsbAdapterProtocolMethods.SetParameters)]
        public virtual void SetParameters(WusbRadioId CHID, bool autoPhyChannelSelect, UwbPhyChannels PhyChannel, bool autoPhyRateSelect, PhyDataRates manualPhyRate, bool enableRadio)
        {
            // The array positions are the call contract with the remote side. Reordering or
            // dropping an entry changes what the remote SetParameters receives.
            object[] parameters = new object[6];
            parameters[0] = CHID;
            parameters[1] = autoPhyChannelSelect;
            parameters[2] = PhyChannel;
            parameters[3] = autoPhyRateSelect;
            parameters[4] = manualPhyRate;
            parameters[5] = enableRadio;

            // This call has no return value, so the caller gets no success or failure indication
            // from it.
            Invoke(WirelessUsbAdapterProtocolMethods.SetParameters, parameters);
        }

        /// <summary>
        /// Places the device into a mode suitable for firmware update by detaching the user mode DFU interface.
        /// </summary>
        /// <returns>true if the device is detached, false on error.</returns>
        [ReplicationMethod(WirelessUsbAdapterProtocolMethods.DFUDetach)]
        public virtual bool DFUDetach()
        {
            // This returns false on error per the contract. Call it before flashing devices that
            // need the DFU interface detached.
            return Invoke<bool>(WirelessUsbAdapterProtocolMethods.DFUDetach);
        }

        /// <summary>
        /// Sets the power level.
        /// </summary>
        /// <param name="level">The level.</param>
        [ReplicationMethod(WirelessUsbAdapterProtocolMethods.SetPowerLevel)]
        public virtual bool SetPowerLevel(byte level)
        {
            object[] parameters = new object[1];
            parameters[0] = level;

            return Invoke<bool>(WirelessUsbAdapterProtocolMethods.SetPowerLevel, parameters);
        }

        /// <summary>
        /// Sets the default device parameters.
        /// </summary>
        [ReplicationMethod(WirelessUsbAdapterProtocolMethods.SetDefaultParameters)]
        public virtual bool SetDefaultParameters()
        {
            return Invoke<bool>(WirelessUsbAdapterProtocolMethods.SetDefaultParameters);
        }

        /// <summary>
        /// Sets whether the radio is in an active associating mode.
        /// </summary>
        /// <param name="bEnabled">if set to <c>true</c> [b enabled].</param>
        [ReplicationMethod(WirelessUsbAdapterProtocolMethods.SetConnectable)]
        public virtual void SetConnectable(bool bEnabled)
        {
            // This is a single boolean parameter at index 0. It sets active associating mode,
            // which is distinct from SetAssociatedConnectionsAllowed.
            object[] parameters = new object[1];
            parameters[0] = bEnabled;

            Invoke(WirelessUsbAdapterProtocolMethods.SetConnectable, parameters);
        }

        /// <summary>
        /// Sets a value indicating whether associated hosts are allowed to connect to the radio.
        /// </summary>
        /// <param name="bEnabled">if set to <c>true</c> [b enabled].</param>
        [ReplicationMethod(WirelessUsbAdapterProtocolMethods.SetAssociatedConnectionsAllowed)]
        public virtual void SetAssociatedConnectionsAllowed(bool bEnabled)
        {
            // This is a single boolean parameter at index 0. It controls whether already
            // associated hosts may connect.
            object[] parameters = new object[1];
            parameters[0] = bEnabled;

            Invoke(WirelessUsbAdapterProtocolMethods.SetAssociatedConnectionsAllowed, parameters);
        }

        /// <summary>
        /// Deletes all authenticated host entries.
        /// </summary>
        /// <returns>Returns true if the call is successful, false otherwise.</returns>
        [ReplicationMethod(WirelessUsbAdapterProtocolMethods.PrePairedClearEntries)]
        public virtual bool PrePairedClearEntries()
        {
            return Invoke<bool>(WirelessUsbAdapterProtocolMethods.PrePairedClearEntries);
        }

        /// <summary>
        /// Adds a pre-paired entry.
        /// </summary>
        /// <param name="cdid">The cdid.</param>
        /// <param name="ck">The ck.</param>
        /// <returns>
        /// Returns true if the call is successful, false otherwise.
        /// </returns>
        [ReplicationMethod(WirelessUsbAdapterProtocolMethods.PrePairedAddEntry)]
        public virtual bool PrePairedAddEntry(WusbRadioId cdid, WusbRadioId ck)
        {
            // The order is cdid first, then ck. Swapping them would store the values in each
            // other's place on the remote side.
            object[] parameters = new object[2];
            parameters[0] = cdid;
            parameters[1] = ck;

            return Invoke<bool>(WirelessUsbAdapterProtocolMethods.PrePairedAddEntry, parameters);
        }

        [ReplicationMethod(IFirmwareUpdateMethod.FlashDevice)]
        public virtual FirmwareFlashWrapper FlashDevice(string firmwareLocation)
        {
            // The firmware path is passed as given. It is resolved by whichever side executes
            // FlashDevice.
            object[] parameters = new object[1];
            parameters[0] = firmwareLocation;

            return Invoke<FirmwareFlashWrapper>(IFirmwareUpdateMethod.FlashDevice, parameters);
        }

        [ReplicationMethod(IFirmwareUpdateMethod.FlashPrepareDevice)]
        public virtual void FlashPrepareDevice()
        {
            // This is part of the flash sequence together with FlashDevice and FlashEnd. It is
            // invoked with no parameters and returns nothing.
            Invoke(IFirmwareUpdateMethod.FlashPrepareDevice);
        }

        [ReplicationMethod(IFirmwareUpdateMethod.FlashEnd)]
        public virtual void FlashEnd()
        {
            // This ends the flash sequence started with FlashPrepareDevice. It returns nothing, so
            // failures are not reported here.
            Invoke(IFirmwareUpdateMethod.FlashEnd);
        }

        /// <summary>
        /// Sends an IOCTL to the device
        /// </summary>
        /// <param name="ioctl">The IOCTL.</param>
        /// <param name="inData">The in data.</param>
        /// <returns>The data acquired from the IOCTL.</returns>
        [ReplicationMethod(WirelessUsbAdapterProtocolMethods.SendIoctl)]
        public virtual byte[] SendIoctl(int ioctl, byte[] inData)
        {
            // The IOCTL code goes at index 0 and the input buffer at index 1. The reply bytes come
            // back as the result.
            object[] parameters = new object[2];
            parameters[0] = ioctl;
            parameters[1] = inData;

            return Invoke<byte[]>(WirelessUsbAdapterProtocolMethods.SendIoctl, parameters);
        }

        #region IPerformanceMeasure methods

        /// <summary>
        /// Clears the device bandwidth statistics kept by this adapter protocol.
        /// </summary>
        [ReplicationMethod(IPerformanceMeasureMethod.ClearDeviceBandwidthStatistics)]
        public virtual void ClearDeviceBandwidthStatistics()
        {
            Invoke(IPerformanceMeasureMethod.ClearDeviceBandwidthStatistics);
        }

        /// <summary>
        /// Starts monitoring the device performance.
        /// </summary>
        [ReplicationMethod(IPerformanceMeasureMethod.BeginPerformanceMonitor)]
        public virtual void BeginPerformanceMonitor()
        {
            // The statistics are cleared first, so a new monitoring session does not carry counts
            // from an earlier one.
            this.ClearDeviceBandwidthStatistics();
            Invoke(IPerformanceMeasureMethod.BeginPerformanceMonitor);
        }

        /// <summary>
        /// Stops monitoring the device performance.
        /// </summary>
        [ReplicationMethod(IPerformanceMeasureMethod.EndPerformanceMonitor)]
        public virtual void EndPerformanceMonitor()
        {
            Invoke(IPerformanceMeasureMethod.EndPerformanceMonitor);
        }

        #endregion

        /// <summary>
        /// Allows a Remote/Slave Wireless USB device to ask the local Host/Master device to connect to it.
        /// </summary>
        /// <returns>true if the request was successful, false otherwise.</returns>
        [ReplicationMethod(WirelessUsbAdapterProtocolMethods.ConnectToMe)]
        public virtual bool ConnectToMe(WirelessUsbRemoteRadio remoteRadio)
        {
            // The remote radio is passed as the only parameter. The result is true only if the
            // request succeeded.
            object[] parameters = new object[1];
            parameters[0] = remoteRadio;

            return Invoke<bool>(WirelessUsbAdapterProtocolMethods.ConnectToMe, parameters);
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the WirelessUsbAdapterProtocol class.
        /// </summary>
        protected WirelessUsbAdapterProtocol()
        {
        }

        #endregion

        #region IFirmwareUpdate Interface Explicit Properties

        /// <summary>
        /// Gets a value indicating whether this instance is present.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is present; otherwise, <c>false</c>.
        /// </value>
        bool IFirmwareUpdate.IsPresent
        {
            // This explicit implementation forwards to the base class presence so IFirmwareUpdate
            // callers see the same value.
            get { return base.IsPresent; }
        }

        #endregion
    }
}
