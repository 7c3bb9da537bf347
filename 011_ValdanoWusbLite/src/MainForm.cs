/*
 * Main window of a tray-resident manager for Wireless USB host radios and the remote devices
 * paired with them, built on the WiCenterAPI service and its UltrawidebandAPI.Manager. OnLoad asks
 * the service to register this application. The registered event then subscribes to the manager's
 * list, property and association events, fills the Known Devices and Radios lists and loads
 * settings. The service-lost and unregistered events clear that state again and watch for the
 * service to return. Device and adapter updates all pass through HandleRemoteDevice and
 * HandleLocalHardware, which keep the connected-device list, the watched device and the tray icon
 * in step, and closing the window hides it to the tray unless a shutdown is under way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Valdano.Controls;
using Valdano.Utility.Log;
using Valdano.Wireless.API;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.Classes.WirelessUsb;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.WusbLite.Properties;
using Valdano.WusbLite.WindowsSkin;
using Valdano.Wireless.Core;
using System.Management;
using Valdano.Utility.Helpers;
using Valdano.Utility.WindowsAPI;
using Valdano.Utility.ResourceManagement;
using ManagedIcon = Valdano.Utility.ResourceManagement.ManagedIcon;
using Valdano.Replication;

namespace Valdano.WusbLite
{
  public partial class MainForm : Form
  {
    #region Field Members
    /// <summary>
    /// Remote devices that are Connecting or Connected, as tracked by HandleRemoteDevice. Its count
    /// becomes the first tooltip line, and it supplies the fallback watched device. Code locks the
    /// list on itself when it touches it. Dispose sets it to null, so readers check for null first.
    /// </summary>
    private List<WirelessProtocol> _connectedDevices = new List<WirelessProtocol>();
    /// <summary>
    /// Locked on itself like _connectedDevices. Its count becomes the second line of the tray
    /// tooltip, and ClearWiCenterAPIRelatedControls empties it along with the other service state.
    /// </summary>
    private List<WirelessUsbRemoteRadio> _connectableDevices = new List<WirelessUsbRemoteRadio>();
    /// <summary>
    /// True only while WiCenterAPI_ApplicationRegisteredEvent replays the devices the manager
    /// already knows. Devices found already connected at registration therefore raise no connect
    /// notification.
    /// </summary>
    private bool _starting;
    /// <summary>
    /// Set once, by ShutdownApplication. It lets OnFormClosing really close instead of hiding to
    /// the tray, and it makes EnableDisableControls, HandleServiceDownState and
    /// ShowAndRemoveSystemTray return without doing anything.
    /// </summary>
    private bool _shutdown;
    /// <summary>
    /// Raised only while LoadSettings copies stored settings into the controls, and cleared in its
    /// finally block.
    /// </summary>
    private bool _updatingControls;
    /// <summary>
    /// Toggled with Ctrl+H on the Radios tab. When true, adapters that are absent or not enabled
    /// are still listed, in red, and the Apply button and channel combo stay enabled.
    /// </summary>
    private bool _displayNonPresentHardware;
    /// <summary>
    /// Image lease taken in InitializeFormControls and released in Dispose.
    /// </summary>
    private ImageLease _errorImg;
    /// <summary>
    /// Serializes the find-or-create and dispose of DeviceListView items in HandleRemoteDevice, so
    /// two updates for one device cannot create two items.
    /// </summary>
    private readonly object _createDeviceLock = new object();
    /// <summary>
    /// Serializes the find, add and remove of lvRadios rows in HandleLocalHardware.
    /// </summary>
    private readonly object _createHardwareLock = new object();
    /// <summary>
    /// Backing field for SelectedRadio. Assign it through the property so the Apply button is
    /// re-evaluated.
    /// </summary>
    private UltrawidebandRadio _selectedRadio;
    /// <summary>
    /// Backing field for SelectedProtocol. Assign it through the property so the radio panel is
    /// rebuilt.
    /// </summary>
    private WirelessUsbAdapterProtocol _selectedProtocol;
    /// <summary>
    /// True from the moment the service-lost message box is queued until it closes, so a second
    /// loss report does not stack another box.
    /// </summary>
    private bool _serviceDownMBOpen;
    /// <summary>
    /// The remote device the tray icon follows. It is the first device to connect, or a default
    /// device when that one connects. When it disconnects, the oldest remaining connected device
    /// takes over, or none if the list is empty.
    /// </summary>
    private WirelessUsbRemoteRadio _watchDevice;
    /// <summary>
    /// The icon currently shown by the form and the tray. UpdateNotifyIcon keeps it so it can
    /// dispose it once a replacement is in place.
    /// </summary>
    private ManagedIcon _notifyIcon;
    #endregion
    #region Constructor/Destructor

    /// <summary>
    /// Initializes a new instance of the <see cref="MainForm"/> class.
    /// </summary>
    public MainForm()
    {
      // The image helper starts before InitializeComponent because InitializeFormControls, called
      // below, takes the switch images and the error image from it.
      CompactWusbImagesHelper.Start(this);
      InitializeComponent();
      
      // From here on each Settings.Default.Save raises SettingsSaving and each reload raises
      // SettingsLoaded, and both re-run LoadSettings. A change written by any menu or checkbox
      // handler therefore reaches the controls through this path.
      Settings.Default.SettingsLoaded += Default_SettingsLoaded;
      Settings.Default.SettingsSaving += Default_SettingsSaving;
      // Must follow InitializeComponent: it replaces the designer's bracketed placeholder texts
      // and sets up images, the tray icon and the notification handler on controls that must
      // already exist.
      InitializeFormControls();

    }


    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Cleared through the setters, protocol first. With no protocol,
        // UpdateHardwareDeviceProperties blanks the property labels without reading the radio.
        SelectedProtocol = null;
        SelectedRadio = null;
        if (_connectedDevices != null)
          lock (_connectedDevices)
          {
            // After this the list is null. UpdateNotifyIcon, HandleRemoteDevice and
            // ClearWiCenterAPIRelatedControls check for null before locking it.
            _connectedDevices.Clear();
            _connectedDevices = null;
          }

        if (_errorImg != null)
          _errorImg.Dispose();
        _errorImg = null;

        _watchDevice = null;
      }

      // Disposes the designer's container, which owns the context menus, the tray icon and the
      // timer.
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      
      base.Dispose(disposing);

    }

    #endregion
    #region Other Correlating Methods  

    /// <summary>
    /// Assigning a different adapter protocol runs UpdateHardwareDeviceProperties(true), which
    /// refills the channel combo and the labels. Assigning the same value does nothing. That update
    /// reads SelectedRadio, so set the radio before the protocol.
    /// </summary>
    private WirelessUsbAdapterProtocol SelectedProtocol
    {
      get { return _selectedProtocol; }
      set
      {
        if (_selectedProtocol != value)
        {
          _selectedProtocol = value;
          UpdateHardwareDeviceProperties(true);
        }
      }
    }

    /// <summary>
    /// Assigning a different radio only re-evaluates the Apply button. The property panel is
    /// refreshed by the SelectedProtocol setter, not here.
    /// </summary>
    private UltrawidebandRadio SelectedRadio
    {
      get { return _selectedRadio; }
      set
      {
        if (_selectedRadio != value)
        {
          _selectedRadio = value;
          EnableDisableControls();
        }
      }
    }

    /// <summary>
    /// Initializes the first run settings.
    /// </summary>
    void InitializeFirstRunSettings()
    {
    }

    /// <summary>
    /// Loads the settings.
    /// </summary>
    void LoadSettings()
    {
      // Copies stored settings and the manager's friendly name into the controls. It runs at
      // registration and again on every settings save or load. View and sort menu clicks only
      // write Settings and save, so they take visible effect here. Re-applying a checkbox's
      // current value raises no CheckedChanged, so the saving handlers do not loop.
      try
      {
        _updatingControls = true;

        if( WiCenterAPI.ApplicationRegistered )
        {
          // Setting Text raises tbFriendlyName_TextChanged, which writes the same name back to the
          // manager.
          tbFriendlyName.Text = UltrawidebandAPI.Manager.MasterFriendlyName;
        }

        connectionOptionsUserControl1.LoadSettings();

        cbShowNotIcon.Checked = Settings.Default.UseSystemTray;
        cbShowMinimizeWarning.Checked = Settings.Default.ShowMinimizeDialog;
        cbShowConnNots.Checked = Settings.Default.ShowConnectNots;
        cbShowDiscNots.Checked = Settings.Default.ShowDisconnectNots;
        cbNotConnectReq.Checked = Settings.Default.ShowConnReqNots;

        // One view item is checked to match the stored view. A stored view other than these three
        // leaves none checked.
        detailsToolStripMenuItem.Checked = Settings.Default.DeviceView == View.Details;
        tileToolStripMenuItem.Checked = Settings.Default.DeviceView == View.Tile;
        largeIconsToolStripMenuItem.Checked = Settings.Default.DeviceView == View.LargeIcon;

        ascendingToolStripMenuItem.Checked = Settings.Default.DeviceAscending;
        // The two sort items are checked from the stored sort key, and the ascending item from the
        // stored direction.
        lastConnectedToolStripMenuItem.Checked = Settings.Default.DeviceSortBy == SortBy.LastConnected;
        nameToolStripMenuItem.Checked = Settings.Default.DeviceSortBy == SortBy.Name;

        // BeginUpdate and EndUpdate wrap the view and sort change, so the owner-drawn list
        // repaints once, after the new sorting method is in place.
        lvDevices.BeginUpdate();
        lvDevices.View = Settings.Default.DeviceView;
        lvDevices.HideSelection = false;
        // The list's own label edit stays off: DeviceListView cancels it for its own rename box,
        // and Mono's list, ending a cancelled edit, loses the clicked item and throws.
        lvDevices.LabelEdit = false;
        lvDevices.UpdateSortingMethod(Settings.Default.DeviceSortBy, Settings.Default.DeviceAscending);
        lvDevices.EndUpdate();
        lvDevices.Update();

      }
      catch( Exception ex )
      {
        // A failure skips the remaining assignments in this call and is logged; the finally block
        // still clears _updatingControls.
        Logging.Add(ex);
      }
      finally
      {
        _updatingControls = false;
      }
    }

    /// <summary>
    /// Updates the state of the airplane mode.
    /// </summary>
    void UpdateAirplaneModeState()
    {
      // The icon is refreshed first because airplane mode Enabled selects its own tray icon.
      // Without registration, the switch and the tray item are disabled and the label is hidden.
      UpdateNotifyIcon();
      if( !WiCenterAPI.ApplicationRegistered )
      {
        pnAirplaneMode.Enabled = false;
        lbAirplaneMode.Visible = false;
        airplaneModeSwitchToolStripMenuItem.Enabled = false;
        return;
      }

      // Airplane mode Disabled turns the switch On, checks the tray item and uses the string keyed
      // AirplaneMode_Enabled. Enabled turns the switch Off, unchecks the item and uses the
      // Disabled string.
      if( UltrawidebandAPI.Manager.AirplaneModeState == AirplaneMode.Disabled )
      {
        lbAirplaneMode.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Radios_AirplaneMode_Enabled);
        pnAirplaneMode.On = true;
        pnAirplaneMode.Enabled = true;
        airplaneModeSwitchToolStripMenuItem.Enabled = true;
        airplaneModeSwitchToolStripMenuItem.Checked = true;
      }
      else if( UltrawidebandAPI.Manager.AirplaneModeState == AirplaneMode.Enabled )
      {
        lbAirplaneMode.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Radios_AirplaneMode_Disabled);
        pnAirplaneMode.On = false;
        pnAirplaneMode.Enabled = true;
        airplaneModeSwitchToolStripMenuItem.Enabled = true;
        airplaneModeSwitchToolStripMenuItem.Checked = false;
      }
      else if( UltrawidebandAPI.Manager.AirplaneModeState == AirplaneMode.Enabling ||
              UltrawidebandAPI.Manager.AirplaneModeState == AirplaneMode.Disabling )
      {
        // During Enabling or Disabling, the switch and the tray item are disabled so no second
        // change can be requested. A later AirplaneModeState update that lands in a settled state
        // enables them again. Any other state leaves the controls as they were.
        lbAirplaneMode.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Radios_AirplaneMode_Transition);
        pnAirplaneMode.Enabled = false;
        airplaneModeSwitchToolStripMenuItem.Enabled = false;
      }
    }

    /// <summary>
    /// Enables the disable controls.
    /// </summary>
    void EnableDisableControls()
    {
      // Decides whether Apply is enabled by comparing the selected adapter's radio with the
      // channel combo. The settings count as changed when the radio is disabled, when the
      // automatic flag differs, or when manual selection names a channel other than
      // radio.ManualChannel. Example: a radio on manual channel X with the combo on channel Y
      // gives true. The combo on Automatic while the radio is already automatic gives false.
      if( _shutdown )
        return;

      WirelessUsbAdapterProtocol adap = null;
      UltrawidebandRadio radio = null;
      UwbPhyChannels userRequestedChannel = 0;
      bool somethingChanged = false;

      if( lvRadios.SelectedItems.Count > 0 )
      {
        adap = lvRadios.SelectedItems[0].Tag as WirelessUsbAdapterProtocol;
        if( adap != null )
        {
          radio = adap.ParentRadio as UltrawidebandRadio;
          // A radio that refuses operations, or a row with no adapter in its Tag, leaves
          // somethingChanged false.
          if( radio != null && radio.RadioOperationsAllowed )
          {
            if( radio.RadioEnabled == false )
              somethingChanged = true;

            if( cbChannelOptions.SelectedItem != null )
            {
              // With nothing selected in the combo, the channel comparison is skipped and only the
              // disabled-radio check counts.
              bool automaticChannelSelection = GetSelectedChannel(out userRequestedChannel);

              if( automaticChannelSelection != radio.AutomaticPhyChannelSelection )
                somethingChanged = true;

              else if( !automaticChannelSelection &&
                      userRequestedChannel != radio.ManualChannel )
                somethingChanged = true;
            }
          }
        }
      }

      // The Ctrl+H display of non-present hardware forces Apply on, whatever the comparison found.
      btSaveRadioProperties.Enabled = somethingChanged ||
                                      _displayNonPresentHardware;
    }

    /// <summary>
    /// Initializes the form controls.
    /// </summary>
    void InitializeFormControls()
    {
      // Strings are localized before the tray icon is built, so niMinimizeIcon gets the localized
      // tooltip name. The last two calls run with nothing selected yet, so the radio panel starts
      // disabled and Apply depends only on the non-present toggle.
      InitializeStrings();
      _errorImg = CompactWusbImagesHelper.GetImage(CompactWusbImages.Error);

      // The switch gets one image for each of its four states: On, Off, Hot and Disabled.
      pnAirplaneMode.SetStateImage(TwoStateButton.TwoStateButtonState.On, CompactWusbImagesHelper.GetImage(CompactWusbImages.OnIcon));
      pnAirplaneMode.SetStateImage(TwoStateButton.TwoStateButtonState.Off, CompactWusbImagesHelper.GetImage(CompactWusbImages.OffIcon));
      pnAirplaneMode.SetStateImage(TwoStateButton.TwoStateButtonState.Hot, CompactWusbImagesHelper.GetImage(CompactWusbImages.OnOffIcon));
      pnAirplaneMode.SetStateImage(TwoStateButton.TwoStateButtonState.Disabled, CompactWusbImagesHelper.GetImage(CompactWusbImages.OffOnDisabledIcon));
      // Overrides the designer's ScaleSize of 1.
      pnAirplaneMode.ScaleSize = .85F;

      UpdateNotifyIcon();
      NotificationHandler.Start(niMinimizeIcon, this);

      // With no protocol selected, this blanks the radio labels and disables the properties group.
      UpdateHardwareDeviceProperties(false);
      EnableDisableControls();
    }

    private void InitializeStrings()
    {
      // Replaces each designer placeholder, the bracketed texts, with a string from the localized
      // string helper. GetStringFormatted is passed other string keys, such as Application_Name,
      // as its arguments.
      Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Application_Name);
      niMinimizeIcon.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Application_Name);
      shutdownToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Application_NotifyIcon_Menu_Shutdown);
      airplaneModeSwitchToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Application_NotifyIcon_Menu_AirplaneMode);
      toolStripMenuItem1.Text = CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.Application_NotifyIcon_Menu_Open,
                                                                            CompactWusbStrings.Application_Name);

      removeToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_Remove);
      disconnectToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_Disconnect);
      allowAutoConnectionToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_AllowAutoConnect);
      deviceDetailsToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_DeviceDetails);
      renameToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_Rename);
      firmwareToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_DeviceFirmware);
      isDefaultToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_IsDefault);

      viewToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_View);
      largeIconsToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_LargeIcons);
      detailsToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_Details);
      tileToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_Tiles);

      sortByToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_SortBy);
      nameToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_SortBy_Name);
      lastConnectedToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_SortBy_LastConnected);
      ascendingToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_SortBy_Ascending);

      columnHeader1.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_Collumn_Name);
      columnHeader2.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_Collumn_DeviecType);
      columnHeader3.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_Collumn_Connection);
      columnHeader4.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_Collumn_LastConnected);

      // The link text is the localized About string and the application name joined by a space.
      llNewDevicesTab.Text = string.Format("{0} {1}", CompactWusbStringsHelper.GetString(CompactWusbStrings.Application_MainMenu_Help_About),
        CompactWusbStringsHelper.GetString(CompactWusbStrings.Application_Name));
      cbShowNotIcon.Text = CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.Tab_Options_Checkbox_NotIcon,
                                                                       CompactWusbStrings.Application_Name);
      gbFriendlyName.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Options_GroupBox_FriendlyName);
      btRestoreWusbDefaultOptions.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Options_Button_RestoreDefaults);
      gbNotifications.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Options_GroupBox_Notifications);
      gbNotificationArea.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Options_GroupBox_NotificationArea);
      cbShowConnNots.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Options_Checkbox_Notification_Connections);
      cbShowDiscNots.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Options_Checkbox_Notification_Disconnects);
      cbNotConnectReq.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Options_Checkbox_Notification_ConnRequests);
      cbShowMinimizeWarning.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Options_Checkbox_ShowNotDialog);

      chHardwareName.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Radios_Collum_HardwareName);
      chHardwareType.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Radios_Collum_HardwareType);
      gbDeviceProperties.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Radios_GroupBox_DeviceProperties);
      gbAirplaneMode.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Radios_GroupBox_AirplaneMode);

      // Each title label is the Symbols_ColonAfter format applied to that label's own string.
      lbManufacturerTitle.Text = CompactWusbStringsHelper.GetStringFormatted
        (CompactWusbStrings.Symbols_ColonAfter, 
        CompactWusbStrings.Tab_Radios_Label_Manufacturer);

      lbDeviceStatusTitle.Text = CompactWusbStringsHelper.GetStringFormatted
        (CompactWusbStrings.Symbols_ColonAfter, 
        CompactWusbStrings.Tab_Radios_Label_DeviceStatus);

      lbChannelReqTitle.Text = CompactWusbStringsHelper.GetStringFormatted
        (CompactWusbStrings.Symbols_ColonAfter, 
        CompactWusbStrings.Tab_Radios_Label_ChannelRequest);

      lbCurrentChannelTitle.Text = CompactWusbStringsHelper.GetStringFormatted
        (CompactWusbStrings.Symbols_ColonAfter,
         CompactWusbStrings.Tab_Radios_Label_CurrentChannel);

      btSaveRadioProperties.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Application_Button_Apply);
      firmwareDetailsToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Radios_Menu_Updatefirmware);
      btAdvancedOptions.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Radios_Button_AdvancedFeatures);
      performanceMonitorToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Radios_Menu_PerformanceMonitor);
      // The host and device menus both have a performance monitor item, and both get the same
      // string.
      performanceMonitorToolStripMenuItem1.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Radios_Menu_PerformanceMonitor);
      tabDevices.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_Text);
      tabRadios.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Radios_Text);
      // This text is a fixed literal, not a localized string. The item stays hidden unless
      // cmsDevice_Opening shows it while Ctrl is held.
      remoteBootSelectToolStripMenuItem.Text = "Wireless Admin Select";
    }

    /// <summary>
    /// Clears the controls related to WiCenterAPI
    /// </summary>
    void ClearWiCenterAPIRelatedControls()
    {
      // Drops everything tied to the service connection so nothing refers to objects from a lost
      // connection: list items, the selection, the tracked device lists and the bandwidth tracker.
      // The service-lost and unregistered handlers call it.
      try
      {
        lvDevices.ClearItems(false);

        try
        {
          // Loops over a copy of the items, because removing from lvRadios.Items while enumerating
          // it directly would break the loop. Tag is cleared first so no row keeps its adapter.
          // Any exception in this loop is swallowed, and clearing continues.
          foreach( ListViewItem lvi in new System.Collections.ArrayList(lvRadios.Items) )
          {
            lvi.Tag = null;
            if( lvRadios.Items.Contains(lvi) )
              lvRadios.Items.Remove(lvi);
          }
        }
        catch( Exception )
        {
        }

        // Protocol first, then radio, as in Dispose. Both setters refresh the controls that depend
        // on them.
        SelectedProtocol = null;
        SelectedRadio = null;
        if( _connectedDevices != null )
        {
          lock( _connectedDevices )
          {
            _connectedDevices.Clear();
          }
        }
        if( _connectableDevices != null )
        {
          lock( _connectableDevices )
          {
            _connectableDevices.Clear();
          }
        }

        // Connection options are refreshed after the lists are emptied, so they no longer show the
        // lost adapters.
        connectionOptionsUserControl1.UpdateControls();

        BandwidthTracker.Stop();
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    /// <summary>
    /// Handles the state of the service down.
    /// </summary>
    /// <param name="serviceDownKnown">if set to <c>true</c> [service down known].</param>
    private void HandleServiceDownState(bool serviceDownKnown)
    {
      // Shows a single service-lost message box when the loss is known or registration is gone,
      // and choosing OK shuts the application down. Open dialogs are closed first. It does nothing
      // during shutdown, and the box is skipped while the window is minimized or another box is
      // already queued or open.
      if( _shutdown || Environment.HasShutdownStarted )
        return;

      try
      {
        if( serviceDownKnown || !WiCenterAPI.ApplicationRegistered )
        {
          DialogFormHelper.CloseActiveDialogs();

          if( WindowState != FormWindowState.Minimized && !_serviceDownMBOpen )
          {
            _serviceDownMBOpen = true;
            // BeginInvoke defers the modal box to a later message, so the caller, such as the
            // service-lost handler, returns first instead of blocking inside it. If
            // WiCenterService_WiCenterServiceStartedEvent ends the box, Show returns something
            // other than OK and the application stays open.
            BeginInvoke(new AnonymousDelegate(() =>
                                              {
                                                var res = MessageBox.Show
                                                  (this,
                                                   CompactWusbStringsHelper.GetStringFormatted
                                                     (CompactWusbStrings.Messagebox_ServiceLost_Body, CompactWusbStrings.Application_Name),
                                                   CompactWusbStringsHelper.GetStringFormatted
                                                     (CompactWusbStrings.Messagebox_ServiceLost_Title, CompactWusbStrings.Application_Name),
                                                   MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                _serviceDownMBOpen = false;
                                                if( res == DialogResult.OK )
                                                {
                                                  ShutdownApplication();
                                                }
                                              }));
          }
        }
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    #endregion

    #region WiCenterAPI

    void StartWiCenterAPI()
    {
      try
      {
        // Handlers are removed before they are added, so calling this again after a service
        // restart leaves one subscription of each. Registration uses a new Guid on every call. A
        // result other than Success is logged as fatal and nothing more is done. A successful
        // registration continues in WiCenterAPI_ApplicationRegisteredEvent.
        WiCenterAPI.Synchronizer = this;
        WiCenterAPI.ApplicationRegisteredEvent -= WiCenterAPI_ApplicationRegisteredEvent;
        WiCenterAPI.ApplicationUnregisteredEvent -= WiCenterAPI_ApplicationUnregisteredEvent;
        WiCenterAPI.ServiceConnectionLostEvent -= WiCenterAPI_ServiceConnectionLostEvent;
        WiCenterAPI.ApplicationRegisteredEvent += WiCenterAPI_ApplicationRegisteredEvent;
        WiCenterAPI.ApplicationUnregisteredEvent += WiCenterAPI_ApplicationUnregisteredEvent;
        WiCenterAPI.ServiceConnectionLostEvent += WiCenterAPI_ServiceConnectionLostEvent;

        // Inform WiCenterAPI there are device extensions for it to find
        WiCenterAPI.RegisterClientRadioExtension(typeof(WirelessUsbAdapterProtocol).Assembly);

        if( WiCenterAPI.RegisterApplication(Guid.NewGuid(), Application.ProductName) != RegistrationResult.Success )
        {
          Logging.Add("WiCenterAPI encountered a registration error", MessageLevel.Fatal);
        }
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    void StopWiCenterAPI()
    {
      // Unregisters only when registered; OnFormClosed calls this.
      if( !WiCenterAPI.ApplicationRegistered )
        return;

      try
      {
        WiCenterAPI.UnregisterApplication();
      }
      catch(Exception ex)
      {
        Logging.Add(ex);
      }
    }

    /// <summary>
    /// Initializes the device list.
    /// </summary>
    void InitializeDeviceList()
    {
      // Replays each remote device the manager already knows through the same path live updates
      // use. A device that is already connected, authenticating or in error at registration
      // therefore gets its list item. Its stored error is replayed too, so an earlier
      // friendly-name conflict still raises a notification.
      if( !WiCenterAPI.ApplicationRegistered )
        return;
      try
      {
        foreach( WirelessUsbRemoteRadio remoteDevice in UltrawidebandAPI.Manager.WirelessProtocols.SafeList )
        {
          HandleRemoteDevice(remoteDevice);
          HandleRemoteDeviceError(remoteDevice, remoteDevice.WirelessUsbError);
        }
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }

    }

    /// <summary>
    /// Initializes the hardware list.
    /// </summary>
    void InitializeHardwareList()
    {
      // Passes each adapter protocol to HandleLocalHardware. The Ctrl+H toggle also re-runs it,
      // which then adds or removes the non-present adapters.
      if( !WiCenterAPI.ApplicationRegistered )
        return;
      try
      {
        foreach( WirelessUsbAdapterProtocol adapterProtocol in UltrawidebandAPI.Manager.AdapterProtocols.SafeList )
        {
          HandleLocalHardware(adapterProtocol);
        }
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    private void HandleRemoteDeviceError(WirelessUsbRemoteRadio remoteDevice, WirelessUsbRemoteRadioError lastError)
    {
      // Only a friendly-name conflict raises a notification, with no click handler.
      // HandleRemoteDevice also keeps the list item of a device in that conflict, so the user can
      // still find it.
      if( lastError == WirelessUsbRemoteRadioError.FriendlyNameConflict )
      {
        NotificationHandler.AddNotification(CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_Error_ConnectFailed_Title),
                                            CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_Error_ConnectFailed_Tip),
                                            ToolTipIcon.Warning, NotificationType.Error, 10000, remoteDevice, null);
      }
    }

    /// <summary>
    /// Brings one remote device's list item and connection tracking in line with its current state.
    /// The state is read first, outside the locks. If reading throws, the defaults (Unknown, no
    /// error, not default, not authenticating) make the device look inactive, and its item is
    /// disposed.
    /// </summary>
    private void HandleRemoteDevice(WirelessUsbRemoteRadio remoteDevice)
    {
      if( !WiCenterAPI.ApplicationRegistered )
        return;
      DeviceListViewItem item = null;
      bool isAuthenticating = false;
      WirelessProtocolConnectionState connectionState = 0;
      bool inError = false;
      bool defaultDevice = false;
      bool justAdded = false;
      bool justRemoved = false;

      try
      {
        connectionState = remoteDevice.ConnectionState;
        inError = remoteDevice.WirelessUsbError == WirelessUsbRemoteRadioError.FriendlyNameConflict;
        defaultDevice = remoteDevice.IsDefault;
        isAuthenticating = remoteDevice.AuthenticationState == WirelessRadioAuthentication.Authenticating;
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }

      try
      {
        lock( _createDeviceLock )
        {
          item = lvDevices.FindListViewItem(remoteDevice);

          // An item is kept when the device is authenticating, has a friendly-name conflict, is
          // the default device, or is in any state but Unknown. A device that is none of these has
          // its item disposed.
          if( (isAuthenticating || inError) || defaultDevice ||
            (connectionState != WirelessProtocolConnectionState.Unknown) )
          {
            if( item == null )
              item = lvDevices.CreateItem(remoteDevice);
          }
          else
          {
            if( item != null )
              item.Dispose();
          }
        }

        if( _connectedDevices != null )
        {
          lock( _connectedDevices )
          {
            // Connecting and Connected both count as connected. Disconnecting leaves the list as
            // it is, and any other state removes the device. Example: Connected, then
            // Disconnecting, then Disconnected gives the disconnect notification on the
            // Disconnected update, not on Disconnecting.
            if( (connectionState == WirelessProtocolConnectionState.Connecting) ||
              (connectionState == WirelessProtocolConnectionState.Connected) )
            {
              if( !_connectedDevices.Contains(remoteDevice) )
              {
                _connectedDevices.Add(remoteDevice);
                justAdded = true;
                // Connect notifications are skipped during the registration replay, but disconnect
                // notifications are not.
                if( !_starting )
                {
                  NotificationHandler.AddNotification(CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_Connect_Title),
                                                      CompactWusbStringsHelper.GetStringFormatted
                                                        (CompactWusbStrings.Notification_Connect_Tip, remoteDevice.Name), ToolTipIcon.Info,
                                                      NotificationType.Connect, 10000, remoteDevice, DeviceNotificationClickedEventHandler);
                }
              }
            }
            else if( connectionState != WirelessProtocolConnectionState.Disconnecting )
            {
              if( _connectedDevices.Contains(remoteDevice) )
              {
                _connectedDevices.Remove(remoteDevice);
                justRemoved = true;
                NotificationHandler.AddNotification(CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_Disconnect_Title),
                                                    CompactWusbStringsHelper.GetStringFormatted
                                                      (CompactWusbStrings.Notification_Disconnect_Tip, remoteDevice.Name), ToolTipIcon.Info,
                                                    NotificationType.Disconnect, 10000, remoteDevice, DeviceNotificationClickedEventHandler);
              }
            }
          }
        }

        // A newly connected device becomes the watched device if none is watched or if it is the
        // default device. A default device that connects therefore takes the tray icon from any
        // other connected device.
        if( justAdded )
        {
          if( (_watchDevice == null) || remoteDevice.IsDefault )
          {
            _watchDevice = remoteDevice;
            UpdateNotifyIcon();
          }
        }
        else if( justRemoved )
        {
          // When the watched device disconnects, index 0, the longest-held remaining connected
          // device, takes over, or none if the list is empty.
          if( _watchDevice == remoteDevice )
          {
            _watchDevice = null;
            lock( _connectedDevices )
            {
              if( _connectedDevices.Count > 0 )
              {
                _watchDevice = _connectedDevices[0] as WirelessUsbRemoteRadio;
              }
            }
            UpdateNotifyIcon();
          }
        }

      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    /// <summary>
    /// Adds, updates or removes one adapter's row in lvRadios. A row is shown when the adapter is
    /// present and its initialization state is Enabled, or whenever non-present hardware is
    /// displayed. Creating a row subscribes to its radio's property updates, and removing the row
    /// unsubscribes, so the subscription lasts as long as the row.
    /// </summary>
    private void HandleLocalHardware(WirelessUsbAdapterProtocol adapterProtocol)
    {
      if( !WiCenterAPI.ApplicationRegistered )
        return;

      ListViewItem lvi = null;
      ListViewItem activeItem = null;
      UltrawidebandRadio radio = null;

      try
      {
        lock( _createHardwareLock )
        {
          lvi = FindLocalHardware(adapterProtocol);

          if( (adapterProtocol.IsPresent &&
              adapterProtocol.InitializationState == AdapterProtocolInitializationState.Enabled) ||
            _displayNonPresentHardware )
          {
            radio = adapterProtocol.ParentRadio as UltrawidebandRadio;
            if( lvi == null )
            {
              lvi = new ListViewItem(adapterProtocol.SystemDescription);
              lvi.SubItems.Add(CompactWusbStringsHelper.GetString(radio.BusType));
              lvi.Tag = adapterProtocol;
              lvRadios.Items.Add(lvi);
              radio.OnCachedPropertyUpdate += adapterRadio_OnCachedPropertyUpdate;
              // The adapter's stored error is reported once, when its row is first created. Later
              // errors arrive through AdapterProtocols_OnListItemCachedPropertyUpdate.
              CheckAdapterError(adapterProtocol, adapterProtocol.ErrorWirelessUsb);
            }
            else
            {
              lvi.Text = adapterProtocol.SystemDescription;
              lvi.SubItems[1].Text = CompactWusbStringsHelper.GetString(radio.BusType);
            }

            // Red marks an absent adapter that is listed only because of the Ctrl+H toggle.
            lvi.ForeColor = !adapterProtocol.IsPresent && _displayNonPresentHardware ? Color.Red : Color.Black;

            // With no row selected, this row becomes selected. That raises
            // lvRadios_SelectedIndexChanged, which sets SelectedRadio and SelectedProtocol and so
            // fills the panel.
            if( lvRadios.SelectedItems.Count == 0 )
              lvi.Selected = true;

            if( lvRadios.SelectedItems.Count > 0 )
            {
              activeItem = lvRadios.SelectedItems[0];
              // When the updated adapter is the selected one, its labels are refreshed without
              // rebuilding the channel combo.
              if( activeItem.Tag == adapterProtocol )
              {
                UpdateHardwareDeviceProperties(false);
              }
            }
          }
          else
          {
            if( (lvi != null) && lvRadios.Items.Contains(lvi) )
            {
              radio = adapterProtocol.ParentRadio as UltrawidebandRadio;
              radio.OnCachedPropertyUpdate -= adapterRadio_OnCachedPropertyUpdate;
              lvi.Tag = null;
              lvRadios.Items.Remove(lvi);
            }
          }
        }
        // Runs after each add or remove, because the number of rows decides between the enabled
        // and disabled icons.
        UpdateNotifyIcon();
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    /// <summary>
    /// Picks the form and tray icon and builds a two-line tooltip from the connected and
    /// connectable counts. Unregistered, it keeps the enabled icon. Registered, it uses the enabled
    /// icon with at least one radio row and the disabled icon with none, and airplane mode Enabled
    /// overrides both with the airplane icon.
    /// </summary>
    public void UpdateNotifyIcon()
    {
      CompactWusbImages img = CompactWusbImages.WusbEnabledIcon;
      StringBuilder tipText = new StringBuilder();
      int connected = 0;
      ManagedIcon managedIcon = null;
      int connectable = 0;
      try
      {
        if( WiCenterAPI.ApplicationRegistered )
        {
          if( lvRadios.Items.Count > 0 )
            img = CompactWusbImages.WusbEnabledIcon;
          else
            img = CompactWusbImages.WusbDisabledIcon;

          if( UltrawidebandAPI.Manager.AirplaneModeState == AirplaneMode.Enabled )
            img = CompactWusbImages.WusbAirplaneModeEnabledIcon;
        }

        if( _connectedDevices != null )
        {
          lock( _connectedDevices )
          {
            connected = _connectedDevices.Count;
          }
        }
        if( _connectableDevices != null )
        {
          lock( _connectableDevices )
          {
            connectable = _connectableDevices.Count;
          }
        }

        managedIcon = CompactWusbImagesHelper.GetIcon(img);

        // The first line uses the singular string only for exactly one device; 0 and 2 or more use
        // the plural. The second line is fixed English text. Example: counts 2 and 1 give the
        // plural line for 2, then "1 device connectable".
        if( connected == 1 )
          tipText.AppendLine(
                             string.Format(CompactWusbStringsHelper.GetString(CompactWusbStrings.NotifyText_DevicesConnected_singular),
                                           connected));
        else
          tipText.AppendLine(
                             string.Format(CompactWusbStringsHelper.GetString(CompactWusbStrings.NotifyText_DevicesConnected_plural),
                                           connected));
        if( connectable == 1 )
          tipText.Append("1 device connectable");
        else
          tipText.Append($"{connectable} devices connectable");

        // Caps the tooltip at 127 characters. Example: at 130 characters this is Remove(126, 3),
        // which drops indices 126 to 128, so the first 126 characters and the last character
        // remain.
        if( tipText.Length > 127 )
          tipText.Remove(126, tipText.Length - 127);

        // The text goes in through reflection rather than through the NotifyIcon.Text property.
        SetNotifyIconText(niMinimizeIcon, tipText.ToString());
        niMinimizeIcon.Icon = managedIcon.Icon;
        Icon = managedIcon.Icon;

        // The new icon is assigned to the tray and the form before the previous ManagedIcon is
        // disposed, so neither is left showing a disposed icon.
        if( _notifyIcon != null )
        {
          _notifyIcon.Dispose();
        }
        _notifyIcon = managedIcon;
        niMinimizeIcon.Visible = true;

        // DoEvents lets the form and the shell process the change at once. It also runs other
        // queued messages, including event handlers, before this method returns.
        Application.DoEvents();
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    /// <summary>
    /// Writes NotifyIcon's private text field directly. When the private added flag shows the icon
    /// is in the shell, it invokes the private UpdateIcon(true) so the new tooltip appears. This
    /// goes around the Text property's setter; if a member is not found, the exception is logged.
    /// </summary>
    private static void SetNotifyIconText(NotifyIcon ni, string text)
    {
      try
      {
        Type t = typeof(NotifyIcon);
        var hidden = BindingFlags.NonPublic | BindingFlags.Instance;
        t.GetField("text", hidden).SetValue(ni, text);
        if( (bool)t.GetField("added", hidden).GetValue(ni) )
          t.GetMethod("UpdateIcon", hidden).Invoke(ni, new object[] { true });
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    /// <summary>
    /// Matches rows by reference on Tag and returns the first row for this adapter, or null.
    /// </summary>
    private ListViewItem FindLocalHardware(WirelessUsbAdapterProtocol adapterProtocol)
    {
      foreach( ListViewItem lvi in lvRadios.Items )
      {
        if( lvi.Tag == adapterProtocol )
          return lvi;
      }
      return null;
    }

    public void ShutdownApplication()
    {
      try
      {
        // _shutdown is set before Close so OnFormClosing lets the close go through instead of
        // hiding to the tray. The flag also makes a second call do nothing.
        if( !_shutdown )
        {
          _shutdown = true;
          Close();
          Application.Exit();
        }
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    public void HideAndEnterSystemTray()
    {
      try
      {
        // The tray icon is made current and visible before the window disappears, because it is
        // then the only way back. Minimized is set after Hide, and ShowAndRemoveSystemTray later
        // sets Normal when it shows the window.
        UpdateNotifyIcon();
        Hide();
        ReclaimActiveMemory();
        WindowState = FormWindowState.Minimized;
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    /// <summary>
    /// Setting the working-set limits to 300000 and 750000 bytes lets Windows trim the process's
    /// pages while it waits in the tray. A failure here is only logged, at Error level.
    /// </summary>
    private void ReclaimActiveMemory()
    {
      try
      {
        Process p = Process.GetCurrentProcess();
        if( p != null )
        {
          p.MinWorkingSet = new IntPtr(300000);
          p.MaxWorkingSet = new IntPtr(750000);
        }
      }
      catch( Exception ex )
      {
        Logging.Add(ex.Message, MessageLevel.Error);
      }
    }

    public void ShowAndRemoveSystemTray()
    {
      if( _shutdown )
        return;
      try
      {
        // Only a hidden window is shown again and set to Normal; a visible window keeps its state.
        // Turning TopMost on and off around Activate raises the window above others without
        // leaving it always on top. The service check afterwards reports a lost connection once
        // the window is visible.
        if( !Visible )
        {
          UpdateNotifyIcon();
          Show();

          WindowState = FormWindowState.Normal;
        }
        TopMost = true;
        BringToFront();
        Activate();
        Refresh();
        Application.DoEvents();
        HandleServiceDownState(false);
        TopMost = false;
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    /// <summary>
    /// tabPage is 1-based: 1 selects Known Devices and 2 selects Radios. Zero, negative values or
    /// values past TabCount leave the tab as it is, and the window is still brought forward when
    /// forceToFront is true.
    /// </summary>
    public void ShowTabPage(int tabPage, bool forceToFront)
    {
      try
      {
        if( (tabPage > 0) && (tabPage <= tabControl1.TabCount) )
          tabControl1.SelectedIndex = tabPage - 1;
        if( forceToFront )
          ShowAndRemoveSystemTray();
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    /// <summary>
    /// Fills the Host Radio Properties panel from SelectedProtocol and SelectedRadio and sets
    /// visibility by optional feature. With populate true it rebuilds the channel combo from the
    /// radio's supported channels; with false it refreshes only the labels. When a protocol is
    /// selected, SelectedRadio is read as it stands, so callers set the radio before the protocol.
    /// </summary>
    private void UpdateHardwareDeviceProperties(bool populate)
    {
      WirelessUsbAdapterProtocol adapterProtocol = null;
      UltrawidebandRadio radio = null;
      Adapter adapter = null;
      bool adapterAvailable = false;
      string manufacturer = null;
      bool isFirmwareFlashable = false;
      bool shouldAllowFirmwareFucntions = false;
      bool showChannelSelectors = OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.HostChannelChange);

      adapterProtocol = SelectedProtocol;
      radio = SelectedRadio;

      if( adapterProtocol != null )
      {
        adapterAvailable = true;
        adapter = adapterProtocol.ParentAdapter;
        if( adapter != null )
          manufacturer = adapter.Manufacturer;
        isFirmwareFlashable = adapterProtocol.IsFirmwareFlashable &&
                              adapterProtocol.CanFlashFirmware;

        // The advanced options button needs either the host firmware update feature or bandwidth
        // monitoring. The value stays false without a selected protocol, so the button is hidden
        // then.
        shouldAllowFirmwareFucntions = OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.HostFirmwareUpdate) ||
                                       OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.BandwidthMonitoring);


        lbManufacturerText.Text = manufacturer;
        lbDeviceStatusText.Text = string.Empty;

        if( populate )
        {
          // The Automatic entry goes first, with a null Tag. The sort below does not move it,
          // because only the channel list is sorted before being appended.
          cbChannelOptions.Items.Clear();
          cbChannelOptions.Items.Add
            (new ComboboxItemContainer(CompactWusbStringsHelper.GetString(CompactWusbStrings.Wusb_Settings_Automatic_Selection), null));

          ArrayList channels = new ArrayList();
          ComboboxItemContainer selectedChannel = null;
          UwbPhyChannels phyChannels = radio.SupportedChannels;

          foreach( UwbPhyChannels phyChannel in Enum.GetValues(typeof(UwbPhyChannels)) )
          {
            // Flag test: a channel is listed only if all of its bits are in SupportedChannels.
            // Example: with supported bits A|C, a channel with bit A passes and one with bit B
            // fails.
            if( (phyChannel & phyChannels) == phyChannel )
            {
              ComboboxItemContainer item = new ComboboxItemContainer(CompactWusbStringsHelper.GetString(phyChannel), phyChannel);
              channels.Add(item);

              // Only a radio on manual selection preselects its channel. For an automatic radio,
              // index 0 is selected below, so Automatic is what the combo shows.
              if( !radio.AutomaticPhyChannelSelection &&
                 radio.ManualChannel == phyChannel )
                selectedChannel = item;
            }
          }

          channels.Sort();
          cbChannelOptions.Items.AddRange(channels.ToArray());
          if( selectedChannel != null )
            cbChannelOptions.SelectedItem = selectedChannel;
          if( radio.AutomaticPhyChannelSelection )
            cbChannelOptions.SelectedIndex = 0;
        }

        // The radio is enabled and beaconing: it shows as working properly, with its live channel.
        // Enabled but not beaconing shows as changing. Disabled shows as inactive. The last two
        // show the inactive channel text.
        if( radio.RadioEnabled )
        {
          if( radio.BeaconState == BeaconState.Beaconing )
          {
            lbDeviceStatusText.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.LocalHardware_Status_WorkingProperly);
            lbCurrentChannelText.Text = CompactWusbStringsHelper.GetString(radio.Channel);
          }
          else
          {
            lbDeviceStatusText.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.LocalHardware_Status_Changing);
            lbCurrentChannelText.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.LocalHardware_Status_Channel_Inactive);
          }
        }
        else
        {
          lbDeviceStatusText.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.LocalHardware_Status_Inactive);
          lbCurrentChannelText.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.LocalHardware_Status_Channel_Inactive);
        }

        // The non-present display keeps the combo usable even when the radio refuses operations.
        cbChannelOptions.Enabled = radio.RadioOperationsAllowed || _displayNonPresentHardware;
        gbDeviceProperties.Enabled = true;
      }
      else
      {
        lbManufacturerText.Text = string.Empty;
        lbDeviceStatusText.Text = string.Empty;
        cbChannelOptions.Items.Clear();
        lbCurrentChannelText.Text = string.Empty;
        gbDeviceProperties.Enabled = false;
      }
      bool shouldAllowFirmwareDetails = OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.HostFirmwareUpdate);

      // The combo is hidden when no adapter is selected or host channel change is not supported.
      // Its title label depends on the feature alone.
      cbChannelOptions.Visible = !adapterAvailable ? false : showChannelSelectors;
      lbChannelReqTitle.Visible = showChannelSelectors;
      btAdvancedOptions.Visible = shouldAllowFirmwareFucntions;
      btAdvancedOptions.Enabled = shouldAllowFirmwareFucntions;

      // The host firmware item is enabled only when the adapter is flashable and can flash now,
      // and shown only when host firmware update is supported.
      firmwareDetailsToolStripMenuItem.Enabled = isFirmwareFlashable;
      firmwareDetailsToolStripMenuItem.Visible = shouldAllowFirmwareDetails;

      performanceMonitorToolStripMenuItem.Enabled = OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.BandwidthMonitoring);
      performanceMonitorToolStripMenuItem.Visible = OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.BandwidthMonitoring);

      // DoEvents repaints the panel before returning. It also runs any queued messages at this
      // point.
      Application.DoEvents();
    }

    /// <summary>
    /// Flips airplane mode only from a settled state. During Enabling or Disabling the request is
    /// logged and dropped. The outcome reaches the UI later, through
    /// Manager_OnCachedPropertyUpdate.
    /// </summary>
    private void ActionChangeAirplaneModeState()
    {
      if( !WiCenterAPI.ApplicationRegistered )
        return;

      try
      {
        if( UltrawidebandAPI.Manager.AirplaneModeState == AirplaneMode.Disabled )
          UltrawidebandAPI.Manager.EnableAirplaneMode();
        else if( UltrawidebandAPI.Manager.AirplaneModeState == AirplaneMode.Enabled )
          UltrawidebandAPI.Manager.DisableAirplaneMode();
        else
          Logging.Add("Airplane mode was in a transition period, cannot change state", MessageLevel.Warning);
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    /// <summary>
    /// Returns true when the selected entry is Automatic, leaving phyChan at 0. Otherwise it
    /// returns false with phyChan taken from the entry's Tag. Automatic is recognised by comparing
    /// the entry's text with the localized Automatic string. With nothing selected it returns false
    /// and 0.
    /// </summary>
    private bool GetSelectedChannel(out UwbPhyChannels phyChan)
    {
      bool autoChannel = false;
      ComboboxItemContainer selected = null;
      phyChan = 0;
      try
      {
        selected = cbChannelOptions.SelectedItem as ComboboxItemContainer;
        if( selected != null )
        {
          if( selected.Text == CompactWusbStringsHelper.GetString(CompactWusbStrings.Wusb_Settings_Automatic_Selection) )
          {
            autoChannel = true;
          }
          else
          {
            phyChan = (UwbPhyChannels)selected.Tag;
          }
        }
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }

      return autoChannel;
    }

    /// <summary>
    /// Maps three adapter errors to notifications: a failed license check and a failed connect on
    /// boot become warnings, and lost radio control becomes an error. Each passes 25000, where
    /// device notifications pass 10000. None and any other error produce nothing.
    /// </summary>
    private void CheckAdapterError(WirelessUsbAdapterProtocol adapterProtocol, WirelessUsbAdapterProtocolError error)
    {
      if( error == WirelessUsbAdapterProtocolError.None )
        return;

      if( error == WirelessUsbAdapterProtocolError.FailedCheckLicense )
      {
        NotificationHandler.AddNotification(CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_Error_Unauthorized_Title),
                                            CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_Error_Unauthorized_Tip),
                                            ToolTipIcon.Warning, NotificationType.Error, 25000, adapterProtocol, null);
      }
      else if( error == WirelessUsbAdapterProtocolError.FailedConnectOnBoot )
      {
        NotificationHandler.AddNotification(CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_Error_ConnectFailed_Title),
                                            CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_Error_ConnectFailed_Tip),
                                            ToolTipIcon.Warning, NotificationType.Error, 25000, adapterProtocol, null);
      }
      else if( error == WirelessUsbAdapterProtocolError.LostRadioControlEvent )
      {
        NotificationHandler.AddNotification(CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_Error_ChannelConflict_Title),
                                            CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_Error_ChannelConflict_Tip),
                                            ToolTipIcon.Error, NotificationType.Error, 25000, adapterProtocol, null);
      }
    }

    #endregion    

    #region Form Level Members

    internal void SaveSettings()
    {
      // Saving raises SettingsSaving, which runs LoadSettings and so refreshes the controls.
      Settings.Default.Save();
    }

    private void ResetSettingsToDefault()
    {
      // Resets options held by the service too. The friendly name becomes the computer name and
      // cable-based association goes back to Manual, before the local settings revert and are
      // saved. The save then pushes the defaults into the controls through LoadSettings.
      if( WiCenterAPI.ApplicationRegistered )
      {
        UltrawidebandAPI.Manager.MasterFriendlyName = AppInfo.ComputerName;
        UltrawidebandAPI.Manager.CbafStatus = CbafAssociationStatus.Manual;
      }
      Settings.Default.Reset();
      SaveSettings();
    }

    #endregion

    #region Overrides

    /// <summary>
    /// Raises the <see cref="Form.Load"/> event.
    /// </summary>
    /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
    protected override void OnLoad(EventArgs e)
    {
      try
      {
        DeviceHelper.Parent = this;

        // This only requests registration; the lists fill later, in
        // WiCenterAPI_ApplicationRegisteredEvent.
        StartWiCenterAPI();
        // If the form starts minimized, it goes to the tray as soon as Show has finished: a form
        // hidden while it loads is still shown by the Show that loads it.
        if( WindowState == FormWindowState.Minimized )
          BeginInvoke(new MethodInvoker(HideAndEnterSystemTray));
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }

      base.OnLoad(e);
    }

    /// <summary>
    /// Raises the <see cref="Form.FormClosed"/> event
    /// </summary>
    /// <param name="e">A <see cref="FormClosedEventArgs"/></param>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
      try
      {
        // The settings events are unhooked first so a later save does not run LoadSettings on a
        // closed form. Notifications, the string and image helpers and the service registration
        // are then shut down in that order.
        Settings.Default.SettingsLoaded -= Default_SettingsLoaded;
        Settings.Default.SettingsSaving -= Default_SettingsSaving;

        NotificationHandler.Stop();
        CompactWusbStringsHelper.Stop();
        CompactWusbImagesHelper.Stop();
        StopWiCenterAPI();
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
      base.OnFormClosed(e);
    }

    protected override void WndProc(ref Message m)
    {
      // Either message 0x0011 or the program's own Program.CloseId message triggers
      // ShutdownApplication. It runs before the message reaches base.WndProc.
      if( m.Msg == 0x0011 || m.Msg == Program.CloseId )
      {
        Logging.Add(string.Format("Recieved the message {0} - Shutting down.", m.Msg), MessageLevel.Debug);
        ShutdownApplication();
      }

      base.WndProc(ref m);
    }

    /// <summary>
    /// Raises the <see cref="Form.FormClosing"/> event.
    /// </summary>
    /// <param name="e">A <see cref="FormClosingEventArgs"/> that contains the event data.</param>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
      // A close goes through when ShutdownApplication ran, or when the reason is a Windows
      // shutdown, Task Manager or Application.Exit. Otherwise, with the tray option on, the close
      // is cancelled and the window hides to the tray. With the tray option off, the close
      // proceeds.
      Logging.Add("MainForm was closed because of " + e.CloseReason, MessageLevel.Debug);
      if( (_shutdown ||
            e.CloseReason == CloseReason.WindowsShutDown ||
            e.CloseReason == CloseReason.TaskManagerClosing ||
            e.CloseReason == CloseReason.ApplicationExitCall) )
      {
        e.Cancel = false;
      }
      else if( Settings.Default.UseSystemTray )
      {
        if( Settings.Default.ShowMinimizeDialog )
        {
          // The minimize warning dialog shows only when its option is on and at least one radio
          // row is listed.
          if( lvRadios.Items.Count > 0 )
          {
            using( MinimizeNotifyDialog ci = new MinimizeNotifyDialog() )
            {
              ci.ShowDialog(this);
            }
          }
        }
        e.Cancel = true;
        HideAndEnterSystemTray();
      }

      base.OnFormClosing(e);
    }
    #endregion

    #region Event Handlers
    private void Default_SettingsSaving(object sender, CancelEventArgs e)
    {
      // The new values are already set in memory when this fires, so LoadSettings shows them on
      // the controls.
      LoadSettings();
    }

    private void Default_SettingsLoaded(object sender, SettingsLoadedEventArgs e)
    {
      LoadSettings();
    }

    private void niMinimizeIcon_MouseDoubleClick(object sender, MouseEventArgs e)
    {
      try
      {
        // After ShowAndRemoveSystemTray a window that was hidden is Normal. The Devices tab is
        // therefore forced only when the window was visible but still minimized.
        ShowAndRemoveSystemTray();
        if( WindowState == FormWindowState.Minimized )
        {
          tabControl1.SelectedTab = tabDevices;
        }
        Update();
        Application.DoEvents();
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    /// <summary>
    /// The radio is assigned before the protocol, because the protocol setter refreshes the panel
    /// from SelectedRadio. An empty selection, or a row with no adapter, clears both.
    /// </summary>
    private void lvRadios_SelectedIndexChanged(object sender, EventArgs e)
    {
      WirelessUsbAdapterProtocol adap = null;
      UltrawidebandRadio radio = null;
      if( lvRadios.SelectedItems.Count > 0 )
      {
        ListViewItem item = lvRadios.SelectedItems[0];
        if( item != null )
        {
          adap = item.Tag as WirelessUsbAdapterProtocol;
          if( adap != null )
            radio = adap.ParentRadio as UltrawidebandRadio;
        }
      }
      SelectedRadio = radio;
      SelectedProtocol = adap;
    }

    private void btRemoveDevice_Click(object sender, EventArgs e)
    {
      // Same action as the Remove item in the device menu.
      lvDevices.RemoveSelectedDevices();
    }

    /// <summary>
    /// The same item reads Connect for always-associate connections; see cmsDevice_Opening.
    /// DeviceHelper.SwitchConnectionState is called in both cases.
    /// </summary>
    private void disconnectToolStripMenuItem_Click(object sender, EventArgs e)
    {
      DeviceListViewItem item = null;
      WirelessUsbRemoteRadio remoteDevice = null;

      try
      {
        if( lvDevices.SelectedItems.Count > 0 )
        {
          item = (DeviceListViewItem)lvDevices.SelectedItems[0];
          remoteDevice = item.RemoteDevice;
        }

        if( remoteDevice != null )
        {
          DeviceHelper.SwitchConnectionState(remoteDevice);
        }
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    private void removeToolStripMenuItem_Click(object sender, EventArgs e)
    {
      lvDevices.RemoveSelectedDevices();
    }

    /// <summary>
    /// Switches the selected device's connection security. The item's check mark was set from the
    /// device's ConnectionSecurity when the menu opened.
    /// </summary>
    private void allowAutoConnectionToolStripMenuItem_Click(object sender, EventArgs e)
    {
      DeviceListViewItem item = null;
      try
      {
        if( lvDevices.SelectedItems.Count > 0 )
        {
          item = (DeviceListViewItem)lvDevices.SelectedItems[0];
          DeviceHelper.SwitchConnectionSecurity(item.RemoteDevice, false);
        }
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    /// <summary>
    /// Rebuilds the device menu for the single selected item each time the menu opens. The menu is
    /// cancelled when nothing is selected or the item has no remote device. Holding Ctrl while it
    /// opens shows the device details and boot select items. The view and sort submenus and their
    /// separator are hidden on every path.
    /// </summary>
    private void cmsDevice_Opening(object sender, CancelEventArgs e)
    {
      DeviceListViewItem item = null;
      WirelessUsbRemoteRadio remoteDevice = null;
      bool disconnectEnabled = false;
      bool connectionSecurityEnabled = false;
      bool connectionSecurityVisible = false;
      bool allowDelete = false;
      bool allowRename = false;
      bool connectionSecurityChecked = false;
      bool showDeviceDetails = false;
      bool isDeviceFirmwareUpdateSupported = false;
      bool canUpdateFirmware = false;
      bool isPerformanceMeasurementSupported = false;
      bool isConnected = false;
      bool enableBootSelect = false;
      bool allowBootSelect = false;
      bool isAlwaysAssociateConnection = false;
      bool isAlwaysAssociateLegacyModel = false;
      bool isDefaultDevice = false;
      try
      {
        if( lvDevices.SelectedItems.Count > 0 )
        {
          item = lvDevices.SelectedItems[0] as DeviceListViewItem;
          if( item != null )
          {
            remoteDevice = item.RemoteDevice;
          }
          if( remoteDevice != null )
          {
            connectionSecurityEnabled = true;

            // If Authentication State is Pairing, allow remove
            allowDelete = remoteDevice.AuthenticationState == WirelessRadioAuthentication.Authenticating ||
                        !remoteDevice.IsValdanoAutoAssociateCapable;

            allowRename = true;
            // Disconnect is enabled for Connected or Connecting devices that are not the default
            // device.
            disconnectEnabled = !remoteDevice.IsDefault && 
                              (remoteDevice.ConnectionState == WirelessProtocolConnectionState.Connected ||
                              remoteDevice.ConnectionState == WirelessProtocolConnectionState.Connecting);

            connectionSecurityChecked = remoteDevice.ConnectionSecurity == RemoteConnectionSecurityStatus.Manual;

            connectionSecurityVisible = !remoteDevice.IsValdanoAutoAssociateCapable;

            // The firmware item is enabled only in a settled Connected or Disconnected state, and
            // only when the device can flash firmware or can be boot-selected.
            canUpdateFirmware = (remoteDevice.ConnectionState == WirelessProtocolConnectionState.Disconnected ||
                                remoteDevice.ConnectionState == WirelessProtocolConnectionState.Connected) &&
                                (remoteDevice.CanFlashFirmware || remoteDevice.IsValdanoBootSelectable);

            isAlwaysAssociateConnection = remoteDevice.ConnectionState == WirelessProtocolConnectionState.AlwaysAssociateConnected;

            isPerformanceMeasurementSupported = OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.BandwidthMonitoring);

            isConnected = remoteDevice.ConnectionState == WirelessProtocolConnectionState.Connected;

            isDeviceFirmwareUpdateSupported = OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.DeviceFirmwareUpdate);

            enableBootSelect = Control.ModifierKeys == Keys.Control && OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.RemoteBootSelect);
            // Boot select is shown with Ctrl and the feature. It is enabled only when the device
            // also has a non-empty address and is Connected or Connecting.
            allowBootSelect = Control.ModifierKeys == Keys.Control &&
                             OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.RemoteBootSelect) &&
                             !remoteDevice.DeviceAddress.IsEmpty &&
                             (remoteDevice.ConnectionState == WirelessProtocolConnectionState.Connected ||
                              remoteDevice.ConnectionState == WirelessProtocolConnectionState.Connecting);

            showDeviceDetails = Control.ModifierKeys == Keys.Control;

            // The default device is the one the host asks to connect whenever it is in range.
            isAlwaysAssociateLegacyModel = remoteDevice.ConnectionModel == WirelessUsbConnectionModel.ConnectToMe;
            isDefaultDevice = remoteDevice.IsDefault;


          }
          else
          {
            e.Cancel = true;
          }

          viewToolStripMenuItem.Visible = false;
          sortByToolStripMenuItem.Visible = false;
          toolStripSeparator6.Visible = false;
        }
        else
        {
          e.Cancel = true;
          viewToolStripMenuItem.Visible = false;
          sortByToolStripMenuItem.Visible = false;
          toolStripSeparator6.Visible = false;
        }
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }

      // Always-associate connections relabel the Disconnect item as Connect and enable it; the
      // click handler is the same in both cases.
      if( isAlwaysAssociateConnection )
      {

        disconnectToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_Connect);
        disconnectToolStripMenuItem.Enabled = isAlwaysAssociateConnection;
        disconnectToolStripMenuItem.Visible = true;
      }
      else
      {
        disconnectToolStripMenuItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_Disconnect);
        disconnectToolStripMenuItem.Enabled = disconnectEnabled;
        disconnectToolStripMenuItem.Visible = true;
      }

      allowAutoConnectionToolStripMenuItem.Enabled = connectionSecurityEnabled;
      allowAutoConnectionToolStripMenuItem.Checked = connectionSecurityChecked;
      allowAutoConnectionToolStripMenuItem.Visible = connectionSecurityVisible;
      toolStripSeparator1.Visible = connectionSecurityVisible;

      // Remove is shown only when deletion is allowed, so it never appears greyed out.
      removeToolStripMenuItem.Enabled = allowDelete;
      removeToolStripMenuItem.Visible = allowDelete;

      renameToolStripMenuItem.Enabled = allowRename;
      deviceDetailsToolStripMenuItem.Visible = showDeviceDetails;

      // The default-device item appears only for the ConnectToMe connection model, checked when
      // the device is already the default.
      isDefaultToolStripMenuItem.Enabled = isAlwaysAssociateLegacyModel;       
      isDefaultToolStripMenuItem.Visible = isAlwaysAssociateLegacyModel;
      isDefaultToolStripMenuItem.Checked = isDefaultDevice;
      
      firmwareToolStripMenuItem.Visible = isDeviceFirmwareUpdateSupported;
      firmwareToolStripMenuItem.Enabled = canUpdateFirmware;

      performanceMonitorToolStripMenuItem1.Visible = isPerformanceMeasurementSupported;
      performanceMonitorToolStripMenuItem1.Enabled = isConnected;

      //Boot Select
      remoteBootSelectToolStripMenuItem.Visible = enableBootSelect;
      remoteBootSelectToolStripMenuItem.Enabled = allowBootSelect;
      // The optional separator shows whenever any of the optional items below it can be visible.
      toolStripSeparatorOptional.Visible = isPerformanceMeasurementSupported || isDeviceFirmwareUpdateSupported ||
                                           showDeviceDetails || enableBootSelect;
    }

    private void tbFriendlyName_TextChanged(object sender, EventArgs e)
    {
      if( WiCenterAPI.ApplicationRegistered )
      {
        // Each keystroke is sent to the manager as the new master friendly name; the text box
        // limits it to 32 characters.
        UltrawidebandAPI.Manager.MasterFriendlyName = tbFriendlyName.Text;
      }
    }

    private void btRestoreWusbDefaultOptions_Click(object sender, EventArgs e)
    {
      ResetSettingsToDefault();
    }

    private void cbShowNotIcon_CheckedChanged(object sender, EventArgs e)
    {
      // OnFormClosing reads UseSystemTray on each close, to choose between hiding and closing.
      Settings.Default.UseSystemTray = cbShowNotIcon.Checked;
      SaveSettings();
    }

    private void cbShowMinimizeWarning_CheckedChanged(object sender, EventArgs e)
    {
      // OnFormClosing reads this before hiding to the tray.
      Settings.Default.ShowMinimizeDialog = cbShowMinimizeWarning.Checked;
      SaveSettings();
    }

    private void addANewDeviceToolStripMenuItem_Click(object sender, EventArgs e)
    {
      // Runs the airplane mode toggle.
      ActionChangeAirplaneModeState();
    }

    private void devicesToolStripMenuItem_Click(object sender, EventArgs e)
    {
      ShowAndRemoveSystemTray();
      tabControl1.SelectedTab = tabDevices;
    }

    private void toolStripMenuItem1_Click(object sender, EventArgs e)
    {
      ShowAndRemoveSystemTray();
      tabControl1.SelectedTab = tabRadios;
    }

    private void shutdownToolStripMenuItem_Click(object sender, EventArgs e)
    {
      ShutdownApplication();
    }

    private void toolStripMenuItem1_Click_1(object sender, EventArgs e)
    {
      // The tray menu's open item; it only shows the window and leaves the selected tab as it was.
      ShowAndRemoveSystemTray();
    }

    /// <summary>
    /// Sends the combo's channel choice to the selected adapter. For Automatic, phyChan becomes the
    /// radio's current ManualChannel, so only the automatic flag or a disabled radio can trigger a
    /// send. Example: a radio on manual channel X with Automatic chosen sends SetParameters(CHID,
    /// true, X, ...). Apply is disabled and repainted before the call; a later radio update runs
    /// EnableDisableControls and decides it again.
    /// </summary>
    private void btSaveRadioProperties_Click(object sender, EventArgs e)
    {
      UltrawidebandRadio radio = null;
      WirelessUsbAdapterProtocol adapterProtocol = null;
      UwbPhyChannels phyChan = 0;
      bool autoChannel = false;
      DialogResult yesNo = DialogResult.Yes;
      try
      {
        autoChannel = GetSelectedChannel(out phyChan);
        if( lvRadios.SelectedItems.Count > 0 )
        {
          adapterProtocol = lvRadios.SelectedItems[0].Tag as WirelessUsbAdapterProtocol;
          radio = adapterProtocol.ParentRadio as UltrawidebandRadio;

          // PhyChan must have at least one nibble set
          if( autoChannel )
            phyChan = radio.ManualChannel;

          if( autoChannel != radio.AutomaticPhyChannelSelection ||
             phyChan != radio.ManualChannel ||
             !radio.RadioEnabled )
          {
            if( yesNo == DialogResult.Yes )
            {
              btSaveRadioProperties.Enabled = false;
              Application.DoEvents();
              adapterProtocol.SetParameters(adapterProtocol.CHID,
                                            autoChannel,
                                            phyChan,
                                            true,
                                            PhyDataRates.None,
                                            true);
            }
          }
        }
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    private void cbChannelOptions_DropDown(object sender, EventArgs e)
    {

    }

    /// <summary>
    /// Builds the union of the band groups supported by the listed radios. It reports a conflict
    /// when a known remote device supports one of those groups but not the band group of
    /// phyChannel. Example: radios cover groups 1|2 and the channel is in group 2; a device
    /// supporting only group 1 gives true. After an exception it returns what was found up to that
    /// point.
    /// </summary>
    private bool IsChannelInConflict(UwbPhyChannels phyChannel)
    {
      bool inConflict = false;
      UwbBandGroups newBandGroup = phyChannel.GetBandGroup();
      UwbBandGroups conflictBandGroup = 0;
      try
      {
        foreach( ListViewItem item in lvRadios.Items )
        {
          WirelessUsbAdapterProtocol adapterProtocol = item.Tag as WirelessUsbAdapterProtocol;
          if( adapterProtocol != null )
          {
            UltrawidebandRadio adapter = adapterProtocol.ParentRadio as UltrawidebandRadio;
            if( adapter != null )
            {
              conflictBandGroup |= adapter.SupportedBandGroups;
            }
          }
        }

        foreach( WirelessUsbRemoteRadio remoteDevice in lvDevices.RemoteDevices )
        {
          if( (ushort)(remoteDevice.SupportedBandGroups & conflictBandGroup) > 0 &&
             (ushort)(remoteDevice.SupportedBandGroups & newBandGroup) == 0 )
          {
            inConflict = true;
            break;
          }
        }
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
      return inConflict;
    }

    private void cbChannelOptions_SelectedValueChanged(object sender, EventArgs e)
    {
      // Each change of the combo re-evaluates Apply, including the changes made while
      // UpdateHardwareDeviceProperties fills it.
      EnableDisableControls();
    }

    private void cbShowNots_CheckedChanged(object sender, EventArgs e)
    {
      // One handler serves the three notification checkboxes. The sender picks the setting, and
      // every call saves.
      if( sender == cbShowConnNots )
      {
        Settings.Default.ShowConnectNots = cbShowConnNots.Checked;
      }
      else if( sender == cbShowDiscNots )
      {
        Settings.Default.ShowDisconnectNots = cbShowDiscNots.Checked;
      }
      else if( sender == cbNotConnectReq )
      {
        Settings.Default.ShowConnReqNots = cbNotConnectReq.Checked;
      }
      SaveSettings();
    }

    private void cmsNotifyMenu_Opening(object sender, CancelEventArgs e)
    {
      // Each time the tray menu opens, the airplane item's check is refreshed from the live state.
      if( WiCenterAPI.ApplicationRegistered )
        airplaneModeSwitchToolStripMenuItem.Checked = UltrawidebandAPI.Manager.AirplaneModeState == AirplaneMode.Enabled;
    }

    private void pnAirplaneMode_Click(object sender, EventArgs e)
    {
      // The switch is disabled and repainted at once so a second click cannot queue another
      // request. UpdateAirplaneModeState enables it again once the state settles.
      pnAirplaneMode.Enabled = false;
      Application.DoEvents();
      ActionChangeAirplaneModeState();
    }

    private void airplaneModeSwitchToolStripMenuItem_Click(object sender, EventArgs e)
    {
      ActionChangeAirplaneModeState();
    }

    private void closeToolStripMenuItem_Click(object sender, EventArgs e)
    {
      Close();
    }

    private void llNewDevicesTab_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
      // The About dialog is given the form's current icon, which UpdateNotifyIcon keeps in step
      // with the tray.
      using( AboutDialog ad = new AboutDialog(Icon) )
      {
        ad.ShowDialog(this);
      }
    }

    private void tileToolStripMenuItem_Click(object sender, EventArgs e)
    {
      // The view and sort handlers only change Settings. The list itself changes when the save
      // triggers LoadSettings.
      Settings.Default.DeviceView = View.Tile;
      SaveSettings();
    }

    private void detailsToolStripMenuItem_Click(object sender, EventArgs e)
    {
      Settings.Default.DeviceView = View.Details;
      SaveSettings();
    }

    private void nameToolStripMenuItem_Click(object sender, EventArgs e)
    {
      Settings.Default.DeviceSortBy = SortBy.Name;
      SaveSettings();
    }

    private void lastConnectedToolStripMenuItem_Click(object sender, EventArgs e)
    {
      Settings.Default.DeviceSortBy = SortBy.LastConnected;
      SaveSettings();
    }

    private void ascendingToolStripMenuItem_Click(object sender, EventArgs e)
    {
      // Flips the stored direction rather than reading the item's check; LoadSettings then sets
      // the check mark.
      Settings.Default.DeviceAscending = !Settings.Default.DeviceAscending;
      SaveSettings();
    }

    private void largeIconsToolStripMenuItem_Click(object sender, EventArgs e)
    {
      Settings.Default.DeviceView = View.LargeIcon;
      SaveSettings();
    }

    private void ctrl_Disposed(object sender, EventArgs e)
    {
      // Attached to each association control placed in pnDevices2. The device list shows again
      // only when pnDevices2 holds no controls, so with several pending associations it returns
      // after the last one.
      pnDevices1.Visible = (pnDevices2.Controls.Count == 0);
      pnDevices2.Visible = (pnDevices2.Controls.Count > 0);
    }

    private void DeviceNotificationClickedEventHandler(object sender, EventArgs args)
    {
      // Clicking a device or association notification selects the Known Devices tab.
      tabControl1.SelectedTab = tabDevices;
    }

    private void OptionsNotificationClickedEventHandler(object sender, EventArgs args)
    {
    }

    private void renameToolStripMenuItem_Click(object sender, EventArgs e)
    {
      // Renaming uses DeviceListView's own rename box; the list's built-in label edit stays off
      // (see LoadSettings).
      lvDevices.StartRenameSelectedItem();
    }

    private void isDefaultToolStripMenuItem_Click(object sender, EventArgs e)
    {
      DeviceListViewItem item = null;
      WirelessUsbRemoteRadio remoteDevice = null;

      try
      {
        if (lvDevices.SelectedItems.Count > 0)
        {
          item = (DeviceListViewItem)lvDevices.SelectedItems[0];

          if (item != null)
          {
            remoteDevice = item.RemoteDevice;
            // Flips the device's default flag. A default device keeps its list item and is
            // preferred as the watched device; see HandleRemoteDevice.
            remoteDevice.IsDefault = !remoteDevice.IsDefault;
          }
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

    /// <summary>
    /// The item is shown only while Ctrl is held. It writes a text report for the selected device
    /// to a new temp file and opens it in Notepad. The report holds the friendly name, the
    /// connection identifiers and keys in hex, the device address, firmware versions, band groups
    /// and connection times, plus a second block for a compound connection. Missing version strings
    /// print as &lt;UNKNOWN&gt;.
    /// </summary>
    private void deviceDetailsToolStripMenuItem_Click(object sender, EventArgs e)
    {
      DeviceListViewItem item = null;
      WirelessUsbAdapterProtocol adapterProtocol = null;
      WusbRadioId gk = WusbRadioId.Empty;
      string hwaFwVer = null;
      string devFwVer = null;
      string mcuFwVer = null;
      WirelessUsbRemoteRadio rd = null;
      string fn = null;

      try
      {
        if( lvDevices.SelectedItems.Count > 0 )
        {
          item = (DeviceListViewItem)lvDevices.SelectedItems[0];
          if( item != null )
          {
            rd = item.RemoteDevice;
            adapterProtocol = rd.ParentAdapterProtocol as WirelessUsbAdapterProtocol;
            if( adapterProtocol != null )
            {
              gk = adapterProtocol.GK;
              hwaFwVer = adapterProtocol.FirmwareVersion;
            }

            // Remote device info
            devFwVer = rd.FirmwareVersion;
            mcuFwVer = rd.MCUFirmwareVersion;

            // build info string
            fn = Path.GetTempFileName();
            using( FileStream sr = File.Create(fn) )
            using( StreamWriter w = new StreamWriter(sr) )
            {
              w.WriteLine("Friendly Name        : {0}", rd.FriendlyName);
              w.WriteLine("CDID                 : {0}", HexHelper.ByteArrayToHexString(rd.ConnectionContext.CDID.Bytes));
              w.WriteLine("CHID                 : {0}", HexHelper.ByteArrayToHexString(rd.ConnectionContext.CHID.Bytes));
              w.WriteLine("CK                   : {0}", HexHelper.ByteArrayToHexString(rd.ConnectionContext.CK.Bytes));
              w.WriteLine("PTK ID1              : 0x{0:X2}", rd.PTK_ID1);
              w.WriteLine("PTK1                 : {0}", HexHelper.ByteArrayToHexString(rd.PTK1.Bytes));
              w.WriteLine("GTK                  : {0}", HexHelper.ByteArrayToHexString(gk.Bytes));
              w.WriteLine("DeviceAddress        : {0}", item.RemoteDevice.DeviceAddress);
              w.WriteLine("Firmware Version     : {0}", string.IsNullOrEmpty(devFwVer) ? "<UNKNOWN>" : devFwVer);
              w.WriteLine("MCU Firmware Version : {0}", string.IsNullOrEmpty(mcuFwVer) ? "<UNKNOWN>" : mcuFwVer);
              w.WriteLine("SupportedBandGroups  : {0}", rd.SupportedBandGroups);
              w.WriteLine("HWA Firmware Version : {0}", string.IsNullOrEmpty(hwaFwVer) ? "<UNKNOWN>" : hwaFwVer);
              if( rd.ConnectionState == WirelessProtocolConnectionState.Connected )
              {
                // Time since LastConnected, shown only for Connected devices, printed as whole
                // days, hours and minutes. Example: 1 day 2 hours 30 minutes 40 seconds prints 1,
                // 2 and 30.
                var upTime = DateTime.Now.Subtract(rd.LastConnected);
                w.WriteLine("Connection Time      : {0} days, {1} hours, {2} minutes.", upTime.Days, upTime.Hours, upTime.Minutes);
              }
              else
              {
                w.WriteLine("Connection Time      : Not Connected");
              }
              w.WriteLine("Prev Connection Time : {0} days, {1} hours, {2} minutes.", rd.ConnectionTimeSpan.Days,
                         rd.ConnectionTimeSpan.Hours, rd.ConnectionTimeSpan.Minutes);

              // Optionally add Compound mode connection info

              if( rd.CompoundConnectionInUse )
              {
                WirelessUsbConnectionContext connectionContext = rd.CompoundConnectionContext;
                w.WriteLine("");
                w.WriteLine("== COMPOUND DEVICE ==");
                w.WriteLine("CDID                : {0}", HexHelper.ByteArrayToHexString(connectionContext.CDID.Bytes));
                w.WriteLine("CHID                : {0}", HexHelper.ByteArrayToHexString(connectionContext.CHID.Bytes));
                w.WriteLine("CK                  : {0}", HexHelper.ByteArrayToHexString(connectionContext.CK.Bytes));
                w.WriteLine("DeviceAddress       : {0}", rd.CompoundDeviceAddress);
                w.WriteLine("PTK ID2             : 0x{0:X2}", rd.PTK_ID2);
                w.WriteLine("PTK2                : {0}", HexHelper.ByteArrayToHexString(rd.PTK2.Bytes));
              }
              w.Close();
            }

            // The keys stay on disk only while the viewer that shows them is open.
            Process viewer = Process.Start("notepad.exe", fn);
            // Exited fires only with EnableRaisingEvents set. The file is then deleted when
            // Notepad ends.
            viewer.EnableRaisingEvents = true;
            viewer.Exited += delegate { File.Delete(fn); };
          }
        }
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    private void defaultNameToolStripMenuItem_Click(object sender, EventArgs e)
    {
      DeviceListViewItem item = null;
      try
      {
        if( lvDevices.SelectedItems.Count > 0 )
        {
          item = (DeviceListViewItem)lvDevices.SelectedItems[0];
          if( item != null )
          {
            // Resets the display name to the device's friendly name.
            item.RemoteDevice.Name = item.RemoteDevice.FriendlyName;
          }
        }
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    private void tabControl1_KeyDown(object sender, KeyEventArgs e)
    {
      try
      {
        // Ctrl+H on the Radios tab flips the non-present toggle. InitializeHardwareList then adds
        // the absent adapters in red, or removes them again.
        if( WiCenterAPI.ApplicationRegistered && tabControl1.SelectedTab == tabRadios )
        {
          if( e.Control )
          {
            if( e.KeyCode == Keys.H )
            {
              _displayNonPresentHardware = !_displayNonPresentHardware;
              InitializeHardwareList();
            }
          }
        }
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    private void lvRadios_KeyUp(object sender, KeyEventArgs e)
    {
      // With an adapter selected, Ctrl+D on key up opens the debug form and Ctrl+R opens the boot
      // select form. Each form is modal and needs its feature.
      WirelessUsbAdapterProtocol adap = SelectedProtocol;
      if( adap != null )
      {
        if( e.Control )
        {
          if( e.KeyCode == Keys.D )
          {
            if( OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.DebugIoctlForm) )
            {
              using( DebugIoctlForm dif = new DebugIoctlForm() )
              {
                dif.SetAdapter(adap);
                dif.ShowDialog(this);
              }
            }
          }
          else if( e.KeyCode == Keys.R && OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.RemoteBootSelect) )
          {
            using( RemoteBootSelectForm bs = new RemoteBootSelectForm() )
            {
              bs.SetAdapter(adap);
              bs.ShowDialog(this);
            }
          }
        }
      }
    }

    private void firmwareToolStripMenuItem_Click(object sender, EventArgs e)
    {
      WirelessUsbRemoteRadio remoteDevice = null;
      DeviceListViewItem item = null;

      if( OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.DeviceFirmwareUpdate) )
      {
        // The device menu opens only with an item selected, so SelectedItems[0] exists when this
        // item is clicked.
        item = lvDevices.SelectedItems[0] as DeviceListViewItem;
        if( item != null )
        {
          remoteDevice = item.RemoteDevice;
          if( remoteDevice != null )
          {
            using( FirmwareUpdateDialog fud = new FirmwareUpdateDialog() )
            {
              fud.InitializeDialog(remoteDevice);
              fud.ShowDialog(this);
            }
          }
        }
      }
    }

    private void performanceMonitorToolStripMenuItem_Click(object sender, EventArgs e)
    {
      // Opens the performance monitor for the selected host adapter, when bandwidth monitoring is
      // supported.
      WirelessUsbAdapterProtocol adapterProtocol = SelectedProtocol;
      if( OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.BandwidthMonitoring) &&
         adapterProtocol != null )
      {
        using( HostStatisticsForm hsf = new HostStatisticsForm() )
        {
          hsf.InitializeFormForPerformanceInterface(adapterProtocol);
          hsf.ShowDialog(this);
        }
      }
    }

    private void firmwareDetailsToolStripMenuItem_Click(object sender, EventArgs e)
    {
      WirelessUsbAdapterProtocol rf = null;
      try
      {
        // Opens the firmware dialog for the selected host adapter, when host firmware update is
        // supported.
        if( OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.HostFirmwareUpdate) )
        {
          rf = SelectedProtocol;
          if( rf != null )
          {
            using( FirmwareUpdateDialog fud = new FirmwareUpdateDialog() )
            {
              fud.InitializeDialog(rf);
              fud.ShowDialog(this);
            }
          }
        }
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    private void performanceMonitorToolStripMenuItem1_Click(object sender, EventArgs e)
    {
      DeviceListViewItem item = null;
      // Opens the performance monitor for the selected remote device. cmsDevice_Opening enables
      // the item only for a Connected device.
      if( OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.BandwidthMonitoring) &&
         lvDevices.SelectedItems.Count > 0 )
      {
        item = lvDevices.SelectedItems[0] as DeviceListViewItem;
        if( item != null )
        {
          using( HostStatisticsForm hsf = new HostStatisticsForm() )
          {
            hsf.InitializeFormForPerformanceInterface(item.RemoteDevice);
            hsf.ShowDialog(this);
          }
        }
      }
    }

    #region Threshold Management

    private void WiCenterAPI_ServiceConnectionLostEvent(object sender, EventArgs e)
    {
      // Raised off the UI thread, this calls itself again on the UI thread with Invoke. There it
      // clears the service state, starts watching for the service to start again, and then reports
      // the loss. The started handler re-registers.
      if( !InvokeRequired )
      {
        Logging.Add("MainForm.WiCenterAPI_ServiceConnectionLostEvent", MessageLevel.Debug);
        ClearWiCenterAPIRelatedControls();
        WiCenterService.WiCenterServiceStartedEvent += WiCenterService_WiCenterServiceStartedEvent;
        WiCenterService.StartServiceWatch();
        HandleServiceDownState(true);
      }
      else
      {
        Invoke(new EventHandler(WiCenterAPI_ServiceConnectionLostEvent), sender, e);
      }
    }

    private void WiCenterService_WiCenterServiceStartedEvent(object sender, EventArgs e)
    {
      try
      {
        // The subscription is removed first, so one restart leads to one registration. The
        // service-lost box, found by its title, is then ended with result zero, which is not
        // DialogResult.OK, so HandleServiceDownState does not shut down.
        WiCenterService.WiCenterServiceStartedEvent -= WiCenterService_WiCenterServiceStartedEvent;
        StartWiCenterAPI();
        IntPtr error = User32.FindWindow("#32770", CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.Messagebox_ServiceLost_Title, CompactWusbStrings.Application_Name));
        if( Kernel32.IsHandleValid(error) )
        {
          User32.EndDialog(error, IntPtr.Zero);
        }
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    /// <summary>
    /// Handles the ApplicationUnregisteredEvent event of the WiCenterAPI control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="T:System.EventArgs"/> instance containing the event data.</param>
    private void WiCenterAPI_ApplicationUnregisteredEvent(object sender, EventArgs e)
    {
      Logging.Add("MainForm.WiCenterAPI_ApplicationUnregisteredEvent", MessageLevel.Debug);

      // The handlers are detached on whichever thread raised the event. The call is then repeated
      // on the UI thread to clear the controls, and the repeat detaches again, which changes
      // nothing. Only StartWiCenterAPI subscribes again.
      WiCenterAPI.ApplicationRegisteredEvent -= WiCenterAPI_ApplicationRegisteredEvent;
      WiCenterAPI.ApplicationUnregisteredEvent -= WiCenterAPI_ApplicationUnregisteredEvent;
      WiCenterAPI.ServiceConnectionLostEvent -= WiCenterAPI_ServiceConnectionLostEvent;
      _watchDevice = null;
      if( !InvokeRequired )
      {
        ClearWiCenterAPIRelatedControls();
      }
      else
      {
        Invoke(new EventHandler(WiCenterAPI_ApplicationUnregisteredEvent), sender, e);
      }
    }

    /// <summary>
    /// Handles the ApplicationRegisteredEvent event of the WiCenterAPI control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="T:System.EventArgs"/> instance containing the event data.</param>
    private void WiCenterAPI_ApplicationRegisteredEvent(object sender, EventArgs e)
    {
      // _starting suppresses connect notifications while existing devices are replayed, and the
      // finally block clears it even if setup throws. Each manager event is removed before it is
      // added, so repeated registrations after service restarts do not subscribe twice.
      _starting = true;
      try
      {

        UltrawidebandAPI.Manager.OnCachedPropertyUpdate -= Manager_OnCachedPropertyUpdate;
        UltrawidebandAPI.Manager.WirelessProtocols.OnListItemCachedPropertyUpdate -= WirelessProtocols_OnListItemCachedPropertyUpdate;
        UltrawidebandAPI.Manager.AssociationEvent -= Manager_AssociationEvent;
        UltrawidebandAPI.Manager.ConnectionRequestEvent -= Manager_ConnectionRequestEvent;
        UltrawidebandAPI.Manager.WirelessProtocols.ListUpdated -= WirelessProtocols_ListUpdated;
        UltrawidebandAPI.Manager.AdapterProtocols.ListUpdated -= AdapterProtocols_ListUpdated;
        UltrawidebandAPI.Manager.AdapterProtocols.OnListItemCachedPropertyUpdate -= AdapterProtocols_OnListItemCachedPropertyUpdate;
        WiCenterAPI.HardwareManager.DiscoveryCompletedEvent -= HardwareManager_DiscoveryCompletedEvent;
        WiCenterAPI.HardwareManager.DiscoveryInitiatedEvent -= HardwareManager_DiscoveryInitiatedEvent;
        UltrawidebandAPI.Manager.OnCachedPropertyUpdate += Manager_OnCachedPropertyUpdate;
        UltrawidebandAPI.Manager.WirelessProtocols.OnListItemCachedPropertyUpdate += WirelessProtocols_OnListItemCachedPropertyUpdate;
        UltrawidebandAPI.Manager.AssociationEvent += Manager_AssociationEvent;
        UltrawidebandAPI.Manager.ConnectionRequestEvent += Manager_ConnectionRequestEvent;
        UltrawidebandAPI.Manager.WirelessProtocols.ListUpdated += WirelessProtocols_ListUpdated;
        UltrawidebandAPI.Manager.AdapterProtocols.ListUpdated += AdapterProtocols_ListUpdated;
        UltrawidebandAPI.Manager.AdapterProtocols.OnListItemCachedPropertyUpdate += AdapterProtocols_OnListItemCachedPropertyUpdate;
        WiCenterAPI.HardwareManager.DiscoveryCompletedEvent += HardwareManager_DiscoveryCompletedEvent;
        WiCenterAPI.HardwareManager.DiscoveryInitiatedEvent += HardwareManager_DiscoveryInitiatedEvent;
        UltrawidebandAPI.Manager.DisableDriveDetection = true;
        BandwidthTracker.Start(this);

        // Devices are loaded before radios, and radios before settings and airplane state. Pending
        // association events are resent last, once the handlers and lists are ready to receive
        // them.
        InitializeDeviceList();
        InitializeHardwareList();
        LoadSettings();
        UpdateAirplaneModeState();
        connectionOptionsUserControl1.UpdateControls();
        UltrawidebandAPI.Manager.ResendPendingAssociationEvents();
      }
      catch( Exception ex )
      {

        Logging.Add(ex);
      }
      finally
      {
        _starting = false;
      }
    }

    private void Manager_OnCachedPropertyUpdate(object sender, PropertyUpdateEventArgs e)
    {
      // Only changes to the manager's AirplaneModeState are acted on.
      if( e.PropertyIdentifier is AdapterManager.AdapterManagerProperties )
      {
        AdapterManager.AdapterManagerProperties prop = (AdapterManager.AdapterManagerProperties)e.PropertyIdentifier;
        if( prop == AdapterManager.AdapterManagerProperties.AirplaneModeState )
        {
          UpdateAirplaneModeState();
          connectionOptionsUserControl1.UpdateControls();
        }
      }
    }

    private void AdapterProtocols_OnListItemCachedPropertyUpdate(object sender, PropertyUpdateEventArgs e)
    {
      // Every adapter property update except the WUSB_PM_ACTIVEMETRIC measurement refreshes the
      // adapter's row, so that metric's updates skip the row work. The update is then dispatched
      // by the property's type. Errors become notifications, context, description and parent
      // adapter changes refresh connection options, and channel-change permission or parent radio
      // changes re-evaluate Apply for the selected adapter.
      bool metricNonZero = true;

      if( e.PropertyIdentifier is IPerformanceMeasureProperty )
      {
        IPerformanceMeasureProperty p = (IPerformanceMeasureProperty)e.PropertyIdentifier;
        if( p == IPerformanceMeasureProperty.WUSB_PM_ACTIVEMETRIC )
          metricNonZero = false;
      }

      if( metricNonZero )
      {
        HandleLocalHardware(sender as WirelessUsbAdapterProtocol);
      }

      if( e.PropertyIdentifier is WirelessUsbAdapterProtocol.WirelessUsbAdapterProtocolProperty )
      {
        WirelessUsbAdapterProtocol.WirelessUsbAdapterProtocolProperty prop =
          (WirelessUsbAdapterProtocol.WirelessUsbAdapterProtocolProperty)e.PropertyIdentifier;

        if( prop == WirelessUsbAdapterProtocol.WirelessUsbAdapterProtocolProperty.ErrorWirelessUsb )
        {
          CheckAdapterError(sender as WirelessUsbAdapterProtocol, (WirelessUsbAdapterProtocolError)e.PropertyValue);
        }
        else if( prop == WirelessUsbAdapterProtocol.WirelessUsbAdapterProtocolProperty.ConnectionContext )
        {
          connectionOptionsUserControl1.UpdateControls();
        }
      }
      else if( e.PropertyIdentifier is UltrawidebandAdapterProtocol.UltrawidebandAdapterProtocolProperties )
      {
        UltrawidebandAdapterProtocol.UltrawidebandAdapterProtocolProperties prop =
          (UltrawidebandAdapterProtocol.UltrawidebandAdapterProtocolProperties)e.PropertyIdentifier;

        // A change of channel-change permission affects the Apply button only for the selected
        // adapter.
        if( prop == UltrawidebandAdapterProtocol.UltrawidebandAdapterProtocolProperties.ChannelChangeAllowed &&
           SelectedProtocol == sender )
        {
          EnableDisableControls();
        }
      }
      else if( e.PropertyIdentifier is AdapterProtocol.Properties )
      {
        AdapterProtocol.Properties prop = (AdapterProtocol.Properties)e.PropertyIdentifier;
        if( prop == AdapterProtocol.Properties.SystemDescription ||
           prop == AdapterProtocol.Properties.ParentAdapter )
        {
          connectionOptionsUserControl1.UpdateControls();
        }
        // A change of parent radio affects the Apply button only for the selected adapter.
        else if( prop == AdapterProtocol.Properties.ParentRadio && SelectedProtocol == sender )
        {
          EnableDisableControls();
        }
      }
    }

    private void AdapterProtocols_ListUpdated(object sender, ReplicatedList<AdapterProtocol>.ReplicatedListUpdatedEventArgs e)
    {
      // Adds and removes in the adapter list go through the same row logic as property updates.
      HandleLocalHardware(e.Item as WirelessUsbAdapterProtocol);
    }

    private void WirelessProtocols_ListUpdated(object sender, ReplicatedList<WirelessProtocol>.ReplicatedListUpdatedEventArgs e)
    {
      // Adds and removes in the device list go through the same logic as property updates.
      HandleRemoteDevice(e.Item as WirelessUsbRemoteRadio);
    }

    private void Manager_ConnectionRequestEvent(object sender, UltrawidebandConnectionRequestEventArgs e)
    {
    }

    private void Manager_AssociationEvent(object sender, UltrawidebandAssociationEventArgs e)
    {
      // Dispatches on the concrete type of the event arguments; other association types are only
      // logged.
      if( e is WirelessUsbCableBasedAssociationEventArgs )
      {
        HandleCbafEvent(e as WirelessUsbCableBasedAssociationEventArgs);
      }
      else if( e is WirelessUsbNumericCompareAssociationEventArgs )
      {
        HandleNumericCompareEvent(e as WirelessUsbNumericCompareAssociationEventArgs);
      }
      else if( e is WirelessUsbPinAssociationEventArgs )
      {
        HandlePinAssociationEvent(e as WirelessUsbPinAssociationEventArgs);
      }
      else
      {
        Logging.Add(string.Format("Unhandled association event: {0}", e), MessageLevel.Warning);
      }
    }

    private void WirelessProtocols_OnListItemCachedPropertyUpdate(object sender,
                                                                  PropertyUpdateEventArgs e)
    {
      // Connection or authentication state changes rerun HandleRemoteDevice. A name change
      // refreshes the tray only for the watched device, whose name may appear in the icon. A
      // WirelessUsbError change raises its notification before the item is updated.
      WirelessUsbRemoteRadio rd = sender as WirelessUsbRemoteRadio;
      try
      {
        if( e.PropertyIdentifier is WirelessProtocol.Properties )
        {
          WirelessProtocol.Properties prop = (WirelessProtocol.Properties)e.PropertyIdentifier;
          if( prop == WirelessProtocol.Properties.ConnectionState ||
             prop == WirelessProtocol.Properties.AuthenticationState )
          {
            if( rd != null )
              HandleRemoteDevice(rd);
          }
          if( prop == WirelessProtocol.Properties.Name )
          {
            if( _watchDevice == rd )
              UpdateNotifyIcon();
          }
        }
        else if( e.PropertyIdentifier is WirelessUsbRemoteRadio.WirelessUsbRemoteRadioProperty )
        {
          WirelessUsbRemoteRadio.WirelessUsbRemoteRadioProperty prop =
            (WirelessUsbRemoteRadio.WirelessUsbRemoteRadioProperty)e.PropertyIdentifier;

          if( prop == WirelessUsbRemoteRadio.WirelessUsbRemoteRadioProperty.WirelessUsbError )
          {
            HandleRemoteDeviceError(rd, (WirelessUsbRemoteRadioError)e.PropertyValue);
            HandleRemoteDevice(rd);
          }
          else if( prop == WirelessUsbRemoteRadio.WirelessUsbRemoteRadioProperty.TestModeEnabled )
          {
            HandleRemoteDevice(rd);
          }
        }
        else if( e.PropertyIdentifier is IFirmwareUpdateProperty )
        {
          IFirmwareUpdateProperty prop = (IFirmwareUpdateProperty)e.PropertyIdentifier;

          // When a forced update is set, other dialogs are closed, the window is shown and the
          // firmware dialog opens modally. If a firmware dialog is already among the active forms,
          // nothing happens.
          if( prop == IFirmwareUpdateProperty.ForceDeviceFirmwareUpdate )
          {
            if( (bool)e.PropertyValue )
            {
              if( OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.DeviceFirmwareUpdate) )
              {
                bool fuiOpen = false;
                foreach( Form open in DialogFormHelper.ActiveForms )
                {
                  if( open is FirmwareUpdateDialog )
                  {
                    fuiOpen = true;
                  }
                }
                if( !fuiOpen )
                {
                  DialogFormHelper.CloseActiveDialogs();
                  ShowAndRemoveSystemTray();
                  using( FirmwareUpdateDialog fud = new FirmwareUpdateDialog() )
                  {
                    fud.InitializeDialog(rd);
                    fud.ShowDialog(this);
                  }
                }
              }
            }
          }
        }
      }
      catch( Exception ex )
      {
        Logging.Add(ex);
      }
    }

    private void adapterRadio_OnCachedPropertyUpdate(object sender, PropertyUpdateEventArgs e)
    {
      // Radio events arrive for every listed radio, but only the selected radio's updates refresh
      // the panel. Channel-setting changes set updateChannel so the combo is rebuilt to follow the
      // radio; other changes only refresh labels. Intent, RadioEnabled and RadioOperationsAllowed
      // changes refresh connection options for any radio.
      bool updateProperties = sender == SelectedRadio;
      bool updateChannel = false;
      if( e.PropertyIdentifier is UltrawidebandRadio.UltrawidebandRadioProperty )
      {
        UltrawidebandRadio.UltrawidebandRadioProperty prop =
          (UltrawidebandRadio.UltrawidebandRadioProperty)e.PropertyIdentifier;

        if( prop == UltrawidebandRadio.UltrawidebandRadioProperty.SupportedChannels ||
           prop == UltrawidebandRadio.UltrawidebandRadioProperty.BusType )
        {
          if( updateProperties )
            EnableDisableControls();
        }
        else if( prop == UltrawidebandRadio.UltrawidebandRadioProperty.Intent )
        {
          connectionOptionsUserControl1.UpdateControls();
        }
        else if( prop == UltrawidebandRadio.UltrawidebandRadioProperty.ManualChannel ||
                prop == UltrawidebandRadio.UltrawidebandRadioProperty.AutomaticPhyChannelSelection )
        {
          updateChannel = true;
        }
      }
      else if( e.PropertyIdentifier is AdapterRadio.AdapterRadioProperties )
      {
        AdapterRadio.AdapterRadioProperties prop = (AdapterRadio.AdapterRadioProperties)e.PropertyIdentifier;
        if( prop == AdapterRadio.AdapterRadioProperties.RadioEnabled ||
           prop == AdapterRadio.AdapterRadioProperties.RadioOperationsAllowed )
        {
          connectionOptionsUserControl1.UpdateControls();
          if( updateProperties )
            EnableDisableControls();
        }
      }

      if( updateProperties )
        UpdateHardwareDeviceProperties(updateChannel);

    }

    private void HardwareManager_DiscoveryInitiatedEvent(object sender, DiscoveryInitiatedArgs e)
    {

    }

    private void HardwareManager_DiscoveryCompletedEvent(object sender, DiscoveryCompletedArgs e)
    {
      HandleLocalHardware(sender as WirelessUsbAdapterProtocol);
    }

    private void HandlePinAssociationEvent(WirelessUsbPinAssociationEventArgs args)
    {
      // Without the feature, a device waiting for a PIN gets only a warning notification in fixed
      // English text, and other stages are dropped. An empty association id stops processing.
      // WaitingForPin places a new PinAssociationControl over the device list; later stages go to
      // each PinAssociationControl in pnDevices2 through AddArguments.
      Logging.Add(string.Format("HandlePinAssociationEvent: Pin Association Event: {0}:{1}",
        args.AssociationIdentifier, args.AssociationStage), MessageLevel.Debug);

      if( !OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.PinAssociation) )
      {
        Logging.Add("HandlePinAssociationEvent: Pin Association Feature is not supported.", MessageLevel.Warning);
        if( args.AssociationStage == PinAssociationStage.WaitingForPin )
        {
          NotificationHandler.AddNotification("Warning: Pin Association Attempt",
                                              "A wireless device has attempted a pin association, which is not supported in this software version.",
                                              ToolTipIcon.Warning, NotificationType.Association, 10000, args.AssociationIdentifier, null);
        }
        return;
      }

      if( args.AssociationIdentifier == Guid.Empty )
      {
        Logging.Add("HandlePinAssociationEvent: Association Id was empty -- cannot continue", MessageLevel.Warning);
        return;
      }

      if( args.AssociationStage == PinAssociationStage.WaitingForPin )
      {
        PinAssociationControl ctrl = new PinAssociationControl();
        ctrl.InitializeAssociation(args);

        // The control fills pnDevices2, which replaces the list panel until ctrl_Disposed swaps
        // them back.
        ctrl.Location = Point.Empty;
        ctrl.Size = pnDevices2.Size;
        ctrl.Dock = DockStyle.Fill;
        ctrl.Disposed += ctrl_Disposed;
        pnDevices2.Controls.Add(ctrl);

        pnDevices2.Visible = true;
        pnDevices1.Visible = false;

        if( tabControl1.SelectedTab != tabDevices )
        {
          tabControl1.SelectedTab = tabDevices;
        }

        // A minimized window first raises a notification, using the numeric compare strings;
        // ShowAndRemoveSystemTray then brings the window up.
        if( WindowState == FormWindowState.Minimized )
        {
          NotificationHandler.AddNotification(CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_Info_NumericCompareInitiated_Title),
                                              CompactWusbStringsHelper.GetStringFormatted
                                              (CompactWusbStrings.Notification_Info_NumericCompareInitiated_Tip,
                                              args.AssociatingDeviceName,
                                              CompactWusbStrings.Dialog_NumericCompare_Label_Header), ToolTipIcon.Info,
                                              NotificationType.Association, 10000, args.AssociationIdentifier,
                                              DeviceNotificationClickedEventHandler);
        }

        ShowAndRemoveSystemTray();
      }
      else
      {
        foreach( Control ctrl in pnDevices2.Controls )
        {
          if( ctrl is PinAssociationControl )
          {
            ((PinAssociationControl)ctrl).AddArguments(args);
          }
        }
      }
    }

    private void HandleNumericCompareEvent(WirelessUsbNumericCompareAssociationEventArgs args)
    {
      // Only WaitingForResponse is acted on, by placing a NumericCompareControl over the list as
      // the PIN path does. Events that report an error are logged and dropped, and so are all
      // events when the feature is off.
      if( !OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.NumericAssociation) ) return;

      Logging.Add(string.Format("NumericCompare Event: {0}:{1}", args.AssociationIdentifier, args.AssociationStage), MessageLevel.Warning);

      if( args.ErrorOccured )
      {
        Logging.Add(string.Format("NumericCompare Error Occured: {0}", args.AssociationIdentifier), MessageLevel.Warning);
        return;
      }

      if( args.AssociationStage == NumericCompareAssociationStage.WaitingForResponse )
      {
        NumericCompareControl ctrl = new NumericCompareControl();
        ctrl.AddArguments(args);

        ctrl.Location = Point.Empty;
        ctrl.Size = pnDevices2.Size;
        ctrl.Dock = DockStyle.Fill;
        ctrl.Disposed += ctrl_Disposed;
        pnDevices2.Controls.Add(ctrl);

        pnDevices2.Visible = true;
        pnDevices1.Visible = false;

        if( tabControl1.SelectedTab != tabDevices )
        {
          tabControl1.SelectedTab = tabDevices;
        }

        if( WindowState == FormWindowState.Minimized )
        {
          NotificationHandler.AddNotification(CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_Info_NumericCompareInitiated_Title),
                                              CompactWusbStringsHelper.GetStringFormatted
                                              (CompactWusbStrings.Notification_Info_NumericCompareInitiated_Tip,
                                              args.AssociatingDeviceName,
                                              CompactWusbStrings.Dialog_NumericCompare_Label_Header), ToolTipIcon.Info,
                                              NotificationType.Association, 10000, args.AssociationIdentifier,
                                              DeviceNotificationClickedEventHandler);
        }

        ShowAndRemoveSystemTray();
      }
    }

    private void HandleCbafEvent(WirelessUsbCableBasedAssociationEventArgs args)
    {
      Logging.Add(string.Format("CbafEvent: {0}:{1}", args.AssociationIdentifier, args.AssociationStage), MessageLevel.Warning);

      if( args.ErrorOccured )
      {
        Logging.Add(string.Format("Cbaf Error Occured: {0}", args.AssociationIdentifier), MessageLevel.Warning);

        // A known device plugged in again (KnownDeviceDetected) is reported as a refreshed
        // association. Other errors are reported as failures, and Success produces nothing.
        if( args.Error != AssociationError.Success )
        {
          if( args.Error != AssociationError.KnownDeviceDetected )
          {
            NotificationHandler.AddNotification(
                                                CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_Error_CableAssocFailed_Title),
                                                CompactWusbStringsHelper.GetStringFormatted
                                                (CompactWusbStrings.Notification_Error_CableAssocFailed_Tip, args.AssociatingDeviceName),
                                                ToolTipIcon.Error, NotificationType.Association, 10000, args.AssociationIdentifier,
                                                DeviceNotificationClickedEventHandler);
          }
          else
          {
            NotificationHandler.AddNotification(CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_Info_CableAssocRefreshed_Title),
                                                CompactWusbStringsHelper.GetStringFormatted
                                                (CompactWusbStrings.Notification_Info_CableAssocRefreshed_Tip, args.AssociatingDeviceName),
                                                ToolTipIcon.Info, NotificationType.Association, 10000, args.AssociationIdentifier,
                                                DeviceNotificationClickedEventHandler);
          }
        }

        return;
      }

      // A completed association raises a success notification. WaitingForResponse is handled
      // according to the manager's CbafStatus: Manual shows a CbafControl and Ignore rejects the
      // association, while any other status does nothing.
      if( args.AssociationStage == CbafAssociationStage.Complete )
      {
        NotificationHandler.AddNotification(CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_Cbaf_AssociationSuccess_Title),
                                            CompactWusbStringsHelper.GetStringFormatted
                                            (CompactWusbStrings.Notification_Cbaf_AssociationSuccess_Tip, args.AssociatingDeviceName),
                                            ToolTipIcon.Info, NotificationType.Association, 10000, args.AssociationIdentifier,
                                            DeviceNotificationClickedEventHandler);
      }

      else if( args.AssociationStage == CbafAssociationStage.WaitingForResponse )
      {
        if( UltrawidebandAPI.Manager.CbafStatus == CbafAssociationStatus.Manual )
        {
          CbafControl ctrl = new CbafControl();
          ctrl.AddArguments(args);

          ctrl.Location = Point.Empty;
          ctrl.Size = pnDevices2.Size;
          ctrl.Dock = DockStyle.Fill;
          ctrl.Disposed += ctrl_Disposed;
          pnDevices2.Controls.Add(ctrl);

          pnDevices2.Visible = true;
          pnDevices1.Visible = false;

          if( tabControl1.SelectedTab != tabDevices )
          {
            tabControl1.SelectedTab = tabDevices;
          }

          if( WindowState == FormWindowState.Minimized )
          {
            NotificationHandler.AddNotification(CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_Info_CbafInitiated_Title),
                                                CompactWusbStringsHelper.GetStringFormatted
                                                (CompactWusbStrings.Notification_Info_CbafInitiated_Tip, args.AssociatingDeviceName,
                                                 CompactWusbStrings.Dialog_Cbaf_Label_Header), ToolTipIcon.Info,
                                                NotificationType.Association, 10000, args.AssociationIdentifier,
                                                DeviceNotificationClickedEventHandler);
          }

          ShowAndRemoveSystemTray();
        }
        else if( UltrawidebandAPI.Manager.CbafStatus == CbafAssociationStatus.Ignore )
        {
          // Passing false answers the pending association at once, so no control is shown. This
          // notification's click runs the empty options handler.
          UltrawidebandAPI.Manager.AssociationComplete(args.AssociationIdentifier, false);

          NotificationHandler.AddNotification(CompactWusbStringsHelper.GetString(CompactWusbStrings.Notification_Info_CableAssocIgnored_Title),
                                              CompactWusbStringsHelper.GetStringFormatted
                                              (CompactWusbStrings.Notification_Info_CableAssocIgnored_Tip, args.AssociatingDeviceName),
                                              ToolTipIcon.Warning, NotificationType.Association, 10000, args.AssociationIdentifier,
                                              OptionsNotificationClickedEventHandler);
        }
      }
    }

    #endregion
    #endregion

    private void remoteBootSelectToolStripMenuItem_Click(object sender, EventArgs e)
    {
      DeviceListViewItem item = null;
      try
      {
        // Asks the selected device to boot-select to admin. cmsDevice_Opening enables the item
        // only under its Ctrl, address and connection conditions.
        if( OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.RemoteBootSelect) && lvDevices.SelectedItems.Count > 0 )
        {
          item = lvDevices.SelectedItems[0] as DeviceListViewItem;
          if( item != null )
          {
            item.RemoteDevice.AttemptWirelessBootSelectToAdmin();
          }
        }
      }
      catch( Exception ex )
      { 
        Logging.Add(ex);
      }
    }
  }
}
