/*
 * Lets an application join the replication service: RegisterApplication collects radio extension
 * assemblies, subscribes to ClientReplication callbacks and starts the Client wrapper, which hands
 * those assemblies and SendEvent to the ReplicationManager. Registration completes only when
 * Client_ClientRegistered finds the replicated DeviceManager and HardwareManager and sets the
 * state to Registered; a connection error or a missing manager raises ServiceConnectionLostEvent
 * and unregisters. Every event, including those forwarded by the managers, goes through SendEvent,
 * which marshals onto the optional Synchronizer. The static registrationState field drives all
 * guards, and UnregisterApplication stops the client and clears the assemblies and synchronizer.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Reflection;
using Valdano.Replication;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;
using Valdano.Wireless.Core;

namespace Valdano.Wireless.API
{
  public enum RegistrationResult
  {
    Success = 0,
    Failed = 1,
    ConnectionToServiceFailed = 2
  }

  /// <summary>
  /// Order in the shown code: NotRegistered, RegistrationInProgress while the client starts,
  /// Registered once both managers are found, UnregistrationInProgress while the client stops, then
  /// NotRegistered again.
  /// </summary>
  public enum RegistrationState
  {
    Unknown,
    NotRegistered,
    RegistrationInProgress,
    Registered,
    UnregistrationInProgress
  };

  /// <summary>
  ///  The main accessor object for using functionality cross applications.
  /// </summary>
  public static class WiCenterAPI
  {
    public static event EventHandler ApplicationRegisteredEvent;
    public static event EventHandler ApplicationUnregisteredEvent;
    public static event EventHandler ServiceConnectionLostEvent;

    /// <summary>
    /// Locked for adding and clearing; RadioAssemblies hands out this same list object, while
    /// ClientAssemblies returns an array copy.
    /// </summary>
    private static List<Assembly> ExtensionAssemblies = new List<Assembly>();

    /// <summary>
    /// Duplicates are ignored, so an assembly registered here and again by RegisterApplication
    /// keeps a single entry.
    /// </summary>
    public static void RegisterClientRadioExtension(Assembly clientRadioExtension)
    {
      lock (ExtensionAssemblies)
      {
        if (!ExtensionAssemblies.Contains(clientRadioExtension))
        {
          ExtensionAssemblies.Add(clientRadioExtension);
        }
      }
    }

    /// <summary>
    /// Each assembly goes through the single-assembly method, so duplicates within the input or
    /// against earlier registrations are skipped.
    /// </summary>
    public static void RegisterClientRadioExtensions(List<Assembly> clientRadioExtensions)
    {
      foreach (Assembly a in clientRadioExtensions)
      {
        RegisterClientRadioExtension(a);
      }
    }

    /// <returns>RegistrationResult</returns>
    public static RegistrationResult RegisterApplication(Guid appGuid, string appName)
    {
      RegistrationResult result = RegistrationResult.Failed;
      
      Logging.Add("WiCenterAPI.RegisterApplication: Starting...");
      // Refuses only when Registered or RegistrationInProgress; from any other state, including
      // UnregistrationInProgress, registration goes ahead.
      if (!ApplicationRegistered && !RegistrationInProgress)
      {         
        registrationState = RegistrationState.RegistrationInProgress;
        ClientReplication.ClientRegistered += new EventHandler(Client_ClientRegistered);
        ClientReplication.ClientConnectionError += new EventHandler(Client_ClientConnectionError);

        // These two assemblies are added before Client.Start, because Start passes RadioAssemblies
        // to the ReplicationManager.
        RegisterClientRadioExtension(Assembly.GetAssembly(typeof(DeviceManager)));
        RegisterClientRadioExtension(Assembly.GetAssembly(typeof(Adapter)));
        // Success here only means replication started; the state stays RegistrationInProgress
        // until Client_ClientRegistered runs.
        if (Client.Start(appGuid, appName))
        {
          Logging.Add("WiCenterAPI.RegisterApplication: Client has successfully been started");
          result = RegistrationResult.Success;
        }
        else
        {
          Logging.Add("WiCenterAPI.RegisterApplication: Client has failed to be started", MessageLevel.Warning);
          // Subscriptions and state are rolled back so a later call can start again; assemblies
          // already added remain in the list.
          ClientReplication.ClientRegistered -= new EventHandler(Client_ClientRegistered);
          ClientReplication.ClientConnectionError -= new EventHandler(Client_ClientConnectionError);
          registrationState = RegistrationState.NotRegistered;
          result = RegistrationResult.Failed;
        } 
      }
      else
      {        
        Logging.Add(string.Format("WiCenterAPI.RegisterApplication: Cannot Register with WiCenterAPI - We are not registered: {0}", registrationState), MessageLevel.Warning);
        result = RegistrationResult.Failed;
      }

      return result;
    }
    
    public static void UnregisterApplication()
    {
      Logging.Add("WiCenterAPI.UnregisterApplication: Starting...");
      if (ApplicationRegistered || RegistrationInProgress)
      {
        if (RegistrationInProgress)
        {
          Logging.Add("WiCenterAPI.UnregisterApplication: RegistrationInProgress going to wait for it to complete first...");
          AccurateTimer timer = new AccurateTimer();
          timer.StartTimer();
          // Polls every 15 ms for at most 3000 ms; once that time passes, unregistration carries
          // on even if registration has not finished.
          while (RegistrationInProgress)
          {
            if (timer.HasTimerElapsed(3 * 1000))
            {
              break;
            }
            Thread.Sleep(15);
          }
        }
        registrationState = RegistrationState.UnregistrationInProgress;
        // Handlers are detached before stopping, so a registration callback or connection error
        // arriving during shutdown is not handled.
        ClientReplication.ClientRegistered -= new EventHandler(Client_ClientRegistered);
        ClientReplication.ClientConnectionError -= new EventHandler(Client_ClientConnectionError);

        // If Stop fails, the assemblies and synchronizer are kept, the state stays
        // UnregistrationInProgress and only the failure is logged.
        if (Client.Stop())
        {
          lock (ExtensionAssemblies)
          {
            ExtensionAssemblies.Clear();
          }
          // The synchronizer is reset, so an application that registers again must set it again to
          // have events marshalled.
          _synchronizer = null;

          registrationState = RegistrationState.NotRegistered;
          SendEvent(ApplicationUnregisteredEvent, new object[] { null, EventArgs.Empty });
          Logging.Add("WiCenterAPI.UnregisterApplication: Completed.");
          return;          
        }
      }
      else
      {
        Logging.Add("WiCenterAPI.UnregisterApplication: cannot unregister the application - it is not registered", MessageLevel.Warning);
      }
      Logging.Add("WiCenterAPI.UnregisterApplication: Failed.", MessageLevel.Warning);
    }

    internal static void SendEvent(Delegate del, object[] args)
    {
      if (del == null) { return; }
      try
      {
        // With a synchronizer that needs it, the delegate is queued through BeginInvoke and this
        // returns without waiting; otherwise the handlers run on the calling thread through
        // DynamicInvoke, and any exception they throw is logged, not rethrown.
        if (_synchronizer != null && _synchronizer.InvokeRequired)
        {                
          _synchronizer.BeginInvoke(del, args);
        }
        else
        {
          del.DynamicInvoke(args);
        }
      }
      catch (Exception ex)
      {
        Logging.Add(ex);
      }
    }

    internal static List<Assembly> RadioAssemblies
    {
      get
      {
        return ExtensionAssemblies;
      }
    }

    public static RegistrationState State
    {
      get
      {
        return registrationState;
      }
    }

    public static bool RegistrationInProgress
    {
      get
      {
        return registrationState == RegistrationState.RegistrationInProgress;
      }
    }

    public static bool ApplicationRegistered
    {
      get
      {
        return registrationState == RegistrationState.Registered;
      }
    }
    
    public static DeviceManager DeviceManager
    {
      get
      {        
        return _deviceManager;
      }
    }

    public static HardwareManager HardwareManager
    {
      get
      {        
        return _hardwareManager;
      }
    }

    private static RegistrationState registrationState = RegistrationState.NotRegistered;
    private static System.ComponentModel.ISynchronizeInvoke _synchronizer = null;
    public static System.ComponentModel.ISynchronizeInvoke Synchronizer
    {
      get { return _synchronizer; }
      set { _synchronizer = value; }
    }
    private static DeviceManager _deviceManager = null;
    private static HardwareManager _hardwareManager = null;

    /// <summary>
    /// Returns a new array on each read, so callers cannot change the registered list through it.
    /// </summary>
    public static Assembly[] ClientAssemblies
    {
      get
      {
        return ExtensionAssemblies.ToArray();
      }
    }

    #region Event Handlers

    /// <summary>
    /// ServiceConnectionLostEvent is sent first; UnregisterApplication then sends
    /// ApplicationUnregisteredEvent only if the client stops.
    /// </summary>
    private static void ErrorEncountered()
    {
      Logging.Add("WiCenterAPI.ErrorEncountered: Starting...");
      SendEvent(ServiceConnectionLostEvent, new object[] { null, EventArgs.Empty });

      UnregisterApplication();
    }

    private static void Client_ClientConnectionError(object sender, EventArgs e)
    {
      Logging.Add("WiCenterAPI.Client_ClientConnectionError: Starting...");
      ErrorEncountered();
    }

    private static void Client_ClientRegistered(object sender, EventArgs e)
    {
      bool success = true;
      try
      {
        Logging.Add("WiCenterAPI.Client_ClientRegistered: Starting...", MessageLevel.Warning);

        // Both lookups use as, so an item of some other type counts as missing, the same as null.
        _deviceManager = ReplicationManager.GetItem(typeof(DeviceManager)) as DeviceManager;       
        _hardwareManager = ReplicationManager.GetItem(typeof(HardwareManager)) as HardwareManager;

        if (_deviceManager == null)
        {
          success = false;
          Logging.Add("WiCenterAPI.Client_ClientRegistered: Device manager must be within our ReplicationManager.", MessageLevel.Error);
        }

        if (_hardwareManager == null)
        {
          success = false;
          Logging.Add("WiCenterAPI.Client_ClientRegistered: Hardware manager must be within our ReplicationManager.", MessageLevel.Error);
        }        
      }
      catch (Exception ex)
      {
        success = false;
        Logging.Add(ex);
      }
      // Both managers must be found; a missing one or any exception takes the error path, which
      // raises ServiceConnectionLostEvent and unregisters.
      if (success)
      {
        Logging.Add("WiCenterAPI.Client_ClientRegistered: Success");
        registrationState = RegistrationState.Registered;
        SendEvent(ApplicationRegisteredEvent, new object[] { null, EventArgs.Empty });
      }
      else
      {
        Logging.Add("WiCenterAPI.Client_ClientRegistered: Failed..", MessageLevel.Warning);
        ErrorEncountered();
      }
    }
    #endregion
  }
}
