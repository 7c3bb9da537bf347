using System;
using Valdano.Utility.Log;
using Valdano.Replication;

namespace Valdano.Wireless.API
{
	/// <summary>
	///    A wrapper to make setup of the ReplicationManager a little easier.
	/// </summary>
	internal static class Client
	{
		/// <summary>
		///  Whether or not this client has been started.
		/// </summary>
		private static bool Started =  false;

		/// <summary>
		///   Starts this client.
		/// </summary>
		/// <returns>True if successful, false otherwise</returns>
		public static bool Start(Guid clientGuid, string clientName)
		{			 
			Logging.Add("WiCenterAPI.Server: Starting...");

			
 			// Start is one-shot until Stop succeeds; a second call only logs a warning and returns
 			// false.
 			if (!Started)
			{
        // The endpoint, client identity, IPC method, assemblies and event delegate must all be
        // registered before StartReplication runs, since that call uses them.
        ReplicationManager.RegisterEndPoint(ReplicationEndPoint.Client);

 				ClientReplication.RegisterClient(clientName, clientGuid);
        
        ReplicationManager.RegisterIpcMethod(ReplicationIpc.NamedPipes);
        // The assembly list is passed by reference, so extensions registered before this point are
        // the ones in use.
        ReplicationManager.RegisterAssemblies(WiCenterAPI.RadioAssemblies);
        // Replicated events are routed through WiCenterAPI.SendEvent so they reach the
        // application's UI thread when a synchronizer is set.
        ReplicationManager.SetSendEventDelegate(new OverrideEventSendDelegate(WiCenterAPI.SendEvent));

				
        if (ReplicationManager.StartReplication())
				{
          Logging.Add("ReplicationManager has been started, client has now been initialized");
					// Started is only set once replication is running, so a failed start can be
					// retried.
					Started =  true;
					return true;
				}
				else
				{
          Logging.Add("ReplicationManager failed to start replication.", MessageLevel.Error);
				}
			}
			else
			{
				Logging.Add("Cannot start client - it's already started", MessageLevel.Warning);
			}
			return false;
		}

		/// <summary>
		///   Stops this client.
		/// </summary>
		/// <returns>True if successful, false otherwise</returns>
		public static bool Stop()
		{			 
			Logging.Add("Client.Stop: Starting...");

			if (Started)
			{				
        // If stopping fails, Started stays true and Stop can be called again.
        if (!ReplicationManager.StopReplication())
				{
          Logging.Add("Client.Stop: ReplicationManager failed to stop replication");
				}
				else			
        {
          Started = false;
          Logging.Add("Client.Stop: Completed.");
          return true;
        }
			}
			else
			{
        Logging.Add("Client.Stop: Cannot Stop Client - it's not started", MessageLevel.Warning);
			}
      Logging.Add("Client.Stop: Failed...", MessageLevel.Warning);
			return false;
		}

    /// <summary>
    ///   Whether or not the client has been started.
    /// </summary>
    public static bool IsStarted
    {
      get
      {
        return Started;
      }
    }
  }
}
