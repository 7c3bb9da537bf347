/*
 * Server-side replicated node for one USB device that mirrors a PnpDevice into replicated
 * properties and keeps a tree of child UsbDeviceServer objects under AttachedDevices. Assigning
 * PnpDev fills the properties, creates child nodes for a hub, and subscribes to the PnP device's
 * events, which later drive UpdatePnpProperties, UpdatePnpChildDevices and
 * HandleDeviceDisconnected. SetUsbDevice takes a second source, a Usb.UsbDevice, copies its
 * descriptors and pushes each hub child down to the matching attached node by driver key.
 * Enumeration is coordinated through two manual-reset events: StartEnumeration resets them, the
 * enumerating code polls CheckForEnumerationExitRequest and finishes with CompleteEnumeration, and
 * StopEnumeration signals an exit and waits for that completion. A one-shot timer puts a temporary
 * error state in place and later clears it if nothing has replaced it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Valdano.Utility.Log;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Replication;
using Valdano.Wireless.SDK.Ultrawideband.Pnp;


namespace Valdano.Wireless.SDK.Ultrawideband.WirelessUSB {
    /// <summary>
    /// Represents a device attached to a remote device.  All devices are first enumerated as a string of UsbDevices, followed by
    /// the actual device itself
    /// </summary>
    [ReplicationServerItem(PersisentIfLinked = true)]
    internal sealed class UsbDeviceServer : UsbDevice
    {
        /// <summary>
        /// Set only as the last step of Dispose; the enumeration, disconnect and clear methods test
        /// it first because the events and lock object are closed or nulled by then.
        /// </summary>
        private bool                                _alreadyDisposed              = false; // used as a second chance detection of being disposed or not
        /// <summary>
        /// Manual-reset, so once StopEnumeration sets it, every later
        /// CheckForEnumerationExitRequest poll sees it until StartEnumeration resets it.
        /// </summary>
        private ManualResetEvent                    _enumerationEnd               = new ManualResetEvent(false); // used to signal when we are requested to stop enumeration
        /// <summary>
        /// Set by CompleteEnumeration; StopEnumeration blocks on it for up to 12 seconds.
        /// </summary>
        private ManualResetEvent                    _enumerationCompletedEvent    = new ManualResetEvent(false); // used to wait for enumerating to stop
        private byte[]                              _configDescriptor             = null;  // unfortunately the dat structure must be byte array, since structure cant easily be copied back and forth to the other process
        private volatile bool                       _initializing                 = false; //used to signal that this device has been found and is in the process of being initialized and should thus not be removed
        private bool                                _isPresent                    = false; // the PNP device as present and ready for use
        private int                                 _enumerationAttempts          = 0; // the number of times we tried to initialize this device
        private bool                                _massStorageEnumCompleted     = false; // have we completed enumerating mass storage devices
        private object                              _createLock                   = new object();  // used to help synchronize creating child devices
        private bool                                _enumerationRequestedWhileEnumerating = false; // apparently we received another enumeration request while enumerating, respond after we are done, otherwise will ignore
        private bool                                _isocErrorOccured             = false;
        private bool                                _remoteWusbLinked             = false; // signals that we are linked to a remote device
        private Timer                               _clearErrorTimer              = null;
        /// <summary>
        /// The error state the pending clear timer was armed with; ClearErrorCallback resets
        /// ErrorState only if it still equals this, so a newer error is not wiped.
        /// </summary>
        private UsbErrorState                       _clearError                   = UsbErrorState.None;
        /// <summary>
        /// Becomes true when a non-null PnpDev is assigned; HandleDeviceDisconnected does its
        /// teardown only while this is true, so repeated disconnect events tear down once.
        /// </summary>
        private bool                                _connected                    = false;

        private Usb.UsbDevice                       _usbDevice                    = null;
        private PnpDevice                           _localPnpDev                  = null;
        private UsbDeviceServer                     _parent                       = null;
        private WirelessUsbRemoteRadioServer        _remoteParent                 = null;

        #region Constructors & Destructors
        internal UsbDeviceServer()
            : base()
        { }

        /// <summary>
        /// Order matters: StopEnumeration must run while both events still exist because it sets
        /// one and waits on the other, and children are disposed before references are dropped. Any
        /// exception is logged, and base.Dispose still runs in every case.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && !_alreadyDisposed)
                {
                    Logging.Add(string.Format("UsbDeviceServer.Dispose: {0}", DriverInstanceId));
                    
                    this.StopEnumeration();
                    this.StopClearErrorTimer();
                    this.ClearAllAttachedDevices();
                    
                    // Going through the property rather than the field unsubscribes the three
                    // PnpDevice event handlers, so no PnP event can reach this object after
                    // disposal.
                    this.PnpDev = null;
                    _usbDevice = null;
                    _parent = null;
                    _configDescriptor = null;
                    _remoteParent = null;

                    if (_enumerationEnd != null) { _enumerationEnd.Close(); }
                    _enumerationEnd = null;

                    if (_enumerationCompletedEvent != null) { _enumerationCompletedEvent.Close(); }
                    _enumerationCompletedEvent = null;

                    _createLock = null;

                    _alreadyDisposed = true;
                }
            }
            catch (Exception e) { Logging.Add(e); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Performance flags start false; UpdatePnpProperties later turns IsPerformanceActive on
        /// for every device type except MicrosoftSdkDevice.
        /// </summary>
        protected override void OnItemInitialized()
        {
            this.IsPerformanceActive = false;
            this.IsPerformanceParent = false;
            base.OnItemInitialized();
        }

        #endregion
        #region Replicated Item

        /// <summary>
        /// We will update some internally stored settings when certain CachedProperties change
        /// </summary>
        /// <param name="args"></param>
        protected override void OnCachedPropertyUpdateEvent(PropertyUpdateEventArgs args)
        {
            // Only UsbDevicePropertyEnum identifiers are examined; every update, handled or not,
            // is still passed to the base class.
            if (args.PropertyIdentifier is UsbDevice.UsbDevicePropertyEnum)
            {
                UsbDevicePropertyEnum type = (UsbDevicePropertyEnum)args.PropertyIdentifier;
                switch (type)
                {
                    case UsbDevicePropertyEnum.DeviceType:
                        // Keeps FamilyType in step with each new DeviceType value.
                        this.FamilyType = UsbUtil.GetDeviceFamily((UsbDeviceType)args.PropertyValue);
                        break;
                    case UsbDevicePropertyEnum.PerformanceUniqueStr:
                        // Takes the current Name, not the updated unique-string value carried in
                        // args.
                        this.PerformanceDescription = Name;
                        break;
                }
            }
            base.OnCachedPropertyUpdateEvent(args);
        }

        public override void SafelyRemove()
        {
            // Copied into a local so a concurrent change of PnpDev cannot swap the device between
            // the null check and the thread start.
            PnpDevice pnpDevice = _localPnpDev;
            if (pnpDevice != null)
            {
                // The removal runs on a background thread so the caller returns at once, and the
                // thread does not keep the process alive.
                Thread th = new Thread(new ParameterizedThreadStart(SafelyRemoveThreaded));
                th.IsBackground = true;
                th.Name = "SafelyRemoveDev";
                th.Start(pnpDevice);
            }
            else Logging.Add("UsbDeviceServer.SafelyRemove: PnP device was not set.", MessageLevel.Error);
        }

        public override void BeginPerformanceMonitor()
        {
            PerformanceMonitoringEnabled = true;
        }

        public override void EndPerformanceMonitor()
        {
            PerformanceMonitoringEnabled = false;
        }

        public override void ClearDeviceBandwidthStatistics()
        {
            // Bandwidth statistics have to be cleared on the host device since they will just
            // reappear if you try to clear them on the server device
            _remoteParent.ClearDeviceBandwidthStatisticsAsync(this.UsbDeviceAddress, null, null);
        }
        #endregion

        #region Public Functions

        /// <summary>
        /// This will handle the actual remove as well as a few retries if it fails
        /// </summary>
        /// <param name="obj"></param>
        private void SafelyRemoveThreaded(object obj)
        {
            // Exceptions are logged rather than thrown because nothing above this background
            // thread would catch them.
            PnpDevice pnp = obj as PnpDevice;
            try
            {
                Logging.Add("UsbDeviceServer.SafelyRemoveThreaded: Starting...");
                bool success = pnp.SafelyRemove();
                
                if (!success)
                {
                    // this will mark the device as not being safe to remove for 6 seconds
                    StartClearErrorTimer(6000, UsbErrorState.EjectFailed);
                }

                Logging.Add("UsbDeviceServer.SafelyRemoveThreaded: Completed.");
            }
            catch (Exception e) { Logging.Add(e); } // make sure we exit gracefully
        }

        /// <summary>
        /// ErrorState changes immediately and the clear is scheduled; the timer is created on first
        /// use and reused afterwards. A second call before the timer fires restarts the countdown
        /// and replaces the remembered state.
        /// </summary>
        private void StartClearErrorTimer(int ms, UsbErrorState clearError)
        {
            try
            {
                this.ErrorState = clearError;
                _clearError = clearError;
                if (_clearErrorTimer == null)
                {
                    _clearErrorTimer = new Timer(ClearErrorCallback);
                }
                // A period of Timeout.Infinite makes the callback fire once, after ms
                // milliseconds.
                _clearErrorTimer.Change(ms, Timeout.Infinite);
            }
            catch (Exception e) { Logging.Add(e); }
        }

        /// <summary>
        /// The timer is disarmed before disposal; the next StartClearErrorTimer creates a fresh
        /// one.
        /// </summary>
        private void StopClearErrorTimer()
        {
            try
            {
                if (_clearErrorTimer != null)
                {
                    _clearErrorTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _clearErrorTimer.Dispose();
                    _clearErrorTimer = null;
                }
            }
            catch (Exception e) { Logging.Add(e); }
        }

        /// <summary>
        /// this will signal that we have finished enumerating
        /// enumerating must be complete before we can remove the object
        /// </summary>
        internal void CompleteEnumeration()
        {
            if (_alreadyDisposed)
            { Logging.Add("UsbUtil.CompleteEnumeration: Object as been disposed already!", MessageLevel.Error);  return; }
            
            try
            {
                EnumerationInProgress = false;
                if (_enumerationCompletedEvent != null)
                {
                    _enumerationCompletedEvent.Set();
                }
                else Logging.Add("UsbUtil.CompleteEnumeration: Enumeration event does not exist - we probably took too long during a dispose -- oops!", MessageLevel.Error);
            }
            catch (Exception e) { Logging.Add(e); }
        }

        /// <summary>
        /// Both events are reset so an exit request or a completion signal left over from a
        /// previous run cannot end or satisfy this one. Clearing MassStorageEnumCompleted lets mass
        /// storage enumeration run again; EnumerationInProgress is not set here.
        /// </summary>
        internal void StartEnumeration()
        {
            if (_alreadyDisposed)
            { Logging.Add("UsbUtil.StartEnumeration: Object as been disposed already!", MessageLevel.Error); return; }

            try
            {
                _enumerationEnd.Reset();
                _enumerationCompletedEvent.Reset();
                MassStorageEnumCompleted = false;
                _enumerationRequestedWhileEnumerating = false;
            }
            catch (Exception e) { Logging.Add(e); }
        }

        /// <summary>
        /// Acts only while EnumerationInProgress is true. In the worst case the caller blocks for
        /// the 150 ms pause plus the 12000 ms wait.
        /// </summary>
        private void StopEnumeration()
        {
            if (_alreadyDisposed) return;
            
            try
            {
                if (EnumerationInProgress)
                {
                    Logging.Add("UsbDeviceServer.StopEnumeration: Device Enumeration is in progress.. attempting to stop");

                    _enumerationEnd.Set();  // first signal that we need to exit
                    Thread.Sleep(150);

                    if (!_enumerationCompletedEvent.WaitOne(12000, false))
                    {  Logging.Add("UsbDeviceServer.StopEnumeration: Device Enumeration did not complete", MessageLevel.Error); }
                    else
                    { Logging.Add("UsbDeviceServer.StopEnumeration: Device Enumeration was stopped..."); }
                }
            }
            catch (Exception e) { Logging.Add(e); }
            // Outside the try block, so it runs even when the wait throws or no enumeration was
            // running; the next UpdatePnpProperties for a mass storage device will start
            // enumeration again.
            this.MassStorageEnumCompleted = false;
        }

        /// <summary>
        /// This function checks to see if we should cancel enumerating and throws an exception if we should.
        /// This needs to be called at natural spots during the enumeration process to determine if the 
        /// device was removed, or to check if our radio was disconnected, so we can stop this long enumeration process.
        /// </summary>
        internal void CheckForEnumerationExitRequest()
        {
            // The disposed check comes first, so the nulled event is never touched after Dispose.
            // With no exit requested, each call blocks for up to 500 ms, which also paces the
            // enumerating loop.
            if (_alreadyDisposed || _enumerationEnd.WaitOne(500, true))
            {
                Logging.Add("UsbDeviceServer.CheckForEnumerationExitRequest: Enumeration was requested to stop, breaking out...");
                // The enumerating code is expected to let this exception unwind its work.
                throw new EnumerationExitedException();
            }
        }

        /// <summary>
        /// This signifies that this device and all child device have been disconnected, so we should
        /// do what ever needs to be done.
        /// </summary>
        internal void HandleDeviceDisconnected()
        {
            if (_alreadyDisposed)
            { return; }

            try
            {
                if (_connected)
                {
                    _connected = false;
                    this.StopEnumeration();
                    this.ErrorState = UsbErrorState.None;
                    this.IsocErrorOccured = false;
                    this.UsbDeviceAddress = 0;
                    // Unsubscribes the PnP handlers, including the OnDisposed handler that may
                    // have called this method.
                    this.PnpDev = null;
                    PerformanceParent = null;
                    IsPerformanceActive = false;
                    IsPerformanceParent = false;

                    this.ClearAllAttachedDevices();

                    if (!this.RemoteWusbLinked)
                    { Dispose(); }
                }
            }
            catch (Exception e) { Logging.Add(e); }
        }

        /// <summary>
        /// Separate try blocks so a failure while disposing attached devices still lets the drives
        /// be disposed.
        /// </summary>
        internal void ClearAllAttachedDevices()
        {
            if (_alreadyDisposed || BeingDestroyed)
            { return; }

            try
            {
                if (AttachedDevices != null) { AttachedDevices.DisposeListItems(); }
            }
            catch (Exception e) { Logging.Add(e); }
            try
            {
                if (Drives != null) { Drives.DisposeListItems(); }
            }
            catch (Exception e) { Logging.Add(e); }
        }

        /// <summary>
        /// Depth-first and case-insensitive: each child is checked, then its whole subtree, before
        /// the next sibling. This node itself is never matched, and null is returned when nothing
        /// matches.
        /// </summary>
        internal UsbDeviceServer FindCascadedAttachedDevice(string pdoPath)
        {
            UsbDeviceServer found = null;
            foreach (UsbDeviceServer child in AttachedDevices.SafeList)
            {
                if (string.Equals(child.PdoPath, pdoPath, StringComparison.OrdinalIgnoreCase))
                {
                    found = child;
                    break;
                }
                found = child.FindCascadedAttachedDevice(pdoPath);
                if (found != null) break;
            }
            return found;
        }

        /// <summary>
        /// Same depth-first search, matched on USB address. HandleDeviceDisconnected sets a child's
        /// address to 0, so a lookup for 0 can return such a child.
        /// </summary>
        internal UsbDeviceServer FindCascadedAttachedDevice(uint usbDeviceAddress)
        {
            UsbDeviceServer found = null;
            foreach (UsbDeviceServer child in AttachedDevices.SafeList)
            {
                if (child.UsbDeviceAddress == usbDeviceAddress)
                {
                    found = child;
                    break;
                }
                found = child.FindCascadedAttachedDevice(usbDeviceAddress);
                if (found != null) break;
            }
            return found;
        }

        /// <summary>
        /// Direct children only. A child matches on either its DriverInstanceId or its DriverKey,
        /// case-insensitively, so callers may pass either string; UpdateUsbChildrenDevice passes
        /// the driver key.
        /// </summary>
        internal UsbDeviceServer FindAttachedDevice(string driverInstanceId)
        {
            UsbDeviceServer found = null;
            foreach (UsbDeviceServer child in AttachedDevices.SafeList)
            {
                if (string.Equals(child.DriverInstanceId, driverInstanceId, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(child.DriverKey, driverInstanceId, StringComparison.OrdinalIgnoreCase))
                {
                    found = child;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// The per-parent lock stops two concurrent calls for the same driver instance id from both
        /// creating a child. Returns null when the id is empty or an exception is logged.
        /// </summary>
        internal UsbDeviceServer FindOrCreateAttachedDevice(PnpDevice pnpDevice)
        {
            UsbDeviceServer device = null;
            string tmp = string.Empty;
            lock (_createLock)
            {
                try
                {
                    tmp = pnpDevice.DriverInstanceId;
                    if (!string.IsNullOrEmpty(tmp))
                    {
                        device = FindAttachedDevice(tmp);
                        if (device == null)
                        {
                            Logging.Add(string.Format("Creating Attached UsbDevice [{0}] from UsbDevice [{1}]", tmp, this.DriverInstanceId));
                            device = new UsbDeviceServer();
                            device.ParentUsbDevice = this;
                            AttachedDevices.Add(device);
                            // Runs after the child is linked to its parent and added to the list,
                            // so the PnpDev setter, which can create grandchildren, already sees
                            // it in the tree.
                            device.PnpDev = pnpDevice;      //this will fill in several properties
                        }
                    }
                    else Logging.Add("UsbDeviceServer.FindOrCreateAttachedDevice: Driver Instance Id was not set", MessageLevel.Error);
                }
                catch (Exception e) { Logging.Add(e); }
            }
            return device;
        }

        /// <summary>
        /// We receive the configuration descriptor in a byte array since structs don't
        /// easily copy back and forth to the other process/app
        /// </summary>
        /// <param name="configDesc"></param>
        internal void SetConfigurationDescriptor(byte[] configDesc)
        {
            // A null array is ignored and the previous descriptor is kept.
            if (configDesc == null) return;
            _configDescriptor = configDesc;
        }

        internal void SetDeviceDescriptor(UsbDeviceDescriptor deviceDescriptor)
        {
            DeviceDescriptor = deviceDescriptor;
            // Marks the descriptor as usable by DetermineBestDeviceType.
            IsDeviceDescriptorValid = true;
        }

        /// <summary>
        /// A null argument clears the stored device but leaves the descriptors already set.
        /// Otherwise every device-descriptor field is copied, with the class and descriptor-type
        /// bytes cast to the API enums; then the type is recomputed and the hub's children are
        /// updated in turn.
        /// </summary>
        internal void SetUsbDevice(Usb.UsbDevice usbDevice)
        {
            UsbDeviceDescriptor deviceDescriptor = new UsbDeviceDescriptor();
            _usbDevice = usbDevice;
            if (_usbDevice != null)
            {
                SetConfigurationDescriptor(_usbDevice.ConfigurationDescriptor);
                deviceDescriptor.bcdDevice = _usbDevice.DeviceDescriptor.bcdDevice;
                deviceDescriptor.bcdUSB = _usbDevice.DeviceDescriptor.bcdUSB;
                deviceDescriptor.bDeviceClass = (UsbInterfaceClass)_usbDevice.DeviceDescriptor.bDeviceClass;
                deviceDescriptor.bDeviceProtocol = _usbDevice.DeviceDescriptor.bDeviceProtocol;
                deviceDescriptor.bDeviceSubClass = _usbDevice.DeviceDescriptor.bDeviceSubClass;
                deviceDescriptor.bMaxPacketSize0 = _usbDevice.DeviceDescriptor.bMaxPacketSize0;
                deviceDescriptor.bNumConfigurations = _usbDevice.DeviceDescriptor.bNumConfigurations;
                deviceDescriptor.header.bDescriptorType = (UsbDescriptorType)_usbDevice.DeviceDescriptor.bDescriptorType;
                deviceDescriptor.header.bLength = _usbDevice.DeviceDescriptor.bLength;
                deviceDescriptor.idProduct = _usbDevice.DeviceDescriptor.idProduct;
                deviceDescriptor.idVendor = _usbDevice.DeviceDescriptor.idVendor;
                deviceDescriptor.iManufacturer = _usbDevice.DeviceDescriptor.iManufacturer;
                deviceDescriptor.iProduct = _usbDevice.DeviceDescriptor.iProduct;
                deviceDescriptor.iSerialNumber = _usbDevice.DeviceDescriptor.iSerialNumber;
                SetDeviceDescriptor(deviceDescriptor);
                DetermineBestDeviceType();
                UpdateUsbChildrenDevice();
            }
        }
        #endregion
        #region Private Functions

        /// <summary>
        /// Only for hubs. Each child is matched by its driver key against the direct attached
        /// devices and then receives its own SetUsbDevice call, so the whole tree is updated
        /// recursively. Missing children are logged and not created here, so PnP-side creation must
        /// already have happened.
        /// </summary>
        private void UpdateUsbChildrenDevice()
        {
            Usb.UsbDevice usbDevice = _usbDevice;
            Usb.UsbHub usbHub = null;
            UsbDeviceServer device = null;
            List<Usb.UsbDevice> devices = null;
            if (usbDevice != null && usbDevice is Usb.UsbHub)
            {
                usbHub = usbDevice as Usb.UsbHub;
                try
                {
                    devices = usbHub.UsbDevices;
                    // Example: a hub whose only child is a hub at address 119 with three devices
                    // matches those three devices. If the single child hub has any other address,
                    // usbHub is reassigned but the list is unchanged, so that hub itself is
                    // matched.
                    if (devices.Count == 1 && devices[0] is Usb.UsbHub)
                    {
                        usbHub = devices[0] as Usb.UsbHub;
                        if (usbHub.DeviceAddress == 119)
                        { devices = usbHub.UsbDevices; }
                    }
                    foreach (Usb.UsbDevice usbChild in devices)
                    {
                        device = FindAttachedDevice(usbChild.DriverKey);
                        if (device != null)
                        {
                            device.SetUsbDevice(usbChild);
                        }
                        else Logging.Add(string.Format("UsbDeviceServer.UpdateUsbChildrenDevice: Could not locate Device at address: {0}", usbChild.DeviceAddress), MessageLevel.Error);
                    }
                }
                catch (Exception e) { Logging.Add(e); }
            }
        }

        /// <summary>
        /// Called to update the current object's children.
        /// </summary>
        private void UpdatePnpChildDevices()
        {
            // Only hubs have children. Missing children are created, but children no longer in
            // ChildDevices are not removed here.
            if (_localPnpDev == null || !_localPnpDev.IsHub)
                return;
            foreach (PnpDevice child in _localPnpDev.ChildDevices)
            {
                FindOrCreateAttachedDevice(child);
            }
        }

        /// <summary>
        /// Refreshes every replicated property from the PnP device and decides the error state, the
        /// safe-removal state and whether to start mass storage enumeration.
        /// </summary>
        private void UpdatePnpProperties()
        {
            if (_localPnpDev == null) { return; }

            try
            {
                IsHub = _localPnpDev.IsHub;
                IsStorageDevice = _localPnpDev.IsMassStorage;
                PdoPath = _localPnpDev.PdoPath;
                PnPDeviceAddress = _localPnpDev.PnpDeviceAddress;
                // Applied only when both VID and PID are non-zero. The new descriptor carries only
                // those two fields and replaces any fuller descriptor set earlier.
                if (_localPnpDev.VID > 0 && _localPnpDev.PID > 0)
                {
                    UsbDeviceDescriptor deviceDescriptor = new UsbDeviceDescriptor();
                    deviceDescriptor.idVendor = _localPnpDev.VID;
                    deviceDescriptor.idProduct = _localPnpDev.PID;
                    SetDeviceDescriptor(deviceDescriptor);
                }
                PerformanceUniqueString = _localPnpDev.DriverInstanceId;
                // Name and type are computed after the descriptor update, because the type prefers
                // descriptor data.
                DetermineBestDeviceName();
                DetermineBestDeviceType();
                IsPresent = true;
                IsReady = true;
                IsPerformanceActive = !(DeviceType == UsbDeviceType.MicrosoftSdkDevice);
                IsPerformanceParent = false;

                if (_localPnpDev.IsDriverProblem)
                {
                    UsbErrorState state = _localPnpDev.UsbError;
                    // A driver held for eject is treated as no error and marked safe to remove.
                    if (_localPnpDev.IsDriverHeldForEject)
                    { state = UsbErrorState.None; SafeToRemove = true; }
                    if (state != this.ErrorState)
                    {
                        ErrorState = state;
                        Logging.Add(string.Format("UsbdeviceServer.UpdatePnpProperties: Setting error state: 0x{0:X2}:{1}", this.UsbDeviceAddress, this.ErrorState));
                    }
                    this.SafelyRemoveAllowed = false;
                    // A device with a driver problem loses its attached devices and cannot be
                    // safely removed.
                    ClearAllAttachedDevices();
                }
                else
                {
                    // Clearing a previous error also resets MassStorageEnumCompleted, so a
                    // recovered mass storage device is enumerated again.
                    ClearErrorState();

                    if (_localPnpDev.IsMassStorage && !MassStorageEnumCompleted)
                    {
                        // SafelyRemoveAllowed is left unchanged on this path.
                        UsbUtil.StartMassStorageEnumeration(this);
                    }
                    else this.SafelyRemoveAllowed = _localPnpDev.RequiresSafeRemoval;
                }
            }
            catch (Exception e) { Logging.Add(e); }
        }

        /// <summary>
        /// Example: with ErrorState EjectFailed, this logs, sets None and forces mass storage
        /// re-enumeration; with None it does nothing.
        /// </summary>
        private void ClearErrorState()
        {
            if (this.ErrorState != UsbErrorState.None)
            {
                Logging.Add(string.Format("UsbdeviceServer.UpdatePnpProperties: Clearing error state: 0x{0:X2}:{1}", this.UsbDeviceAddress, this.ErrorState));
                this.ErrorState = UsbErrorState.None;
                MassStorageEnumCompleted = false;
            }
        }

        private void DetermineBestDeviceName()
        {
            string name = string.Empty;
            try
            {
                name = _localPnpDev.DetermineDeviceName();
                // Each property is assigned only when its value differs.
                if (Description != name) { Description = name; }
                if (Name != name) { Name = name; }
            }
            catch (Exception e) { Logging.Add(e); }
        }

        /// <summary>
        /// The type is chosen only on a first enumeration: when there is no remote parent, when the
        /// parent is not auto-associate capable, or when DeviceType is still Invalid. Priority: a
        /// valid device-descriptor type overrides the PnP type, and the configuration descriptor is
        /// parsed only if both are Invalid.
        /// </summary>
        private void DetermineBestDeviceType()
        {
            UsbDeviceType bestDevType = UsbDeviceType.Invalid;
            UsbDeviceType type = UsbDeviceType.Invalid;
            bool firstEnum = true;
            try
            {
                if (_remoteParent != null)
                {
                    firstEnum = !_remoteParent.IsValdanoAutoAssociateCapable;
                    if (this.DeviceType == UsbDeviceType.Invalid) { firstEnum = true; }
                }
                if (firstEnum)
                {
                    if (_localPnpDev != null)
                    { bestDevType = _localPnpDev.UsbDeviceType; }
                    if (this.IsDeviceDescriptorValid)
                    {
                        type = UsbUtil.GetUsbDeviceType(this.DeviceDescriptor);
                        if (type != UsbDeviceType.Invalid) { bestDevType = type; }
                    }
                    if (bestDevType == UsbDeviceType.Invalid && this.ConfigurationDescriptor != null)
                    {
                        type = UsbUtil.ParseConfigDescriptor(this.ConfigurationDescriptor);
                        if (type != UsbDeviceType.Invalid) { bestDevType = type; }
                    }
                    // Invalid never overwrites an existing type. Example: PnP gives type A and the
                    // device descriptor gives Invalid, so A is kept and the configuration
                    // descriptor is not consulted.
                    if (bestDevType != UsbDeviceType.Invalid) { this.DeviceType = bestDevType; }
                }
            }
            catch (Exception e) { Logging.Add(e); }
        }
        #endregion
        #region Event Handlers

        /// <summary>
        /// Handlers catch and log so exceptions from the update logic never reach the PnpDevice
        /// that raised the event.
        /// </summary>
        void _pnpDevice_OnChildDevicesChanged(object sender, EventArgs e)
        {
            try
            {
                UpdatePnpChildDevices();
            }
            catch (Exception me) { Logging.Add(me); }
        }


        void _pnpDevice_OnDisposed(object sender, EventArgs e)
        {
            try
            {
                HandleDeviceDisconnected();
            }
            catch (Exception me) { Logging.Add(me); }
        }

        void _pnpDevice_OnPropertiesChanged(object sender, EventArgs e)
        {
            try
            {
                UpdatePnpProperties();
            }
            catch (Exception me) { Logging.Add(me); }
        }

        void ClearErrorCallback(object state)
        {
            try
            {
                // If something set a different error while the timer ran, that error is kept.
                if (_clearError == this.ErrorState)
                {
                    this.ErrorState = UsbErrorState.None;
                }
            }
            catch (Exception me) { Logging.Add(me); }
            // Runs even after an exception, so the one-shot timer is always released after firing.
            StopClearErrorTimer();
        }
        #endregion
        #region Properties

        internal bool EnumerationRequestWhileEnumerating
        {
            get { return _enumerationRequestedWhileEnumerating; }
            set { _enumerationRequestedWhileEnumerating = value; }
        }

        internal bool IsocErrorOccured
        {
            get { return _isocErrorOccured; }
            set { _isocErrorOccured = value; }
        }

        /// <summary>
        /// Contains the underlying PNP device 
        /// </summary>
        internal PnpDevice PnpDev
        {
            get { return _localPnpDev; }
            set { 
                // Assigning the same instance does nothing. The old device's handlers are removed
                // first, then the new device populates properties and children synchronously, and
                // only then are its events subscribed. Assigning null unsubscribes and clears the
                // error state, but leaves _connected unchanged.
                if (_localPnpDev != value)
                {
                    if (_localPnpDev != null)
                    {
                        _localPnpDev.OnPropertiesChanged -= new EventHandler(_pnpDevice_OnPropertiesChanged);
                        _localPnpDev.OnDisposed -= new EventHandler(_pnpDevice_OnDisposed);
                        _localPnpDev.OnChildDevicesChanged -= new EventHandler(_pnpDevice_OnChildDevicesChanged);
                    }
                    _localPnpDev = value;
                    // Runs for null too, so changing the PnP device always resets the error state.
                    ClearErrorState();
                    if (_localPnpDev != null)
                    {
                        _connected = true;
                        UpdatePnpProperties();
                        UpdatePnpChildDevices();
                        _localPnpDev.OnPropertiesChanged += new EventHandler(_pnpDevice_OnPropertiesChanged);
                        _localPnpDev.OnDisposed += new EventHandler(_pnpDevice_OnDisposed);
                        _localPnpDev.OnChildDevicesChanged += new EventHandler(_pnpDevice_OnChildDevicesChanged);
                    }
                }
            }
        }

        /// <summary>
        /// the USB device instance, or 0 if not set
        /// </summary>
        internal uint DeviceInstance
        {
            get 
            {
                if (_localPnpDev != null)
                {
                    return _localPnpDev.DeviceInst;
                }
                return 0;
            }
        }

        /// <summary>
        /// The driverInstanceId (driverKey) or string.empty if not available
        /// </summary>
        internal string DriverInstanceId
        {
            get 
            {
                if (_localPnpDev != null)
                {
                    return _localPnpDev.DriverInstanceId;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// the registry key of the driver, or string.empty if not set
        /// </summary>
        internal string DriverKey
        {
            get 
            {
                if (_localPnpDev != null)
                {
                    return _localPnpDev.DriverKey;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// this could be used in an attempt to re-enumerate the device since we undoubtedly
        /// have to do this multiple times anyway
        /// </summary>
        internal int EnumerationAttempts
        {
            get { return _enumerationAttempts; }
            set { _enumerationAttempts = value; }
        }

        /// <summary>
        /// Backed by a volatile field, so a write on one thread is seen by reads on another without
        /// locking.
        /// </summary>
        internal bool Initializing
        {
            get { return _initializing; }
            set { _initializing = value; }
        }

        internal bool MassStorageEnumCompleted
        {
            get { return _massStorageEnumCompleted; }
            set { _massStorageEnumCompleted = value; }
        }

        internal bool IsPresent
        {
            get { return _isPresent; }
            set { _isPresent = value; }
        }

        internal byte[] ConfigurationDescriptor
        {
            // The setter stores any value, null included, unlike SetConfigurationDescriptor.
            get { return _configDescriptor; }
            set { _configDescriptor = value; }
        }

        internal bool RemoteWusbLinked
        {
            // When true, HandleDeviceDisconnected keeps this object instead of disposing it.
            get { return _remoteWusbLinked; }
            set { _remoteWusbLinked = value; }
        }

        internal WirelessUsbRemoteRadioServer RemoteParent
        {
            get { return _remoteParent; }
            set { _remoteParent = value; }
        }

        internal UsbDeviceServer ParentUsbDevice
        {
            // Set by FindOrCreateAttachedDevice when the child is created.
            get { return _parent; }
            set { _parent = value; }
        }
        #endregion
    }
}
