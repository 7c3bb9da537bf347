/*
 * Manages one ultrawideband radio controller through its whole life: Open, InitializeRadio,
 * EnableRadio, DisableRadio and Close, plus reactions to controller notifications and power
 * changes. Lifecycle progress is kept as a set of flags in _state, changed under the monitor taken
 * by AquireLock, while _activityLocks counts operations in flight so CancelActivity can wait for
 * them and _stopActivity can make their polling loops return early. Most commands are sent to the
 * controller and their completion is seen by polling fields (scan state, beacon state, radio mode,
 * PAL id, MAC flag) that the monitor-event handler refreshes, so a wait must not run on the thread
 * that delivers those events. Opened is set only by the OpenedEvent handler, Initialized only by
 * InitializeRadio, and Enabled only by EnableRadio, so the calls must come in that order.
 */
using System;
using System.Collections.Generic;
using Valdano.Replication;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.Core;
using System.Threading;
using Valdano.Utility.Log;
using Valdano.Utility.Helpers;
using Valdano.Utility.WindowsAPI;
using Valdano.Wireless.SDK.Ultrawideband.Flash;
using Microsoft.Win32;

namespace Valdano.Wireless.SDK.Ultrawideband
{
    /// <summary>
    /// Server-side radio object derived from UltrawidebandRadio; it holds at most one controller at
    /// a time through the URC property and reports lifecycle changes, MAS changes and received
    /// beacon data to subscribers through RadioEvent.
    /// </summary>
    [ReplicationServerItem]
    internal sealed class UltrawidebandRadioServer : UltrawidebandRadio
    {
        /// <summary>
        /// Used by WaitForBeaconState and WaitForBeaconMode: 300 polls with a 25 ms sleep each give
        /// a wait of roughly 7.5 seconds before the wait reports failure.
        /// </summary>
        private const int MaxBeaconWaitAttempts = 300;

        #region Class Constants
        /// <summary>
        /// Per-region band-group masks, applied by UpdateUrcInformation only when no installed
        /// channel map is found in the registry; each is ANDed with the adapter's reported groups,
        /// and several regions share the same mask value.
        /// </summary>
        private const UwbBandGroups GlobalRegion = (UwbBandGroups)36863;
        private const UwbBandGroups UnitedStatesRegion = (UwbBandGroups)36863;
        private const UwbBandGroups EuropeanRegion = (UwbBandGroups)3120;
        private const UwbBandGroups JapanRegion = (UwbBandGroups)4064;
        private const UwbBandGroups KoreaRegion = (UwbBandGroups)4064;
        private const UwbBandGroups CandaRegion = (UwbBandGroups)3120;
        private const UwbBandGroups ChinaRegion = (UwbBandGroups)3312;

        /// <summary>
        /// Upper bound on band groups: SetCommonBandGroups masks its input with it, and
        /// UpdateUrcInformation applies it after the region mask, so no group outside it survives
        /// either path.
        /// </summary>
        public const UwbBandGroups ValdanoBandGroups = (UwbBandGroups)35891;

        /// <summary>
        /// Band-group mask used for the Canada_Valdano region in UpdateUrcInformation.
        /// </summary>
        private const UwbBandGroups BandGroup1OnlyRegion = (UwbBandGroups)3;
        
        /// <summary>
        /// Channel mask paired with BandGroup1OnlyRegion for the Canada_Valdano region.
        /// </summary>
        private const UwbPhyChannels BandGroup1OnlyChannels = (UwbPhyChannels)127UL;

        /// <summary>
        /// Band-group mask used for the UnitedStates_Valdano region.
        /// </summary>
        private const UwbBandGroups BandGroup3OnlyRegion = (UwbBandGroups)48;

        /// <summary>
        /// Channel mask paired with BandGroup3OnlyRegion for the UnitedStates_Valdano region.
        /// </summary>
        private const UwbPhyChannels BandGroup3OnlyChannels = (UwbPhyChannels)2080768UL;

        /// <summary>
        /// Channel masks below are applied by UpdateUrcInformation after the channel list has been
        /// rebuilt from the allowed band groups; a region with no case keeps the whole rebuilt
        /// list.
        /// </summary>
        private const UwbPhyChannels CanadaChannels = (UwbPhyChannels)136366243840UL;

        private const UwbPhyChannels EuropeChannels = (UwbPhyChannels)51540639744UL;

        // LDC - Channels 1 -> 7
        private const UwbPhyChannels EuropeChannelsDAA = (UwbPhyChannels)127UL;

        private const UwbPhyChannels JapanChannels = (UwbPhyChannels)136365211648UL;

        private const UwbPhyChannels JapanChannelsDAA = (UwbPhyChannels)962072674416UL;

        private const UwbPhyChannels KoreaChannels = (UwbPhyChannels)136365211648UL;

        /// <summary>
        /// Russia has a channel mask but no band-group case, so its band groups are limited only by
        /// ValdanoBandGroups before this mask narrows the channels.
        /// </summary>
        private const UwbPhyChannels RussianChannels = (UwbPhyChannels)245760UL;

        private const UwbPhyChannels UsaChannels = (UwbPhyChannels)7943970437972095UL;

        /// <summary>
        /// Applied for both the UnitedStates and Global regions in the channel switch of
        /// UpdateUrcInformation.
        /// </summary>
        private const UwbPhyChannels GlobalChannels = (UwbPhyChannels)7943970437972095UL;

        private const UwbPhyChannels ChinaChannels = (UwbPhyChannels)136366243840UL;
        #endregion

        #region Members

        /// <summary>
        /// Several bits can be set at once, for example Opened, Initialized, Enabled and Scanning
        /// together. The bits ending in -ing guard a method against re-entry and are removed in
        /// that method's finally block; Close clears every bit by setting None.
        /// </summary>
        [Flags]
        enum RadioInitializationState
        {
            None = 0,
            Opening = 0x1,
            Opened = 0x2,
            Closing = 0x4,
            Initializing = 0x8,
            Initialized = 0x10,
            Enabled = 0x20,
            Enabling = 0x40,
            Disabling = 0x80,
            Scanning = 0x100
        }

        /// <summary>
        /// Type of noise found on a given channel
        /// </summary>
        public enum SpikyInterenceType
        {
            /// <summary>
            /// No Spikes
            /// </summary>
            None = 0,
            /// <summary>
            /// Few Spikes
            /// </summary>
            Minimal = 1,
            /// <summary>
            /// A lot of spikes
            /// </summary>
            Moderate = 2,
            /// <summary>
            /// Complete Jammer/crap
            /// </summary>
            Extreme = 3
        }

        /// <summary>
        /// The controller in use; replaced only through the URC setter, which disposes the old one
        /// and subscribes this object's handlers to the new one.
        /// </summary>
        private UltrawidebandRadioController _urcdriver = null;
        /// <summary>
        /// _stateLock is the monitor behind AquireLock/ReleaseLock; _closeLock serializes Close
        /// calls and is taken before the state lock, never after it.
        /// </summary>
        private object _stateLock = new Object(), _closeLock = new object();
        private string _urcDevicePath = null;
        private bool _alreadyDisposed = false;
        /// <summary>
        /// Channel under clear channel assessment; UrcMessageScanResult signals _drpFoundEvent only
        /// for scan results that carry this channel's number.
        /// </summary>
        private UwbPhyChannels _scanChannel = 0;
        private RadioInitializationState _state;
        /// <summary>
        /// Mirror of the controller's scan state, written only by UpdateScanStatus and polled by
        /// WaitForScanState.
        /// </summary>
        private ScanningState _scanState = ScanningState.Invalid;
        private URC_INFORMATION _urc_info = new URC_INFORMATION();
        /// <summary>
        /// PAL identifier passed to SetBandwithParameters; filled either from the controller's
        /// already-registered list or from a PalRegistration event, with the last one seen winning.
        /// </summary>
        private uint _palId = 0x0;
        /// <summary>
        /// Starting device address, replaced whenever an AddressChange event carries the
        /// DEVICE_ADDRESS flag.
        /// </summary>
        private uint _urcdeviceaddress = 0x1234;
        /// <summary>
        /// Written only by SetCommonBandGroups and only logged by FindChannelForUse.
        /// </summary>
        private UwbBandGroups _commonBandGroups;
        /// <summary>
        /// Cleared by HandleBeforeOpened before each open; set by a PalRegistration event or by the
        /// pre-check in WaitForPalIdEvent, which returns true as soon as it is set.
        /// </summary>
        private bool _palIdEventRecieved = false;
        /// <summary>
        /// Cleared immediately before each MAC get/set request and set by an AddressChange event
        /// with the MAC_ADDRESS flag, so WaitForMacAddressSetEvent only sees replies that arrive
        /// after the request.
        /// </summary>
        private bool _macAddressEvntRecvd = false;
        /// <summary>
        /// Number of operations in progress. Each controller call wraps itself in an Interlocked
        /// increment/decrement, and AquireLock adds one while the state lock is held;
        /// CancelActivity waits for this count to fall.
        /// </summary>
        private int _activityLocks = 0;
        /// <summary>
        /// Set by CancelActivity and cleared only by HandleBeforeOpened; while set, every WaitFor
        /// loop and the scan loop in PerformClearChannelAssesment return false at their next check,
        /// and a second CancelActivity returns without waiting.
        /// </summary>
        private bool _stopActivity;
        private uint _hDeviceInstance = 0;
        /// <summary>
        /// VID, PID and REV are parsed from the device path in Open and form the key for the
        /// bandwidth value read from the registry in InitializeRadio.
        /// </summary>
        private ushort _vid = 0;
        private ushort _pid = 0;
        private ushort _rev = 0;
        /// <summary>
        /// Reset at the start of each assessment and set by UrcMessageScanResult when a host DRP is
        /// seen on _scanChannel; the assessment loop polls it.
        /// </summary>
        private ManualResetEvent _drpFoundEvent = new ManualResetEvent(false);
        /// <summary>
        /// Starts empty; replaced by a valid address from an AddressChange event, by SetMacAddress,
        /// or by a generated address in SetMacAddressInformation when the current one is empty or
        /// invalid.
        /// </summary>
        private MacAddress _deviceAddress = MacAddress.Empty;
        /// <summary>
        /// A new event is created for each ChangeChannel call; UrcMessageChannelChangeEvent sets it
        /// only for a successful result.
        /// </summary>
        private ManualResetEvent _channelChangeWaitEvent;
        /// <summary>
        /// Reset to None at the start of each FindChannelForUse and changed only when a channel is
        /// taken as pristine.
        /// </summary>
        private SpikyInterenceType _selectedBadChannel;
        #endregion

        #region Events
        /// <summary>
        /// Raised synchronously by most callers, several of them while the state lock is held;
        /// SendRadioEvent logs an error when nothing is subscribed.
        /// </summary>
        public event EventHandler<UltrawidebandRadioServerEventArgs> RadioEvent;
        #endregion

        #region Constructors
        /// <summary>
        /// Does no setup; UrcDevicePath must be assigned before Open, which parses it and hands it
        /// to a new controller.
        /// </summary>
        internal UltrawidebandRadioServer() { }
        #endregion

        #region Properties / Accessors
        /// <summary>
        /// Spike level of the channel last chosen by FindChannelForUse; None unless a pristine
        /// channel was taken with spikes above 100.
        /// </summary>
        public UltrawidebandRadioServer.SpikyInterenceType SelectedBadChannel
        {
            get { return _selectedBadChannel; }
        }
        /// <summary>
        /// True only when radio, beacon and beaconing all hold; InitializeRadio and EnableRadio use
        /// it to skip setup when the device is already beaconing with an earlier configuration.
        /// </summary>
        public bool CompletelyInitialized
        {
            get { return (RadioEnabled && BeaconEnabled && BeaconState == BeaconState.Beaconing); }
        }
        /// <summary>
        /// True when any one of the three conditions holds, so a half-started device reports true
        /// here and false for CompletelyInitialized.
        /// </summary>
        public bool PartiallyInitialized
        {
            get { return (RadioEnabled || BeaconEnabled || BeaconState == BeaconState.Beaconing); }
        }
        public MacAddress MacAddr
        {
            get { return _deviceAddress; }
        }
        /// <summary>
        /// Zero until a PAL id is found during InitializeRadio; it is not cleared on close.
        /// </summary>
        public uint PAL_ID
        {
            get { return _palId; }
        }

        internal ushort VID
        {
            get { return _vid; }
        }

        internal ushort PID
        {
            get {  return _pid; }
        }

        internal ushort REV
        {
            get {  return _rev; }
        }

        /// <summary>
        /// Only stored here and cleared to 0 by Dispose.
        /// </summary>
        internal uint HDeviceInstance
        {
            get { return _hDeviceInstance; }
            set { _hDeviceInstance = value; }
        }

        /// <summary>
        /// Also overwritten by AddressChange events that carry the DEVICE_ADDRESS flag.
        /// </summary>
        public uint UrcDeviceAddress
        {
            get { return _urcdeviceaddress; }
            set { _urcdeviceaddress = value; }
        }

        internal string UrcDevicePath
        {
            get { return _urcDevicePath; }
            set { _urcDevicePath = value; }
        }

        /// <summary>
        /// Open assigns a new controller here, and HandleDriverCompletelyClosed and Dispose assign
        /// null.
        /// </summary>
        internal UltrawidebandRadioController URC
        {
            get
            {
                return _urcdriver;
            }
            set
            {
                // Whatever controller was held is disposed before replacement, including when null
                // is assigned, so setting null both drops and disposes the current controller.
                if (_urcdriver != null)
                {
                    _urcdriver.Dispose();
                }

                _urcdriver = value;
                // All six controller events are wired to this object's handlers; without them
                // Opened would never be set and none of the WaitFor loops would see their state
                // change.
                if (_urcdriver != null)
                {
                    _urcdriver.MonitorEvent += _urcdriver_MonitorEvent;
                    _urcdriver.ClosedEvent += _urcdriver_ClosedEvent;
                    _urcdriver.OpenedEvent += _urcdriver_OpenedEvent;
                    _urcdriver.CompletelyClosed += _urcdriver_CompletelyClosed;
                    _urcdriver.BeforeOpenedEvent += _urcdriver_BeforeOpenedEvent;
                    _urcdriver.ForceRestartEvent += _urcdriver_ForceRestartEvent;
                }
            }
        }

        /// <summary>
        /// Gate used by nearly every command method; returns false when there is no controller, and
        /// an exception from the controller is logged and also yields false.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                bool bIsOpen = false;

                try
                {
                    if (_urcdriver != null) bIsOpen = _urcdriver.IsOpen;
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
                return bIsOpen;
            }

        }

        /// <summary>
        /// Turns false as soon as DisableRadio sets Disabling, even though Enabled is removed only
        /// when that call finishes.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return (IsRadioStateSet(RadioInitializationState.Enabled) &&
                        !IsRadioStateSet(RadioInitializationState.Disabling));
            }
        }

        /// <summary>
        /// Initializing must be clear too, so this stays false while InitializeRadio is still
        /// running even if Initialized was already set.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                return (IsRadioStateSet(RadioInitializationState.Opened) &&
                        IsRadioStateSet(RadioInitializationState.Initialized) &&
                        !IsRadioStateSet(RadioInitializationState.Initializing));
            }
        }
        #endregion

        #region Methods

        #region Initialization Methods
        /// <summary>
        /// Asks SetupApi to restart the device at UrcDevicePath in the URC device class; returns
        /// true only when that call reports success, logs and returns false otherwise, and never
        /// touches _state.
        /// </summary>
        public bool RestartDrivers()
        {
            try
            {
                Logging.Add("UltrawidebandRadioServer.RestartDrivers: Starting...");
                if (!SetupApi.RestartHardware(UltrawidebandAdapterManagerServer.UwbUrcDeviceClass, UrcDevicePath))
                {
                    Logging.Add("UltrawidebandRadioServer.RestartDrivers: FAILED!", MessageLevel.Error);
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return false;
        }

        /// <summary>
        /// Runs under the state lock and only when Opened is set and neither Initialized nor
        /// Initializing is. It refreshes the mirrored beacon, channel, radio and scan state, raises
        /// RadioPreInitialize, tries to read back a MAC address left on the device (its result is
        /// ignored; a valid reply is stored by the AddressChange handler and later reused), and
        /// sets the notification filters. Unless the device is already beaconing, it then needs a
        /// PAL id, region and power, bandwidth and MAC address; success sets Initialized and raises
        /// RadioInitialized. The return reads the flag, so a call rejected because initialization
        /// already happened also returns true.
        /// </summary>
        public bool InitializeRadio()
        {
            if (_alreadyDisposed) return false;

            bool bInitialized = false;
            AquireLock();
            try
            {
                // Opened is set only by HandleDriverOpen, so calling this before the OpenedEvent
                // has been handled only logs "Already initialized!" and returns false.
                if (IsRadioStateSet(RadioInitializationState.Opened) &&
                    !IsRadioStateSet(RadioInitializationState.Initialized) &&
                    !IsRadioStateSet(RadioInitializationState.Initializing))
                {
                    try
                    {
                        SetRadioState(RadioInitializationState.Initializing);
                        Logging.Add("UltrawidebandRadioServer.InitializeRadio: Starting...");
                        // Radio operations stay blocked after this method; only HandleDriverOpen,
                        // EnableRadio's finally and DisableRadio(true) allow them again.
                        EnableRadioOperations(false);
                        UpdateBeaconInformation();
                        UpdateChannel();
                        UpdateRadioState();
                        UpdateScanStatus();
                        // Sent synchronously while the state lock is held, so handlers run before
                        // the device is configured and must not wait on a thread that needs this
                        // lock.
                        SendRadioEvent(UltrawidebandRadioServerEvents.RadioPreInitialize, true);
                        // Try and retrieve the MacAddress - not an error if this badd boys fails...
                        // We will just generate a new MacAddress, we are just trying to cleanup after previous runs of BelvoNex.exe
                        GetMacAddressFromUrc();
                        // Filters are set on every initialization, including the path that finds
                        // the device already beaconing.
                        URC.SetUrcNotificationFilter(true, URC_SetNotificationMask_t.UrcNotificationMask.BEACON_SIZE_CHANGE);
                        URC.SetUrcASIEFilter(true);
                        // When the device is already fully beaconing, the PAL, region, bandwidth
                        // and MAC steps are skipped, so the device keeps whatever configuration it
                        // already has.
                        if (!CompletelyInitialized)
                        {
                            // Without a PAL id within about 20 seconds nothing below runs and
                            // initialization fails.
                            if (WaitForPalIdEvent())
                            {
                                // Region and power failures are only logged inside
                                // InitializeRegionSettings, so they do not stop initialization.
                                InitializeRegionSettings();
                                // The bandwidth value comes from the registry keyed by VID/PID/REV
                                // with 0xFF as the default; because of the short-circuit, the MAC
                                // address is not set when the bandwidth call fails.
                                if (URC.SetBandwithParameters(_palId, UrcHelper.GetUIntValueFromRegistry(UrcHelper.UrcRegistryString, VID, PID, REV, UrcHelper.BandwidthFlag, 0xFF)) && SetMacAddressInformation())
                                {
                                    bInitialized = true;
                                }
                            }
                        }
                        else
                        {
                            Logging.Add("UltrawidebandRadioServer.InitializeRadio: Radio is enabled and beaconing.");
                            bInitialized = true;
                        }
                        // Initialized is set only here, and Initializing is removed in the finally
                        // block whether this succeeded or threw.
                        if (bInitialized)
                        {
                            SetRadioState(RadioInitializationState.Initialized);
                            SendRadioEvent(UltrawidebandRadioServerEvents.RadioInitialized, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Add(ex);
                    }
                    finally
                    {
                        RemoveRadioState(RadioInitializationState.Initializing);
                    }
                }
                else
                {
                    Logging.Add("UltrawidebandRadioServer.InitializeRadio: Already initialized!", MessageLevel.Error);
                }

            }
            finally { ReleaseLock(); }

            // Reads the flag instead of bInitialized, so the result reflects this call or any
            // earlier successful initialization.
            return IsRadioStateSet(RadioInitializationState.Initialized);
        }

        /// <summary>
        /// Applies the SDK manager's region to the controller, then a power level of 3 for Russia
        /// or 0 for every other region; exceptions are logged, not rethrown.
        /// </summary>
        private void InitializeRegionSettings()
        {
            try
            {
                RegionIdentifier regionSetting = UltrawidebandSDK.Manager.Region;

                // Make sure we set the appropriate region setting before changing the power level.
                URC.SetRegion(UrcHelper.RegionToRegion(regionSetting));

                if (regionSetting == RegionIdentifier.Russia)
                {
                    URC.SetPower(3);
                }
                else
                {
                    URC.SetPower(0);
                }
            }
            catch(Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Reuses _deviceAddress when it is neither empty nor invalid (for example one read back by
        /// GetMacAddressFromUrc), otherwise generates a new one, then sends it and waits up to
        /// about 10 seconds for the AddressChange acknowledgement. Returns true only when the
        /// controller accepted the request and the acknowledgement arrived; a closed driver, a
        /// refused request, a timeout, a cancel or an exception all give false.
        /// </summary>
        private bool SetMacAddressInformation()
        {
            Interlocked.Increment(ref _activityLocks);
            try
            {
                if (IsOpen)
                {
                    // Check to see if we have already been assigned a MacAddress...
                    // This will prevent the following messages : VALDANO_UWB_MAC_ADDRESS_ALREADY_SET, VALDANO_UWB_INVALID_MAC_ADDRESS
                    // This also means, that if the driver closed without closing down the radio - then the device will continue beaconing with
                    // prior configuration (Hence the need to call WaitForMacAddressSetEvent(), in case there is an Get Mac Addr event that we need
                    // to handle...)
                    //
                    // For that same reason - there is no reason for us to attempt to Disable the radio...  This will only lead to problems as there
                    // is no guarentee that other applications are not leveraging the device.  The host device or user should dictate if the device
                    // is to remain in a particular state.
                    Logging.Add(string.Format("UltrawidebandRadioServer.SetMacAddressInformation: Mac Address: {0}", _deviceAddress.ToString()));
                    // The address held here may have been filled moments earlier by the
                    // AddressChange reply to GetMacAddressFromUrc in InitializeRadio.
                    if (!_deviceAddress.IsEmpty && !_deviceAddress.IsInvalid)
                    {
                        Logging.Add("UltrawidebandRadioServer.SetMacAddressInformation: Mac Address has already been set.");
                    }
                    else
                    {
                        _deviceAddress = MacAddress.CreateValdano();
                        Logging.Add(string.Format("UltrawidebandRadioServer.SetMacAddressInformation: Mac Address was invalid, generated new one: {0}", _deviceAddress.ToString()));
                    }

                    // Cleared before the request so a reply that arrives quickly is not wiped out,
                    // and an older reply cannot satisfy this wait.
                    _macAddressEvntRecvd = false;
                    if (URC.SetMacAddress(_deviceAddress))
                    {
                        if(WaitForMacAddressSetEvent())
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    Logging.Add("UltrawidebandRadioServer.SetMacAddressInformation: Driver not Open!", MessageLevel.Error);
                }
            }
            catch(Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                Interlocked.Decrement(ref _activityLocks);
            }
            
            return false;
        }

        /// <summary>
        /// The address written into macAddr is not used; the device's address reaches
        /// _deviceAddress through UrcMessageAddressChange, and only if it is valid. Returns true
        /// when the request was accepted and an AddressChange with the MAC flag arrived within
        /// about 10 seconds.
        /// </summary>
        private bool GetMacAddressFromUrc()
        {
            MacAddress macAddr = MacAddress.Empty;
            Interlocked.Increment(ref _activityLocks);
            try
            {
                if (IsOpen)
                {
                    _macAddressEvntRecvd = false;
                    // The flag is cleared just before the request so only a reply to this request
                    // ends the wait.
                    if (URC.GetMacAddress(ref macAddr) && WaitForMacAddressSetEvent())
                    {
                        return true;
                    }
                }
                else
                {
                    Logging.Add("UltrawidebandRadioServer.GetMacAddressFromUrc: Driver not Open!", MessageLevel.Error);
                }
                Logging.Add("UltrawidebandRadioServer.GetMacAddressFromUrc: FAILED...", MessageLevel.Error);
            }
            catch(Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                Interlocked.Decrement(ref _activityLocks);
            }

            return false;
        }
        #endregion

        #region Status Control
        /// <summary>
        /// These three helpers read and write _state with no locking of their own; callers that
        /// change it are expected to hold the state lock.
        /// </summary>
        private void RemoveRadioState(RadioInitializationState state)
        {
            _state = FlagsEnumHelper<RadioInitializationState>.RemoveValue(_state, state);
        }

        private void SetRadioState(RadioInitializationState state)
        {
            _state = FlagsEnumHelper<RadioInitializationState>.SetValue(_state, state);
        }

        private bool IsRadioStateSet(RadioInitializationState state)
        {
            return FlagsEnumHelper<RadioInitializationState>.IsSet(_state, state);
        }

        /// <summary>
        /// Only stores the address; it reaches the device when SetMacAddressInformation runs during
        /// InitializeRadio.
        /// </summary>
        public void SetMacAddress(MacAddress deviceAddress)
        {
            _deviceAddress = deviceAddress;
        }

        /// <summary>
        /// Only bits inside ValdanoBandGroups are kept, and the mask is applied as a ushort, so
        /// any bits above 16 are dropped as well.
        /// </summary>
        public void SetCommonBandGroups(UwbBandGroups commonBandGroups)
        {
            // The unmasked value is overwritten on the next step, and the result is used only for
            // logging in FindChannelForUse.
            _commonBandGroups = commonBandGroups;

            // Strip off the host-specific common band groups - leveraging this drive
            // when not perforiming a host specific task can cause problems (See STELQ-403).
            _commonBandGroups = (UwbBandGroups) (((ushort) _commonBandGroups) & (ushort) ValdanoBandGroups);
        }

        /// <summary>
        /// Sets _stopActivity so polling loops bail out, then waits for _activityLocks to drop to
        /// iLockFactor. A caller that already holds the state lock passes true, because AquireLock
        /// counted that hold as one activity. The wait polls every 10 ms, logs every 1000 passes
        /// and gives up after 10 seconds; the stop flag remains set afterwards until
        /// HandleBeforeOpened clears it at the next open.
        /// </summary>
        public void CancelActivity(bool haveLock)
        {
            int iActivityCount = 0;
            int iLockFactor = haveLock ? 1 : 0;
            AccurateTimer timer = new AccurateTimer();
            try
            {
                // A second call while the flag is still set returns at once without waiting for
                // the activities.
                if (_stopActivity)
                {
                    Logging.Add("UltrawidebandRadioServer.CancelActivity: Already stopped.", MessageLevel.Error);
                    return;
                }
                _stopActivity = true;
                // Example: with haveLock true and one other operation running the count is 2, so
                // the loop waits until that operation ends and the count reaches 1.
                while (_activityLocks > iLockFactor)
                {
                    if ((iActivityCount++ % 1000) == 0)
                    {
                        Logging.Add("UltrawidebandRadioServer.CancelActivity: Waiting...");
                    }
                    if (timer.HasTimerElapsed(10000))
                    {
                        Logging.Add("UltrawidebandRadioServer.CancelActivity: Giving up...", MessageLevel.Critical);
                        break;
                    }
                    if (_activityLocks > iLockFactor)
                    {
                        Thread.Sleep(10);
                    }
                    
                }
                // This 50 ms pause runs after every wait, including one that gave up.
                Thread.Sleep(50);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Serialized by _closeLock, then done under the state lock. It acts when Opened is set or
        /// the controller still reports open, so a controller that opened without Opened being set
        /// can still be closed. The completeClose flag is passed straight to CloseDriver.
        /// RadioClosed is raised after both locks are released, only when the body finished without
        /// an exception; the return is true whenever Opened is clear, including when nothing was
        /// open.
        /// </summary>
        public bool Close(bool completeClose)
        {
            if (_alreadyDisposed) return false;
            bool bClosed = false;
                bool lockRes = false;
                object resLock = null;

            try
            {
                // Uses the lockTaken form so the finally releases the monitor only when it was
                // actually entered.
                Monitor.Enter(resLock = _closeLock, ref lockRes);
                // It is possible that the radio was closed by other means.
                // If _urcdriver is null - the driver has already been closed.
                if (IsRadioStateSet(RadioInitializationState.Opened) || (_urcdriver != null && _urcdriver.IsOpen))
                {
                    // Monitor locks are re-entrant, so a Close reached again on the same thread
                    // while this one runs (for example from the ClosedEvent handler) finds Closing
                    // set and only logs.
                    if (!IsRadioStateSet(RadioInitializationState.Closing))
                    {
                        SetRadioState(RadioInitializationState.Closing);
                        Logging.Add("UltrawidebandRadioServer.Close: Starting...");
                        // Power events are handled only while open; Open adds this subscription
                        // and Close removes it.
                        HardwareWatcher.OnPowerEvent -= HardwareWatcher_OnPowerEvent;
                        // Cancelling before taking the state lock lets a holder of that lock stuck
                        // in a WaitFor loop see _stopActivity and return, so the AquireLock below
                        // does not sit behind a wait that would otherwise run to its timeout.
                        CancelActivity(false);
                        AquireLock();
                        try
                        {
                            // The base-class mirrors are reset to disabled values below even if
                            // CloseDriver does not report anything back.
                            EnableRadioOperations(false);
                            if (_urcdriver != null)
                            {
                                _urcdriver.CloseDriver(completeClose);
                            }

                            // Clear the RadioState information
                            BeaconState = BeaconState.NotBeaconing;
                            RadioEnabled = false;
                            RadioMode = RadioMode.Disabled;
                            BeaconMode = BeaconMode.Disabled;
                            BeaconEnabled = false;
                            // Mark this as success
                            bClosed = true;
                        }
                        catch (Exception ex)
                        {
                            Logging.Add(ex);
                        }
                        finally
                        {
                            // State goes to None even when closing threw, so Opened, Initialized
                            // and Enabled are all gone and a later Open is allowed.
                            _state = RadioInitializationState.None;
                            ReleaseLock();
                            Logging.Add("UltrawidebandRadioServer.Close: Completed.");
                        }
                    }
                    else
                    {
                        Logging.Add("UltrawidebandRadioServer.Close: Already closed!", MessageLevel.Error);
                    }
                }
                else
                {
                    Logging.Add("UltrawidebandRadioServer.Close: Already closed!", MessageLevel.Error);
                }
            }
            finally
            {
                if (lockRes)
                    Monitor.Exit(resLock);
            }

            // The event is raised outside the locks so handlers can call back into this object.
            if (bClosed) SendRadioEvent(UltrawidebandRadioServerEvents.RadioClosed, true);
            // True also when this call found nothing open.
            return !IsRadioStateSet(RadioInitializationState.Opened);
        }

        /// <summary>
        /// Runs under the state lock when neither Opened nor Opening is set. It subscribes to power
        /// events, blocks radio operations, parses VID/PID/REV from the path, replaces the
        /// controller through URC (disposing any previous one), points it at the device path and
        /// opens it. Opened is set only by HandleDriverOpen when the controller raises OpenedEvent,
        /// so the result is true only if that handler already ran (it re-enters this same monitor
        /// on the same thread, or must wait on another thread until this method releases it).
        /// </summary>
        public bool Open()
        {
            if (_alreadyDisposed) return false;
            AquireLock();
            try
            {
                if (!IsRadioStateSet(RadioInitializationState.Opened) && !IsRadioStateSet(RadioInitializationState.Opening))
                {
                    try
                    {
                        SetRadioState(RadioInitializationState.Opening);
                        Logging.Add("UltrawidebandRadioServer.Open: Starting...");
                        // Each successful pass adds a subscription, and Close removes one.
                        HardwareWatcher.OnPowerEvent += HardwareWatcher_OnPowerEvent;
                        EnableRadioOperations(false);
                        // VID, PID and REV must be known before InitializeRadio, which uses them
                        // to look up the bandwidth value.
                        UrcHelper.ParseVidPid(UrcDevicePath, out _vid, out _pid, out _rev);
                        Logging.Add(string.Format("URC Device Information: VID: {0} - PID: {1} - REV: {2}", VID, PID, REV), MessageLevel.Debug);
                        Logging.Add(string.Format("URC Device Path: {0}", UrcDevicePath), MessageLevel.Debug);
                        // The setter wires the Opened, Closed, BeforeOpened and other handlers, so
                        // the BeforeOpened reset of _stopActivity and the PAL flag happens through
                        // this new instance.
                        URC = new UltrawidebandRadioController();
                        if (!URC.SetDevicePath(UrcDevicePath))
                        {
                            Logging.Add("Could not resolve the URC's real device path...", MessageLevel.Warning);
                        }
                        // A device-path failure above is only a warning, so the open is attempted
                        // anyway.
                        URC.Open(0, false);
                    }
                    catch (Exception ex)
                    {
                        Logging.Add(ex);
                    }
                    finally
                    {
                        RemoveRadioState(RadioInitializationState.Opening);
                        Logging.Add("UltrawidebandRadioServer.Open: Complete");
                    }
                }
                else
                {
                    Logging.Add("UltrawidebandRadioServer.Open: Already Open!", MessageLevel.Error);
                }
            }
            finally { ReleaseLock(); }

            // Exceptions during opening are logged and leave Opened clear, so the result is false.
            return IsRadioStateSet(RadioInitializationState.Opened);
        }

        /// <summary>
        /// Allows enabling when airplane mode is disabled or unavailable, and the region is not
        /// Japan or the machine is on AC power. In Japan on battery it raises NoAcPower
        /// asynchronously; with airplane mode active it only logs. The sendEvent argument is not
        /// consulted.
        /// </summary>
        public bool CanEnableRadio(bool sendEvent)
        {
            if (UltrawidebandSDK.Manager.AirplaneModeState == AirplaneMode.Disabled || UltrawidebandSDK.Manager.AirplaneModeState == AirplaneMode.Unavailable)
            {
                // The second test reduces to "not Japan, or AC power online": Japan on AC passes,
                // Japan on battery falls to the else branch.
                if (UltrawidebandSDK.Manager.Region != RegionIdentifier.Japan || (UltrawidebandSDK.Manager.Region == RegionIdentifier.Japan && AppInfo.PowerOnline))
                {
                    return true;
                }
                else
                {
                    Logging.Add("UltrawidebandRadioServer.CanEnableRadio: Region is Japan - and there is no AC power - radio enable failed!", MessageLevel.Error);
                    SendRadioEvent(UltrawidebandRadioServerEvents.NoAcPower, false);
                }
            }
            else
            {
                Logging.Add("UltrawidebandRadioServer.CanEnableRadio: Airplane mode is active - cannot enable radio!", MessageLevel.Error);                
            }

            return false;
        }

        #endregion

        #region Handlers
        /// <summary>
        /// Runs before the controller opens: clearing _stopActivity lets the waits of the coming
        /// initialization run after an earlier Close cancelled activity, and clearing the PAL flag
        /// makes WaitForPalIdEvent look for a fresh PAL id while _palId keeps its old value.
        /// </summary>
        private void HandleBeforeOpened()
        {
            if (_alreadyDisposed) return;

            try
            {
                _palIdEventRecieved = false;
                _stopActivity = false;
            }
            catch(Exception ex)
            {
                Logging.Add(ex);
            }
        }
        /// <summary>
        /// Drops and disposes the controller through the URC setter when the driver reports it is
        /// fully closed, under the state lock.
        /// </summary>
        private void HandleDriverCompletelyClosed()
        {
            if (_alreadyDisposed) return;
            AquireLock();
            try
            {
                Logging.Add("UltrawidebandRadioServer.HandleDriverCompletelyClosed: SimpleDriver has sent a CompletelyClosedEvent");
                // Skipped while Opening is set, because the current _urcdriver is then the
                // controller Open just created, and assigning null would dispose it in the middle
                // of opening.
                if (!IsRadioStateSet(RadioInitializationState.Opening))
                {
                    URC = null;
                }
                else
                {
                    Logging.Add("UltrawidebandRadioServer.HandleDriverCompletelyClosed: Ignoring!");
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                ReleaseLock();
            }
        }
        /// <summary>
        /// Handles OpenedEvent under the state lock and is the only place Opened is set. It needs
        /// valid device information from UpdateUrcInformation, then issues the event wait command,
        /// reads the firmware version, refreshes beacon, channel and radio state and allows radio
        /// operations; if the information is missing, Opened stays clear and Open reports failure.
        /// </summary>
        private void HandleDriverOpen()
        {
            if (_alreadyDisposed) return;
            
            AquireLock();
            try
            {
                Logging.Add("UltrawidebandRadioServer.HandleDriverOpen: SimpleDriver has sent an OpenedEvent");

                // A repeated OpenedEvent while already open is only logged.
                if (!IsRadioStateSet(RadioInitializationState.Opened))
                {
                    // Also publishes supported band groups, channels, data rates, bus type and
                    // device type, which channel selection depends on later.
                    if (UpdateUrcInformation())
                    {
                        // Without this wait command being issued, the monitor notifications that
                        // the WaitFor methods depend on would not be requested from the
                        // controller.
                        URC.IssueWaitCommand(Convert.ToUInt32(UltrawidebandRadioControllerIoctls.IOCTL_URC_WAIT_EVENT));
                        QueryFirmwareVersion();
                        UpdateBeaconInformation();
                        UpdateChannel();
                        UpdateRadioState();
                        EnableRadioOperations(true);
                        SetRadioState(RadioInitializationState.Opened);
                    }
                    else
                    {
                        Logging.Add("UltrawidebandRadioServer.HandleDriverOpen: Failed to retrieve URC Info - failing the rest of the open sequence.", MessageLevel.Critical);
                    }
                }
                else
                {
                    Logging.Add("UltrawidebandRadioServer.HandleDriverOpen: Driver is already open???", MessageLevel.Error);
                }
            }
            catch(Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                ReleaseLock();
            }
        }
        #endregion

        #region Radio Commands
        /// <summary>
        /// Passes the request straight to the controller; false when the driver is closed or the
        /// call throws. Not gated on any _state bit.
        /// </summary>
        public bool DetachDFU()
        {
            bool result = false;
            Interlocked.Increment(ref _activityLocks);
            try
            {
                if (IsOpen)
                {
                    result = URC.DetachDFU();
                }
                else
                {
                    Logging.Add("UltrawidebandRadioServer.DetachDFU: Driver not Open!", MessageLevel.Error);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                Interlocked.Decrement(ref _activityLocks);
            }
            return result;
        }
        /// <summary>
        /// Sends the power level without taking the state lock; returns false silently when the
        /// driver is not open.
        /// </summary>
        public bool SetPowerLevel(byte powerLevel)
        {
            bool result = false;
            Interlocked.Increment(ref _activityLocks);
            try
            {
                if (IsOpen)
                {
                    result = URC.SetPower(powerLevel);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                Interlocked.Decrement(ref _activityLocks);
            }
            return result;
        }
        #endregion

        #region Event Handling

        /// <summary>
        /// Does nothing once disposed. The synchronous path runs the handlers on the calling thread
        /// and disposes the arguments afterward; the asynchronous path queues a BeginInvoke and
        /// does not dispose them here. Exceptions from handlers on the synchronous path are caught
        /// and logged.
        /// </summary>
        private void SendRadioEvent(UltrawidebandRadioServerEvents radioEvent, bool syncronousEvent, object[] eventArgs)
        {
            if (_alreadyDisposed) return;
            try
            {
                if (RadioEvent != null)
                {
                    UltrawidebandRadioServerEventArgs e = new UltrawidebandRadioServerEventArgs(radioEvent, this, eventArgs);
                    // Most callers pass true, and several of them hold the state lock while doing
                    // so, so a handler that waits on another thread needing that lock would keep
                    // AquireLock there looping forever.
                    if (syncronousEvent)
                    {
                        RadioEvent(this, e);
                        e.Dispose();
                    }
                    else 
                    {
                        // Used by CanEnableRadio for NoAcPower, so that event reaches handlers
                        // without blocking the caller.
                        RadioEvent.BeginInvoke(this, e, null, null);
                    }
                }
                else
                {
                    Logging.Add("SendRadioEvent: Event Handler has not been registered!", MessageLevel.Error);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private void SendRadioEvent(UltrawidebandRadioServerEvents radioEvent, bool syncronousEvent)
        {
            SendRadioEvent(radioEvent, syncronousEvent, null);
        }
        #endregion

        #region Locks
        /// <summary>
        /// Retries TryEnter in one-second slices forever, logging each miss, so it never returns
        /// without the monitor unless TryEnter itself throws. The increment in finally makes
        /// holding the state lock count as one activity, which is why CancelActivity(true) accepts
        /// one remaining count.
        /// </summary>
        private void AquireLock()
        {
            try
            {
                // We know that if we fail to obtain a lock within 1 second of aquiring `Interlocked.Increment(ref _activityLocks)` then there is a cyclical deadlock
                while (!Monitor.TryEnter(_stateLock, 1000))
                {
                    Logging.Add("UltrawidebandRadioServer.AquireLock: Waiting to aquire lock...");
                }
            }
            catch(Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                Interlocked.Increment(ref _activityLocks);
            }
        }

        /// <summary>
        /// Must pair with an AquireLock on the same thread: it undoes the activity count and exits
        /// the monitor, and Monitor.Exit throws if this thread does not own it.
        /// </summary>
        private void ReleaseLock()
        {
            try
            {
                Interlocked.Decrement(ref _activityLocks);
                Monitor.Exit(_stateLock);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        #endregion

        #region Cognitive Radio Methods
        /// <summary>
        /// Picks randomly among the first three supported channels in the enum's ascending value
        /// order: Next(0, 3) yields 0, 1 or 2 as the index. Example: with supported channels A, B,
        /// C, D and a draw of 1 the result is B; with only one supported channel and a draw of 2
        /// nothing matches and Channel_9 is returned.
        /// </summary>
        private UwbPhyChannels GenerateRandomStartingChannel()
        {
            UwbPhyChannels supportedChannel = SupportedChannels;
            uint cnt = 0;
            // The generator is seeded from the current millisecond, so two calls within the same
            // millisecond draw the same index.
            int numChannels = new Random(DateTime.Now.Millisecond).Next(0, 3);

            foreach (UwbPhyChannels phyChannel in Enum.GetValues(typeof(UwbPhyChannels)))
            {
                // A value is counted only if all of its bits are in the supported set.
                if ((supportedChannel & phyChannel) != phyChannel) continue;
                if (cnt++ == numChannels)
                {
                    return phyChannel;
                }
            }
            return UwbPhyChannels.Channel_9;
        }

        /// <summary>
        /// Reads a DWORD from the local-machine registry; true only when it equals 1, and false
        /// when the key or value is missing or reading throws.
        /// </summary>
        private bool DebugActOnSpectrumData
        {
            get
            {
                RegistryKey subkey = null;
                bool enableDebug = false;
                try
                {
                    subkey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Valdano\\BelvoNex", RegistryKeyPermissionCheck.ReadSubTree);
                    if (subkey != null)
                    {
                        object kVal = subkey.GetValue("DebugActOnSpectrumData", (uint)0);
                        enableDebug = (Convert.ToUInt32(kVal) == 1);
                        subkey.Close();
                    }
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
                return enableDebug;
            }
        }

        /// <summary>
        /// In manual mode the manual channel is returned unchanged. In automatic mode a random
        /// fallback is chosen, then candidates come from FindNextBestChannel one at a time: for
        /// active scans each candidate's bands are checked for spikes, then a 250 ms clear channel
        /// assessment tells whether a host DRP is present. Unoccupied channels are ranked from
        /// their frame counters, and the first that is clean on a 1000 ms rescan is taken as
        /// pristine. The return is true when the last assessment ran, or when the fallback was
        /// picked and no assessment failed.
        /// </summary>
        public bool FindChannelForUse(bool inactiveScan, bool actOnSpectrumData, out UwbPhyChannels bestChannel, out bool channelIsPristine)
        {
            bool found = false, chOccupied = false;
            UwbPhyChannels badChannels = 0, phyChannel = 0, supportedChannel = 0;
            UwbBandGroups supportedGroup;
            // Fallback position among supported channels: Next(1, 5) gives 1 to 4, so the 1st to
            // 4th supported channel in enum order is kept in bestChannel if nothing better is
            // found.
            int numChannels = new Random(DateTime.Now.Millisecond).Next(1, 5);
            uint frameCountGoodRx = 0, frameCountErrorRx = 0;
            float bestRank = float.MaxValue, currRank = 0.0f;
            uint vendorId = UltrawidebandHelper.Vendor;
            RegionIdentifier region = UltrawidebandSDK.Manager.Region;

            // Store bandId and cumulative spectrum data
            Dictionary<UwbBands, int> uwbPwrCh1 = new Dictionary<UwbBands, int>();
            int currentMaxSpikeCnt = 0;
            // Spectrum (spike) data is used only for active scans; inactive scans skip band
            // analysis entirely.
            bool useSpectrumData = !inactiveScan;
            
            bestChannel = 0;
            channelIsPristine = false;

            try
            {
                vendorId = UltrawidebandHelper.Vendor;
                region = UltrawidebandSDK.Manager.Region;
                supportedGroup = SupportedBandGroups;
                supportedChannel = SupportedChannels;
                // An inactive scan while the radio is enabled never proposes the channel currently
                // in use.
                if (inactiveScan && IsRadioStateSet(RadioInitializationState.Enabled))
                {
                    supportedChannel &= ~Channel;
                }

                _selectedBadChannel = SpikyInterenceType.None;
                if (AutomaticPhyChannelSelection)
                {
                    Logging.Add("UltrawidebandRadio: Automatic Channel selection enabled");
                    Logging.Add(string.Format("Common Device Band Groups : {0}", _commonBandGroups));
                    Logging.Add(string.Format("Host Supported Band Groups: {0}", supportedGroup));
                    Logging.Add(string.Format("Supported Channels        : {0}", supportedChannel));

                    // Leaves bestChannel on the Nth supported channel, or the last one if fewer
                    // than N are supported; with no supported channel found stays false and the
                    // loop below is skipped.
                    foreach (UwbPhyChannels phyCh in Enum.GetValues(typeof(UwbPhyChannels)))
                    {
                        if ((phyCh & supportedChannel) != phyCh) continue;
                        bestChannel = phyCh;
                        found = true;
                        if (--numChannels == 0) break;
                    }
                    Logging.Add(string.Format("FindChannelForUse: {0} is now our fallback option in case all others fail.", bestChannel));
                    // Each pass removes the chosen channel from the pool and adds it to
                    // badChannels, so FindNextBestChannel never proposes it again within the same
                    // pass.
                    while (supportedChannel != 0)
                    {
                        // Several channels can share bands, which is why each band's spike count
                        // is cached in uwbPwrCh1.
                        phyChannel = UltrawidebandHelper.FindNextBestChannel(badChannels, supportedChannel, supportedGroup, vendorId, region);
                        badChannels |= phyChannel;
                        supportedChannel &= ~phyChannel;
                        currentMaxSpikeCnt = 0;
                        if (useSpectrumData && !inactiveScan)
                        {
                            UwbBands uwbBands = UrcHelper.GetUwbBands(phyChannel);
                            foreach (UwbBands bandID in Enum.GetValues(typeof(UwbBands)))
                            {
                                if (bandID == UwbBands.None)
                                    continue;
                                if ((bandID & uwbBands) == bandID)
                                {
                                    int value = 0;
                                    // A band is analysed once per call; a failed analysis is not
                                    // cached, so that band is measured again for the next channel
                                    // that uses it.
                                    if (!uwbPwrCh1.TryGetValue(bandID, out value))
                                    {
                                        uint bN = 0;
                                        // The band number comes from the member's name with "Band"
                                        // removed, so a member named Band3 yields 3; a name that
                                        // does not parse leaves 0.
                                        uint.TryParse(bandID.ToString().Replace("Band", ""), out bN);
                                        if (URC.PerformDetectAndAvoidAnalysis(bN, out value))
                                        {
                                            if (value > 100)
                                            {
                                                Logging.Add(string.Format("FindChannelForUse: Spikes (>100) detected on Band #{0}.", bN));
                                            }
                                            // Values over 100 are only logged here; the skip
                                            // decision is made after the loop over bands.
                                            uwbPwrCh1.Add(bandID, value);
                                        }
                                    }
                                    // A channel's spike count is the worst band it uses; for
                                    // example bands at 40 and 420 give 420.
                                    currentMaxSpikeCnt = Math.Max(value, currentMaxSpikeCnt);
                                }
                            }
                        }
                        // When spectrum data has eliminated every candidate, the pool is refilled
                        // with all supported channels and spike checks are turned off, so the
                        // second pass judges channels by assessment alone. The count for the
                        // current candidate is also reset, so it is assessed below as well.
                        if (useSpectrumData && supportedChannel == 0)
                        {
                            Logging.Add("FindChannelForUse: Ran out of channels to search - eliminating the use of spectrum data to widen our search.");
                            supportedChannel = SupportedChannels;
                            useSpectrumData = false;
                            badChannels = 0;
                            currentMaxSpikeCnt = 0;
                        }
                        // With actOnSpectrumData false, a spiky channel is still assessed and can
                        // be chosen; its spike count then decides the SelectedBadChannel level.
                        if (currentMaxSpikeCnt > 100)
                        {
                            Logging.Add(string.Format("FindChannelForUse: Skipping '{0}', because a spike was detected on one of the bands used.", phyChannel));

                            // if we have completed running our algorithm for spectrum data then proceed
                            if (actOnSpectrumData)
                            {
                                continue;
                            }

                            // If we have not act on the data - keep going though the list of channels to find a "better" channel!
                        }
                        // Determine if the channel is in use by a host...
                        found = PerformClearChannelAssesment(inactiveScan, phyChannel, out chOccupied, out frameCountGoodRx, out frameCountErrorRx, 250);
                        // A failed assessment (including a cancel) ends the search and the method
                        // returns false, even though a fallback channel is already in bestChannel.
                        if (found)
                        {
                            Logging.Add(string.Format("FindChannelForUse: {0}: {1}, GoodRx: {2}, ErrorRx: {3}",
                                                        phyChannel, (chOccupied ? "Host DRP" : "No Host"), frameCountGoodRx, frameCountErrorRx));

                            if (!chOccupied)
                            {
                                // uint.MaxValue in either counter means QueryFramesRecieved could
                                // not read counters for this bus, which leads to the else branch
                                // below.
                                if (frameCountGoodRx != uint.MaxValue && frameCountErrorRx != uint.MaxValue)
                                {
                                    // Lower is better and good frames weigh four times more than
                                    // errors. Example: 5 good and 20 error frames rank 4 + 4 = 8,
                                    // while 0 good and 8 error frames rank 1.6 and replace it;
                                    // ties go to the later channel because of <=.
                                    currRank = (float)(frameCountGoodRx * 0.8) + (float)(frameCountErrorRx * 0.2);
                                    if (currRank <= bestRank)
                                    {
                                        bestRank = currRank;
                                        bestChannel = phyChannel;
                                        // A candidate with no good frames and fewer than 10 errors
                                        // earns a four-times-longer rescan before it is accepted.
                                        if (!chOccupied && frameCountGoodRx == 0 && frameCountErrorRx < 10)
                                        {
                                            // We want to try and make sure that a given channel is really clear
                                            // before choosing it - the first channel that we hit that has sufficently
                                            // few spikes (frameCountErrorRx < 10), let's verify that it is actually 
                                            // clear...
                                            Logging.Add(string.Format("{0} appears to be fairly clear - going to start a second longer scan to verify", phyChannel));
                                            found = PerformClearChannelAssesment(inactiveScan, phyChannel, out chOccupied, out frameCountGoodRx, out frameCountErrorRx, 1000);
                                            Logging.Add(string.Format("FindChannelForUse: 2nd Longer scan Results - {0}: {1}, GoodRx: {2}, ErrorRx: {3}",
                                                phyChannel, (chOccupied ? "Host DRP" : "No Host"), frameCountGoodRx, frameCountErrorRx));

                                            if (found)
                                            {
                                                // Overwrite the rank with the more detailed input.
                                                bestRank = (float)(frameCountGoodRx * 0.8) + (float)(frameCountErrorRx * 0.2);
                                                // The rescan result replaces the rank, so a channel
                                                // that turns busy on the longer scan stays best only
                                                // until a lower-ranked channel appears.
                                                if (!chOccupied && frameCountGoodRx == 0 && frameCountErrorRx < 10)
                                                {
                                                    Logging.Add(string.Format("{0} looks completely clean - taking it.", phyChannel));
                                                    // With actOnSpectrumData true a channel above 100
                                                    // never reaches this point, so the level is above
                                                    // None only when the caller passed false. Example: a
                                                    // worst band of 420 gives Moderate, 1500 gives
                                                    // Extreme, 150 gives Minimal.
                                                    if (currentMaxSpikeCnt > 1000)
                                                    {
                                                        _selectedBadChannel = SpikyInterenceType.Extreme;
                                                    }
                                                    else if (currentMaxSpikeCnt > 350)
                                                    {
                                                        _selectedBadChannel = SpikyInterenceType.Moderate;
                                                    }
                                                    else if (currentMaxSpikeCnt > 100)
                                                    {
                                                        _selectedBadChannel = SpikyInterenceType.Minimal;
                                                    }
                                                    // Only this path sets channelIsPristine; every other
                                                    // exit leaves it false.
                                                    channelIsPristine = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // We will use the first channel found that the Host is not using if we cannot determine
                                    // the error rate for the channel.
                                    bestChannel = phyChannel;
                                    // Without counters there is nothing to rank, so the first
                                    // unoccupied channel is taken at once and not marked pristine.
                                    break;
                                }
                            }
                            else
                            {
                                Logging.Add(string.Format("FindChannelForUse: {0} looks to be 'Occupied' by a host - going to scan next channel.", phyChannel));
                            }
                        }
                        else
                        {
                            Logging.Add("FindChannelForUse Failed, because we could not determine if the specified channel was in use", MessageLevel.Error);
                            // Stops the search and returns false; bestChannel still holds the
                            // fallback or the best channel ranked so far.
                            break;
                        }
                    }
                }
                else
                {
                    Logging.Add("UltrawidebandRadio: Manual Channel selection enabled");
                    Logging.Add(string.Format("Manual Channel: {0}", ManualChannel));
                    // Manual selection skips all assessment, including any check that the manual
                    // channel is in SupportedChannels.
                    bestChannel = ManualChannel;
                    found = true;
                    chOccupied = false;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            
            return found;
        }

        /// <summary>
        /// Only WiHD and emulated buses are asked for frame counters; on other buses, or when the
        /// driver is closed or the query fails, both counters stay uint.MaxValue and the result is
        /// false.
        /// </summary>
        private bool QueryFramesRecieved(out uint goodFramesRx, out uint errorFramesRx)
        {
            goodFramesRx = uint.MaxValue;
            errorFramesRx = uint.MaxValue;
           
            if (_urc_info.BusType == PhysicalBusType.WiHD ||
                _urc_info.BusType == PhysicalBusType.Emulated)
            {
                Interlocked.Increment(ref _activityLocks);
                try
                {
                    if (IsOpen && URC.QueryFramesRecieved(ref goodFramesRx, ref errorFramesRx))
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
                finally
                {
                    Interlocked.Decrement(ref _activityLocks);
                }
            }

            return false;
        }

        /// <summary>
        /// Listens on one channel for timeToScanMs and reports whether a host DRP beacon was heard
        /// and what frame counts were seen. Scanning is first turned off if it is running, then
        /// _scanChannel and the DRP event are prepared, scanning is started (WhileInactive for
        /// inactive scans, ScanOnly otherwise), and each transition is confirmed through
        /// WaitForScanState. The result is true only when the closing scan disable was confirmed;
        /// the Scanning bit is removed in every case.
        /// </summary>
        private bool PerformClearChannelAssesment(bool inactiveScan, UwbPhyChannels phyChannel, out bool channelInUseByHost, out uint goodFramesRx, out uint errorFramesRx, int timeToScanMs)
        {
            bool retVal = true;
            bool succeeded = false;
            ScanningState currentState = ScanningState.ScanOnly;
            AccurateTimer timer = new AccurateTimer();
            // The state waited for after enabling must match the state requested here, otherwise
            // WaitForScanState would time out.
            ScanningState scanEnableState = inactiveScan ? ScanningState.WhileInactive : ScanningState.ScanOnly;
            // Starting as "in use" means any early failure makes the channel look occupied.
            channelInUseByHost = true;
            goodFramesRx = uint.MaxValue;
            errorFramesRx = uint.MaxValue;
            Interlocked.Increment(ref _activityLocks);

            try
            {
                // Make sure we free up the subsystem...
                if (URC.GetScanState(ref currentState) && currentState != ScanningState.Disabled)
                {
                    // Without scanning turned off first the new scan request would meet a busy
                    // scanner; if this wait fails, nothing further is tried and the result is
                    // false. A failed GetScanState skips this step and goes on.
                    if (!URC.SetScanState(phyChannel, ScanningState.Disabled))
                    {
                        Logging.Add("Failed to disable Scan State", MessageLevel.Error);
                    }
                    retVal = WaitForScanState(ScanningState.Disabled);
                }
                if (retVal)
                {
                    try
                    {
                        // UrcMessageScanResult only signals DRP events while this bit is set;
                        // outside it, scan results are treated as operating-channel beacons.
                        SetRadioState(RadioInitializationState.Scanning);
                        _scanChannel = phyChannel;
                        // Reset before the scan starts so a DRP seen on an earlier channel does
                        // not mark this one as occupied.
                        _drpFoundEvent.Reset();
                        if (URC.SetScanState(phyChannel, scanEnableState))
                        {
                            // _scanState is updated only when the ScanStatus event arrives, so
                            // this blocks until the controller confirms the new state or about 5
                            // seconds pass.
                            retVal = WaitForScanState(scanEnableState);
                            if (retVal)
                            {
                                channelInUseByHost = false;
                                timer.StartTimer();
                                // Each pass waits up to 10 ms on the DRP event and then sleeps 5
                                // ms; once a DRP is seen the event is no longer checked, but the
                                // loop still runs for the full scan time.
                                while (!timer.HasTimerElapsed(timeToScanMs))
                                {
                                    if (!channelInUseByHost && _drpFoundEvent.WaitOne(10, true))
                                    {
                                        Logging.Add("UltrawidebandRadioServer.PerformClearChannelAssesment: DRP Event was Set.");
                                        channelInUseByHost = true;
                                    }

                                    // A cancel returns false at once, without sending the scan
                                    // disable below.
                                    if (_stopActivity)
                                    {
                                        return false;
                                    }

                                    Thread.Sleep(5);
                                }
                                // Counters are read only after scanning has been confirmed off; if
                                // that fails, they stay uint.MaxValue and the result is false.
                                if (URC.SetScanState(phyChannel, ScanningState.Disabled))
                                {
                                    if (WaitForScanState(ScanningState.Disabled))
                                    {
                                        // The counter query's own result is ignored; on buses
                                        // without counters both values remain uint.MaxValue, which
                                        // FindChannelForUse treats as "no counters".
                                        QueryFramesRecieved(out goodFramesRx, out errorFramesRx);
                                        succeeded = true;
                                    }
                                }
                                else
                                {
                                    Logging.Add("UltrawidebandRadioServer.IsChannelBeingUsed: Failed to disable Scan State", MessageLevel.Error);
                                }
                            }
                            else
                            {
                                Logging.Add("UltrawidebandRadioServer.IsChannelBeingUsed: Failed to transition to the correct scan state..", MessageLevel.Error);
                            }
                        }
                        else
                        {
                            Logging.Add("UltrawidebandRadioServer.IsChannelBeingUsed: Failed to enable Scan State", MessageLevel.Error);
                        }
                    }
                    finally
                    {
                        RemoveRadioState(RadioInitializationState.Scanning);
                    }
                }

            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                Interlocked.Decrement(ref _activityLocks);
            }

            return succeeded;
        }
        #endregion
        
        #region WaitFor Methods
        /// <summary>
        /// Polls _scanState up to 200 times with a 25 ms sleep (about 5 seconds). The field changes
        /// only when a ScanStatus event is handled, so this must run on a thread other than the one
        /// that delivers controller events; a cancel returns false.
        /// </summary>
        private bool WaitForScanState(ScanningState scanState)
        {
            Interlocked.Increment(ref _activityLocks);
            try
            {
                Logging.Add(string.Format("Waiting for ScanningState {0} Event...", scanState));
                // Attempting to Wait for an event to fire on the same context could puase the
                // thread until the waiting event timeout has completed.  This is bad, so, we scream a warning about it.
                URC.WarnOnSameExecuteThreadContext();

                for (int i = 0; i < 200; i++)
                {
                    if (_stopActivity)
                    {
                        return false;
                    }

                    if (_scanState == scanState)
                    {
                        Logging.Add("Waiting for ScanningState Event... Completed");
                        return true;
                    }
                    Thread.Sleep(25);
                }
            }
            finally
            {
                Interlocked.Decrement(ref _activityLocks);
            }
            Logging.Add("Waiting for ScanningState Event... FAILED", MessageLevel.Error);
            return false;
        }

        /// <summary>
        /// Polls the base-class RadioMode, which UpdateRadioState refreshes on RadioState events,
        /// up to 400 times with a 25 ms sleep (about 10 seconds); a cancel returns false.
        /// </summary>
        private bool WaitForRadioMode(RadioMode radioMode)
        {
            Interlocked.Increment(ref _activityLocks);
            try
            {
                // Attempting to Wait for an event to fire on the same context could puase the
                // thread until the waiting event timeout has completed.  This is bad, so, we scream a warning about it.
                URC.WarnOnSameExecuteThreadContext();

                for (int i = 0; i < 400; i++)
                {
                    if (_stopActivity)
                    {
                        return false;
                    }

                    if (RadioMode == radioMode)
                    {
                        Logging.Add("Waiting for RadioMode Event... Completed");
                        return true;
                    }
                    Logging.Add(string.Format("Waiting for RadioMode {0} Event...", radioMode));
                    Thread.Sleep(25);
                }
            }
            finally
            {
                Interlocked.Decrement(ref _activityLocks);
            }
            Logging.Add("Waiting for RadioMode Event... FAILED", MessageLevel.Error);
            return false;
        }

        /// <summary>
        /// Polls the MAC flag set by UrcMessageAddressChange up to 400 times with a 25 ms sleep
        /// (about 10 seconds). The flag is set even for an invalid address, so success means a
        /// reply arrived, not that the address was adopted.
        /// </summary>
        private bool WaitForMacAddressSetEvent()
        {
            Interlocked.Increment(ref _activityLocks);
            try
            {
                for (int i = 0; i < 400; i++)
                {
                    if (_stopActivity)
                    {
                        return false;
                    }

                    if (_macAddressEvntRecvd)
                    {
                        Logging.Add("Waiting for MacAddress Set/Get Event... Completed");
                        return true;
                    }

                    Logging.Add("Waiting for MacAddress Set/Get Event...");

                    Thread.Sleep(25);
                }
            }
            finally
            {
                Interlocked.Decrement(ref _activityLocks);
            }
            Logging.Add("Waiting for MacAddressSet Event... FAILED", MessageLevel.Error);
            return false;
        }

        /// <summary>
        /// Polls the base-class BeaconState, refreshed by UpdateBeaconInformation on beacon events,
        /// for about 7.5 seconds; a cancel returns false.
        /// </summary>
        private bool WaitForBeaconState(BeaconState beaconState)
        {
            Interlocked.Increment(ref _activityLocks);

            try
            {
                // Attempting to Wait for an event to fire on the same context could puase the
                // thread until the waiting event timeout has completed.  This is bad, so, we scream a warning about it.
                URC.WarnOnSameExecuteThreadContext();
                for (int i = 0; i < MaxBeaconWaitAttempts; i++)
                {
                    if (_stopActivity)
                    {
                        return false;
                    }

                    if (BeaconState == beaconState)
                    {
                        Logging.Add("Waiting for BeaconState Event... Completed");
                        return true;
                    }
                    Logging.Add(string.Format("Waiting for BeaconState {0} Event...", beaconState));
                    Thread.Sleep(25);
                }
            }
            finally
            {
                Interlocked.Decrement(ref _activityLocks);
            }

            Logging.Add("Waiting for BeaconState Event... FAILED", MessageLevel.Error);
            return false;
        }

        /// <summary>
        /// Checks the controller's list of already registered PALs first and takes the first one,
        /// because a registration event may not arrive for a PAL that registered earlier; then
        /// polls for the flag up to 800 times with a 25 ms sleep (about 20 seconds). With a
        /// non-empty list the first poll succeeds unless activity was cancelled.
        /// </summary>
        private bool WaitForPalIdEvent()
        {
            Interlocked.Increment(ref _activityLocks);

            try
            {
                // [STELQ-792]  In the event that we are the only PAL registered - lets
                // return the pal id and quit waiting for an event.  This logic is only needed
                // for HWA devices as the FW sends a Registration Event in nearly all instances for
                // all other devices...
                List<uint> palIdList = URC.GetPalIdentifiers();
                // The loop breaks after the first entry, so only the first registered PAL is used.
                foreach (uint palId in palIdList)
                {
                    Logging.Add(string.Format("UltrawidebandRadioServer.WaitForPalIdEvent: Found registered PAL: {0}", palId));
                    _palId = palId;
                    _palIdEventRecieved = true;
                    break;
                }
                // Attempting to Wait for an event to fire on the same context could puase the
                // thread until the waiting event timeout has completed.  This is bad, so, we scream a warning about it.
                URC.WarnOnSameExecuteThreadContext();
                for (int i = 0; i < 800; i++)
                {
                    if (_stopActivity)
                    {
                        return false;
                    }

                    if (_palIdEventRecieved)
                    {
                        Logging.Add("Waiting for PalId Event... Completed");
                        return true;
                    }
                    Logging.Add(string.Format("Waiting for PalId Event... Current PalId: {0}", _palId));
                    Thread.Sleep(25);
                }
            }
            finally
            {
                Interlocked.Decrement(ref _activityLocks);
            }

            Logging.Add("Waiting for PalId Event... FAILED", MessageLevel.Error);
            return false;
        }

        /// <summary>
        /// Polls the base-class BeaconMode for about 7.5 seconds; used by EnableRadio after
        /// requesting beacon mode.
        /// </summary>
        private bool WaitForBeaconMode(BeaconMode beaconMode)
        {
            Interlocked.Increment(ref _activityLocks);
            try
            {
                // Attempting to Wait for an event to fire on the same context could puase the
                // thread until the waiting event timeout has completed.  This is bad, so, we scream a warning about it.
                URC.WarnOnSameExecuteThreadContext();
                for (int i = 0; i < MaxBeaconWaitAttempts; i++)
                {
                    if (_stopActivity)
                    {
                        return false;
                    }

                    if (BeaconMode == beaconMode)
                    {
                        Logging.Add("Waiting for BeaconMode Event... Completed");
                        return true;
                    }
                    Logging.Add(string.Format("Waiting for BeaconMode {0} Event...", beaconMode));
                    Thread.Sleep(25);
                }
            }
            finally
            {
                Interlocked.Decrement(ref _activityLocks);
            }
            Logging.Add("Waiting for BeaconMode Event... FAILED", MessageLevel.Error);
            return false;
        }
        #endregion

        #region External Methods / Wraparounds

        /// <summary>
        /// On a WiHD bus the controller fills in its own firmware details; on other buses the
        /// operational firmware version is queried and stored in VersionString, and flash support
        /// is probed only while the radio is not enabled, so IsFlashable keeps its previous value
        /// when it is.
        /// </summary>
        private void QueryFirmwareVersion()
        {
            URC_EventFirmwareVersion_t firmwareInfo = new URC_EventFirmwareVersion_t();
            Interlocked.Increment(ref _activityLocks);
            try
            {
                if (IsOpen)
                {
                    // The flash details returned are discarded apart from the success flag
                    // assigned to IsFlashable.
                    if (_urc_info.BusType == PhysicalBusType.WiHD)
                    {
                        URC.PopulateFirmwareInfo();
                    }
                    else
                    {
                        if (URC.QueryFirmwareInformation(QueryFirmwareInstanceId.URC_QUERY_FIRMWARE_VERSION_OPERATIONAL, ref firmwareInfo) && firmwareInfo.WasRequestSuccessful)
                        {
                            URC.VersionString = string.Format("{0}", firmwareInfo.FirmwareVersion);
                        }

                        QueryFlashInformation flashInfo = new QueryFlashInformation();
                        Logging.Add(string.Format("QueryFirmwareVersion: Embedded Elf Version {0}", ElfImagesHelper.ElfSvnFirmwareVersion));
                        if (!RadioEnabled)
                        {
                            URC.IsFlashable = URC.QueryFlashInfo(out flashInfo);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                Interlocked.Decrement(ref _activityLocks);
            }
        }

        /// <summary>
        /// Prepends a firmware header to the image and writes the combined bytes in 256-byte
        /// segments, reporting progress from 20 to 100. Returns true only when every byte was
        /// written and EndFirmwareUpdate succeeded; a null image or any exception is logged and
        /// gives false.
        /// </summary>
        private bool FirmwareUpdate(byte[] elfFileData, string productName, EventHandler progressUpdateEventDel)
        {
            int retryCount = 0, offset = 0, thisLen = 0, maxLen = 0, maxBytesInOp = 0;
            byte[] bytesToSend = null;
            firmware_image_header_t image = new firmware_image_header_t();

            byte[] header = null;
            uint crc = 0x00000000;

            bool bRetVal = false;

            byte[] combinedArray = null;

            try
            {
                // Segment size: a 1,000-byte combined buffer goes out as 256, 256, 256 and 232
                // bytes at offsets 0, 256, 512 and 768.
                maxBytesInOp = 256;

                if (URC.BeginFirmwareUpdate())
                {
                    // Get CRC and Create Header
                    crc = CRC.crc32(0, null, 0);
                    // The image CRC is seeded from a call with no data and then computed over the
                    // whole image.
                    crc = CRC.crc32(crc, elfFileData, (uint)elfFileData.Length);

                    image.magic   = 0x3454200;
                    image.size    = (uint)elfFileData.Length;
                    image.flags   = 0x2;
                    image.rev     = 0x1; 
                    image.status  = 1;
                    image.crc     = crc;
                    image.type    = 6;
                    image.sequence = 1;
                    image.Version  = productName;

                    // The header is serialized twice: first to compute its CRC over all bytes
                    // except the last 8, then again so the CRC just stored in header_crc is part
                    // of the bytes sent.
                    header = MarshalHelper.StructureToByteArray(image);

                    // HeaderCRC
                    image.header_crc = CRC.crc32(0, header, (uint)(header.Length - 8));

                    header = MarshalHelper.StructureToByteArray(image);

                    // The device receives header and image as one contiguous stream, and offsets
                    // sent with each segment count from the start of the header.
                    combinedArray = new byte[elfFileData.Length + header.Length];

                    Buffer.BlockCopy(header, 0, combinedArray, 0, header.Length);
                    Buffer.BlockCopy(elfFileData, 0, combinedArray, header.Length, elfFileData.Length);

                    maxLen = combinedArray.Length;

                    thisLen = 0;
                    
                    offset = 0;
                    while (offset < maxLen)
                    {
                        // The last segment is shorter when the remaining length is below 256.
                        thisLen = maxLen - offset;
                        thisLen = (thisLen > maxBytesInOp) ? (maxBytesInOp) : (thisLen);
                        bytesToSend = new byte[thisLen];
                        Buffer.BlockCopy(combinedArray, offset, bytesToSend, 0, bytesToSend.Length);
                        if (URC.WriteFirmwareSegment(bytesToSend, offset))
                        {
                            retryCount = 0;

                            offset += thisLen;

                            // Progress covers 20 to 100 percent: after offset 512 of 1,024 bytes
                            // the value is 20 + 0.5 × 80 = 60. It is passed as the sender argument
                            // of the handler, boxed as a double.
                            double bar = (((double)20) + (((double)offset / (double)combinedArray.Length) * (double)80));

                            // Alert the Client of the update status...
                            if (progressUpdateEventDel != null)
                            {
                                progressUpdateEventDel(bar, EventArgs.Empty);
                            }
                        }
                        else
                        {
                            Logging.Add(string.Format("FirmwareUpdate: Failed to write firmware segment at offset, {0}.", offset), MessageLevel.Error);
                            // A failed segment is retried at the same offset; the counter resets
                            // on each success, so the update gives up on the seventh consecutive
                            // failure.
                            if (retryCount++ > 5)
                            {
                                Logging.Add("FirmwareUpdate: Failing firmware update - too many errors have occured", MessageLevel.Error);
                                break;
                            }
                        }
                    }


                    // After giving up the offset is short of the length, so EndFirmwareUpdate is
                    // not called and the result stays false.
                    if (offset == combinedArray.Length)
                    {
                        if (URC.EndFirmwareUpdate(true))
                        {
                            bRetVal = true;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            return bRetVal;
        }

        /// <summary>
        /// Reads the binary ChannelMap value from the local-machine registry; only a 16-byte value
        /// is converted, anything else leaves channelMap at 0 and returns false. The key is closed
        /// in the finally block on every path.
        /// </summary>
        private bool RetrieveInstalledChannelMap(ref UwbPhyChannels channelMap)
        {
            bool retVal = false;
            RegistryKey subkey = null;
            byte[] kVal = null;
            channelMap = 0;
            try
            {
                // Check for the Channel Info first!!!
                subkey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Valdano\\BelvoNex", RegistryKeyPermissionCheck.ReadSubTree);
                if (subkey != null)
                {
                    kVal = subkey.GetValue("ChannelMap", null) as Byte[];
                    if (kVal != null && kVal.Length == 16)
                    {
                        UrcHelper.LoadSupportedChannelMap(kVal, out channelMap);
                        retVal = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                if (subkey != null)
                {
                    subkey.Close();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Reads device information and decides which band groups and channels may be used, then
        /// publishes them with rates, bus type and device type to the base class. Zero VendorID or
        /// DeviceID fails; a failed query leaves the published values unchanged. With a registry
        /// channel map those channels are used exactly and groups are narrowed to theirs; without
        /// it groups go through region and ValdanoBandGroups masks, channels are rebuilt from the
        /// surviving groups, and the region channel mask is applied.
        /// </summary>
        private bool UpdateUrcInformation()
        {
            UwbBandGroups supportedGroup = 0;
            UwbPhyChannels supportedChannel = 0;
            PhyDataRates supportedRates = 0;
            bool bRtn = false;
            Interlocked.Increment(ref _activityLocks);
            try
            {
                if (IsOpen)
                {
                    if (URC.GetInformation(ref _urc_info))
                    {
                        // Both identifiers must be non-zero; the early return below still runs the
                        // finally block, so the activity count stays balanced.
                        bRtn = (_urc_info.VendorID > 0 && _urc_info.DeviceID > 0);
                        if (!bRtn)
                        {
                            Logging.Add("UltrawidebandRadioServer.UpdateUrcInformation: VID/PID were not set. ERROR!", MessageLevel.Error);
                            return false;
                        }

                        supportedGroup = _urc_info.PHYCapabilities.SupportedBandGroups;
                        supportedRates = _urc_info.PHYCapabilities.SupportedDataRates;

                        // An installed map overrides the region rules entirely: its channels are
                        // used as they are, with no region channel mask.
                        if (RetrieveInstalledChannelMap(ref supportedChannel))
                        {
                            // Shortcut way of getting only the necessary valid bits.
                            UwbBandGroups installedBandGroups = 0;
                            // Collects the band group of every channel in the installed map; for
                            // example a map with channels from one group narrows supportedGroup to
                            // that single group.
                            foreach (UwbPhyChannels phyChannel in Enum.GetValues(typeof(UwbPhyChannels)))
                            {
                                if ((phyChannel & supportedChannel) == phyChannel)
                                {
                                    installedBandGroups |= phyChannel.GetBandGroup();
                                }
                            }
                            supportedGroup &= installedBandGroups;
                        }
                        else
                        {
                            // Region rules are used only when no valid installed channel map was
                            // found.
                            RegionIdentifier region = UltrawidebandSDK.Manager.Region;
                            // Ensure that we do not break the Valdano PHY rules.

                            switch(region)
                            {
                                case RegionIdentifier.Europe:
                                    supportedGroup &= EuropeanRegion;
                                    break;
                                case RegionIdentifier.Japan:
                                    supportedGroup &= JapanRegion;
                                    break;
                                case RegionIdentifier.Korea:
                                    supportedGroup &= KoreaRegion;
                                    break;
                                case RegionIdentifier.Canada:
                                    supportedGroup &= CandaRegion;
                                    break;
                                case RegionIdentifier.UnitedStates:
                                    supportedGroup &= UnitedStatesRegion;
                                    break;
                                case RegionIdentifier.Global:
                                    supportedGroup &= GlobalRegion;
                                    break;
                                case RegionIdentifier.China:
                                    supportedGroup &= ChinaRegion;
                                    break;
                                case RegionIdentifier.Canada_Valdano:
                                    supportedGroup &= BandGroup1OnlyRegion;
                                    break;
                                case RegionIdentifier.UnitedStates_Valdano:
                                    supportedGroup &= BandGroup3OnlyRegion;
                                    break;
                                case RegionIdentifier.Europe_Valdano:
                                    supportedGroup &= CandaRegion;
                                    break;
                            }
                            // Region masks are applied first, then the result is limited to
                            // ValdanoBandGroups. The channels are then rebuilt from those groups
                            // and masked again per region. A region with no case keeps the
                            // adapter's groups.
                            supportedGroup &= ((UwbBandGroups) ValdanoBandGroups);

                            // Repopulate the channel map.
                            foreach (UwbPhyChannels phyChannel in UltrawidebandHelper.GetPhyChannels(supportedGroup))
                            {
                                supportedChannel |= phyChannel;
                            }

                            // A region with no case keeps every channel rebuilt from the allowed
                            // groups.
                            switch (UltrawidebandSDK.Manager.Region)
                            {
                                case RegionIdentifier.Europe:
                                    supportedChannel &= EuropeChannels;
                                    break;
                                case RegionIdentifier.Japan:
                                    supportedChannel &= JapanChannels;
                                    break;
                                case RegionIdentifier.Korea:
                                    supportedChannel &= KoreaChannels;
                                    break;
                                case RegionIdentifier.UnitedStates:
                                    supportedChannel &= GlobalChannels;
                                    break;
                                case RegionIdentifier.Global:
                                    supportedChannel &= GlobalChannels;
                                    break;
                                case RegionIdentifier.China:
                                    supportedChannel &= ChinaChannels;
                                    break;
                                case RegionIdentifier.Russia:
                                    supportedChannel &= RussianChannels;
                                    break;
                                case RegionIdentifier.Canada:
                                    supportedChannel &= CanadaChannels;
                                    break;
                                case RegionIdentifier.Canada_Valdano:
                                    supportedChannel &= BandGroup1OnlyChannels;
                                    break;
                                case RegionIdentifier.UnitedStates_Valdano:
                                    supportedChannel &= BandGroup3OnlyChannels;
                                    break;
                                case RegionIdentifier.Europe_Valdano:
                                    supportedChannel &= JapanChannels;
                                    break;
                            }
                        }

                        // These published values feed GenerateRandomStartingChannel and
                        // FindChannelForUse, so channel selection never goes outside them.
                        SupportedBandGroups = supportedGroup;
                        SupportedChannels = supportedChannel;
                        SupportedPhyDataRates = supportedRates;
                        BusType = _urc_info.BusType;
                        DeviceType = _urc_info.DeviceType;
                    }
                }
                else
                {
                    Logging.Add("UltrawidebandRadioServer.UpdateUrcInformation: Driver Not Open!", MessageLevel.Error);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                Interlocked.Decrement(ref _activityLocks);
            }
            return bRtn;
        }

        /// <summary>
        /// Asks the controller for its current channel and stores it in the base class; nothing
        /// changes if the driver is closed or the query fails.
        /// </summary>
        private void UpdateChannel()
        {
            Interlocked.Increment(ref _activityLocks);
            try
            {
                if (IsOpen)
                {
                    // Make sure we initialize the PhyChannel to a known value.
                    UwbPhyChannels channel = 0;
                    // Channel is stored even when the device reports 0; BandGroup is then left at
                    // its previous value because a band group cannot be derived from no channel.
                    if (URC.GetChannel(ref channel))
                    {
                        this.Channel = channel;
                        if (this.Channel != 0)
                            this.BandGroup = this.Channel.GetBandGroup();
                    }
                }
                else
                {
                    Logging.Add("UltrawidebandRadioServer.UpdateChannel: Driver Not Open!", MessageLevel.Error);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                Interlocked.Decrement(ref _activityLocks);
            }
        }

        /// <summary>
        /// Mirrors the controller's radio mode into RadioMode and RadioEnabled; RadioEnabled is
        /// true only for Enabled, and a failed query leaves both unchanged. Also called directly
        /// for RadioState notifications.
        /// </summary>
        private void UpdateRadioState()
        {
            Interlocked.Increment(ref _activityLocks);
            try
            {
                if (IsOpen)
                {
                    RadioMode radioModeState = global::Valdano.Wireless.API.Ultrawideband.RadioMode.Disabled;
                    if (URC.GetRadioMode(ref radioModeState))
                    {
                        this.RadioMode = radioModeState;
                        this.RadioEnabled = (radioModeState == global::Valdano.Wireless.API.Ultrawideband.RadioMode.Enabled);
                    }
                }
                else
                {
                    Logging.Add("UltrawidebandRadioServer.UpdateRadioState: Driver Not Open!", MessageLevel.Error);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                Interlocked.Decrement(ref _activityLocks);
            }
        }

        /// <summary>
        /// Refreshes _scanState from the controller; a failed query keeps the previous value, which
        /// can leave WaitForScanState waiting until it times out.
        /// </summary>
        private void UpdateScanStatus()
        {
            Interlocked.Increment(ref _activityLocks);
            try
            {
                if (IsOpen)
                {
                    ScanningState scanState = ScanningState.Invalid;
                    if (URC.GetScanState(ref scanState))
                    {
                        _scanState = scanState;
                    }
                }
                else
                {
                    Logging.Add("UltrawidebandRadioServer.UpdateScanStatus: Driver Not Open!", MessageLevel.Error);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                Interlocked.Decrement(ref _activityLocks);
            }
        }

        /// <summary>
        /// Beacon mode and beacon state are queried separately, so when one query fails only that
        /// mirror keeps its old value.
        /// </summary>
        private void UpdateBeaconInformation()
        {
            Interlocked.Increment(ref _activityLocks);
            try
            {
                if (IsOpen)
                {
                    BeaconMode beaconModeState = BeaconMode.Disabled;
                    BeaconState beaconState = BeaconState.NotBeaconing;
                    // It's a simple workaround to call retrieve the beacon state regardless 
                    // of the beacon mode status.
                    if (URC.GetBeaconMode(ref beaconModeState))
                    {
                        this.BeaconMode = beaconModeState;
                        this.BeaconEnabled = (beaconModeState == global::Valdano.Wireless.API.Ultrawideband.BeaconMode.Enabled);
                    }

                    // Queried even when the beacon mode query failed.
                    if (URC.GetBeaconState(ref beaconState))
                    {
                        this.BeaconState = beaconState;
                    }
                }
                else
                {
                    Logging.Add("UltrawidebandRadioServer.UpdateBeaconInformation: Driver Not Open!", MessageLevel.Error);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                Interlocked.Decrement(ref _activityLocks);
            }
        }

        /// <summary>
        /// Blocking is always applied; a request to allow operations does nothing while the region
        /// is Japan, leaving the flag at its last value.
        /// </summary>
        private void EnableRadioOperations(bool bEnabled)
        {
            if (bEnabled)
            {
                if (UltrawidebandSDK.Manager.Region != RegionIdentifier.Japan)
                {
                    RadioOperationsAllowed = true;
                }
            }
            else
            {
                RadioOperationsAllowed = false;
            }
        }

        #endregion

        #region Disposable
        /// <summary>
        /// Close must run before _alreadyDisposed is set, because Close returns immediately once
        /// that flag is true. After it, every public entry point refuses work, the controller is
        /// disposed through the URC setter, RadioEvent subscribers are dropped and the DRP event is
        /// closed.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing && !_alreadyDisposed)
            {
                Close(true);

                _alreadyDisposed = true;
                _state = RadioInitializationState.None;
                // Nulling the lock object means any later AquireLock cannot acquire it; the
                // disposed flag set above makes the public entry points return before reaching it.
                _stateLock = null;
                _hDeviceInstance = 0;
                _urcDevicePath = null;
                URC = null;
                RadioEvent = null;
                if (_drpFoundEvent != null)
                    _drpFoundEvent.Close();
                _drpFoundEvent = null;
            }
            base.Dispose(isDisposing);
        }
        #endregion

        #region UFE = UltrawidebandRadio
        /// <summary>
        /// Passes an IOCTL straight to the controller and returns its output buffer; a failed
        /// command is logged but whatever output the controller produced is still returned, and
        /// null comes back when the driver is closed or the call throws.
        /// </summary>
        public override byte[] SendIoctl(int ioctl, byte[] inData)
        {
            byte[] outData = null;
            Interlocked.Increment(ref _activityLocks);
            try
            {
                if (IsOpen)
                {
                    if (URC.SendCommand(ioctl, inData, out outData) != WUSBErrorCode.Success)
                    {
                        Logging.Add("URC: Failed to SendIoctl command", MessageLevel.Error); 
                    }
                }
                else
                {
                    Logging.Add("UltrawidebandRadioServer.SendIoctl: Driver Not Open!", MessageLevel.Error);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                Interlocked.Decrement(ref _activityLocks);
            }

            return outData;
        }

        /// <summary>
        /// Runs under the state lock when Opened and Initialized are set and neither Enabled nor
        /// Enabling is. If the device is already beaconing, it is only marked enabled. Otherwise
        /// the radio starts on a random channel, FindChannelForUse picks a channel with an active
        /// scan that skips spiky channels, and beaconing is started and confirmed. Success sets
        /// Enabled and raises RadioEnabled. The return reads the flag, so a call rejected because
        /// the radio is already enabled returns true.
        /// </summary>
        public override bool EnableRadio()
        {
            if (_alreadyDisposed) return false;

            bool radiowasEnabled = false, allowOperations = false;
            UwbPhyChannels selectedChannel = 0;

            AquireLock();
            try
            {
                // Initialized is removed by DisableRadio, so enabling after a disable needs
                // InitializeRadio first or this branch only logs.
                if (IsRadioStateSet(RadioInitializationState.Opened) &&
                    IsRadioStateSet(RadioInitializationState.Initialized) &&
                    !IsRadioStateSet(RadioInitializationState.Enabled) &&
                    !IsRadioStateSet(RadioInitializationState.Enabling))
                {
                    try
                    {
                        Logging.Add("UltrawidebandRadioServer.EnableRadio: Starting...");
                        SetRadioState(RadioInitializationState.Enabling);
                        // Operations stay blocked during enabling and are allowed again in the
                        // finally block only if CanEnableRadio passed.
                        EnableRadioOperations(false);
                        if (CanEnableRadio(true))
                        {
                            // Set before any radio commands, so operations are allowed afterwards
                            // even when channel selection or beaconing fails.
                            allowOperations = true;

                            // Determine if we are already enabled and beaconing...
                            if (!CompletelyInitialized)
                            {
                                // I have to switch the the Scanning state to "Scanning active" and wait for an event,
                                // otherwise the channel performance will hang the card.
                                if (SetChannel(GenerateRandomStartingChannel())
                                    && URC.SetRadioMode(RadioMode.Enabled)
                                    && WaitForRadioMode(RadioMode.Enabled))
                                {
                                    // Simply wait to give the system some time to get going before switching 
                                    // over to Scanning mode.  This will allow the device to initialize hardware components that are needed
                                    // for successful scanning operations. 
                                    Thread.Sleep(250);
                                    // This variable receives channelIsPristine from
                                    // FindChannelForUse, and its value is not used here.
                                    bool chOccpd = false;
                                    // An active scan that acts on spectrum data: channels with
                                    // spikes above 100 on any band are skipped unless every
                                    // candidate is spiky.
                                    if (FindChannelForUse(false, true, out selectedChannel, out chOccpd))
                                    {
                                        Logging.Add(string.Format("UltrawidebandRadioServer.InitializeRadio: Selected Channel: {0}", selectedChannel));
                                        // Each step must succeed in order; if the channel cannot
                                        // be set, beacon mode is never requested, and the radio
                                        // may be left enabled but not beaconing.
                                        if (SetChannel(selectedChannel) && URC.SetBeaconMode(BeaconMode.Enabled) && WaitForBeaconMode(BeaconMode.Enabled) && WaitForBeaconState(BeaconState.Beaconing))
                                        {
                                            Logging.Add("UltrawidebandRadioServer.EnableRadio: Beaconing...");
                                            radiowasEnabled = true;
                                        }
                                    }
                                    else
                                    {
                                        Logging.Add("UltrawidebandRadioServer.EnableRadio: Failed to find a channel to use!", MessageLevel.Error);
                                    }
                                }
                            }
                            else
                            {
                                Logging.Add("UltrawidebandRadioServer.EnableRadio: We're already beaconing...");
                                radiowasEnabled = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Add(ex);
                    }
                    finally
                    {
                        // The RadioEnabled event is raised while the state lock is still held.
                        if (radiowasEnabled)
                        {
                            SetRadioState(RadioInitializationState.Enabled);
                            SendRadioEvent(UltrawidebandRadioServerEvents.RadioEnabled, true);
                        }
                        RemoveRadioState(RadioInitializationState.Enabling);
                        // In the Japan region this allow request has no effect, as
                        // EnableRadioOperations ignores it there.
                        EnableRadioOperations(allowOperations);
                        Logging.Add("UltrawidebandRadioServer.EnableRadio: Completed");
                    }
                }
                else
                {
                    Logging.Add("UltrawidebandRadioServer.EnableRadio: Already Enabled?", MessageLevel.Error);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally { ReleaseLock(); }

            // Reads the flag, so it reflects this call or an earlier successful enable.
            return IsRadioStateSet(RadioInitializationState.Enabled);
        }

        /// <summary>
        /// Allows radio operations again once disabling finishes.
        /// </summary>
        public override bool DisableRadio()
        {
            return DisableRadio(true);
        }

        /// <summary>
        /// Requests a channel switch and waits up to about 8 seconds, in 500 ms slices, for a
        /// successful channel-change notification; only then is Channel updated. It takes neither
        /// the state lock nor an activity count, and a notification with a non-zero result never
        /// signals, so such a request ends in a timeout and false.
        /// </summary>
        public bool ChangeChannel(UwbPhyChannels channel)
        {
            try
            {
                // A new wait event per call replaces the previous one, so a notification meant for
                // an earlier request can only signal the event created here if it arrives after
                // this assignment.
                _channelChangeWaitEvent = new ManualResetEvent(false);

                if(URC.ChangeChannel(channel))
                {
                    AccurateTimer t = new AccurateTimer();

                    while( true )
                    {
                        // The 8-second check runs only after a 500 ms wait expires, so the total
                        // wait can exceed 8 seconds by up to one slice.
                        if (_channelChangeWaitEvent.WaitOne(500, true) == true)
                        {
                            this.Channel = channel;
                            return true;
                        }
                        else if (t.HasTimerElapsed(8000))
                        {
                            Logging.Add("URC.ChangeChannel: Timed out!!!", MessageLevel.Error);                            
                            break;
                        }
                        else
                        {
                            Logging.Add("URC.ChangeChannel: Waiting on channel change event...");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            return false;
        }

        /// <summary>
        /// After the controller accepts the channel, Channel and BandGroup are re-read from the
        /// device instead of copied from the request; a refused request or an exception gives
        /// false.
        /// </summary>
        private bool SetChannel(UwbPhyChannels channel)
        {
            try
            {
                if(URC.SetChannel(channel))
                {
                    UpdateChannel();
                    return true;
                }
            }
            catch(Exception ex)
            {
                Logging.Add(ex);
            }

            return false;
        }

        /// <summary>
        /// Runs under the state lock when Opened is set and Disabling is not; Enabled is not
        /// required. It waits for the beacon to leave transition states, works around a radio stuck
        /// in them, then stops beaconing and turns the radio off. The finally block removes Enabled
        /// and Initialized, so InitializeRadio must run again before EnableRadio. RadioDisabled is
        /// raised after the lock is released whenever the sequence ran without an exception, even
        /// if the device never confirmed disabling.
        /// </summary>
        public bool DisableRadio(bool allowRadioOperations)
        {
            if (_alreadyDisposed) return false;

            bool radiowasEnabled = false, forceClose = false;
            AccurateTimer t = new AccurateTimer();
            AquireLock();

            try
            {
                if (IsRadioStateSet(RadioInitializationState.Opened) &&
                    !IsRadioStateSet(RadioInitializationState.Disabling))
                {
                    try
                    {
                        SetRadioState(RadioInitializationState.Disabling);
                        EnableRadioOperations(false);
                        Logging.Add("UltrawidebandRadioServer.DisableRadio: Starting...");
                        // Fresh values are needed because the checks below decide from
                        // BeaconState, RadioEnabled, RadioMode and BeaconMode.
                        UpdateBeaconInformation();
                        UpdateRadioState();
                        // Waits in 500 ms steps while the beacon is starting or stopping, for at
                        // most about 8 seconds or until activity is cancelled.
                        t.StartTimer();
                        // It takes the FW time to exit the transition states
                        while (BeaconState == BeaconState.StopInProgress ||
                                BeaconState == BeaconState.StartInProgress)
                        {
                            // The mirrors are refreshed only by beacon events during this wait; no
                            // query is sent from the loop.
                            if (t.HasTimerElapsed(8000) || _stopActivity) break;
                            Logging.Add("UltrawidebandRadioServer.DisableRadio: Waiting for BeaconState to exit transition period.");
                            Thread.Sleep(500);
                        }
                        // Yeah, I don't know why it gets in a state of EnablingBeacon - this is a bug that
                        // needed to be worked around for flall 2010
                        if (BeaconState == BeaconState.StartInProgress ||
                                BeaconState == BeaconState.StopInProgress)
                        {
                            // Still in a transition after the wait: if the radio is off it is
                            // turned on and given time to reach Beaconing so it can be stopped
                            // normally; if it is already on, the disable commands are skipped.
                            Logging.Add("UltrawidebandRadioServer.DisableRadio: Radio is stuck, going to attempt to enable and then disable the radio.");
                            // The results of these waits are not checked; the mirrors are
                            // refreshed afterwards and the normal disable path below uses them.
                            if (!RadioEnabled)
                            {
                                if (URC.SetRadioMode(RadioMode.Enabled))
                                {
                                    WaitForRadioMode(RadioMode.Enabled);
                                    WaitForBeaconState(BeaconState.Beaconing);
                                }
                                UpdateBeaconInformation();
                                UpdateRadioState();
                            }
                            else
                            {
                                Logging.Add("UltrawidebandRadioServer.DisableRadio: Radio is stuck, but it's already enabled. Most likely in a non-recoverable situation.", MessageLevel.Critical);
                                // With forceClose set no disable commands are sent, but the flags
                                // are still cleared and RadioDisabled is still raised.
                                forceClose = true;
                            }
                        }

                        // Beaconing is stopped first and the radio turned off afterwards; the
                        // waits' results are only logged, so a device that does not confirm still
                        // ends up marked disabled here.
                        if (!forceClose)
                        {
                            // Really, you can just disable the radio, but call it in through beacon
                            // to be safe about the state transitions of the beacon state machine.
                            if (RadioMode != global::Valdano.Wireless.API.Ultrawideband.RadioMode.Disabled)
                            {
                                // It is likely that the device is not able to be disabled as it is actively beaconing.
                                // Most software will mark the device as unavailable and gray out the device (i.e. the slider on a Thinkpad T61m)
                                // but the driver shouldn't be managing that element of the handling of this case
                                // If we want to get really fancy, we can possibly disable the beaconing then disable the radio.
                                if (BeaconMode != global::Valdano.Wireless.API.Ultrawideband.BeaconMode.Disabled)
                                {
                                    // The beacon stop is followed by a wait for NotBeaconing whose
                                    // result does not stop the radio mode request below.
                                    URC.SetBeaconMode(false);
                                    WaitForBeaconState(BeaconState.NotBeaconing);
                                }
                                if (URC.SetRadioMode(RadioMode.Disabled) && WaitForRadioMode(RadioMode.Disabled))
                                {
                                    Logging.Add("UltrawidebandRadioServer.DisableRadio: RadioMode has been disabled.");
                                }
                            }
                            else
                            {
                                Logging.Add("UltrawidebandRadioServer.DisableRadio: Radio already appears to be disabled.");
                            }
                        }

                        // Reached whenever no exception occurred, including the forced path and
                        // failed disable requests.
                        radiowasEnabled = true;
                    }
                    catch (Exception ex)
                    {
                        Logging.Add(ex);
                    }
                    finally
                    {
                        // DisableRadio(false), used by the power handler, leaves operations
                        // blocked.
                        EnableRadioOperations(allowRadioOperations);
                        RemoveRadioState(RadioInitializationState.Enabled);
                        // Removing Initialized means a later EnableRadio is refused until
                        // InitializeRadio runs again.
                        RemoveRadioState(RadioInitializationState.Initialized);
                        RemoveRadioState(RadioInitializationState.Disabling);
                        Logging.Add("UltrawidebandRadioServer.DisableRadio: Complete");
                    }
                }
                else
                {
                    Logging.Add("UltrawidebandRadioServer.DisableRadio: Already Disabled?", MessageLevel.Error);
                }
            }
            finally { ReleaseLock(); }

            // Raised outside the state lock so handlers can call back into this object.
            if (radiowasEnabled)
            {
                SendRadioEvent(UltrawidebandRadioServerEvents.RadioDisabled, true);
            }
            return !IsRadioStateSet(RadioInitializationState.Enabled);
        }
        #endregion

        #region Hardware/Driver Event Handlers
        /// <summary>
        /// Acts only while Opened is set and only on power status changes in the Japan region: on
        /// AC power it re-runs InitializeRadio, on battery it disables the radio with operations
        /// left blocked. InitializeRadio does not enable the radio, so EnableRadio still has to be
        /// called afterwards.
        /// </summary>
        void HardwareWatcher_OnPowerEvent(object sender, PowerEventArgs e)
        {
            if (_alreadyDisposed) return;

            try
            {
                // If we are in certain transition states - we don't want to risk calling methods
                // on the router interface...
                if (IsRadioStateSet(RadioInitializationState.Opened))
                {
                    // Other power events are ignored.
                    if (e.PowerEvent == PowerEvents.PowerStatusChange)
                    {
                        Logging.Add(string.Format("UltrawidebandRadioServer.HardwareWatcher_OnPowerEvent: {0}:{1}", UltrawidebandSDK.Manager.Region, e.PowerEvent));
                        if (UltrawidebandSDK.Manager.Region == RegionIdentifier.Japan)
                        {
                            if (AppInfo.PowerOnline)
                            {
                                InitializeRadio();
                            }
                            else
                            {
                                DisableRadio(false);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        #endregion

        #region Controller Event Handlers


        /// <summary>
        /// Runs DisableRadio and then InitializeRadio on a new thread, leaving the radio
        /// initialized but not enabled. Both calls take the state lock and poll for state that
        /// controller events update, so the thread raising this event is not held for the length of
        /// those waits.
        /// </summary>
        void _urcdriver_ForceRestartEvent(object sender, EventArgs e)
        {
            if (_alreadyDisposed) return;
            try
            {
                ThreadStart t = null;
                Logging.Add("UltrawidebandRadioServer._urcdriver_ForceRestartEvent: SimpleDriver has sent a ForceRestart Event");
                if (t == null)
                {
                    t = new ThreadStart(
                        delegate
                        {
                            Logging.Add("UltrawidebandRadioServer._urcdriver_ForceRestartEvent: Thread starting...");
                            DisableRadio();
                            InitializeRadio();
                        });
                }
                // A new thread is started for each ForceRestart event, and the delegate is not
                // protected by a try block of its own.
                new Thread(t).Start();

            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Clears _stopActivity and the PAL flag before the controller opens; see
        /// HandleBeforeOpened.
        /// </summary>
        void _urcdriver_BeforeOpenedEvent(object sender, EventArgs e)
        {
            Logging.Add("UltrawidebandRadioServer._urcdriver_BeforeOpenedEvent: SimpleDriver has sent a BeforeOpenedEvent");
            HandleBeforeOpened();
        }

        /// <summary>
        /// Drops and disposes the controller unless an Open is in progress.
        /// </summary>
        void _urcdriver_CompletelyClosed(object sender, EventArgs e)
        {
            HandleDriverCompletelyClosed();
        }

        void _urcdriver_OpenedEvent(object sender, EventArgs e)
        {
            HandleDriverOpen();
        }

        /// <summary>
        /// Closes without a complete close, so CloseDriver receives false; a ClosedEvent raised
        /// during Close on the same thread only logs.
        /// </summary>
        void _urcdriver_ClosedEvent(object sender, EventArgs e)
        {
            Logging.Add("UltrawidebandRadioServer._urcdriver_ClosedEvent: SimpleDriver has sent an ClosedEvent");
            Close(false);
        }

        /// <summary>
        /// Dispatches controller notifications to the handlers that refresh the mirrored state the
        /// WaitFor loops and FindChannelForUse depend on. Notifications are handled while Opened or
        /// Opening is set and Closing is not; all others are logged and dropped. Exceptions are
        /// logged and swallowed so the controller's event delivery is not interrupted.
        /// </summary>
        void _urcdriver_MonitorEvent(object sender, MonitorEventArgs e)
        {
            if (_alreadyDisposed) return;

            // The payload accessors used below come from this cast, and the event type in the
            // header selects which one is read.
            UrcMonitorEventArgs eventArgs = e as UrcMonitorEventArgs;
            try
            {
                // Opening is accepted as well, so notifications that arrive while Open is running
                // are processed.
                if (IsRadioStateSet(RadioInitializationState.Opened) || IsRadioStateSet(RadioInitializationState.Opening))
                {
                    if (!IsRadioStateSet(RadioInitializationState.Closing))
                    {
                        switch (eventArgs.ArgsHeader.EventType)
                        {
                            case UrcMonitorEventCode.AddressChange:
                                UrcMessageAddressChange(eventArgs.AddressChange);
                                break;
                            // Address requests are only logged.
                            case UrcMonitorEventCode.AddressRequest:
                                Logging.Add(string.Format("AddressRequest EventType: {0}", eventArgs.ArgsHeader.EventType), MessageLevel.Debug);
                                break;
                            case UrcMonitorEventCode.PalRegistration:
                                UrcMessagePalRegistration(eventArgs.PalRegistration);
                                break;
                            case UrcMonitorEventCode.BeaconRequestState:
                                UrcMessageBeaconRequest(eventArgs.BeaconRequest);
                                break;
                            case UrcMonitorEventCode.BeaconState:
                                UrcMessageBeaconState(eventArgs.BeaconState);
                                break;
                            case UrcMonitorEventCode.ScanStatus:
                                UrcMessageScanStatus(eventArgs.ScanStatus);
                                break;
                            case UrcMonitorEventCode.ScanResult:
                                UrcMessageScanResult(eventArgs.ScanResult);
                                break;
                            // The radio state is re-read from the controller rather than taken
                            // from the notification payload.
                            case UrcMonitorEventCode.RadioState:
                                UpdateRadioState();
                                break;
                            case UrcMonitorEventCode.URC_EVENT_TYPE_MAS_CHANGED:
                                UrcMessageMasChangedEvent(eventArgs.MasChangedResult);
                                break;
                            case UrcMonitorEventCode.URC_EVENT_TYPE_CHANNEL_CHANGE:
                                UrcMessageChannelChangeEvent(eventArgs.ChannelChange);
                                break;
                            case UrcMonitorEventCode.IeData:
                                UrcMessageIeData(eventArgs.IeData);
                                break;
                            case UrcMonitorEventCode.URC_EVENT_TYPE_VENDOR_SPECIFIC:
                                UrcMessageVendorSpecific(eventArgs.VendorSpecificResult);
                                break;
                            default:
                                Logging.Add(string.Format("Unhandled EventType: {0}", eventArgs.ArgsHeader.EventType), MessageLevel.Error);
                                break;
                        }
                    }
                    else
                    {
                        Logging.Add(string.Format("UltrawidebandRadioServer._urcdriver_MonitorEvent: Ignoring '{0}', because we're not Open!", eventArgs.ArgsHeader.EventType), MessageLevel.Error);
                    }
                }
                else
                {
                    Logging.Add(string.Format("UltrawidebandRadioServer._urcdriver_MonitorEvent: Ignoring '{0}', because we're not Open!", eventArgs.ArgsHeader.EventType), MessageLevel.Error);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Vendor-specific and IE data notifications are only logged; their payloads are not used.
        /// </summary>
        private void UrcMessageVendorSpecific(T_S_VENDOR_SPECIFIC_EVENT vscEvent)
        {
            Logging.Add("== UrcMessageVendorSpecific == ");
        }

        private void UrcMessageIeData(URC_IEDATA_EVENT_HEADER ieData)
        {
            Logging.Add("== UrcMessageIeData == ");
        }

        /// <summary>
        /// Stores the PAL id and sets the flag that WaitForPalIdEvent polls; a later registration
        /// overwrites an earlier one.
        /// </summary>
        private void UrcMessagePalRegistration(URC_PALREGISTRATION_EVENT_HEADER args)
        {
            Logging.Add("== URC PAL Registration Event ==");
            Logging.Add(string.Format("PAL Identifier      : {0}", args.PALIdentifier), MessageLevel.Debug);
            Logging.Add(string.Format("Minimum MAS         : {0}", args.MinimumNumberMAS), MessageLevel.Debug);
            Logging.Add(string.Format("ChannelRestrictions : {0}", BitConverter.ToString(args.ChannelRestrictions)), MessageLevel.Debug);
            _palId = args.PALIdentifier;
            _palIdEventRecieved = true;
        }

        /// <summary>
        /// Handles MAC and device address reports; either flag may be present alone or both
        /// together.
        /// </summary>
        private void UrcMessageAddressChange(URC_ADDRESS_CHANGE_EVENT_HEADER args)
        {
            Logging.Add("== URC AddressChange Event ==");
            Logging.Add(string.Format("Flags        : {0}", args.addressinfo.Flags), MessageLevel.Debug);
            Logging.Add(string.Format("DeviceAddress: {0}", args.addressinfo.DeviceAddress), MessageLevel.Debug);
            Logging.Add(string.Format("MacAddress   : {0}", args.addressinfo.MacAddress), MessageLevel.Debug);
            Logging.Add(string.Format("result       : {0}", args.result), MessageLevel.Debug);
            // The MAC address is adopted only when valid, but the received flag is set either way,
            // so a pending get or set wait completes even for an invalid reply.
            if (FlagsEnumHelper<AddressInfo>.IsSet(args.addressinfo.Flags, AddressInfo.MAC_ADDRESS))
            {
                Logging.Add(string.Format("MAC AddressChange from {0} to {1}", _deviceAddress, args.addressinfo.MacAddress), MessageLevel.Debug);
                if (!args.addressinfo.MacAddress.IsEmpty && !args.addressinfo.MacAddress.IsInvalid)
                    _deviceAddress = args.addressinfo.MacAddress;
                _macAddressEvntRecvd = true;
            }

            // The device address is stored with no validity check.
            if (FlagsEnumHelper<AddressInfo>.IsSet(args.addressinfo.Flags, AddressInfo.DEVICE_ADDRESS))
            {
                Logging.Add(string.Format("DEVICE AddressChange from {0} to {1}", UrcDeviceAddress, args.addressinfo.DeviceAddress), MessageLevel.Debug);
                UrcDeviceAddress = args.addressinfo.DeviceAddress;
            }

        }

        /// <summary>
        /// The request state is only logged; beacon mode and state are re-read from the controller.
        /// </summary>
        private void UrcMessageBeaconRequest(URC_BEACONREQUESTSTATE_EVENT_HEADER args)
        {
            Logging.Add("== URC BeaconRequest Event ==");
            Logging.Add(string.Format("BeaconRequestState: {0}", args.RequestState), MessageLevel.Debug);
            UpdateBeaconInformation();
        }

        private void UrcMessageBeaconState(URC_BEACONSTATE_EVENT_HEADER args)
        {
            Logging.Add("== URC BeaconState Event ==");
            Logging.Add(string.Format("BeaconState  : {0}", args.BeaconState), MessageLevel.Debug);
            Logging.Add(string.Format("RequestResult: {0}", args.RequestResult), MessageLevel.Debug);
            UpdateBeaconInformation();
        }

        /// <summary>
        /// The reported scan state is only logged; _scanState is refreshed by querying the
        /// controller again.
        /// </summary>
        private void UrcMessageScanStatus(URC_SCANSTATUS_EVENT_HEADER args)
        {
            Logging.Add("== URC Scan Status Event ==");
            Logging.Add(string.Format("RequestedState : {0}", args.RequestedState), MessageLevel.Debug);
            Logging.Add(string.Format("RequestResult  : {0}", args.RequestResult), MessageLevel.Debug);
            Logging.Add(string.Format("ScanChannel    : {0}", args.ScanChannel), MessageLevel.Debug);
            Logging.Add(string.Format("ScanState      : {0}", args.ScanState), MessageLevel.Debug);
            UpdateScanStatus();
        }

        /// <summary>
        /// Only a successful result (RequestResult 0) signals ChangeChannel's wait; the null check
        /// covers notifications that arrive before any ChangeChannel call.
        /// </summary>
        private void UrcMessageChannelChangeEvent(URC_EventChangeChannel_t args)
        {
            try
            {
                Logging.Add("== UrcMessageChannelChangeEvent ==");
                Logging.Add(string.Format("RequestResult : {0}", args.RequestResult), MessageLevel.Debug);

                if (args.RequestResult == 0 && _channelChangeWaitEvent != null)
                {
                    _channelChangeWaitEvent.Set();
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Forwards the current and available MAS counts, each cast to a byte, as the two event
        /// arguments; the event is raised synchronously on the event thread.
        /// </summary>
        private void UrcMessageMasChangedEvent(URC_MASCHANGED_EVENT_HEADER args)
        {
            Logging.Add("== UrcMessageMasChangedEvent ==");
            SendRadioEvent(UltrawidebandRadioServerEvents.MasChanged, true, new object[2] { (byte)args.CurrentMas, (byte)args.MasAvailable });
        }

        /// <summary>
        /// Scan results mean two things. While a clear channel assessment is running they only
        /// serve to detect a host DRP on the channel under test. Otherwise, beacons on the
        /// operating channel that are not host DRPs are parsed for the sender's MAC with LQI/RSSI
        /// and for vendor ASIE data, and each item found is forwarded as a RadioEvent.
        /// </summary>
        private void UrcMessageScanResult(URC_SCANRESULT_EVENT_HEADER args)
        {
            byte bID = 0;
            try
            {
                // Are we currently scanning?
                if (IsRadioStateSet(RadioInitializationState.Scanning))
                {
                    // Only signal the drpFoundEvent when we have an event on the expected channel.
                    if (_scanChannel.GetChannelNumber() == args.ChannelNumber)
                    {
                        // A DRP on the channel under test marks it as used by a host for the rest
                        // of that assessment.
                        if (UrcHelper.IsHostDrp(ref args, ref bID))
                        {
                            _drpFoundEvent.Set();
                        }
                    }
                    else
                    {
                        Logging.Add(string.Format("UltrawidebandRadioServer.UrcMessageScanResult: Scan Channel does not match our expected value, {0} : {1}", args.ChannelNumber, _scanChannel), MessageLevel.Error);
                    }

                    Logging.Add("== URC Scan Result Event ==");
                    Logging.Add(string.Format("ChannelNumber         : {0}", args.ChannelNumber), MessageLevel.Debug);
                    Logging.Add(string.Format("SuperframeTimeCounter : {0}", args.SuperframeTimeCounter), MessageLevel.Debug);
                    Logging.Add(string.Format("BeaconType            : {0}", args.BeaconType), MessageLevel.Debug);
                    Logging.Add(string.Format("LQI                   : {0}", args.LQI), MessageLevel.Debug);
                    Logging.Add(string.Format("RSSI                  : {0}", args.RSSI), MessageLevel.Debug);
                    Logging.Add(string.Format("DeviceAddress         : {0}", args.DeviceAddress), MessageLevel.Debug);
                    Logging.Add(string.Format("BeaconInfoLength      : {0}", args.BeaconInfoLength), MessageLevel.Debug);
                    Logging.Add(string.Format("BeaconInfo            : {0}", BitConverter.ToString(args.beaconInfo)), MessageLevel.Debug);
                }
                else
                {
                    // Outside scanning, only beacons heard on the current operating channel are
                    // considered, and nothing is done while no channel is set.
                    UwbPhyChannels channel = Channel;
                    if (channel != 0 
                        && args.ChannelNumber == channel.GetChannelNumber() 
                        && !UrcHelper.IsHostDrp(ref args, ref bID))
                    {
                        // Data to be sent if radio is enabled and processing LQI/RSSI events.
                        MacAddress macAddr = default(MacAddress);
                        // Stays null unless vendor ASIE data is found in the beacon.
                        ValdanoBeaconRecievedNotification beaconNotif = null;
                        // LQI/RSSI is forwarded only when a MAC address could be parsed from the
                        // beacon.
                        if (UrcHelper.ParseBeaconMacAddress(ref args, ref macAddr))
                        {
                            // Store the LQI and RSSI from the event along with flagging
                            // that an LQI and RSSI are present.
                            uint lqirssi = 0x80000000 | args.LQI | (((uint) args.RSSI) << 8);
                            // The packed value carries a presence flag in bit 31, LQI in the low
                            // bits and RSSI from bit 8: LQI 0x20 with RSSI 0x45 gives 0x80004520.
                            SendRadioEvent(UltrawidebandRadioServerEvents.LqiRssiUpdate, true, new object[2] 
                                                                                                { macAddr, 
                                                                                                  lqirssi });
                        }

                        // Retrieve vendor specific data.
                        if ((beaconNotif = UrcHelper.ParseValdanoASIEData(ref args)) != null)
                        {
                            // Sent independently of the LQI/RSSI update, so one beacon can raise
                            // both events.
                            SendRadioEvent(UltrawidebandRadioServerEvents.ValdanoBeaconRecieved, true, new object[1] { beaconNotif });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        #endregion
        #endregion
    }
}
