/*
 * Event arguments that pair a ReplicationListUpdate value with the ReplicationBase item it
 * concerns. They can be created only inside this assembly, and both values are read-only after
 * construction.
 */
namespace Valdano.Replication
{
    using System;

    public class ReplicationReplicatedItemsUpdated : EventArgs
    {
        private ReplicationListUpdate _listUpdate;
        private ReplicationBase _baseItem;

        // no public default.
        private ReplicationReplicatedItemsUpdated()
        {
        }

        /// <summary>
        /// Both values are stored as given, with no null check.
        /// </summary>
        internal ReplicationReplicatedItemsUpdated(ReplicationListUpdate listUpdate, ReplicationBase baseItem)
        {
            this._listUpdate = listUpdate;
            this._baseItem = baseItem;
        }

        public ReplicationListUpdate ListUpdate
        {
            get
            {
                return this._listUpdate;
            }
        }

        public ReplicationBase BaseItem
        {
            get
            {
                return this._baseItem;
            }
        }
    }
}
