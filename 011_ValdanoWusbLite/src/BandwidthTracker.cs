using System;
using System.ComponentModel;
using System.Threading;
using System.Collections.Generic;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Replication;
using Valdano.Utility.Log;

namespace Valdano.WusbLite
{
    /// <summary>
    /// This class handles tracking the bandwidth for an IPerformanceMeasure object. The object will be tracked and handled automatically.
    /// A list is stored internally that contains performance statistics that are needed to draw the history graph.
    /// </summary>
    static class BandwidthTracker
    {
        // this tracks whether or not the tracker has been initialized, until it has been intialized the 
        // static properties can be inconsistent.
        private static bool started = false;
        // this determines how often the update objects within our dictionary (the bandwidth information) 
        private const int TrackerUpdateMs = 500;
        // this is how long each bandwidth statistics object is kept around
        private const int MeasurementStorageTimeSeconds = 300;    // 5 minutes
        // the keys are what are being bandwidth tracked, the values are what the readings are.
        private static Dictionary<IPerformanceMeasure, List<BandwidthTrackerContainer>> measurements = new Dictionary<IPerformanceMeasure, List<BandwidthTrackerContainer>>();
        // this is the timer that is used to get the bandwidth information.
        private static System.Threading.Timer updateTimer = null;
        // this is the object we use for invoking our events on the main thread.
        private static ISynchronizeInvoke synchronizer = null;
        // this variable tells us whether or not we should be tracking the bandwidth targets.
        private static bool monitoring = false;
        // this occurs when the stored measurements have been updated.
        public static event EventHandler BandwidthTrackingListUpdatedEvent;
        // this occurs when the list of tracked items or one of their properties changes.
        public static event EventHandler BandwidthTrackingPropertyUpdatedEvent;

        /// <summary>
        /// This method clears the list of stored bandwidth measurements.
        /// </summary>
        public static void ClearMeasurements(IPerformanceMeasure measuredObject)
        {
            // A null object is ignored: nothing is cleared and nothing is logged.
            if (measuredObject == null)
            {
                return;
            }

            try
            {
                // Device-side statistics are cleared before the stored readings. The object stays
                // in the dictionary with an empty list, so later timer ticks keep adding to it.
                measuredObject.ClearDeviceBandwidthStatistics();

                LockList();

                try
                {
                    foreach (KeyValuePair<IPerformanceMeasure, List<BandwidthTrackerContainer>> kvp in measurements)
                    {
                        if (kvp.Key == measuredObject)
                        {
                            // make sure to dispose of the objects. 
                            foreach (BandwidthTrackerContainer container in kvp.Value)
                            {
                                container.Dispose();
                            }

                            kvp.Value.Clear();
                        }
                    }
                }
                finally
                {
                    ReleaseLock();
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// This method returns all of the currently tracked statistic measurements.
        /// Note this will return an empty list if the object is invalid.
        /// </summary>
        public static List<BandwidthTrackerContainer> GetMeasurements(IPerformanceMeasure measuredObject)
        {
            // Starts empty, so an untracked or null object gives an empty list, never null.
            List<BandwidthTrackerContainer> returnValue = new List<BandwidthTrackerContainer>();

            LockList();

            try
            {
                foreach (KeyValuePair<IPerformanceMeasure, List<BandwidthTrackerContainer>> kvp in measurements)
                {
                    if (kvp.Key == measuredObject)
                    {
                        // A new list holding the same container references is returned. The caller
                        // can enumerate it without the lock while the timer appends, but the
                        // containers are shared and get disposed when pruned or cleared.
                        returnValue = new List<BandwidthTrackerContainer>(kvp.Value);
                        break;
                    }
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

            return returnValue;
        }

        /// <summary>
        /// This method returns the most recent measurement taken from the specified measured object.
        /// Note that this will return null if the object isn't valid.
        /// </summary>
        public static BandwidthTrackerContainer GetLastMeasurement(IPerformanceMeasure measuredObject)
        {
            // Null both when the object is not tracked and when it has no readings yet.
            BandwidthTrackerContainer returnValue = null;
            try
            {
                LockList();

                try
                {
                    foreach (KeyValuePair<IPerformanceMeasure, List<BandwidthTrackerContainer>> kvp in measurements)
                    {
                        if (kvp.Key == measuredObject)
                        {
                            if (kvp.Value.Count > 0)
                            {
                                // Readings are only appended, so the last entry is the newest.
                                returnValue = kvp.Value[kvp.Value.Count - 1];
                            }

                            break;
                        }
                    }
                }
                finally
                {
                    ReleaseLock();
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            return returnValue;
        }

        /// <summary>
        /// this method updates the bandwidth tracking timer, it must be done within dispatch if
        /// being done from another thread.
        /// </summary>
        static void UpdateTimerCallback(object state)
        {
            // Runs on a thread-pool thread. The timer is one-shot (period Infinite) and is
            // re-armed at the end, so callbacks never overlap. The real spacing is 500 ms plus the
            // time this takes.
            BandwidthTrackerContainer container = null;

            try
            {
                LockList();

                try
                {
                    foreach (KeyValuePair<IPerformanceMeasure, List<BandwidthTrackerContainer>> kvp in measurements)
                    {
                        // A tracked object that is not monitored gets no new reading and is not
                        // pruned either, so its old readings stay until cleared.
                        if (kvp.Key.PerformanceMonitoringEnabled)
                        {
                            // One reading per tick; with a 300 second window and 500 ms ticks a
                            // list holds at most about 600 readings.
                            kvp.Value.Add(new BandwidthTrackerContainer(kvp.Key.DeviceBandwidthDetails, DateTime.Now));

                            // drop the measurements that are older than the storage time.
                            while (kvp.Value.Count > 0)
                            {
                                // The oldest reading is always at index 0, so pruning stops at the
                                // first one still inside the window.
                                container = kvp.Value[0];
                                if (DateTime.Now.Subtract(container._entry).TotalSeconds > MeasurementStorageTimeSeconds)
                                {
                                    kvp.Value.RemoveAt(0);
                                    container.Dispose();
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                finally
                {
                    ReleaseLock();
                }

                // now send the update event on the main gui thread.
                if ((synchronizer != null) && (BandwidthTrackingListUpdatedEvent != null))
                {
                    // Invoke runs the handlers on the GUI thread and blocks this thread until they
                    // return. It comes after ReleaseLock so a handler that calls GetMeasurements
                    // can take the lock. Sender is null.
                    synchronizer.Invoke(BandwidthTrackingListUpdatedEvent, new object[2] { null, EventArgs.Empty });
                }

                // now that the bandwidth tracker has completed updating, re-set the timer.
                if (started && monitoring)
                {
                    // Re-armed only while started and monitoring. EndPerformanceMonitoring clears
                    // monitoring first, so a callback already running will not schedule another.
                    updateTimer.Change(TrackerUpdateMs, Timeout.Infinite);
                }
            }
            catch (Exception exx)
            {
                // An exception before the re-arm leaves the timer stopped.
                Logging.Add(exx);
            }
        }

        /// <summary>
        /// This method ends performance monitoring on all of the objects being tracked.
        /// </summary>
        public static void EndPerformanceMonitoring()
        {
            // Before Start the timer does not exist, so Begin and End both do nothing until Start.
            if (!started)
            {
                return;
            }

            try
            {
                if (monitoring)
                {
                    // notify ourselfs not to mess with the counters anymore, we dont want the bandwidth monitoring
                    // changes to go out if not needed.
                    monitoring = false;

                    // Tracked objects stay in the dictionary; only their readings are disposed and
                    // cleared, so BeginPerformanceMonitoring can resume them.
                    LockList();

                    try
                    {
                        foreach (KeyValuePair<IPerformanceMeasure, List<BandwidthTrackerContainer>> kvp in measurements)
                        {
                            kvp.Key.EndPerformanceMonitor();

                            // delete our current records.
                            foreach (BandwidthTrackerContainer container in kvp.Value)
                            {
                                container.Dispose();
                            }

                            kvp.Value.Clear();
                        }
                    }
                    finally
                    {
                        ReleaseLock();
                    }

                    // stop updating the timer.
                    updateTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// This method begins performance monitoring on all of the device bandwidth targets.
        /// </summary>
        public static void BeginPerformanceMonitoring()
        {
            if (!started)
            {
                return;
            }

            try
            {
                // A second call while already monitoring does nothing.
                if (!monitoring)
                {
                    // notify ourselfs the bandwidth statistics have started, this gets rid of issues
                    // with monitoring happening while we are trying to clear bw stats.
                    monitoring = true;

                    LockList();

                    try
                    {
                        foreach (KeyValuePair<IPerformanceMeasure, List<BandwidthTrackerContainer>> kvp in measurements)
                        {
                            // Objects added after this point get BeginPerformanceMonitor from
                            // HandleTrackObject, because monitoring is already set.
                            kvp.Key.BeginPerformanceMonitor();
                        }
                    }
                    finally
                    {
                        ReleaseLock();
                    }

                    // start updating the timer.
                    updateTimer.Change(TrackerUpdateMs, Timeout.Infinite);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// This method begins our bandwidth tracking, it must be in the main gui thread.
        /// </summary>
        public static void Start(ISynchronizeInvoke synch)
        {
            try
            {
                if (!started)
                {
                    started = true;

                    // The subscription below comes before walking the current items, so an item
                    // replicated in between is seen by at least one path. HandleTrackObject
                    // ignores an object already in the dictionary.
                    synchronizer = synch;

                    // subscribe to the replicated items update so we can handle adding and removing device infos to be tracked.
                    ReplicationManager.ReplicatedItemsUpdate += new EventHandler<ReplicationReplicatedItemsUpdated>(ReplicationManager_ReplicatedItemsUpdate);

                    // go through the already replicated base items and handle the tracking of device infos.
                    foreach (ReplicationBase baseItem in ReplicationManager.ReplicatedItemsCopy.Values)
                    {
                        if (baseItem is IPerformanceMeasure)
                        {
                            HandleTrackObject(baseItem as IPerformanceMeasure);
                        }
                    }

                    // this creates the timer object.
                    updateTimer = new System.Threading.Timer(new TimerCallback(UpdateTimerCallback), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// This method ends all bandwidth tracking.
        /// </summary>
        public static void Stop()
        {
            try
            {
                if (started)
                {
                    // Runs while started is still true, because EndPerformanceMonitoring returns
                    // early otherwise; started is cleared last for the same reason.
                    EndPerformanceMonitoring();

                    // stop the timer and release it.
                    updateTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    updateTimer.Dispose();

                    // Keys remain in the dictionary after Stop; only their readings are disposed.
                    LockList();

                    try
                    {
                        foreach (KeyValuePair<IPerformanceMeasure, List<BandwidthTrackerContainer>> kvp in measurements)
                        {
                            foreach (BandwidthTrackerContainer container in kvp.Value)
                            {
                                container.Dispose();
                            }

                            kvp.Value.Clear();
                        }
                    }
                    finally
                    {
                        ReleaseLock();
                    }

                    started = false;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// This method validates the object passed to us, if it is a valid device info then its added
        /// to our list of bandwidth tracking targets.
        /// </summary>
        static void HandleTrackObject(IPerformanceMeasure measuredObject)
        {
            // baseItem is null when the object is not a ReplicationBase; the resulting exception
            // is logged and the lock is still released.
            ReplicationBase baseItem = measuredObject as ReplicationBase;
            bool sendListUpdatedEvent = false;

            try
            {
                LockList();

                // A live object is added once and a destroyed one is removed and unsubscribed.
                // Repeating a call for either state changes nothing.
                if (!baseItem.Destroyed)
                {
                    if (!measurements.ContainsKey(measuredObject))
                    {
                        measurements.Add(measuredObject, new List<BandwidthTrackerContainer>());

                        // subscribe to events.
                        baseItem.OnCachedPropertyUpdate += new EventHandler<PropertyUpdateEventArgs>(baseItem_OnCachedPropertyUpdate);
                        // The Disposed handler routes back here, and the removal branch runs once
                        // Destroyed is set.
                        baseItem.Disposed += new EventHandler(baseItem_Disposed);

                        // now if we are actually monitoring the bandwidth, make sure to include the target.
                        if (monitoring)
                        {
                            measuredObject.BeginPerformanceMonitor();
                        }

                        sendListUpdatedEvent = true;
                    }
                }
                else
                {
                    if (measurements.ContainsKey(measuredObject))
                    {
                        // unsubscribe from events.
                        baseItem.OnCachedPropertyUpdate -= new EventHandler<PropertyUpdateEventArgs>(baseItem_OnCachedPropertyUpdate);
                        // A new delegate to the same static method compares equal, so this removes
                        // the handler added above.
                        baseItem.Disposed -= new EventHandler(baseItem_Disposed);

                        // delete the entry.
                        measurements.Remove(measuredObject);

                        sendListUpdatedEvent = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                // unlock so we dont deadlock. 
                ReleaseLock();
            }

            // Raised after the lock is released and on whatever thread called here, not through
            // the synchronizer.
            if (sendListUpdatedEvent)
            {
                SendBandwidthTrackingPropertyUpdatedEvent();
            }
        }
        
        /// <summary>
        /// this method sends an update to the upper levels that the tracking list has been added to
        /// or removed from.
        /// </summary>
        static void SendBandwidthTrackingPropertyUpdatedEvent()
        {
            try
            {
                if (BandwidthTrackingPropertyUpdatedEvent != null)
                {
                    BandwidthTrackingPropertyUpdatedEvent(null, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// This method locks the list of information that we process, it will wait 4 seconds and
        /// but also send a message indicating the lock has taken too long.
        /// </summary>
        public static void LockList()
        {
            // Waits up to 4 seconds, logs a warning, then waits with no limit, so it never gives
            // up. Monitor is re-entrant: a thread holding the lock may call this again but must
            // call ReleaseLock the same number of times.
            if (!Monitor.TryEnter(measurements, 4000))
            {
                // then tell someone we had a delay in trying to lock the only device info dictionary on the system.
                Logging.Add("BandwidthTracker.LockList: Wasn't able to aquire the lock in a timely manner.", MessageLevel.Warning);

                Monitor.Enter(measurements);
            }
        }

        /// <summary>
        /// This method releases our lock we have on the device info dictionary.
        /// </summary>
        public static void ReleaseLock()
        {
            Monitor.Exit(measurements);
        }

        /// <summary>
        /// This event is raised when the specified remote device object is destroyed.
        /// </summary>
        static void baseItem_Disposed(object sender, EventArgs e)
        {
            HandleTrackObject(sender as IPerformanceMeasure);
        }

        /// <summary>
        /// This event is raised when the remote device information has been updated.
        /// </summary>
        static void baseItem_OnCachedPropertyUpdate(object sender, PropertyUpdateEventArgs e)
        {
            if (e.PropertyIdentifier is IPerformanceMeasureProperty)
            {
                IPerformanceMeasureProperty updateProp = (IPerformanceMeasureProperty)e.PropertyIdentifier;
                IPerformanceMeasure remoteDevice = sender as IPerformanceMeasure;
                if (updateProp == IPerformanceMeasureProperty.IsPerformanceActive)
                {
                    // Starts the monitor for a device that becomes active while global monitoring
                    // is on, skipping one already enabled.
                    if (monitoring && remoteDevice.IsPerformanceActive && !remoteDevice.PerformanceMonitoringEnabled)
                    {
                        remoteDevice.BeginPerformanceMonitor();
                    }
                }

                // Bandwidth detail changes do not raise the property event; new readings reach the
                // UI through the list-updated event from the timer.
                if (updateProp != IPerformanceMeasureProperty.DeviceBandwidthDetails)
                {
                    SendBandwidthTrackingPropertyUpdatedEvent();
                }
            }
        }

        /// <summary>
        /// This event is raised when a base item is replicated or destroyed via replication.
        /// </summary>
        static void ReplicationManager_ReplicatedItemsUpdate(object sender, ReplicationReplicatedItemsUpdated e)
        {
            if (e.BaseItem is IPerformanceMeasure)
            {
                HandleTrackObject(e.BaseItem as IPerformanceMeasure);
            }
        }

        /// <summary>
        /// This property returns a list of the items being measured and their measurements.
        /// </summary>
        public static Dictionary<IPerformanceMeasure, List<BandwidthTrackerContainer>> Measurements
        {
            get
            {
                // The live dictionary is returned, not a copy. The timer thread changes its lists,
                // so callers should hold LockList while reading it.
                return measurements;
            }
        }
    }
}
