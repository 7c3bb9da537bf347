using System;
using System.ServiceProcess;
using System.Threading;
using Valdano.Utility.Helpers;
using Valdano.Utility.Log;

namespace Valdano.Wireless.API
{
  /// <summary>
  /// Watches the WiCenter service for applications that must wait until it runs.
  /// </summary>
  public static class WiCenterService
  {
    /// <summary>
    /// The name the service is installed under.
    /// </summary>
    private const string ServiceName = "WiCenterService";

    private static readonly object _watchLock = new object();
    private static bool _watching;

    /// <summary>
    /// Raised once per StartServiceWatch, when the service is seen running.
    /// </summary>
    public static event EventHandler WiCenterServiceStartedEvent;

    /// <summary>
    /// Starts watching the service; WiCenterServiceStartedEvent follows as soon as it runs, at
    /// once if it already does. A call while a watch is pending does nothing.
    /// </summary>
    public static void StartServiceWatch()
    {
      lock (_watchLock)
      {
        if (_watching) return;
        _watching = true;
      }
      // The monitor is added before the state is read, so a start in between is not missed.
      ServiceMonitor.AddService(ServiceName, ServiceMonitor_ServiceEvent);
      if (ServiceMonitor.CheckForServiceStates(ServiceName))
      {
        ServiceStarted();
      }
    }

    /// <summary>
    /// Blocks until the service runs, the time runs out or interrupt is set. True when the
    /// service runs.
    /// </summary>
    public static bool WaitForServiceStarted(int seconds, ManualResetEvent interrupt)
    {
      DateTime end = DateTime.Now.AddSeconds(seconds);
      while (!ServiceMonitor.CheckForServiceStates(ServiceName))
      {
        if (DateTime.Now >= end || (interrupt != null && interrupt.WaitOne(1000)))
        {
          Logging.Add("WiCenterService.WaitForServiceStarted: Stopped waiting, the service is not running.", MessageLevel.Warning);
          return false;
        }
        if (interrupt == null) Thread.Sleep(1000);
      }
      return true;
    }

    private static void ServiceMonitor_ServiceEvent(ServiceMonitorEventArgs args)
    {
      if (args.Status == ServiceControllerStatus.Running)
      {
        ServiceStarted();
      }
    }

    /// <summary>
    /// Ends the watch and raises the event; only the first caller of a watch gets through.
    /// </summary>
    private static void ServiceStarted()
    {
      lock (_watchLock)
      {
        if (!_watching) return;
        _watching = false;
      }
      ServiceMonitor.RemoveService(ServiceName);
      Logging.Add("WiCenterService: The service is running.");
      EventHandler handler = WiCenterServiceStartedEvent;
      if (handler != null)
      {
        handler(null, EventArgs.Empty);
      }
    }
  }
}
