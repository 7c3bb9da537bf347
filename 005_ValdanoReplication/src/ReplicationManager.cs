/*
 * Keeps a process-wide registry of replication types and identifier enums, parsed from registered
 * assemblies and keyed by Guid, plus a Guid-keyed dictionary of live replicated items. It routes
 * property sets, event raises and list updates to delegates installed by InitializeDelegates.
 * Callers register an endpoint and IPC method before StartReplication, and register the endpoint
 * before parsing any assembly with types, because the required item attribute depends on it. Both
 * collections serve as their own Monitor locks, and AddItem and RemoveItem raise their list events
 * only after releasing the lock. Incoming property bytes go through UpdateItemProperty, which on a
 * server rebroadcasts through SetPropertyAcrossIpc, and StopReplication waits on the counter those
 * send paths keep before tearing everything down.
 */
using System;
using System.Collections.Generic;
using Valdano.Utility.Log;
using System.Reflection;
using System.Runtime.InteropServices;
using Valdano.Utility.WindowsAPI;
using System.Threading;

namespace Valdano.Replication
{
    /// <summary>
    /// All state is static, so every caller in the AppDomain shares the same registry, delegates
    /// and start/stop flags.
    /// </summary>
    public static class ReplicationManager
    {
        #region vars
        /// <summary>
        /// Each entry holds the Guid-to-Type maps for one parsed assembly. Lookups walk this list
        /// in registration order and return the first match, and the list object is also the
        /// Monitor lock for every read and write of it.
        /// </summary>
        private static List<ReplicationAssembly> ReplicationAssemblies = new List<ReplicationAssembly>();
        /// <summary>
        /// A Guid appears at most once, because AddItem throws on a duplicate key. The dictionary
        /// object is also the Monitor lock taken by every accessor, including the
        /// ReplicatedItemsCopy snapshot.
        /// </summary>
        private static Dictionary<Guid, ReplicationBase> ReplicatedItems = new Dictionary<Guid, ReplicationBase>();

        /// <summary>
        /// Holds a copy of the methods that allow messages to be sent acrso IPC
        /// These are only available when ReplicationStarted == true
        /// </summary>
        private static PropertySetDelegate PropertySetDelegate;
        /// <summary>
        /// Installed by InitializeDelegates together with PropertySetDelegate and
        /// ReplicatedListItemUpdateDel, and reset to null by StopReplication; while it is null
        /// RaiseEvent only logs a warning.
        /// </summary>
        private static EventRaiseDelegate EventRaiseDelegate;
        /// <summary>
        /// Optional dispatcher set through SetSendEventDelegate; when present, SendEvent hands it
        /// each public event delegate and its arguments instead of invoking them directly.
        /// StopReplication resets it, so after a restart it has to be set again.
        /// </summary>
        private static OverrideEventSendDelegate SendEventDelegate;
        private static ReplicatedListItemUpdatedDelegate ReplicatedListItemUpdateDel;

        /// <summary>
        /// Changed only through EnablePersistentReplication, which requires a server endpoint;
        /// StartReplication reads both values to decide whether to load persisted state.
        /// </summary>
        private static bool PersistentReplicationEnabled = false;
        private static string PersistentReplicationRegistryPath = String.Empty;


        /// <summary>
        /// In the case of replication, you will always want to use the same Guid, so this allows you to choose the Guid
        /// </summary>
        private static Guid guidCreationOverride = Guid.Empty;

        /// <summary>
        /// True only while StopReplication is draining outstanding sends and tearing down; exposed
        /// through Stopping.
        /// </summary>
        private static bool ReplicationStopping = false;
        private static bool ReplicationStarted = false;
        /// <summary>
        /// Both stay Invalid until RegisterEndPoint and RegisterIpcMethod are called;
        /// StartReplication throws while either is Invalid, and StopReplication leaves both values
        /// in place.
        /// </summary>
        private static ReplicationEndPoint RegisteredEndPoint = ReplicationEndPoint.Invalid;
        private static ReplicationIpc ReplicationIpcMethod = ReplicationIpc.Invalid;

        /// <summary>
        /// Contains a count of how many ThreadPool Work Items are outstanding, this counter will be incremented before any anything 
        /// is send across any of the delegates (PropertySet,EventRaise)
        /// Once EventRaise/PropertySet is completed, then it is decremented.  
        /// </summary>
        private static int OutstandingThreadPoolWorkItems = 0;
        #endregion

        #region Replication Events
        /// <summary>
        /// Each pair is raised internal-first: the internal event is invoked directly on the
        /// calling thread, then the public one goes through SendEvent so an installed dispatcher
        /// can deliver it.
        /// </summary>
        internal static event EventHandler<ReplicationReplicatedItemsUpdated> InternalReplicatedItemsUpdate;
        public static event EventHandler<ReplicationReplicatedItemsUpdated> ReplicatedItemsUpdate;

        internal static event EventHandler<PropertyUpdateEventArgs> InternalReplicatedItemPropertyUpdate;
        public static event EventHandler<PropertyUpdateEventArgs> ReplicatedItemPropertyUpdate;
        #endregion

        #region Internal methods
        /// <summary>
        /// Creates an item through its parameterless constructor, public or not, and returns null
        /// on any failure. A type not assignable to ReplicationBase is logged as critical, a
        /// non-empty itemGuid already in ReplicatedItems is logged as a warning, and an exception
        /// from the constructor is logged too. Guid.Empty skips the duplicate check. This method
        /// does not add the instance to ReplicatedItems itself.
        /// </summary>
        internal static ReplicationBase ReplicationItemCreateInstance(Type replicationType, Guid itemGuid)
        {
            ReplicationBase retval = null;
            bool foundError = false;
            bool shouldCreateItem = true;


            if (!typeof(ReplicationBase).IsAssignableFrom(replicationType))
            {
                shouldCreateItem = false;
                Logging.Add("ReplicationManager.ReplicationItemCreateInstance(): ItemType was not derived from a ReplicationBase", MessageLevel.Critical);
            }

            if (itemGuid != Guid.Empty && ContainsItem(itemGuid) == true)
            {
                Logging.Add("ReplicationManager.ReplicationItemCreateInstance(): Item already exists", MessageLevel.Warning);
                foundError = true;
            }

            if (!foundError)
            {
                if (shouldCreateItem)
                {
                    // The override is in effect only for the constructor call and is reset to
                    // Guid.Empty in the finally block, so code that reads GuidCreationOverride
                    // while this instance is built sees itemGuid. Later constructions see
                    // Guid.Empty. Concurrent calls on different threads share this single static
                    // field.
                    GuidCreationOverride = itemGuid;
                    try
                    {
                        // The true argument lets Activator use a non-public parameterless
                        // constructor; the as cast yields null if the object is not a
                        // ReplicationBase.
                        retval = Activator.CreateInstance(replicationType, true) as ReplicationBase;
                    }
                    catch (Exception e)
                    {
                        Logging.Add(e);
                    }
                    finally
                    {
                        // Reached for both a thrown constructor and a failed cast, so every null
                        // result from the creation attempt is logged as critical here.
                        if (retval == null)
                        {
                            Logging.Add("ClientReplication.HandleCreateItem: ReplicationItem could not be created!!", MessageLevel.Critical);
                        }
                        GuidCreationOverride = Guid.Empty;
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// A null delegate means no subscribers and does nothing. Otherwise the installed
        /// SendEventDelegate receives the delegate and its args, or, with none installed,
        /// DynamicInvoke calls the subscribers synchronously on this thread. Any exception is
        /// logged and not rethrown, so the caller continues, but a subscriber that throws under
        /// DynamicInvoke stops the subscribers after it.
        /// </summary>
        internal static void SendEvent(Delegate del, params object[] args)
        {
            if (del == null) return;

            try
            {
                if (SendEventDelegate != null)
                {
                    SendEventDelegate(del, args);
                }
                else
                {
                    del.DynamicInvoke(args);
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Sends a property value through the installed delegate, identifying the property by its
        /// enum type's Guid and the enum's integer value. The field is copied to a local first, so
        /// StopReplication clearing it between the null check and the call cannot cause a null
        /// invocation. The increment comes before the call and the decrement sits in finally, so
        /// StopReplication's wait sees this send until it returns, even if it throws.
        /// </summary>
        internal static void SetPropertyAcrossIpc(ReplicationBase item, Guid enumIdentifier, int propertyEnum, object updatedValue)
        {
            PropertySetDelegate propertySetDelegate = PropertySetDelegate;
            Interlocked.Increment(ref OutstandingThreadPoolWorkItems);

            try
            {
                if (propertySetDelegate != null)
                {
                    propertySetDelegate(item, enumIdentifier, propertyEnum, updatedValue);
                }
                else
                {
                    Logging.Add("ReplicationManager.SetPropertyAcrossIpc: PropertySetDelegate was not set using InitializeDelegates", MessageLevel.Warning);

                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
            finally
            {
                Interlocked.Decrement(ref OutstandingThreadPoolWorkItems);
            }
        }

        /// <summary>
        /// Follows the same pattern as SetPropertyAcrossIpc for events: a local copy of the
        /// delegate, the counter held for the duration of the call, and failures logged and
        /// swallowed.
        /// </summary>
        internal static void RaiseEvent(ReplicationBase item, Guid enumIdentifier, int eventEnum, ReplicationEventArgs args)
        {
            EventRaiseDelegate eventRaiseDelegate = EventRaiseDelegate;
            Interlocked.Increment(ref OutstandingThreadPoolWorkItems);

            try
            {
                if (eventRaiseDelegate != null)
                {
                    eventRaiseDelegate(item, enumIdentifier, eventEnum, args);
                }
                else
                {
                    Logging.Add("EventRaiseDelegate was not set using InitializeDelegates", MessageLevel.Warning);
                }

            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
            finally
            {
                Interlocked.Decrement(ref OutstandingThreadPoolWorkItems);
            }
        }
        #endregion


        /// <summary>
        /// Monitor.Enter sets lockTaken only once the lock is acquired, so the finally block
        /// releases only a lock that was actually taken. Every locked accessor below uses this same
        /// pattern.
        /// </summary>
        internal static bool ContainsItem(Guid guid)
        {
            bool lockTaken = false;

            try
            {
                Monitor.Enter(ReplicatedItems, ref lockTaken);

                return ReplicatedItems.ContainsKey(guid);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(ReplicatedItems);
            }
        }

        /// <summary>
        /// An absent Guid returns false with item set to null, as Dictionary.TryGetValue does.
        /// </summary>
        internal static bool TryGetItem(Guid guid, out ReplicationBase item)
        {
            bool lockTaken = false;

            try
            {
                Monitor.Enter(ReplicatedItems, ref lockTaken);
                return ReplicatedItems.TryGetValue(guid, out item);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(ReplicatedItems);
            }
        }

        #region public methods
        /// <summary>
        /// Collects every registered replication type assignable to baseType, which includes
        /// baseType itself if it is registered. The Contains check keeps a type registered in two
        /// assemblies from appearing twice. The result is a new list owned by the caller and is
        /// empty when nothing matches.
        /// </summary>
        public static List<Type> GetDerivedTypes(Type baseType)
        {
            List<Type> retval = new List<Type>();
            bool lockTaken = false;

            try
            {
                Monitor.Enter(ReplicationAssemblies, ref lockTaken);
                foreach (ReplicationAssembly asm in ReplicationAssemblies)
                {
                    foreach (KeyValuePair<Guid, Type> kvp in asm.ReplicationTypes)
                    {
                        if (baseType.IsAssignableFrom(kvp.Value))
                        {
                            if (!retval.Contains(kvp.Value))
                            {
                                retval.Add(kvp.Value);
                            }
                        }
                    }
                }
                return retval;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(ReplicationAssemblies);
            }
        }

        /// <summary>
        /// Gets a replication item based off of its itemType.
        /// This is used to find single instances of a type.  Ie. HHFPort, ServerCoreConfig are single incstance
        /// </summary>
        /// <param name="instanceType">The type of replication item</param>
        /// <returns>null on error, otherwise the ReplicationItem</returns>
        public static ReplicationBase GetItem(Type itemType)
        {
            // Matches on exact runtime type, so an instance of a subclass of itemType is not
            // returned. When several items share the type, the first in dictionary enumeration
            // order wins, and null means none was found.
            if (itemType == null)
            {
                throw new ArgumentNullException("itemType");
            }

            if (itemType.IsAssignableFrom(typeof(ReplicationBase)))
            {
                throw new ArgumentException("Type is not derived from ReplicationBase");
            }


            bool lockTaken = false;

            try
            {
                Monitor.Enter(ReplicatedItems, ref lockTaken);

                foreach (KeyValuePair<Guid, ReplicationBase> kvp in ReplicatedItems)
                {
                    if (kvp.Value.GetType() == itemType)
                    {
                        return kvp.Value;
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ReplicatedItems);
                }
            }

            return null;
        }

        /// <summary>
        /// Will find or create a single instance replication item.
        /// </summary>
        /// <param name="itemType"></param>
        /// <returns></returns>
        public static ReplicationBase FindOrCreate(Type itemType)
        {
            if (itemType == null)
            {
                throw new ArgumentNullException("itemType");
            }

            if (itemType.IsAssignableFrom(typeof(ReplicationBase))) 
            {
                throw new ArgumentException("Type is not derived from ReplicationBase");
            }

            // The single-instance attribute must be declared on itemType itself; the false
            // argument ignores attributes inherited from base classes.
            if (itemType.GetCustomAttributes(typeof(ReplicationSingleInstanceAttribute), false).Length == 0)
            {
                throw new ArgumentException("Type does not have a single instance attribute applied");
            }

            // The search releases the lock before creating anything. Creation goes through
            // ReplicationItemCreateInstance with Guid.Empty, so the duplicate-Guid check is
            // skipped and the new item's Guid is whatever its construction picks. A failed
            // creation returns null.
            bool lockTaken = false;
            try
            {
                Monitor.Enter(ReplicatedItems, ref lockTaken);
                foreach (KeyValuePair<Guid, ReplicationBase> kvp in ReplicatedItems)
                {
                    if (kvp.Value.GetType() == itemType)
                    {
                        return kvp.Value;
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ReplicatedItems);
                }
            }
            return ReplicationItemCreateInstance(itemType, Guid.Empty);
        }

        /// <summary>
        /// An unknown Guid gives null rather than an exception. UpdateItemProperty checks for that
        /// null, while in GetItemEventArgs it ends in a caught exception.
        /// </summary>
        internal static ReplicationBase GetItem(Guid guid)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(ReplicatedItems, ref lockTaken);

                if (ReplicatedItems.ContainsKey(guid))
                {
                    return ReplicatedItems[guid];
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ReplicatedItems);
                }
            }

            return null;
        }

        /// <summary>
        /// Allows us to parse the higher level identifiers, such as the event type, enum type, and messageArgs
        /// to get what we need to actuall invoke the delegate for the event.
        /// </summary>
        /// <param name="itemGuid"></param>
        /// <param name="enumIdentifier"></param>
        /// <param name="eventArgsGuid"></param>
        /// <param name="args"></param>
        /// <param name="baseItem"></param>
        /// <param name="del"></param>
        internal static void GetItemEventArgs(Guid  itemGuid, Guid enumIdentifier, int eventId, Guid eventArgsGuid, out ReplicationEventArgs args, out ReplicationBase baseItem, out Delegate del)
        {
            Enum eventEnum = null;
            Type enumType = null;
            ReplicationBase baseItemTemp = null;
            ReplicationEventArgs argsTemp = null;

            // The outputs are cleared first and assigned only after every step succeeds. On any
            // failure, such as an unknown item, an unknown enum Guid from GetEnumType, or a null
            // item reaching GetEventDelegate, the exception is logged and all three outputs come
            // back null. The event arguments are themselves a replicated item, found by
            // eventArgsGuid and cast, so an item of another kind gives null args without an error.
            args = null;
            baseItem = null;
            del = null;
            
            try
            {
                baseItemTemp = GetItem(itemGuid);
                enumType = GetEnumType(enumIdentifier);
                argsTemp = GetItem(eventArgsGuid) as ReplicationEventArgs;
                
                // Enum.ToObject turns the integer back into a value of the looked-up enum type.
                // For example, eventId 2 yields the member whose value is 2, and an integer with
                // no named member still yields a value of that enum type.
                eventEnum = (Enum)Enum.ToObject(enumType, eventId);

                del = baseItemTemp.GetEventDelegate(eventEnum);

                args = argsTemp;
                baseItem = baseItemTemp;
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Sets the replicationItem replicationList to update.
        /// </summary>
        /// <param name="item">IReplicationBase item</param>
        /// <param name="args"></param>
        /// <returns></returns>
        internal static bool SetReplicationListUpdated(ReplicationBase item, Guid enumIdentifier, int propertyEnumValue, ReplicatedListEventArgs e)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            Enum enumIdent = null;
            Type type = null;
            bool retval = false;
            object val = null;

            try
            {
                // The list change is first forwarded to the list-update delegate, if one is
                // installed, keyed by the item's Guid. The property's current value is then read
                // back and announced through the internal and public property events. Any failure
                // after the null check, such as an unregistered enum Guid, is logged and
                // swallowed.
                Guid memberGuid = item.Guid;
                if (ReplicatedListItemUpdateDel != null)
                {
                    ReplicatedListItemUpdateDel(memberGuid, enumIdentifier, propertyEnumValue, e);
                }

                type = GetEnumType(enumIdentifier);
                enumIdent = (Enum)Enum.ToObject(type, propertyEnumValue);

                val = item.GetPropertyValue(enumIdent);

                SendReplicatedItemPropertyUpdateEvent(item, new PropertyUpdateEventArgs(enumIdent, val));
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return retval;
        }

        /// <summary>
        /// Updates the property on a replication item, using itemGuid as the lookup, and then deserializing the value which should represent the property type.
        /// </summary>
        /// <param name="itemGuid"></param>
        /// <param name="propertyNameId"></param>
        /// <param name="valueBytes"></param>
        /// <returns></returns>
        internal static bool UpdateItemProperty(Guid itemGuid, Guid enumIdentifier, int propertyId, byte[] valueBytes)
        {
            Enum propertyEnum = null;
            Type enumType = null;
            ReplicationBase baseItem = null;
            bool retval = false;
            object val = null;

            ReplicationProperty prop = null;

            // Finds the item, rebuilds the property enum from its Guid and integer id, converts
            // valueBytes to the property's declared type, and sets it. Unlike GetItemEventArgs,
            // nothing here is caught, so an unregistered enum Guid throws from GetEnumType to the
            // caller before the item check.
            baseItem = GetItem(itemGuid);
            enumType = GetEnumType(enumIdentifier);

            propertyEnum = (Enum)Enum.ToObject(enumType, propertyId);
            
            if (baseItem != null)
            {
                prop = baseItem.GetReplicationProperty(propertyEnum);

                val = ReplicationObjectConverter.ConvertToObject(prop.PropertyType, ref valueBytes);
                // SetValue's result decides both the return value and whether the value is
                // rebroadcast.
                retval = prop.SetValue(val);
                if (retval)
                {
                    // On the server, an accepted update is resent under the same enumIdentifier
                    // with the converted value; a property enum member with value 4 goes out as
                    // the integer 4. A client applies the update locally only.
                    if (ReplicationManager.ReplicationEndPoint == ReplicationEndPoint.Server)
                    {
                        // this will send it out to all clients.
                        ReplicationManager.SetPropertyAcrossIpc(baseItem, enumIdentifier, Convert.ToInt32(propertyEnum), val);
                    }
                }
            }
            else
            {
                // An unknown itemGuid is logged and reported as false without throwing.
                Logging.Add("ReplicationManager.UpdateItemProperty: There was a major problem - Item was not found, and a property update was requested for this object - ignoring this for now, but this HAS to be fixed", MessageLevel.Critical);
            }
            return retval;
        }

        /// <summary>
        /// StopReplication resets this to null, so it must be set again after a restart.
        /// </summary>
        public static void SetSendEventDelegate(OverrideEventSendDelegate del)
        {
            SendEventDelegate = del;
        }

        /// <summary>
        /// Call this before StartReplication and EnablePersistentReplication, and before
        /// registering any assembly that contains types, because ReplicationItemType throws while
        /// the endpoint is Invalid.
        /// </summary>
        public static void RegisterEndPoint(ReplicationEndPoint endPoint)
        {
            RegisteredEndPoint = endPoint;
        }

        /// <summary>
        /// Only StartReplication reads this, and it requires a value other than Invalid.
        /// </summary>
        public static void RegisterIpcMethod(ReplicationIpc ipcMethod)
        {
            ReplicationIpcMethod = ipcMethod;
        }

        /// <summary>
        /// Throws unless RegisterEndPoint(Server) was called first; otherwise it stores both values
        /// and returns true. The values take effect at the next StartReplication, which passes the
        /// registry path to PersistentReplication.
        /// </summary>
        public static bool EnablePersistentReplication(bool enabled, string registryPath)
        {
            if (RegisteredEndPoint != ReplicationEndPoint.Server)
            {
                throw new Exception("Only a server endpoint may enable PersistentReplication");
            }

            PersistentReplicationEnabled = enabled;
            PersistentReplicationRegistryPath = registryPath;
            return true;
        }
        
        /// <summary>
        /// Starts up replication based off of the configured Ipc method and endpoint
        /// </summary>
        /// <returns>true on success, otherwise false</returns>
        public static bool StartReplication()
        {
            // Both configuration checks throw before anything is logged or started. By contrast, a
            // second start or a failed endpoint start only returns false.
            if (ReplicationManager.IpcMethod == ReplicationIpc.Invalid)
            {
                throw new Exception("You must first set the Replication Ipc Method");
            }

            if (ReplicationManager.ReplicationEndPoint == ReplicationEndPoint.Invalid)
            {
                throw new Exception("You must first set the Replication endpoint");
            }

            bool retval = false;

            Logging.Add("ReplicationManager.StartReplication: Starting...", MessageLevel.Informational);
            if (ReplicationStarted == false)
            {
                // An endpoint outside Client and Server matches no case, leaves retval false, and
                // the method returns false.
                switch (RegisteredEndPoint)
                {
                    case ReplicationEndPoint.Client:
                        retval = ClientReplication.Start();
                        break;

                    case ReplicationEndPoint.Server:
                        retval = ServerReplication.Start();

                        // Persisted state is loaded only after the server has started
                        // successfully, and the items present are then given OnItemInitialized;
                        // without persistence, InitializeItems is not called from here.
                        if (retval && PersistentReplicationEnabled)
                        {
                            Logging.Add("ReplicationManager.StartReplication:: PersistentReplicationEnabled", MessageLevel.Informational);
                            PersistentReplication.SetRegistryKey(PersistentReplicationRegistryPath);
                            PersistentReplication.Load();

                            InitializeItems();
                        }
                        else
                        {
                            Logging.Add("ReplicationManager.StartReplication:: NOT PersistentReplicationEnabled", MessageLevel.Informational);
                        }
                        break;
                }

                if (retval == true)
                {
                    Logging.Add("ReplicationManager.StartReplication: Success.",MessageLevel.Informational);
                    // The started flag is set only on success, so a failed start can be retried.
                    ReplicationStarted = true;
                    return true;
                }
            }
            else
            {
                Logging.Add("ReplicationManager.StartReplication: Failed to start replication - it's already started", MessageLevel.Warning);
            }

            return false;
        }

        /// <summary>
        /// Calls OnItemInitialized on each current item while holding the ReplicatedItems lock.
        /// Adding or removing an item from inside that call changes the dictionary mid-enumeration
        /// and makes the next step of the loop throw. An exception from any item propagates to
        /// StartReplication's caller.
        /// </summary>
        private static void InitializeItems()
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(ReplicatedItems, ref lockTaken);
                foreach (ReplicationBase bItem in ReplicatedItems.Values)
                {
                    bItem.OnItemInitialized();
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ReplicatedItems);
                }
            }
        }

        /// <summary>
        /// Tells the ReplicationManager to Stop all Replication activity
        /// Note: This will wait for outstanding ThreadPool work items to complete.
        /// </summary>
        /// <returns></returns>
        public static bool StopReplication()
        {
            // Teardown runs in this order: mark Stopping, drain in-flight sends, stop the
            // endpoint, clear the delegates, dispose items and assemblies, then unload
            // persistence. The method returns true only after a full stop. When replication is not
            // started it logs a warning and returns false, and an exception escaping any step is
            // logged and returns false with both Started and Stopping left true.
            Logging.Add("ReplicationManager.StopReplication: Starting...", MessageLevel.Informational);
            try
            {
                if (ReplicationStarted == true)
                {
                    AccurateTimer accTimer = new AccurateTimer();
                    ReplicationStopping = true;
                    accTimer.StartTimer();

                    // Have a minor wait for any outstanding network requests, since we will pull the rug under them.
                    while (OutstandingThreadPoolWorkItems > 0)
                    {
                        Logging.Add("ReplicationManager.StopReplication: Waiting for ThreadPool Work Items to complete...", MessageLevel.Informational);
                        // Polls every 50 ms, logging each time, and gives up once
                        // HasTimerElapsed(10000) reports true; the stop then continues even with
                        // sends still outstanding.
                        System.Threading.Thread.Sleep(50);
                        if (accTimer.HasTimerElapsed(10000))
                        {
                            Logging.Add("ReplicationManager.StopReplication: Stop took too long - timing out", MessageLevel.Warning);
                            break;
                        }
                    }

                    switch (RegisteredEndPoint)
                    {
                        case ReplicationEndPoint.Client:
                            ClientReplication.Stop();
                            break;

                        case ReplicationEndPoint.Server:
                            ServerReplication.Stop();
                            break;

                        // StartReplication refuses an Invalid endpoint, so this branch is reached
                        // only if RegisterEndPoint changed the value after replication started.
                        default:
                            Logging.Add("ReplicationManager.StopReplication: nvalid endpoint registered", MessageLevel.Critical);
                            break;
                    }

                    // With these cleared, later SetPropertyAcrossIpc and RaiseEvent calls log
                    // warnings instead of sending, list updates are not forwarded, and SendEvent
                    // falls back to direct invocation until InitializeDelegates and
                    // SetSendEventDelegate run again.
                    EventRaiseDelegate = null;
                    PropertySetDelegate = null;
                    ReplicatedListItemUpdateDel = null;
                    SendEventDelegate = null;

                    // Items are disposed from a snapshot, so Dispose runs outside the
                    // ReplicatedItems lock; each failure is logged and the loop continues with the
                    // next item.
                    foreach (ReplicationBase item in ReplicatedItemsCopy.Values)
                    {
                        try
                        {
                            item.Dispose();
                        }
                        catch (Exception e)
                        {
                            Logging.Add(e);
                        }
                    }

                    ReplicationBase.ClearPropertyInfoList();
                    bool lockTaken = false;

                    try
                    {
                        // Registered assemblies are disposed and the list is emptied under its
                        // lock, so types and enums must be registered again before anything can be
                        // resolved after a restart.
                        Monitor.Enter(ReplicationAssemblies, ref lockTaken);
                        foreach (ReplicationAssembly rAssembly in ReplicationAssemblies)
                        {
                            try
                            {
                                rAssembly.Dispose();
                            }
                            catch (Exception e)
                            {
                                Logging.Add(e);
                            }
                        }

                        ReplicationAssemblies.Clear();
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(ReplicationAssemblies);
                        }
                    }

                    PersistentReplication.Unload();
                    // The endpoint and IPC method remain registered, so StartReplication can be
                    // called again without setting them.
                    ReplicationStarted = false;
                    ReplicationStopping = false;

                    return true;
                }
                else
                {
                    Logging.Add("ReplicationManager cannot stop replication - its not started", MessageLevel.Warning);
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }

            return false;
        }

        /// <summary>
        /// A simple utility to store refereces to libraries private static methods, so that as API's change we can
        /// accomodate the back-end replication library without changing the Server/Client replication library code files.
        /// </summary>
        /// <param name="setDel"></param>
        /// <param name="eventDel"></param>
        /// <param name="listUpdateDel"></param>
        internal static void InitializeDelegates(PropertySetDelegate propertySetDel, EventRaiseDelegate eventRaiseDel, ReplicatedListItemUpdatedDelegate replicatedListItemUpdateDel)
        {
            // Each reference replaces the previous one. Passing null disables that path: property
            // and event sends then log warnings, and list updates are skipped.
            PropertySetDelegate = propertySetDel;
            EventRaiseDelegate = eventRaiseDel;
            ReplicatedListItemUpdateDel = replicatedListItemUpdateDel;
        }

        /// <summary>
        /// Parses a list of assemblies for their replication attributes and stores them in the ReplicationManager
        /// </summary>
        /// <param name="assemblyList"></param>
        public static bool RegisterAssemblies(List<Assembly> assemblyList)
        {
            // Each assembly is parsed independently; a failure is logged as critical and the
            // remaining assemblies are still parsed. The method returns true in every case where
            // it returns, so the result does not report a failed assembly.
            foreach (Assembly asm in assemblyList)
            {
                try
                {
                    RegisterAssembly(asm);
                }
                catch (Exception e)
                {
                    Logging.Add(e);
                    Logging.Add(String.Format("ReplicationManager encountered an exception while parsing assembly: {0}", asm.ToString()), MessageLevel.Critical);
                    Logging.Add("ReplicationManager will continue parsing the rest of the assemblies, however this may cause a serious issue", MessageLevel.Critical);
                }
            }

            return true;
        }

        /// <summary>
        /// Parses an assembly for replication attributes and adds them to the list of replicated assemblies that this manager will send to remote connections and create instanecs of
        /// </summary>
        /// <param name="assembly"></param>
        public static void RegisterAssembly(Assembly assembly)
        {
            // Unlike RegisterAssemblies, exceptions from parsing propagate to the caller here.
            ParseAssembly(assembly);
        }
        
        /// <summary>
        /// Resolves an enum Guid by searching the registered assemblies in order. An unregistered
        /// Guid throws rather than returning null, so UpdateItemProperty and
        /// SetReplicationListUpdated fail on unknown enums.
        /// </summary>
        public static Type GetEnumType(Guid enumGuid)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(ReplicationAssemblies, ref lockTaken);
                Type enumType = null;
                foreach (ReplicationAssembly rAssembly in ReplicationAssemblies)
                {
                    if (rAssembly.ReplicationEnums.TryGetValue(enumGuid, out enumType))
                    {
                        return enumType;
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ReplicationAssemblies);
                }
            }

            throw new Exception("Enum type was not defined.");
        }

        /// <summary>
        /// The same ordered lookup for replication types, throwing when no registered assembly
        /// defines the Guid; IsTypeDefined is the non-throwing check for the same condition.
        /// </summary>
        public static Type GetDefinedType(Guid typeGuid)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(ReplicationAssemblies, ref lockTaken);
                foreach (ReplicationAssembly rAssembly in ReplicationAssemblies)
                {
                    if (rAssembly.IsReplicationTypeDefined(typeGuid))
                    {
                        return rAssembly.GetReplicationTypeForGuid(typeGuid);
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ReplicationAssemblies);
                }
            }

            throw new Exception("Type was not defined");
        }

        /// <summary>
        /// Attempts to determine if a type is defined within a currently registered assembly.
        /// </summary>
        /// <param name="typeGuid"></param>
        /// <returns>True if the type is currently defined, otherwise false.</returns>
        public static bool IsTypeDefined(Guid typeGuid)
        {
            bool lockTaken = false;

            try
            {
                Monitor.Enter(ReplicationAssemblies, ref lockTaken);
                foreach (ReplicationAssembly rAssembly in ReplicationAssemblies)
                {
                    if (rAssembly.IsReplicationTypeDefined(typeGuid))
                    {
                        return true;
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ReplicationAssemblies);
                }
            }

            return false;
        }

        /// <summary>
        /// Attempts to determine if a assembly Guid is defined and currently being replicated.
        /// </summary>
        /// <param name="assemblyGuid"></param>
        /// <returns>True if the assembly guid is being replicated, otherwise false.</returns>
        public static bool IsAssemblyReplicated(Guid assemblyGuid)
        {
            // Compares against the Guid that ParseAssembly read from each assembly's
            // GuidAttribute.
            bool lockTaken = false;

            try
            {
                Monitor.Enter(ReplicationAssemblies, ref lockTaken);
                foreach (ReplicationAssembly rAssembly in ReplicationAssemblies)
                {
                    if (rAssembly.AssemblyGuid == assemblyGuid)
                    {
                        return true;
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ReplicationAssemblies);
                }
            }

            return false;
        }

        /// <summary>
        /// Gets all Replicated ITems, including Types, and Enums
        /// </summary>
        /// <returns></returns>
        public static List<Guid> GetAllReplicationGuids()
        {
            // Returns the union of type and enum Guids across all assemblies, types before enums
            // within each assembly, with duplicates dropped. Because List.Contains is linear, the
            // work grows with the square of the number of Guids. The list is empty when nothing is
            // registered.
            List<Guid> guids = new List<Guid>();
            bool lockTaken = false;

            try
            {
                Monitor.Enter(ReplicationAssemblies, ref lockTaken);
                foreach (ReplicationAssembly rAssembly in ReplicationAssemblies)
                {
                    foreach (Guid gTemp in rAssembly.ReplicationTypes.Keys)
                    {
                        if (!guids.Contains(gTemp))
                        {
                            guids.Add(gTemp);
                        }
                    }

                    foreach (Guid gTemp in rAssembly.ReplicationEnums.Keys)
                    {
                        if (!guids.Contains(gTemp))
                        {
                            guids.Add(gTemp);
                        }
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ReplicationAssemblies);
                }
            }

            return guids;
        }

        /// <summary>
        /// Given a ReplicatedItem's type, this determines the assemblyGuid that it was defined in.
        /// </summary>
        /// <param name="replicatedItemType"></param>
        /// <returns></returns>
        public static Guid GetAssemblyGuid(Type replicatedItemType)
        {
            // GetGuidForType takes and releases the ReplicationAssemblies lock itself before this
            // method takes it, and throws for an unregistered type before any search here. The
            // first assembly reporting the Guid as replicated supplies the result.
            Guid itemGuid = GetGuidForType(replicatedItemType);
            bool lockTaken = false;
            Guid retval;

            try
            {
                Monitor.Enter(ReplicationAssemblies, ref lockTaken);
                foreach (ReplicationAssembly rAssembly in ReplicationAssemblies)
                {
                    if (rAssembly.IsReplicated(itemGuid))
                    {
                        retval = rAssembly.AssemblyGuid;
                        return retval;
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ReplicationAssemblies);
                }
            }

            throw new Exception("Unable to find the Assembly guid - shoudln't happen");
        }

        /// <summary>
        /// A null item or an empty Guid throws, and a Guid already present throws with the
        /// dictionary unchanged. After the lock is released, the item's cached property updates are
        /// wired to the manager's property events and the Added event is raised, so handlers run
        /// without the lock held.
        /// </summary>
        public static void AddItem(ReplicationBase baseitem)
        {
            if (baseitem == null)
            {
                throw new ArgumentNullException("baseItem");
            }

            if (baseitem.Guid == Guid.Empty)
            {
                throw new ArgumentException("Guid was empty.");
            }

            bool lockTaken = false;
            try
            {
                Monitor.Enter(ReplicatedItems, ref lockTaken);

                if (ReplicatedItems.ContainsKey(baseitem.Guid))
                {
                    throw new Exception("Object already exists within the list.");
                }

                ReplicatedItems.Add(baseitem.Guid, baseitem);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ReplicatedItems);
                }
            }

            baseitem.InternalOnCachedPropertyUpdate += new EventHandler<PropertyUpdateEventArgs>(baseitem_OnPropertyUpdate);

            SendReplicatedItemsUpdateEvent(new ReplicationReplicatedItemsUpdated(ReplicationListUpdate.Added, baseitem));
        }

        /// <summary>
        /// Returns false for an unknown Guid; otherwise removal continues through the overload that
        /// takes the item.
        /// </summary>
        public static bool RemoveItem(Guid itemGuid)
        {
            ReplicationBase baseItem = null;
            // This lookup takes the ReplicatedItems lock.
            if (TryGetItem(itemGuid, out baseItem))
            {
                return RemoveItem(baseItem);
            }

            return false;
        }

        /// <summary>
        /// Remvoe the rep item form our internal list of replication items
        /// </summary>
        /// <param name="desc">the item to remove</param>
        /// <returns>true on success</returns>
        public static bool RemoveItem(ReplicationBase baseItem)
        {
            if (baseItem == null)
            {
                throw new ArgumentNullException("baseItem");
            }

            // Removal is decided by Guid under the lock. Only when an entry was actually removed
            // does the method unhook the property handler, raise the Removed event and dispose the
            // item, in that order, so Removed handlers still see an undisposed item. An item that
            // is not present returns false and is left undisposed.
            bool retval = false;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(ReplicatedItems, ref lockTaken);

                if (ReplicatedItems.Remove(baseItem.Guid))
                {
                    retval = true;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ReplicatedItems);
                }
            }

            if (retval)
            {
                // A new delegate for the same static method compares equal to the one added in
                // AddItem, so this unsubscribes it.
                baseItem.InternalOnCachedPropertyUpdate -= new EventHandler<PropertyUpdateEventArgs>(baseitem_OnPropertyUpdate);

                SendReplicatedItemsUpdateEvent(new ReplicationReplicatedItemsUpdated(ReplicationListUpdate.Removed, baseItem));

                baseItem.Dispose();
            }
            return retval;
        }

        /// <summary>
        /// Maps an enum value's type to the Guid it was registered under; only the type matters,
        /// not the member. A null argument throws from GetType before the lock is taken, and an
        /// unregistered enum type throws after the search.
        /// </summary>
        public static Guid GetGuidForEnum(Enum enumIdentifier)
        {
            bool lockTaken = false;
            Type eType = enumIdentifier.GetType();

            try
            {
                Monitor.Enter(ReplicationAssemblies, ref lockTaken);

                foreach (ReplicationAssembly rAssembly in ReplicationAssemblies)
                {
                    if (rAssembly.IsReplicationEnumDefined(eType))
                        return rAssembly.GetReplicationGuidForEnum(eType);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ReplicationAssemblies);
                }
            }

           throw new Exception("Could not find guid for Enum Type -- Should not happen");
        }

        /// <summary>
        /// Counterpart for replication types, searched in registration order; the exception text
        /// includes the type name.
        /// </summary>
        public static Guid GetGuidForType(Type type)
        {
            bool lockTaken = false;

            try
            {
                Monitor.Enter(ReplicationAssemblies, ref lockTaken);

                foreach (ReplicationAssembly rAssembly in ReplicationAssemblies)
                {
                    if (rAssembly.IsReplicationTypeDefined(type))
                        return rAssembly.GetReplicationGuidForType(type);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ReplicationAssemblies);
                }
            }

            throw new Exception("Could not find guid for Type -- Should not happen: " + type.ToString());
        }

        #endregion

        #region properties
        /// <summary>
        /// Makes a copy of the replicated items and returns it.
        /// Calling this method ensures an atomic operation, and will be somewhat kinder to your processor than getting an individual item.
        /// 
        /// So if processing a list of items, you should call this function once and store it.
        /// </summary>
        public static Dictionary<Guid, ReplicationBase> ReplicatedItemsCopy
        {
            get
            {
                Dictionary<Guid, ReplicationBase> dictionaryCopy = null;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(ReplicatedItems, ref lockTaken);
                    // The copy holds the same item references. Later adds and removes do not
                    // affect it, but changes made to the items themselves are visible through it.
                    dictionaryCopy = new Dictionary<Guid, ReplicationBase>(ReplicatedItems);
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(ReplicatedItems);
                    }
                }

                return dictionaryCopy;
            }
        }

        public static ReplicationIpc IpcMethod
        {
            get
            {
                return ReplicationIpcMethod;
            }
        }

        /// <summary>
        /// The property shares its name with its enum type; C# still resolves
        /// ReplicationEndPoint.Server inside this class to the enum member.
        /// </summary>
        public static ReplicationEndPoint ReplicationEndPoint
        {
            get
            {
                return RegisteredEndPoint;
            }
        }

        public static bool Stopping
        {
            get
            {
                return ReplicationStopping;
            }
        }

        public static bool Started
        {
            get
            {
                return ReplicationStarted;
            }
        }

        /// <summary>
        /// Chooses the endpoint-specific attribute that ParseAssembly requires on an item type. Any
        /// endpoint other than Client or Server, including Invalid, throws.
        /// </summary>
        internal static Type ReplicationItemType
        {
            get
            {
                if (RegisteredEndPoint == ReplicationEndPoint.Client)
                {
                    return typeof(ReplicationClientItemAttribute);
                }
                else if (RegisteredEndPoint == ReplicationEndPoint.Server)
                {
                    return typeof(ReplicationServerItemAttribute);
                }
                else
                {
                    throw new Exception("Invalid end point.");
                }
            }
        }

        /// <summary>
        /// Static and unsynchronized; ReplicationItemCreateInstance sets it around each
        /// construction and resets it to Guid.Empty afterwards.
        /// </summary>
        internal static Guid GuidCreationOverride
        {
            get
            {
                return guidCreationOverride;
            }
            set
            {
                guidCreationOverride = value;
            }
        }
        #endregion


        /// <summary>
        /// Sends the internals and externals event
        /// </summary>
        /// <param name="baseItem"></param>
        /// <param name="args"></param>
        private static void SendReplicatedItemPropertyUpdateEvent(ReplicationBase baseItem, PropertyUpdateEventArgs args)
        {
            // Need to send this event internally first, incase ReplicationedItem can do something about it.
            if (InternalReplicatedItemPropertyUpdate != null)
            {
                // The internal handler is called directly, so an exception from it propagates to
                // the caller and the public event is not raised; the public event goes through
                // SendEvent, which logs failures.
                InternalReplicatedItemPropertyUpdate(baseItem, args);
            }

            SendEvent(ReplicatedItemPropertyUpdate, new object[] { baseItem, args });
        }

        /// <summary>
        /// Sends the event using the internal and external
        /// </summary>
        /// <param name="args"></param>
        private static void SendReplicatedItemsUpdateEvent(ReplicationReplicatedItemsUpdated args)
        {
            // Need to send this event internally first, incase ReplicationedItem can do something about it.
            if (InternalReplicatedItemsUpdate != null)
            {
                // List events use a null sender; the affected item travels in the args.
                InternalReplicatedItemsUpdate(null, args);
            }

            SendEvent(ReplicatedItemsUpdate, new object[] { null, args });
        }

        /// <summary>
        /// Reads the first ReplicationServerAssemblyAttribute and returns the assembly that defines
        /// its ClientAssemblyType, or null when the attribute is absent.
        /// </summary>
        private static Assembly GetClientAssembly(Assembly serverAssembly)
        {
            // This will load up the Client side assemblies, to allow for directly loading the socket data into the appropriate class.
            ReplicationServerAssemblyAttribute[] attrs = (ReplicationServerAssemblyAttribute[])serverAssembly.GetCustomAttributes(typeof(ReplicationServerAssemblyAttribute), false);
            if (attrs.Length > 0)
            {
                return Assembly.GetAssembly(attrs[0].ClientAssemblyType);
            }

            return null;
        }


        /// <summary>
        /// Parses an assembly for Replication attributes
        /// </summary>
        /// <param name="assembly"></param>
        private static void ParseAssembly(Assembly assembly)
        {
            // Builds one ReplicationAssembly keyed by the assembly's GuidAttribute and adds it
            // unless the list already contains an equal entry, as judged by ReplicationAssembly's
            // equality. An assembly without a GuidAttribute throws before any type is examined.
            if (assembly == null)
            {
                throw new ArgumentNullException("assembly");
            }

            if (!assembly.IsDefined(typeof(GuidAttribute), false))
            {
                throw new Exception("Assembly must have a GuidAttribute defined");
            }

            // this allows for us to pass the server assemblies, which will then create the client assemblies, its big time! :D
            if (assembly.IsDefined(typeof(ReplicationServerAssemblyAttribute), false))
            {
                // A server assembly is refused on a client endpoint. Otherwise its paired client
                // assembly is parsed first, through recursion, and then parsing continues with the
                // server assembly, so both end up registered with the client one first.
                if (RegisteredEndPoint == ReplicationEndPoint.Client)
                {
                    throw new Exception("Cannot load a Replication Server Library, when you are registered as a Client");
                }

                Assembly assm = GetClientAssembly(assembly);
                ParseAssembly(assm);
            }

            Logging.Add(String.Format("ReplicationManager is parsing assembly: {0}", assembly.ToString()), MessageLevel.Informational);
            GuidAttribute[] attribs = (GuidAttribute[])assembly.GetCustomAttributes(typeof(GuidAttribute), false);
            // The attribute's string goes through the Guid constructor, which throws
            // FormatException for a malformed value.
            ReplicationAssembly rAssembly = new ReplicationAssembly(new Guid(attribs[0].Value));
            foreach (Type t in assembly.GetTypes())
            {
                // A class becomes an item type only if it carries the current endpoint's item
                // attribute declared on itself and a ReplicationItemAttribute, which may be
                // inherited; its Guid comes from the first ReplicationItemAttribute returned.
                // Types lacking the current endpoint's attribute are not registered as items. A
                // type that qualifies as an item is not also checked as an identifier.
                if (t.IsDefined(ReplicationItemType, false) && t.IsDefined(typeof(ReplicationItemAttribute), true))
                {
                    ReplicationItemAttribute[] repAttr = (ReplicationItemAttribute[])t.GetCustomAttributes(typeof(ReplicationItemAttribute), true);
                    rAssembly.AddReplicationType(repAttr[0].Guid, t);
                }
                else if (t.IsDefined(typeof(ReplicationIdentifierAttribute), true))
                {
                    // Any type carrying a ReplicationIdentifierAttribute is registered as an
                    // identifier under that attribute's Guid.
                    ReplicationIdentifierAttribute[] repAttr = (ReplicationIdentifierAttribute[])t.GetCustomAttributes(typeof(ReplicationIdentifierAttribute), false);
                    rAssembly.AddReplicationEnum(repAttr[0].Guid, t);
                }
            }

            bool lockTaken = false;

            try
            {
                Monitor.Enter(ReplicationAssemblies, ref lockTaken);
                if (!ReplicationAssemblies.Contains(rAssembly))
                {
                    ReplicationAssemblies.Add(rAssembly);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ReplicationAssemblies);
                }
            }

            Logging.Add(String.Format("{0} was successfully parsed", assembly), MessageLevel.Informational);
        }

        /// <summary>
        /// Forwards an item's cached property update, hooked up in AddItem, to the manager-level
        /// property events with the item as sender; a sender that is not a ReplicationBase arrives
        /// as null.
        /// </summary>
        private static void baseitem_OnPropertyUpdate(object sender, PropertyUpdateEventArgs e)
        {
            SendReplicatedItemPropertyUpdateEvent(sender as ReplicationBase, e);
        }
    }
}
