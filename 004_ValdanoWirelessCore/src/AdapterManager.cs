using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using Valdano.Replication;
using Valdano.Utility.Log;
using Valdano.Wireless.Core.Interfaces;

namespace Valdano.Wireless.Core
{
  /// <summary>
  /// Provides adapter management, control, allows enumeration of available adapters along with their device
  /// protocols, and provides a method for searching for remote devices.
  /// </summary>
  [DebuggerDisplay("{GetType().Name}")]
  public abstract class AdapterManager : ReplicationBase
  {
    /// <summary>
    /// These identifiers key the replicated state shared with clients, so the member order is kept
    /// stable across server and client builds.
    /// </summary>
    [ReplicationIdentifier("FF121DE9-532C-4d93-8259-E7776E8BE8B4")]
    public enum AdapterManagerProperties
    {
      Adapters,
      AdapterProtocols,
      WirelessProtocols,
      ManageAdapters,
      ManagerState,
      AirplaneModeState,
      SupportsAutoConnections,
      Region
    }

    [ReplicationIdentifier("B36E48EC-172D-4548-92C8-2A6752B36E47")]
    public enum AdapterManagerMethods
    {
      GetAdapters,
      GetAdaptersState,
      InitiateRemoteDeviceSearch,
      CancelRemoteDeviceSearch,
      StartManagement,
      StopManagement,
      EnableAirplaneMode,
      DisableAirplaneMode
    }

    [ReplicationIdentifier("DAD9CF22-7F56-4930-BE57-51810AF8E649")]
    public enum AdapterManagerEvents
    {
      DiscoveryInitiatedEvent,
      DiscoveryCompletedEvent
    }

    private bool _alreadyDisposed;
    private bool _isInitialized;

    /// <summary>
    /// Constructor
    /// </summary>
    protected AdapterManager()
    { }

    /// <summary>
    /// Occurs when a request for device discovery is initiated.
    /// </summary>
    [ReplicationEvent(AdapterManagerEvents.DiscoveryInitiatedEvent)]
    public event ReplicationEventHandler<DiscoveryInitiatedArgs> DiscoveryInitiatedEvent;

    /// <summary>
    /// Occurs when device discovery has completed and all devices
    /// discovered are reported.
    /// </summary>
    [ReplicationEvent(AdapterManagerEvents.DiscoveryCompletedEvent)]
    public event ReplicationEventHandler<DiscoveryCompletedArgs> DiscoveryCompletedEvent;

    /// <summary>
    /// Dispose of managed resources.
    /// </summary>
    protected override void Dispose(bool isDisposing)
    {
      // Cleanup runs only once and only for an explicit dispose; the base Dispose is still called
      // every time.
      if (isDisposing && !_alreadyDisposed)
      {
        _alreadyDisposed = true;
        try
        {
          // The ListUpdated handler is detached before the lists are cleared, so clearing does not
          // drive the add and remove handlers on a manager that is already being torn down.
          AdapterProtocols.ListUpdated -= AdapterProtocols_ListUpdated;
          Adapters.Clear();
          AdapterProtocols.Clear();
          WirelessProtocols.Clear();
        }
        catch (Exception exception)
        {
          Logging.Add(exception);
        }
      }
      base.Dispose(isDisposing);
    }

    #region Properties

    /// <summary>
    /// A list of wireless protocols, that represent supported connection types, currently
    /// instantiated on the local system.
    /// </summary>
    [ReplicationProperty(AdapterManagerProperties.WirelessProtocols, IsPersistant = true)]
    public ReplicatedList<WirelessProtocol> WirelessProtocols
    {
      get { return GetProperty<ReplicatedList<WirelessProtocol>>(AdapterManagerProperties.WirelessProtocols); }
    }

    /// <summary>
    /// A list of adapters found on the local system.
    /// </summary>
    [ReplicationProperty(AdapterManagerProperties.Adapters, IsPersistant = true)]
    public ReplicatedList<Adapter> Adapters
    {
      get { return GetProperty<ReplicatedList<Adapter>>(AdapterManagerProperties.Adapters); }
    }

    /// <summary>
    /// A list of device protocols on the local system.
    /// </summary>
    [ReplicationProperty(AdapterManagerProperties.AdapterProtocols, IsPersistant = true)]
    public ReplicatedList<AdapterProtocol> AdapterProtocols
    {
      get { return GetProperty<ReplicatedList<AdapterProtocol>>(AdapterManagerProperties.AdapterProtocols); }
    }

    /// <summary>
    /// Determines whether or not the software manages wireless devices; usually used to disable software management when
    /// a physical switch has control of the devices.
    /// </summary>
    [ReplicationProperty(AdapterManagerProperties.ManageAdapters, IsPersistant = true)]
    [DefaultValue(true)]
    public virtual bool ManageAdapters
    {
      get { return GetProperty<bool>(AdapterManagerProperties.ManageAdapters); }
      set
      {
        SetProperty(AdapterManagerProperties.ManageAdapters, value);
      }
    }

    /// <summary>
    /// Specify whether or not the radio management mechanism is stopped or started.
    /// </summary>
    [ReplicationProperty(AdapterManagerProperties.ManagerState)]
    [DefaultValue(AdapterManagerState.Stopped)]
    public virtual AdapterManagerState ManagerState
    {
      get { return GetProperty<AdapterManagerState>(AdapterManagerProperties.ManagerState); }
      protected set { SetProperty(AdapterManagerProperties.ManagerState, value); }
    }

    /// <summary>
    /// Indicates whether or not Airplane mode is enabled; when enabled, indicates that every
    /// radio device should be turned off.
    /// </summary>
    [ReplicationProperty(AdapterManagerProperties.AirplaneModeState, IsPersistant = true)]
    [DefaultValue(AirplaneMode.Disabled)]
    public virtual AirplaneMode AirplaneModeState
    {
      get { return GetProperty<AirplaneMode>(AdapterManagerProperties.AirplaneModeState); }
      protected set { SetProperty(AdapterManagerProperties.AirplaneModeState, value); }
    }

    /// <summary>
    /// If using RemoteView this parameter will specify whether or not various wireless protocols should
    /// connect to remote devices without user input -- RemoteView the server requires users to authenticate
    /// all connections made.
    /// </summary>
    [ReplicationProperty(AdapterManagerProperties.SupportsAutoConnections)]
    [DefaultValue(false)]
    public bool SupportsAutoConnections
    {
      get { return GetProperty<bool>(AdapterManagerProperties.SupportsAutoConnections); }
      protected set { SetProperty(AdapterManagerProperties.SupportsAutoConnections, value); }
    }

    /// <summary>
    /// The global region identifier used to identify the country, province etc. where the device resides.
    /// </summary>
    [ReplicationProperty(AdapterManagerProperties.Region)]
    [DefaultValue(RegionIdentifier.Global)]
    public RegionIdentifier Region
    {
      get { return GetProperty<RegionIdentifier>(AdapterManagerProperties.Region); }
      protected internal set { SetProperty(AdapterManagerProperties.Region, value); }
    }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Request that adapters attempt locate remote devices; when complete the AdapterManager will fire the
    /// DiscoveryCompleted event.
    /// </summary>
    [ReplicationMethod(AdapterManagerMethods.InitiateRemoteDeviceSearch)]
    public virtual WiCenterResultCode InitiateRemoteDeviceSearch()
    {
      var success = WiCenterResultCode.OperationFailed;
      if (!_alreadyDisposed)
      {
        if (ReplicationManager.ReplicationEndPoint == ReplicationEndPoint.Client)
        {
          success = Invoke<WiCenterResultCode>(AdapterManagerMethods.InitiateRemoteDeviceSearch);
        }
        else if (ReplicationManager.ReplicationEndPoint == ReplicationEndPoint.Server)
        {
          try
          {
            foreach (var adapterProtocol in AdapterProtocols.SafeList)
            {
              // Each protocol has its own try block so one failing protocol does not stop the
              // search on the rest.
              try
              {
                if (adapterProtocol.InitializationState == AdapterProtocolInitializationState.Enabled)
                {
                  //call InitiateRemoteDeviceSearch for discoverable protocols; if IAllowConnectable and not IDiscoverable protocol then 
                  //assume that we will make the protocol connectable to initiate discovery.
                  if (adapterProtocol is IDiscoverable)
                  {
                    (adapterProtocol as IDiscoverable).InitiateRemoteDeviceSearch();
                  }
                  else if (adapterProtocol is IAllowConnectable)
                  {
                    (adapterProtocol as IAllowConnectable).SetConnectable(true);
                  }
                }
              }
              catch (Exception exception)
              {
                Logging.Add(exception);
              }
            }
            // Success is reported once the loop finishes, even if individual protocols logged a
            // failure.
            success = WiCenterResultCode.Success;
          }
          catch (Exception exception)
          {
            Logging.Add(exception);
          }
        }
      }
      return success;
    }

    /// <summary>
    /// Request that adapters cancel the search for remote devices; when complete the AdapterManager will fire the
    /// DiscoveryCompleted event.
    /// </summary>
    [ReplicationMethod(AdapterManagerMethods.CancelRemoteDeviceSearch)]
    public virtual WiCenterResultCode CancelRemoteDeviceSearch()
    {
      var success = WiCenterResultCode.OperationFailed;
      if (!_alreadyDisposed)
      {
        if (ReplicationManager.ReplicationEndPoint == ReplicationEndPoint.Client)
        {
          success = Invoke<WiCenterResultCode>(AdapterManagerMethods.CancelRemoteDeviceSearch);
        }
        else if (ReplicationManager.ReplicationEndPoint == ReplicationEndPoint.Server)
        {
          try
          {

            foreach (var adapter in Adapters.SafeList)
            {
              // One adapter failing does not prevent cancellation on the remaining adapters.
              try
              {
                //try to cancel discovery on each protocol on the adapter that is currently enabled...
                foreach (AdapterProtocol adapterProtocol in adapter.Protocols.SafeList)
                {
                  if (adapterProtocol.InitializationState == AdapterProtocolInitializationState.Enabled)
                  {
                    if (adapterProtocol is IDiscoverable)
                    {
                      (adapterProtocol as IDiscoverable).CancelRemoteDeviceSearch();
                    }
                    else if (adapterProtocol is IAllowConnectable)
                    {
                      (adapterProtocol as IAllowConnectable).SetConnectable(false);
                    }
                  }
                }
              }
              catch (Exception exception)
              {
                Logging.Add(exception);
              }
            }
            success = WiCenterResultCode.Success;
          }
          catch (Exception exception)
          {
            Logging.Add(exception);
          }
        }
      }
      return success;
    }

    /// <summary>
    /// Instructs the AdapterManager to start managing wireless adapter devices.
    /// </summary>
    [ReplicationMethod(AdapterManagerMethods.StartManagement)]
    public virtual WiCenterResultCode StartManagement()
    {
      return Invoke<WiCenterResultCode>(AdapterManagerMethods.StartManagement);
    }

    /// <summary>
    /// Instructs the AdapterManager to stop managing wireless adapter devices.
    /// </summary>
    [ReplicationMethod(AdapterManagerMethods.StopManagement)]
    public virtual WiCenterResultCode StopManagement()
    {
      return Invoke<WiCenterResultCode>(AdapterManagerMethods.StopManagement);
    }

    /// <summary>
    /// Instructs adapter management to turn off all protocols on all devices and perform a soft block.
    /// </summary>
    [ReplicationMethod(AdapterManagerMethods.EnableAirplaneMode)]
    public virtual void EnableAirplaneMode()
    {
      Invoke(AdapterManagerMethods.EnableAirplaneMode);
    }

    /// <summary>
    /// Instructs adapter management to turn on all protocols on all devices that are enabled in configuration
    /// and then release the soft block on any adapters.
    /// </summary>
    [ReplicationMethod(AdapterManagerMethods.DisableAirplaneMode)]
    public virtual void DisableAirplaneMode()
    {
      Invoke(AdapterManagerMethods.DisableAirplaneMode);
    }

    #endregion Methods

    /// <summary>
    /// The flag is plain state with no replication, so it is not visible to clients.
    /// </summary>
    internal bool IsInitialized
    {
      get { return _isInitialized; }
      set { _isInitialized = value; }
    }

    internal virtual void EnterSuspendMode() { }

    internal virtual void LeaveSuspendMode() { }

    internal virtual void OnManageAdaptersStopped() { }

    internal virtual void OnManageAdaptersStarted() { }

    /// <summary>
    /// Adds to protocolList the protocols this manager creates for the adapter; true when it
    /// added any.
    /// </summary>
    internal virtual bool HandleAdapterCreation(Adapter adapter, ref List<AdapterProtocol> protocolList)
    {
      return false;
    }

    /// <summary>
    /// The device interface classes whose devices this manager handles.
    /// </summary>
    internal virtual List<Guid> GetSupportedDevices()
    {
      return new List<Guid>();
    }

    /// <summary>
    /// The parent is always assigned, even when the protocol is already listed, while the Contains
    /// check keeps the list free of duplicates.
    /// </summary>
    internal void HandleAdapterProtocolCreation(AdapterProtocol protocol)
    {
      if (protocol == null) throw new ArgumentNullException("protocol");
      protocol.ParentManager = this;
      if (!AdapterProtocols.Contains(protocol))
      {
        AdapterProtocols.Add(protocol);
      }
    }

    /// <summary>
    /// The parent is assigned before the protocol is added, so list observers see a protocol that
    /// already has its parent set.
    /// </summary>
    internal virtual void HandleWirelessRadioCreation(WirelessProtocol wirelessProtocol, AdapterProtocol parent)
    {
      if (_alreadyDisposed) return;
      wirelessProtocol.ParentAdapterProtocol = parent;
      if (!WirelessProtocols.Contains(wirelessProtocol)) WirelessProtocols.Add(wirelessProtocol);
    }

    /// <summary>
    /// Returns the first protocol with a matching address, or null when none matches, when the
    /// manager is disposed, or when the lookup throws.
    /// </summary>
    internal AdapterProtocol GetAdapterProtocol(MacAddress macAddress)
    {
      if (_alreadyDisposed) return null;
      try
      {
        foreach (var adapterProtocol in AdapterProtocols.SafeList)
        {
          if (adapterProtocol.DeviceAddress == macAddress)
            return adapterProtocol;
        }
      }
      catch (Exception exception)
      {
        Logging.Add(exception);
      }
      return null;
    }

    /// <summary>
    /// Obtain a list of protocols in a specified state.
    /// </summary>
    public List<AdapterProtocol> GetAdapterProtocols(AdapterProtocolInitializationState state)
    {
      List<AdapterProtocol> adapterProtocols = new List<AdapterProtocol>();
      foreach (AdapterProtocol adapterProtocol in AdapterProtocols.SafeList)
      {
        if (adapterProtocol.InitializationState == state) adapterProtocols.Add(adapterProtocol);
      }
      return adapterProtocols;
    }

    /// <summary>
    /// Obtain a list of wireless protocols that have a specific authentication state.
    /// </summary>
    public List<WirelessProtocol> GetWirelessProtocols(WirelessRadioAuthentication authenticationState)
    {
      List<WirelessProtocol> wirelessProtocols = new List<WirelessProtocol>();
      foreach (WirelessProtocol wirelessProtocol in WirelessProtocols.SafeList)
      {
        if (wirelessProtocol.AuthenticationState == authenticationState)
          wirelessProtocols.Add(wirelessProtocol);
      }
      return wirelessProtocols;
    }

    /// <summary>
    /// Gets the number of authenticated wireless protocols on the local system.
    /// </summary>
    public int NumberOfAuthenticatedWirelessProtocols
    {
      get
      {
        int authenticatedProtocols = 0;
        foreach (WirelessProtocol wirelessProtocol in WirelessProtocols.SafeList)
        {
          if (wirelessProtocol.AuthenticationState == WirelessRadioAuthentication.Authenticated) authenticatedProtocols++;
        }
        return authenticatedProtocols;
      }
    }

    /// <summary>
    /// Gets the number of adapter protocols marked as present.
    /// </summary>
    public int NumberOfPresentAdapterProtocols
    {
      get
      {
        int protocols = 0;
        foreach (AdapterProtocol adapterProtocol in AdapterProtocols.SafeList)
        {
          if (adapterProtocol.IsPresent) protocols++;
        }
        return protocols;
      }
    }

    /// <summary>
    /// List of adapter protocols marked as present.
    /// </summary>
    public List<AdapterProtocol> PresentAdapterProtocols
    {
      get
      {
        var protocols = new List<AdapterProtocol>();
        foreach (AdapterProtocol adapterProtocol in AdapterProtocols.SafeList)
        {
          if (adapterProtocol.IsPresent) protocols.Add(adapterProtocol);
        }
        return protocols;
      }
    }

    #region Event Handling

    /// <summary>
    /// Discovery events from protocols are wired as they enter the list and unwired as they leave,
    /// so the manager relays events only from the protocols it currently holds.
    /// </summary>
    private void AdapterProtocols_ListUpdated(object sender, ReplicatedList<AdapterProtocol>.ReplicatedListUpdatedEventArgs e)
    {
      if (_alreadyDisposed) return;
      switch (e.ListUpdate)
      {
        case ReplicatedListUpdateEnum.ItemAdded:
          {
            e.Item.Disposed += protocol_Disposed;
            e.Item.DiscoveryCompletedEvent += protocol_DiscoveryCompletedEvent;
            e.Item.DiscoveryInitiatedEvent += protocol_DiscoveryInitiatedEvent;
            break;
          }
        case ReplicatedListUpdateEnum.ItemRemoved:
          {
            e.Item.Disposed -= protocol_Disposed;
            e.Item.DiscoveryCompletedEvent -= protocol_DiscoveryCompletedEvent;
            e.Item.DiscoveryInitiatedEvent -= protocol_DiscoveryInitiatedEvent;
            break;
          }
      }
    }

    /// <summary>
    /// Handlers are detached when a protocol is disposed as well, since a disposed protocol might
    /// never be removed from the list.
    /// </summary>
    private void protocol_Disposed(object sender, EventArgs e)
    {
      AdapterProtocol adapterProtocol = sender as AdapterProtocol;
      if (adapterProtocol != null)
      {
        adapterProtocol.Disposed -= protocol_Disposed;
        adapterProtocol.DiscoveryCompletedEvent -= protocol_DiscoveryCompletedEvent;
        adapterProtocol.DiscoveryInitiatedEvent -= protocol_DiscoveryInitiatedEvent;
      }
    }

    private void protocol_DiscoveryInitiatedEvent(object sender, DiscoveryInitiatedArgs e)
    {
      if (_alreadyDisposed) return;
      RaiseEvent(AdapterManagerEvents.DiscoveryInitiatedEvent, e);
    }

    private void protocol_DiscoveryCompletedEvent(object sender, DiscoveryCompletedArgs e)
    {
      if (_alreadyDisposed) return;
      RaiseEvent(AdapterManagerEvents.DiscoveryCompletedEvent, e);
    }

    /// <summary>
    /// The list handler is attached only on the server end, so only the server relays protocol
    /// discovery events; clients get them through replication of the manager's own events.
    /// </summary>
    protected internal override void OnItemInitialized()
    {
      if (ReplicationManager.ReplicationEndPoint == ReplicationEndPoint.Server)
      {
        AdapterProtocols.ListUpdated += AdapterProtocols_ListUpdated;
      }
      base.OnItemInitialized();
    }

    #endregion Event Handling

    /// <summary>
    /// The state is set to Running before the loop, so it reads Running even if every protocol
    /// fails to start. Only adapters that are present and enabled are started.
    /// </summary>
    protected void HandleStartManagement()
    {
      if (_alreadyDisposed) return;
      ManagerState = AdapterManagerState.Running;
      try
      {
        //instruct all available adapters to begin management...
        foreach (Adapter adapter in Adapters.SafeList)
        {
          if (adapter.Availability == AdapterAvailability.PresentEnabled)
          {
            try
            {
              foreach (AdapterProtocol protocol in adapter.Protocols.SafeList)
                protocol.StartManagement();
            }
            catch (Exception exception)
            {
              Logging.Add(exception);
            }
          }
        }
      }
      catch (Exception exception)
      {
        Logging.Add(exception);
      }
    }

    /// <summary>
    /// This walks the manager's flat protocol list, so every protocol is stopped whatever its
    /// adapter's availability; ManagerState is left unchanged here.
    /// </summary>
    protected void StopAdaptersManagement()
    {
      if (_alreadyDisposed) return;
      try
      {
        //stop management of each adapter protocol...
        foreach (AdapterProtocol adapterProtocol in AdapterProtocols.SafeList)
        {
          try
          {
            adapterProtocol.StopManagement();
          }
          catch (Exception exception)
          {
            Logging.Add(exception);
          }
        }
      }
      catch (Exception exception)
      {
        Logging.Add(exception);
      }
    }
  }
}
