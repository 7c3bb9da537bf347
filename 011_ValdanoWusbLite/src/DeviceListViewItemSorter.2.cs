/*
 * Orders device list items for a WinForms list view. Instance hands out one lazily created, shared
 * sorter. Compare ranks items in tiers: the default device first, then connectable-or-connecting
 * items by descending signal and then name, then the remaining items by most recent last
 * connection and then name. If reading a property throws, the exception is logged and a fallback
 * ordering based on device presence decides.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Valdano.Wireless.API;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Utility.Log;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Wireless.Core;

namespace Valdano.WusbLite
{
    public class DeviceListViewItemSorter : System.Collections.IComparer
    {
        #region --[ Properties ]-----------------------------------------------------------------------------------------

        public static bool Ascending = true;

        /// <summary>
        /// The sorter is created on the first read, and every later read returns that same object.
        /// </summary>
        public static DeviceListViewItemSorter Instance
        {
            get 
            {
                if (instance == null)
                {
                    instance = new DeviceListViewItemSorter();
                }
                return DeviceListViewItemSorter.instance;
            }
        }

        #endregion

        #region --[ Fields ]---------------------------------------------------------------------------------------------
        #endregion

        #region --[ Methods ]--------------------------------------------------------------------------------------------

        public DeviceListViewItemSorter()
        {
        }

        /// <summary>
        /// A negative result places x above y. Both arguments must be DeviceListViewItem instances;
        /// anything else, including null, throws before any comparison.
        /// </summary>
        public int Compare(object x, object y)
        {
            if (!(x is DeviceListViewItem))
            {
                throw new ArgumentNullException("x");
            }
            if (!(y is DeviceListViewItem))
            {
                throw new ArgumentNullException("y");
            }

            int ret = 0;
            DeviceListViewItem lvi1 = x as DeviceListViewItem;
            DeviceListViewItem lvi2 = y as DeviceListViewItem;
            // Reference equality, so an item compared with itself is equal without reading any
            // device properties.
            if (lvi1 == lvi2)
            {
                return 0;
            }
            WirelessUsbRemoteRadio dev1 = null;
            WirelessUsbRemoteRadio dev2 = null;

            try
            {
                dev1 = lvi1.RemoteDevice;
                dev2 = lvi2.RemoteDevice;

                // The tier ordering applies only when both items have a remote device; otherwise
                // control skips to the fallback after the try block.
                if ((dev1 != null) && (dev2 != null))
                {
                    // The default device outranks all others; when both or neither are default,
                    // the comparison moves on to connectability.
                    if (dev1.IsDefault && !dev2.IsDefault)
                    {
                        return -1;
                    }
                    else if (dev2.IsDefault && !dev1.IsDefault)
                    {
                        return 1;
                    }
                    else if (lvi1.IsConnectableOrConnecting && !lvi2.IsConnectableOrConnecting)
                    {
                        return -1;
                    }
                    else if (lvi2.IsConnectableOrConnecting && !lvi1.IsConnectableOrConnecting)
                    {
                        return 1;
                    }
                    else if (lvi1.IsConnectableOrConnecting && lvi2.IsConnectableOrConnecting)
                    {
                        //both are connectable or connecting, so sort by signal first
                        ret = ((Signal)dev2.Signal).CompareTo((Signal)dev1.Signal);
                        if (ret == 0)
                        {
                            // String.Compare is culture-sensitive, and a null name sorts before a
                            // non-null one.
                            return String.Compare(dev1.Name, dev2.Name);
                        }
                        return ret;
                    }
                    else
                    {
                        //neither is connectable, so sort by last connection time, most recent first
                        DateTime lastConnected1 = dev1.LastConnected;
                        DateTime lastConnected2 = dev2.LastConnected;
                        // The arguments are reversed, so the more recently connected device gives
                        // a negative result and sorts first.
                        ret = DateTime.Compare(lastConnected2, lastConnected1);
                        if (ret == 0)
                        {
                            return String.Compare(dev1.Name, dev2.Name);
                        }
                        return ret;
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged rather than rethrown, so the list view's sort keeps
                // going and the fallback below orders the pair.
                Logging.Add(e);
            }

            // An item with no remote device sorts after one that has a device, and two such items
            // compare equal; if a property read threw, the first argument sorts before the second.
            if ((dev1 == null) != (dev2 == null))
            {
                return (dev1 == null) ? 1 : -1;
            }
            if (dev1 == null)
            {
                return 0;
            }
            return -1;
        }

        #endregion

        /// <summary>
        /// Backing field for Instance; it stays null until Instance is first read.
        /// </summary>
        private static DeviceListViewItemSorter instance = null;
    }
}
