/*
 * Carries one change of a replicated list, meaning the item, the kind of update and, for a
 * positioned insert or move, an index, to the base list's SendInternalItemUpdate.
 */
using System;

namespace Valdano.Replication
{
    internal class ReplicatedListEventArgs:EventArgs
    {
        private ReplicatedListUpdateEnum _update;
        private object _item;
        private int _index;

        /// <summary>
        /// Index stays 0 here; only the index constructor sets it, and it also marks the update as
        /// ItemIndexUpdated.
        /// </summary>
        public ReplicatedListEventArgs(object item, ReplicatedListUpdateEnum update)
        {
            _item = item;
            _update = update;
        }
        public ReplicatedListEventArgs(object item, int index)
        {
            _item = item;
            _update = ReplicatedListUpdateEnum.ItemIndexUpdated;
            _index = index;
        }

        public ReplicatedListUpdateEnum Update { get { return _update; } }
        public int Index { get { return _index; } }
        public object Item { get { return _item; } }

    }
}
