namespace Valdano.WusbLite
{
    #region Using Directives

    using Valdano.Controls;
    using Valdano.Replication;
    using Valdano.Utility;
    using Valdano.Utility.Helpers;
    using Valdano.Utility.Log;
    using Valdano.Utility.ResourceManagement;
    using Valdano.Utility.SystemInformation;
    using Valdano.Utility.WindowsAPI;
    using Valdano.Wireless.API;
    using Valdano.Wireless.API.Ultrawideband;
    using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
    using Valdano.Wireless.Core;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Management;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    #endregion

    /// <summary>
    /// The main form of the test WusbLite application
    /// </summary>
    public partial class MainForm : WindowsSkin.QuavilorForm
    {
        #region Member Variables

        /// <summary>
        /// A list of connected devices
        /// </summary>
        List<WirelessUsbRemoteRadio> _connectedDevices = new List<WirelessUsbRemoteRadio>();
        object _createDeviceLock = new object();
        bool _starting;
        bool _shutdown;
        List<WirelessUsbRemoteRadio> _connectableDevices = new List<WirelessUsbRemoteRadio>();
        List<WirelessUsbAdapterProtocol> _activeHosts = new List<WirelessUsbAdapterProtocol>();
        Valdano.Utility.ResourceManagement.ImageLease _errorImg;
        bool _serviceDownMBOpen;
        WirelessUsbRemoteRadio _watchDevice;
        Valdano.Utility.ResourceManagement.ManagedIcon _notifyIcon;
        bool _closing;
        #endregion

        #region Constructor

        public MainForm()
        {
            CompactWusbImagesHelper.Start(this);
            InitializeComponent();
            InitializeFormControls();
        }
        /// <summary>
        /// Initializes the form controls according to string resources
        /// </summary>
        void InitializeFormControls()
        {
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
            {
                InitializeStrings();
                _errorImg = CompactWusbImagesHelper.GetImage(CompactWusbImages.Error);
                UpdateNotifyIcon();
                NotificationHandler.Start(niMinimizeIcon, this);
            }
        }

        /// <summary>
        /// Initializes the form's string resources
        /// </summary>
        void InitializeStrings()
        {
            Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Application_Name);
            niMinimizeIcon.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Application_Name);
            shutdownToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Application_NotifyIcon_Menu_Shutdown);
            informationToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Application_NotifyIcon_Menu_Information);

            disconnectToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_Disconnect);
            renameToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_Rename);
            isDefaultToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_IsDefault);
            isDefaultToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.D;
            isDefaultToolStripMenuItem.ShowShortcutKeys = true;
            renameToolStripMenuItem.ShortcutKeys = Keys.F2;
            renameToolStripMenuItem.ShowShortcutKeys = true;
        }

        void ClearWiCenterAPIRelatedControls()
        {
            try
            {
                lvDevices.ClearItems();

                if (_connectedDevices != null)
                {
                    lock (_connectedDevices)
                    {
                        _connectedDevices.Clear();
                    }
                }
                if (_connectableDevices != null)
                {
                    lock (_connectableDevices)
                    {
                        _connectableDevices.Clear();
                    }
                }
                if (_activeHosts != null)
                {
                    lock (_activeHosts)
                    {
                        _activeHosts.Clear();
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Shows a message box explaining that the service is down and shuts the application down
        /// once the user confirms it.
        /// </summary>
        /// <param name="serviceDownKnown">True if the service is known to be down.</param>
        void HandleServiceDownState(bool serviceDownKnown)
        {
            // Once shutdown has begun, nothing is shown; a modal box at this point would hold the
            // process open.
            if (_shutdown || Environment.HasShutdownStarted)
            {
                return;
            }
            try
            {
                // if we know the service is down; or if the service is supposed to be alive... show a modal that explains the situation.
                if (serviceDownKnown || !WiCenterAPI.ApplicationRegistered)
                {
                    DialogFormHelper.CloseActiveDialogs();
                    // Only while the window is visible; in the tray the user is not interrupted,
                    // and the box is shown when the form is next opened.
                    if (this.WindowState != FormWindowState.Minimized && !_serviceDownMBOpen)
                    {
                        _serviceDownMBOpen = true;
                        // Deferred with BeginInvoke so the caller, which may be an API event,
                        // returns before the modal box blocks; _serviceDownMBOpen stops a second
                        // box from queuing while one is pending or open.
                        BeginInvoke(new AnonymousDelegate(delegate()
                        {
                            DialogResult result = MessageBox.Show(this,
                                                  CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.Messagebox_ServiceLost_Body, CompactWusbStrings.Application_Name, "belvonex"),
                                                  CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.Messagebox_ServiceLost_Title, CompactWusbStrings.Application_Name),
                                                  MessageBoxButtons.OK,
                                                  MessageBoxIcon.Error);
                            // Clear the flag before shutting down so a later service loss can show
                            // the box again if the user did not confirm.
                            _serviceDownMBOpen = false;
                            if (result == DialogResult.OK)
                            {
                                ShutdownApplication();
                            }
                        }
                        ));
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Starts the ValdanoWireless API and handles the various registration events.
        /// </summary>
        void StartWiCenterAPI()
        {
            try
            {
                // The form is the Synchronizer, so API callbacks are marshalled onto the UI
                // thread.
                WiCenterAPI.Synchronizer = this;
                WiCenterAPI.ApplicationRegisteredEvent += WiCenterAPI_ApplicationRegisteredEvent;
                WiCenterAPI.ApplicationUnregisteredEvent += WiCenterAPI_ApplicationUnregisteredEvent;
                WiCenterAPI.ServiceConnectionLostEvent += WiCenterAPI_ServiceConnectionLostEvent;
                // Register a class in the Valdano.Wireless.API.dll with the RegisterClientRadioExtension method
                // to notify the API of additional classes that need to be instantiated during communication with the remote API
                WiCenterAPI.RegisterClientRadioExtension(typeof(WirelessUsbAdapterProtocol).Assembly);
                // A new GUID is used on every registration, so each start registers as a new
                // client.
                if (WiCenterAPI.RegisterApplication(Guid.NewGuid(), Application.ProductName) != RegistrationResult.Success)
                {
                    Logging.Add("WiCenterAPI encountered a registration error", MessageLevel.Error);
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Unregisters this sample with the Valdano Wireless API.
        /// </summary>
        void StopWiCenterAPI()
        {
            if (!WiCenterAPI.ApplicationRegistered)
            {
                return;
            }
            try
            {
                WiCenterAPI.UnregisterApplication();
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Uses the API to fill this sample's list of connected hosts and associated devices.
        /// </summary>
        void InitializeDeviceList()
        {
            if (!WiCenterAPI.ApplicationRegistered)
            {
                return;
            }
            try
            {
                foreach (WirelessUsbRemoteRadio remoteDevice in UltrawidebandAPI.Manager.WirelessProtocols.SafeList)
                {
                    HandleRemoteDevice(remoteDevice);
                    HandleRemoteDeviceError(remoteDevice, remoteDevice.WirelessUsbError);
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
            
        }

        /// <summary>
        /// Adds the hardware to the device list.
        /// </summary>
        void InitializeHardwareList()
        {
            if (!WiCenterAPI.ApplicationRegistered)
            {
                return;
            }
            try
            {
                //< SafeList is a special property built into the ReplicatedList class (see documentation)
                foreach (WirelessUsbAdapterProtocol adapterProtocol in UltrawidebandAPI.Manager.AdapterProtocols.SafeList)
                {
                    HandleLocalHardware(adapterProtocol);
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// A helper method for handling the remote device's errors.
        /// </summary>
        /// <param name="remoteDevice">The WirelessUsbRemoteRadio</param>
        /// <param name="lastError">The error reported by the remote device.</param>
        void HandleRemoteDeviceError(WirelessUsbRemoteRadio remoteDevice, WirelessUsbRemoteRadioError lastError)
        {
        }

        /// <summary>
        /// A helper method used to abstract the handling of remote device.
        /// </summary>
        /// <param name="remoteDevice">A WirelessUsbRemoteRadio.</param>
        void HandleRemoteDevice(WirelessUsbRemoteRadio remoteDevice)
        {
            if (!WiCenterAPI.ApplicationRegistered)
            {
                return;
            }
            DeviceListViewItem myDevice = null;
            WirelessProtocolConnectionState lastConnectionState = WirelessProtocolConnectionState.NoState;
            bool lastInError = false;
            bool added = false;
            bool default1 = false;
            bool removed = false;
            bool connectable = false;
            bool updateTaskbar = false;
            ValdanoWusbDeviceType deviceType = ValdanoWusbDeviceType.Undefined;
            bool listed = false;
            try
            {
                // << CacheProperties are updated shortly after the remote device object is created
                // << The GetCachedPropertyValue method returns the value of the specified property synchronously
                // the type of the returned value is always the one that was defined by the bridge assembly
                lastConnectionState = remoteDevice.ConnectionState;
                //<Checking if the remote device has an error property and display all remote devices that have errors set
                lastInError = remoteDevice.WirelessUsbError != WirelessUsbRemoteRadioError.None;
                //< Checking the connection to see if this device is currently the Host's default device
                default1 = remoteDevice.IsDefault;
                connectable = remoteDevice.ConnectionModel == WirelessUsbConnectionModel.Bridged;
                deviceType = remoteDevice.ValdanoDeviceType;
                WirelessRadioErrorState lastError = remoteDevice.LastError;
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }

            try
            {
                // The lock keeps the lookup and the creation together, so two updates for one
                // device cannot create two list items.
                lock (_createDeviceLock)
                {
                    myDevice = lvDevices.FindListViewItem(remoteDevice);
                    // Only bridged devices of the Blackbird type are listed, and only when they
                    // are in error, are the default device, or have any connection state other
                    // than NoState.
                    if (connectable && deviceType == ValdanoWusbDeviceType.Blackbird)
                    {
                        if (lastInError || (default1 || lastConnectionState != WirelessProtocolConnectionState.NoState))
                        {
                            listed = true;
                            if (myDevice == null)
                            {
                                myDevice = lvDevices.CreateItem(remoteDevice);
                            }
                        }
                    }
                    // A device that fails these tests loses its list item, including one that was
                    // listed before.
                    if (!listed && myDevice != null)
                    {
                        myDevice.Dispose();
                    }
                }
                if (_connectedDevices != null)
                {
                    lock (_connectedDevices)
                    {
                        // Connecting and ConnectedRoleUndetermined count as connected; each device
                        // is added to _connectedDevices at most once, so the connect notice is
                        // shown once per connection.
                        if (listed && (lastConnectionState == WirelessProtocolConnectionState.Connecting || lastConnectionState == WirelessProtocolConnectionState.ConnectedRoleUndetermined))
                        {
                            if (!_connectedDevices.Contains(remoteDevice))
                            {
                                _connectedDevices.Add(remoteDevice);
                                added = true;
                                if (!_starting)
                                {
                                    NotificationHandler.AddNotification(CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_Connect_Title),
                                                             CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.Notification_Connect_Tip, remoteDevice.Name),
                                                             ToolTipIcon.Info,
                                                             NotificationType.Connect,
                                                             10000,
                                                             remoteDevice);
                                }
                            }
                        }//Something changed, but the device is no longer connected; remove it from the connected device list
                        else if (lastConnectionState != WirelessProtocolConnectionState.Disconnecting)
                        {
                            if (_connectedDevices.Contains(remoteDevice))
                            {
                                _connectedDevices.Remove(remoteDevice);
                                removed = true;
                                NotificationHandler.AddNotification(CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_Disconnect_Title),
                                                             CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.Notification_Disconnect_Tip, remoteDevice.Name),
                                                             ToolTipIcon.Info,
                                                             NotificationType.Disconnect,
                                                             10000,
                                                             remoteDevice);
                            }
                        }
                    }
                }
                if (_connectableDevices != null)
                {
                    lock (_connectableDevices)
                    {
                        // Only Disconnected devices count as connectable; every other state
                        // removes the device from this list.
                        if (connectable && deviceType == ValdanoWusbDeviceType.Blackbird && lastConnectionState == WirelessProtocolConnectionState.Disconnected)
                        {
                            if (!_connectableDevices.Contains(remoteDevice))
                            {
                                _connectableDevices.Add(remoteDevice);
                                updateTaskbar = true;
                                // The detected-monitor notice appears only when the list goes from
                                // 0 to 1 entries, not for each extra monitor, and not for the
                                // default device.
                                if (_connectableDevices.Count == 1)
                                {
                                    if (!remoteDevice.IsDefault && !_starting)
                                    {
                                        NotificationHandler.AddNotification(CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_DetectedMonitor_Title),
                                                                            CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_DetectedMonitor_Tip),
                                                                            ToolTipIcon.Info,
                                                                            NotificationType.ConnectRequest,
                                                                            8000,
                                                                            remoteDevice,
                                                                            HandleDisplayUIEventHandler);
                                    }
                                }
                            }
                        }//something changed, the device is no longer connectable
                        else
                        {

                            if (_connectableDevices.Contains(remoteDevice))
                            {
                                _connectableDevices.Remove(remoteDevice);
                                updateTaskbar = true;
                            }
                        }
                    }
                }
                // A new connection becomes the watched device if none is watched yet, or if it is
                // the default, so the default always takes over the tray icon.
                if (added)
                {
                    if (_watchDevice == null || remoteDevice.IsDefault)
                    {
                        _watchDevice = remoteDevice;
                        UpdateNotifyIcon();
                        // Return here because the tray icon has just been refreshed, and
                        // updateTaskbar would only refresh it again.
                        return;
                    }
                    
                }
                else if (removed && _watchDevice == remoteDevice)
                {
                    _watchDevice = null;
                    lock (_connectedDevices)
                    {
                        if (_connectedDevices.Count > 0)
                        {
                            _watchDevice = _connectedDevices[0];
                        }
                    }
                    UpdateNotifyIcon();
                    return;
                }
                if (updateTaskbar)
                {
                    UpdateNotifyIcon();
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        void BeginFirmwareUpdateProccess(object state)
        {
            WirelessUsbRemoteRadio remoteDevice = state as WirelessUsbRemoteRadio;
            String firmwareVersion = null;
            WirelessRadioErrorState errorState;
            AccurateTimer timer = new AccurateTimer();
            WirelessProtocolConnectionState connectionState;
            int fwVers = 0;
            //Give the device 1500 milliseconds to set up the fw version.
            try
            {
                // The firmware version may not be set yet at once, so the first read is delayed by
                // 1.5 s.
                System.Threading.Thread.Sleep(1500);
                // Polls every 500 ms for up to 120000 ms (2 minutes); it stops early when the UI
                // closes, the device leaves the connected states, or the updater is launched.
                while (!timer.HasTimerElapsed(120000)) //2 minutes 
                {
                    if (_closing)
                    {
                        Logging.Add(String.Format("BeginFirmwareUpdateProccess: UI Closed."), MessageLevel.ErrorDbg);
                        break;
                    }
                    firmwareVersion = remoteDevice.FirmwareVersion;
                    errorState      = remoteDevice.LastError;
                    connectionState = remoteDevice.ConnectionState;
                    String lastError;
                    if (remoteDevice.UnderlyingUsbDevice != null)
                    {
                        lastError = remoteDevice.UnderlyingUsbDevice.Description;
                    }
                    if (connectionState != WirelessProtocolConnectionState.ConnectedRoleUndetermined &&
                        connectionState != WirelessProtocolConnectionState.Connecting)
                    {
                        Logging.Add(String.Format("BeginFirmwareUpdateProccess: Device not connected."), MessageLevel.ErrorDbg);
                        break;
                    }
            
                    // A version that cannot be parsed, or one at or above the threshold, does not
                    // start the update; when parsing fails the && stops before the comparison.
                    if (Int32.TryParse(firmwareVersion, out fwVers) && fwVers < 18705)
                    {
                        if (errorState == WirelessRadioErrorState.None)
                        {
                            Logging.Add(String.Format("BeginFirmwareUpdateProccess: STARTING FIRMWARE UPDATE APP!"), MessageLevel.ErrorDbg);
                            //Set the radio as the default..
                            remoteDevice.IsDefault = true;                        
                            // The updater is started from the application folder with a single
                            // fixed argument, and the loop ends after one launch.
                            Process.Start(String.Format(@"{0}\{1}", System.Windows.Forms.Application.StartupPath, "Valdano.WirelessFirmwareUpdater.exe"), "-{D2E33052-7779-4fd8-B63C-32B75016C80B}");
                            break;
                        }
                        else 
                        {
                            Logging.Add(String.Format("BeginFirmwareUpdateProccess: Device in error state."), MessageLevel.ErrorDbg);
                        }
                    }
                    else 
                    {
                        Logging.Add(String.Format("BeginFirmwareUpdateProccess: Firmware Version parse failed."), MessageLevel.ErrorDbg);
                    }
                    System.Threading.Thread.Sleep(500);
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// A helper function that handles the updates from a local Adapter.
        /// </summary>
        /// <param name="adapterProtocol">The Adapter that originated the update - passed to this method by the created event handler.</param>
        void HandleLocalHardware(WirelessUsbAdapterProtocol adapterProtocol)
        {
            if (!WiCenterAPI.ApplicationRegistered)
            {
                return;
            }
            UltrawidebandRadio adapterRadio = null;
            bool removedLastRadio = false;
            try
            {
                lock (_activeHosts)
                {
                    adapterRadio = adapterProtocol.ParentRadio as UltrawidebandRadio;
                    // A host counts as active only when it is present and initialized; losing
                    // either one removes it.
                    if (adapterProtocol.IsPresent &&
                        adapterProtocol.InitializationState == AdapterProtocolInitializationState.Success)
                    {
                        if (!_activeHosts.Contains(adapterProtocol))
                        {
                            _activeHosts.Add(adapterProtocol);
                            // The radio handler is attached once, when the host is added, and
                            // removed with the host, so updates are not duplicated. A new delegate
                            // with the same target and method removes the original.
                            adapterRadio.OnCachedPropertyUpdate += new EventHandler<PropertyUpdateEventArgs>(adapterRadio_OnCachedPropertyUpdate);
                            CheckAdapterError(adapterProtocol, adapterProtocol.ErrorWirelessUsb);

                            // The channel menu is rebuilt from the host that was just added.
                            PopulateChannelList(adapterProtocol);
                            // Hides any notice tied to this adapter, such as one shown when the
                            // host was unplugged.
                            NotificationHandler.HideNotification(adapterProtocol);
                        }
                    }
                    else
                    {
                        if (_activeHosts.Contains(adapterProtocol))
                        {
                            adapterRadio.OnCachedPropertyUpdate -= new EventHandler<PropertyUpdateEventArgs>(adapterRadio_OnCachedPropertyUpdate);
                            _activeHosts.Remove(adapterProtocol);
                            removedLastRadio = _activeHosts.Count == 0;
                        }
                    }
                }
                // Status text and the icon are refreshed on every call, even when the host set did
                // not change.
                UpdateLocalHostState();
                UpdateNotifyIcon();
                // Dropping the last active host calls Close; unless shutdown is already under way,
                // OnFormClosing cancels it and the form hides to the tray.
                if (removedLastRadio)
                {
                    //We have unplugged our local host from the machine so close.
                    this.Close();
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        private void PopulateChannelList(WirelessUsbAdapterProtocol activeHost)
        {
            UltrawidebandRadio activeRadio = null;
            try
            {
                // The menu is cleared first, so with no radio it is left empty.
                channelXToolStripMenuItem.DropDownItems.Clear();
                if (activeHost != null)
                {
                    activeRadio = activeHost.ParentRadio as UltrawidebandRadio;
                }
                if (activeRadio != null)
                {
                    // The automatic item has no Tag; menuItem_Click and
                    // channelXToolStripMenuItem_DropDownOpening use a null Tag to mean automatic.
                    ToolStripMenuItem item = new ToolStripMenuItem("Automatic Channel Selection");
                    item.Click += menuItem_Click;
                    if (activeRadio.AutomaticPhyChannelSelection)
                    {
                        item.Checked = true;
                    }
                    channelXToolStripMenuItem.DropDownItems.Add(item);

                    ArrayList phyChannels = new ArrayList();
                    UwbPhyChannels currentPhy = 0;
                    UwbPhyChannels supportedPhys = activeRadio.SupportedChannels;
                    foreach (UwbPhyChannels phyChannel in Enum.GetValues(typeof(UwbPhyChannels)))
                    {
                        // A channel is listed only when all of its bits are in the supported mask.
                        if ((phyChannel & supportedPhys) == phyChannel)
                        {
                            // The enum name becomes the label, for example "Channel_2" becomes
                            // "Channel 2".
                            ComboboxItemContainer channelItem = new ComboboxItemContainer(phyChannel.ToString().Replace("_", " "), phyChannel);
                            phyChannels.Add(channelItem);
                            // currentPhy stays 0 under automatic selection, so the manual channel
                            // is marked only when automatic selection is off.
                            if (!activeRadio.AutomaticPhyChannelSelection && activeRadio.ManualChannel == phyChannel)
                            {
                                currentPhy = phyChannel;
                            }
                        }
                    }
                    phyChannels.Sort();
                    foreach (ComboboxItemContainer phyChannel in phyChannels)
                    {
                        ToolStripMenuItem itemChannel = new ToolStripMenuItem(phyChannel.Text);
                        itemChannel.Tag = phyChannel.Tag;
                        itemChannel.Click += menuItem_Click;
                        if ((UwbPhyChannels)phyChannel.Tag == currentPhy)
                        {
                            itemChannel.Checked = true;
                        }
                        channelXToolStripMenuItem.DropDownItems.Add(itemChannel);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        private void menuItem_Click(object sender, EventArgs e)
        {
            UwbPhyChannels newChannel;
            ToolStripMenuItem menuItem = sender as ToolStripMenuItem;
            WirelessUsbAdapterProtocol activeHost = null;
            UltrawidebandRadio adapterRadio = null;
            bool autoSelect = false;
            try
            {
                // Every channel action applies to the first active host only.
                lock (_activeHosts)
                {
                    if (_activeHosts.Count > 0)
                    {
                        activeHost = _activeHosts[0];
                    }
                }
                if (activeHost != null)
                {
                    adapterRadio = activeHost.ParentRadio as UltrawidebandRadio;
                    newChannel = adapterRadio.ManualChannel;
                    // A Tag means a fixed channel. Without one, automatic selection is chosen and
                    // the current manual channel is sent unchanged.
                    if (menuItem.Tag != null)
                    {
                        newChannel = (UwbPhyChannels)menuItem.Tag;
                        autoSelect = false;
                    }
                    else
                    {
                        autoSelect = true;
                    }
                    // The host is only reconfigured when the mode or the channel actually changes.
                    if (autoSelect != adapterRadio.AutomaticPhyChannelSelection || newChannel != adapterRadio.ManualChannel)
                    {
                        activeHost.SetParameters(activeHost.CHID, autoSelect, newChannel, true, PhyDataRates.Automatic, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private void UpdateLocalHostState()
        {
            WirelessUsbAdapterProtocol activeHost = null;
            bool isBeaconing = false;
            bool adapterPresent = false;
            UltrawidebandRadio adapterRadio = null;
            // This default is never shown; the channel text is used only when beaconing, and that
            // branch reads the real channel.
            UwbPhyChannels currentChannel = UwbPhyChannels.Channel_2;
            try
            {
                lock (_activeHosts)
                {
                    if (_activeHosts.Count > 0)
                    {
                        activeHost = _activeHosts[0];
                    }
                }
                if (activeHost != null)
                {
                    adapterPresent = true;
                    adapterRadio = activeHost.ParentRadio as UltrawidebandRadio;
                    if ( adapterRadio != null)
                    {
                        // Beaconing needs both a successful initialization and a beaconing radio;
                        // a present host that lacks either shows orange.
                        isBeaconing = activeHost.InitializationState == AdapterProtocolInitializationState.Success && adapterRadio.BeaconState == BeaconState.Beaconing;
                        currentChannel = adapterRadio.Channel;
                    }
                }
                if (isBeaconing )
                {
                    // For example "Channel_9" is shown as "Channel: 9".
                    channelXToolStripMenuItem.Text = "Channel: " + currentChannel.ToString().Replace("Channel_", "");
                    tsbHost.Text = "Host Enabled";
                    tsbHost.ForeColor = Color.Green;
                }
                else if (adapterPresent)
                {
                    channelXToolStripMenuItem.Text = "Channel: None";
                    tsbHost.Text = "Host Not Enabled";
                    tsbHost.ForeColor = Color.Orange;
                }
                else
                {
                    channelXToolStripMenuItem.Text = "Channel: None";
                    tsbHost.Text = "Host Not Present";
                    tsbHost.ForeColor = Color.Red;
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Updates the notify icon and tray text to display status info based on the selected device
        /// </summary>
        public void UpdateNotifyIcon()
        {
            CompactWusbImages icon = CompactWusbImages.QuavilorIcon_Signal0;
            StringBuilder sb = new StringBuilder();
            ManagedIcon niIcon = null;
            // A copy is taken so one refresh uses a single device even if another handler changes
            // _watchDevice.
            WirelessUsbRemoteRadio myDevice = _watchDevice;
            SignalStrength signal;

            int deviceCount = 0;
            int hostCount = 0;
            ManagedIcon prevIcon = _notifyIcon;
            try
            {
                if (_connectableDevices != null)
                {
                    lock (_connectableDevices)
                    {
                        deviceCount = _connectableDevices.Count;
                    }
                }
                if (_activeHosts != null)
                {
                    lock (_activeHosts)
                    {
                        hostCount = _activeHosts.Count;
                    }
                }
                if (myDevice != null)
                {
                    //< Displays the signal strength from 0-5 where 5 is closest 
                    signal = myDevice.Signal;
                    // Signal maps to a 0 to 5 bar icon; Low and Lowest share one bar, and any
                    // other value shows zero bars.
                    switch (signal)
                    {
                        case SignalStrength.Good:
                            icon = CompactWusbImages.QuavilorIcon_Signal5;
                            break;
                        case SignalStrength.Higher:
                            icon = CompactWusbImages.QuavilorIcon_Signal4;
                            break;
                        case SignalStrength.High:
                            icon = CompactWusbImages.QuavilorIcon_Signal3;
                            break;
                        case SignalStrength.Medium:
                            icon = CompactWusbImages.QuavilorIcon_Signal2;
                            break;
                        case SignalStrength.Low:
                        case SignalStrength.Lowest:
                            icon = CompactWusbImages.QuavilorIcon_Signal1;
                            break;
                        default:
                            icon = CompactWusbImages.QuavilorIcon_Signal0;
                            break;
                    }
                    sb.AppendLine(String.Format(CompactWusbStringsHelper.GetString(CompactWusbStrings.NotifyText_DevicesSignal), _watchDevice.Name, CompactWusbStringsHelper.GetString(signal)));
                }
                niIcon = CompactWusbImagesHelper.GetIcon(icon);
                //Update the hosts and  devices.
                if (hostCount > 0)
                {
                    sb.Append(String.Format(CompactWusbStringsHelper.GetString(CompactWusbStrings.NotifyText_DevicesConnected_plural), deviceCount));
                }
                else
                {
                    sb.AppendLine(CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_HostUnplugged_Title));
                    sb.Append(CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_HostUnplugged_Tip));

                }
                //Keep the text to 127 because this is the tray tooltip limit.
                if (sb.Length > 127)
                {
                    sb.Remove(126, sb.Length - 127);
                }
                SetNotifyIconText(niMinimizeIcon, sb.ToString());
                niMinimizeIcon.Icon = niIcon.Icon;
                Icon = niIcon.Icon;
                // The new icon is stored before the old one is disposed, so the tray and form
                // never hold a disposed icon.
                _notifyIcon = niIcon;
                if (prevIcon != null)
                {
                    prevIcon.Dispose();
                }
                // Set visible on every refresh so the icon is in the tray even while the form is
                // shown.
                niMinimizeIcon.Visible = true;
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Uses reflection to set the system tray text
        /// </summary>
        /// <param name="ni">The notify icon whose text is set.</param>
        /// <param name="text">The text to display.</param>
        public static void SetNotifyIconText(NotifyIcon ni, string text)
        {
            try
            {
                // Relies on the private members "text", "added" and "UpdateIcon" of NotifyIcon; if
                // any is missing, a null reference is thrown and logged, and the tray text stays
                // unchanged.
                Type t = typeof(NotifyIcon);
                BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
                FieldInfo fieldInfo = t.GetField("text", hidden);
                fieldInfo.SetValue(ni, text);
                // NotifyIcon.Text rejects strings longer than 63 characters, so the private "text"
                // field is written directly to allow up to the 127 characters kept by
                // UpdateNotifyIcon.
                if ((bool)t.GetField("added", hidden).GetValue(ni))
                {
                    // UpdateIcon pushes the new text to the shell, and only runs while the icon is
                    // in the tray ("added" is true); otherwise the field is picked up the next
                    // time the icon is shown.
                    t.GetMethod("UpdateIcon", hidden).Invoke(ni, new object[] { true });
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }

        }

        /// <summary>
        /// Calls cleanup and closes the form so the application can exit.
        /// </summary>
        public void ShutdownApplication()
        {
            try
            {
                //Make sure the we call shutdown code once.
                if (!_shutdown)
                {
                    // The flag is set before Close so OnFormClosing lets the close through instead
                    // of hiding the form, and so a second call does nothing.
                    _shutdown = true;
                    this.Close();
                    // Application.Exit also closes any other open forms and ends the message loop.
                    Application.Exit();
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Hides the form and shows the tray icon.
        /// </summary>
        public void HideAndEnterSystemTray()
        {
            try
            {
                UpdateNotifyIcon();
                base.Hide();
                ReclaimActiveMemory();
                WindowState = FormWindowState.Minimized;
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// When the form is minimized, this method removes any excess memory in the working set.
        /// </summary>
        void ReclaimActiveMemory()
        {
            try
            {
                Process currentProcess = Process.GetCurrentProcess();
                if (currentProcess != null)
                {
                    // Working-set bounds are in bytes (about 300 KB to 750 KB); setting them asks
                    // Windows to trim the process's memory while it is hidden.
                    currentProcess.MinWorkingSet = new IntPtr(300000);
                    currentProcess.MaxWorkingSet = new IntPtr(750000);
                }
            }
            catch (Exception e)
            {
                // A failure here only affects memory use, so it is logged at Info level.
                Logging.Add(e.Message, MessageLevel.Informational);                
            }
        }
        /// <summary>
        /// Shows the form UI when it is currently in a hidden state.
        /// </summary>
        /// <param name="displayNonOpenNotification">True to show a notification when the form cannot be opened because no host is present.</param>
        public void ShowAndRemoveSystemTray(bool displayNonOpenNotification)
        {
            //don't show the form if the app is in shutdown
            if (_shutdown)
            {
                return;
            }
            int hostCount = 0;
            try
            {
                lock (_activeHosts)
                {
                    hostCount = _activeHosts.Count;
                }
                //// check for activehosts so we don't show the form for remote hosts
                if (hostCount > 0 || !WiCenterAPI.ApplicationRegistered)
                {
                    if (!this.Visible)
                    {
                        UpdateNotifyIcon();
                        base.Show();
                        WindowState = FormWindowState.Normal;
                    }
                    // TopMost is set for a moment to bring the window over others, and cleared
                    // afterwards so it does not stay on top.
                    TopMost = true;
                    //Bring in front of other windows
                    BringToFront();
                    Activate();
                    //< Since WiCenter only has one form on the UI thread, we need to call Refresh to make sure all controls are updated and visible
                    Refresh();
                    //< This processes all windows messages in the Message Queue. Because the API manages all its callbacks using the form's message pump this will allow remote events to be handled while the form is modal.
                    Application.DoEvents();
                    // Called after the form is visible, because the service-down box only appears
                    // when the window is not minimized.
                    HandleServiceDownState(false);
                    TopMost = false;
                }
                else if (displayNonOpenNotification)
                {
                    //show tip that the host is unplugged
                    NotificationHandler.AddNotification(CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_HostUnplugged_Title),
                                                            CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_HostUnplugged_Tip),
                                                            ToolTipIcon.Info,
                                                            NotificationType.HostRemoved,
                                                            8000, niMinimizeIcon, HandleDisplayUIEventHandler);
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Disconnects all selected devices in the device list.
        /// </summary>
        void DisconnectSelectedDevices()
        {
            if (!WiCenterAPI.ApplicationRegistered)
            {
                return;
            }
            DeviceListViewItem listViewItem = null;
            try
            {
                listViewItem = lvDevices.SelectedItem;
                if (listViewItem != null)
                {
                    // Only devices in a connected state are disconnected; other states are
                    // ignored.
                    if (listViewItem.LastConnectionState == WirelessProtocolConnectionState.Connecting || listViewItem.LastConnectionState == WirelessProtocolConnectionState.ConnectedRoleUndetermined)
                    {
                        listViewItem.RemoteDevice.Disconnect();
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Checks the error reported by a WirelessUSB Adapter
        /// </summary>
        /// <param name="adapterProtocol">A WirelessUSB Adapter</param>
        /// <param name="error">An error associated with a WirelessUSB Adapter</param>
        void CheckAdapterError(WirelessUsbAdapterProtocol adapterProtocol, WirelessUsbAdapterProtocolError error)
        {
            if (error == WirelessUsbAdapterProtocolError.None)
            {
                return;
            }
        }


        #region Help String Methods

        #endregion
        #region EnableSecretHostBar callback

        public void EnableSecretHostBar(object state)
        {
            // the status bar handler could also have been written using handle creation and PostMessage...
            if (this.InvokeRequired)
            {
                // Invoke runs the toggle on the UI thread and blocks the caller until it is done.
                this.Invoke(new WaitCallback(EnableSecretHostBar), new object[] { state });
                return;
            }
            try
            {
                // Each call flips the host status bar, which starts hidden.
                statusStrip1.Visible = !statusStrip1.Visible;
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        #endregion

        /// <summary>
        /// Launches the help text associated with Wicenter
        /// </summary>
        private void OpenHelpDocumentation()
        {
            string cultureStr = null;
            string fileName = null;
            bool helpOpened = false;
            string twoLetterLang = null;
            try
            {
                 cultureStr =  Thread.CurrentThread.CurrentUICulture.Name;
                 twoLetterLang = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
                 // The system default locale replaces the UI culture read above; if it fails, the
                 // UI culture values are kept.
                 cultureStr = CompactWusbStringsHelper.GetLCIDToLocaleName(CompactWusbStringsHelper.GetSystemDefaultLCID());
                 // Takes the language part of the name, for example "de-DE" becomes "de".
                 twoLetterLang = cultureStr.Substring(0, 2);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            try
            {
                ThreadStart helpThreadStart = delegate()
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(cultureStr))
                        {
                            fileName = String.Format(@"{0}\Help\Help.{1}.chm", System.Windows.Forms.Application.StartupPath, cultureStr);
                            if (!File.Exists(fileName))
                            {
                                foreach (string file in System.IO.Directory.GetFiles(String.Format(@"{0}\Help\", System.Windows.Forms.Application.StartupPath)))
                                {
                                    // Falls back to any help file whose name starts with the same
                                    // language; IndexOf is used on the full path, so a match is
                                    // always past index 0.
                                    if (file.IndexOf(String.Format("Help.{0}", twoLetterLang)) > 0)
                                    {
                                        fileName = file;
                                        break;
                                    }
                                }
                            }
                            if (File.Exists(fileName))
                            {
                                helpOpened = true;
                                System.Diagnostics.Process.Start(fileName);
                            }
                        }
                        // If no localized file is found, the English help is opened.
                        if (!helpOpened)
                        {
                            System.Diagnostics.Process.Start(System.Windows.Forms.Application.StartupPath + @"\Help\Help.en-US.chm");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Add(ex);
                    }
                };
                // File checks and the process launch run on a separate thread so F1 does not block
                // the UI.
                Thread t = new Thread(helpThreadStart);
                t.Start();
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Intercepts form hotkeys and processes them accordingly
        /// </summary>
        /// <param name="msg">A reference to a Message, passed by reference.</param>
        /// <param name="keyData">One of the Keys values that represents the key to process.</param>
        /// <returns>true if the character was processed by the control; otherwise, false.</returns>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            try
            {
                // Only key-down (0x100) is handled, so F1 opens help once per press.
                if (msg.Msg == 0x100) // WM_KEYDOWN
                {
                    Keys key = (keyData & Keys.KeyCode);
                    switch (key)
                    {
                        case Keys.F1:
                            {
                                OpenHelpDocumentation();
                            }
                            // Returning true stops F1 from reaching the base class.
                            return true; // signal that we've processed this key 
                        default:
                            break;
                    } //end switch
                }//end if
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
            return base.ProcessCmdKey(ref msg, keyData); //* let the base handle the key as well
        }

        /// <summary>
        /// Overriden to focus the Devices list when the form shows.
        /// </summary>
        /// <param name="e">An EventArgs that contains the event data.</param>
        protected override void OnShown(EventArgs e)
        {
            if (Focused)
            {
                lvDevices.Focus();
            }
            base.OnShown(e);
        }
        /// <summary>
        /// Handles StartWiCenterAPI. 
        /// </summary>
        /// <param name="e">An EventArgs that contains the event data.</param>
        protected override void OnLoad(EventArgs e)
        {
            try
            {
                // Registration starts here; device and host lists are filled later, in
                // WiCenterAPI_ApplicationRegisteredEvent.
                StartWiCenterAPI();
                // A form started minimized goes straight to the tray.
                if (this.WindowState == FormWindowState.Minimized)
                {
                    HideAndEnterSystemTray();
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            base.OnLoad(e);
        }

        /// <summary>
        /// Handles StopWiCenterAPI.
        /// </summary>
        /// <param name="e">An EventArgs that contains the event data.</param>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                // The notification, string and image helpers are stopped before the API is
                // unregistered.
                NotificationHandler.Stop();
                CompactWusbStringsHelper.Stop();
                CompactWusbImagesHelper.Stop();
                // Airplane mode is turned on at exit only while registered; without registration
                // the manager is not usable.
                if (WiCenterAPI.ApplicationRegistered)
                {
                    UltrawidebandAPI.Manager.EnableAirplaneMode();
                }
                StopWiCenterAPI();
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            // call base to handle the actual closing
            base.OnFormClosed(e);
        }
        protected override void WndProc(ref Message m)
        {
            //session ending message 
            if (m.Msg == 0x11 /* WM_QUERYENDSESSION */ || m.Msg == Program.CloseId)
            {
                Logging.Add(String.Format("Recieved the message {0} - Shutting down.", m.Msg), MessageLevel.ErrorDbg);
                ShutdownApplication();
            }

            // The message is still passed on so Windows gets its normal answer to the session
            // query.
            base.WndProc(ref m);
        }

        /// <summary>
        /// Handles the information about the form being closed and cancels the close event - if
        /// the form was not manually closed by the user.  
        /// </summary>
        /// <param name="e">A FormClosingEventArgs that contains the event data.</param>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            Logging.Add("MainForm was closed because of " + e.CloseReason.ToString(), MessageLevel.ErrorDbg);
            //Code was added to shutdown the applicaton because of a system event.
            if (_shutdown || 
                e.CloseReason == CloseReason.WindowsShutDown ||
                e.CloseReason == CloseReason.TaskManagerClosing ||
                e.CloseReason == CloseReason.ApplicationExitCall)
            {
                //shutdown the application
                e.Cancel = false;
                // _closing is polled by the firmware and airplane-mode worker loops so they stop
                // once the form is going away.
                _closing = true;
            }
            else
            {
                //not closed by OS, so cancel close and instead minimize the application
                e.Cancel = true;
                HideAndEnterSystemTray();
            }
            //Call the base operation
            base.OnFormClosing(e);            
        }

        private void HandleDisplayUIEventHandler(object sender, EventArgs e)
        {
            Notification n = sender as Notification;
            try
            {
                ShowAndRemoveSystemTray(false);
                //Check if we show highlight what it was, and jump to the tab
                if (n.Tag is WirelessUsbRemoteRadio)
                {
                    // Selects the device that the notice was about once the form is shown.
                    lvDevices.SelectItem(n.Tag as WirelessUsbRemoteRadio);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        #endregion

        #region UI Event Handlers
        /// <summary>
        /// Displays the App and hides the task bar icon.
        /// </summary>
        /// <param name="sender">The entity that is the source of the mouse up event.
        /// This is assumed to be the NotifyIcon control.</param>
        /// <param name="e">A MouseEventArgs that contains the event data.</param>
        private void niMinimizeIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            try
            {
                ShowAndRemoveSystemTray(true);
                Update();
                Application.DoEvents();
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private void niMinimizeIcon_MouseClick(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Disconnets a device when the disconnect menu item is clicked.
        /// </summary>
        /// <param name="sender">The entity that is the source of the click event.
        /// This is assumed to be the DisconnectToolStripMenuItem control.</param>
        /// <param name="e">An EventArgs that contains the event data.</param>
        private void disconnectToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DeviceListViewItem listViewItem = null;
            WirelessUsbRemoteRadio device = null;
            try
            {
                listViewItem = lvDevices.SelectedItem;
                if (listViewItem != null)
                {
                    device = listViewItem.RemoteDevice;
                }
                // The same menu item connects a Disconnected device by quick link and otherwise
                // disconnects it.
                if (device != null && device.ConnectionState == WirelessProtocolConnectionState.Disconnected)
                {
                    DeviceHelper.PerformQuickLink(this, device);
                }
                else
                {
                    DisconnectSelectedDevices();
                }

            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Sets the context menu that appears when right clicking on an item in the device list.
        /// Disables options that shouldn't be selected based on the status of the selected device.
        /// </summary>
        /// <param name="sender">The entity that is the source of the opening event.
        /// This is assumed to be the Device Listview.</param>
        /// <param name="e">A CancelEventArgs that contains the event data.</param>
        private void cmsDevice_Opening(object sender, CancelEventArgs e)
        {
            DeviceListViewItem listViewItem = null;
            WirelessUsbRemoteRadio device = null;
            bool canConnect = false;
            bool connectionInUse = false;
            bool canDisconnect = false;
            bool canRenameName = false;
            bool canChangeFriendlyName = false;
            bool isSetDefault = false;
            try
            {
                listViewItem = lvDevices.SelectedItem;
                if (listViewItem != null)
                {
                    device = listViewItem.RemoteDevice;
                    if (device != null)
                    {
                        WirelessProtocolConnectionState connectionState = device.ConnectionState;
                        canRenameName = connectionState == WirelessProtocolConnectionState.Connecting || connectionState == WirelessProtocolConnectionState.ConnectedRoleUndetermined;
                        canDisconnect = connectionState == WirelessProtocolConnectionState.Connecting || connectionState == WirelessProtocolConnectionState.ConnectedRoleUndetermined;
                        canConnect = connectionState == WirelessProtocolConnectionState.Disconnected && DeviceHelper.CanPerformQuickLink();
                        connectionInUse = device.ConnectionModel == WirelessUsbConnectionModel.Bridged;
                        canChangeFriendlyName = connectionInUse;
                        isSetDefault = device.IsDefault;
                    }
                }
                else
                {
                    // With nothing selected the menu is not shown.
                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            disconnectToolStripMenuItem.Visible = true;
            // The default device cannot be disconnected from this menu, but a disconnected one can
            // still be connected when quick link is available.
            disconnectToolStripMenuItem.Enabled = canConnect || (canDisconnect && !isSetDefault);
            
            // The item reads Connect whenever disconnecting is not possible, including while it is
            // disabled.
            if (canConnect || (!canConnect && !canDisconnect))
            {
                disconnectToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_Connect);
            }
            else if (canDisconnect)
            {
                disconnectToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_Disconnect);
            }
            renameToolStripMenuItem.Enabled = canRenameName;
            // Default and friendly-name options apply only to bridged devices.
            isDefaultToolStripMenuItem.Enabled = connectionInUse;
            
            isDefaultToolStripMenuItem.Visible = canChangeFriendlyName;
            isDefaultToolStripMenuItem.Checked = isSetDefault;

        }

        /// <summary>
        /// Shutsdown the form when this menu option is clicked
        /// </summary>
        /// <param name="sender">The entity that is the source of the click event.
        /// This is assumed to be the ShutdownToolStripMenuItem control.</param>
        /// <param name="e">An EventArgs that contains the event data.</param>
        private void shutdownToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShutdownApplication();
        }

        /// <summary>
        /// Handles the opening of the NotifyMenu.
        /// </summary>
        /// <param name="sender">The entity that is the source of the opening event.
        /// This is assumed to be the NotifyMenu.</param>
        /// <param name="e">A CancelEventArgs that contains the event data.</param>
        private void cmsNotifyMenu_Opening(object sender, CancelEventArgs e)
        {
        }

        private void closeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Changes an item from inline edit mode to edit mode
        /// </summary>
        /// <param name="sender">The entity that is the source of the click event.
        /// This is assumed the RenameToolStripMenuItem.</param>
        /// <param name="e">An EventArgs that contains the event data.</param>
        private void renameToolStripMenuItem_Click(object sender, EventArgs e)
        {
            lvDevices.StartRenameSelectedItem();
        }

        /// <summary>
        /// Toggles whether the selected device is the default device
        /// </summary>
        /// <param name="sender">The entity that is the source of the click event.
        /// This is assumed to be the IsDefaultToolStripMenuItem.</param>
        /// <param name="e">An EventArgs that contains the event data.</param>
        private void isDefaultToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DeviceListViewItem listViewItem = null;
            WirelessUsbRemoteRadio device = null;
            try
            {
                listViewItem = lvDevices.SelectedItem;
                if (listViewItem != null)
                {
                    device = listViewItem.RemoteDevice;
                    // Toggles the flag; the resulting IsDefault update comes back through
                    // WirelessProtocols_OnListItemCachedPropertyUpdate and refreshes the list.
                    device.IsDefault = !device.IsDefault;

                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private void btUpdateFirmware_Click(object sender, EventArgs e)
        {
        }

        private void deviceDetailsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DeviceListViewItem listViewItem = null;
            WirelessUsbAdapterProtocol adapterRadio = null;
            WusbRadioId GK = WusbRadioId.Empty;
            string tempPath = null;
            string fwVersion = null;
            string mcuFw = null;
            WirelessUsbRemoteRadio remoteDevice = null;

            try
            {
                listViewItem = lvDevices.SelectedItem;
                if (listViewItem != null)
                {
                    remoteDevice = listViewItem.RemoteDevice;
                    adapterRadio = remoteDevice.ParentAdapterProtocol as WirelessUsbAdapterProtocol;
                    if (adapterRadio != null)
                    {
                        GK = adapterRadio.GK;
                    }
                    fwVersion = remoteDevice.FirmwareVersion;
                    mcuFw = remoteDevice.MCUFirmwareVersion;
                    // The details, including link keys, are written as plain text to a new temp
                    // file that is then opened in Notepad.
                    tempPath = Path.GetTempFileName();
                    using (FileStream fs = File.Create(tempPath))
                    {
                        using (StreamWriter sw = new StreamWriter(fs))
                        {
                            sw.WriteLine(String.Format("Friendly Name        : {0}", remoteDevice.FriendlyName));
                            sw.WriteLine(String.Format("CDID                 : {0}", HexHelper.ByteArrayToHexString(remoteDevice.ConnectionContext.CDID.Bytes)));
                            sw.WriteLine(String.Format("CHID                 : {0}", HexHelper.ByteArrayToHexString(remoteDevice.ConnectionContext.CHID.Bytes)));
                            sw.WriteLine(String.Format("CK                   : {0}", HexHelper.ByteArrayToHexString(remoteDevice.ConnectionContext.CK.Bytes)));
                            sw.WriteLine(String.Format("PTK ID1              : 0x{0:X2}", remoteDevice.PTK_ID1));
                            sw.WriteLine(String.Format("PTK1                 : {0}", HexHelper.ByteArrayToHexString(remoteDevice.PTK1.Bytes)));
                            sw.WriteLine(String.Format("GTK                  : {0}", HexHelper.ByteArrayToHexString(GK.Bytes)));
                            sw.WriteLine(String.Format("DeviceAddress        : {0}", listViewItem.RemoteDevice.DeviceAddress));
                            sw.WriteLine(String.Format("Firmware Version     : {0}", String.IsNullOrEmpty(fwVersion) ? "<UNKNOWN>" : fwVersion));
                            sw.WriteLine(String.Format("MCU Firmware Version : {0}", String.IsNullOrEmpty(mcuFw) ? "<UNKNOWN>" : mcuFw));
                            sw.WriteLine(String.Format("SupportedBandGroups  : {0}", remoteDevice.SupportedBandGroups));
                            TimeSpan span;
                            // Only the Connecting state gets a running connection time; any other
                            // state is shown as not connected.
                            if (remoteDevice.ConnectionState == WirelessProtocolConnectionState.Connecting)
                            {
                                span = DateTime.Now.Subtract(remoteDevice.LastConnected);
                                sw.WriteLine(String.Format("Connection Time      : {0} days, {1} hours, {2} minutes.", span.Days, span.Hours, span.Minutes));
                            }
                            else
                            {
                                sw.WriteLine(String.Format("Connection Time      : Not Connected"));
                            }
                            sw.WriteLine(String.Format("Prev Connection Time : {0} days, {1} hours, {2} minutes.", remoteDevice.ConnectionTimeSpan.Days   , remoteDevice.ConnectionTimeSpan.Hours, remoteDevice.ConnectionTimeSpan.Minutes));
                            // The compound block appears only when a second connection context is
                            // in use.
                            if (remoteDevice.CompoundConnectionInUse)
                            {
                                WirelessUsbConnectionContext connectionContext = remoteDevice.CompoundConnectionContext;
                                sw.WriteLine("");
                                sw.WriteLine(String.Format("== COMPOUND DEVICE =="));
                                sw.WriteLine(String.Format("CDID                : {0}", HexHelper.ByteArrayToHexString(connectionContext.CDID.Bytes)));
                                sw.WriteLine(String.Format("CHID                : {0}", HexHelper.ByteArrayToHexString(connectionContext.CHID.Bytes)));
                                sw.WriteLine(String.Format("CK                  : {0}", HexHelper.ByteArrayToHexString(connectionContext.CK.Bytes)));
                                sw.WriteLine(String.Format("DeviceAddress       : {0}", remoteDevice.CompoundDeviceAddress));
                                sw.WriteLine(String.Format("PTK ID2             : 0x{0:X2}", remoteDevice.PTK_ID2));
                                sw.WriteLine(String.Format("PTK2                : {0}", HexHelper.ByteArrayToHexString(remoteDevice.PTK2.Bytes)));
                            }
                            sw.Close();
                        }
                        fs.Close();
                    }
                    Process.Start("notepad.exe", tempPath);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private void defaultNameToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DeviceListViewItem listViewItem = null;
            try
            {
                listViewItem = lvDevices.SelectedItem;
                if (listViewItem != null)
                {
                    // The name reverts to the device's friendly name.
                    listViewItem.RemoteDevice.Name = listViewItem.RemoteDevice.FriendlyName;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        #endregion
        #region WiCenterAPI Event Handlers
        /// <summary>
        /// This method is called when the WiCenterAPI throws the ServiceConnectionLostEvent.  
        /// *Note - that this event can be fired from a thread other than the GUI thread. 
        /// The WiCenterAPI instance has the Synchronizer property that allows the user to handle cross-thread access.
        /// In this sample the API's Synchronizer is the MainForm, but a user can also use a WindowsFormsSynchronizer. 
        /// Look at "WiCenterAPI_ApplicationUnregisteredEvent" below for a sample of handling cross-thread access.
        /// </summary>
        /// <param name="sender">The object that fired the event.</param>
        /// <param name="e">Empty event args.</param>
        void WiCenterAPI_ServiceConnectionLostEvent(object sender, EventArgs e)
        {
            // The handler re-invokes itself on the UI thread, so the list clearing and the message
            // box always run there.
            if (this.InvokeRequired)
            {
                Invoke(new EventHandler(WiCenterAPI_ServiceConnectionLostEvent), sender, e);
                return;
            }
            //clear data structures - start the service watch to watch for the service restarting
            Logging.Add("MainForm.WiCenterAPI_ServiceConnectionLostEvent", MessageLevel.ErrorDbg);

            ClearWiCenterAPIRelatedControls();
            // A service watch is started, and its started event re-registers the application
            // through StartWiCenterAPI.
            WiCenterService.WiCenterServiceStartedEvent += WiCenterService_WiCenterServiceStartedEvent;
            WiCenterService.StartServiceWatch();
            HandleServiceDownState(true);
        }

        /// <summary>
        /// This method handles the event thrown by the WiCenterService class.
        /// </summary>
        /// <param name="sender">The object that fired the event.</param>
        /// <param name="e">Empty event args.</param>
        void WiCenterService_WiCenterServiceStartedEvent(object sender, EventArgs e)
        {
            try
            {
                // Unsubscribe first so the handler runs once per service loss; the next loss
                // subscribes it again.
                WiCenterService.WiCenterServiceStartedEvent -= WiCenterService_WiCenterServiceStartedEvent;
                //manually register this sample 
                StartWiCenterAPI();
                IntPtr hWnd;
                // "#32770" is the standard Windows dialog class, and the title matches the one
                // passed to MessageBox.Show in HandleServiceDownState, so this finds the
                // service-lost box if it is still open.
                hWnd = User32.FindWindow("#32770", CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.Messagebox_ServiceLost_Title, CompactWusbStrings.Application_Name));
                if (Kernel32.IsHandleValid(hWnd))
                {
                    // Ending the dialog with 0 makes MessageBox.Show return DialogResult.None (0),
                    // not OK, so the box closes without ShutdownApplication being called.
                    User32.EndDialog(hWnd, IntPtr.Zero);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }            
        }

        /// <summary>
        /// This method is called by the WinInformationClient object when it fires an event of type ApplicationUnregisteredEvent.
        /// *Note - that this event can be fired from a thread other than the GUI thread. The WiCenterAPI instance has the
        /// Synchronizer property that allows the user to handle cross-thread access.
        /// </summary>
        /// <param name="sender">The object that fired the event.</param>
        /// <param name="e">Empty event args.</param>
        void WiCenterAPI_ApplicationUnregisteredEvent(object sender, EventArgs e)
        {
            Logging.Add("MainForm.WiCenterAPI_ApplicationUnregisteredEvent", MessageLevel.ErrorDbg);
            // Handlers are removed on the calling thread before marshalling, so the second run on
            // the UI thread removes nothing and only clears the lists; -= on a handler that is not
            // subscribed does nothing.
            WiCenterAPI.ApplicationRegisteredEvent -= WiCenterAPI_ApplicationRegisteredEvent;
            WiCenterAPI.ApplicationUnregisteredEvent -= WiCenterAPI_ApplicationUnregisteredEvent;
            WiCenterAPI.ServiceConnectionLostEvent -= WiCenterAPI_ServiceConnectionLostEvent;
            
            // Cleared at once so the tray icon stops tracking a device that belongs to the lost
            // registration.
            _watchDevice = null;
            if (this.InvokeRequired)
            {
                Invoke(new EventHandler(WiCenterAPI_ApplicationUnregisteredEvent), sender, e);
            }
            else
            {
                // we are no longer connected to the API, so simply clear data structure
                ClearWiCenterAPIRelatedControls();
            }
        }

        /// <summary>
        /// This method does not need to be thread safe because it is guaranteed to run in the thread that runs the form's Application.Run().
        /// Gets a list of the connected devices as well as a list of local host devices and adds them to the device list.
        /// </summary>
        /// <param name="sender">The object that fired the event.</param>
        /// <param name="e">Empty event args.</param>
        void WiCenterAPI_ApplicationRegisteredEvent(object sender, EventArgs e)
        {
            // While _starting is true, HandleRemoteDevice fills its lists without raising connect
            // or detected-monitor notices for devices that were already present.
            _starting = true;
            try
            {
                // no need to specify the notification context since the API's Synchronizer was assigned.  The API will make
                // sure to place the method invokation on the correct thread - in this case the main form's gui thread.
                UltrawidebandAPI.Manager.WirelessProtocols.OnListItemCachedPropertyUpdate += WirelessProtocols_OnListItemCachedPropertyUpdate;
                UltrawidebandAPI.Manager.WirelessProtocols.ListUpdated += WirelessProtocols_ListUpdated;

                UltrawidebandAPI.Manager.AdapterProtocols.ListUpdated += AdapterProtocols_ListUpdated;
                UltrawidebandAPI.Manager.AdapterProtocols.OnListItemCachedPropertyUpdate += AdapterProtocols_OnListItemCachedPropertyUpdate;

                //Disable WiCenter Drive Detection
                UltrawidebandAPI.Manager.DisableDriveDetection = true;
                WiCenterAPI.HardwareManager.UserLocationId = Kernel32.GeoId;
                InitializeDeviceList();
                InitializeHardwareList();
                // Run on a pool thread because the check can wait up to about nine seconds.
                ThreadPool.QueueUserWorkItem(CheckAirplaneModeStateThreaded);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                // Reset in finally so notices resume even if the initial enumeration throws.
                _starting = false;
            }
        }
        void CheckAirplaneModeStateThreaded(object state)
        {
        //Check the air plane mode state down to the hardware and make sure it's not in disable pending if so enable it..
            int timer = 0;
            try
            {
                while (UltrawidebandAPI.Manager.AirplaneModeState == AirplaneMode.EnablePending)
                {
                    //Check no more than nine seconds at a time
                    if ((timer += 10) > 9000 || _closing)
                    {
                        break;
                    }
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                //Disable Air Plane Mode
                if (UltrawidebandAPI.Manager.AirplaneModeState == AirplaneMode.DisablePending)
                {
                    // Only a pending disable is completed here; any other state left after the
                    // wait is not changed.
                    UltrawidebandAPI.Manager.DisableAirplaneMode();
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
         }

        private void AdapterProtocols_OnListItemCachedPropertyUpdate(object sender, PropertyUpdateEventArgs e)
        {
            if (e.PropertyIdentifier is WirelessUsbAdapterProtocol.WirelessUsbAdapterProtocolProperty)
            {
                WirelessUsbAdapterProtocol.WirelessUsbAdapterProtocolProperty property = (WirelessUsbAdapterProtocol.WirelessUsbAdapterProtocolProperty)e.PropertyIdentifier;
                switch (property)
                {
                    case WirelessUsbAdapterProtocol.WirelessUsbAdapterProtocolProperty.Error:
                        CheckAdapterError(sender as WirelessUsbAdapterProtocol, (WirelessUsbAdapterProtocolError)e.PropertyValue);
                        break;
                    default:
                        break;
                }
            }
            else if (e.PropertyIdentifier is AdapterProtocol.Properties)
            {
                AdapterProtocol.Properties property = (AdapterProtocol.Properties)e.PropertyIdentifier;
                switch (property)
                {
                    case AdapterProtocol.Properties.IsPresent:
                    case AdapterProtocol.Properties.InitializationState:
                        // Presence and initialization decide whether a host is active, so either
                        // change re-runs HandleLocalHardware.
                        HandleLocalHardware(sender as WirelessUsbAdapterProtocol);
                        break;
                }
            }
        }

        private void AdapterProtocols_ListUpdated(object sender, ReplicatedList<AdapterProtocol>.ReplicatedListUpdatedEventArgs e)
        {
            HandleLocalHardware(e.Item as WirelessUsbAdapterProtocol);
        }

        /// <summary>
        /// Called by the UltraWidebandAPI when the wirless protocols list is updated.
        /// </summary>
        /// <param name="sender">The UltrawidebandAPI.</param>
        /// <param name="e">The change information.</param>
        void WirelessProtocols_ListUpdated(object sender, ReplicatedList<WirelessProtocol>.ReplicatedListUpdatedEventArgs e)
        {
            HandleRemoteDevice(e.Item as WirelessUsbRemoteRadio);
        }

        /// <summary>
        /// Called by the UltraWidebandAPI when the property of a wireless protocol is updated.
        /// </summary>
        /// <param name="sender">The wireless protocol raising the event.</param>
        /// <param name="e">The property change information.</param>
        void WirelessProtocols_OnListItemCachedPropertyUpdate(object sender, PropertyUpdateEventArgs e)
        {
            WirelessUsbRemoteRadio remoteDevice = sender as WirelessUsbRemoteRadio;
            try
            {
                if (e.PropertyIdentifier is WirelessProtocol.Properties)
                {
                    WirelessProtocol.Properties property = (WirelessProtocol.Properties)e.PropertyIdentifier;
                    switch (property)
                    {
                        case WirelessProtocol.Properties.ConnectionState:
                        case WirelessProtocol.Properties.Name:
                        case WirelessProtocol.Properties.LastError:
                            if (remoteDevice != null)
                            {
                                HandleRemoteDevice(remoteDevice);
                            }
                            break;
                        case WirelessProtocol.Properties.Signal:
                            // Signal changes refresh the icon only for the watched device; other
                            // devices do not change the tray.
                            if (_watchDevice == remoteDevice)
                            {
                                UpdateNotifyIcon();
                            }
                            break;
                    }
                    if (property == WirelessProtocol.Properties.Signal && _watchDevice == remoteDevice)
                    {
                        UpdateNotifyIcon();
                    }
                }
                else if (e.PropertyIdentifier is WirelessUsbRemoteRadio.WirelessUsbRemoteRadioProperty)
                {
                    WirelessUsbRemoteRadio.WirelessUsbRemoteRadioProperty property = (WirelessUsbRemoteRadio.WirelessUsbRemoteRadioProperty)e.PropertyIdentifier;
                    switch (property)
                    {
                        case WirelessUsbRemoteRadio.WirelessUsbRemoteRadioProperty.Error:
                            // Any error change re-runs the listing rules, because error devices
                            // are listed regardless of state.
                            HandleRemoteDeviceError(remoteDevice, (WirelessUsbRemoteRadioError)e.PropertyValue);
                            HandleRemoteDevice(remoteDevice);
                            break;
                        case WirelessUsbRemoteRadio.WirelessUsbRemoteRadioProperty.IsDefault:
                            HandleRemoteDevice(remoteDevice);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        void adapterRadio_OnCachedPropertyUpdate(object sender, PropertyUpdateEventArgs e)
        {
            try
            {
                UpdateLocalHostState();
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        #endregion
        #region About Menu Methods
        private void informationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                using (WindowsSkin.QuavilorAboutDialog aboutDialog = new WindowsSkin.QuavilorAboutDialog())
                {
                    // When the form is minimized there is no visible parent, so the dialog is
                    // centered on the screen.
                    if (WindowState == FormWindowState.Minimized)
                    {
                        aboutDialog.StartPosition = FormStartPosition.CenterScreen;
                    }
                    else
                    {
                        aboutDialog.StartPosition = FormStartPosition.CenterParent;
                    }
                    aboutDialog.TopMost = true;
                    aboutDialog.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        #endregion

        private void tsbHost_DropDownOpening(object sender, EventArgs e)
        {
            WirelessUsbAdapterProtocol activeHost = null;
            bool started = false;
            UltrawidebandRadio adapterRadio = null;
            try
            {
                lock (_activeHosts)
                {
                    if (_activeHosts.Count > 0)
                    {
                        activeHost = _activeHosts[0];
                    }
                }
                if (activeHost != null)
                {
                    adapterRadio = activeHost.ParentRadio as UltrawidebandRadio;
                    if (adapterRadio != null)
                    {
                        // The channel menu is enabled only while the host beacons, using the same
                        // test as the status text.
                        started = activeHost.InitializationState == AdapterProtocolInitializationState.Success && adapterRadio.BeaconState == BeaconState.Beaconing;
                    }
                }
                channelXToolStripMenuItem.Enabled = started;
                // Device details need a selected device.
                deviceDetailsToolStripMenuItem.Enabled = lvDevices.SelectedItem != null;

            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        #region channelXToolStripMenuItem methods
        private void channelXToolStripMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            WirelessUsbAdapterProtocol activeHost = null;
            UltrawidebandRadio adapterRadio = null;
            UwbPhyChannels manualChannel;
            bool autoSelect = false;
            try
            {
                lock (_activeHosts)
                {
                    if (_activeHosts.Count > 0)
                    {
                        activeHost = _activeHosts[0];
                    }
                }
                if (activeHost != null)
                {
                    adapterRadio = activeHost.ParentRadio as UltrawidebandRadio;
                    if (adapterRadio != null)
                    {
                        autoSelect = adapterRadio.AutomaticPhyChannelSelection;
                        manualChannel = adapterRadio.ManualChannel;
                        // The check marks are reset from the radio's state each time the menu
                        // opens, so changes made elsewhere show up.
                        foreach (ToolStripMenuItem item in channelXToolStripMenuItem.DropDownItems)
                        {
                            if (autoSelect)
                            {
                                // Under automatic selection only the automatic item (no Tag) is
                                // checked.
                                item.Checked = item.Tag == null;
                            }
                            else
                            {
                                item.Checked = item.Tag != null && (UwbPhyChannels)item.Tag == manualChannel;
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


    }
}
