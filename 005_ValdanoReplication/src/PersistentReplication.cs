using System;
using System.Collections.Generic;
using System.Threading;

using Valdano.Utility;
using Valdano.Utility.Log;
using Microsoft.Win32;
using System.Collections;

namespace Valdano.Replication
{
  /// <summary>
  /// One queued unit of background work. The constructor used fixes the kind: BaseItem is null only
  /// for the whole-set kind, and PropertyUpdate is set only for the single-property kind.
  /// </summary>
  internal class PersisentReplicationSaveRequest: IDisposable
  {
    private PersisentReplicationSaveRequestType _request;
    private ReplicationBase _baseItem;
    private PropertyUpdateEventArgs _propertyUpdate;

    public PersisentReplicationSaveRequest()
    {
      _request = PersisentReplicationSaveRequestType.SaveAllPersisentObjects;
    }

    public PersisentReplicationSaveRequest(ReplicationBase baseItem)
    {
      _request = PersisentReplicationSaveRequestType.SaveAllProperties;
      _baseItem = baseItem;
    }

    public PersisentReplicationSaveRequest(ReplicationBase baseItem, PropertyUpdateEventArgs args)
    {
      _request = PersisentReplicationSaveRequestType.SaveSingleProperty;
      _propertyUpdate = args;
      _baseItem = baseItem;
    }

    /// <summary>
    /// The finalizer path releases nothing. References are dropped only through Dispose().
    /// </summary>
    ~PersisentReplicationSaveRequest()
    {
      this.Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only clears references so a request left in a queue does not keep its item or arguments
    /// alive. Calling it twice is harmless.
    /// </summary>
    private void Dispose(bool isDisposing)
    {
      if (isDisposing)
      {
        _baseItem = null;
        _propertyUpdate = null;
      }
    }

    public PersisentReplicationSaveRequestType Request
    {
      get{ return _request;}
    }

    public ReplicationBase BaseItem
    {
      get{ return _baseItem;}
    }

    public PropertyUpdateEventArgs PropertyUpdate
    {
      get{return _propertyUpdate;}
    }

  }

  /// <summary>
  /// Static class for coordination of Registry storage of Persistent Replicated Parameters
  /// </summary>
  /// <remarks>This class requires that you <see langword="first"/> call SetRegistryKey with an appropriate key path - <see cref="BaseRegistryPath"/>. Additionally,
  /// Internal references to the traditional values <see cref="PersistentReplication.Load()"/> and <see cref="PersistentReplication.Unload()"/> are handled by Replication Manager</remarks>
  public static class PersistentReplication
  {
    //This should be changed whenever there is an update which requires incompatibility, such as changes to the guid layout
    static readonly string PersistentReplicationVersion = "0.0.5";

    /// <summary>
    /// Registry key which represents the base Key all other data is stored to
    /// </summary>
    static RegistryKey BaseRegistryKey = null;

    /// <summary>
    /// Registry Base path where PersistentReplication Keys are stored to
    /// </summary>
    static string BaseRegistryPath = String.Empty;

    /// <summary>
    /// Object used for Locking all saving of data
    /// </summary>
    static object SavingLock = new object();

    /// <summary>
    /// FIFO queue used to save data to the registry
    /// </summary>
    static Queue<PersisentReplicationSaveRequest> SaveRequestQueue = null;

    /// <summary>
    /// AutoResetEvent member used to indicate we should process the queue
    /// </summary>
    static AutoResetEvent ProccessingRequiredEvent = new AutoResetEvent(false);

    /// <summary>
    /// RegisteredWaitHandle used by our thread wait for event
    /// </summary>
    static RegisteredWaitHandle ProccessingRequiredWaitHandle = null;

    /// <summary>
    /// Boolean to indicate whether or not the class is loaded
    /// </summary>
    static bool Loaded = false;

    /// <summary>
    /// Linked items whose full save is in progress on the current thread
    /// </summary>
    [ThreadStatic]
    static List<ReplicationBase> LinkedItemsBeingSaved;

    /// <summary>
    /// Only additions queue a whole-item save. Removal from the registry goes through
    /// RemovePersistantSettings instead.
    /// </summary>
    static void ReplicationManager_ReplicatedItemsUpdate ( object sender, ReplicationReplicatedItemsUpdated e )
    {
      // Updates that arrive before start or during shutdown are dropped, so nothing is written
      // while the manager is being torn down.
      if ( (ReplicationManager.Started == false) || ReplicationManager.Stopping )
      {
        return;
      }

      if (e.ListUpdate == ReplicationListUpdate.Added)
      {
        QueuePersisentSaveRequest(new PersisentReplicationSaveRequest(e.BaseItem));
      }
    }//end void ReplicationManager_ReplicatedItemsUpdate

    static void ReplicationManager_ReplicatedItemPropertyUpdate ( object sender, PropertyUpdateEventArgs e )
    {
      if ( (ReplicationManager.Started == false) || ReplicationManager.Stopping )
      {
        return;
      }

        // If sender is not a ReplicationBase, BaseItem is null. The queuing step then logs the
        // resulting exception and queues nothing.
        QueuePersisentSaveRequest(new PersisentReplicationSaveRequest(sender as ReplicationBase,e));
    }//end ReplicationManager_ReplicatedItemPropertyUpdate
    
    internal static void SetRegistryKey ( string registryPath )
    {
      // This must succeed before Load. A null or empty path throws, and a null key from
      // CreateSubKey is only logged, so Load throws later.
      if (string.IsNullOrEmpty(registryPath))
      {
        throw new ArgumentNullException("registryPath");
      }

      BaseRegistryPath = registryPath;
      Logging.Add(String.Format("PersistentReplication registry key: {0}", registryPath), MessageLevel.Informational);

      BaseRegistryKey = Registry.LocalMachine.CreateSubKey(BaseRegistryPath, RegistryKeyPermissionCheck.ReadWriteSubTree);

      if(BaseRegistryKey == null)
      {
        Logging.Add(String.Format("PersistentReplication was unable to open the specified registry key: {0}", registryPath), MessageLevel.Critical);
      }
    }//end void SetRegistryKey

    /// <summary>
    /// Repeated calls do nothing while loaded. The queue is created before the handlers are
    /// subscribed because they enqueue into it. Loaded is set first because
    /// RegisterForThreadPoolEvent only arms the wait when Loaded is true.
    /// </summary>
    internal static void Load ()
    {
      if (Loaded == false)
      {
        Loaded = true;
        SaveRequestQueue = new Queue<PersisentReplicationSaveRequest>();
        ReplicationManager.InternalReplicatedItemPropertyUpdate += new EventHandler<PropertyUpdateEventArgs>(ReplicationManager_ReplicatedItemPropertyUpdate);
        ReplicationManager.InternalReplicatedItemsUpdate += new EventHandler<ReplicationReplicatedItemsUpdated>(ReplicationManager_ReplicatedItemsUpdate);
        RegisterForThreadPoolEvent();
        LoadPersistantProperties();
      }
    } //end public static void Load

    internal static void Unload ()
    {
      if (Loaded == true)
      {
        Loaded = false;
        // Loaded is already false, so this only unregisters the pending wait and arms nothing new.
        RegisterForThreadPoolEvent();
        lock (SaveRequestQueue)
        {
          // Pending saves are discarded, not written. Each request is disposed to drop its
          // references.
          foreach (PersisentReplicationSaveRequest request in SaveRequestQueue)
          {
            request.Dispose();
          }
          SaveRequestQueue.Clear(); 
        }
        SaveRequestQueue = null;
        BaseRegistryPath = null;
        if (BaseRegistryKey != null)
        {
          BaseRegistryKey.Close();
        }
        BaseRegistryKey = null;
        // A new delegate instance still unsubscribes, because delegates compare equal by target
        // and method.
        ReplicationManager.InternalReplicatedItemPropertyUpdate -= new EventHandler<PropertyUpdateEventArgs>(ReplicationManager_ReplicatedItemPropertyUpdate);
        ReplicationManager.InternalReplicatedItemsUpdate -= new EventHandler<ReplicationReplicatedItemsUpdated>(ReplicationManager_ReplicatedItemsUpdate);
      }
    } //end public static void Unload
    
    /// <summary>
    /// Coordinates a save of every single Persistant Replicated Property object
    /// </summary>
    public static void StoreAllPersistantValues ()
    {
      try
      {
        foreach (KeyValuePair<Guid, ReplicationBase> kvp in ReplicationManager.ReplicatedItemsCopy)
        {
          // One whole-item request is queued per item. Each is still subject to the manager-state
          // check at queue time.
          QueuePersisentSaveRequest(new PersisentReplicationSaveRequest(kvp.Value));
        }//end foreach
      }
      catch (Exception e)
      {
        Logging.Add(e);
      }
    }//end static void StoreAllPersistentValues

    /// <summary>
    /// Internal call for Replication Manager to notify the class that a DataObject is metaphorically disposed, and thus should be removed from the registry
    /// </summary>
    /// <param name="baseItem">Item in question to be removed from the registry</param>
    internal static void RemovePersistantSettings ( ReplicationBase baseItem )
    {
      if (baseItem == null)
      {
        throw new ArgumentNullException("baseItem");
      }

      Guid assemblyGuid = ReplicationManager.GetAssemblyGuid(baseItem.GetType());
      Guid itemTypeGuid = ReplicationManager.GetGuidForType(baseItem.GetType());
      Guid itemGuid = baseItem.Guid;
      RegistryKey BaseKey = null;
      RegistryKey ItemKey = null;

      // Gives assemblyGuid\itemTypeGuid. The item's key lies one level below, the same layout that
      // SavePersistentProperty writes.
      string registryPath = String.Format("{0}\\{1}",assemblyGuid.ToString(),itemTypeGuid.ToString());

      // Shares SavingLock with the background writer, so a deletion never interleaves with a save.
      // Monitor locks are re-entrant, so this still works when the writer itself calls it through
      // IsThisItemReferenced.
      lock(SavingLock)
      {
        try
        {
          BaseKey = BaseRegistryKey.OpenSubKey(registryPath, true);

          if (BaseKey != null)
          {
            // The key is opened read-only just to test that it exists. It is closed before
            // DeleteSubKeyTree so no handle is held on the tree being deleted.
            ItemKey = BaseKey.OpenSubKey(itemGuid.ToString(), false);
            if (ItemKey != null)
            {
              Logging.Add(String.Format("PersisentReplication.RemovePersistantSettings: Deleting: {0}\\{1}", registryPath, itemGuid), MessageLevel.Informational);
              ItemKey.Close();
              ItemKey = null;
              BaseKey.DeleteSubKeyTree(itemGuid.ToString());
            }
          }
        }
        catch (Exception e)
        {
          Logging.Add(e);
        }
        finally
        {
          if (BaseKey != null)
          {
            BaseKey.Close();
          }

          BaseKey = null;

          if (ItemKey != null)
          {
            ItemKey.Close();
          }

          ItemKey = null;
        }
      }
    }//end void RemovePersistantSettings

    /// <summary>
    /// Registers for Thread Pool ProccessingRequired Event
    /// </summary>
    static void RegisterForThreadPoolEvent ()
    {
      // The wait is registered as execute-once, so it must be re-armed after every callback. The
      // previous registration is released first.
      if (ProccessingRequiredWaitHandle != null)
      {
        ProccessingRequiredWaitHandle.Unregister(null);
      }

      ProccessingRequiredWaitHandle = null;
      
      if (Loaded == true)
      {
        // With an infinite timeout the callback runs only when the event is set. Sets made while a
        // batch is running leave the AutoResetEvent signalled, so re-arming fires again at once.
        ProccessingRequiredWaitHandle = ThreadPool.RegisterWaitForSingleObject(ProccessingRequiredEvent, new WaitOrTimerCallback(ProccessPersisentSaveRequestQueueMessage), null, Timeout.Infinite, true);
      }
    }//end static void RegisterForThreadPoolEvent

    /// <summary>
    /// Queues a save request and signals the thread pool to process it
    /// </summary>
    /// <param name="args">Save request to be queued</param>
    static void QueuePersisentSaveRequest ( PersisentReplicationSaveRequest args )
    {
      if ((ReplicationManager.Started == false) || ReplicationManager.Stopping)
      {
        return;
      }

      try
      {

        // Unknown or non-persistent properties are filtered out here and never reach the queue.
        // The rejected request is disposed.
        if (args.Request == PersisentReplicationSaveRequestType.SaveSingleProperty)
        {

          ReplicationProperty property = args.BaseItem.GetReplicationProperty(args.PropertyUpdate.PropertyIdentifier);

          if (property == null)
          {
            args.Dispose();
            return;
          }

          if (property.IsPersistent == false)
          {
            args.Dispose();
            return;
          }

        }//end if


        // The queue is locked because the event handlers and the worker run on different threads.
        lock (SaveRequestQueue)
        {
          SaveRequestQueue.Enqueue(args);
        }

        // The event is set only after the enqueue, so the woken worker always finds the item.
        ProccessingRequiredEvent.Set();

      }
      catch (Exception e)
      {

        Logging.Add(e);

      }//end Catch
    }//end static void QueuePersistentSaveRequest

    /// <summary>
    /// Static Thread Pool member for saving data
    /// </summary>
    /// <param name="state">null</param>
    /// <param name="timedOut">Whether the wait timed out</param>
    static void ProccessPersisentSaveRequestQueueMessage ( object state, bool timedOut )
    {
      PersisentReplicationSaveRequest request = null;

      lock (SavingLock)
      {
        try
        {
          if (SaveRequestQueue.Count > 0)
          {
            // The pause lets further updates queue up, and the loop below handles them in the same
            // pass.
            Thread.Sleep(250);

            Logging.Add(string.Format("PersisentReplication: Proccessing {0} Registry update requests", SaveRequestQueue.Count), MessageLevel.Informational);

            while(SaveRequestQueue.Count > 0)
            {

              // The state is checked before each request, so shutdown stops writing mid-batch.
              // Requests not yet dequeued stay in the queue.
              if ((ReplicationManager.Started == false) || ReplicationManager.Stopping)
              {
                Logging.Add("PersisentReplication.ProccessPersisentSaveRequestQueueMessage: Cannceling Proccessing, ReplicationManager state...",MessageLevel.Warning);
                break;
              }

              lock (SaveRequestQueue)
              {
                request = SaveRequestQueue.Dequeue();
              }

              switch (request.Request)
              {
                case PersisentReplicationSaveRequestType.SaveAllProperties:
                  {
                    SavePersisentProperties(request.BaseItem);
                    break;
                  }//end case
                case PersisentReplicationSaveRequestType.SaveSingleProperty:
                  {
                    SavePersistentProperty(request.BaseItem, request.PropertyUpdate);
                    break;
                  }//end case
                // A whole-set request is not processed here. It is logged and discarded, whereas
                // StoreAllPersistantValues queues per-item requests.
                case PersisentReplicationSaveRequestType.SaveAllPersisentObjects:
                default:
                  {
                    Logging.Add(String.Format("PersisentReplication.ProccessPersisentSaveRequestQueueMessage: {0} Unhandled Request", request.Request), MessageLevel.Warning);
                    break;
                  }//end case
              }//end switch

              Thread.Sleep(5);

              request.Dispose();
            }//end while
          }//end if
        }
        catch (Exception e)
        {
          Logging.Add(e);
        }//end Catch
      }//end lock

      // The wait is re-armed after SavingLock is released. If Unload has cleared Loaded, nothing
      // is armed.
      RegisterForThreadPoolEvent();
    }//end static void ProccessPersisentSaveRequestQueueMessage

    /// <summary>
    /// Static method to check the incoming version in the RegistryKey
    /// </summary>
    static void EnsureCorrectVersion ( )
    {
      bool correctVersion = false;
      // A missing or non-string value counts as a mismatch, as on a first run with an empty key.
      object storedVersion = BaseRegistryKey.GetValue("Version");
      if ((storedVersion is string) && (storedVersion as string == PersistentReplicationVersion))
      {
        Logging.Add(String.Format("PersistentReplication: Version confirmed to match: {0}", PersistentReplicationVersion), MessageLevel.Informational);
        correctVersion = true;
      }

      if (correctVersion == false)
      {
        Logging.Add("PersistentReplication: Version information did not match - clearing registry values", MessageLevel.Warning);
        // Every subkey except "Logging" (in any case: registry names are case-insensitive) is
        // deleted. Values stored directly on the base key are left in place.
        foreach (string subKey in BaseRegistryKey.GetSubKeyNames())
        {
          if (String.Equals(subKey, "Logging", StringComparison.OrdinalIgnoreCase)) // We want to keep the log
            continue;
          BaseRegistryKey.DeleteSubKeyTree(subKey);
        }
        // The version is written only after the wipe, so an interrupted wipe is repeated at the
        // next start.
        BaseRegistryKey.SetValue("Version", PersistentReplicationVersion, RegistryValueKind.String);
      }
    }//end void EnsureCorrectVersion
    
    /// <summary>
    /// Static member used during the loading of Persistant data...creates the Persistant Replicated Objects
    /// </summary>
    static void CreatePersistantReplicatedObjects ()
    {
      // First pass: create every stored object before any property is restored, so restored
      // references and list entries can find their target by Guid.
      foreach (string possibleAssembly in BaseRegistryKey.GetSubKeyNames())
      {
        // 36 is the length of a hyphenated Guid, 32 hex digits plus 4 hyphens. Other names, such
        // as "Logging", are skipped. A 36-character name that is not a Guid throws and is caught
        // below.
        try
        {
          //Check to make sure its the right length
          if(possibleAssembly.Length != 36)
          {
            Logging.Add(String.Format("Found a RegistryKey with an invalid format - ignoring it: {0}", possibleAssembly), MessageLevel.Warning);
            continue;
          }

          Guid assemblyGuid = new Guid(possibleAssembly);
          
          // Keys of assemblies that are not loaded are kept, only logged.
          if (ReplicationManager.IsAssemblyReplicated(assemblyGuid))
          {

            RegistryKey assemblyKey = BaseRegistryKey.OpenSubKey(possibleAssembly);

            if (assemblyKey != null)
            {

              foreach (string possibleType in assemblyKey.GetSubKeyNames())
              {

                try
                {
                  // Type and item names are not length-checked. A non-Guid name throws into the
                  // catch for that single key.
                  Guid typeGuid = new Guid(possibleType);

                  if (ReplicationManager.IsTypeDefined(typeGuid))
                  {

                    RegistryKey typeKey = assemblyKey.OpenSubKey(possibleType);
                    if (typeKey != null)
                    {

                      Type definedType = ReplicationManager.GetDefinedType(typeGuid);

                      foreach (string possibleItem in typeKey.GetSubKeyNames())
                      {
                        try
                        {
                          Guid itemGuid = new Guid(possibleItem);
                          Logging.Add(String.Format("Creating a Persistent Replication Object: {0}:{1}", definedType, itemGuid), MessageLevel.Informational);
                          //Generate a new Replicated Object through this constructor
                          ReplicationManager.ReplicationItemCreateInstance(definedType, itemGuid);
                        }
                        catch (Exception e)
                        {
                          Logging.Add(e);
                        }
                      }//end foreach

                      typeKey.Close();
                    }
                  }
                }
                catch (Exception e)
                {
                  Logging.Add(e);
                }
              }//end foreach

              assemblyKey.Close();
            }
          }//end if
          else
          {
            Logging.Add(String.Format("Attempted to load objects from an assembly which is not loaded: {0}", assemblyGuid.ToString()), MessageLevel.Warning);
          }
        }
        catch (Exception e)
        {
          Logging.Add(e);
          Logging.Add(String.Format("Found a RegistryKey with an invalid format - ignoring it: {0}", possibleAssembly), MessageLevel.Warning);
        }
      }//end foreach key
    }//end static void CreatePersistantReplicatedObjects

    /// <summary>
    /// Static member used during the loading of Persistant data...Loads the Persistant Replicated Objects
    /// /// <remarks>This method assumes that you have a valid RegistryKey</remarks>
    /// </summary>
    static void LoadPersistantReplicatedProperties ()
    {
      RegistryKey assemblyKey = null;
      Guid possibleAssemblyGuid = Guid.Empty;

      foreach (string possibleAssembly in BaseRegistryKey.GetSubKeyNames ())
      {
        // Guid.Empty.ToString() is 36 characters, which is the same check as in the first pass.
        try
        {
          //Check to make sure its the right length
          if(possibleAssembly.Length != possibleAssemblyGuid.ToString().Length)
          {
              Logging.Add(String.Format("Found a RegistryKey with an invalid format - ignoring it: {0}", possibleAssembly), MessageLevel.Warning);
            continue;
          }

          possibleAssemblyGuid = new Guid(possibleAssembly);
          
          if (ReplicationManager.IsAssemblyReplicated(possibleAssemblyGuid))
          {
            assemblyKey = BaseRegistryKey.OpenSubKey(possibleAssembly);

            try
            {
              if (assemblyKey != null)
              {
                // The finally closes the assembly key before any exception reaches the
                // per-assembly catch. That catch logs only the key name.
                LoadPersisentPropertiesFromAssembly(assemblyKey);
              }
            }
            finally
            {

              if (assemblyKey != null)
              {
                assemblyKey.Close();
              }

              assemblyKey = null;
            }
          }
          else
          {
            Logging.Add(String.Format("Attempted to load objects from an assembly which is not loaded: {0}", possibleAssemblyGuid.ToString()), MessageLevel.Warning);
          }
        }
        catch(Exception)
        {
          Logging.Add(String.Format("Found a RegistryKey with an invalid format - ignoring it: {0}", possibleAssembly), MessageLevel.Warning);
        }

      }//end foreach key
    }//end static void LoadPersistantReplicatedProperties

    /// <summary>
    /// Static member used during the loading of Persistant data...Loads the Persistant Replicated Objects
    /// </summary>
    static void LoadPersisentPropertiesFromAssembly( RegistryKey assemblyKey)
    {

        // Layout is assembly\type\item\property, with one binary value per property named after
        // its enum member.
        foreach (string possibleType in assemblyKey.GetSubKeyNames())
        {

          try
          {
            Guid typeGuid = new Guid(possibleType);

            if (ReplicationManager.IsTypeDefined(typeGuid))
            {

              // typeKey is not null-checked. A failure here throws into the per-type catch.
              RegistryKey typeKey = assemblyKey.OpenSubKey(possibleType);

              Type definedType = ReplicationManager.GetDefinedType(typeGuid);

              foreach (string possibleItem in typeKey.GetSubKeyNames())
              {
                try
                {

                  Guid itemGuid = new Guid(possibleItem);

                  // Every item should already exist from the first pass. A missing one means its
                  // creation failed there.
                  ReplicationBase item = ReplicationManager.GetItem(itemGuid);

                  if (item == null)
                  {
                    Logging.Add(String.Format("PersisentReplication.LoadPersisentReplicatedProperties(): Failed.. could not find the specified replicated object: {0}", itemGuid), MessageLevel.Critical);
                    continue;
                  }

                  RegistryKey itemKey = typeKey.OpenSubKey(possibleItem);

                  // A property key name that is not a Guid throws to the per-item catch, which
                  // skips that item's remaining properties.
                  foreach (string possibleProperty in itemKey.GetSubKeyNames())
                  {
                    RegistryKey propertyKey = itemKey.OpenSubKey(possibleProperty);

                    Guid propertyGuid = new Guid(possibleProperty);

                    Type enumType = ReplicationManager.GetEnumType(propertyGuid);

                    foreach (string possibleValues in propertyKey.GetValueNames())
                    {
                      try
                      {
                        // Names are matched case-insensitively. An unknown name throws and only
                        // that value is skipped.
                        Enum propertyEnum = (Enum)Enum.Parse(enumType, possibleValues, true);

                        ReplicationProperty property = item.GetReplicationProperty(propertyEnum);

                        if (property.IsPersistent == false)
                        {
                          Logging.Add(String.Format("Replication Property '{0}' is not persistent - not sure why its in the registry", property.PropertyEnum), MessageLevel.Warning);
                          continue;
                        }

                        Type propertyType = property.PropertyType;

                        // Values are written as REG_BINARY. Any other kind fails the cast and is
                        // skipped by the per-value catch.
                        byte[] propertyBytes = (byte[])propertyKey.GetValue(possibleValues);

                        if (property.IsReplicationList)
                        {
                          // A list is stored as back-to-back fixed-size records. With
                          // replicationSize 16, 48 bytes give 3 items at offsets 0, 16 and 32.
                          int replicationSize = 0;
                          ReplicatedList list = property.GetValue() as ReplicatedList;

                          replicationSize = ReplicationObjectConverter.ReplicationSize(list.ListItemType);

                          // If the length is not a multiple of replicationSize, the final
                          // BlockCopy throws. Items already added are kept.
                          for (int i = 0; i < propertyBytes.Length;)
                          {
                            byte[] currentBytes = new Byte[replicationSize];

                            object lsitItem = null;

                            Buffer.BlockCopy(propertyBytes, i, currentBytes, 0, currentBytes.Length);

                            lsitItem = ReplicationObjectConverter.ConvertToObject(list.ListItemType, ref currentBytes);

                            // A null result for a ReplicationBase list means the target object is
                            // absent. The record bytes are then kept as that object's Guid, and
                            // new Guid(byte[]) throws unless there are exactly 16.
                            if (list.HoldsReplicationBaseItems && (lsitItem == null))
                            {
                              //We need to add a place holder
                              Guid replicationGuid = new Guid(currentBytes);
                              list.AddPlaceholderItem(replicationGuid);
                            }
                            else
                            {
                              // Restoring uses the no-event add, so loading does not look like a
                              // user change.
                              list.AddItemNoEvent(lsitItem);
                            }

                            i += replicationSize;
                          }
                        }
                        else
                        {
                          object value = null;
                          // A zero-length value, which is how a null is saved, restores as null.
                          if (propertyBytes != null && propertyBytes.Length > 0)
                            value = ReplicationObjectConverter.ConvertToObject(propertyType, ref propertyBytes);
                          item.SetProperty(propertyEnum, value);
                        }
                      }
                      catch (Exception e)
                      {
                        Logging.Add(e.Message, MessageLevel.Warning);
                      }

                    }//end foreach replication properties

                    propertyKey.Close();
                  }//end foreach possible property

                  itemKey.Close();
                }
                catch (Exception e)
                {
                  Logging.Add(e);
                }
              }//end foreach

              typeKey.Close();
            }

          }
          catch (Exception e)
          {
            Logging.Add(e);
          }

        }

      }
    
    /// <summary>
    /// Static member to load persistant properties from Registry settings
    /// </summary>
    static void LoadPersistantProperties()
    {
      if (BaseRegistryKey == null)
      {
        throw new Exception("You must first set a registry key in order to load persisent replication values.");
      }

      EnsureCorrectVersion();
      CreatePersistantReplicatedObjects();
      LoadPersistantReplicatedProperties();
    }//end static void LoadPersistantProperties

    /// <summary>
    /// Boolean method to check whether or not this replication object is referenced...used to figure out if a object was disposed
    /// </summary>
    /// <returns>Boolean indicating whether or not the object is referenced elsewhere</returns>
    static bool IsThisItemReferenced(ReplicationBase replicationObj)
    {
      // Scans the persistent properties of every item for a reference to the object. If none is
      // found, the object's stored settings are deleted as a side effect.
      ReplicationBase currentProperty = null;
      ReplicatedList list = null;

      foreach (ReplicationBase baseItem in ReplicationManager.ReplicatedItemsCopy.Values)
      {

          foreach(ReplicationProperty property in baseItem.PropertyListCopy.Values)
          {
            if(property.IsPersistent)
            {
              if(property.IsReplicationList)
              {
                list = property.GetValue() as ReplicatedList;
                // Lists whose item type cannot hold this object are skipped.
                if (!list.ListItemType.IsAssignableFrom(replicationObj.ReplicatedType))
                  continue;
                if (list.HoldsReplicationBaseItems)
                {
                  foreach (object item in list.Items)
                  {
                    if (item == replicationObj)
                      return true;
                  }
                }
              }
              else if(!property.PropertyType.IsAssignableFrom(replicationObj.ReplicatedType))
                continue;


              // For a list that could hold the object but does not contain it, this cast gives
              // null, so the test fails and the scan moves on.
              currentProperty = property.GetValue() as ReplicationBase;
              if(currentProperty == replicationObj)
              {
                return true;
              }
            }
          }
      }

      RemovePersistantSettings(replicationObj);

      return false;

    }//end bool IsThisItemReferenced

    /// <summary>
    /// Runs over every single property on a basic item seeing if its persistant, and runs save accordingly
    /// </summary>
    /// <param name="baseItem">ReplicationBase object we will execute this on</param>
    internal static void SavePersisentProperties(ReplicationBase baseItem)
    {
      if (baseItem == null || baseItem.Destroyed || baseItem.BeingDestroyed)
      {
        Logging.Add("Attempted to save a property of an item which is being disposed",MessageLevel.Warning);
        return;
      }

      //Loop over every single property
      foreach (KeyValuePair<Enum, ReplicationProperty> kvp in baseItem.PropertyListCopy)
      {
        if (kvp.Value.IsPersistent)
        {
          // Each persistent property is saved with its current value through the single-property
          // path.
          object value = baseItem.GetPropertyValue(kvp.Key);
          SavePersistentProperty(baseItem, new PropertyUpdateEventArgs(kvp.Key, value));
        }//end if
      }//end foreach

    }//end private static void SavePersisentProperties

    /// <summary>
    /// Saves a single property of a basic item if it is persistant
    /// </summary>
    /// <param name="baseItem">ReplicationBase object we will execute this on</param>
    /// <param name="e">PropertyUpdateEventArgs containing the information about which property has been changed</param>
    static void SavePersistentProperty(ReplicationBase baseItem, PropertyUpdateEventArgs e)
    {
      //bool to determine if we should add it to registry, Typically false if its being referenced by something else
      bool shouldBeReferenced = true;
      ReplicationProperty property = null;

      if (baseItem == null || baseItem.Destroyed || baseItem.BeingDestroyed)
      {
        Logging.Add("Attempted to save a property of an item which is being disposed", MessageLevel.Warning);
        return;
      }

      //if this new item is being stored by the user
      if ((e.PropertyValue is ReplicationBase) && (e.PropertyValue as ReplicationBase).RequiresLink)
      {
        // A linked item stored as a value is saved in full before its owner, once per chain.
        ReplicationBase linkedItem = e.PropertyValue as ReplicationBase;
        if (LinkedItemsBeingSaved == null)
        {
          LinkedItemsBeingSaved = new List<ReplicationBase>();
        }
        if (!LinkedItemsBeingSaved.Contains(linkedItem))
        {
          LinkedItemsBeingSaved.Add(linkedItem);
          try
          {
            SavePersisentProperties(linkedItem);
          }
          finally
          {
            LinkedItemsBeingSaved.Remove(linkedItem);
          }
        }
      }

      //if the base item requires a link, check if its still referenced
      if (baseItem.RequiresLink)
      {
        // An item that requires a link is written only while something references it. Otherwise
        // its stored data is removed and nothing is saved.
        shouldBeReferenced = IsThisItemReferenced(baseItem);
      }

      if (shouldBeReferenced)
      {
        //continue saving the data...

        property = baseItem.GetReplicationProperty(e.PropertyIdentifier);

        if (property.IsPersistent == true)
        {
          Type typeOfBaseItem = baseItem.GetType();
          Guid guidOfBaseAssembly = ReplicationManager.GetAssemblyGuid(typeOfBaseItem);
          Guid guidOfBaseType = ReplicationManager.GetGuidForType(typeOfBaseItem);
          // This Guid names the property key. The enum member name names the value inside it.
          Guid guidOfPropertyEnum = ReplicationManager.GetGuidForEnum(property.PropertyEnum);
          SavePersistentProperty(guidOfBaseAssembly, guidOfBaseType, guidOfPropertyEnum, baseItem.Guid, property, e.PropertyValue);
        }//end if

      }//end if
    }//end static void SavePersistentProperty

    /// <summary>
    /// Static Method called during the proccess of updating the Registry
    /// </summary>
    /// <param name="assemblyGuid">Guid of the assembly defining the item type</param>
    /// <param name="itemTypeGuid">Guid of the item type</param>
    /// <param name="propertyGuid">Guid of the property enum</param>
    /// <param name="itemGuid">Guid of the item</param>
    /// <param name="property">Property being saved</param>
    /// <param name="propertyValue">Value to be stored</param>
    static void SavePersistentProperty(Guid assemblyGuid, Guid itemTypeGuid, Guid propertyGuid, Guid itemGuid, ReplicationProperty property, object propertyValue)
    {
      if (property == null)
      {
        throw new ArgumentNullException("property");
      }

      // assemblyGuid is not checked, so Guid.Empty is accepted for it.
      if (itemTypeGuid == Guid.Empty)
      {
        throw new ArgumentException("Guid for ItemType must be valid.");
      }

      if (itemGuid == Guid.Empty)
      {
        throw new ArgumentException("Guid for Item must be valid.");
      }

      if (propertyGuid == Guid.Empty)
      {
        throw new Exception("Guid for property must be valid.");
      }

      // A null value is saved as zero-length binary, which loading reads back as null.
      byte[] bytes = new byte[0];

      RegistryKey itemKey = null;
      // For example: "{assembly}\{type}\{item}\{property}", the path that loading walks.
      string registryPath = String.Format("{0}\\{1}\\{2}\\{3}",assemblyGuid,itemTypeGuid,itemGuid,propertyGuid);

      try
      {
        // CreateSubKey creates any missing intermediate keys and opens existing ones.
        itemKey = BaseRegistryKey.CreateSubKey(registryPath, RegistryKeyPermissionCheck.ReadWriteSubTree);

        if (itemKey != null)
        {
          if(propertyValue != null)
            bytes = ReplicationObjectConverter.ConvertToBytes(propertyValue);
          // The value name is the enum member name, which loading parses case-insensitively.
          itemKey.SetValue(property.PropertyEnum.ToString(), bytes, RegistryValueKind.Binary);
        }
        else
        {
          Logging.Add("RegistryKey was not created properly.", MessageLevel.Warning);
        }
      }
      catch (Exception e)
      {
        Logging.Add(e);
      }
      finally
      {
        if (itemKey != null)
        {
          itemKey.Close();
        }

        itemKey = null;
      }

    }//end static void SavePersistentProperty

  }//end public class PersistentReplication
}//end namespace Valdano.Replication
