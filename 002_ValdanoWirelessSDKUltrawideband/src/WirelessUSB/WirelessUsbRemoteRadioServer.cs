/*
 * Tracks one remote wireless USB radio on the server side: its connection state and connection
 * count, averaged link quality, bandwidth counters, error state and firmware flashing. The adapter
 * protocol server drives it through IndicateConnectable, IndicateConnecting, SetConnected and
 * SetNotConnected, and three one-shot timers move a stale Connecting, Disconnected or error state
 * back again. Device objects (Dwa, admin and USB) are attached through property setters that hook
 * events on the new object and unhook or dispose the old one. Connection-count changes run under
 * _stateLock, and SetConnectionState(NotConnected) drains every counted connection through
 * SetNotConnected before handing the state to the base class. Flashing runs FlashPrepareDevice,
 * then FlashDevice, then FlashEnd, with a background thread boot-selecting a connected device into
 * its admin image.
 */
#region START BLOCK
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Valdano.Replication;
using Valdano.Utility;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.Classes;
using Valdano.Wireless.SDK.Ultrawideband.Pnp;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Wireless.Core;
using Valdano.Wireless.SDK.Ultrawideband.Flash;
using Valdano.Wireless.SDK.Ultrawideband.WirelessUSB.Cbaf;
#endregion

namespace Valdano.Wireless.SDK.Ultrawideband.WirelessUSB
{
    /// <summary>
    /// Represents a remote radio device
    /// </summary>
    [ReplicationServerItem]
    sealed class WirelessUsbRemoteRadioServer : WirelessUsbRemoteRadio
    {
        # region SYNC BLOCK
        /// <summary>
        /// Lockout window used by IndicateConnectable: after SetNotConnected(false) restarts
        /// _disconnectTime, requests to mark the radio connectable are ignored until 1500 ms have
        /// passed.
        /// </summary>
        private const int TimerDueTimeMs = 1500;
        /// <summary>
        /// Read only by FlashPrepareDevice, which forces a DFU detach on it when the radio is
        /// Associated.
        /// </summary>
        private SimpleCbaf _cbafDevice = null;
        private DwaDevice _dwaDevice;
        private ValdanoAdminDriver _adminDevice;
        private bool _alreadyDisposed;
        private UsbDeviceServer _usbDevice;
        /// <summary>
        /// Started by StartLastDisconnectTimer and checked against a 30 second window; once Dispose
        /// sets it to null, HasLastDisconnectTimerElapsed reports true.
        /// </summary>
        private AccurateTimer _lastDisconnect = new AccurateTimer();
        /// <summary>
        /// Started in the constructor as well as on each forced disconnect, so an
        /// IndicateConnectable call within 1.5 s of construction is also ignored.
        /// </summary>
        private AccurateTimer _disconnectTime = new AccurateTimer();
        /// <summary>
        /// Next slot to write in _signalValues; it wraps to 0 once it passes the last index.
        /// </summary>
        private int _signalIndex;
        /// <summary>
        /// Ring buffer of the last five LQI samples. A value of -1 marks an empty slot, so the
        /// average only counts slots that hold a real sample; SetConnected refills every slot with
        /// -1 on the first link.
        /// </summary>
        private int[] _signalValues = new int[] { -1, -1, -1, -1, -1 };
        /// <summary>
        /// Number of live links to this radio: at most 1, or 2 when a compound connection is in
        /// use. It is changed under _stateLock with Interlocked calls and clamped so it never stays
        /// below zero.
        /// </summary>
        private int _numberConnections;
        private uint _wimediaDevAddr = 0;
        /// <summary>
        /// Serializes connection-count changes and state transitions between calls from the adapter
        /// and the timer callbacks, which run on pool threads.
        /// </summary>
        private object _stateLock = new object();
        /// <summary>
        /// Set when the admin device reports that a firmware update is about to start, and cleared
        /// on a new admin device, on a successful update or when the prep thread starts; FlashEnd
        /// skips its own boot-select-and-disconnect step while it is set.
        /// </summary>
        bool _hasTouchedFirmare = false;
        /// <summary>
        /// Samples collected by BeginStatsUpdate and summed by EndStatsUpdate; the list doubles as
        /// the lock object for both.
        /// </summary>
        private List<DEVICE_BANDWIDTH_STATISTICS> _statList = new List<DEVICE_BANDWIDTH_STATISTICS>();
        private Thread _firmwarePrepThread;
        /// <summary>
        /// Stop flag polled by FirmwarePrepareThread; FlashEnd clears it to end the thread.
        /// </summary>
        private bool _firmwarePrepThreadEnabled = false;
        /// <summary>
        /// Adapter captured when the prep thread starts, so the later boot select back to product
        /// firmware goes to the same adapter even if ParentAdapterProtocol changes or is cleared
        /// meanwhile.
        /// </summary>
        private WirelessUsbAdapterProtocolServer _prepFirmwareParent = null;
        /// <summary>
        /// Resets WirelessUsbError 6 s after a failed connection attempt.
        /// </summary>
        private System.Threading.Timer _clearErrorTimer;
        /// <summary>
        /// Turns a Disconnected (connectable) radio back into NotConnected 30 s after the last
        /// IndicateConnectable.
        /// </summary>
        private System.Threading.Timer _clearConnectableTimer;
        /// <summary>
        /// Treats a Connecting state that lasts 30 s as a failed attempt.
        /// </summary>
        private System.Threading.Timer _clearConnectingTimer;

        /// <summary>
        /// Constructs a new instance of <see cref="WirelessUsbRemoteRadioServer"/>.
        /// </summary>
        internal WirelessUsbRemoteRadioServer()
            : base()
        {
            // The timers are created disarmed (infinite due time, no period) and are armed later
            // by Change as one-shot timers; each new Change call restarts the countdown.
            this._clearErrorTimer = new System.Threading.Timer(new TimerCallback(ClearErrorTimerCallback), null, Timeout.Infinite, Timeout.Infinite);
            this._clearConnectableTimer = new System.Threading.Timer(new TimerCallback(ClearConnectableTimerCallback), null, Timeout.Infinite, Timeout.Infinite);
            this._clearConnectingTimer = new System.Threading.Timer(new TimerCallback(ClearConnectingTimerCallback), null, Timeout.Infinite, Timeout.Infinite);
            this._disconnectTime.StartTimer();
        }

        /// <summary>
        /// Dispose this instance and descendant instances.
        /// </summary>
        /// <param name="isDisposing">True to dispose managed state when disposing, false otherwise.</param>
        protected override void Dispose(bool isDisposing)
        {
            // Managed cleanup runs at most once; a second call, or a call with isDisposing false,
            // goes straight to the base class.
            if (isDisposing && !_alreadyDisposed)
            {
                _alreadyDisposed = true;

                try
                {
                    // Assigning null through the DwaDevice and UsbDev setters disposes the Dwa
                    // device and unhooks the USB property handler, which plain field clears would
                    // not do.
                    DwaDevice = null;
                    UsbDev = null;
                    // After _alreadyDisposed is set, the stats, signal and error-state methods
                    // return at their first check, so they do not reach these cleared fields.
                    _signalValues = null;
                    _lastDisconnect = null;
                    if (_statList != null)
                        _statList.Clear();

                    _statList = null;
                    if (this._clearErrorTimer != null)
                        this._clearErrorTimer.Dispose();
                    this._clearErrorTimer = null;
                    if (this._clearConnectableTimer != null)
                        this._clearConnectableTimer.Dispose();
                    this._clearConnectableTimer = null;
                    _prepFirmwareParent = null;
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }

            }

            // The base class is disposed on every call, including repeated ones.
            base.Dispose(isDisposing);
        }

        internal uint WimediaDevAddr
        {
            get { return _wimediaDevAddr; }
            set { _wimediaDevAddr = value; }
        }

        /// <summary>
        /// Read-only here; the count changes only through SetConnected and SetNotConnected.
        /// </summary>
        internal int NumberOfConnections
        {
            get { return _numberConnections; }
        }

        /// <summary>
        /// Swapping admin devices: the old one is unhooked and disposed, then the new one is hooked
        /// and its flash information published.
        /// </summary>
        internal ValdanoAdminDriver AdminDevice
        {
            get { return _adminDevice; }
            set 
            {
                // The handlers are removed before Dispose so that any CompletelyClosed raised
                // while disposing does not run _adminDevice_CompletelyClosed, which itself assigns
                // AdminDevice = null.
                if (_adminDevice != null)
                {
                    _adminDevice.CompletelyClosed -= new EventHandler(_adminDevice_CompletelyClosed);
                    _adminDevice.FirmwareUpdateComplete -= new EventHandler(_adminDevice_FirmwareUpdateComplete);
                    _adminDevice.BeforeFirmwareUpdateEvent -= new EventHandler(_adminDevice_BeforeFirmwareUpdateEvent);
                    _adminDevice.Dispose();
                }
                _adminDevice = value;
                if (value != null)
                {
                    value.CompletelyClosed += new EventHandler(_adminDevice_CompletelyClosed);
                    value.FirmwareUpdateComplete += new EventHandler(_adminDevice_FirmwareUpdateComplete);
                    value.BeforeFirmwareUpdateEvent += new EventHandler(_adminDevice_BeforeFirmwareUpdateEvent);
                    try
                    {
                        // A newly attached admin device starts with no firmware update begun on
                        // it.
                        _hasTouchedFirmare = false;
                        // Only when the admin device yields its flash information is the radio
                        // marked present and flashable, needing a power cycle rather than a
                        // computer restart, with product name, version and date copied from the
                        // device.
                        if (value.ExtraFlashInformation())
                        {
                            IsPresent = true;
                            CanFlashFirmware = true;
                            FirmwareUpdateRequiresComputerRestart = false;
                            FirmwareUpdateUpdateRequiresPowerCycle = true;
                            FirmwareProductString = value.FirmwareFactoryData.ProductName;
                            FirmwareVersion = value.FirmwareHeader.Version;
                            FirmwareDate = value.FirmwareDate;
                            DeviceDescriptionName = Name;
                        }
                        else
                        {
                            // On failure the new admin device stays attached, but the flash
                            // properties keep their earlier values.
                            Logging.Add("WirelessUsbDeviceServer.AdminDevice: Failed to extract Admin Flash Info.", MessageLevel.Error);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Add(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty string, never null, while no USB device is linked.
        /// </summary>
        internal string DriverKey
        {
            get
            {
                if (_usbDevice != null)
                    return _usbDevice.DriverKey;
                else
                    return string.Empty;
            }
        }

        /// <summary>
        /// Returns an empty string, never null, while no Dwa device is attached.
        /// </summary>
        internal string DevicePath
        {
            get
            {
                if (_dwaDevice != null)
                    return _dwaDevice.DevicePath;
                else
                    return string.Empty;
            }
        }

        internal SimpleCbaf CbafDevice
        {
            get { return _cbafDevice; }
            set { _cbafDevice = value; }
        }

        /// <summary>
        /// The previous Dwa device is disposed before the new one is stored, so assigning null
        /// closes the current device; its handlers are not removed here.
        /// </summary>
        internal DwaDevice DwaDevice
        {
            get { return _dwaDevice; }
            set 
            {
                if (this._dwaDevice != null)
                    this._dwaDevice.Dispose();
                this._dwaDevice = value;
                if (this._dwaDevice != null)
                {
                    this._dwaDevice.ClosedEvent += _dwaDevice_ClosedEvent;
                    this._dwaDevice.CompletelyClosed += _dwaDevice_CompletelyClosed;
                    this._dwaDevice.MonitorEvent += _dwaDevice_MonitorEvent;
                    // Only set when a device is attached; assigning null leaves
                    // IsPerformanceParent unchanged.
                    IsPerformanceParent = true;
                }
            }
        }

        internal UsbDeviceServer UsbDev
        {
            get { return _usbDevice; }
            set
            {
                // The equality check keeps a repeated assignment of the same device from
                // subscribing its handler a second time.
                if (_usbDevice != value)
                {
                    if (_usbDevice != null)
                        _usbDevice.OnCachedPropertyUpdate -= UnderlyingUsbDevice_OnCachedPropertyUpdate;

                    _usbDevice = value;
                    if (_usbDevice != null)
                    {
                        _usbDevice.OnCachedPropertyUpdate += new EventHandler<PropertyUpdateEventArgs>(UnderlyingUsbDevice_OnCachedPropertyUpdate);
                        // The linked USB device is flagged as reached over wireless USB and given
                        // this radio as its remote parent.
                        _usbDevice.RemoteWusbLinked = true;
                        _usbDevice.RemoteParent = this;
                    }
                }
            }
        }

        /// <summary>
        /// Runs when the replicated item is initialized: the radio starts secure and not a
        /// performance parent, an empty FriendlyName falls back to Name, and FamilyType is copied
        /// from the linked USB device if there is one.
        /// </summary>
        protected override void OnItemInitialized()
        {
            UsbDeviceServer usbDev = _usbDevice as UsbDeviceServer;
            try
            {
                IsSecure = true;
                IsPerformanceParent = false;
                if (string.IsNullOrEmpty(FriendlyName))
                    FriendlyName = Name;
                if (usbDev != null)
                    FamilyType = usbDev.FamilyType;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            base.OnItemInitialized();
        }

        /// <summary>
        /// Reacts to this radio's own cached property changes before the base class handles them,
        /// dispatching on which enum type the property identifier belongs to; any exception is
        /// logged and the base call still runs.
        /// </summary>
        protected override void OnCachedPropertyUpdateEvent(PropertyUpdateEventArgs args)
        {
            UsbDeviceServer usbDev = UnderlyingUsbDevice as UsbDeviceServer;
            UltrawidebandAdapterManagerServer mgr = UltrawidebandSDK.Manager as UltrawidebandAdapterManagerServer;
            try
            {
                if (args.PropertyIdentifier is WirelessProtocol.Properties)
                {
                    WirelessProtocol.Properties p = (WirelessProtocol.Properties)args.PropertyIdentifier;
                    if (p == Wireless.Core.WirelessProtocol.Properties.ConnectionState)
                    {
                        WirelessProtocolConnectionState wpcs = (WirelessProtocolConnectionState)args.PropertyValue;
                        //While receiving bandwidth information - we can switch from connected to disconnected state,
                        //this is a temporary switch and we need to keep the LastError showing.  Once we switch out of
                        //the CONNECTED state, the admin device communication is dead and we cannot get any new gigabit link errors
                        //from the device.
                        if (wpcs != WirelessProtocolConnectionState.Connected && wpcs != WirelessProtocolConnectionState.ConnectedInterferenceCheck)
                            LastError = WirelessRadioErrorState.None;


                        // Performance is active only in Connected or ConnectedInterferenceCheck;
                        // the radio counts as present when Associated or whenever an admin device
                        // is attached.
                        IsPerformanceActive = (wpcs == WirelessProtocolConnectionState.Connected) ||
                                              (wpcs == WirelessProtocolConnectionState.ConnectedInterferenceCheck);
                        IsPresent = (wpcs == WirelessProtocolConnectionState.Associated) ||
                                    (_adminDevice != null);
                    }
                    else if (p == Wireless.Core.WirelessProtocol.Properties.Name)
                    {
                        // An empty new name falls back to FriendlyName; the description names are
                        // then refreshed from Name and the connection cache is saved.
                        string str = args.PropertyValue as string;
                        if (string.IsNullOrEmpty(str) && !string.IsNullOrEmpty(FriendlyName))
                            Name = FriendlyName;
                        DeviceDescriptionName = Name;
                        PerformanceDescription = Name;
                        GlobalConnectionContextCache.Save();
                    }
                }
                else if (args.PropertyIdentifier is WirelessUsbRemoteRadio.WirelessUsbRemoteRadioProperty)
                {
                    WirelessUsbRemoteRadio.WirelessUsbRemoteRadioProperty p1 = (WirelessUsbRemoteRadio.WirelessUsbRemoteRadioProperty)args.PropertyIdentifier;
                    if (p1 == WirelessUsbRemoteRadioProperty.UnderlyingUsbDevice)
                    {
                        // Routes the new underlying device through the UsbDev setter so the
                        // property handler moves from the old device to the new one; usbDev is
                        // null if the underlying device is not a UsbDeviceServer.
                        UsbDev = usbDev;
                    }
                    else if (p1 == WirelessUsbRemoteRadioProperty.ConnectionSecurity)
                    {
                        // Security, lock and default changes are passed to the manager only when
                        // it is the server manager type.
                        if (mgr != null)
                            mgr.WirelessUsbDeviceConnectionSecuritySwapped(this, (RemoteConnectionSecurityStatus)args.PropertyValue);
                    }
                    else if (p1 == WirelessUsbRemoteRadioProperty.ConnectionContext)
                    {
                        // The performance key follows the CDID of the current connection context.
                        WusbRadioId cdid = (WusbRadioId)ConnectionContext.CDID;
                        PerformanceUniqueString = cdid.ToString();
                    }
                    else if (p1 == WirelessUsbRemoteRadioProperty.IsLocked)
                    {
                        if (mgr != null)
                            mgr.EnsureConnectionSecurityValidity();
                    }
                    else if (p1 == WirelessUsbRemoteRadioProperty.IsDefault)
                    {
                        if (mgr != null)
                            mgr.HandleIsDefaultPropertyChanged(this, (bool)args.PropertyValue);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            base.OnCachedPropertyUpdateEvent(args);
        }

        /// <summary>
        /// Starts the 30 second window that HasLastDisconnectTimerElapsed checks; after Dispose it
        /// does nothing.
        /// </summary>
        internal void StartLastDisconnectTimer()
        {
            if (_lastDisconnect != null)
                _lastDisconnect.StartTimer();
        }

        /// <summary>
        /// True once 30000 ms have passed since StartLastDisconnectTimer, or always after Dispose.
        /// </summary>
        internal bool HasLastDisconnectTimerElapsed()
        {
            if (_lastDisconnect == null) return true;
            return _lastDisconnect.HasTimerElapsed(30000);
        }

        /// <summary>
        /// Adds one sample to the pending list; EndStatsUpdate later folds all pending samples into
        /// one total.
        /// </summary>
        internal void BeginStatsUpdate(DEVICE_BANDWIDTH_STATISTICS stats)
        {
            if (_alreadyDisposed)
                return;
            try
            {
                lock (_statList)
                {
                    _statList.Add(stats);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Sums every pending sample into DeviceBandwidthDetails and empties the list, then queries
        /// per-child statistics. Example: two samples with BulkBytesSent 100 and 250 publish 350.
        /// </summary>
        internal void EndStatsUpdate()
        {
            if (_alreadyDisposed)
                return;
            try
            {
                lock (_statList)
                {
                    // With no pending samples the previous DeviceBandwidthDetails stays, but the
                    // bandwidth query below still runs.
                    if (_statList.Count > 0)
                    {
                        DEVICE_BANDWIDTH_STATISTICS dbs = new DEVICE_BANDWIDTH_STATISTICS();

                        foreach (DEVICE_BANDWIDTH_STATISTICS stats in _statList)
                        {
                            dbs.BulkBytesRecieved += stats.BulkBytesRecieved;
                            dbs.BulkBytesSent += stats.BulkBytesSent;
                            dbs.IsocBytesRecieved += stats.IsocBytesRecieved;
                            dbs.IsocBytesSent += stats.IsocBytesSent;
                        }
                        _statList.Clear();
                        DeviceBandwidthDetails = dbs;
                    }
                }

                // Runs outside the _statList lock, so the Dwa query does not block
                // BeginStatsUpdate callers.
                PerformBandwidthQuery();
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Ends a pending connect: only from Connecting, the connecting timer is disarmed so its
        /// failure path cannot also fire, the state drops to Disconnected, and IndicateConnectable
        /// then arms the 30 s connectable timer if the 1.5 s lockout has passed.
        /// </summary>
        internal void ClearConnecting()
        {
            try
            {
                if (ConnectionState == WirelessProtocolConnectionState.Connecting)
                {
                    this._clearConnectingTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    SetConnectionState(WirelessProtocolConnectionState.Disconnected);
                    IndicateConnectable(false);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        internal void IndicateConnectable(bool ignoreConnectionState)
        {
            try
            {
                //Only set connectable if current state is 'disconnected' or 'not connected'
                //or if explicitly asked to by the adapter manager
                WirelessProtocolConnectionState currentConnectionState = ConnectionState;
                // Example: in Connected with ignoreConnectionState false nothing happens; from
                // NotConnected, or with the flag true, the radio is marked connectable unless the
                // lockout below is still running.
                if (ignoreConnectionState || currentConnectionState == WirelessProtocolConnectionState.Disconnected ||
                                             currentConnectionState == WirelessProtocolConnectionState.NotConnected)
                {
                    //Ignore this if we just disconnected
                    if (_disconnectTime.HasTimerElapsed(WirelessUsbRemoteRadioServer.TimerDueTimeMs) == false)
                    {
                        Logging.Add("WirelessUsbRemoteRadioServer.IndicateConnectable: Ignoring - device recently disconnected", MessageLevel.Informational);
                        return;
                    }

                    // Disconnected here means seen and connectable; LastSeen is refreshed and each
                    // call restarts the 30 s countdown after which ClearConnectableTimerCallback
                    // reverts the state to NotConnected.
                    SetConnectionState(WirelessProtocolConnectionState.Disconnected);
                    LastSeen = DateTime.Now;
                    this._clearConnectableTimer.Change(30000, Timeout.Infinite);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Records the adapter as parent so the timer callback and Disconnect can reach it, then
        /// arms the 30 s connecting timer; SetConnected or ClearConnecting disarms it, otherwise
        /// ClearConnectingTimerCallback treats the attempt as failed.
        /// </summary>
        internal void IndicateConnecting(WirelessUsbAdapterProtocolServer parent)
        {
            try
            {
                Logging.Add(string.Format("WirelessUsbRemoteRadioServer.IndicateConnecting: {0}", this.Name), MessageLevel.Informational);
                lock (_stateLock)
                {
                    ParentAdapterProtocol = parent;
                    SetConnectionState(WirelessProtocolConnectionState.Connecting);
                    this._clearConnectingTimer.Change(30000, Timeout.Infinite);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Shows FailedConnectAttempt for 6 s, after which ClearErrorTimerCallback resets it; a
        /// repeated failure restarts the 6 s.
        /// </summary>
        internal void IndicateFailedConnectionAttempt()
        {
            try
            {
                Logging.Add(string.Format("WirelessUsbRemoteRadioServer.IndicateFailedConnectionAttempt: {0}", this.Name), MessageLevel.Informational);
                WirelessUsbError = WirelessUsbRemoteRadioError.FailedConnectAttempt;
                this._clearErrorTimer.Change(6000, Timeout.Infinite);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// An authenticated radio with Manual security that is not connected is only marked
        /// connectable; any other radio gets a failed-attempt error, but only under the Normal
        /// connection model. Example: an unauthenticated ConnectToMe radio just logs the event.
        /// </summary>
        internal void IndicateAuthenticationFailed()
        {
            bool indicated = true;
            try
            {
                Logging.Add(string.Format("WirelessUsbRemoteRadioServer.IndicateAuthenticationFailed: {0}", this.Name), MessageLevel.Informational);
                if (this.AuthenticationState == WirelessRadioAuthentication.Authenticated
                    && this.ConnectionSecurity == RemoteConnectionSecurityStatus.Manual
                    && this.ConnectionState != WirelessProtocolConnectionState.Connected
                    && this.ConnectionState != WirelessProtocolConnectionState.ConnectedInterferenceCheck)
                {
                    indicated = false;
                    this.IndicateConnectable(false);
                }
                if (indicated && this.ConnectionModel == WirelessUsbConnectionModel.Normal)
                    IndicateFailedConnectionAttempt();
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Drops the compound link and resets its context and address; the CDID is read first
        /// because resetting the context loses it, and the cache entry is deleted and host security
        /// data reauthenticated only for an authenticated radio.
        /// </summary>
        internal void ClearCompoundAssociations()
        {
            try
            {
                if (this.CompoundConnectionInUse)
                {
                    WusbRadioId id = this.CompoundConnectionContext.CDID;
                    this.CompoundConnectionInUse = false;
                    this.CompoundConnectionContext = new WirelessUsbConnectionContext();
                    this.CompoundDeviceAddress = new MacAddress();
                    if (AuthenticationState == WirelessRadioAuthentication.Authenticated)
                    {
                        GlobalConnectionContextCache.Delete(id);
                        ((UltrawidebandAdapterManagerServer)UltrawidebandSDK.Manager).ReAuthenticateHostAdapterSecurityData();
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// A non-empty CDID stores the compound context and device address; an empty CDID only
        /// turns compound use off and keeps the earlier context and address.
        /// </summary>
        internal bool AddCompoundChild(WirelessUsbConnectionContext cc, MacAddress devAddr)
        {
            bool store = false;

            try
            {
                Logging.Add(string.Format("WirelessUsbRemoteRadioServer.AddCompoundChild: {0} : {1}", cc.CDID, devAddr), MessageLevel.Informational);
                if (!cc.CDID.IsEmpty)
                {
                    // Inside this branch the CDID is non-empty, so this always stores true.
                    this.CompoundConnectionInUse = !cc.CDID.IsEmpty;
                    this.CompoundDeviceAddress = devAddr;
                    this.CompoundConnectionContext = cc;
                }
                else
                {
                    this.CompoundConnectionInUse = false;
                }

                // Host security data is reauthenticated and the cache saved only for an
                // authenticated radio and a non-empty connection key.
                if (AuthenticationState == WirelessRadioAuthentication.Authenticated && !cc.CK.IsEmpty)
                {
                    ((UltrawidebandAdapterManagerServer) UltrawidebandSDK.Manager).ReAuthenticateHostAdapterSecurityData();
                    GlobalConnectionContextCache.Save();
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return store;
        }

        /// <summary>
        /// Passes the raw USB device to the linked UsbDeviceServer; any exception is logged.
        /// </summary>
        internal void UpdateUsbDevice(Usb.UsbDevice usbDevice)
        {
            UsbDeviceServer usb = null;
            try
            {
                usb = UnderlyingUsbDevice as UsbDeviceServer;
                usb.SetUsbDevice(usbDevice);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }


        /// <summary>
        /// Passes the PnP device to the linked UsbDeviceServer; any exception is logged.
        /// </summary>
        internal void UpdatePnpDevice(PnpDevice pnpDevice)
        {
            UsbDeviceServer usb = null;
            try
            {
                usb = UnderlyingUsbDevice as UsbDeviceServer;
                usb.PnpDev = pnpDevice;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Turns one link-quality report into a signal level by averaging the LQI byte over the
        /// last five reports; the RSSI byte is only logged.
        /// </summary>
        internal void UpdateSignalStrength(uint linkQuality)
        {
            if (_alreadyDisposed)
                return;
            int i;
            int x = 0, n = 0;
            SignalStrength signal = SignalStrength.None;
            //Low Byte:
            //Adjusted Link Quality Indicator. (the value of SM2SN_NET_SCAN_LQI
            //minus SM2SN_NET_LOSS_USS. Higher value indicates better link.)
            //High Byte:
            //Received Signal Strength Indicator. (SM2SN_NET_SCAN_RSSI value
            //converted to unsigned byte. Higher value indicates higher signal
            //strength.)

            //the solid bars represent average LQI, averaged out over five consecutive average queries of LQI (approximately 1 second)
            byte lqi = 0;
            byte rssi = 0;

            try
            {
                // The top bit marks the packed format; without it the report is dropped and Signal
                // keeps its value. Example: 0x80003A0C gives LQI 0x0C = 12 and RSSI 0x3A = 58.
                if ((linkQuality & 0x80000000) == 0x80000000)
                {
                    //new format - bits 0-7 are LQI, bits 8-15 are RSSI
                    lqi = (byte)(linkQuality & 0x00FF);
                    rssi = (byte)((linkQuality & 0xFF00)>>8);
                }
                else
                {
                    Logging.Add("UpdateSignalStrength: Invalid format.", MessageLevel.Error);
                    return;
                }

                // The buffer is locked because SetConnected refills it from another thread.
                lock (_signalValues)
                {
                    // After the fifth sample the index is 5, so the next call wraps to slot 0 and
                    // overwrites the oldest sample.
                    if (_signalIndex > _signalValues.Length - 1)
                        _signalIndex = 0;
                    _signalValues[_signalIndex++] = lqi;

                    // Only filled slots (not -1) count toward the sum x and the count n.
                    for (i = 0; i < _signalValues.Length; i++)
                    {
                        if (_signalValues[i] > -1)
                        {
                            x += _signalValues[i];
                            n++;
                        }
                    }
                }

                // n is never zero here because the slot just written holds a non-negative LQI, so
                // at least one of the five values counts. Example: stored values 10, 14, 8, -1, -1
                // give x = 32 / 3 = 10 (integer division), which reads as Level4.
                x /= n;
                Logging.Add(string.Format("LQI: {0}, RSSI: {1}, AVG LQI: {2}", lqi, rssi, x), MessageLevel.Informational);

                // Thresholds on the averaged LQI: 12 and above is Level6, 7 to 11 is Level4, and
                // below 7 is Level2.
                if (x >= 12)
                    signal = SignalStrength.Level6;
                else if (x >= 7)
                    signal = SignalStrength.Level4;
                else
                    signal = SignalStrength.Level2;

                // Signal is assigned on every valid report, even when the level is unchanged.
                Signal = signal;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Attaches the Dwa device through the setter, which disposes any previous one, then reads
        /// its firmware strings if it opened; a device that failed to open is reported as
        /// WINUSBDriverOutOfMemory. A null argument makes the IsOpen read throw, which is logged
        /// after the old device has already been disposed.
        /// </summary>
        internal void SetDwaDevice(DwaDevice dwaDevice)
        {
            try
            {
                DwaDevice = dwaDevice;
                if (DwaDevice.IsOpen)
                {
                    FirmwareVersion = DwaDevice.FirmwareVersionString;
                    MCUFirmwareVersion = DwaDevice.MCUFirmwareVersionString;
                    Logging.Add(string.Format("Dwa device was linked to this Wireless USB Device: {0}", Name), MessageLevel.Informational);
                }
                else
                {
                    Logging.Add("Dwa device was unable to be opened", MessageLevel.Error);
                    LastError = WirelessRadioErrorState.WINUSBDriverOutOfMemory;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// The context is read, its CDID changed, and written back through the ConnectionContext
        /// property rather than changed in place.
        /// </summary>
        internal void UpdateCdid(WusbRadioId cdid)
        {
            try
            {
                WirelessUsbConnectionContext cc = ConnectionContext;
                cc.CDID = cdid;
                ConnectionContext = cc;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Same read-change-write on the connection key; the finally block updates the cache and
        /// host security data even if setting the context threw.
        /// </summary>
        internal void UpdateConnectionKey(WusbRadioId ck)
        {
            WirelessUsbConnectionContext cc = new WirelessUsbConnectionContext();
            try
            {
                cc = ConnectionContext;
                cc.CK = ck;
                ConnectionContext = cc;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                // An empty key deletes the cached context for this CDID, which is how
                // UnAuthenticate removes a stored pairing; any other key saves the cache.
                if (ck.IsEmpty)
                    GlobalConnectionContextCache.Delete(cc.CDID);
                else
                    GlobalConnectionContextCache.Save();
                UltrawidebandSDK.Manager.ReAuthenticateHostAdapterSecurityData();
            }
        }

        /// <summary>
        /// We use to issue a disconnect command and get an event when the Disconnect command fixes
        /// a device to be linked.  Now the firmware will issue a host wire link event to us and we
        /// cannot create an unexpected disconnect event or we will trigger re-link2 behavior.  (11/26/12)
        /// </summary>
        public void ResetDisconnectingStatus()
        {
            // Settles a Disconnecting radio into the state its link count implies. Example: with a
            // compound link, 0 links gives Disconnected, 2 gives Connected and 1 gives
            // ConnectedInterferenceCheck; without one, 1 link gives Connected.
            int connectionsToCheckFor = 1;
            try
            {
                if (ConnectionState == WirelessProtocolConnectionState.Disconnecting)
                {
                    lock (_stateLock)
                    {
                        if (this.CompoundConnectionInUse)
                            connectionsToCheckFor++;

                        if (_numberConnections == 0)
                            SetConnectionState(WirelessProtocolConnectionState.Disconnected);
                        else if (_numberConnections == connectionsToCheckFor)
                            SetConnectionState(WirelessProtocolConnectionState.Connected);
                        else
                            SetConnectionState(WirelessProtocolConnectionState.ConnectedInterferenceCheck);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Counts one more live link; the first link binds the radio to the adapter and resets
        /// per-connection state, and the final state depends on whether every expected link is up.
        /// </summary>
        internal void SetConnected(WirelessUsbAdapterProtocolServer parent)
        {
            UsbDeviceServer usb = null;
            //Valdano kits linked as compound device addresses (to a unique cdid) will track the
            //cdid so that if the master goes away, the associated cdid can kick-in as the master.
            int connectionCount = 1;
            int i;
            try
            {
                lock (_stateLock)
                {
                    // A compound connection expects a second link to the same radio.
                    if (this.CompoundConnectionInUse)
                        connectionCount++;

                    if (_numberConnections < 0)
                        _numberConnections = 0;

                    // Calls beyond the expected count are ignored, so a repeated connect event
                    // cannot push the count past 1, or 2 with a compound link.
                    if (_numberConnections < connectionCount)
                    {
                        // Only the first link binds parent, performance parent and USB device,
                        // empties the signal buffer, and disarms the connectable and connecting
                        // timers so they cannot revert the new state.
                        if (Interlocked.Increment(ref _numberConnections) == 1)
                        {
                            usb = UnderlyingUsbDevice as UsbDeviceServer;
                            ParentAdapterProtocol = parent;
                            PerformanceParent = parent as IPerformanceMeasure;
                            UsbDev = usb;

                            lock (_signalValues)
                            {
                                for (i = 0; i < _signalValues.Length; i++)
                                {
                                    _signalValues[i] = -1;
                                }
                                _signalIndex = 0;
                            }
                            this._clearConnectableTimer.Change(Timeout.Infinite, Timeout.Infinite);
                            this._clearConnectingTimer.Change(Timeout.Infinite, Timeout.Infinite);

                            // Starts at full strength until the first link-quality report replaces
                            // it.
                            Signal = SignalStrength.Level6;
                            UpdateErrorState(usb.ErrorState, true);
                            WirelessUsbError = Wireless.API.Ultrawideband.WirelessUSB.WirelessUsbRemoteRadioError.None;
                        }
                        // The zero value of UsbErrorState is passed; while the state is not yet
                        // Connected, UpdateErrorState clears LastError whatever value it gets.
                        UpdateErrorState(0, true);

                        // Example: with a compound link the first call leaves 1 of 2 links and
                        // ConnectedInterferenceCheck, the second reaches Connected; without one
                        // the first call reaches Connected.
                        if (_numberConnections == connectionCount)
                            SetConnectionState(WirelessProtocolConnectionState.Connected);
                        else
                            SetConnectionState(WirelessProtocolConnectionState.ConnectedInterferenceCheck);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Removes one live link; when the last link goes, the radio is torn down and becomes
        /// either connectable (Disconnected) or NotConnected depending on setConnectable.
        /// </summary>
        internal void SetNotConnected(bool setConnectable)
        {
            UsbDeviceServer usb = null;
            int connectionCount = 1;
            try
            {
                lock (_stateLock)
                {
                    if (this.CompoundConnectionInUse)
                        connectionCount++;
                    Logging.Add(string.Format("WirelessUsbRemoteRadioServer.SetNotConnected: {0} : {1}", Name, _numberConnections), MessageLevel.Informational);
                    // The count is only decremented while positive, and the teardown below runs
                    // only when this call removes the last link.
                    if (_numberConnections > 0 && Interlocked.Decrement(ref _numberConnections) == 0)
                    {
                        usb = UnderlyingUsbDevice as UsbDeviceServer;
                        // Assigning null disposes the Dwa device and unhooks the USB property
                        // handler through the setters.
                        DwaDevice = null;
                        UsbDev = null;
                        //adminDevice must be disposed in main wuadapterserver class since it requires a replication item for logging.
                        if (setConnectable == false)
                        {
                            // The parent is kept when the radio is to stay connectable, so a later
                            // connect can still reach the adapter.
                            ParentAdapterProtocol = null;
                            PerformanceParent = null;
                        }
                        if (this._clearConnectableTimer != null)
                            this._clearConnectableTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        if (this._clearConnectingTimer != null)
                            this._clearConnectingTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        // The USB device is told of the disconnect after its handler has been
                        // unhooked.
                        if (usb != null)
                            usb.HandleDeviceDisconnected();
                        UpdateErrorState(0, true);
                        WirelessUsbError = WirelessUsbRemoteRadioError.None;
                        if (setConnectable == false)
                            Signal = SignalStrength.None;
                        DeviceBandwidthDetails = new DEVICE_BANDWIDTH_STATISTICS();

                        // With setConnectable the radio is forced to Disconnected through
                        // IndicateConnectable(true) and the 1.5 s lockout is not restarted;
                        // otherwise the lockout restarts and the state becomes NotConnected. That
                        // SetConnectionState call finds the count already at zero, so it does not
                        // call back into this method.
                        if (setConnectable)
                        {
                            IndicateConnectable(true);
                        }
                        else 
                        {
                            //Lockout reconnecting for 1.5 seconds
                            if (_disconnectTime != null)
                                _disconnectTime.StartTimer();
                            
                            SetConnectionState(WirelessProtocolConnectionState.NotConnected);
                        }
                    }
                    else
                    {
                        // A compound radio that loses one of its two links drops to
                        // ConnectedInterferenceCheck, unless it is Disconnecting, where
                        // ResetDisconnectingStatus settles the state.
                        if ((_numberConnections > 0) && (_numberConnections < connectionCount) && (ConnectionState != WirelessProtocolConnectionState.Disconnecting))
                            SetConnectionState(WirelessProtocolConnectionState.ConnectedInterferenceCheck);
                        
                        UpdateErrorState(0, true);
                    }
                    // Clamp so a stray extra call never leaves a negative count.
                    if (_numberConnections < 0)
                        _numberConnections = 0;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        #endregion

        #region PRIVATE METHODS

        /// <summary>
        /// Maps a USB error code to the radio's LastError, but only while connected; in any other
        /// state LastError is cleared. Codes without a case are logged and leave LastError as it
        /// is.
        /// </summary>
        private void UpdateErrorState(UsbErrorState error, bool overwrite)
        {
            if (_alreadyDisposed)
                return;
            try
            {
                if (ConnectionState != WirelessProtocolConnectionState.Connected && 
                    ConnectionState != WirelessProtocolConnectionState.ConnectedInterferenceCheck)
                {

                    LastError = WirelessRadioErrorState.None;
                    return;
                }

                switch (error)
                {
                    case UsbErrorState.None:
                        // Logs only when an error is actually being cleared.
                        if (LastError != WirelessRadioErrorState.None)
                        {
                            Logging.Add(string.Format("WirelessUsbAdapterProtocolServer.UpdateErrorState: Clearing '{0}' error state", this.Name), MessageLevel.Informational);
                            LastError = WirelessRadioErrorState.None;
                        }
                        break;
                    case UsbErrorState.MemoryAllocationIssue:
                        LastError = WirelessRadioErrorState.WINUSBDriverOutOfMemory;
                        break;
                    case UsbErrorState.TransactionTimedOut:
                        LastError = WirelessRadioErrorState.WINUSBDriverTransactionOrRequestTimeout;
                        break;
                    case UsbErrorState.TransactionStalled:
                        LastError = WirelessRadioErrorState.WINUSBDriverTransactionOrRequestError;
                        break;
                    default:
                        Logging.Add(string.Format("WirelessUsbAdapterProtocolServer.UpdateErrorState: Uhandled error state: '{0}'", error), MessageLevel.Informational);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Set the connection state on the connection
        /// </summary>
        /// <param name="state"></param>
        internal override void SetConnectionState(WirelessProtocolConnectionState state)
        {
            // For NotConnected, every counted link is removed first by calling
            // SetNotConnected(false) until the count reaches zero; the last of those calls passes
            // NotConnected to the base itself. So the check below sees NotConnected when the loop
            // ran, and the earlier state when the count was already zero. An unauthenticated
            // ConnectToMe radio then loses its CDID.
            try
            {
                //If we are told to disconnect forcibly (from BCP or if we just lost connection) - then update correct count and reset context
                if (state == WirelessProtocolConnectionState.NotConnected)
                {
                    while (_numberConnections > 0)
                    {
                        SetNotConnected(false);
                    }
                    if (ConnectionState == WirelessProtocolConnectionState.NotConnected && ConnectionModel == WirelessUsbConnectionModel.ConnectToMe && AuthenticationState != WirelessRadioAuthentication.Authenticated)
                    {
                        UpdateCdid(WusbRadioId.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            // The base class stores the state even if the cleanup above threw.
            base.SetConnectionState(state);
        }
        #endregion

        #region The implementation methods

        /// <summary>
        /// Records the association for the primary connection or, when a compound link with a
        /// different CDID is in use, as a compound child, then saves the cache and reauthenticates
        /// host security data if authenticated.
        /// </summary>
        public void Authenticate(AssociationMethod assocMethod, WirelessUsbConnectionContext cc, MacAddress macAddress)
        {
            bool makeConnection = true;
            try
            {
                if (AuthenticationState == WirelessRadioAuthentication.Authenticated)
                {
                    Logging.Add(string.Format("WirelessUsbDeviceServer.Authenticate: {0} is already authenticated.", Name), MessageLevel.Informational);

                    // Re-authenticating with a new CDID deletes the cached entry of the old one.
                    if (!ConnectionContext.CDID.IsEmpty && ConnectionContext.CDID != cc.CDID)
                    {
                        Logging.Add(string.Format("WirelessUsbDeviceServer.Authenticate: {0} is being deleted, since we're changing the CDID to {1}.",
                            ConnectionContext.CDID, cc.CDID), MessageLevel.Informational);
                        GlobalConnectionContextCache.Delete(ConnectionContext.CDID);
                    }
                }
                // The primary context is replaced when no compound link is in use or the CDID
                // matches it; otherwise the call adds a compound child.
                if (!CompoundConnectionInUse || (ConnectionContext.CDID == cc.CDID))
                {
                    // When the auto-associate capability flag is set and the method is not Auto,
                    // the context and address are stored here but the security and authentication
                    // state below are left unchanged.
                    MethodAssociated = assocMethod;
                    ConnectionContext = cc;
                    DeviceAddress = macAddress;

                    //An Valdano device allows us to pass non-standard addresses, but still connect to the device.
                    // (i.e. 'admin connectivity', 'quick link')
                    if (!IsValdanoAutoAssociateCapable || assocMethod == AssociationMethod.Auto)
                    {
                        // With a compound link, if another radio is already Connected with its own
                        // compound link, this one gets Manual security instead of Automatic.
                        if (CompoundConnectionInUse)
                        {
                            foreach (WirelessUsbRemoteRadioServer rr in UltrawidebandSDK.Manager.WirelessProtocols.SafeList)
                            {
                                if (rr != this && rr.ConnectionState == WirelessProtocolConnectionState.Connected && rr.CompoundConnectionInUse)
                                {
                                    makeConnection = false;
                                    break;
                                }
                            }
                        }

                        ConnectionSecurity = RemoteConnectionSecurityStatus.Manual;
                        if (makeConnection == true)
                        {
                            ConnectionSecurity = RemoteConnectionSecurityStatus.Automatic;
                        }
                        AuthenticationState = WirelessRadioAuthentication.Authenticated;
                    }
                }
                else
                {
                    //Just publish the compound device as an authenticated device with unsecure status.
                    AddCompoundChild(cc, macAddress);
                }

                // Runs for every authenticated radio, including one that was already authenticated
                // and the compound-child path.
                if (AuthenticationState == WirelessRadioAuthentication.Authenticated)
                {
                    ((UltrawidebandAdapterManagerServer) UltrawidebandSDK.Manager).ReAuthenticateHostAdapterSecurityData();
                    GlobalConnectionContextCache.Save();
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Order: hide the adapter's failure message if connected, mark unauthenticated, drop
        /// compound links, clear the connection key (which deletes the cached context and
        /// reauthenticates host security data), then disconnect.
        /// </summary>
        public override void UnAuthenticate()
        {
            WirelessUsbAdapterProtocolServer parent = null;

            try
            {
                Logging.Add(string.Format("WirelessUsbRemoteRadioServer.UnAuthenticate: {0}", ConnectionContext.CDID), MessageLevel.Informational);
                
                if (ConnectionState == WirelessProtocolConnectionState.Connected)
                {
                    if ((parent = ParentAdapterProtocol as WirelessUsbAdapterProtocolServer) != null)
                    {
                        parent.HideDeviceAuthenticationFailureMessage();
                    }
                }

                AuthenticationState = WirelessRadioAuthentication.UnAuthenticated;
                ClearCompoundAssociations();
                UpdateConnectionKey(WusbRadioId.Empty);
                // Disconnect only acts from Connected or ConnectedInterferenceCheck; in other
                // states it just logs.
                this.Disconnect();
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// A radio that is not Disconnected is only logged as not connectable and the request is
        /// still forwarded; with no parent the call throws, which is logged and returns false.
        /// </summary>
        public override bool ConnectToMe()
        {
            WirelessUsbAdapterProtocolServer parent = null;

            try
            {
                Logging.Add(string.Format("WirelessUsbRemoteRadioServer.ConnectToMe: {0}", Name), MessageLevel.Informational);
                if (ConnectionState != WirelessProtocolConnectionState.Disconnected)
                {
                    Logging.Add("WirelessUsbRemoteRadioServer.ConnectToMe: Device is not connectable!", MessageLevel.Error);
                }
                parent = ParentAdapterProtocol as WirelessUsbAdapterProtocolServer;
                return parent.ConnectToMe(this);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return false;
        }

        /// <summary>
        /// Needs a parent adapter and a non-empty device address; the adapter boot-selects the
        /// device into its wireless admin image and the radio is then disconnected.
        /// </summary>
        public override void AttemptWirelessBootSelectToAdmin()
        {
            WirelessUsbAdapterProtocolServer parent = ParentAdapterProtocol as WirelessUsbAdapterProtocolServer;
            try
            {
                if (parent != null)
                {
                    if (!DeviceAddress.IsEmpty)
                    {
                        parent.BootSelect(DeviceAddress, WUSBHostPALDeviceBootSelect_t.BootSelectImage.WirelessAdmin, true, true);
                        this.Disconnect();
                    }
                    else
                    {
                        Logging.Add("WirelessUsbRemoteDeviceServer.AttemptWirelessBootSelectToAdmin: Device address is not valid.", MessageLevel.Error);
                    }
                }
                else
                {
                    Logging.Add("WirelessUsbRemoteDeviceServer.AttemptWirelessBootSelectToAdmin: Device is not connected.", MessageLevel.Error);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// While Disconnecting, waits up to 6 s in 20 ms steps for NotConnected; on timeout the
        /// radio is removed from the parent's connected list. The base Delete always runs
        /// afterwards.
        /// </summary>
        public override void Delete()
        {
            WirelessUsbAdapterProtocolServer parent = null;
            try
            {
                parent = ParentAdapterProtocol as WirelessUsbAdapterProtocolServer;
                if (parent != null && ConnectionState == WirelessProtocolConnectionState.Disconnecting)
                {
                    AccurateTimer timer = new AccurateTimer();
                    timer.StartTimer();
                    while (ConnectionState != WirelessProtocolConnectionState.NotConnected)
                    {
                        if (timer.HasTimerElapsed(6000))
                        {
                            Logging.Add("WirelessUsbRemoteRadioServer.Delete: Device never went to 'Not Connected'.", MessageLevel.Error);
                            if (parent != null)
                                parent.RemoveFromConnectedList(this);
                            break;
                        }
                        Thread.Sleep(20);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            base.Delete();
        }

        /// <summary>
        /// Returns UnknownFailure unless the parent's disconnect was tried; that includes the
        /// no-parent path, which still forces NotConnected.
        /// </summary>
        public override WiCenterResultCode Disconnect()
        {
            WiCenterResultCode status = WiCenterResultCode.UnknownFailure;
            WirelessUsbAdapterProtocolServer parent = ParentAdapterProtocol as WirelessUsbAdapterProtocolServer;
            try
            {
                WirelessProtocolConnectionState currentState = ConnectionState;

                if (currentState == WirelessProtocolConnectionState.Connected
                    || currentState == WirelessProtocolConnectionState.ConnectedInterferenceCheck)
                {
                    Logging.Add(string.Format("Wireless USB Device [{0}] is being disconnected", this.Name), MessageLevel.Informational);
                    if (parent != null)
                    {
                        // Disconnecting is set before the parent is asked, and restored to the
                        // earlier state on failure unless something has already moved the state
                        // on.
                        SetConnectionState(WirelessProtocolConnectionState.Disconnecting);
                        if ((status = parent.Disconnect(this)) != WiCenterResultCode.Success)
                        {
                            if (ConnectionState == WirelessProtocolConnectionState.Disconnecting)
                                SetConnectionState(currentState);
                        }
                    }                    
                    else
                    {
                        Logging.Add(string.Format("Wireless USB Device [{0}] did not have a parent adapter protocol set!!!!", this.Name), MessageLevel.Debug);
                        SetConnectionState(WirelessProtocolConnectionState.NotConnected);
                    }
                }
                else
                {
                    Logging.Add(string.Format("Wireless USB Device [{0}] is not connected, cannot disconnect it.", this.Name), MessageLevel.Error);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return status;
        }

        /// <summary>
        /// Clears the host's counters for this CDID when a parent exists, and zeroes the local
        /// details in any case.
        /// </summary>
        public override void ClearDeviceBandwidthStatistics()
        {
            WirelessUsbAdapterProtocolServer parent = null;
            try
            {
                parent = ParentAdapterProtocol as WirelessUsbAdapterProtocolServer;
                if (parent != null)
                {
                    parent.ClearDeviceBandwidthStatistics(ConnectionContext.CDID);
                }
                DeviceBandwidthDetails = new DEVICE_BANDWIDTH_STATISTICS();
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Only sets the flag; any monitoring reacting to it lies outside this class.
        /// </summary>
        public override void BeginPerformanceMonitor()
        {
            try
            {
                PerformanceMonitoringEnabled = true;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        public override void EndPerformanceMonitor()
        {
            try
            {
                PerformanceMonitoringEnabled = false;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        #endregion
        /// <summary>
        /// Clears, on a pool thread, the counters of the device at usbDeviceAddress behind this
        /// device: the host clears this link's counters and the device's details start at zero.
        /// The callback, if any, gets state once that is done.
        /// </summary>
        internal void ClearDeviceBandwidthStatisticsAsync(uint usbDeviceAddress, WaitCallback callback, object state)
        {
            // Runs on a pool thread; an exception is logged and the callback is then not invoked.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    WirelessUsbAdapterProtocolServer parent = ParentAdapterProtocol as WirelessUsbAdapterProtocolServer;
                    if (parent != null)
                    {
                        parent.ClearDeviceBandwidthStatistics(ConnectionContext.CDID);
                    }
                    UsbDeviceServer usb = UnderlyingUsbDevice as UsbDeviceServer;
                    // No linked USB device, or no device at that address, leaves the child
                    // counters untouched.
                    UsbDeviceServer child = usb == null ? null : usb.FindCascadedAttachedDevice(usbDeviceAddress);
                    if (child != null)
                    {
                        child.DeviceBandwidthDetails = new DEVICE_BANDWIDTH_STATISTICS();
                    }
                    if (callback != null)
                    {
                        callback(state);
                    }
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
            });
        }

        /// <summary>
        /// Asks the Dwa device for per-child bandwidth counters and writes each onto the attached
        /// USB device found by its PDO path, making this radio that device's performance parent;
        /// with no Dwa device nothing happens.
        /// </summary>
        internal void PerformBandwidthQuery()
        {
            if (_alreadyDisposed)
                return;

            WUSBHostPALBandwidthStatisticsRequest_t stats;
            DwaDevice dwa = null;
            UsbDeviceServer inUsb = null;
            UsbDeviceServer outUsb = null;

            try
            {
                dwa = DwaDevice;
                if (dwa != null)
                {
                    inUsb = UnderlyingUsbDevice as UsbDeviceServer;
                    if (dwa.QueryBandwidthStatistics(out stats))
                    {
                        foreach (WUSB_CHILD_BANDWIDTH_INFO stat in stats.ChildDevices)
                        {
                            // A path with no matching device is logged and the remaining children
                            // are still processed.
                            outUsb = inUsb.FindCascadedAttachedDevice(stat.PdoPath);
                            if (outUsb != null)
                            {
                                outUsb.DeviceBandwidthDetails = stat.DeviceStatistics;
                                outUsb.PerformanceParent = this;
                            }
                            else
                            {
                                
                                Logging.Add(string.Format("WirelessUsbRemoteDeviceServer.PerformBandwidthQuery: PdoPath: '{0}' is not mapped to a remote device!", stat.PdoPath), MessageLevel.Error);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex.Message, MessageLevel.Error);
            }
        }

        #region Event Handlers

        /// <summary>
        /// Event handler that is signalled after the admin device is opened.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _adminDevice_OpenedEvent(object sender, EventArgs e)
        {
            if (_alreadyDisposed)
                return;
        }

        /// <summary>
        /// Event handler that is signalled before a firmware update is to proceed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _adminDevice_BeforeFirmwareUpdateEvent(object sender, EventArgs e)
        {
            // Marks that an update has started, so FlashEnd will not boot-select and disconnect on
            // its own.
            _hasTouchedFirmare = true;
        }

        /// <summary>
        /// Event handler that is signalled after a firmware update has completed.  This involves a restore of the
        /// current boot image to slot 0.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _adminDevice_FirmwareUpdateComplete(object sender, EventArgs e)
        {
            // First restores the product firmware boot selection, through the adapter captured by
            // the prep thread or else the current parent, then clears the captured adapter so
            // FlashEnd uses ParentAdapterProtocol. The second try block still runs if the boot
            // select fails.
            if (_alreadyDisposed) return;
            try
            {
                if (_prepFirmwareParent != null)
                {
                    _prepFirmwareParent.BootSelect(MacAddress.Empty, WUSBHostPALDeviceBootSelect_t.BootSelectImage.ProductFirmware, false, false);
                }
                else
                {
                    WirelessUsbAdapterProtocolServer parent = ParentAdapterProtocol as WirelessUsbAdapterProtocolServer;
                    if (parent != null)
                    {
                        parent.BootSelect(MacAddress.Empty, WUSBHostPALDeviceBootSelect_t.BootSelectImage.ProductFirmware, false, false);
                    }
                }
                _prepFirmwareParent = null;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            try
            {
                // On success the touch flag is cleared and a Connected radio is disconnected.
                if (_adminDevice.FirmwareUpdateSuccess)
                {
                    _hasTouchedFirmare = false;
                    if (ConnectionState == WirelessProtocolConnectionState.Connected)
                    {
                        Disconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Event handler that is signalled after the Admin device is closed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _adminDevice_CompletelyClosed(object sender, EventArgs e)
        {
            // Detaches the admin device through the setter, which unhooks and disposes it; the
            // radio is no longer present or flashable, and an Associated radio becomes
            // NotConnected.
            if (_alreadyDisposed)
                return;
            try
            {
                AdminDevice = null;
                IsPresent = false;
                CanFlashFirmware = false;
                if (ConnectionState == WirelessProtocolConnectionState.Associated)
                    SetConnectionState(WirelessProtocolConnectionState.NotConnected);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Event handler that is signalled when the cached items on the UsbDevice have updated.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UnderlyingUsbDevice_OnCachedPropertyUpdate(object sender, PropertyUpdateEventArgs e)
        {
            // Mirrors changes on the linked USB device: family type, error state, whether its
            // address is an authenticated one, and a cache save when its driver key changes.
            if (_alreadyDisposed)
                return;
            try
            {
                if (e.PropertyIdentifier is UsbDevice.UsbDevicePropertyEnum)
                {
                    UsbDevice.UsbDevicePropertyEnum p = (UsbDevice.UsbDevicePropertyEnum)e.PropertyIdentifier;

                    if (p == UsbDevice.UsbDevicePropertyEnum.FamilyType)
                    {
                        FamilyType = (DeviceFamily)e.PropertyValue;
                    }
                    else if (p == UsbDevice.UsbDevicePropertyEnum.ErrorState)
                    {
                        // Passed through UpdateErrorState, so it only shows while the radio is
                        // connected.
                        UpdateErrorState((UsbErrorState)e.PropertyValue, false);
                    }
                    else if (p == UsbDevice.UsbDevicePropertyEnum.UsbDeviceAddress)
                    {
                        HasAuthenticatedDeviceAddress = WusbConstants.IsAuthenticatedAddress((uint)e.PropertyValue);
                    }
                    else if (p == UsbDevice.UsbDevicePropertyEnum.DriverKey)
                    {
                        GlobalConnectionContextCache.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Event handler that is signalled after the dwa device receives a monitor event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void _dwaDevice_MonitorEvent(object sender, MonitorEventArgs args)
        {
            // Only device-connection-status events are acted on; other event types are logged.
            // Arguments of another type make the cast yield null, and the resulting exception is
            // logged.
            if (_alreadyDisposed)
                return;

            Logging.Add("WirelessUsbRemoteDeviceServer._dwaDevice_MonitorEvent", MessageLevel.Informational);
            try
            {
                WirelessUSBPALMonitorEventArgs a = args as WirelessUSBPALMonitorEventArgs;
                Logging.Add(string.Format("Dwa Monitor Event: {0}", a.ArgsHeader.EventType), MessageLevel.Informational);
                switch ((WusbPalMonitorEventCode)a.ArgsHeader.EventType)
                {
                    case WusbPalMonitorEventCode.WUSB_HOST_PAL_EVENT_TYPE_DEVICE_CONNECTION_STATUS:
                        MessageDeviceConnectionStatus(a.DeviceConnStatus);
                        break;
                    default:
                        Logging.Add(string.Format("Unhandled Dwa Event: {0}", a.ArgsHeader.EventType), MessageLevel.Error);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Event handler that is signalled after a dwa device is closed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _dwaDevice_ClosedEvent(object sender, EventArgs e)
        {
            // Only logs; the device is detached in _dwaDevice_CompletelyClosed.
            if (_alreadyDisposed)
                return;
            try
            {
                Logging.Add("WirelessUsbRemoteDeviceServer._dwaDevice_ClosedEvent", MessageLevel.Informational);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Event handler that is signalled after a dwa device is totally closed (no threads are
        /// using any methods)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _dwaDevice_CompletelyClosed(object sender, EventArgs e)
        {
            if (_alreadyDisposed)
                return;
            try
            {
                Logging.Add("WirelessUsbRemoteDeviceServer._dwaDevice_CompletelyClosed", MessageLevel.Informational);
                // The setter disposes the closed device and clears the field.
                DwaDevice = null;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Fires 30 s after IndicateConnecting unless SetConnected or ClearConnecting disarmed it.
        /// If the radio is still Connecting, the attempt is flagged as failed and the radio forced
        /// to NotConnected; a ConnectToMe radio that is the adapter's quick link device gets a new
        /// quick link request, while a radio under any other model has its authentication context
        /// removed.
        /// </summary>
        private void ClearConnectingTimerCallback(object state)
        {
            WirelessUsbAdapterProtocolServer wa = ParentAdapterProtocol as WirelessUsbAdapterProtocolServer;
            WirelessProtocolConnectionState state1;
            try
            {
                Logging.Add(string.Format("WirelessUsbRemoteDeviceServer.ClearConnectingTimerCallback: {0}", Name), MessageLevel.Informational);
                lock (_stateLock)
                {
                    state1 = ConnectionState;

                    Logging.Add(string.Format("WirelessUsbRemoteDeviceServer.ClearConnectingTimerCallback: {0}", state1), MessageLevel.Informational);
                    if (state1 == WirelessProtocolConnectionState.Connecting)
                    {
                        //If we timeout while connecting, attempt to connect again
                        IndicateFailedConnectionAttempt();
                        SetConnectionState(WirelessProtocolConnectionState.NotConnected);
                        if (wa != null)
                        {
                            if (ConnectionModel == WirelessUsbConnectionModel.ConnectToMe)
                            {
                                if (wa.QuickLinkDevice == this)
                                {
                                    wa.ConnectToMe(null);
                                }
                            }
                            else
                            {
                                wa.RemoveAuthenticationContext(ConnectionContext.CDID);
                            }
                        }
                        else
                        {
                            Logging.Add("ClearConnectingTimerCallback: ERROR parent isn't set!", MessageLevel.Error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// After 30 s without a fresh IndicateConnectable, a radio still Disconnected reverts to
        /// NotConnected; any other state is left alone.
        /// </summary>
        private void ClearConnectableTimerCallback(object state)
        {
            try
            {
                lock (_stateLock)
                {
                    if (ConnectionState == WirelessProtocolConnectionState.Disconnected)
                    {
                        SetConnectionState(WirelessProtocolConnectionState.NotConnected);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Ends the 6 s display of a connection-attempt error.
        /// </summary>
        private void ClearErrorTimerCallback(object state)
        {
            try
            {
                WirelessUsbError = WirelessUsbRemoteRadioError.None;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Logs the event fields with the key masked. Connect, disconnect and configuration changes
        /// re-enumerate the radio as a USB hub; configuration or interface failures also flag the
        /// child device's isochronous error, then re-enumerate.
        /// </summary>
        private void MessageDeviceConnectionStatus(WUSBHostPALEventDeviceConnectionStatusEvent_t args)
        {
            Logging.Add("== Device Connection Status Event ==", MessageLevel.Monitor);
            Logging.Add(string.Format("CDID         : {0}", args.CDID), MessageLevel.Monitor);
            Logging.Add("CK           : <hidden>", MessageLevel.Monitor);
            Logging.Add(string.Format("Status       : {0}", args.Status), MessageLevel.Monitor);
            Logging.Add(string.Format("DeviceAddress: {0}", args.DeviceAddress), MessageLevel.Monitor);
            Logging.Add(string.Format("LinkQuality  : {0}", args.LinkQuality), MessageLevel.Monitor);
            Logging.Add(string.Format("Reason       : {0}", args.Reason), MessageLevel.Monitor);
            WirelessUsbAdapterProtocolServer parent = ParentAdapterProtocol as WirelessUsbAdapterProtocolServer;
            UsbDeviceServer inUsb = UnderlyingUsbDevice as UsbDeviceServer;

            UsbDeviceServer outUsb = null;
            switch (args.Status)
            {
                case WUSBHostPALEventDeviceConnectionStatusEvent_t.EventConnectionStatus.Connected:
                case WUSBHostPALEventDeviceConnectionStatusEvent_t.EventConnectionStatus.Disconnected:
                case WUSBHostPALEventDeviceConnectionStatusEvent_t.EventConnectionStatus.ConfigurationChanged:
                    if (parent != null)
                        parent.EnumerateWirelessUsbDeviceAsUsbHub();
                    else
                        Logging.Add("WirelessUsbDevice.MessageDeviceConnectionStatus: Parent was not set..", MessageLevel.Error);
                    break;
                case WUSBHostPALEventDeviceConnectionStatusEvent_t.EventConnectionStatus.ConfigurationFailed:
                case WUSBHostPALEventDeviceConnectionStatusEvent_t.EventConnectionStatus.SelectInterfaceFailed:
                    outUsb = inUsb.FindCascadedAttachedDevice(args.DeviceAddress);
                    // IsocErrorOccured limits the flagging to the first failure on a given device.
                    if (outUsb != null && outUsb.IsocErrorOccured == false)
                    {
                        outUsb.IsocErrorOccured = true;
                        outUsb.ErrorState = UsbErrorState.IsocIssue;
                        if (parent != null)
                        {
                            // The adapter's error goes to DeviceNotSupportedIsoch and straight
                            // back to None, leaving no standing error on the adapter.
                            parent.ErrorWirelessUsb = WirelessUsbAdapterProtocolError.DeviceNotSupportedIsoch;
                            parent.ErrorWirelessUsb = WirelessUsbAdapterProtocolError.None;
                        }
                        else
                        {
                            Logging.Add("WirelessUsbDevice.MessageDeviceConnectionStatus: Parent was not set..", MessageLevel.Error);
                        }
                    }
                    if (parent != null)
                        parent.EnumerateWirelessUsbDeviceAsUsbHub();
                    else
                        Logging.Add("WirelessUsbDevice.MessageDeviceConnectionStatus: Parent was not set..", MessageLevel.Error);
                    break;
                // These statuses are only logged by the lines above.
                case WUSBHostPALEventDeviceConnectionStatusEvent_t.EventConnectionStatus.AuthenticationFailed:
                case WUSBHostPALEventDeviceConnectionStatusEvent_t.EventConnectionStatus.AuthorizationFailed:
                case WUSBHostPALEventDeviceConnectionStatusEvent_t.EventConnectionStatus.LinkQualityChanged:
                    //Just do these log messages, nothing else is needed.
                    break;
                default:
                    Logging.Add(string.Format("Unhandled Status Event: {0}", args.Status), MessageLevel.Error);
                    break;
            }


        }

        #endregion

        #region FLASH HANDLING

        /// <summary>
        /// Cleans up whatever state the device was in pre-flash handling
        /// </summary>
        public override void FlashEnd()
        {
            // Three stages, each in its own try so a failure does not skip the rest: stop the prep
            // thread, waiting up to 5 s before aborting it; restore the product firmware boot
            // selection; and, if no update was started and the radio is still Connected with an
            // open admin device, select boot image one and disconnect after 100 ms.
            AccurateTimer timer = new AccurateTimer();
            try
            {
                _firmwarePrepThreadEnabled = false;
                if (_firmwarePrepThread != null && _firmwarePrepThread.IsAlive)
                {
                    timer.StartTimer();
                    while (_firmwarePrepThread.IsAlive)
                    {
                        if (timer.HasTimerElapsed(5000))
                        {
                            _firmwarePrepThread.Abort();
                            break;
                        }
                    }
                }
                _firmwarePrepThread = null;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            try
            {
                if (_prepFirmwareParent != null)
                {
                    _prepFirmwareParent.BootSelect(MacAddress.Empty, WUSBHostPALDeviceBootSelect_t.BootSelectImage.ProductFirmware, false, false);
                }
                else
                {
                    WirelessUsbAdapterProtocolServer parent = ParentAdapterProtocol as WirelessUsbAdapterProtocolServer;
                    if (parent != null)
                    {
                        parent.BootSelect(MacAddress.Empty, WUSBHostPALDeviceBootSelect_t.BootSelectImage.ProductFirmware, false, false);
                    }
                    else
                    {
                        Logging.Add("FlashEnd: Unable to BootSelect Parent", MessageLevel.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            try
            {
                // _hasTouchedFirmare being false means no update began, so the boot image is
                // chosen here instead of in _adminDevice_FirmwareUpdateComplete.
                if (!_hasTouchedFirmare && ConnectionState == WirelessProtocolConnectionState.Connected)
                {
                    if (_adminDevice != null && _adminDevice.IsOpen)
                    {
                        FlashHelper.InitializeFlashInterface(_adminDevice, null);
                        FlashHelper.imp_selectForBoot(T_E_BOOT_IMAGE_OPTION.BOOT_ONE);
                        Thread.Sleep(100);
                        Disconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Performs any pre-flash handling on the device
        /// </summary>
        public override void FlashPrepareDevice()
        {
            // When Associated, forces a DFU detach on the Cbaf device if any and blocks up to 60
            // s, polling every 10 ms, for the admin device to open. When Connected it starts the
            // background prep thread and returns at once; other states do nothing.
            AccurateTimer timer = new AccurateTimer();
            try
            {
                Logging.Add("WirelessUsbDeviceServer.FlashPrepareDevice: Starting...", MessageLevel.Informational);
                if (ConnectionState == WirelessProtocolConnectionState.Associated)
                {
                    if (_cbafDevice != null)
                    {
                        _cbafDevice.ForceDFUDetach();
                    }
                    Logging.Add("WirelessUsbDeviceServer.FlashPrepareDevice: Waiting on Admin Device...", MessageLevel.Informational);
                    timer.StartTimer();
                    while ((_adminDevice == null || _adminDevice.IsOpen == false))
                    {
                        if (timer.HasTimerElapsed(60000))
                        {
                            Logging.Add("WirelessUsbDeviceServer.FlashPrepareDevice: Admin device took too long, stopping...", MessageLevel.Informational);
                            break;
                        }
                        Thread.Sleep(10);
                    }
                }
                else if (ConnectionState == WirelessProtocolConnectionState.Connected)
                {
                    BeginFirmwarePrepareThread();
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

        }

        /// <summary>
        /// Only for boot-selectable radios: records the adapter used for later boot selects and
        /// starts a background thread, which does not keep the process alive.
        /// </summary>
        private void BeginFirmwarePrepareThread()
        {
            try
            {
                if (IsValdanoBootSelectable)
                {
                    IsPresent = true;
                    _hasTouchedFirmare = false;
                    _prepFirmwareParent = ParentAdapterProtocol as WirelessUsbAdapterProtocolServer;
                    _firmwarePrepThreadEnabled = true;
                    _firmwarePrepThread = new Thread(new ThreadStart(FirmwarePrepareThread));
                    _firmwarePrepThread.Name = "_firmwarePrepThread";
                    _firmwarePrepThread.IsBackground = true;
                    _firmwarePrepThread.Start();
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Up to 10 rounds: wait up to 10 s for Connected (going on after a timeout), boot-select
        /// the device into its admin image and disconnect, then wait up to 25 s for the admin
        /// device to open. Worst case 10 × (10 + 25) = 350 s of waiting.
        /// </summary>
        private void FirmwarePrepareThread()
        {
            AccurateTimer timer = new AccurateTimer();
            try
            {
                if (IsValdanoBootSelectable)
                {
                    for (int n = 0; n < 10; n++)
                    {
                        if (_firmwarePrepThreadEnabled == false) break;
                        timer.StartTimer();
                        while (ConnectionState != WirelessProtocolConnectionState.Connected)
                        {
                            // Throwing leaves both nested loops at once when FlashEnd clears the
                            // flag; the exception is caught and logged below.
                            if (_firmwarePrepThreadEnabled == false)
                                throw (new Exception("FirmwarePrepareThread has been killed"));
                            Logging.Add("FlashPrepareDevice: Waiting on device to connect wirelessly...", MessageLevel.Informational);
                            if (timer.HasTimerElapsed(10000))
                            {
                                Logging.Add("FlashPrepareDevice: Timed out waiting on device to connect.", MessageLevel.Informational);
                                break;
                            }
                            Thread.Sleep(50);
                        }
                        if (IsValdanoBootSelectable)
                        {
                            _prepFirmwareParent.BootSelect(DeviceAddress, WUSBHostPALDeviceBootSelect_t.BootSelectImage.WirelessAdmin, false, false);
                            this.Disconnect();
                        }

                        timer.StartTimer();
                        while (_adminDevice == null || _adminDevice.IsOpen == false)
                        {
                            if (_firmwarePrepThreadEnabled == false)
                                throw (new Exception("FirmwarePrepareThread has been killed"));
                            //if Device is Default Device, disable this check because we will run into loop trying to DFU Authenticate it.
                            if (IsDefault == false && ConnectionModel == WirelessUsbConnectionModel.ConnectToMe && ConnectionState == WirelessProtocolConnectionState.Disconnected)
                            {
                                Logging.Add("FlashPrepareDevice: Issuing quick link request on Quick Link device", MessageLevel.Informational);
                                if (ConnectToMe() == false)
                                {
                                    Logging.Add("FlashPrepareDevice: QuickLink Request failed!", MessageLevel.Error);
                                }
                            }
                            Logging.Add("FlashPrepareDevice: Waiting on ADMIN device to connect wirelessly...", MessageLevel.Informational);
                            if (timer.HasTimerElapsed(25000))
                            {
                                Logging.Add("FlashPrepareDevice: Timed out waiting on ADMIN device to connect.", MessageLevel.Informational);
                                break;
                            }
                            Thread.Sleep(50);
                        }

                        // Once the admin device is open, the boot selection goes back to the
                        // product firmware image and the radio is marked flashable without a power
                        // cycle or restart, ending the rounds.
                        if (_adminDevice != null && _adminDevice.IsOpen)
                        {
                            Logging.Add("FlashPrepareDevice: Admin device has arrived.", MessageLevel.Informational);
                            _prepFirmwareParent.BootSelect(MacAddress.Empty,WUSBHostPALDeviceBootSelect_t.BootSelectImage.ProductFirmware, false, false);
                            this.CanFlashFirmware = true;
                            IsPresent = true;
                            FirmwareUpdateRequiresComputerRestart = false;
                            FirmwareUpdateUpdateRequiresPowerCycle = false;
                            break;
                        }
                    }
                }
                else
                {
                    Logging.Add("WirelessUsbDeviceServer.FlashPrepareDevice: Device is conencted wirelessly but not boot selectable", MessageLevel.Error);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// performs a flash operation on this remote wireless device
        /// </summary>
        /// <param name="firmwarePath"></param>
        /// <returns></returns>
        public override FirmwareFlashWrapper FlashDevice(string firmwarePath)
        {
            // Returns null unless the radio is flashable and its admin device is open; otherwise
            // the wrapper is built around the admin device and the firmware path.
            FirmwareFlashWrapperServer wrapper = null;
            try
            {
                Logging.Add("WirelessUsbDeviceServer.FlashDevice: Starting...", MessageLevel.Informational);
                if (CanFlashFirmware)
                {
                    if (_adminDevice != null && _adminDevice.IsOpen)
                    {
                        wrapper = new FirmwareFlashWrapperServer(_adminDevice, firmwarePath);
                    }
                }
                else
                {
                    Logging.Add("WirelessUsbDeviceServer.FlashDevice: Device is not connected via cable...", MessageLevel.Informational);
                }

            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return wrapper;
        }

        #endregion

    }
}
