/*
 * Switches the replication server side of the SDK on and off, guarded by the Started flag. Start
 * registers the server endpoint and named-pipe IPC and then registers the daemon's radio
 * assemblies. It next enables persistent replication under a registry path and starts replication,
 * and marks Started only when every step succeeds. Stop halts replication and resets the endpoint
 * and IPC to Invalid.
 */
using Valdano.Replication;
using Valdano.Utility.Log;

namespace Valdano.Wireless.SDK
{
    static class Server
    {
        private static readonly string BaseRegistryPath = "SOFTWARE\\Valdano\\BelvoNex";

        /// <summary>
        /// Set only after StartReplication succeeds and cleared by Stop, so a failed Start can be
        /// called again.
        /// </summary>
        private static bool Started = false;

        public static bool Start()
        {
            if (Started == false)
            {
                Valdano.Utility.Log.Logging.Add("WiCenterSDK Server is starting...");

                ReplicationManager.RegisterEndPoint(ReplicationEndPoint.Server);
                ReplicationManager.RegisterIpcMethod(ReplicationIpc.NamedPipes);
                // Reads WiCenterDaemon.RadioAssemblies, which LoadRadioAssemblies fills before
                // Server.Start runs. When registration fails, the method returns false without
                // logging anything.
                if (ReplicationManager.RegisterAssemblies(WiCenterDaemon.RadioAssemblies))
                {
                    ReplicationManager.EnablePersistentReplication(true, BaseRegistryPath);
                    if (ReplicationManager.StartReplication())
                    {
                        Started = true;
                        Valdano.Utility.Log.Logging.Add("Server has successfully started replication");
                        return true;
                    }
                    Valdano.Utility.Log.Logging.Add("Server failed to start replication - failed", MessageLevel.Error);
                }
            }
            else
            {
                Valdano.Utility.Log.Logging.Add("WiCenterSDK Server cannot be started because it is already started...", MessageLevel.Warning);
            }
            return false;
        }

        public static bool Stop()
        {
            if (Started == true)
            {
                Valdano.Utility.Log.Logging.Add("WiCenterSDK.Server is stoping...");
                // Replication is stopped before the endpoint and IPC registrations are reset to
                // Invalid.
                ReplicationManager.StopReplication();
                ReplicationManager.RegisterEndPoint(ReplicationEndPoint.Invalid);
                ReplicationManager.RegisterIpcMethod(ReplicationIpc.Invalid);
                Started = false;
                return true;
            }
            else
            {
                Valdano.Utility.Log.Logging.Add("WiCenterSDK.Server could not be stopped - it is not running.", MessageLevel.Warning);
            }
            return false;
        }
    }
}
