/*
 * Polls Windows services on one background thread and calls a delegate when a watched service's
 * status changes, and also offers one-off start and running checks. AddService stores a tracker
 * per service name in a static dictionary and starts the polling thread if it is not already
 * running; RemoveService disposes the tracker and, once the dictionary is empty, stops the thread
 * and drops the dictionary. Every 1.5 seconds the thread copies the trackers under the
 * dictionary's lock and asks each to refresh, and a tracker that sees a new status raises its
 * delegate on a new short-lived thread. ThreadLock, Running and the two events coordinate starting
 * and stopping so that one polling thread exists at a time.
 */
using Valdano.Utility.Log;
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;

namespace Valdano.Utility.Helpers
{
    public static class ServiceMonitor
    {
        #region Public Interface
        /// <summary>
        /// Starts the specified service, and waits for it to start (8 seconds..)
        /// </summary>
        /// <param name="serviceName">The service to start</param>
        /// <returns>True if the service was started, false if there was an issue.</returns>
        public static bool StartService(string serviceName)
        {
            try
            {
                foreach (ServiceController sc in ServiceController.GetServices())
                {
                    // Matching is on DisplayName, compared exactly, not on the short service name;
                    // a matching service already Running is skipped, so the loop goes on and the
                    // method returns false.
                    if (sc.DisplayName == serviceName)
                    {
                        if (sc.Status != ServiceControllerStatus.Running)
                        {
                            sc.Start();
                            // WaitForStatus throws if Running is not reached within 8 seconds;
                            // that exception is caught below and the result is false.
                            sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 8));
                            return sc.Status == ServiceControllerStatus.Running;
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
        /// Adds a service to the common thread monitor
        /// </summary>
        /// <param name="serviceName">service name to monitor</param>
        /// <param name="del">callback to invoke</param>
        public static void AddService(string serviceName, ServiceMonitorEventDelegate del)
        {
            // An empty name or a null delegate throws to the caller; every later failure is only
            // logged.
            if (string.IsNullOrEmpty(serviceName))
                throw new ArgumentNullException("serviceName");
            if (del == null)
                throw new ArgumentNullException("del");

            Logging.Add(string.Format("ServiceMonitor.AddService: {0}", serviceName), MessageLevel.Trace);

            //create service monitoring thread
            if (TrackerList == null)
                TrackerList = new Dictionary<string, ServiceMonitorTracker>();

            ServiceController sc = null;
            try
            {
                // GetService only builds a controller; the tracker constructor then reads Status,
                // and if that read throws it happens before anything is added.
                sc = GetService(serviceName);
                if (sc != null)
                {
                    // Dictionary.Add throws for a name already tracked; the exception is logged
                    // below, the first tracker stays, and StartMonitoring is skipped for this
                    // call.
                    lock (TrackerList) { TrackerList.Add(serviceName, new ServiceMonitorTracker(del, serviceName, sc)); }
                    //if thread's already running, we're ok
                    StartMonitoring();
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Each name goes through the single-name overload, so only a null or empty entry, which
        /// throws, stops the loop early.
        /// </summary>
        public static void AddService(List<string> trackServices, ServiceMonitorEventDelegate del)
        {
            if (trackServices == null)
                throw new ArgumentNullException("trackServices");

            foreach (string svcName in trackServices)
                AddService(svcName, del);
        }

        public static void RemoveService(string serviceName)
        {
            // Returns at once when nothing is tracked; an unknown name is not an error, Remove
            // simply finds nothing.
            if (TrackerList == null)
                return;

            Logging.Add(string.Format("ServiceMonitor.RemoveService: {0}", serviceName), MessageLevel.Trace);

            ServiceMonitorTracker tracker = null;

            lock (TrackerList)
            {
                if (TrackerList.ContainsKey(serviceName))
                    tracker = TrackerList[serviceName];

                //remove tracker
                TrackerList.Remove(serviceName);
            }

            //cleanup for tracker, dispose will cancel the monitoring
            if (tracker != null)
                tracker.Dispose();

            tracker = null;

            //cleanup list if the list is empty
            if (TrackerList.Count == 0)
            {
                //cancel monitoring if empty
                EndMonitoring();
                // The dictionary is dropped only after EndMonitoring has waited for the thread to
                // exit, because the polling loop locks and reads it on every pass.
                TrackerList = null;
            }
        }

        public static void RemoveService(List<string> serviceNames)
        {
            foreach (string svc in serviceNames)
                RemoveService(svc);
        }

        /// <summary>
        /// Returns true only when every named service reports Running; an empty list gives true,
        /// and any error such as an unknown service name is logged and gives false.
        /// </summary>
        public static bool CheckForServiceStates(List<string> services)
        {
            try
            {
                foreach (String servicename in services)
                {
                    using (ServiceController sc = new ServiceController(servicename))
                    {
                        if (sc.Status != ServiceControllerStatus.Running)
                            return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
                return false;
            }
            return true;
        }

        public static bool CheckForServiceStates(string serviceName)
        {
            // Starting from Stopped makes a failed status read report the service as not running.
            ServiceControllerStatus status = ServiceControllerStatus.Stopped;
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    status = sc.Status;
                }
            }
            catch(Exception ex)
            {
                Logging.Add(ex);
            }
            return (status == ServiceControllerStatus.Running);
        }
        #endregion

        #region Tracker Class
        /// <summary>
        /// Holds one service's controller and the status last seen, which every poll compares
        /// against.
        /// </summary>
        private class ServiceMonitorTracker : IDisposable
        {
            private ServiceMonitorEventDelegate _eventDelegate;
            private string _serviceName;
            private bool _alreadyDisposed = false;
            private ServiceControllerStatus _lastStatus;
            private ServiceController _sc;

            public ServiceMonitorTracker(ServiceMonitorEventDelegate eventDelegate, string serviceName, ServiceController sc)
            {
                _eventDelegate = eventDelegate;
                _serviceName = serviceName;
                _sc = sc;
                // The starting status is read here, so a service's state at registration raises no
                // event; only later changes do.
                _lastStatus = sc.Status;
            }

            ~ServiceMonitorTracker()
            {
                Dispose(false);
            }
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            /// <summary>
            /// Clearing the delegate makes an event thread that has not yet read it raise nothing.
            /// </summary>
            private void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _alreadyDisposed = true;

                    _serviceName = null;
                    _eventDelegate = null;
                }
            }

            /// <summary>
            /// Runs on the polling thread. Example: a service stopped between polls can read
            /// Running, StopPending, then Stopped on three passes and raise two events; a state
            /// that lasts less than the 1.5-second gap between polls may never be seen.
            /// </summary>
            internal void RefreshStatus()
            {
                ThreadStart ts = null;
                try
                {
                    _sc.Refresh();
                    ServiceControllerStatus status = _sc.Status;
                    if (status != _lastStatus)
                    {
                        _lastStatus = status;
                        if (ts == null)
                        {
                            ts = delegate
                            {
                                Logging.Add("ServiceMonitor.RefreshStatus: Starting thread...", MessageLevel.Trace);

                                //raise event
                                if (_eventDelegate != null)
                                    _eventDelegate(new ServiceMonitorEventArgs(_serviceName, status));

                                Logging.Add("ServiceMonitor.RefreshStatus: Stopping thread...", MessageLevel.Trace);
                            };
                        }
                        // Each change gets its own thread so a slow handler does not hold up
                        // polling; status is captured as read on this pass, so each thread reports
                        // its own value, though threads from quick successive changes may run in
                        // any order.
                        new Thread(ts).Start();
                    }
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
            }

            public string ServiceName
            {
                get { return _serviceName; }
                set { _serviceName = value; }
            }

            public ServiceControllerStatus LastStatus
            {
                get { return _lastStatus; }
            }
        }
        #endregion

        #region Data Members
        /// <summary>
        /// Changed only under ThreadLock; the polling loop checks it between passes, and
        /// EndMonitoring clears it to make the loop exit.
        /// </summary>
        private static bool Running = false;
        /// <summary>
        /// Signalled by the polling thread when it ends; EndMonitoring waits on it.
        /// </summary>
        private static ManualResetEvent ThreadExitedEvent = new ManualResetEvent(false);
        /// <summary>
        /// Signalled by the polling thread once it has started; StartMonitoring waits on it.
        /// </summary>
        private static ManualResetEvent ThreadEnteredEvent = new ManualResetEvent(false);
        private static Dictionary<string, ServiceMonitorTracker> TrackerList;
        private static Thread ThreadMonitor = null;
        private static object ThreadLock = new object();
        #endregion

        #region Private Support Methods
        private static ServiceController GetService(string serviceName)
        {
            ServiceController sc = null;
            try
            {
                sc = new ServiceController(serviceName);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return sc;
        }

        private static void StartMonitoring()
        {
            lock (ThreadLock)
            {
                if (Running)
                    return;

                Running = true;

                // Both events are reset before the new thread starts so a signal left over from an
                // earlier thread is not taken for this one.
                ThreadEnteredEvent.Reset();
                ThreadExitedEvent.Reset();

                ThreadMonitor = new Thread(MonitorThread);
                ThreadMonitor.IsBackground = true;
                ThreadMonitor.Name = "ServiceMonitor";
                ThreadMonitor.Priority = ThreadPriority.BelowNormal;
                ThreadMonitor.Start();

                // Waiting here means the polling thread has begun by the time AddService returns.
                ThreadEnteredEvent.WaitOne();
            }
        }

        private static void EndMonitoring()
        {
            lock (ThreadLock)
            {
                if (!Running)
                    return;
                Running = false;
                // The thread only checks Running between passes and after its sleep, so this can
                // block for up to about 1.5 seconds plus one refresh of every tracker, all while
                // ThreadLock is held.
                ThreadExitedEvent.WaitOne();
                Thread.Sleep(10);
                ThreadMonitor = null;
            }
        }

        private static void MonitorThread()
        {
            List<ServiceMonitorTracker> _threadTrackerList = null;
            try
            {
                Logging.Add("ServiceMonitor.MonitorThread: Starting thread...", MessageLevel.Trace);
                ThreadEnteredEvent.Set();
                while (Running)
                {
                    //make a copy of the tracker list
                    lock (TrackerList) { _threadTrackerList = new List<ServiceMonitorTracker>(TrackerList.Values); }

                    // Working on a copy lets RefreshStatus and the handlers run without the
                    // dictionary's lock, so AddService and RemoveService are not held up by a slow
                    // poll; a tracker removed mid-pass may still be refreshed once.
                    foreach (ServiceMonitorTracker tracker in _threadTrackerList)
                    {
                        tracker.RefreshStatus();
                    }

                    //dont let the loop spin
                    if (Running)
                        Thread.Sleep(1500);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                Logging.Add("ServiceMonitor.MonitorThread: Stopping thread...", MessageLevel.Trace);
                // The finally block signals exit even when an exception ends the loop, so
                // EndMonitoring's wait is released.
                ThreadExitedEvent.Set();
            }
        }
        #endregion
    }

    /// <summary>
    /// Reports the service name given to AddService and the status read on the poll that saw the
    /// change.
    /// </summary>
    public class ServiceMonitorEventArgs : EventArgs
    {
        private string _serviceName;
        private ServiceControllerStatus _status;

        public ServiceMonitorEventArgs(string serviceName, ServiceControllerStatus status)
        {
            _serviceName = serviceName;
            _status = status;
        }

        private ServiceMonitorEventArgs(){}

        public string ServiceName
        {
            get { return _serviceName; }
        }

        public ServiceControllerStatus Status
        {
            get { return _status; }
        }
    }
}
