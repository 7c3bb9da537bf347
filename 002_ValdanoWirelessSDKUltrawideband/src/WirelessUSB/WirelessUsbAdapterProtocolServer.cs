/*
 * Runs one Wireless USB host adapter by driving a host PAL object and the radio it sits on.
 * StartManagement opens the PAL through OpenPal, which hooks its MonitorEvent and CompletelyClosed
 * events, then opens the radio and gives the PAL the host's CHID and the keys of known devices
 * before enabling both. PAL events enter through Pal_MonitorEvent and go to one handler per event
 * type; these handlers fill _pendingAssociations and _connectedDevices. The user's answers come
 * back through the two callbacks each UltrawidebandAssociation is built with. Radio events arrive
 * through RadioParent_RadioEvent, and two timers end the discovery window and poll bandwidth
 * statistics. Start, stop, airplane mode and parameter changes are serialized by _stateLock, while
 * each dictionary is guarded by its own lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Valdano.Replication;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.Classes;
using Valdano.Wireless.API.Ultrawideband.Classes.WirelessUsb;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Wireless.Core;
using Valdano.Wireless.SDK.Ultrawideband.Flash;
using Valdano.Wireless.SDK.Ultrawideband.Pnp;

namespace Valdano.Wireless.SDK.Ultrawideband.WirelessUSB
{
    /// <summary>
    /// The server side of one Wireless USB host adapter. It opens the host PAL and its radio,
    /// initializes and enables the radio, keeps the PAL's event wait pending and answers the PAL:
    /// device information requests, numeric and PIN associations and connection changes. It also
    /// carries out discovery, connect and disconnect requests and collects bandwidth statistics.
    /// </summary>
    [ReplicationServerItem]
    internal sealed class WirelessUsbAdapterProtocolServer : WirelessUsbAdapterProtocol
    {
        #region Constants

        /// <summary>
        /// How long the adapter accepts new devices after SetConnectable(true).
        /// </summary>
        private const int DiscoveryTimeMs = 60000;

        /// <summary>
        /// Period of the bandwidth statistics query while performance monitoring is on.
        /// </summary>
        private const int StatisticsPeriodMs = 1000;

        /// <summary>
        /// Attempts of a boot select that asks for retries.
        /// </summary>
        private const int BootSelectAttempts = 3;

        #endregion

        #region Fields

        /// <summary>
        /// Held by StartManagement, StopManagement, both airplane-mode methods and SetParameters;
        /// SetConnectable, ConnectToMe and the PAL event handlers do not take it, so they copy _pal
        /// into a local before using it.
        /// </summary>
        private readonly object _stateLock = new object();
        /// <summary>
        /// Set at the end of Dispose(true); StartManagement, Pal_MonitorEvent and
        /// RadioParent_RadioEvent stop early once it is true.
        /// </summary>
        private bool _alreadyDisposed;
        /// <summary>
        /// Null while no PAL is open; only OpenPal and ClosePal assign it.
        /// </summary>
        private WirelessUSBPAL _pal;
        private UltrawidebandRadioServer _radioParent;
        /// <summary>
        /// Handed to WirelessUSBPAL.SetDevicePath by OpenPal, so it must be set before
        /// StartManagement.
        /// </summary>
        private string _palDevicePath;
        /// <summary>
        /// Zero means no devnode is known, and EnumerateWirelessUsbDeviceAsUsbHub then does
        /// nothing.
        /// </summary>
        private uint _deviceInstanceHandle;
        /// <summary>
        /// Recomputed by StartManagement from the manager, and set or cleared by EnterAirplaneMode
        /// and LeaveAirplaneMode; every path that would enable the radio checks it first.
        /// </summary>
        private bool _airplaneMode;
        /// <summary>
        /// A one-shot flag: the next AuthenticationFailed or AuthorizationFailed status, whichever
        /// device it is for, clears it instead of being reported.
        /// </summary>
        private bool _hideAuthenticationFailure;
        /// <summary>
        /// Set by ConnectToMe before the PAL is asked, so it names the last device asked even when
        /// that request failed; StopManagement clears it.
        /// </summary>
        private WirelessUsbRemoteRadioServer _quickLinkDevice;

        /// <summary>
        /// The connected devices by the USB device address the host gave them.
        /// </summary>
        private readonly Dictionary<uint, WirelessUsbRemoteRadioServer> _connectedDevices = new Dictionary<uint, WirelessUsbRemoteRadioServer>();

        /// <summary>
        /// Associations in progress, by the CDID of the device being associated.
        /// </summary>
        private readonly Dictionary<WusbRadioId, WusbDeviceAssociation> _pendingAssociations = new Dictionary<WusbRadioId, WusbDeviceAssociation>();

        /// <summary>
        /// The MAC address a numeric association result reported, kept until the user answers.
        /// </summary>
        private readonly Dictionary<WusbRadioId, MacAddress> _associationAddresses = new Dictionary<WusbRadioId, MacAddress>();

        /// <summary>
        /// One-shot timer: SetConnectable(true) arms it for DiscoveryTimeMs, and
        /// DiscoveryTimerCallback closes the window.
        /// </summary>
        private Timer _discoveryTimer;
        /// <summary>
        /// Periodic timer, running only between BeginPerformanceMonitor and EndPerformanceMonitor
        /// or StopManagement.
        /// </summary>
        private Timer _statisticsTimer;

        #endregion

        internal WirelessUsbAdapterProtocolServer()
            : base()
        {
            // Both timers are created with infinite due time and period, so neither fires until
            // SetConnectable or BeginPerformanceMonitor arms it.
            _discoveryTimer = new Timer(DiscoveryTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
            _statisticsTimer = new Timer(StatisticsTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// A second Dispose(true), or Dispose(false), skips the cleanup and only calls the base.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing && !_alreadyDisposed)
            {
                try
                {
                    // StopManagement stops both timers and closes the PAL and radio before the
                    // timers are disposed, so no callback is armed when they go.
                    StopManagement();
                    _discoveryTimer.Dispose();
                    _statisticsTimer.Dispose();
                    // Going through the setter removes the RadioEvent handler and clears
                    // ParentRadio as well.
                    RadioParent = null;
                }
                catch (Exception ex)
                {
                    // An exception is only logged, so _alreadyDisposed is still set and
                    // base.Dispose still runs.
                    Logging.Add(ex);
                }
                _alreadyDisposed = true;
            }
            base.Dispose(isDisposing);
        }

        #region Properties

        /// <summary>
        /// The radio controller of this adapter; it is also published as ParentRadio.
        /// </summary>
        internal UltrawidebandRadioServer RadioParent
        {
            get { return _radioParent; }
            set
            {
                // Returning on the same value keeps the handler from being attached twice to one
                // radio.
                if (_radioParent == value)
                {
                    return;
                }
                if (_radioParent != null)
                {
                    // The old radio's handler comes off first, so events from a replaced radio no
                    // longer reach this adapter.
                    _radioParent.RadioEvent -= RadioParent_RadioEvent;
                }
                _radioParent = value;
                if (_radioParent != null)
                {
                    _radioParent.RadioEvent += RadioParent_RadioEvent;
                }
                // ParentRadio follows the value, null included.
                ParentRadio = value;
            }
        }

        internal string PalDevicePath
        {
            get { return _palDevicePath; }
            set { _palDevicePath = value; }
        }

        /// <summary>
        /// The devnode of the PAL interface; the DWA and the PAL's USB hub are found below it.
        /// </summary>
        internal uint DeviceInstanceHandle
        {
            get { return _deviceInstanceHandle; }
            set { _deviceInstanceHandle = value; }
        }

        internal PhysicalDeviceType PalDeviceType
        {
            get
            {
                // Read once into a local, so a concurrent ClosePal cannot null it between the test
                // and the use.
                WirelessUSBPAL pal = _pal;
                return pal != null ? pal.PalDeviceType : PhysicalDeviceType.PAL_PHYSICAL_DEVICE_TYPE_UNKNOWN;
            }
        }

        /// <summary>
        /// The group key the PAL holds, read from it on each get; Empty while no PAL is open.
        /// </summary>
        public override WusbRadioId GK
        {
            get
            {
                WirelessUSBPAL pal = _pal;
                // GetPalParameters fills palParams; when it returns false, or no PAL is open, the
                // getter answers WusbRadioId.Empty.
                WUSBHOSTPAL_PARAMETERS palParams = new WUSBHOSTPAL_PARAMETERS();
                return pal != null && pal.GetPalParameters(ref palParams) ? palParams.GroupKey : WusbRadioId.Empty;
            }
        }

        /// <summary>
        /// The device this adapter last asked to connect to it.
        /// </summary>
        internal WirelessUsbRemoteRadioServer QuickLinkDevice
        {
            get { return _quickLinkDevice; }
        }

        private bool IsRunning
        {
            // Only the Enabled state counts, and StartManagement sets it as its last step, so
            // calls made while a start is still running treat the adapter as stopped.
            get { return InitializationState == AdapterProtocolInitializationState.Enabled; }
        }

        /// <summary>
        /// Several methods test this for null before use; it comes from the SDK, not from this
        /// adapter.
        /// </summary>
        private static UltrawidebandAdapterManagerServer Manager
        {
            get { return UltrawidebandSDK.Manager; }
        }

        #endregion

        #region Management

        /// <summary>
        /// Opens the PAL and the radio, gives the PAL the host's CHID and the keys of the known
        /// devices, starts its event wait and, unless airplane mode is on, enables the radio and
        /// the PAL.
        /// </summary>
        public override WiCenterResultCode StartManagement()
        {
            lock (_stateLock)
            {
                if (_alreadyDisposed)
                {
                    // A disposed adapter cannot be restarted.
                    return WiCenterResultCode.ObjectUnavailableError;
                }
                if (IsRunning)
                {
                    // Starting twice is a no-op that reports Success; ProccessAutoQuickLink is not
                    // run again on this path.
                    return WiCenterResultCode.Success;
                }

                try
                {
                    Logging.Add(string.Format("WirelessUsbAdapterProtocolServer.StartManagement: {0}", _palDevicePath));
                    if (!OpenPal())
                    {
                        Logging.Add("WirelessUsbAdapterProtocolServer.StartManagement: The PAL could not be opened.", MessageLevel.Error);
                        // Nothing else has been changed yet, so the adapter stays stopped.
                        return WiCenterResultCode.OperationFailed;
                    }
                    // The PAL's firmware version is read only once the PAL is open.
                    FirmwareVersion = _pal.FirmwareVersionString;
                    DeviceDescriptionName = SystemDescription;

                    // A radio that cannot be opened is logged and the start goes on without it:
                    // the PAL still gets its CHID, keys and wait command, while DeviceAddress and
                    // the flash properties keep their earlier values.
                    if (_radioParent != null && _radioParent.Open())
                    {
                        _radioParent.InitializeRadio();
                        DeviceAddress = _radioParent.MacAddr;
                        // The PAL is given the radio's VID, PID and REV.
                        _pal.SetWorkAroundFlags(_radioParent.VID, _radioParent.PID, _radioParent.REV, 0);
                        IsFirmwareFlashable = _radioParent.URC.IsFlashable;
                        if (IsFirmwareFlashable)
                        {
                            // Flash information is read only from a radio that reports itself
                            // flashable; otherwise CanFlashFirmware keeps its earlier value.
                            FlashPrepareDevice();
                        }
                    }
                    else
                    {
                        Logging.Add("WirelessUsbAdapterProtocolServer.StartManagement: The radio could not be opened.", MessageLevel.Error);
                    }

                    // CHID and friendly name come from the manager and must be set before
                    // SetPalParameters and the security data below.
                    CHID = Manager.MasterCHID;
                    FriendlyName = Manager.MasterFriendlyName;
                    _pal.SetPalParameters(CHID);
                    // False, because a PAL that was just opened holds no keys to clear.
                    InitializePalSecurityInfo(false);
                    // Keeps a wait pending in the PAL; PAL events then arrive through
                    // Pal_MonitorEvent.
                    _pal.IssueWaitCommand(Convert.ToUInt32(UltrawidebandPALIoctls.IOCTL_PAL_WAIT_EVENT));

                    // Enabling counts too, so an adapter started while airplane mode is being
                    // switched on keeps its radio off.
                    _airplaneMode = Manager.AirplaneModeState == AirplaneMode.Enabled || Manager.AirplaneModeState == AirplaneMode.Enabling;
                    if (!_airplaneMode)
                    {
                        EnableRadio();
                    }

                    // Only associated devices may connect at first; new devices need
                    // SetConnectable(true).
                    ConnectibilityStatus = Connectibility.AssociatedDevices;
                    PerformanceDescription = SystemDescription;
                    IsPerformanceActive = true;
                    // Set last, so IsRunning turns true only once every step above has succeeded.
                    InitializationState = AdapterProtocolInitializationState.Enabled;
                }
                catch (Exception ex)
                {
                    // Any exception is logged and reported as OperationFailed, and
                    // InitializationState does not become Enabled.
                    Logging.Add(ex);
                    return WiCenterResultCode.OperationFailed;
                }
            }

            // Runs outside the lock and only after a fresh start succeeded, since every other path
            // has returned inside the lock.
            ProccessAutoQuickLink();
            return WiCenterResultCode.Success;
        }

        /// <summary>
        /// Marks this adapter's devices not connected, disables the PAL and the radio and closes
        /// both.
        /// </summary>
        public override WiCenterResultCode StopManagement()
        {
            lock (_stateLock)
            {
                try
                {
                    // Timers are stopped first, so neither callback starts new work while the
                    // adapter is taken down.
                    _discoveryTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _statisticsTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    // Pending associations are dropped without error events to the user.
                    CancelPendingAssociations();

                    if (Manager != null)
                    {
                        // The manager marks this adapter's devices not connected before the
                        // address table is cleared.
                        Manager.ClearRemoteDeviceConnectionState(this);
                    }
                    lock (_connectedDevices)
                    {
                        _connectedDevices.Clear();
                    }
                    _quickLinkDevice = null;

                    // The PAL is disabled only while open, and before ClosePal disposes it.
                    if (_pal != null && _pal.IsOpen)
                    {
                        _pal.EnablePal(false);
                    }
                    // ClosePal removes the event handlers before disposing the PAL, so events
                    // raised while it is disposed do not reach this adapter.
                    ClosePal();

                    // The radio is disabled before it is closed.
                    if (_radioParent != null)
                    {
                        _radioParent.DisableRadio();
                        _radioParent.Close(true);
                    }

                    ConnectibilityStatus = Connectibility.NothingConnectibile;
                    // Sent only when a discovery is in progress, so listeners do not wait for the
                    // discovery timer that was just stopped.
                    if (IsDiscoveryInProgress)
                    {
                        SendDiscoveryCompletedEvent();
                    }
                    IsPerformanceActive = false;
                    // StopManagement has no running check: it runs each step whatever the state,
                    // and always returns Success, exceptions being only logged.
                    SetInitializationStateDisabled();
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
            }
            return WiCenterResultCode.Success;
        }

        internal void EnterAirplaneMode()
        {
            lock (_stateLock)
            {
                // The flag is set before the running check, so a LeaveAirplaneMode worker that
                // checks it under the lock will not enable the radio.
                _airplaneMode = true;
                if (!IsRunning)
                {
                    return;
                }
                // Ends the discovery window while _pal and IsRunning still let SetConnectable act.
                SetConnectable(false);
                if (_pal != null)
                {
                    _pal.EnablePal(false);
                }
                if (_radioParent != null)
                {
                    // The radio is disabled but left open, so EnableRadio can turn it on again.
                    _radioParent.DisableRadio();
                }
            }
        }

        /// <summary>
        /// The manager settles on AirplaneMode.Disabled only after it has told every adapter, and
        /// the radio refuses to be enabled before that; so the radio is enabled from the thread
        /// pool once the manager has settled.
        /// </summary>
        internal void LeaveAirplaneMode()
        {
            lock (_stateLock)
            {
                // The flag is cleared at once under the lock; enabling waits for the worker below.
                _airplaneMode = false;
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Polls every 50 ms with no limit while the manager is in Disabling; the loop also
                // ends if Manager becomes null.
                while (Manager != null && Manager.AirplaneModeState == AirplaneMode.Disabling)
                {
                    Thread.Sleep(50);
                }
                lock (_stateLock)
                {
                    // Checked again under the lock because EnterAirplaneMode or StopManagement may
                    // have run during the wait.
                    if (_airplaneMode || !IsRunning)
                    {
                        return;
                    }
                    EnableRadio();
                }
                // Outside the lock; ProccessAutoQuickLink does its own checks.
                ProccessAutoQuickLink();
            });
        }

        /// <summary>
        /// Enables the radio (initializing it again if a disable cleared that) and then the PAL.
        /// </summary>
        private void EnableRadio()
        {
            // Callers hold _stateLock. A radio that failed to open in StartManagement is skipped
            // here.
            if (_radioParent != null && _radioParent.IsOpen)
            {
                if (!_radioParent.IsInitialized)
                {
                    _radioParent.InitializeRadio();
                }
                _radioParent.EnableRadio();
            }
            if (_pal != null)
            {
                // The PAL is enabled even when the radio is not open.
                _pal.EnablePal(true);
            }
        }

        private bool OpenPal()
        {
            // Any previous PAL is released first, so reopening does not leave a second PAL with
            // this adapter's handlers attached.
            ClosePal();

            WirelessUSBPAL pal = new WirelessUSBPAL();
            // Handlers are attached before Open, so events raised while opening reach this
            // adapter.
            pal.MonitorEvent += Pal_MonitorEvent;
            pal.CompletelyClosed += Pal_CompletelyClosed;
            pal.SetDevicePath(_palDevicePath);
            pal.Open(0, false);
            if (!pal.IsOpen)
            {
                // A PAL that failed to open is disposed here, and _pal stays null from the
                // ClosePal above.
                pal.Dispose();
                return false;
            }
            _pal = pal;
            return true;
        }

        private void ClosePal()
        {
            WirelessUSBPAL pal = _pal;
            // _pal is cleared before the handlers come off and the PAL is disposed, so code that
            // reads _pal afterward finds null.
            _pal = null;
            if (pal != null)
            {
                pal.MonitorEvent -= Pal_MonitorEvent;
                pal.CompletelyClosed -= Pal_CompletelyClosed;
                pal.Dispose();
            }
        }

        /// <summary>
        /// Gives the PAL the connection key of every authenticated device, its compound child
        /// included. With clearFirst the keys the PAL holds are removed first.
        /// </summary>
        internal void InitializePalSecurityInfo(bool clearFirst)
        {
            WirelessUSBPAL pal = _pal;
            // Does nothing while no PAL is open or there is no manager.
            if (pal == null || !pal.IsOpen || Manager == null)
            {
                return;
            }

            try
            {
                if (clearFirst)
                {
                    // Used when the set of authenticated devices changed, so keys of devices no
                    // longer trusted do not remain.
                    pal.ClearSecurityData();
                }
                foreach (WirelessProtocol protocol in Manager.WirelessProtocols.SafeList)
                {
                    WirelessUsbRemoteRadioServer remote = protocol as WirelessUsbRemoteRadioServer;
                    // Only Wireless USB remote devices in the Authenticated state give their keys.
                    if (remote == null || remote.AuthenticationState != WirelessRadioAuthentication.Authenticated)
                    {
                        continue;
                    }
                    WirelessUsbConnectionContext cc = remote.ConnectionContext;
                    // A context with an empty CDID or CK is skipped instead of being sent.
                    if (!cc.CDID.IsEmpty && !cc.CK.IsEmpty)
                    {
                        pal.SetSecurityData(cc.CDID, cc.CK);
                    }
                    if (remote.CompoundConnectionInUse)
                    {
                        // A compound device has a second connection with its own CDID and key.
                        WirelessUsbConnectionContext compound = remote.CompoundConnectionContext;
                        if (!compound.CDID.IsEmpty && !compound.CK.IsEmpty)
                        {
                            pal.SetSecurityData(compound.CDID, compound.CK);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop; keys set before it stay in the PAL.
                Logging.Add(ex);
            }
        }

        #endregion

        #region Discovery and connections

        /// <summary>
        /// Lets new devices associate for DiscoveryTimeMs, or stops that at once.
        /// </summary>
        public override void SetConnectable(bool bEnabled)
        {
            WirelessUSBPAL pal = _pal;
            // Does nothing unless running, so a discovery timer that fires after StopManagement
            // changes nothing.
            if (pal == null || !IsRunning)
            {
                return;
            }

            try
            {
                if (bEnabled)
                {
                    // The NewConnections flag, the timer and the event all depend on the PAL
                    // accepting the mode.
                    if (pal.SetAssociationMode(WUSBHOSTPAL_ASSOCIATIONMODE.AssociationModeEnum.Enabled))
                    {
                        ConnectibilityStatus |= Connectibility.NewConnections;
                        // Each call restarts the full 60000 ms window, because Change replaces any
                        // earlier due time.
                        _discoveryTimer.Change(DiscoveryTimeMs, Timeout.Infinite);
                        SendDiscoveryInitiatedEvent(TimeSpan.FromMilliseconds(DiscoveryTimeMs));
                    }
                }
                else
                {
                    // The timer is stopped first, and the flag below is cleared whether or not the
                    // PAL accepts Disabled.
                    _discoveryTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    pal.SetAssociationMode(WUSBHOSTPAL_ASSOCIATIONMODE.AssociationModeEnum.Disabled);
                    ConnectibilityStatus &= ~Connectibility.NewConnections;
                    // The completed event goes out only while a discovery is in progress, so a
                    // repeated disable sends it once.
                    if (IsDiscoveryInProgress)
                    {
                        SendDiscoveryCompletedEvent();
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Whether devices that are already associated may connect.
        /// </summary>
        public override void SetAssociatedConnectionsAllowed(bool bEnabled)
        {
            // Only the AssociatedDevices bit changes; for example, clearing it from
            // AssociatedDevices plus NewConnections leaves NewConnections set.
            if (bEnabled)
            {
                ConnectibilityStatus |= Connectibility.AssociatedDevices;
            }
            else
            {
                ConnectibilityStatus &= ~Connectibility.AssociatedDevices;
            }
        }

        /// <summary>
        /// Sets the host's CHID, the radio's channel selection and data rate, and restarts the
        /// radio so they take effect; with enableRadio false the radio stays off.
        /// </summary>
        public override void SetParameters(WusbRadioId CHID, bool autoPhyChannelSelect, UwbPhyChannels PhyChannel, bool autoPhyRateSelect, PhyDataRates manualPhyRate, bool enableRadio)
        {
            lock (_stateLock)
            {
                try
                {
                    // An empty CHID, or the current one, leaves CHID as it is and sends nothing to
                    // the PAL.
                    if (!CHID.IsEmpty && CHID != this.CHID)
                    {
                        this.CHID = CHID;
                        if (_pal != null)
                        {
                            _pal.SetPalParameters(CHID);
                        }
                    }

                    // The automatic flag is always stored; the manual rate and the PAL call follow
                    // only when automatic selection is off, so switching to automatic sends
                    // nothing to the PAL.
                    AutomaticPhyRateSelection = autoPhyRateSelect;
                    if (!autoPhyRateSelect)
                    {
                        ManualPhyRate = manualPhyRate;
                        if (_pal != null)
                        {
                            _pal.SetPhyParameters(manualPhyRate);
                        }
                    }

                    if (_radioParent != null)
                    {
                        // The channel settings are only stored on the radio here; the restart
                        // below applies them.
                        _radioParent.AutomaticPhyChannelSelection = autoPhyChannelSelect;
                        _radioParent.ManualChannel = PhyChannel;
                        // While stopped, the values are only stored.
                        if (IsRunning)
                        {
                            // The radio goes off even when enableRadio is false, and it stays off
                            // in airplane mode.
                            _radioParent.DisableRadio();
                            if (enableRadio && !_airplaneMode)
                            {
                                // EnableRadio also enables the PAL, after the radio.
                                EnableRadio();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
            }
        }

        /// <summary>
        /// Asks a device that offers itself to connect to this host. Null repeats the request to
        /// the device asked last.
        /// </summary>
        public override bool ConnectToMe(WirelessUsbRemoteRadio remoteRadio)
        {
            WirelessUsbRemoteRadioServer remote = remoteRadio as WirelessUsbRemoteRadioServer;
            WirelessUSBPAL pal = _pal;

            if (remote == null)
            {
                // A null argument, or a remote radio of another type, falls back to the device
                // asked last.
                remote = _quickLinkDevice;
            }
            if (remote == null || pal == null || !IsRunning)
            {
                return false;
            }

            // The compound device's address is passed as the linked address when a compound
            // connection is in use, otherwise Empty.
            MacAddress linkedAddress = remote.CompoundConnectionInUse ? remote.CompoundDeviceAddress : MacAddress.Empty;
            // Stored before the PAL call, so even a refused request changes the device a later
            // null argument repeats.
            _quickLinkDevice = remote;
            if (pal.ConnectToMe(remote.DeviceAddress, linkedAddress, true))
            {
                // The device is shown as connecting; HandleConnectionStatus marks it connected
                // once the PAL reports it.
                remote.IndicateConnecting(this);
                return true;
            }
            remote.IndicateFailedConnectionAttempt();
            return false;
        }

        /// <summary>
        /// Asks the default device to connect when it is authenticated, offering itself and not
        /// connected to anything.
        /// </summary>
        internal void ProccessAutoQuickLink()
        {
            // Called after a start, after leaving airplane mode and on a beacon from the default
            // device; it does nothing while stopped or in airplane mode.
            if (!IsRunning || _airplaneMode || Manager == null)
            {
                return;
            }

            try
            {
                foreach (WirelessProtocol protocol in Manager.WirelessProtocols.SafeList)
                {
                    WirelessUsbRemoteRadioServer remote = protocol as WirelessUsbRemoteRadioServer;
                    // Every condition must hold: default device, ConnectToMe model from its
                    // beacons, authenticated, disconnected and with a known device address.
                    if (remote != null && remote.IsDefault
                        && remote.ConnectionModel == WirelessUsbConnectionModel.ConnectToMe
                        && remote.AuthenticationState == WirelessRadioAuthentication.Authenticated
                        && remote.ConnectionState == WirelessProtocolConnectionState.Disconnected
                        && !remote.DeviceAddress.IsEmpty)
                    {
                        ConnectToMe(remote);
                        // Only the first matching device is asked.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Disconnects one connected device; the PAL's connection status event then marks it not
        /// connected.
        /// </summary>
        public override WiCenterResultCode Disconnect(WirelessProtocol wirelessProtocol)
        {
            WirelessUsbRemoteRadioServer remote = wirelessProtocol as WirelessUsbRemoteRadioServer;
            WirelessUSBPAL pal = _pal;
            if (remote == null || pal == null)
            {
                return WiCenterResultCode.OperationFailed;
            }

            // A device can sit under more than one USB address; the result is Success if the PAL
            // accepted any one, so with two addresses where only the second is accepted the result
            // is still Success.
            bool disconnected = false;
            foreach (uint address in GetDeviceAddresses(remote))
            {
                disconnected |= pal.DisconnectDevice(address);
            }
            // A device with no address in this adapter's table gives OperationFailed; the table
            // itself changes only when the PAL reports the disconnect.
            return disconnected ? WiCenterResultCode.Success : WiCenterResultCode.OperationFailed;
        }

        internal void RemoveFromConnectedList(WirelessUsbRemoteRadioServer remote)
        {
            // GetDeviceAddresses takes the same lock again on this thread, which C# lock allows;
            // its copied list lets the loop remove entries without enumerating the dictionary it
            // changes.
            lock (_connectedDevices)
            {
                foreach (uint address in GetDeviceAddresses(remote))
                {
                    _connectedDevices.Remove(address);
                }
            }
        }

        /// <summary>
        /// Forgets the association in progress for the device and, unless it is authenticated, the
        /// key the PAL holds for it, so its next attempt starts over.
        /// </summary>
        internal void RemoveAuthenticationContext(WusbRadioId cdid)
        {
            // Also removes the association from the manager and disposes it.
            RemovePendingAssociation(cdid);

            WirelessUsbRemoteRadioServer remote = Manager == null ? null : Manager.FindWirelessDevice(cdid);
            // A device the manager does not know, or one not authenticated, loses its key; an
            // authenticated device keeps it.
            if (_pal != null && (remote == null || remote.AuthenticationState != WirelessRadioAuthentication.Authenticated))
            {
                _pal.DeleteSecurityData(cdid, false);
            }
        }

        /// <summary>
        /// The next authentication failure is expected (a key was just withdrawn) and is not shown.
        /// </summary>
        internal void HideDeviceAuthenticationFailureMessage()
        {
            // No device is recorded, so whichever authentication failure arrives first uses up the
            // flag.
            _hideAuthenticationFailure = true;
        }

        /// <summary>
        /// Tells the device at macAddress which image to boot next. With retry the command is sent
        /// up to BootSelectAttempts times; with reportFailure a failure is logged as an error.
        /// </summary>
        internal void BootSelect(MacAddress macAddress, WUSBHostPALDeviceBootSelect_t.BootSelectImage bootImage, bool retry, bool reportFailure)
        {
            WirelessUSBPAL pal = _pal;
            if (pal == null)
            {
                return;
            }

            // With retry true the PAL is asked up to three times and the loop stops at the first
            // success; with retry false it is asked once.
            int attempts = retry ? BootSelectAttempts : 1;
            for (int i = 0; i < attempts; i++)
            {
                if (pal.BootSelect(macAddress, bootImage))
                {
                    return;
                }
            }
            // One log line after the last attempt; reportFailure only picks its level.
            Logging.Add(string.Format("WirelessUsbAdapterProtocolServer.BootSelect: {0} could not be sent to {1}.", bootImage, macAddress),
                reportFailure ? MessageLevel.Error : MessageLevel.Warning);
        }

        private List<uint> GetDeviceAddresses(WirelessUsbRemoteRadioServer remote)
        {
            // A copy is returned so callers can use the addresses, or change the dictionary,
            // without holding its lock.
            List<uint> addresses = new List<uint>();
            lock (_connectedDevices)
            {
                foreach (KeyValuePair<uint, WirelessUsbRemoteRadioServer> entry in _connectedDevices)
                {
                    // Entries are compared with ==, and every address mapped to the device is
                    // collected.
                    if (entry.Value == remote)
                    {
                        addresses.Add(entry.Key);
                    }
                }
            }
            return addresses;
        }

        #endregion

        /// <summary>
        /// A raw IOCTL to the host PAL, as the debug form sends it: the PAL's reply, or null when
        /// the PAL does not take it.
        /// </summary>
        public override byte[] SendIoctl(int ioctl, byte[] inData)
        {
            // Null when no PAL is open; after a failed command it is whatever SendCommand left in
            // its out argument.
            byte[] outData = null;
            WirelessUSBPAL pal = _pal;
            if (pal == null || pal.SendCommand(ioctl, inData, out outData) != WUSBErrorCode.Success)
            {
                Logging.Add("WirelessUsbAdapterProtocolServer.SendIoctl: The PAL did not take the IOCTL.", MessageLevel.Error);
            }
            return outData;
        }

        #region Firmware

        /// <summary>
        /// Reads what the radio's flash holds (factory data, image header, boot ROM) through the
        /// radio's passthrough; a flash of the radio needs it, and it names the product.
        /// </summary>
        public override void FlashPrepareDevice()
        {
            UltrawidebandRadioController urc = _radioParent != null ? _radioParent.URC : null;
            // Without an open radio controller the radio is marked as not flashable.
            if (urc == null || !urc.IsOpen)
            {
                CanFlashFirmware = false;
                return;
            }
            // The properties below are read only after PopulateFirmwareInfo has run.
            urc.PopulateFirmwareInfo();
            FirmwareProductString = urc.ProductString;
            FirmwareDate = urc.FirmwareDate;
            FirmwareUpdateRequiresComputerRestart = urc.FirmwareUpdateRequiresComputerRestart;
            FirmwareUpdateUpdateRequiresPowerCycle = urc.FirmwareUpdateRequiresPowerCycle;
            // CanFlashFirmware follows whether the information could be read.
            CanFlashFirmware = urc.FirmwareInfoPopulated;
        }

        /// <summary>
        /// The image at firmwarePath (an ALF package) for the radio, to verify and write; null
        /// while the radio cannot be flashed.
        /// </summary>
        public override FirmwareFlashWrapper FlashDevice(string firmwarePath)
        {
            UltrawidebandRadioController urc = _radioParent != null ? _radioParent.URC : null;
            // CanFlashFirmware is set by FlashPrepareDevice, so that must have run successfully
            // first.
            if (!CanFlashFirmware || urc == null || !urc.IsOpen)
            {
                Logging.Add("WirelessUsbAdapterProtocolServer.FlashDevice: The radio cannot be flashed now.", MessageLevel.Warning);
                return null;
            }
            // The wrapper gets the radio controller and the path; this method reads nothing from
            // the file.
            return new FirmwareFlashWrapperServer(urc, firmwarePath);
        }

        /// <summary>
        /// Nothing was changed to prepare the radio: it runs its firmware until it restarts.
        /// </summary>
        public override void FlashEnd()
        {
        }

        #endregion

        #region Statistics

        public override void BeginPerformanceMonitor()
        {
            PerformanceMonitoringEnabled = true;
            // Due time 0 runs the first query at once, then every 1000 ms; System.Threading.Timer
            // does not wait for a callback to finish, so a query slower than that can overlap the
            // next.
            _statisticsTimer.Change(0, StatisticsPeriodMs);
        }

        public override void EndPerformanceMonitor()
        {
            PerformanceMonitoringEnabled = false;
            // A callback already running still finishes and may set DeviceBandwidthDetails once
            // more.
            _statisticsTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Clears the counters of every connected device.
        /// </summary>
        public override void ClearDeviceBandwidthStatistics()
        {
            lock (_connectedDevices)
            {
                // Each device is cleared by its primary CDID while the lock is held; a device
                // under two addresses is cleared twice.
                foreach (WirelessUsbRemoteRadioServer remote in _connectedDevices.Values)
                {
                    ClearDeviceBandwidthStatistics(remote.ConnectionContext.CDID);
                }
            }
            // The adapter's total is reset to a zeroed structure.
            DeviceBandwidthDetails = new DEVICE_BANDWIDTH_STATISTICS();
        }

        internal void ClearDeviceBandwidthStatistics(WusbRadioId cdid)
        {
            WirelessUSBPAL pal = _pal;
            if (pal != null)
            {
                pal.ClearBandwidthStatistics(cdid);
            }
        }

        /// <summary>
        /// Reads the traffic of the connected devices: each device gets its own counters, this
        /// adapter their sum.
        /// </summary>
        private void StatisticsTimerCallback(object state)
        {
            WirelessUSBPAL pal = _pal;
            WUSBHostPALBandwidthStatisticsRequest_t stats;
            // `stats` is left unassigned on this path, which is fine since it is not read.
            if (pal == null || Manager == null)
            {
                return;
            }

            try
            {
                if (!pal.QueryBandwidthStatistics(out stats))
                {
                    // When the query fails, the previous totals stay.
                    return;
                }

                DEVICE_BANDWIDTH_STATISTICS total = new DEVICE_BANDWIDTH_STATISTICS();
                List<WirelessUsbRemoteRadioServer> updated = new List<WirelessUsbRemoteRadioServer>();
                foreach (WUSB_CHILD_BANDWIDTH_INFO child in stats.ChildDevices)
                {
                    // Every child counts toward the total, including children that match no
                    // connected device; for example, bulk bytes sent of 100 and 50 give a total of
                    // 150.
                    total.BulkBytesRecieved += child.DeviceStatistics.BulkBytesRecieved;
                    total.BulkBytesSent += child.DeviceStatistics.BulkBytesSent;
                    total.IsocBytesRecieved += child.DeviceStatistics.IsocBytesRecieved;
                    total.IsocBytesSent += child.DeviceStatistics.IsocBytesSent;

                    WirelessUsbRemoteRadioServer remote = FindConnectedDevice(child.PdoPath);
                    if (remote != null)
                    {
                        // A compound device can match two children, so BeginStatsUpdate can run
                        // twice for it.
                        remote.BeginStatsUpdate(child.DeviceStatistics);
                        if (!updated.Contains(remote))
                        {
                            // The list keeps each device once, so EndStatsUpdate below runs once
                            // per device after all its children are added.
                            updated.Add(remote);
                        }
                    }
                }
                foreach (WirelessUsbRemoteRadioServer remote in updated)
                {
                    remote.EndStatsUpdate();
                }
                // Replaced in one assignment after the loop, so readers never see a half-summed
                // total.
                DeviceBandwidthDetails = total;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private WirelessUsbRemoteRadioServer FindConnectedDevice(string pdoPath)
        {
            lock (_connectedDevices)
            {
                foreach (WirelessUsbRemoteRadioServer remote in _connectedDevices.Values)
                {
                    UsbDevice usb = remote.UnderlyingUsbDevice;
                    // Devices are matched by PDO path, ordinal and case-insensitive; a device
                    // without an underlying USB device never matches, and the first match wins.
                    if (usb != null && string.Equals(usb.PdoPath, pdoPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return remote;
                    }
                }
            }
            return null;
        }

        #endregion

        #region USB enumeration

        /// <summary>
        /// Walks the USB hub below the PAL and hands each connected device the USB and PnP devices
        /// found at its address.
        /// </summary>
        internal void EnumerateWirelessUsbDeviceAsUsbHub()
        {
            if (_deviceInstanceHandle == 0)
            {
                return;
            }

            try
            {
                // The PnP devices below the PAL's devnode; the list is kept for the driver-key
                // lookup below.
                List<PnpDevice> pnpDevices = PnpEnumerator.GetDeviceList(_deviceInstanceHandle);
                foreach (PnpDevice hubDevice in pnpDevices)
                {
                    if (!hubDevice.IsHub)
                    {
                        continue;
                    }

                    // The hub's PDO path is turned into a device interface path that EnumerateHub
                    // can open; a hub without one is skipped.
                    SystemDevice hubInterface = SetupApi.GetSystemDevice(hubDevice.PdoPath);
                    if (hubInterface == null)
                    {
                        continue;
                    }

                    Usb.UsbHub hub = Usb.UsbHelper.EnumerateHub(hubInterface.DevicePath);
                    foreach (Usb.UsbDevice usbDevice in hub.UsbDevices)
                    {
                        WirelessUsbRemoteRadioServer remote = null;
                        lock (_connectedDevices)
                        {
                            // The lock covers only the lookup by USB address; devices at addresses
                            // not in the table are skipped.
                            _connectedDevices.TryGetValue((uint)usbDevice.DeviceAddress, out remote);
                        }
                        if (remote != null)
                        {
                            // The PnP device is found by the USB device's driver key in the same
                            // list.
                            remote.UpdatePnpDevice(PnpEnumerator.FindPnpDevice(pnpDevices, usbDevice.DriverKey));
                            remote.UpdateUsbDevice(usbDevice);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the whole walk, leaving devices handled so far updated.
                Logging.Add(ex);
            }
        }

        #endregion

        #region PAL events

        private void Pal_MonitorEvent(object sender, MonitorEventArgs e)
        {
            WirelessUSBPALMonitorEventArgs args = e as WirelessUSBPALMonitorEventArgs;
            // Event arguments of another type, and events after Dispose, are ignored.
            if (args == null || _alreadyDisposed)
            {
                return;
            }

            try
            {
                // The event type is the numeric code in the header, read as a
                // WusbPalMonitorEventCode.
                switch ((WusbPalMonitorEventCode)args.ArgsHeader.EventType)
                {
                    case WusbPalMonitorEventCode.WUSB_HOST_PAL_EVENT_TYPE_DEVICE_INFORMATION_REQUEST:
                        HandleDeviceInformationRequest(args.DeviceInformationRequest);
                        break;
                    case WusbPalMonitorEventCode.WUSB_HOST_PAL_EVENT_TYPE_NUMERIC_ASSOCIATION_REQUEST:
                        HandleNumericAssociationRequest(args.NumericAssociationRequest);
                        break;
                    case WusbPalMonitorEventCode.WUSB_HOST_PAL_EVENT_TYPE_NUMERIC_ASSOCIATION_RESULT:
                        HandleNumericAssociationResult(args.NumericAssociationResult);
                        break;
                    case WusbPalMonitorEventCode.WUSB_HOST_PAL_EVENT_TYPE_NUMERIC_ASSOCIATION_PIN_REQUEST:
                        HandlePinRequest(args.PinRequest);
                        break;
                    case WusbPalMonitorEventCode.WUSB_HOST_PAL_EVENT_TYPE_NUMERIC_ASSOCIATION_PIN_RESULT:
                        HandlePinResult(args.PinResult);
                        break;
                    case WusbPalMonitorEventCode.WUSB_HOST_PAL_EVENT_TYPE_DEVICE_CONNECTION_STATUS:
                        HandleConnectionStatus(args.DeviceConnStatus);
                        break;
                    default:
                        // Unknown codes are only logged.
                        Logging.Add(string.Format("WirelessUsbAdapterProtocolServer: Unhandled PAL event: {0}", args.ArgsHeader.EventType), MessageLevel.Warning);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged here so a failing handler does not reach the code that
                // raised the event.
                Logging.Add(ex);
            }
        }

        private void Pal_CompletelyClosed(object sender, EventArgs e)
        {
            Logging.Add("WirelessUsbAdapterProtocolServer: The PAL went away.", MessageLevel.Warning);
            // The stop is queued to the thread pool instead of running on the thread that raised
            // the event; it takes _stateLock there and closes this PAL.
            ThreadPool.QueueUserWorkItem(delegate { StopManagement(); });
        }

        /// <summary>
        /// A device wants to connect. A known, authenticated device is authenticated with the key
        /// the PAL holds; an unknown one is associated while new connections are allowed.
        /// </summary>
        private void HandleDeviceInformationRequest(WUSBHostPALEventDeviceInformationRequestEvent_t request)
        {
            WirelessUsbRemoteRadioServer remote = Manager.FindWirelessDevice(request.CDID);
            // Only an authenticated device counts as known; a device the manager has but never
            // authenticated is treated as new.
            bool known = remote != null && remote.AuthenticationState == WirelessRadioAuthentication.Authenticated;
            Logging.Add(string.Format("WirelessUsbAdapterProtocolServer: Device information request: {0} at {1} (known: {2})", request.CDID, request.DeviceAddress, known));

            if (known)
            {
                // A known device is accepted only while associated devices may connect; otherwise
                // the request gets no answer.
                if ((ConnectibilityStatus & Connectibility.AssociatedDevices) == Connectibility.AssociatedDevices)
                {
                    // Known devices are answered with false and the key already in the PAL, and
                    // shown as connecting.
                    _pal.SetDeviceInformation(request.CDID, request.DeviceAddress, false);
                    remote.IndicateConnecting(this);
                }
            }
            else if (NewConnectionsAllowed || (ConnectibilityStatus & Connectibility.NewConnections) == Connectibility.NewConnections)
            {
                _pal.SetDeviceInformation(request.CDID, request.DeviceAddress, true);
            }
        }

        private void HandleNumericAssociationRequest(WUSBHostPALEventNumericAssociationRequestEvent_t request)
        {
            // A request for a CDID already pending reuses that association and switches its type
            // to Numeric.
            WusbDeviceAssociation association = FindOrCreatePendingAssociation(request.CDID, AssociationMethod.Numeric);
            // The USB address is kept for SetNumericAssociationResult when the user answers.
            association.UsbDeviceAddress = request.DeviceAddress;
            association.AssociationInProgress = true;
            // The host's reply carries the manager's friendly name and a Success status.
            _pal.SetNumericAssociationRequest(Manager.MasterFriendlyName,
                WUSBHostPALNumericAssociationRequestData_t.NumericAssociationRequestDataStatus.Success,
                request.DeviceAddress, false);
        }

        /// <summary>
        /// Both sides now show a number; the user is asked whether they match.
        /// </summary>
        private void HandleNumericAssociationResult(WUSBHostPALEventNumericAssociationResultEvent_t result)
        {
            WusbDeviceAssociation association = FindOrCreatePendingAssociation(result.CDID, AssociationMethod.Numeric);
            association.UsbDeviceAddress = result.DeviceAddress;
            // The key is stored now but reaches the PAL only after the user accepts, in
            // CompleteAssociation.
            association.ConnectionContext.CK = result.CK;
            association.ConnectionContext.CHID = CHID;
            association.NumberOfDisplayDigits = (int)result.NumberOfDisplayDigits;
            // Zero-padded to the digit count: a DisplayNumber of 42 with 4 digits shows as 0042; a
            // number with more digits than the count is left as it is.
            association.PinCode = result.DisplayNumber.ToString().PadLeft((int)result.NumberOfDisplayDigits, '0');
            // The manager makes the default name unique for this CDID.
            association.FriendlyName = Manager.EnsureUniqueDeviceName(UltrawidebandAdapterManagerServer.DefaultUsbRemoteName, result.CDID);
            // The address table shares the _pendingAssociations lock, so both dictionaries change
            // together.
            lock (_pendingAssociations)
            {
                _associationAddresses[result.CDID] = result.DeviceMacAddress;
            }

            WirelessUsbNumericCompareAssociationEventArgs args = new WirelessUsbNumericCompareAssociationEventArgs();
            args.AssociationIdentifier = association.Association.AssociationId;
            args.Host = UltrawidebandProtocol.WirelessUsb;
            args.AssociatingDeviceName = association.FriendlyName;
            args.AssociationPinCode = association.PinCode;
            args.NumberOfDisplayDigits = association.NumberOfDisplayDigits;
            // WaitingForResponse: the user's answer returns through CompleteNumericAssociation.
            args.AssociationStage = NumericCompareAssociationStage.WaitingForResponse;
            args.ErrorOccured = false;
            Manager.SendAssociationEvent(args);
        }

        /// <summary>
        /// The device asks for a PIN; the user is asked to enter it.
        /// </summary>
        private void HandlePinRequest(WUSBHostPALEventNumericAssociationPINRequestEvent_t request)
        {
            WusbDeviceAssociation association = FindOrCreatePendingAssociation(request.CDID, AssociationMethod.Pin);
            association.UsbDeviceAddress = request.DeviceAddress;
            // The lengths and name are stored before the status check, so an error event still
            // carries the name.
            association.MinimumPINLength = (int)request.MinimumPINLength;
            association.MaximumPINLength = (int)request.MaximumPINLength;
            association.FriendlyName = Manager.EnsureUniqueDeviceName(UltrawidebandAdapterManagerServer.DefaultUsbRemoteName, request.CDID);

            if (request.Status != WUSBHostPALEventNumericAssociationPINRequestEvent_t.PinRequestStatus.WUSB_HOST_PAL_EVENT_NUMERIC_ASSOCIATION_PIN_REQUEST_STATUS_SUCCESS)
            {
                // SendAssociationErrorEvent also removes the association.
                SendAssociationErrorEvent(association, AssociationError.CommandFailed);
                return;
            }

            association.AssociationInProgress = true;
            WirelessUsbPinAssociationEventArgs args = new WirelessUsbPinAssociationEventArgs();
            args.AssociationIdentifier = association.Association.AssociationId;
            args.Host = UltrawidebandProtocol.WirelessUsb;
            args.AssociatingDeviceName = association.FriendlyName;
            args.MinimumPINLength = association.MinimumPINLength;
            args.MaximumPINLength = association.MaximumPINLength;
            // The PIN the user enters returns through CompletePinAssociation.
            args.AssociationStage = PinAssociationStage.WaitingForPin;
            args.ErrorOccured = false;
            Manager.SendAssociationEvent(args);
        }

        /// <summary>
        /// The device took the PIN (or not); on success it becomes an authenticated device with
        /// the key from the event.
        /// </summary>
        private void HandlePinResult(WUSBHostPALEventNumericAssociationPINResultEvent_t result)
        {
            // Unlike the other handlers this one only looks up, so a result with no pending
            // association is logged and dropped.
            WusbDeviceAssociation association = FindPendingAssociation(result.CDID);
            if (association == null)
            {
                Logging.Add(string.Format("WirelessUsbAdapterProtocolServer: PIN result for {0} without an association.", result.CDID), MessageLevel.Warning);
                return;
            }

            if (result.Status != WUSBHostPALEventNumericAssociationPINResultEvent_t.ResultEventStatus.WUSB_HOST_PAL_EVENT_NUMERIC_ASSOCIATION_PIN_RESULT_STATUS_SUCCESS)
            {
                // A refused PIN ends and removes the association.
                SendAssociationErrorEvent(association, AssociationError.AssociationRefused);
                return;
            }

            association.ConnectionContext.CK = result.CK;
            association.ConnectionContext.CHID = CHID;
            // The device's MAC comes from this event, not from the address table.
            CompleteAssociation(association, result.DeviceMacAddress);

            WirelessUsbPinAssociationEventArgs args = new WirelessUsbPinAssociationEventArgs();
            args.AssociationIdentifier = association.Association.AssociationId;
            args.Host = UltrawidebandProtocol.WirelessUsb;
            args.AssociatingDeviceName = association.FriendlyName;
            args.AssociationStage = PinAssociationStage.Complete;
            args.ErrorOccured = false;
            Manager.SendAssociationEvent(args);
            // The event was built from the association before this removes and disposes it.
            RemovePendingAssociation(result.CDID);
        }

        /// <summary>
        /// Tracks connections: a connected device is bound to this adapter under its address, a
        /// disconnected one is released, and the hub below the PAL is walked again.
        /// </summary>
        private void HandleConnectionStatus(WUSBHostPALEventDeviceConnectionStatusEvent_t status)
        {
            // May be null for a device the manager does not know.
            WirelessUsbRemoteRadioServer remote = Manager.FindWirelessDevice(status.CDID);
            Logging.Add(string.Format("WirelessUsbAdapterProtocolServer: Connection status {0} for {1} at {2}", status.Status, status.CDID, status.DeviceAddress));

            switch (status.Status)
            {
                case WUSBHostPALEventDeviceConnectionStatusEvent_t.EventConnectionStatus.Connected:
                    // Connections of unknown devices are not tracked.
                    if (remote != null)
                    {
                        lock (_connectedDevices)
                        {
                            // An existing entry for the same address is overwritten.
                            _connectedDevices[status.DeviceAddress] = remote;
                        }
                        UsbDeviceServer usb = remote.UnderlyingUsbDevice as UsbDeviceServer;
                        if (usb != null)
                        {
                            // The USB device object gets the address the host gave it.
                            usb.UsbDeviceAddress = status.DeviceAddress;
                        }
                        remote.SetConnected(this);
                        remote.UpdateSignalStrength(status.LinkQuality);
                        // Walked after the table entry exists, so the device gets its USB and PnP
                        // devices.
                        EnumerateWirelessUsbDeviceAsUsbHub();
                    }
                    break;
                case WUSBHostPALEventDeviceConnectionStatusEvent_t.EventConnectionStatus.Disconnected:
                    lock (_connectedDevices)
                    {
                        if (remote == null)
                        {
                            // When the CDID is unknown, the device is found through the address
                            // table; the lookup and removal happen under one lock.
                            _connectedDevices.TryGetValue(status.DeviceAddress, out remote);
                        }
                        _connectedDevices.Remove(status.DeviceAddress);
                    }
                    if (remote != null)
                    {
                        // The calls run in this order: last-disconnect timer, not connected,
                        // disconnecting status reset.
                        remote.StartLastDisconnectTimer();
                        remote.SetNotConnected(false);
                        remote.ResetDisconnectingStatus();
                    }
                    break;
                case WUSBHostPALEventDeviceConnectionStatusEvent_t.EventConnectionStatus.LinkQualityChanged:
                    if (remote != null)
                    {
                        remote.UpdateSignalStrength(status.LinkQuality);
                    }
                    break;
                case WUSBHostPALEventDeviceConnectionStatusEvent_t.EventConnectionStatus.AuthenticationFailed:
                case WUSBHostPALEventDeviceConnectionStatusEvent_t.EventConnectionStatus.AuthorizationFailed:
                    // A hidden failure clears the flag and nothing is reported.
                    if (_hideAuthenticationFailure)
                    {
                        _hideAuthenticationFailure = false;
                    }
                    else if (remote != null)
                    {
                        remote.IndicateAuthenticationFailed();
                    }
                    break;
                default:
                    // Any other status only walks the hub again.
                    EnumerateWirelessUsbDeviceAsUsbHub();
                    break;
            }
        }

        #endregion

        #region Associations

        private WusbDeviceAssociation FindPendingAssociation(WusbRadioId cdid)
        {
            WusbDeviceAssociation association = null;
            lock (_pendingAssociations)
            {
                // Null when no association for that CDID is pending.
                _pendingAssociations.TryGetValue(cdid, out association);
            }
            return association;
        }

        /// <summary>
        /// The association of the device with the given CDID, made and registered with the manager
        /// if it does not exist yet.
        /// </summary>
        private WusbDeviceAssociation FindOrCreatePendingAssociation(WusbRadioId cdid, AssociationMethod method)
        {
            lock (_pendingAssociations)
            {
                WusbDeviceAssociation association;
                if (!_pendingAssociations.TryGetValue(cdid, out association))
                {
                    // A new association is registered with the manager while the lock is held.
                    association = new WusbDeviceAssociation(this, cdid, method);
                    // The association object gets both completion callbacks; they recover the
                    // association from sender.Tag.
                    association.Association = new UltrawidebandAssociation(CompleteNumericAssociation, CompletePinAssociation, association);
                    // Stored under the CDID of the association's own connection context.
                    _pendingAssociations.Add(association.ConnectionContext.CDID, association);
                    Manager.AddNewAssociation(association.Association);
                }
                // The latest method wins: a numeric association that later gets a PIN request for
                // the same CDID becomes a Pin association.
                association.AssociationType = method;
                return association;
            }
        }

        private void RemovePendingAssociation(WusbRadioId cdid)
        {
            WusbDeviceAssociation association = null;
            lock (_pendingAssociations)
            {
                if (_pendingAssociations.TryGetValue(cdid, out association))
                {
                    _pendingAssociations.Remove(cdid);
                }
                // The stored MAC address goes too, even when no association was pending.
                _associationAddresses.Remove(cdid);
            }
            // The manager is told and the association disposed outside the lock; a second call for
            // the same CDID finds nothing and does nothing.
            if (association != null)
            {
                if (Manager != null)
                {
                    Manager.RemoveAssociation(association.Association);
                }
                association.Dispose();
            }
        }

        private void CancelPendingAssociations()
        {
            List<WusbRadioId> cdids;
            lock (_pendingAssociations)
            {
                // The keys are copied because RemovePendingAssociation changes the dictionary.
                cdids = new List<WusbRadioId>(_pendingAssociations.Keys);
            }
            foreach (WusbRadioId cdid in cdids)
            {
                RemovePendingAssociation(cdid);
            }
        }

        /// <summary>
        /// The user's answer to a numeric comparison, passed on to the device; a match makes the
        /// device an authenticated device.
        /// </summary>
        private AssociationError CompleteNumericAssociation(UltrawidebandAssociation sender, bool success)
        {
            WusbDeviceAssociation association = sender.Tag as WusbDeviceAssociation;
            WirelessUSBPAL pal = _pal;
            // A sender whose Tag is not an association, or a closed PAL, gives DeviceNotOpen with
            // no event.
            if (association == null || pal == null)
            {
                return AssociationError.DeviceNotOpen;
            }

            WUSBHOSTPAL_NUMERICASSOCIATIONRESULTDATA.NumericAssociationResultDataStatus status = success
                ? WUSBHOSTPAL_NUMERICASSOCIATIONRESULTDATA.NumericAssociationResultDataStatus.Accepted
                : WUSBHOSTPAL_NUMERICASSOCIATIONRESULTDATA.NumericAssociationResultDataStatus.Rejected;
            // The user's answer goes to the device first, at the USB address from the request.
            if (!pal.SetNumericAssociationResult(status, association.UsbDeviceAddress))
            {
                // The error event removes the association.
                SendAssociationErrorEvent(association, AssociationError.CommandFailed);
                return AssociationError.CommandFailed;
            }

            if (!success)
            {
                SendAssociationErrorEvent(association, AssociationError.AssociationRefused);
                // A rejection still returns Success, because the answer did reach the device.
                return AssociationError.Success;
            }

            MacAddress macAddress;
            lock (_pendingAssociations)
            {
                if (!_associationAddresses.TryGetValue(association.ConnectionContext.CDID, out macAddress))
                {
                    // Empty when no numeric result recorded an address for this CDID.
                    macAddress = MacAddress.Empty;
                }
            }
            CompleteAssociation(association, macAddress);

            WirelessUsbNumericCompareAssociationEventArgs args = new WirelessUsbNumericCompareAssociationEventArgs();
            args.AssociationIdentifier = sender.AssociationId;
            args.Host = UltrawidebandProtocol.WirelessUsb;
            args.AssociatingDeviceName = association.FriendlyName;
            args.AssociationStage = NumericCompareAssociationStage.Complete;
            args.ErrorOccured = false;
            Manager.SendAssociationEvent(args);
            // Removed last, so the completion event is built from the association before it is
            // disposed.
            RemovePendingAssociation(association.ConnectionContext.CDID);
            return AssociationError.Success;
        }

        /// <summary>
        /// The PIN the user entered, or a refusal, passed on to the device; the PIN result event
        /// finishes the association.
        /// </summary>
        private AssociationError CompletePinAssociation(UltrawidebandAssociation sender, string pinCode, bool success)
        {
            WusbDeviceAssociation association = sender.Tag as WusbDeviceAssociation;
            WirelessUSBPAL pal = _pal;
            if (association == null || pal == null)
            {
                return AssociationError.DeviceNotOpen;
            }

            // Stored before the PAL call, whatever the outcome.
            association.PinCode = pinCode;
            if (!pal.SetPinAssociationResult(pinCode, association.UsbDeviceAddress, success))
            {
                SendAssociationErrorEvent(association, AssociationError.CommandFailed);
                return AssociationError.CommandFailed;
            }
            if (!success)
            {
                SendAssociationErrorEvent(association, AssociationError.AssociationRefused);
            }
            // On acceptance the association stays pending until HandlePinResult reports what the
            // device did.
            return AssociationError.Success;
        }

        /// <summary>
        /// Makes the associated device an authenticated remote device and gives the PAL its key.
        /// </summary>
        private void CompleteAssociation(WusbDeviceAssociation association, MacAddress macAddress)
        {
            WirelessUsbConnectionContext cc = association.ConnectionContext;
            // The manager returns the existing device for this context or creates one.
            WirelessUsbRemoteRadioServer remote = Manager.FindOrCreateWirelessDevice(cc, macAddress);
            // Names are filled only when empty, so a device associated again keeps its name.
            if (string.IsNullOrEmpty(remote.Name))
            {
                remote.Name = association.FriendlyName;
            }
            if (string.IsNullOrEmpty(remote.FriendlyName))
            {
                remote.FriendlyName = association.FriendlyName;
            }
            remote.Authenticate(association.AssociationType, cc, macAddress);
            // Authenticated before the manager is told.
            Manager.HandleWirelessRadioCreation(remote, this);
            if (_pal != null)
            {
                // With the key in the PAL, the device counts as known on its next device
                // information request.
                _pal.SetSecurityData(cc.CDID, cc.CK);
            }
        }

        /// <summary>
        /// Reports that an association ended with an error and forgets it.
        /// </summary>
        internal void SendAssociationErrorEvent(WusbDeviceAssociation association, AssociationError error)
        {
            if (association == null || association.Association == null)
            {
                return;
            }

            UltrawidebandAssociationEventArgs args;
            // Only Pin associations get PIN event arguments; every other type gets numeric ones.
            if (association.AssociationType == AssociationMethod.Pin)
            {
                WirelessUsbPinAssociationEventArgs pinArgs = new WirelessUsbPinAssociationEventArgs();
                pinArgs.AssociatingDeviceName = association.FriendlyName;
                pinArgs.AssociationStage = PinAssociationStage.Complete;
                args = pinArgs;
            }
            else
            {
                WirelessUsbNumericCompareAssociationEventArgs numericArgs = new WirelessUsbNumericCompareAssociationEventArgs();
                numericArgs.AssociatingDeviceName = association.FriendlyName;
                numericArgs.AssociationStage = NumericCompareAssociationStage.Complete;
                args = numericArgs;
            }
            args.AssociationIdentifier = association.Association.AssociationId;
            args.Host = UltrawidebandProtocol.WirelessUsb;
            // The stage is Complete with ErrorOccured true, so listeners treat the association as
            // over.
            args.Error = error;
            args.ErrorOccured = true;
            Manager.SendAssociationEvent(args);
            // Removed after the event is sent.
            RemovePendingAssociation(association.ConnectionContext.CDID);
        }

        #endregion

        #region Radio events

        /// <summary>
        /// Beacons of known devices update their link quality and show that they are in range;
        /// the default device is then asked to connect.
        /// </summary>
        private void RadioParent_RadioEvent(object sender, UltrawidebandRadioServerEventArgs e)
        {
            if (_alreadyDisposed || Manager == null)
            {
                return;
            }

            try
            {
                switch (e.Event)
                {
                    case UltrawidebandRadioServerEvents.LqiRssiUpdate:
                        {
                            // Args[0] is read as the MAC address and Args[1] as the quality;
                            // arguments of another type throw, and the catch below logs it.
                            WirelessUsbRemoteRadioServer remote = Manager.FindWirelessDevice((MacAddress)e.Args[0], true);
                            // Only devices whose parent adapter is this one are updated.
                            if (remote != null && remote.ParentAdapterProtocol == this)
                            {
                                remote.UpdateSignalStrength((uint)e.Args[1]);
                            }
                            break;
                        }
                    case UltrawidebandRadioServerEvents.ValdanoBeaconRecieved:
                        HandleValdanoBeacon(e.Args[0] as ValdanoBeaconRecievedNotification);
                        break;
                    case UltrawidebandRadioServerEvents.RadioClosed:
                        // Nothing is connectable any more, but InitializationState stays as it is.
                        ConnectibilityStatus = Connectibility.NothingConnectibile;
                        break;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private void HandleValdanoBeacon(ValdanoBeaconRecievedNotification beacon)
        {
            if (beacon == null || beacon.CDID.IsEmpty)
            {
                return;
            }

            WirelessUsbRemoteRadioServer remote = Manager.FindWirelessDevice(beacon.CDID);
            // Beacons from unknown or unauthenticated devices are ignored.
            if (remote == null || remote.AuthenticationState != WirelessRadioAuthentication.Authenticated)
            {
                return;
            }

            remote.DeviceAddress = beacon.DeviceAddress;
            remote.WimediaDevAddr = beacon.WimediaDevAddr;
            remote.ValdanoDeviceType = beacon.DeviceType;
            remote.IsValdanoAutoAssociateCapable = beacon.AutoAssociateSupport;
            remote.IsValdanoBootSelectable = beacon.IsBootSelectable;
            // HostConnectSupport sets the ConnectToMe model that ProccessAutoQuickLink requires.
            remote.ConnectionModel = beacon.HostConnectSupport ? WirelessUsbConnectionModel.ConnectToMe : WirelessUsbConnectionModel.Normal;
            if (!string.IsNullOrEmpty(beacon.FirmwareVersion))
            {
                // An empty version in the beacon keeps the version already known.
                remote.FirmwareVersion = beacon.FirmwareVersion;
            }
            // A device this adapter hears is connected through it.
            if (remote.ParentAdapterProtocol == null)
            {
                // Only set when the device has no adapter yet, so the first adapter that hears it
                // keeps it.
                remote.ParentAdapterProtocol = this;
            }
            remote.IndicateConnectable(false);
            if (remote.IsDefault)
            {
                // The quick link itself skips a default device that is already connected.
                ProccessAutoQuickLink();
            }
        }

        private void DiscoveryTimerCallback(object state)
        {
            // Closes the window SetConnectable(true) opened; it does nothing once the adapter has
            // stopped.
            SetConnectable(false);
        }

        #endregion
    }
}
