/*
 * Watches every adapter protocol in the replicated AdapterProtocols list for discovery starting
 * and finishing, keeps a locked list of the protocols currently discovering, and forwards each
 * start or finish to its own public events through WiCenterAPI.SendEvent. Protocols already
 * present are subscribed in OnItemInitialized, and the ListUpdated handler keeps subscriptions in
 * step as protocols are added or removed. DiscoveryInProgress and IsDiscoveryActive read that same
 * list, and Dispose sets it to null, so every reader and handler checks for null first.
 * EnabledProtocols is separate and walks Adapters afresh on each read.
 */
using System;
using System.Collections.Generic;
using Valdano.Wireless.Core;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;
using Valdano.Replication;

namespace Valdano.Wireless.API
{
  [ReplicationClientItem()]
  public sealed class HardwareManager : LocalManager
  {    
    /// <summary>
    /// Raised on the WiCenterAPI synchronizer when one is set and needs marshalling, otherwise on
    /// the thread that raised the protocol's event; the sender passed on is the adapter protocol,
    /// not this manager.
    /// </summary>
    public event ReplicationEventHandler<DiscoveryInitiatedArgs> DiscoveryInitiatedEvent;
    public event ReplicationEventHandler<DiscoveryCompletedArgs> DiscoveryCompletedEvent;

    /// <summary>
    ///  A list that will contain all of our adapter protocols that are doing discovery.
    /// </summary>
    private List<AdapterProtocol> _discoveryInProgressList = new List<AdapterProtocol>();    

    // Prevent anyone but WiCenterAPI from making this object.
    internal HardwareManager() { }


    /// <summary>
    /// After disposing, the list is null, so discovery handlers that still fire skip the
    /// bookkeeping but still forward their events.
    /// </summary>
    protected override void Dispose(bool isDisposing)
    {
      if (isDisposing)
      {
        if (_discoveryInProgressList != null)
        {
          _discoveryInProgressList.Clear();
        }
        _discoveryInProgressList = null;
      }
      base.Dispose(isDisposing);
    }

    protected override void OnItemInitialized()
    {
      // ListUpdated is subscribed before the loop, so protocols added from now on are handled by
      // AdapterProtocols_ListUpdated, while the loop covers those already in the list.
      AdapterProtocols.ListUpdated += new EventHandler<ReplicatedList<AdapterProtocol>.ReplicatedListUpdatedEventArgs>(AdapterProtocols_ListUpdated);
      try
      {        
        foreach (AdapterProtocol adapterProtocol in AdapterProtocols.SafeList)
        {
          adapterProtocol.DiscoveryInitiatedEvent += new ReplicationEventHandler<DiscoveryInitiatedArgs>(adapterProtocol_DiscoveryInitiatedEvent);
          adapterProtocol.DiscoveryCompletedEvent += new ReplicationEventHandler<DiscoveryCompletedArgs>(adapterProtocol_DiscoveryCompletedEvent);
        }
      }
      catch (Exception ex)
      {
        // An exception stops subscription of the remaining protocols but is only logged, and base
        // initialization still runs.
        Logging.Add(ex);
      }
      base.OnItemInitialized();
    }

    private void AdapterProtocols_ListUpdated(object sender, ReplicatedList<AdapterProtocol>.ReplicatedListUpdatedEventArgs e)
    {
      // Only additions and removals change subscriptions; any other kind of list update is
      // ignored.
      if (e.ListUpdate == ReplicatedListUpdateEnum.ItemAdded)
      {
        e.Item.DiscoveryInitiatedEvent += new ReplicationEventHandler<DiscoveryInitiatedArgs>(adapterProtocol_DiscoveryInitiatedEvent);
        e.Item.DiscoveryCompletedEvent += new ReplicationEventHandler<DiscoveryCompletedArgs>(adapterProtocol_DiscoveryCompletedEvent);
      }
      else if (e.ListUpdate == ReplicatedListUpdateEnum.ItemRemoved)
      {
        // Removing with a new delegate instance works because delegate equality compares target
        // and method, so this detaches the handlers attached on ItemAdded.
        e.Item.DiscoveryInitiatedEvent -= new ReplicationEventHandler<DiscoveryInitiatedArgs>(adapterProtocol_DiscoveryInitiatedEvent);
        e.Item.DiscoveryCompletedEvent -= new ReplicationEventHandler<DiscoveryCompletedArgs>(adapterProtocol_DiscoveryCompletedEvent);
      }
    }

    private void adapterProtocol_DiscoveryInitiatedEvent(object sender, DiscoveryInitiatedArgs e)
    {
      if (_discoveryInProgressList != null)
      {
        lock (_discoveryInProgressList)
        {
          // The Contains check keeps each protocol in the list once, so a repeated start from the
          // same protocol still counts as a single discovery.
          if (!_discoveryInProgressList.Contains(sender as AdapterProtocol))
          {
            _discoveryInProgressList.Add(sender as AdapterProtocol);
          }
        }
      }

      // Forwarded after the lock is released, so subscribers never run while holding the list
      // lock.
      WiCenterAPI.SendEvent(DiscoveryInitiatedEvent, new object[] { sender, e });
    }

    private void adapterProtocol_DiscoveryCompletedEvent(object sender, DiscoveryCompletedArgs e)
    {
      if (_discoveryInProgressList != null)
      {
        lock (_discoveryInProgressList)
        {
          // A finish from a protocol not in the list, such as one that started before
          // subscription, changes nothing here but is still forwarded.
          if (_discoveryInProgressList.Contains(sender as AdapterProtocol))
          {
            _discoveryInProgressList.Remove(sender as AdapterProtocol);
          }
        }
      }
      WiCenterAPI.SendEvent(DiscoveryCompletedEvent, new object[] { sender, e });
    }

    public bool DiscoveryInProgress
    {
      get
      {
        if (_discoveryInProgressList != null)
        {
          lock (_discoveryInProgressList)
          {
            // Example: protocols A and B start discovery, then A completes; only B remains, so
            // Count is 1 and this returns true.
            return _discoveryInProgressList.Count > 0;
          }
        }
        return false;
      }
    }

    public bool IsDiscoveryActive(Type adapterProtocolType)
    {
      if (_discoveryInProgressList != null)
      {
        lock (_discoveryInProgressList)
        {
          foreach (AdapterProtocol ap in _discoveryInProgressList)
          {
            // Exact type comparison: a protocol whose type derives from adapterProtocolType does
            // not count as a match.
            if (ap.GetType() == adapterProtocolType)
            {
              return true;
            }
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Builds a new list on each get. Only Enabled protocols on PresentEnabled adapters are included;
    /// after an error the partial list so far is returned.
    /// </summary>
    public List<AdapterProtocol> EnabledProtocols
    {
      get
      {
        List<AdapterProtocol> retVal = new List<AdapterProtocol>();
        try
        {
          foreach (Adapter a in Adapters.SafeList)
          {
            if (a.Availability == AdapterAvailability.PresentEnabled)
            {
              foreach (AdapterProtocol ap in a.Protocols.SafeList)
              {
                if (ap.InitializationState == AdapterProtocolInitializationState.Enabled)
                {
                  retVal.Add(ap);
                }
              }
            }
          }
        }
        catch (Exception ex)
        {
          Logging.Add(ex);
        }

        return retVal;
      }
    }
  }
}
