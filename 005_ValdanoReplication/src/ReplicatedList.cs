using System;
using System.Collections.Generic;

using Valdano.Utility;
using Valdano.Utility.Log;

namespace Valdano.Replication
{
  /// <summary>
  /// Base class used by the ReplicatedProperty class in order to hold lists of objects
  /// </summary>
  public abstract class ReplicatedList
  {
    /// <summary>
    /// Internal member is raised when the object is updated
    /// </summary>
    internal event EventHandler<ReplicatedListEventArgs> InternalListUpdate;

    /// <summary>
    /// Gets the Type of what this list holds
    /// </summary>
    public abstract Type ListItemType { get; }

    /// <summary>
    /// Gets an Array of all of the list of items
    /// </summary>
    public abstract object[] Items { get; }
    
    /// <summary>
    /// Boolean indicating whether the list holds replication base items
    /// </summary>
    public abstract bool HoldsReplicationBaseItems { get; }

    /// <summary>
    /// Adds an item to the list
    /// </summary>
    /// <param name="item">item to add</param>
    public abstract void Add ( object item );

    /// <summary>
    /// Removes an item from the list
    /// </summary>
    /// <param name="item">item to remove</param>
    /// <returns>bool indicating whether or not the remove was successfull</returns>
    public abstract bool Remove ( object item );

    /// <summary>
    /// Inserts an item to the list
    /// </summary>
    /// <param name="index">where to Insert the item</param>
    /// <param name="item">item to insert</param>
    public abstract void Insert ( int index, object item );

    /// <summary>
    /// Internal member for adding a list item with no event
    /// </summary>
    /// <param name="item">item to add</param>
    /// <returns>boolean indicating whether or not the item was added</returns>
    internal abstract bool AddItemNoEvent(object item);

    /// <summary>
    /// Internal member for removing a list item with no event
    /// </summary>
    /// <param name="item">item to remove</param>
    /// <returns>boolean indicating whether or not the item was removed</returns>
    internal abstract bool RemoveNoEvent(object item);

    /// <summary>
    /// Internal member for Inserting a list item with no event
    /// </summary>
    /// <param name="index">where to Insert the item</param>
    /// <param name="item">item to Insert</param>
    /// <returns>boolean indicating whether or not the item was Inserted</returns>
    internal abstract bool InsertNoEvent(int index, object item);

    /// <summary>
    /// Internal member for adding a placeholder to Replication lists
    /// </summary>
    /// <param name="guid">Guid of the item the placeholder stands for</param>
    internal abstract void AddPlaceholderItem(System.Guid guid);

    /// <summary>
    /// Internal constructor
    /// </summary>
    internal ReplicatedList()
    {
      
    }

    /// <summary>
    /// Raised when this list is updated
    /// </summary>
    /// <param name="args">Contains the information about the item being updated</param>
    internal void SendInternalItemUpdate(ReplicatedListEventArgs args)
    {
      // Exceptions from a listener are logged and swallowed, so a failing listener never fails the
      // list change that raised it. Listeners after the one that threw are not called for that
      // update.
      try
      {
        // This is null when nothing is subscribed, and the update then goes nowhere.
        if (InternalListUpdate != null)
          InternalListUpdate(this, args);
      }
      catch (Exception e)
      {
        Logging.Add(e);
      }
    }//end internal void SendInternalItemUpdate

    /// <summary>
    /// internal list which holds the Replication Manager GUID for replication items
    /// </summary>
    internal abstract List<Guid> PlaceHolderList { get; }

  }//end public abstract class ReplicatedList

}//end namespace Valdano.Replication
