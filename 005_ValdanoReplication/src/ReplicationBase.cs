/*
 * Keeps objects in step between a server and its clients through ReplicationManager. The
 * constructor picks a Guid, either the manager's override or a fresh one. It then scans the
 * runtime type by reflection for properties, events and methods carrying replication attributes,
 * registers the object with the manager, and on the server starts a one-shot 30-second
 * self-dispose timer for temporary items. Property writes go through SetProperty to a
 * ReplicationProperty and, while replication runs, across IPC; cached updates from properties and
 * replicated lists come back through SendCachedPropertyUpdate to internal, public and
 * derived-class listeners. On a client, Invoke hands a request to OnMethodInvoke subscribers,
 * while InvokeMethod coerces received arguments and calls the target method by reflection. Dispose
 * unregisters the item, tears down its property and event tables under their locks, raises
 * Disposed and then drops every subscriber list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using Valdano.Utility.Log;
using Valdano.Utility;
using Valdano.Utility.WindowsAPI;
using System.Threading;

namespace Valdano.Replication
{
    /// <summary>
    /// A derived type must carry a ReplicationItemAttribute, declared on it or inherited, or
    /// construction throws in InitializeReplicationAttribute. Somewhere in its chain it also needs
    /// a ReplicationServerItemAttribute or ReplicationClientItemAttribute matching the current
    /// endpoint, or ReplicatedType throws during InitializeLinked.
    /// </summary>
    public abstract class ReplicationBase : IDisposable
    {
        /// <summary>
        /// Starts empty and is overwritten in InitializeReplicationItem before the object is handed
        /// to ReplicationManager.AddItem, so the manager never sees the empty value from here.
        /// </summary>
        private Guid _guid = Guid.Empty;
        /// <summary>
        /// Used as the due time of the temporary-item timer with an infinite period, so the
        /// callback fires at most once, 30000 ms after construction.
        /// </summary>
        private static readonly int DisposeTimeMs = 30000;
        /// <summary>
        /// Volatile so a read on another thread, such as the timer callback, a property getter or a
        /// setter, sees the latest value without taking a lock; it is set to true only at the end
        /// of Dispose(true).
        /// </summary>
        private volatile bool _alreadyDisposed;
        /// <summary>
        /// True only while Dispose(true) is tearing the object down; together with _alreadyDisposed
        /// it makes Dispose return early on a second or re-entrant call and makes the property and
        /// invoke helpers return defaults.
        /// </summary>
        private volatile bool _beingDestroyed;
        /// <summary>
        /// Set after the object is registered with the manager and cleared in Dispose; Dispose
        /// calls ReplicationManager.RemoveItem only when this is true.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Copied from the type's ReplicationItemAttribute; on the server a true value also arms
        /// the self-dispose timer.
        /// </summary>
        private bool _isTemporary;
        private bool _requiresLink;
        /// <summary>
        /// Exists only for temporary items on the server; it is stopped and disposed in Dispose and
        /// set to null there.
        /// </summary>
        private System.Threading.Timer _temporaryDisposeTimer;
        /// <summary>
        /// A static cache shared by all instances, keyed by concrete runtime type and then by
        /// property enum, that holds the PropertyInfo of each non-cached property of server items.
        /// It is created lazily in InitializeReplicationProperties and locked on itself while it is
        /// read or extended.
        /// </summary>
        private static Dictionary<Type, Dictionary<Enum, PropertyInfo>> PropertyInfos;
        /// <summary>
        /// Maps each property enum to its ReplicationProperty. The dictionary also serves as its
        /// own lock object and becomes null after Dispose, so callers test Destroyed or
        /// BeingDestroyed before reaching helpers that lock it.
        /// </summary>
        private Dictionary<Enum, ReplicationProperty> _properties;
        /// <summary>
        /// Stays null when the type declares no replication events; when created, it is also its
        /// own lock object.
        /// </summary>
        private Dictionary<Enum, ReplicatedEventInfo> _replicatedEvents;

        /// <summary>
        /// Rebuilt on every access, so each call pays for a full reflection walk. The walk starts
        /// at the runtime type and stops before ReplicationBase, and the first method seen for a
        /// given MethodId wins, so a most-derived declaration takes precedence over a base one with
        /// the same id. Example: if Derived and its base Mid both mark a method with id Ping,
        /// Derived is scanned first and its method is kept.
        /// </summary>
        public Dictionary<Enum, MethodInfo> ReplicatedMethodList
        {
            get
            {
                Type t = this.GetType();
                ReplicationMethodAttribute[] replMethAtt = null;
                Dictionary<Enum, MethodInfo> returnList = new Dictionary<Enum, MethodInfo>();
                while (t != typeof(ReplicationBase))
                {
                    // Without DeclaredOnly this also returns public methods inherited from base
                    // types, so those are seen again on later iterations; the ContainsKey check
                    // below keeps the first entry.
                    foreach (MethodInfo info in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (info.IsDefined(typeof(ReplicationMethodAttribute), false))
                        {
                            // IsDefined has just confirmed at least one attribute, so index 0 is
                            // always present.
                            replMethAtt = (ReplicationMethodAttribute[])info.GetCustomAttributes(typeof(ReplicationMethodAttribute), false);
                            if (!returnList.ContainsKey(replMethAtt[0].MethodId))
                            {
                                returnList.Add(replMethAtt[0].MethodId, info);
                            }
                        }
                    }
                    // Climbing one level per pass always ends at ReplicationBase, because every
                    // instance derives from it, so the loop cannot run past Object.
                    t = t.BaseType;
                }
                return returnList;

            }
        }

        /// <summary>
        /// Returns a snapshot taken under the lock, so a caller can enumerate it while other
        /// threads change the live table. The values are the same ReplicationProperty instances,
        /// not copies. After Dispose the live table is null and an empty dictionary is returned.
        /// </summary>
        public Dictionary<Enum, ReplicationProperty> PropertyListCopy
        {
            get
            {
                if (this._properties != null)
                {
                    bool lockTaken = false;
                    Dictionary<Enum, ReplicationProperty> returnList;
                    try
                    {
                        // The ref lockTaken overload tells the finally block whether the monitor
                        // was really acquired, so Exit is never called for a lock that was not
                        // taken.
                        Monitor.Enter(this._properties, ref lockTaken);
                        returnList = new Dictionary<Enum, ReplicationProperty>(this._properties);
                    }
                    finally
                    {
                        if (lockTaken) Monitor.Exit(this._properties);
                    }
                    return returnList;
                }
                else
                {
                    return new Dictionary<Enum, ReplicationProperty>();
                }
            }
        }

        /// <summary>
        /// Finds the nearest type, starting at the runtime type and walking to its bases, that
        /// declares ReplicationItemAttribute itself, without inheritance. Example: if A is marked
        /// and B : A is not, an instance of B resolves to A. InitializeReplicationProperties scans
        /// the public properties of this type.
        /// </summary>
        internal Type ReplicationType
        {
            get
            {
                Type sysType = GetType().UnderlyingSystemType;
                while (sysType != null)
                {
                    if (sysType.IsDefined(typeof(ReplicationItemAttribute), false))
                    {
                        break;
                    }
                    sysType = sysType.BaseType;
                }

                if (sysType == null)
                {
                    // Reached only when no type in the chain declares the attribute directly;
                    // during construction this is caught by the try/catch in
                    // InitializeReplicationProperties, which logs it.
                    throw new Exception("Not a valid Replication Type.");
                }

                return sysType;
            }
        }

        /// <summary>
        /// The Guid that ReplicationManager associates with the endpoint-specific type found by
        /// ReplicatedType; it throws whenever ReplicatedType does.
        /// </summary>
        internal Guid ReplicatedTypeGuid
        {
            get
            {
                return ReplicationManager.GetGuidForType(this.ReplicatedType);
            }
        }

        /// <summary>
        /// Like ReplicationType, but the attribute it looks for depends on the endpoint: the server
        /// stops at the first type declaring ReplicationServerItemAttribute, and a client stops at
        /// the first declaring ReplicationClientItemAttribute. For any other endpoint value neither
        /// test breaks, the walk runs to null and the exception below is thrown.
        /// </summary>
        internal Type ReplicatedType
        {
            get
            {
                Type sysType = GetType();
                while (sysType != null)
                {
                    if (ReplicationManager.ReplicationEndPoint == ReplicationEndPoint.Server)
                    {
                        if (sysType.IsDefined(typeof(ReplicationServerItemAttribute), false))
                        {
                            break;
                        }
                    }
                    else if (ReplicationManager.ReplicationEndPoint == ReplicationEndPoint.Client)
                    {
                        if (sysType.IsDefined(typeof(ReplicationClientItemAttribute), false))
                        {
                            break;
                        }
                    }
                    sysType = sysType.BaseType;
                }

                if (sysType == null)
                {
                    throw new Exception("Not a valid Replication Type.");
                }

                return sysType;
            }
        }


        /// <summary>
        /// The concrete runtime type; it is the key for the static PropertyInfos cache and the type
        /// whose events are scanned.
        /// </summary>
        private Type UnderlyingSystemType
        {
            get
            {
                return this.GetType().UnderlyingSystemType;
            }
        }




        public Guid Guid
        {
            get
            {
                return this._guid;
            }
            // Internal so ReplicationManager code in this assembly can assign the identity of an
            // existing object.
            internal set
            {
                this._guid = value;
            }
        }

        /// <summary>
        /// Becomes true only at the end of Dispose(true); the finalizer path never sets it.
        /// </summary>
        public bool Destroyed
        {
            get
            {
                return this._alreadyDisposed;
            }
        }

        public bool BeingDestroyed
        {
            get
            {
                return this._beingDestroyed;
            }
        }

        internal bool IsTemporary
        {
            get
            {
                return this._isTemporary;
            }
        }

        /// <summary>
        /// Taken from PersisentIfLinked on the ReplicationServerItemAttribute of the type chosen by
        /// ReplicatedType; it stays false when that type declares no such attribute, which is the
        /// usual case on a client.
        /// </summary>
        internal bool RequiresLink
        {
            get
            {
                return this._requiresLink;
            }
        }


        /// <summary>
        /// Holds the internal listeners for cached property updates; SendCachedPropertyUpdate
        /// invokes it directly while the manager is running.
        /// </summary>
        private EventHandler<PropertyUpdateEventArgs> _internalCachedPropertyUpdate;
        /// <summary>
        /// These accessors keep the event thread-safe without a lock. Each one reads the current
        /// delegate, builds the combined or reduced delegate, and stores it only if the field still
        /// holds what was read; otherwise it retries with the value CompareExchange returned.
        /// Example: two threads adding A and B to an empty list at once: one stores A, the other
        /// gets A back instead of null, retries, and stores A+B. Every event accessor below follows
        /// the same loop.
        /// </summary>
        internal event EventHandler<PropertyUpdateEventArgs> InternalOnCachedPropertyUpdate 
        {
            add
            {
                EventHandler<PropertyUpdateEventArgs> firstEvent;
                EventHandler<PropertyUpdateEventArgs> secondEvent = this._internalCachedPropertyUpdate;
                do
                {
                    firstEvent = secondEvent;
                    // Delegate.Combine treats a null first argument as empty, so the first
                    // subscriber becomes the whole list.
                    EventHandler<PropertyUpdateEventArgs> value2 = (EventHandler<PropertyUpdateEventArgs>)System.Delegate.Combine(firstEvent, value);
                    secondEvent = System.Threading.Interlocked.CompareExchange<EventHandler<PropertyUpdateEventArgs>>(ref this._internalCachedPropertyUpdate, value2, firstEvent);
                } while ((object)secondEvent != (object)firstEvent);
            }
            remove
            {
                EventHandler<PropertyUpdateEventArgs> firstEvent;
                EventHandler<PropertyUpdateEventArgs> secondEvent = this._internalCachedPropertyUpdate;
                do
                {
                    firstEvent = secondEvent;
                    // Delegate.Remove returns null once the last subscriber is gone, which leaves
                    // the field null again.
                    EventHandler<PropertyUpdateEventArgs> value2 = (EventHandler<PropertyUpdateEventArgs>)System.Delegate.Remove(firstEvent, value);
                    secondEvent = System.Threading.Interlocked.CompareExchange<EventHandler<PropertyUpdateEventArgs>>(ref this._internalCachedPropertyUpdate, value2, firstEvent);
                } while ((object)secondEvent != (object)firstEvent);
            }
        }

        /// <summary>
        /// The client-side channel for method calls. Invoke fills a ReplicationInvokeRequest and
        /// raises this event synchronously, then reads ReturnObject and TimedOut from the request
        /// right away, so a blocking result is seen only if a handler sets it before returning.
        /// </summary>
        private EventHandler<ReplicationInvokeRequest> _methodInvoke;
        internal event EventHandler<ReplicationInvokeRequest> OnMethodInvoke
        {
            add
            {
                EventHandler<ReplicationInvokeRequest> firstEvent;
                EventHandler<ReplicationInvokeRequest> secondEvent = this._methodInvoke;
                do
                {
                    firstEvent = secondEvent;
                    EventHandler<ReplicationInvokeRequest> value2 = (EventHandler<ReplicationInvokeRequest>)System.Delegate.Combine(firstEvent, value);
                    secondEvent = System.Threading.Interlocked.CompareExchange<EventHandler<ReplicationInvokeRequest>>(ref this._methodInvoke, value2, firstEvent);
                } while ((object)secondEvent != (object)firstEvent);
            }
            remove
            {
                EventHandler<ReplicationInvokeRequest> firstEvent;
                EventHandler<ReplicationInvokeRequest> secondEvent = this._methodInvoke;
                do
                {
                    firstEvent = secondEvent;
                    EventHandler<ReplicationInvokeRequest> value2 = (EventHandler<ReplicationInvokeRequest>)System.Delegate.Remove(firstEvent, value);
                    secondEvent = System.Threading.Interlocked.CompareExchange<EventHandler<ReplicationInvokeRequest>>(ref this._methodInvoke, value2, firstEvent);
                } while ((object)secondEvent != (object)firstEvent);
            }
        }

        /// <summary>
        /// Raised by InvokeMethod just before the target method runs, after its arguments have
        /// passed validation.
        /// </summary>
        private EventHandler<ReplicationMethodInvoked> _methodInvoked;
        public event EventHandler<ReplicationMethodInvoked> OnMethodInvokedEvent
        {
            add
            {
                EventHandler<ReplicationMethodInvoked> firstEvent;
                EventHandler<ReplicationMethodInvoked> secondEvent = this._methodInvoked;
                do
                {
                    firstEvent = secondEvent;
                    EventHandler<ReplicationMethodInvoked> value2 = (EventHandler<ReplicationMethodInvoked>)System.Delegate.Combine(firstEvent, value);
                    secondEvent = System.Threading.Interlocked.CompareExchange<EventHandler<ReplicationMethodInvoked>>(ref this._methodInvoked, value2, firstEvent);
                } while ((object)secondEvent != (object)firstEvent);
            }
            remove
            {
                EventHandler<ReplicationMethodInvoked> firstEvent;
                EventHandler<ReplicationMethodInvoked> secondEvent = this._methodInvoked;
                do
                {
                    firstEvent = secondEvent;
                    EventHandler<ReplicationMethodInvoked> value2 = (EventHandler<ReplicationMethodInvoked>)System.Delegate.Remove(firstEvent, value);
                    secondEvent = System.Threading.Interlocked.CompareExchange<EventHandler<ReplicationMethodInvoked>>(ref this._methodInvoked, value2, firstEvent);
                } while ((object)secondEvent != (object)firstEvent);
            }
        }

        /// <summary>
        /// The internal disposal listeners; SendDisposedEvent calls them directly before the public
        /// Disposed listeners.
        /// </summary>
        private EventHandler _internalDisposed;
        internal event EventHandler InternalDisposed
        {
            add
            {
                EventHandler firstEvent;
                EventHandler secondEvent = this._internalDisposed;
                do
                {
                    firstEvent = secondEvent;
                    EventHandler value2 = (EventHandler)System.Delegate.Combine(firstEvent, value);
                    secondEvent = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this._internalDisposed, value2, firstEvent);
                } while ((object)secondEvent != (object)firstEvent);
            }
            remove
            {
                EventHandler firstEvent;
                EventHandler secondEvent = this._internalDisposed;
                do
                {
                    firstEvent = secondEvent;
                    EventHandler value2 = (EventHandler)System.Delegate.Remove(firstEvent, value);
                    secondEvent = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this._internalDisposed, value2, firstEvent);
                } while ((object)secondEvent != (object)firstEvent);
            }
        }

        /// <summary>
        /// The public disposal listeners, delivered through ReplicationManager.SendEvent rather
        /// than called directly.
        /// </summary>
        private EventHandler _disposed;
        public event EventHandler Disposed
        {
            add
            {
                EventHandler firstEvent;
                EventHandler secondEvent = this._disposed;
                do
                {
                    firstEvent = secondEvent;
                    EventHandler value2 = (EventHandler)System.Delegate.Combine(firstEvent, value);
                    secondEvent = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this._disposed, value2, firstEvent);
                } while ((object)secondEvent != (object)firstEvent);
            }
            remove
            {
                EventHandler firstEvent;
                EventHandler secondEvent = this._disposed;
                do
                {
                    firstEvent = secondEvent;
                    EventHandler value2 = (EventHandler)System.Delegate.Remove(firstEvent, value);
                    secondEvent = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this._disposed, value2, firstEvent);
                } while ((object)secondEvent != (object)firstEvent);
            }
        }

        /// <summary>
        /// The public cached-update listeners; SendCachedPropertyUpdate routes them through
        /// ReplicationManager.SendEvent, and only while the manager is started and not stopping.
        /// </summary>
        private EventHandler<PropertyUpdateEventArgs> _cachedPropertyUpdate;
        public event EventHandler<PropertyUpdateEventArgs> OnCachedPropertyUpdate
        {
            add
            {
                EventHandler<PropertyUpdateEventArgs> firstEvent;
                EventHandler<PropertyUpdateEventArgs> secondEvent = this._cachedPropertyUpdate;
                do
                {
                    firstEvent = secondEvent;
                    EventHandler<PropertyUpdateEventArgs> value2 = (EventHandler<PropertyUpdateEventArgs>)System.Delegate.Combine(firstEvent, value);
                    secondEvent = System.Threading.Interlocked.CompareExchange<EventHandler<PropertyUpdateEventArgs>>(ref this._cachedPropertyUpdate, value2, firstEvent);
                } while ((object)secondEvent != (object)firstEvent);
            }
            remove
            {
                EventHandler<PropertyUpdateEventArgs> firstEvent;
                EventHandler<PropertyUpdateEventArgs> secondEvent = this._cachedPropertyUpdate;
                do
                {
                    firstEvent = secondEvent;
                    EventHandler<PropertyUpdateEventArgs> value2 = (EventHandler<PropertyUpdateEventArgs>)System.Delegate.Remove(firstEvent, value);
                    secondEvent = System.Threading.Interlocked.CompareExchange<EventHandler<PropertyUpdateEventArgs>>(ref this._cachedPropertyUpdate, value2, firstEvent);
                } while ((object)secondEvent != (object)firstEvent);
            }
        }

        /// <summary>
        /// All reflection scanning and registration happens here, in the base constructor, before
        /// any derived constructor body has run. Derived state that initialization reads, such as
        /// ReplicatedList property values or state used by OnItemInitialized, must therefore
        /// already be set by field initializers.
        /// </summary>
        protected ReplicationBase()
        {
            //Construct and Initialize ReplicationBase object
            Guid replicationGuid = Guid.Empty;

            // A non-empty override replaces the fresh Guid, so every object built while the
            // override is set gets that same identity.
            if (ReplicationManager.GuidCreationOverride != Guid.Empty)
            {
                replicationGuid = ReplicationManager.GuidCreationOverride;
            }
            else
            {
                replicationGuid = Guid.NewGuid();
            }
            InitializeReplicationItem(replicationGuid);
        }

        /// <summary>
        /// Dispose(false) performs no cleanup, because all of the work in Dispose sits inside the
        /// isDisposing branch.
        /// </summary>
        ~ReplicationBase()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// The teardown order matters: the timer is stopped first, so it cannot call Dispose again;
        /// the item is unregistered; property and event tables are emptied under their locks; then
        /// the flags change and Disposed is raised while the subscriber lists still exist. Any call
        /// that finds either flag already set returns at once, including one re-entered from a
        /// handler during teardown.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (this._alreadyDisposed || _beingDestroyed) return;

            if (isDisposing)
            {
                _beingDestroyed = true;
                // Dispose can run inside the timer's own callback; stopping and disposing the
                // timer here keeps it from firing again either way.
                if (this._temporaryDisposeTimer != null)
                {
                    this._temporaryDisposeTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    this._temporaryDisposeTimer.Dispose();
                    this._temporaryDisposeTimer = null;
                }

                if (this._isInitialized)
                {
                    ReplicationManager.RemoveItem(this);
                    this._isInitialized = false;
                }

                if (this._properties != null)
                {
                    bool lockTaken = false;
                    Dictionary<Enum, ReplicationProperty> tempPropertyHolder = null;
                    try
                    {
                        // The dictionary is captured in a local when the lock is entered, so the
                        // finally block exits the same object that was entered.
                        Monitor.Enter(tempPropertyHolder = this._properties, ref lockTaken);
                        foreach (KeyValuePair<Enum, ReplicationProperty> pair in this._properties)
                        {
                            // Unsubscribing before TryDispose means nothing a property raises from
                            // here on reaches this object's cached-update pipeline.
                            pair.Value.OnCachedPropertyUpdate -= this.ReplicationProperty_OnCachedPropertyUpdate;
                            pair.Value.TryDispose();
                        }
                        this._properties.Clear();
                    }
                    finally
                    {
                        if (lockTaken) Monitor.Exit(tempPropertyHolder);
                    }
                    // Nulled only after the lock is released; from then on PropertyListCopy
                    // returns an empty dictionary.
                    this._properties = null;
                }

                if (this._replicatedEvents != null)
                {
                    bool lockTaken = false;
                    Dictionary<Enum, ReplicatedEventInfo> tempReplicatedEvents = null;
                    try
                    {
                        Monitor.Enter(tempReplicatedEvents = this._replicatedEvents, ref lockTaken);
                        foreach (ReplicatedEventInfo info in this._replicatedEvents.Values)
                        {
                            // Each ReplicatedEventInfo is disposed before the table is cleared and
                            // dropped.
                            info.Dispose();
                        }
                        this._replicatedEvents.Clear();
                    }
                    finally
                    {
                        if (lockTaken) Monitor.Exit(tempReplicatedEvents);
                    }
                    this._replicatedEvents = null;
                }


                // The flags change before SendDisposedEvent, so a handler that checks Destroyed
                // already sees true, and property reads and writes made from a handler return
                // defaults.
                this._beingDestroyed = false;
                this._alreadyDisposed = true;
                this.SendDisposedEvent();
                // Clearing the delegate fields after the Disposed event releases every subscriber
                // and makes later raises do nothing.
                this._disposed = null;
                this._cachedPropertyUpdate = null;
                this._internalCachedPropertyUpdate = null;
                this._internalDisposed = null;
                this._methodInvoke = null;
                this._methodInvoked = null;
            }
        }

        /// <summary>
        /// Suppressing finalization is possible because Dispose(true) has already done all the
        /// cleanup this class performs.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// On the server a delete also removes the item's persisted settings before disposing; on a
        /// client it only disposes. It is virtual so derived types can add steps, and an override
        /// should still end in Dispose.
        /// </summary>
        public virtual void Delete()
        {
            Logging.Add(String.Format("ReplicationBase.DeleteItem: {0}", this.Guid), MessageLevel.Standard);

            if (ReplicationManager.ReplicationEndPoint == ReplicationEndPoint.Server)
            {
                PersistentReplication.RemovePersistantSettings(this);
            }

            this.Dispose();
        }




        /// <summary>
        /// Runs on a thread-pool thread when a temporary server item's delay expires. The timer is
        /// already one-shot, so setting both times to infinite only makes sure nothing fires again;
        /// Dispose then disposes the timer.
        /// </summary>
        private void TemporaryDisposeTimerCallback(object state)
        {
            if (this._temporaryDisposeTimer != null)
            {
                _temporaryDisposeTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }
            this.Dispose();
        }

        /// <summary>
        /// Server-only lookup into the shared static cache. It returns null if no server item has
        /// registered a non-cached property yet, or if the given runtime type has no entry. The
        /// dictionary returned is the live cached instance, not a copy, and ClearPropertyInfoList
        /// empties it in place.
        /// </summary>
        static public Dictionary<Enum, PropertyInfo> GetPropertyInfoList(Type type)
        {
            if (ReplicationManager.ReplicationEndPoint != ReplicationEndPoint.Server)
            {
                throw new Exception("Must be the server to use this method");
            }

            Dictionary<Enum, PropertyInfo> returnList = null;
            if (PropertyInfos == null) return returnList;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(PropertyInfos, ref lockTaken);
                PropertyInfos.TryGetValue(type, out returnList);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(PropertyInfos);
            }
            return returnList;
        }



        /// <summary>
        /// Invokes the replicated method identified by the given enum on this object.
        /// Message parameters that do not match the method's parameter types are converted
        /// where possible; the method is only invoked when all parameters match.
        /// </summary>
        internal object InvokeMethod(Enum methodEnum, object[] messageParams, out bool exceptionDuringInvoke)
        {
            MethodInfo invokingMethodInfo = null;
            object returnObject = null;
            ParameterInfo[] paramInfoList = null;
            bool inputValid = false;
            exceptionDuringInvoke = false;
            // The method is looked up by enum in the list rebuilt from reflection on every access.
            invokingMethodInfo = ReplicatedMethodList[methodEnum];
            if (invokingMethodInfo != null)
            {
                Logging.Add(string.Format("Invoking Method  : {0}", invokingMethodInfo.Name), MessageLevel.Verbose);
                Logging.Add(String.Format("Method Enum      : {0}", methodEnum), MessageLevel.Verbose);
                Logging.Add(String.Format("Invoked Object   : {0}", this.Guid.ToString()), MessageLevel.Verbose);

                // Parameters are matched to messageParams by Position, so the array needs an entry
                // for every declared parameter; a shorter array throws inside the try and leaves
                // inputValid false.
                paramInfoList = invokingMethodInfo.GetParameters();
                try
                {
                    Type paramType = null;
                    object paramValue = null;
                    //Check inputTypes vs ExpectedTypes - if they are mis-matched, attempt to convert
                    foreach (ParameterInfo paramInfo in paramInfoList)
                    {
                        if (messageParams[paramInfo.Position] != null)
                        {
                            paramType = messageParams[paramInfo.Position].GetType();

                            if (paramType != paramInfo.ParameterType)
                            {
                                if (!paramInfo.ParameterType.IsAssignableFrom(paramType))
                                {
                                    // Example: an int 2 received for an enum parameter becomes
                                    // that enum's member with underlying value 2 through
                                    // Enum.ToObject.
                                    if (paramType.IsPrimitive && paramInfo.ParameterType.IsEnum)
                                    {
                                        paramValue = Enum.ToObject(paramInfo.ParameterType, messageParams[paramInfo.Position]);
                                    }
                                    else if (paramInfo.ParameterType.IsClass || paramInfo.ParameterType.IsValueType)
                                    {
                                        // Otherwise the parameter type is built by calling a
                                        // constructor that takes the received value as its only
                                        // argument; a type with no such constructor throws, and
                                        // the catch below rejects the call.
                                        paramValue = Activator.CreateInstance(paramInfo.ParameterType, new object[] { messageParams[paramInfo.Position] });
                                    }
                                    else
                                    {
                                        Logging.Add("Not sure how to convert this parameter type to match!", MessageLevel.Critical);
                                    }
                                    // The converted value is written back into the caller's array,
                                    // so the caller sees converted arguments after this returns.
                                    messageParams[paramInfo.Position] = paramValue;
                                }
                            }
                        }
                    }

                    // This is reached only when the conversion pass finished without throwing; the
                    // second pass then confirms that every non-null argument really is assignable.
                    inputValid = true;
                    //Check types again, to make sure they are valid
                    foreach (ParameterInfo info in paramInfoList)
                    {
                        if (messageParams[info.Position] != null)
                        {
                            paramType = messageParams[info.Position].GetType();
                            if (paramType != info.ParameterType)
                            {
                                if (!info.ParameterType.IsAssignableFrom(paramType))
                                {
                                    inputValid = false;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Add("Could not convert message parameters to match the expected method parameters!", MessageLevel.Critical);
                    Logging.Add(ex);
                    inputValid = false;
                }

                // When input is invalid, the method is not called, exceptionDuringInvoke stays
                // false and null is returned, so a caller cannot tell this case from a method that
                // returned null.
                if (inputValid)
                {
                    try
                    {
                        // Listeners are told before the call, and their exceptions are swallowed
                        // in OnMethodInvoked, so a faulty listener cannot stop the invocation.
                        OnMethodInvoked(new ReplicationMethodInvoked(methodEnum));
                        // Reflection wraps any exception from the target in
                        // TargetInvocationException; it is logged and reported through
                        // exceptionDuringInvoke, and null is returned.
                        returnObject = invokingMethodInfo.Invoke(this, messageParams);
                    }
                    catch (Exception ex)
                    {
                        exceptionDuringInvoke = true;
                        Logging.Add("ReplicationBase.InvokeMethod: Invoke threw an exception!", MessageLevel.Critical);
                        Logging.Add(ex);
                    }
                }
            }
            else
            {
                Logging.Add(String.Format("ReplicationBase.InvokeMethod: Method, '{0}' was not found!", methodEnum), MessageLevel.Critical);
            }
            return returnObject;
        }

        /// <summary>
        /// A virtual hook; the base version raises OnMethodInvokedEvent and logs any handler
        /// exception instead of rethrowing it.
        /// </summary>
        protected virtual void OnMethodInvoked(ReplicationMethodInvoked args)
        {
            try
            {
                if (_methodInvoked != null)
                {
                    this._methodInvoked(this, args);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Internal listeners run synchronously, with no catch around them; public listeners are
        /// delivered through ReplicationManager.SendEvent with the sender and EventArgs.Empty as an
        /// argument array.
        /// </summary>
        private void SendDisposedEvent()
        {
            if (this._internalDisposed != null)
            {
                this._internalDisposed(this, EventArgs.Empty);
            }
            ReplicationManager.SendEvent(this._disposed, new object[] { this, EventArgs.Empty });
        }

        /// <summary>
        /// Raised synchronously on the calling thread; with no subscriber the request is never
        /// filled and Invoke gets the request's untouched ReturnObject.
        /// </summary>
        internal void SendInvokeEvent(ReplicationInvokeRequest invokeRequest)
        {
            if (this._methodInvoke != null)
            {
                this._methodInvoke(this, invokeRequest);
            }
        }

        /// <summary>
        /// The attribute lookup includes inherited attributes, so a marker on any base type counts,
        /// and only the first attribute returned is used. The timer's state argument is this
        /// object, but the callback does not use it.
        /// </summary>
        private void InitializeReplicationAttribute()
        {
            ReplicationItemAttribute[] repAttributes = (ReplicationItemAttribute[])this.GetType().GetCustomAttributes(typeof(ReplicationItemAttribute), true);

            if (repAttributes.Length > 0)
            {
                this._isTemporary = repAttributes[0].IsTemporary;

                if (this._isTemporary && ReplicationManager.ReplicationEndPoint == ReplicationEndPoint.Server)
                {
                    this._temporaryDisposeTimer = new Timer(TemporaryDisposeTimerCallback, this, DisposeTimeMs, Timeout.Infinite);
                }
            }
            else
            {
                throw new Exception("Cannot initialize a ReplicationItem which doesn't have a ReplicationItemAttribute");
            }
        }

        /// <summary>
        /// Within this class it is called only from the constructor. Its steps run in order:
        /// properties, events, the item attribute (which can throw), and the link flag (which can
        /// throw from ReplicatedType). Registration and the initialized flag come only after all of
        /// these succeed, so an object whose construction throws is never added to the manager.
        /// OnItemInitialized runs here only if the manager has already started.
        /// </summary>
        private void InitializeReplicationItem(Guid guid) 
        {
            if (this._isInitialized)
            {
                return;
            }
            this._guid = guid;
            this.InitializeReplicationProperties();
            this.InitializeReplicationEvents();
            this.InitializeReplicationAttribute();
            this.InitializeLinked();

            ReplicationManager.AddItem(this);
            this._isInitialized = true;
            if (ReplicationManager.Started)
            {
                this.OnItemInitialized();
            }
        }

        /// <summary>
        /// Reads the persistence-if-linked setting from the endpoint-specific type; on a client,
        /// where that type normally carries only the client attribute, _requiresLink stays false.
        /// </summary>
        private void InitializeLinked()
        {
            Type t = this.ReplicatedType;
            if (t.IsDefined(typeof(ReplicationServerItemAttribute), false))
            {
                ReplicationServerItemAttribute[] serverAttr = (ReplicationServerItemAttribute[])t.GetCustomAttributes(typeof(ReplicationServerItemAttribute), false);
                this._requiresLink = serverAttr[0].PersisentIfLinked;
            }
        }

        /// <summary>
        /// For each public event marked with ReplicationEventAttribute, this finds the field named
        /// like the event and records it with the event's argument type. A generic handler type is
        /// searched for up the hierarchy to just below ReplicationBase. A non-generic one is
        /// searched for only among the runtime type's non-public fields and must take args derived
        /// from ReplicationEventArgs as its second parameter. Events without such a field are
        /// skipped, a wrong argument type throws out of the constructor, and so does a repeated
        /// EventId, since Dictionary.Add rejects duplicate keys.
        /// </summary>
        private void InitializeReplicationEvents()
        {
            foreach (EventInfo info in this.UnderlyingSystemType.GetEvents())
            {
                if (info.IsDefined(typeof(ReplicationEventAttribute), true))
                {
                    if (this._replicatedEvents == null)
                    {
                        this._replicatedEvents = new Dictionary<Enum, ReplicatedEventInfo>();
                    }
                    ReplicationEventAttribute[] repEvtA = (ReplicationEventAttribute[])info.GetCustomAttributes(typeof(ReplicationEventAttribute), true);
                    Enum EventEnum = repEvtA[0].EventId;
                    if (info.EventHandlerType.IsGenericType)
                    {
                        Type curType = this.GetType();
                        while (curType != null && curType != typeof(ReplicationBase))
                        {
                            // Each level is searched separately, because GetField on a derived
                            // type does not return private fields declared on its bases.
                            FieldInfo backingField = curType.GetField(info.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            if (backingField != null)
                            {
                                // For a field of type EventHandler<MyArgs>, genArgs[0] is MyArgs,
                                // which must derive from ReplicationEventArgs.
                                Type[] genArgs = backingField.FieldType.GetGenericArguments();
                                if (typeof(ReplicationEventArgs).IsAssignableFrom(genArgs[0]))
                                {
                                    Logging.Add(string.Format("Adding Event to replicated Events list: {0}", EventEnum), MessageLevel.Standard);
                                    bool lockTaken = false;
                                    Dictionary<Enum, ReplicatedEventInfo> tempReplicatedEvents = null;
                                    try
                                    {
                                        Monitor.Enter(tempReplicatedEvents = this._replicatedEvents, ref lockTaken);
                                        this._replicatedEvents.Add(EventEnum, new ReplicatedEventInfo(backingField, genArgs[0]));
                                    }
                                    finally
                                    {
                                        if (lockTaken) Monitor.Exit(tempReplicatedEvents);
                                    }
                                    // Stops at the first type that declares the field, so a base
                                    // type's field of the same name is ignored.
                                    break;
                                }
                                else
                                {
                                    Logging.Add("Events with the ReplicationEvent attribute must use EventArgs derived from ReplicatedEventArgs", MessageLevel.Critical);
                                    throw new InvalidOperationException("Events with the ReplicationEvent attribute must use EventArgs derived from ReplicatedEventArgs");
                                }
                            }
                            curType = curType.BaseType;
                        }
                    }
                    else
                    {
                        FieldInfo backingField = this.UnderlyingSystemType.GetField(info.Name, BindingFlags.Instance | BindingFlags.NonPublic);
                        if (backingField != null)
                        {
                            Type delType = info.EventHandlerType;
                            // A delegate type's Invoke method carries its signature; for the usual
                            // (sender, args) shape, parameters[1] is the args type.
                            MethodInfo sigInfo = delType.GetMethod("Invoke");
                            ParameterInfo[] parameters = sigInfo.GetParameters();
                            if (parameters.Length > 1 && typeof(ReplicationEventArgs).IsAssignableFrom(parameters[1].ParameterType))
                            {
                                this._replicatedEvents.Add(EventEnum, new ReplicatedEventInfo(backingField, parameters[1].ParameterType));
                            }
                            else
                            {
                                throw new InvalidOperationException("Events with the ReplicationEvent attribute must use EventArgs derived from ReplicatedEventArgs");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registers one ReplicationProperty per property enum found on ReplicationType's public
        /// properties; a repeated enum keeps the first one. For server items the PropertyInfo is
        /// fetched again by name from the runtime type, so a derived redeclaration is the one
        /// bound, and non-cached properties are also recorded in the static PropertyInfos cache.
        /// Any exception is caught and logged, which leaves the properties not yet reached
        /// unregistered while construction carries on.
        /// </summary>
        private void InitializeReplicationProperties()
        {
            ReplicationPropertyAttribute[] replAttr;
            ReplicationProperty rProp;
            try
            {
                if (this._properties == null) this._properties = new Dictionary<Enum, ReplicationProperty>();
                foreach (PropertyInfo info in this.ReplicationType.GetProperties())
                {
                    if (info.IsDefined(typeof(ReplicationPropertyAttribute), true))
                    {
                        replAttr = (ReplicationPropertyAttribute[])info.GetCustomAttributes(typeof(ReplicationPropertyAttribute), true);
                        rProp = null;
                        ReplicationIdentifierAttribute[] propId = (ReplicationIdentifierAttribute[])replAttr[0].EnumValue.GetType().GetCustomAttributes(typeof(ReplicationIdentifierAttribute), true);

                        if (!this._properties.ContainsKey(replAttr[0].EnumValue))
                        {
                            // The inherit flag is true, so the server branch applies when any base
                            // of the runtime type carries ReplicationServerItemAttribute.
                            if (this.UnderlyingSystemType.IsDefined(typeof(ReplicationServerItemAttribute), true))
                            {
                                PropertyInfo itemInfo = UnderlyingSystemType.GetProperty(info.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                                rProp = ReplicationProperty.CreateInstance(this, itemInfo, replAttr[0]);

                                if (!rProp.IsCached)
                                {
                                    Dictionary<Enum, PropertyInfo> dicEnumInfo = null;
                                    // The shared cache is created the first time a server item
                                    // with a non-cached property is built.
                                    if (PropertyInfos == null) PropertyInfos = new Dictionary<Type, Dictionary<Enum, PropertyInfo>>();
                                    bool lockTaken = false;
                                    Dictionary<Type, Dictionary<Enum, PropertyInfo>> tempInfos = null;
                                    try
                                    {
                                        Monitor.Enter(tempInfos = PropertyInfos, ref lockTaken);
                                        // Every instance of the same runtime type shares one inner
                                        // map; only the first registration of each enum is stored
                                        // in it.
                                        if (!PropertyInfos.TryGetValue(this.UnderlyingSystemType, out dicEnumInfo))
                                        {
                                            dicEnumInfo = new Dictionary<Enum, PropertyInfo>();
                                            PropertyInfos.Add(this.UnderlyingSystemType, dicEnumInfo);
                                        }
                                    }
                                    finally
                                    {
                                        if (lockTaken) Monitor.Exit(tempInfos);
                                    }
                                    if (!dicEnumInfo.ContainsKey(rProp.PropertyEnum))
                                    {
                                        dicEnumInfo.Add(rProp.PropertyEnum, itemInfo);
                                    }
                                }

                            }
                            else
                            {
                                rProp = ReplicationProperty.CreateInstance(this, info, replAttr[0]);
                            }
                            bool lockTaken2 = false;
                            Dictionary<Enum, ReplicationProperty> tempProperties = null;
                            try
                            {
                                Monitor.Enter(tempProperties = this._properties, ref lockTaken2);
                                // Dictionary.Add cannot meet a duplicate here, because ContainsKey
                                // was checked above for the same enum.
                                this._properties.Add(replAttr[0].EnumValue, rProp);
                            }
                            finally
                            {
                                if (lockTaken2) Monitor.Exit(tempProperties);
                            }

                            // A replicated list is changed in place rather than replaced, so its
                            // property must have no setter; a writable one throws, and the catch
                            // below logs it.
                            if (rProp.IsReplicationList)
                            {
                                if (rProp.CanWrite)
                                {
                                    throw new Exception("ReplicationList Properties must be read-only");
                                }
                                // The list is read through the getter during base construction, so
                                // it must already be non-null, which here means set by a field
                                // initializer.
                                ReplicatedList list = rProp.GetValue() as ReplicatedList;
                                // List changes are forwarded to replicatedList_InternalListUpdate,
                                // which maps the list back to its property enum and passes the
                                // change to the manager.
                                list.InternalListUpdate += new EventHandler<ReplicatedListEventArgs>(this.replicatedList_InternalListUpdate);
                            }
                            // Property-level cached updates are routed back into this object so
                            // they reach all listeners; Dispose removes this subscription again.
                            rProp.OnCachedPropertyUpdate += new EventHandler<PropertyUpdateEventArgs>(this.ReplicationProperty_OnCachedPropertyUpdate);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(string.Format("ReplicationBase.LoadProperties(): Exception: {0}", ex.Message), MessageLevel.Critical);
            }
        }

        /// <summary>
        /// A reverse lookup that compares by reference because == is applied to object, so it finds
        /// the property whose current value is the very list instance passed in; boxed values never
        /// match. It returns null when no property holds that instance, and the first match
        /// enumerated wins when several do.
        /// </summary>
        private Enum FindReplicationProperty(object propertyValue)
        {
            bool lockTaken = false;
            Dictionary<Enum, ReplicationProperty> tempProperties = null;
            try
            {
                Monitor.Enter(tempProperties = this._properties, ref lockTaken);
                foreach (ReplicationProperty property in this._properties.Values)
                {
                    if (property.GetValue() == propertyValue)
                    {
                        return property.PropertyEnum;
                    }
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(tempProperties);
            }
            return null;
        }

        /// <summary>
        /// Does nothing once disposal has begun. Internal and public listeners are notified only
        /// while the manager is started and not stopping, but the derived hook
        /// OnCachedPropertyUpdateEvent is always called. Exceptions from the internal listeners and
        /// from the hook are logged, not rethrown.
        /// </summary>
        private void SendCachedPropertyUpdate(Enum propertyEnum, object updatedPropertyValue)
        {
            if (this._alreadyDisposed || _beingDestroyed)
                return;

            PropertyUpdateEventArgs args = new PropertyUpdateEventArgs(propertyEnum, updatedPropertyValue);
            if (ReplicationManager.Started && !ReplicationManager.Stopping)
            {
                try
                {
                    if (this._internalCachedPropertyUpdate != null)
                    {
                        this._internalCachedPropertyUpdate(this, args);
                    }
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
                ReplicationManager.SendEvent(this._cachedPropertyUpdate, new object[] { this, args });
            }
            try
            {
                this.OnCachedPropertyUpdateEvent(args);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Empties each per-type map under the lock and then the outer map. The inner maps are the
        /// same instances returned by GetPropertyInfoList, so references held by callers become
        /// empty too.
        /// </summary>
        internal static void ClearPropertyInfoList()
        {
            if (PropertyInfos != null)
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(PropertyInfos, ref lockTaken);
                    foreach (KeyValuePair<Type, Dictionary<Enum, PropertyInfo>> pair in PropertyInfos)
                    {
                        pair.Value.Clear();
                    }
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(PropertyInfos);
                }

                PropertyInfos.Clear();
            }
        }

        /// <summary>
        /// Throws for an enum that was never registered rather than returning null; every typed and
        /// untyped property helper below relies on this lookup.
        /// </summary>
        internal ReplicationProperty GetReplicationProperty(Enum enumValue)
        {
            ReplicationProperty returnPropInfo;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this._properties, ref lockTaken);
                if (!this._properties.ContainsKey(enumValue))
                {
                    throw new Exception("Could not find property based on the given enum.");
                }
                returnPropInfo = this._properties[enumValue];
            }
            finally
            {
                if (lockTaken) Monitor.Exit(this._properties);
            }
            return returnPropInfo;
        }

        /// <summary>
        /// Returns null, after logging, when the type has no replication events or the enum is not
        /// among them; GetEventDelegate treats null as "no event".
        /// </summary>
        internal ReplicatedEventInfo GetReplicationEvent(Enum enumValue)
        {
            if (this._replicatedEvents != null)
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(this._replicatedEvents, ref lockTaken);
                    if (this._replicatedEvents.ContainsKey(enumValue))
                    {
                        return this._replicatedEvents[enumValue];
                    }
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(this._replicatedEvents);
                }
            }
            else
            {
                Valdano.Utility.Log.Logging.Add(string.Format("Attempted to retrieved Event: {0} - And no events exist", enumValue), MessageLevel.Critical);
            }
            Valdano.Utility.Log.Logging.Add(string.Format("Attempted to retrieved Event: {0} - And it was not within the list", enumValue), MessageLevel.Critical);
            return null;
        }

        /// <summary>
        /// Inserts an item received in wire form at the given index. For item types with sequential
        /// layout, such as structs, a byte[] is unmarshalled into the item type. For lists of
        /// replication objects, a byte[] is read as a Guid and the Guid is resolved to the live
        /// object through ReplicationManager.GetItem. Items already in their final form pass
        /// through unchanged, and a cached update carrying the whole list is always sent
        /// afterwards.
        /// </summary>
        internal void UpdateReplicationListItemIndex(Enum propertyEnum, object listItem, Int32 index, bool sendEvent)
        {
            ReplicationProperty repProp = null;
            ReplicatedList targetList = null;

            repProp = this.GetReplicationProperty(propertyEnum);
            if (!repProp.IsReplicationList)
            {
                throw new Exception("Replication Property must be a ReplicatedList");
            }

            targetList = repProp.GetValue() as ReplicatedList;

            // Checked first; C# classes default to automatic layout, so a list of replication
            // objects falls through to the branch below.
            if (targetList.ListItemType.IsLayoutSequential)
            {
                if (listItem is byte[])
                {
                    byte[] itemBytes = (byte[])listItem;
                    listItem = MarshalHelper.ByteArrayToObject(ref itemBytes, targetList.ListItemType);
                }
            }
            else if (targetList.HoldsReplicationBaseItems)
            {
                if (listItem is byte[])
                {
                    byte[] itemBytes = (byte[])listItem;
                    listItem = MarshalHelper.ByteArrayToObject(ref itemBytes, typeof(Guid));
                }

                if (listItem is Guid)
                {
                    // A Guid that the manager does not know resolves to whatever GetItem returns
                    // for it, and that value is what gets inserted.
                    listItem = ReplicationManager.GetItem((Guid)listItem);
                }
            }

            // sendEvent picks between Insert and InsertNoEvent, so the caller decides whether the
            // list's own update notification fires for this change.
            if (sendEvent)
            {
                targetList.Insert(index, listItem);
            }
            else
            {
                targetList.InsertNoEvent(index, listItem);
            }

            this.SendCachedPropertyUpdate(propertyEnum, targetList);
        }

        /// <summary>
        /// Appends an item after the same wire-form conversion as UpdateReplicationListItemIndex,
        /// then sends a cached update carrying the whole list.
        /// </summary>
        internal void AddItemToList(Enum propertyEnum, object listItem, bool sendEvent)
        {
            ReplicationProperty repProp = null;
            ReplicatedList targetList = null;

            repProp = GetReplicationProperty(propertyEnum);
            if (!repProp.IsReplicationList)
            {
                throw new Exception("Replication Property must be a ReplicatedList");
            }

            targetList = repProp.GetValue() as ReplicatedList;

            if (targetList.ListItemType.IsLayoutSequential)
            {
                if (listItem is byte[])
                {
                    byte[] itemBytes = (byte[])listItem;
                    listItem = MarshalHelper.ByteArrayToObject(ref itemBytes, targetList.ListItemType);
                }
            }
            else if (targetList.HoldsReplicationBaseItems)
            {
                if (listItem is byte[])
                {
                    byte[] itemBytes = (byte[])listItem;
                    listItem = MarshalHelper.ByteArrayToObject(ref itemBytes, typeof(Guid));
                }

                if (listItem is Guid)
                {
                    listItem = ReplicationManager.GetItem((Guid)listItem);
                }
            }

            if (sendEvent)
            {
                targetList.Add(listItem);
            }
            else
            {
                targetList.AddItemNoEvent(listItem);
            }

            this.SendCachedPropertyUpdate(propertyEnum, targetList);
        }

        /// <summary>
        /// Removes an item after converting it from wire form, so the value compared against the
        /// list's contents is of the list's item type or is the live replication object rather than
        /// raw bytes or a Guid.
        /// </summary>
        internal void RemoveItemFromList(Enum listPropertyEnum, object listItem, bool sendEvent)
        {
            ReplicationProperty repProp = null;
            ReplicatedList targetList = null;

            repProp = GetReplicationProperty(listPropertyEnum);

            if (!repProp.IsReplicationList)
            {
                throw new Exception("This property must be a ReplicatedList");
            }

            targetList = repProp.GetValue() as ReplicatedList;

            if (targetList.ListItemType.IsLayoutSequential)
            {
                if (listItem is byte[])
                {
                    byte[] itemBytes = (byte[])listItem;
                    listItem = MarshalHelper.ByteArrayToObject(ref itemBytes, targetList.ListItemType);
                }
            }
            else if (targetList.HoldsReplicationBaseItems)
            {
                if (listItem is byte[])
                {
                    byte[] itemBytes = (byte[])listItem;
                    listItem = MarshalHelper.ByteArrayToObject(ref itemBytes, typeof(Guid));
                }

                if (listItem is Guid)
                {
                    listItem = ReplicationManager.GetItem((Guid)listItem);
                }
            }

            if (sendEvent)
            {
                targetList.Remove(listItem);
            }
            else
            {
                targetList.RemoveNoEvent(listItem);
            }

            this.SendCachedPropertyUpdate(listPropertyEnum, targetList);
        }

        /// <summary>
        /// Untyped read with no disposal check; after Dispose the property table is gone, so
        /// callers check Destroyed first.
        /// </summary>
        internal object GetPropertyValue(Enum enumValue)
        {
            ReplicationProperty info = null;
            info = GetReplicationProperty(enumValue);
            return info.GetValue();
        }


        /// <summary>
        /// A hook run once the item is registered, called here only if the manager was already
        /// started. Because that happens inside the base constructor, an override runs before the
        /// derived constructor body.
        /// </summary>
        protected internal virtual void OnItemInitialized() { }

        /// <summary>
        /// A hook called for every cached update, even while the manager is stopped; exceptions
        /// from it are logged by SendCachedPropertyUpdate.
        /// </summary>
        protected virtual void OnCachedPropertyUpdateEvent(PropertyUpdateEventArgs args) { }


        /// <summary>
        /// Returns default(T) once disposal has begun. T must match the
        /// ReplicationProperty&lt;T&gt; created for this enum, because a mismatched 'as' cast
        /// yields null and the following Value access then fails.
        /// </summary>
        protected T GetProperty<T>(Enum enumValue)
        {
            if (this._alreadyDisposed || _beingDestroyed)
            {
                return default(T);
            }

            ReplicationProperty<T> info = null;
            info = this.GetReplicationProperty(enumValue) as ReplicationProperty<T>;
            return info.Value;
        }

        /// <summary>
        /// Writes locally only and reports ReplicationProperty.SetValue's result, which the generic
        /// overload treats as "value changed"; it returns false, doing nothing, once disposal has
        /// begun.
        /// </summary>
        internal bool SetProperty(Enum propertyIdentifier, object value) 
        {
            if (propertyIdentifier == null)
            {
                throw new ArgumentNullException("propertyIdentifier");
            }

            if (this._alreadyDisposed || _beingDestroyed)
            {
                return false;
            }
            bool flag = false;
            ReplicationProperty info = null;
            info = this.GetReplicationProperty(propertyIdentifier);
            flag = info.SetValue(value);
            return flag;
        }

        /// <summary>
        /// Sets the property and, when the value changed while replication runs, sends it across
        /// IPC: from the server to every client, from a client to the server, which passes it on
        /// to all clients.
        /// </summary>
        protected bool SetProperty<T>(Enum propertyIdentifier, T value)
        {
            // The object overload is chosen explicitly, so the generic overload does not call
            // itself.
            bool changed = this.SetProperty(propertyIdentifier, (object)value);
            if (changed && ReplicationManager.Started)
            {
                ReplicationProperty info = this.GetReplicationProperty(propertyIdentifier);
                // The property is sent as its EnumGuid plus the enum's underlying number; for an
                // enum member with value 3, Convert.ToInt32 yields 3.
                ReplicationManager.SetPropertyAcrossIpc(this, info.EnumGuid, Convert.ToInt32(propertyIdentifier), value);
            }
            return changed;
        }

        /// <summary>
        /// Runs when a registered ReplicatedList reports an internal change. The list instance is
        /// mapped back to its property enum and the change is passed to the manager with that
        /// property's EnumGuid and number; nothing is sent once disposal has begun.
        /// </summary>
        private void replicatedList_InternalListUpdate(object sender, ReplicatedListEventArgs e)
        {
            if (this._alreadyDisposed || _beingDestroyed)
                return;

            Enum propertyEnum = null;
            ReplicationProperty repProp = null;

            propertyEnum = this.FindReplicationProperty(sender);
            repProp = GetReplicationProperty(propertyEnum);
            ReplicationManager.SetReplicationListUpdated(this, repProp.EnumGuid, Convert.ToInt32(propertyEnum), e);
        }

        /// <summary>
        /// Feeds property-level updates into SendCachedPropertyUpdate, casting the identifier back
        /// to the Enum it was registered under.
        /// </summary>
        private void ReplicationProperty_OnCachedPropertyUpdate(object sender, PropertyUpdateEventArgs e)
        {
            this.SendCachedPropertyUpdate((Enum)e.PropertyIdentifier, e.PropertyValue);
        }

        /// <summary>
        /// Raises an event that matches the passed in event enum. Make sure you decorate
        /// your event with the ReplicationEvent attribute, as well as have an event of type
        /// ReplicationEventHandler&lt;DerivedArgs&gt; that is derived from ReplicationEvenArgs.
        ///
        /// On the server the event is also distributed through the ReplicationManager, so
        /// it fires on the connected clients as well as locally.
        /// </summary>
        /// <param name="args">
        /// An Argument of type ReplicationEventArgs. This can be cast down to your
        /// DerivedClass, which is the specific argument that you wish to send with the event</param>
        protected internal void RaiseEvent(Enum eventEnum, ReplicationEventArgs args)
        {
            // On the server the event goes to the manager first, which sends it to the clients,
            // and then fires locally; a client only fires it locally. Local handlers run
            // synchronously on the calling thread. An exception from the manager call or from any
            // handler is logged and swallowed; handler exceptions arrive wrapped in
            // TargetInvocationException because of DynamicInvoke.
            try
            {
                if (ReplicationManager.ReplicationEndPoint == ReplicationEndPoint.Server)
                {
                    ReplicationManager.RaiseEvent(this, ReplicationManager.GetGuidForEnum(eventEnum), Convert.ToInt32(eventEnum), args);
                }

                // The delegate is read from the event's backing field at call time, so handlers
                // added or removed since construction are honored.
                Delegate eventDelegate = GetEventDelegate(eventEnum);
                if (eventDelegate != null && eventDelegate.GetInvocationList().Length > 0)
                {
                    eventDelegate.DynamicInvoke(this, args);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Returns the current value of the event's backing field, which is the combined list of
        /// subscribers, or null when nobody is subscribed, the event was not registered, or reading
        /// the field failed; every failure is logged rather than thrown.
        /// </summary>
        protected internal Delegate GetEventDelegate(Enum eventEnum)
        {
            Delegate eventDelegate = null;
            ReplicatedEventInfo repEventInfo = null;
            repEventInfo = this.GetReplicationEvent(eventEnum);
            if (repEventInfo != null)
            {
                if (repEventInfo.FieldInfo != null)
                {
                    Valdano.Utility.Log.Logging.Add(String.Format("ReplicationBase.GetEventDelegate: FieldInfo: {0}", repEventInfo.FieldInfo.Name), MessageLevel.Standard);
                    try
                    {
                        eventDelegate = (Delegate)repEventInfo.FieldInfo.GetValue(this);
                    }
                    catch (Exception ex)
                    {
                        Valdano.Utility.Log.Logging.Add(String.Format("ReplicationBase.GetEventDelegate: Exception: {0}", ex.Message), MessageLevel.Critical);
                    }

                }
                else
                {
                    Valdano.Utility.Log.Logging.Add(String.Format("ReplicationBase.GetEventDelegate: FieldInfo was null - oh crap"), MessageLevel.Critical);
                }
            }
            else
            {
                Valdano.Utility.Log.Logging.Add(string.Format("ReplicationBase.GetEventDelegate: Could not find Event delegate: {0}", eventEnum), MessageLevel.Critical);
            }
            return eventDelegate;
        }
        /// <summary>
        /// Requests the server to invoke a replicated method, decorated with the ReplicationMethod
        /// attribute, that matches the given enum. This may only be called on the client; when the
        /// method has a return value, the call blocks until the server answers or the request times out.
        /// </summary>
        /// <param name="methodEnum">The enum identifying the replicated method to invoke.</param>
        protected void Invoke(Enum methodEnum)
        {
            // The void form passes no parameters and no return type and discards whatever Invoke
            // returns.
            this.Invoke(methodEnum, null, (Type)null);
        }

        /// <summary>
        /// The cast unboxes the result. Example: for Invoke&lt;int&gt;, a timed-out blocking call
        /// yields Activator.CreateInstance(typeof(int)), which is 0, so the cast succeeds.
        /// </summary>
        protected ReturnType Invoke<ReturnType>(Enum methodEnum)
        {
            return (ReturnType)this.Invoke(methodEnum, null, typeof(ReturnType));
        }

        /// <summary>
        /// The same as above with arguments; they travel in the request exactly as given and are
        /// not checked against the method's parameters here.
        /// </summary>
        protected ReturnType Invoke<ReturnType>(Enum methodEnum, params object[] parameters)
        {
            return (ReturnType)this.Invoke(methodEnum, parameters, typeof(ReturnType));
        }

        /// <summary>
        /// With object as the requested type, a timeout gets no substitute value, because object is
        /// not a value type, and the request's ReturnObject is returned as it is.
        /// </summary>
        protected object Invoke(Enum memberInfoEnum, params object[] parameters)
        {
            return this.Invoke(memberInfoEnum, parameters, typeof(object));
        }

        /// <summary>
        /// Client-only entry point: after disposal, or on the server, it logs and returns null
        /// without sending anything. Whether the call blocks depends on the target method's
        /// declared return type, not on returnType, which is used only to build a default value for
        /// value types after a timeout. A non-blocking request returns null at once.
        /// </summary>
        protected object Invoke(Enum memberInfoEnum, object[] parameters, Type returnType)
        {
            if (_alreadyDisposed || _beingDestroyed)
            {
                Logging.Add("Replication Item has been destroyed by the server - you can no longer invoke methods on this object.", MessageLevel.Warning);
                return null;
            }

            if (ReplicationManager.ReplicationEndPoint == ReplicationEndPoint.Server) //Server has called this method
            {
                Logging.Add("ReplicationBase.Invoke: Replication Item has been Invoked, however this is a Server, and this should not be happening...", MessageLevel.Critical);
                return null;
            }

            //Invoke methods are Null, since the server is the entry point for an Invoke request
            //Otherwise you would have an infinite loop of invokes, or else the invoke request just
            //wouldn't go through.
            //Also, the server doesn't need to distribute method invokes, since these are informative to
            //just the object on the client, and should not be sent anywhere else.

            MethodInfo methodInfo = ReplicatedMethodList[memberInfoEnum];
            // Guards the fields read from methodInfo below, since the request needs the target
            // method's declared return type.
            if (methodInfo == null)
            {
                throw new Exception("Could not find method Info");
            }

            ReplicationInvokeRequest invokeRequest = new ReplicationInvokeRequest();
            object returnObject = null;
            invokeRequest.Request = ReplicationInvocationRequest.Method;
            // The request identifies the method by its enum's Guid together with the enum itself;
            // Parameters may be null when an overload was called without arguments.
            invokeRequest.EnumGuidIdentifier = ReplicationManager.GetGuidForEnum(memberInfoEnum);
            invokeRequest.BaseObject = this;
            invokeRequest.MethodEnum = memberInfoEnum;
            invokeRequest.Parameters = parameters;
            // MethodInfo.ReturnType is typeof(void) for a void method, so ForceBlocking ends up
            // true only for methods that return something. Example: a method returning int makes
            // the request blocking, while a void method is sent and left to run.
            invokeRequest.ReturnType = methodInfo.ReturnType;
            if (invokeRequest.ReturnType == null || invokeRequest.ReturnType == typeof(void))
            {
                invokeRequest.ForceBlocking = false;
            }
            else
            {
                invokeRequest.ForceBlocking = true;
            }

            // Handlers get the request synchronously; for a blocking call, a handler must fill
            // ReturnObject, or set TimedOut, before returning for the lines below to see it.
            this.SendInvokeEvent(invokeRequest);

            if (invokeRequest.ForceBlocking)
            {
                returnObject = invokeRequest.ReturnObject;
                // On timeout, a value-type return is replaced by its default instance, so the
                // generic overloads can unbox it; reference types keep whatever ReturnObject
                // holds, usually null.
                if (invokeRequest.TimedOut)
                {
                    Logging.Add("ReplicationBase.Invoke: Invoke has timed out.. just going to return a garabage value", MessageLevel.Critical);
                    if (returnType.IsValueType)
                    {
                        returnObject = Activator.CreateInstance(returnType);
                    }
                }
                return returnObject;
            }
            else
            {
                return returnObject;
            }
        }

    }
}
