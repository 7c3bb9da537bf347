/*
 * Keeps a List<T> guarded by a lock for the replication layer and raises change notifications
 * through ReplicationManager.SendEvent. Each change runs in two tiers. The internal NoEvent
 * overrides change the list under _listLock and raise ListUpdated, and the public Add, Insert and
 * Remove call them and, only when something changed, also pass a ReplicatedListEventArgs to the
 * base class's SendInternalItemUpdate. Items deriving from ReplicationBase are subscribed to when
 * first added, so their method calls and cached property updates are relayed through this list's
 * events, and a disposed item is removed. Readers get copies or counts taken under the lock, and
 * most members log exceptions instead of throwing.
 */
using System;
using System.Collections.Generic;
using Valdano.Utility.Log;

namespace Valdano.Replication
{
    public class ReplicatedList<T> : ReplicatedList
    {
        /// <summary>
        /// Public payload for ListUpdated: the typed item, the kind of change, and, for
        /// ItemIndexUpdated, the position the item was put at.
        /// </summary>
        public class ReplicatedListUpdatedEventArgs:EventArgs
        {
            private T _updatedItem;
            private ReplicatedListUpdateEnum _listUpdate;
            private int _index;
            /// <summary>
            /// Hidden so that only the internal constructors below can build an instance.
            /// </summary>
            private ReplicatedListUpdatedEventArgs() {}
            internal ReplicatedListUpdatedEventArgs(T t, ReplicatedListUpdateEnum listUpdate)
            {
                _updatedItem = t;
                _listUpdate = listUpdate;
            }

            internal ReplicatedListUpdatedEventArgs(T t,int index)
            {
                _updatedItem = t;
                _listUpdate = ReplicatedListUpdateEnum.ItemIndexUpdated;
                _index = index;
            }

            public T Item { get { return _updatedItem; } }
            public ReplicatedListUpdateEnum ListUpdate { get { return _listUpdate; } }
            /// <summary>
            /// Stays 0 unless the index constructor or the internal setter assigns it.
            /// </summary>
            public int Index { get { return _index; } internal set { _index = value; } }

        }
        /// <summary>
        /// Raised for every add, remove and reposition, including those made only through the
        /// NoEvent overrides.
        /// </summary>
        public event EventHandler<ReplicatedListUpdatedEventArgs> ListUpdated;
        /// <summary>
        /// Relays InternalOnCachedPropertyUpdate of any ReplicationBase item in the list, keeping
        /// the item as sender.
        /// </summary>
        public event EventHandler<PropertyUpdateEventArgs> OnListItemCachedPropertyUpdate;
        /// <summary>
        /// Relays OnMethodInvokedEvent of any ReplicationBase item in the list, keeping the item as
        /// sender.
        /// </summary>
        public event EventHandler<ReplicationMethodInvoked> OnListItemMethodInvokedEvent;

        /// <summary>
        /// Every read and write of this list takes _listLock, which is private, so outside code
        /// cannot hold it.
        /// </summary>
        private List<T> _internalList = new List<T>();
        private object _listLock = new object();

        public ReplicatedList()
            : base()
        {
        }

        /// <summary>
        /// True when T is ReplicationBase or derives from it, which is when items can supply the
        /// relayed events.
        /// </summary>
        public override bool HoldsReplicationBaseItems { get { return typeof(ReplicationBase).IsAssignableFrom(typeof(T)); } }
        public override Type ListItemType { get { return typeof(T); } }


        /// <summary>
        /// Snapshot copied into an object array outside the lock, so value-type elements are boxed;
        /// null if the inner list is null or the copy throws.
        /// </summary>
        public override object[] Items
        {
            get
            {
                object[] objArr = null;
                T[] tArr = null;
                try
                {
                    lock (_listLock)
                    {
                        if (_internalList != null)
                        {
                            objArr = new object[_internalList.Count];
                            tArr = _internalList.ToArray();
                        }
                    }

                    if (tArr != null && objArr != null)
                    {
                        Array.Copy(tArr, objArr, objArr.Length);
                    }
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }

                return objArr;
            }
        }

        /// <summary>
        /// Read under the lock; 0 when the inner list is null or the read throws.
        /// </summary>
        public int Capacity 
        {
            get
            {
                int capacity = 0;
                try
                {
                    lock (_listLock)
                    {
                        if (_internalList != null)
                        {
                            capacity = _internalList.Capacity;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }

                return capacity;
            }
        }

        /// <summary>
        /// Read under the lock and 0 on failure; the value can be stale as soon as the lock is
        /// released.
        /// </summary>
        public int Count
        {
            get
            {
                int count = 0;
                try
                {
                    lock (_listLock)
                    {
                        if (_internalList != null)
                        {
                            count = _internalList.Count;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }

                return count;
            }
        }

        /// <summary>
        /// Forwards an item's method-invoked event with the item, not this list, as sender.
        /// </summary>
        private void ReplicatedList_OnMethodInvokedEvent(object sender,ReplicationMethodInvoked e)
        {
            ReplicationManager.SendEvent(OnListItemMethodInvokedEvent, sender, e);
        }
        private void ReplicatedList_OnCachedPropertyUpdate(object sender,PropertyUpdateEventArgs e)
        {
            ReplicationManager.SendEvent(OnListItemCachedPropertyUpdate, sender, e);
        }

        /// <summary>
        /// Detaches from the disposed item and then calls Remove, which goes through RemoveNoEvent,
        /// so the item leaves the list and both ListUpdated and the internal update report
        /// ItemRemoved.
        /// </summary>
        private void ReplicatedList_Disposed(object sender,EventArgs e)
        {
            var rb = sender as ReplicationBase;
            if (rb != null)
            {
                rb.OnCachedPropertyUpdate -= ReplicatedList_OnCachedPropertyUpdate;
                rb.Disposed -= ReplicatedList_Disposed;
                Remove(rb);
            }
        }

        private void SendListUpdate(ReplicatedListUpdatedEventArgs args)
        {
            ReplicationManager.SendEvent(ListUpdated, this, args);
        }
        /// <summary>
        /// Called only when an item is newly added, never on a reorder, so each ReplicationBase
        /// item is subscribed once; items of other types are ignored.
        /// </summary>
        private void RegisterForDisposal(T item)
        {
            var rb = item as ReplicationBase;
            if (rb != null)
            {
                rb.OnMethodInvokedEvent += ReplicatedList_OnMethodInvokedEvent;
                rb.InternalOnCachedPropertyUpdate += ReplicatedList_OnCachedPropertyUpdate;
                rb.InternalDisposed += ReplicatedList_Disposed;
            }
        }
       
        /// <summary>
        /// Mirrors RegisterForDisposal and is called only after an item was actually removed.
        /// </summary>
        private void UnregisterForDisposal(T item)
        {
            var rb = item as ReplicationBase;
            if (rb != null)
            {
                rb.OnMethodInvokedEvent -= ReplicatedList_OnMethodInvokedEvent;
                rb.InternalOnCachedPropertyUpdate -= ReplicatedList_OnCachedPropertyUpdate;
                rb.InternalDisposed -= ReplicatedList_Disposed;
            }
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it without holding the placeholder lock.
        /// </summary>
        internal override List<Guid> PlaceHolderList
        {
            get
            {
                return new List<Guid>(placeholderList);
            }
        }

        /// <summary>
        /// Placeholder Guids in call order, duplicates kept; guarded by locking this list object,
        /// not _listLock.
        /// </summary>
        private List<Guid> placeholderList = new List<Guid>();
        internal override void AddPlaceholderItem(Guid guid)
        {
            Logging.Add(string.Format("ReplicatedList.AddPlaceholderItem: Adding Placeholder Item: {0}", guid));
            if (placeholderList != null)
            {
                lock (placeholderList)
                {
                    placeholderList.Add(guid);
                }
            }
        }
        #region ReplicatedList Method Overrides

        /// <summary>
        /// Three cases. A new item is inserted at index and subscribed to. An item held at another
        /// position is removed and reinserted. An item already at index leaves the list as is and
        /// returns false. Example: in [A,B,C], moving A to 2 removes A to give [B,C], clamps 2 to
        /// min(2,2)=2 and yields [B,C,A]; a target of 9 is clamped the same way. Only the move case
        /// clamps, so a new item needs 0 &lt;= index &lt;= Count.
        /// </summary>
        internal override bool InsertNoEvent(int index, object item)
        {
            bool doEvent = false;
            bool didInsert = false;

            try
            {
                lock (_listLock)
                {
                    if (_internalList != null)
                    {
                        if (!_internalList.Contains((T)item))
                        {
                            doEvent = true;
                            didInsert = true;
                        }
                        else
                        {
                            if (_internalList.IndexOf((T)item) != index)
                            {
                                didInsert = true;
                                _internalList.Remove((T)item);
                                // The removal shortens the list by one, so the target is clamped
                                // to the new Count; ListUpdated reports this clamped value.
                                index = Math.Min(index, _internalList.Count);
                            }
                        }

                        if (didInsert)
                        {
                            _internalList.Insert(index, (T)item);
                        }
                    }
                }

                // Subscription and ListUpdated run after this method releases the lock, though a
                // caller such as MoveUp may still hold it.
                if (doEvent)
                {
                    RegisterForDisposal((T)item);
                }

                if (didInsert)
                {
                    SendListUpdate(new ReplicatedListUpdatedEventArgs((T)item, index));
                }

            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return didInsert;
        }

        /// <summary>
        /// Returns true only when the item was present; an absent item raises nothing.
        /// Unsubscription and ItemRemoved run outside the lock.
        /// </summary>
        internal override bool RemoveNoEvent(object item)
        {
            bool doEvent = false;
            try
            {
                lock (_listLock)
                {
                    if (_internalList != null && _internalList.Contains((T)item))
                    {
                        doEvent = true;
                        _internalList.Remove((T)item);
                    }
                }
                if (doEvent)
                {
                    UnregisterForDisposal((T)item);
                    SendListUpdate(new ReplicatedListUpdatedEventArgs((T)item,
                        ReplicatedListUpdateEnum.ItemRemoved));
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return doEvent;
        }
        /// <summary>
        /// Null is rejected before the try block, so ArgumentNullException reaches the caller. A
        /// duplicate is ignored and returns false, because both insert paths check Contains and an
        /// item is held at most once.
        /// </summary>
        internal override bool AddItemNoEvent(object item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
          
            bool doEvent = false;
           
            try
            {
                lock (_listLock)
                {
                    if (_internalList != null && !_internalList.Contains((T)item))
                    {
                        doEvent = true;
                        _internalList.Add((T)item);
                    }
                }

                if (doEvent)
                {
                    RegisterForDisposal((T)item);
                    SendListUpdate(new ReplicatedListUpdatedEventArgs((T)item,
                        ReplicatedListUpdateEnum.ItemAdded));
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return doEvent;
        }
        #endregion

        /// <summary>
        /// Null if the inner list is null or the copy fails, unlike SafeList, which falls back to
        /// an empty list.
        /// </summary>
        public T[] ToArray()
        {
            T[] array = null;

            try
            {
                lock (_listLock)
                {
                    if (_internalList != null)
                    {
                        array = _internalList.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            return array;
        }

        public List<T> SafeList
        {
            get
            {
                List<T> safeList = new List<T>();
                try
                {
                    lock (_listLock)
                    {
                        if (_internalList != null)
                        {
                            safeList = new List<T>(_internalList);
                        }
                    }

                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
                return safeList;
            }
        }

        /// <summary>
        /// Moves the item one slot later by reinserting it; the last item and items not in the list
        /// stay put. Example: in [A,B,C], MoveDown(A) finds index 0 and calls Insert(1, A), which
        /// removes A to give [B,C] and inserts at 1, yielding [B,A,C].
        /// </summary>
        public void MoveDown(object item)
        {
            T t = (T)item;
            try
            {
                lock (_listLock)
                {
                    if (_internalList != null && _internalList.Contains(t))
                    {
                        int index = _internalList.IndexOf(t);

                        if (index < _internalList.Count - 1)
                        {
                            // Insert runs while _listLock is held. C# lock is reentrant on one
                            // thread, so InsertNoEvent can take it again, and its events fire with
                            // the lock still held.
                            Insert(++index, t);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Mirror of MoveDown: in [A,B,C], MoveUp(C) finds index 2 and calls Insert(1, C), yielding
        /// [A,C,B]; the first item stays put.
        /// </summary>
        public void MoveUp(object item)
        {
            T t = (T)item;
            try
            {
                lock (_listLock)
                {
                    if (_internalList != null && _internalList.Contains(t))
                    {
                        int index = _internalList.IndexOf(t);

                        if (index > 0)
                        {
                            Insert(--index, t);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// The untyped Add, Remove and Insert cast to T outside any try block, so an item of
        /// another type reaches the caller as InvalidCastException.
        /// </summary>
        public override void Add(object item)
        {
            Add((T)item);
        }

        public override bool Remove(object item)
        {
            return Remove((T)item);
        }
        

        /// <summary>
        /// The internal update goes out after AddItemNoEvent has raised ListUpdated, and only when
        /// the item was actually added.
        /// </summary>
        public void Add(T item)
        {
            if (AddItemNoEvent(item))
            {
                SendInternalItemUpdate(new ReplicatedListEventArgs(item, ReplicatedListUpdateEnum.ItemAdded));
            }
        }

        /// <summary>
        /// Each item is reported removed, with both notifications, before the list is emptied in
        /// one step. Handlers run while _listLock is held and during the enumeration, so they must
        /// not add or remove items of this list.
        /// </summary>
        public void Clear()
        {
            try
            {
                lock (_listLock)
                {
                    if (_internalList != null)
                    {
                        foreach (T item in _internalList)
                        {
                            UnregisterForDisposal(item);
                            SendInternalItemUpdate(new ReplicatedListEventArgs(item,
                                ReplicatedListUpdateEnum.ItemRemoved));
                            SendListUpdate(new ReplicatedListUpdatedEventArgs(item,
                                ReplicatedListUpdateEnum.ItemRemoved));
                        }
                        _internalList.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Disposes each IDisposable item from a snapshot taken under the lock, so the loop is
        /// unaffected if the list changes meanwhile. Each Dispose has its own try, so one failing
        /// item does not stop the rest. This method does not remove items itself.
        /// </summary>
        public void DisposeListItems()
        {
            var temp = new List<T>();
           
            try
            {
                lock (_listLock)
                {
                    if (_internalList != null)
                    {
                        temp = new List<T>(_internalList);
                    }
                }
                
                foreach (T item in temp)
                {
                    IDisposable obj = item as IDisposable;
                    try
                    {
                        if (obj != null)
                        {
                            obj.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Add(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        public bool Contains(T item)
        {
            bool hasItem = false;
            try
            {
                lock (_listLock)
                {
                    if (_internalList != null)
                    {
                        hasItem = _internalList.Contains(item);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return hasItem;
        }

        public override void Insert(int index,object item)
        {
            Insert(index,(T)item);
        }

        /// <summary>
        /// -1 when the item is absent, as List&lt;T&gt;.IndexOf returns, but 0 when the inner list
        /// is null or the lookup throws.
        /// </summary>
        public int IndexOf(T item)
        {
            int index = 0;
            try
            {
                lock (_listLock)
                {
                    if (_internalList != null)
                    {
                         index = _internalList.IndexOf(item);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
             return index;
        }

        /// <summary>
        /// The internal update carries the requested index, while ListUpdated carries the clamped
        /// one; they differ when a move target lies past the end.
        /// </summary>
        public void Insert(int index,T item)
        {
            if (InsertNoEvent(index, item))
            {
                SendInternalItemUpdate(new ReplicatedListEventArgs(item, index));
            }
        }

        /// <summary>
        /// Out-of-range indexes are ignored. Remove runs inside the lock, so both of its
        /// notifications fire while it is held.
        /// </summary>
        public void RemoveAt(int index)
        {
            try
            {
                lock (_listLock)
                {
                    if (_internalList != null && index >= 0 && _internalList.Count > index)
                    {
                        Remove(_internalList[index]);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        public bool Remove(T item)
        {
            if (RemoveNoEvent(item))
            {
                SendInternalItemUpdate(new ReplicatedListEventArgs(
                    item, ReplicatedListUpdateEnum.ItemRemoved));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Allocates a new array instead of filling a caller's array: its length is Count +
        /// arrayIndex and the items start at arrayIndex. Example: 3 items with arrayIndex 2 give a
        /// 5-slot array whose first two slots hold default(T). Stays null if the inner list is
        /// null.
        /// </summary>
        public void CopyTo(out T[] array,int arrayIndex)
        {
            array = null;
            try
            {
                lock (_listLock)
                {
                    if (_internalList != null)
                    {
                        array = new T[_internalList.Count + arrayIndex];
                        _internalList.CopyTo(array, arrayIndex);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

        }

        public bool IsReadOnly { get { return false; } }
    }
}
