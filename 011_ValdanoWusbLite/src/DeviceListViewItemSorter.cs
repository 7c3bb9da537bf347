/*
 * Orders device list items for a list view by implementing IComparer. The static SortBy and
 * Ascending fields are shared by every comparer, so setting them changes how the shared Instance
 * orders items on the next sort. In LastConnected mode, items that are connectable or connecting
 * come first, ranked by stronger signal; the rest follow, newest connection first; name breaks
 * ties in both groups. In any other mode, items order by name in the direction that Ascending
 * sets. Items without a remote device go last.
 */
using System;
using Valdano.Utility.Log;
using System.Collections;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;

namespace Valdano.WusbLite
{
    public class DeviceListViewItemSorter : IComparer
    {
        public static SortBy SortBy = SortBy.LastConnected;

        public static bool Ascending = true;

        private static DeviceListViewItemSorter instance = null;

        public DeviceListViewItemSorter()
        {
        }

        public int Compare(object x, object y)
        {
            // These type checks run before the try block, so an argument of the wrong type throws
            // to the caller instead of being logged.
            if (!(x is DeviceListViewItem))
            {
                throw new ArgumentNullException("x");
            }

            if (!(y is DeviceListViewItem))
            {
                throw new ArgumentNullException("y");
            }

            DeviceListViewItem itemX = x as DeviceListViewItem;
            DeviceListViewItem itemY = y as DeviceListViewItem;
            WirelessUsbRemoteRadio remoteDeviceX = null;
            WirelessUsbRemoteRadio remoteDeviceY = null;
            int compareValue = 0;

            if (itemX == itemY)
            {
                return 0;
            }

            try
            {
                remoteDeviceX = itemX.RemoteDevice;
                remoteDeviceY = itemY.RemoteDevice;

                // Items with no remote device sort last. If any step below throws, the result falls
                // through to -1.
                if (remoteDeviceX != null && remoteDeviceY != null)
                {
                    if (SortBy == SortBy.LastConnected)
                    {
                        if ((itemX.IsConnectableOrConnecting) && (!itemY.IsConnectableOrConnecting))
                        {
                            return -1;
                        }

                        if ((itemY.IsConnectableOrConnecting) && (!itemX.IsConnectableOrConnecting))
                        {
                            return 1;
                        }

                        if ((itemX.IsConnectableOrConnecting) && (itemY.IsConnectableOrConnecting))
                        {
                            // The arguments are swapped so the higher Signal sorts first: with X
                            // at 5 and Y at 3, 3.CompareTo(5) gives -1 and X goes first.
                            compareValue = remoteDeviceY.Signal.CompareTo(remoteDeviceX.Signal);

                            if (compareValue == 0)
                            {
                                return string.Compare(remoteDeviceX.Name, remoteDeviceY.Name);
                            }

                            return compareValue;
                        }

                        DateTime dateX = 
                            remoteDeviceX.LastConnected;

                        DateTime dateY = 
                                remoteDeviceY.LastConnected;

                        // Swapped in the same way, so the most recent LastConnected value comes
                        // first.
                        compareValue = DateTime.Compare(dateY, dateX);

                        if (compareValue == 0)
                        {
                            return string.Compare(remoteDeviceX.Name, remoteDeviceY.Name);
                        }

                        return compareValue;
                    }
                    else
                    {
                        // Ascending is read only here; LastConnected mode ignores it.
                        if (Ascending)
                        {
                            return string.Compare(itemX.RemoteDevice.Name, itemY.RemoteDevice.Name);
                        }
                        else
                        {
                            return string.Compare(itemY.RemoteDevice.Name, itemX.RemoteDevice.Name);
                        }
                    }
                } 
                // With X missing and Y present this gives 1 - 0 = 1, so X sorts after Y; when both
                // are missing it gives 0.
                return (remoteDeviceX == null ? 1 : 0) - (remoteDeviceY == null ? 1 : 0);
            }
            catch (Exception oops)
            {
                Logging.Add(oops);
            }
          
            // Reached only when a step above threw; after logging, it returns -1 whatever the real
            // order is.
            return -1;
        }

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <value>The instance.</value>
        public static DeviceListViewItemSorter Instance
        {
            get
            {
                // The comparer is created on the first read of Instance and reused after that.
                if (instance == null)
                {
                    instance = new DeviceListViewItemSorter();
                }

                return instance;
            }
        }
    }
}
