/*
 * A dialog that shows live bandwidth statistics for tracked measures, with a tree of measures, a
 * chart and a list of totals and rates. Selecting a tree node rebuilds the list rows and chart
 * lines through InitializeFormForPerformanceInterface. A node that is a performance parent gets
 * one line per active direct child plus its own total. Any other node gets one line per
 * BandwidthType. Tracker events push new samples into the chart and reconcile the tree with the
 * tracker's Measurements, under the tracker's LockList/ReleaseLock pair. A one-second timer
 * refreshes the list text from the chart lines, and the _updateChart flag keeps the event handler
 * off the chart while it is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Valdano.WusbLite.WindowsSkin
{
    /// <summary>
    /// Rows and chart lines share one tag. It is either a BandwidthType value or an
    /// IPerformanceMeasure, and the list, the chart and the check-box handler all find each other
    /// by that tag.
    /// </summary>
    public class HostStatisticsForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Chart and list keys for a measure that is not a performance parent. Enum.GetValues
        /// returns these in value order, so TotalBandwidth is always the first row added.
        /// </summary>
        public enum BandwidthType
        {
            TotalBandwidth = 0,
            BulkIn,
            BulkOut,
            IsocIn,
            IsocOut
        }

        /// <summary>
        /// Window for the rolling average shown in the rate column: four seconds of chart samples.
        /// </summary>
        private static readonly TimeSpan AverageTimespan = new TimeSpan(0, 0, 4);

        /// <summary>
        /// Gate for BandwidthTracker_BandwidthTrackingListUpdatedEvent. It is false while the chart
        /// lines are destroyed and rebuilt, so no sample is pushed into a half-built chart.
        /// </summary>
        private bool _updateChart = false;
        /// <summary>
        /// Maps each tracked measure to its tree node, so nodes are reused across refreshes instead
        /// of being recreated. Locked in UpdateTreeView and Dispose.
        /// </summary>
        private Dictionary<Valdano.Wireless.API.Ultrawideband.IPerformanceMeasure, System.Windows.Forms.TreeNode> _nodes = new Dictionary<Valdano.Wireless.API.Ultrawideband.IPerformanceMeasure, System.Windows.Forms.TreeNode>();
        
        /// <summary>
        /// One image lease per device type, taken the first time that type is needed and disposed
        /// in Dispose.
        /// </summary>
        private System.Collections.Generic.Dictionary<Valdano.Wireless.API.Ultrawideband.UsbDeviceType, Valdano.Utility.ResourceManagement.ImageLease> _images = new System.Collections.Generic.Dictionary<Valdano.Wireless.API.Ultrawideband.UsbDeviceType, Valdano.Utility.ResourceManagement.ImageLease>();
        /// <summary>
        /// Tree icons, keyed by each lease's ImageName, so a device type is added to the list only
        /// once.
        /// </summary>
        private System.Windows.Forms.ImageList _imageList = null;
        /// <summary>
        /// Localized unit labels. _mbpsStr and _MBpsStr are compared by value in
        /// cbSpeed_SelectedIndexChanged to pick the chart scale, so they must match the combo box
        /// items exactly.
        /// </summary>
        private string _mbpsStr;
        private string _MBStr;
        private string _MBpsStr;
        /// <summary>
        /// Localized "current" and "average" labels; cbChartAvg_SelectedIndexChanged compares the
        /// selected item against _currentString.
        /// </summary>
        private string _currentString;
        private string _avgString;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button btClearStats;
        private Valdano.Controls.Charting.ValdanoChart chartBandwidth;
        private System.Windows.Forms.Timer timerGui;
        private System.Windows.Forms.ListView lvBandwidth;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.TreeView tvStats;
        private System.Windows.Forms.ComboBox cbSpeed;
        private System.Windows.Forms.ComboBox cbChartAvg;

        public HostStatisticsForm()
        {
            // This must run first: it creates the controls that every later step uses and wires
            // their events. Because of that wiring, the combo box selections made in
            // InitializeStrings already raise the handlers that set the chart scale and averaging
            // mode.
            this.InitializeComponent();

            _imageList = new System.Windows.Forms.ImageList();
            _imageList.TransparentColor = System.Drawing.Color.Transparent;
            // 20 by 13 pixel, 32-bit icons with a transparent key colour, assigned to the tree
            // before any node asks for an image index.
            _imageList.ImageSize = new System.Drawing.Size(20, 13);
            _imageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.tvStats.ImageList = _imageList;

            // Strings are loaded before the tracker events are subscribed, because the handlers
            // format row text with these labels.
            this.InitializeStrings();
            Valdano.WusbLite.BandwidthTracker.BandwidthTrackingListUpdatedEvent += new System.EventHandler(BandwidthTracker_BandwidthTrackingListUpdatedEvent);
            Valdano.WusbLite.BandwidthTracker.BandwidthTrackingPropertyUpdatedEvent += new System.EventHandler(BandwidthTracker_BandwidthTrackingPropertyUpdatedEvent);
            // Paired with EndPerformanceMonitoring and the unsubscription in Dispose.
            Valdano.WusbLite.BandwidthTracker.BeginPerformanceMonitoring();

            Valdano.WusbLite.DialogFormHelper.AddActiveDialog(this);
        }

        /// <summary>
        /// Loads localized labels into the title, the column headers, the chart's empty-chart text
        /// and both combo boxes. Setting SelectedItem here raises the combo box handlers, so the
        /// chart starts in megabit-per-second scale with the instant average turned on.
        /// </summary>
        private void InitializeStrings()
        {
            // Set form title
            this.Text = Valdano.WusbLite.CompactWusbStringsHelper.GetString(Valdano.WusbLite.CompactWusbStrings.ResourceMonitorDialog_Title);

            // Set column texts
            _mbpsStr = Valdano.WusbLite.CompactWusbStringsHelper.GetString(Valdano.WusbLite.CompactWusbStrings.ResourceMonitorDialog_Label_MegaBitsPerSecond);
            _MBStr = Valdano.WusbLite.CompactWusbStringsHelper.GetString(Valdano.WusbLite.CompactWusbStrings.ResourceMonitorDialog_Label_MB);
            _MBpsStr = Valdano.WusbLite.CompactWusbStringsHelper.GetString(Valdano.WusbLite.CompactWusbStrings.ResourceMonitorDialog_Label_MegaBytesPerSecond);
            _currentString = Valdano.WusbLite.CompactWusbStringsHelper.GetString(Valdano.WusbLite.CompactWusbStrings.ResourceMonitorDialog_Label_Current);
            _avgString = Valdano.WusbLite.CompactWusbStringsHelper.GetString(Valdano.WusbLite.CompactWusbStrings.ResourceMonitorDialog_Label_Average);

            // Set chart text
            chartBandwidth.SetNoKeyLinesText(Valdano.WusbLite.CompactWusbStringsHelper.GetString(Valdano.WusbLite.CompactWusbStrings.ResourceMonitorDialog_Label_NoMeasurements));

            // The chart keeps at most 300 seconds (five minutes) of samples per line.
            chartBandwidth.SetMaxTimeToStoreMeasurements(new TimeSpan(0, 0, 300));

            // Column Headers
            this.columnHeader1.Text = "Name";
            // Overrides the designer's fixed "MB" and "Mbps" header texts with the localized
            // labels.
            this.columnHeader2.Text = _MBStr;
            this.columnHeader3.Text = _mbpsStr;

            // Combobox Items
            this.cbChartAvg.Items.Add(_currentString);
            this.cbChartAvg.Items.Add(_avgString);
            this.cbChartAvg.SelectedItem = _currentString;

            this.cbSpeed.Items.Add(_mbpsStr);
            this.cbSpeed.Items.Add(_MBpsStr);
            this.cbSpeed.SelectedItem = _mbpsStr;


        }

        /// <summary>
        /// Returns the tree image index for a device type and loads its icon on first use. The
        /// lease is cached in _images under one lock, and the bitmap is copied into _imageList
        /// under another. The index is then looked up by ImageName, so repeat calls for the same
        /// type return the same slot. The result is -1 if an exception is logged, or if IndexOfKey
        /// finds no entry.
        /// </summary>
        private int GetImageIndex(Valdano.Wireless.API.Ultrawideband.UsbDeviceType usbDeviceType)
        {
            Valdano.Utility.ResourceManagement.ImageLease image = null;
            bool newImage = false;

            int retImageIndex = -1;

            try
            {
                lock (_images)
                {
                    _images.TryGetValue(usbDeviceType, out image);

                    // A type seen for the first time gets a new lease. The bitmap is added to the
                    // image list only in that case, which keeps one image per type.
                    if (image == null)
                    {
                        newImage = true;
                        image = Valdano.WusbLite.CompactWusbImagesHelper.GetImage(usbDeviceType, Valdano.Utility.ResourceManagement.ImageState.Normal);
                        _images.Add(usbDeviceType, image);
                    }
                }

                lock (_imageList)
                {
                    if (newImage == true)
                    {
                        System.Drawing.Bitmap bmp = null;
                        image.CopyBitmap(out bmp);

                        _imageList.Images.Add(image.ImageName, bmp);
                    }
                    retImageIndex = _imageList.Images.IndexOfKey(image.ImageName);
                }

            }
            catch (Exception exception)
            {
                Valdano.Utility.Log.Logging.Add(exception);
            }

            return retImageIndex;
        }

        /// <summary>
        /// Rebuilds the list rows and chart lines for the chosen measure, then refreshes the tree
        /// and selects that measure's node. The timer is stopped and _updateChart is cleared for
        /// the duration. The finally block turns both back on and runs the tree refresh even if the
        /// rebuild throws.
        /// </summary>
        public void InitializeFormForPerformanceInterface(Valdano.Wireless.API.Ultrawideband.IPerformanceMeasure selectedObject)
        {
            string stringValue = null;
            System.Windows.Forms.ListViewItem listItem = null;

            try
            {
                _updateChart = false;
                timerGui.Stop();

                // remove listview items
                foreach (System.Windows.Forms.ListViewItem item in this.lvBandwidth.Items)
                {
                    item.Tag = null;
                }
                this.lvBandwidth.Items.Clear();

                // remove chart lines
                chartBandwidth.DestroyChartLines();

                // A parent measure is shown as one line per active child plus its own total.
                // UpdateChildDeviceList finds that parent through tvStats.SelectedNode, not
                // through this argument. This works from tvStats_AfterSelect because the tree has
                // already selected the node.
                if (selectedObject.IsPerformanceParent == true)
                {
                    // Update device list view items
                    UpdateChildDeviceList();
                }
                else
                {
                    // Each bandwidth category becomes one row and one chart line, tagged with the
                    // enum value. The row starts at "0 MB" and "0.00 Mbps" until the timer fills
                    // it in.
                    foreach (BandwidthType bandwidthType in Enum.GetValues(typeof(BandwidthType)))
                    {
                        stringValue = GetString(bandwidthType);

                        listItem = new System.Windows.Forms.ListViewItem(stringValue);
                        listItem.Tag = bandwidthType;
                        listItem.SubItems.Add(string.Format("0 {0}", _MBStr));
                        listItem.SubItems.Add(string.Format("0.00 {0}", _mbpsStr));
                        // The total row starts unchecked, so its chart line is hidden. The total
                        // is drawn in white and the others in black.
                        listItem.Checked = (bandwidthType != BandwidthType.TotalBandwidth);

                        System.Drawing.Color color;
                        if (bandwidthType == BandwidthType.TotalBandwidth)
                        {
                            color = System.Drawing.Color.White;
                        }
                        else
                        {
                            color = System.Drawing.Color.Black;
                        }

                        Valdano.Controls.Charting.ValdanoChartingLine chartLine = chartBandwidth.AddChartMeasurement(bandwidthType, stringValue, 2.5f, listItem.Checked, -1, color);

                        // add initial value from array
                        foreach (Valdano.WusbLite.BandwidthTrackerContainer container in Valdano.WusbLite.BandwidthTracker.GetMeasurements(selectedObject))
                        {
                            switch (bandwidthType)
                            {
                                case BandwidthType.BulkIn:
                                    chartLine.AddMeasurement(new Valdano.Controls.Charting.ValdanoMeasurementContainer(chartLine, container._entry, container._stats.BulkBytesRecieved));
                                    break;
                                case BandwidthType.BulkOut:
                                    chartLine.AddMeasurement(new Valdano.Controls.Charting.ValdanoMeasurementContainer(chartLine, container._entry, container._stats.BulkBytesSent));
                                    break;
                                case BandwidthType.IsocIn:
                                    chartLine.AddMeasurement(new Valdano.Controls.Charting.ValdanoMeasurementContainer(chartLine, container._entry, container._stats.IsocBytesRecieved));
                                    break;
                                case BandwidthType.IsocOut:
                                    chartLine.AddMeasurement(new Valdano.Controls.Charting.ValdanoMeasurementContainer(chartLine, container._entry, container._stats.IsocBytesSent));
                                    break;
                                case BandwidthType.TotalBandwidth:
                                    chartLine.AddMeasurement(new Valdano.Controls.Charting.ValdanoMeasurementContainer(chartLine, container._entry, container._stats.TotalBytes));
                                    break;
                                default:
                                    break;
                            }
                        }

                        this.lvBandwidth.Items.Add(listItem);
                    }
                }

                // Forces the chart to repaint with the rebuilt lines.
                chartBandwidth.Invalidate();
            }
            finally
            {
                _updateChart = true;
                timerGui.Start();

                UpdateTreeView(selectedObject);
            }
        }

        /// <summary>
        /// Keeps the list and chart in step with the children of the selected parent measure. It
        /// does nothing unless a node is selected and its measure is a performance parent. Rows are
        /// only added, never updated, because UpdateFormStatistics refreshes their text. Any errors
        /// are logged and swallowed.
        /// </summary>
        private void UpdateChildDeviceList()
        {
            System.Windows.Forms.ListViewItem listItem = null;
            List<System.Windows.Forms.ListViewItem> removalItems = null;
            Valdano.Wireless.API.Ultrawideband.IPerformanceMeasure removalMeasure = null;
            System.Drawing.Color color;
            string name = null;
            bool initialChecked = false;
            int initialScaleModifier = -1;

            try
            {
                Valdano.Wireless.API.Ultrawideband.IPerformanceMeasure selectedMeasure = null;
                if (tvStats.SelectedNode != null)
                {
                    selectedMeasure = tvStats.SelectedNode.Tag as Valdano.Wireless.API.Ultrawideband.IPerformanceMeasure;
                }

                if (selectedMeasure == null || selectedMeasure.IsPerformanceParent == false)
                {
                    return;
                }

                // verify all devices are added to the listview and the chart
                try
                {
                    // The tracker's list stays locked while Measurements is enumerated and
                    // released in the finally block, so the tracker is not left locked if an
                    // exception occurs.
                    Valdano.WusbLite.BandwidthTracker.LockList();

                    // Add initial chart line
                    foreach (KeyValuePair<Valdano.Wireless.API.Ultrawideband.IPerformanceMeasure, List<Valdano.WusbLite.BandwidthTrackerContainer>> keyValue in Valdano.WusbLite.BandwidthTracker.Measurements)
                    {
                        // Only the selected parent itself and its direct children qualify;
                        // measures that are not active are skipped.
                        if (keyValue.Key.PerformanceParent == selectedMeasure || keyValue.Key == selectedMeasure)
                        {
                            if (keyValue.Key.IsPerformanceActive == false)
                            {
                                continue;
                            }

                            // A measure that already has a row is left alone, so repeated events
                            // do not duplicate rows or chart lines.
                            listItem = GetListViewItem(keyValue.Key);

                            if (listItem == null)
                            {
                                // Add new list entry
                                if (keyValue.Key == selectedMeasure)
                                {
                                    name = GetString(BandwidthType.TotalBandwidth);
                                    initialChecked = false;
                                    initialScaleModifier = 0;
                                    color = System.Drawing.Color.White;
                                }
                                else
                                {
                                    name = keyValue.Key.PerformanceDescription;
                                    initialChecked = true;
                                    initialScaleModifier = -1;
                                    color = System.Drawing.Color.Black;
                                }

                                listItem = new System.Windows.Forms.ListViewItem(name);
                                listItem.Checked = initialChecked;
                                listItem.Tag = keyValue.Key;
                                listItem.SubItems.Add(string.Format("0 {0}", _MBStr));
                                listItem.SubItems.Add(string.Format("0.00 {0}", _mbpsStr));

                                Valdano.Controls.Charting.ValdanoChartingLine chartLine = chartBandwidth.AddChartMeasurement(keyValue.Key, name, 2.5f, initialChecked, initialScaleModifier, color);

                                // add initial value from array
                                foreach (Valdano.WusbLite.BandwidthTrackerContainer container in Valdano.WusbLite.BandwidthTracker.GetMeasurements(keyValue.Key))
                                {
                                    chartLine.AddMeasurement(new Valdano.Controls.Charting.ValdanoMeasurementContainer(chartLine, container._entry, container._stats.TotalBytes));
                                }

                                this.lvBandwidth.Items.Add(listItem);
                            }
                        }
                    }
                }
                finally
                {
                    Valdano.WusbLite.BandwidthTracker.ReleaseLock();
                }

                // Remove items no longer in the list
                foreach (System.Windows.Forms.ListViewItem item in this.lvBandwidth.Items)
                {
                    removalMeasure = item.Tag as Valdano.Wireless.API.Ultrawideband.IPerformanceMeasure;
                    // A row goes when its measure is no longer active, or is neither the selected
                    // parent nor one of its children.
                    if (removalMeasure.IsPerformanceActive == false || (removalMeasure.PerformanceParent != selectedMeasure && removalMeasure != selectedMeasure))
                    {
                        if (removalItems == null)
                        {
                            removalItems = new List<System.Windows.Forms.ListViewItem>();
                        }
                        removalItems.Add(item);
                    }
                }

                if (removalItems != null)
                {
                    foreach (System.Windows.Forms.ListViewItem removeItem in removalItems)
                    {
                        // The chart line is removed by the same measure tag before the row's tag
                        // is cleared.
                        chartBandwidth.RemoveChartMeasurement(removeItem.Tag as Valdano.Wireless.API.Ultrawideband.IPerformanceMeasure);
                        removeItem.Tag = null;
                        this.lvBandwidth.Items.Remove(removeItem);
                    }
                }

            }
            catch (Exception exc)
            {
                Valdano.Utility.Log.Logging.Add(exc);
            }
        }

        /// <summary>
        /// Finds the list row whose Tag is the same object reference as the given tag, or null.
        /// This reference match suits measure tags; boxed enum tags would never match this way.
        /// </summary>
        private System.Windows.Forms.ListViewItem GetListViewItem(object tag)
        {
            System.Windows.Forms.ListViewItem retItem = null;

            foreach (System.Windows.Forms.ListViewItem item in this.lvBandwidth.Items)
            {
                if (item.Tag == tag)
                {
                    retItem = item;
                    break;
                }
            }
            return retItem;
        }

        /// <summary>
        /// Maps a bandwidth category to its localized row label; any unlisted value yields an empty
        /// string.
        /// </summary>
        private string GetString(BandwidthType bandwidth)
        {
            string retString = null;

            switch (bandwidth)
            {
                case BandwidthType.BulkIn:
                    retString = Valdano.WusbLite.CompactWusbStringsHelper.GetString(Valdano.WusbLite.CompactWusbStrings.ResourceMonitorDialog_Label_BulkIn);
                    break;
                case BandwidthType.BulkOut:
                    retString = Valdano.WusbLite.CompactWusbStringsHelper.GetString(Valdano.WusbLite.CompactWusbStrings.ResourceMonitorDialog_Label_BulkOut);
                    break;
                case BandwidthType.IsocIn:
                    retString = Valdano.WusbLite.CompactWusbStringsHelper.GetString(Valdano.WusbLite.CompactWusbStrings.ResourceMonitorDialog_Label_IsocIn);
                    break;
                case BandwidthType.IsocOut:
                    retString = Valdano.WusbLite.CompactWusbStringsHelper.GetString(Valdano.WusbLite.CompactWusbStrings.ResourceMonitorDialog_Label_IsocOut);
                    break;
                case BandwidthType.TotalBandwidth:
                    retString = Valdano.WusbLite.CompactWusbStringsHelper.GetString(Valdano.WusbLite.CompactWusbStrings.ResourceMonitorDialog_Label_Totals);
                    break;
                default:
                    retString = string.Empty;
                    break;
            }

            return retString;
        }

        /// <summary>
        /// Handler for property-change events. It refreshes the tree without forcing a selection,
        /// then reconciles the child rows for the current selection, in that order.
        /// </summary>
        private void UpdateFormControls()
        {
            try
            {
                this.UpdateTreeView(null);
                this.UpdateChildDeviceList();
            }
            catch (Exception exc)
            {
                Valdano.Utility.Log.Logging.Add(exc);
            }
        }

        /// <summary>
        /// Brings the tree in line with the tracker's Measurements. It creates or renames nodes for
        /// active measures and drops nodes for inactive or destroyed ones. It then hangs each node
        /// under its parent's node, or at the root for an adapter protocol without a parent. If
        /// selectObj is given, its node becomes the selection (null when not mapped). Otherwise the
        /// first root is selected when nothing is. _nodes is locked throughout, and the tracker
        /// list only while it is enumerated.
        /// </summary>
        private void UpdateTreeView(Valdano.Wireless.API.Ultrawideband.IPerformanceMeasure selectObj)
        {
            System.Windows.Forms.TreeNode selectNode = null;
            System.Windows.Forms.TreeNode newNode = null;

            try
            {
                lock (_nodes)
                {
                    Valdano.WusbLite.BandwidthTracker.LockList();

                    try
                    {
                        foreach (KeyValuePair<Valdano.Wireless.API.Ultrawideband.IPerformanceMeasure, List<Valdano.WusbLite.BandwidthTrackerContainer>> keyValue in Valdano.WusbLite.BandwidthTracker.Measurements)
                        {
                            // Look up an existing tree node for this item
                            _nodes.TryGetValue(keyValue.Key, out newNode);

                            if (keyValue.Key.IsPerformanceActive == false)
                            {
                                if (newNode != null)
                                {
                                    RemoveTreeNode(newNode, keyValue.Key);
                                }
                                continue;
                            }

                            // Add entry to list
                            if (newNode == null)
                            {
                                newNode = new System.Windows.Forms.TreeNode();
                                newNode.Tag = keyValue.Key;

                                _nodes.Add(keyValue.Key, newNode);
                            }

                            // The text is assigned only when it differs, to avoid needless
                            // repaints of unchanged nodes.
                            if (newNode.Text != keyValue.Key.PerformanceDescription)
                            {
                                newNode.Text = keyValue.Key.PerformanceDescription;
                            }

                            // The icon comes from the measure's kind. A USB device uses its own
                            // device type, a remote radio uses its underlying device's type, and
                            // an adapter protocol always uses the HWA icon. Other measures keep
                            // whatever index the node already had.
                            if (keyValue.Key is Valdano.Wireless.API.Ultrawideband.WirelessUSB.UsbDevice)
                            {
                                newNode.ImageIndex = GetImageIndex((keyValue.Key as Valdano.Wireless.API.Ultrawideband.WirelessUSB.UsbDevice).DeviceType);
                            }
                            else if (keyValue.Key is Valdano.Wireless.API.Ultrawideband.WirelessUSB.WirelessUsbRemoteRadio)
                            {
                                newNode.ImageIndex = GetImageIndex((keyValue.Key as Valdano.Wireless.API.Ultrawideband.WirelessUSB.WirelessUsbRemoteRadio).UnderlyingUsbDevice.DeviceType);
                            }
                            else if (keyValue.Key is Valdano.Wireless.API.Ultrawideband.WirelessUSB.WirelessUsbAdapterProtocol)
                            {
                                newNode.ImageIndex = GetImageIndex(Valdano.Wireless.API.Ultrawideband.UsbDeviceType.HWA);
                            }
                            // The selected icon is set equal to the normal icon, so a node's icon
                            // does not change when it is selected.
                            newNode.SelectedImageIndex = newNode.ImageIndex;
                        }
                    }
                    finally
                    {
                        Valdano.WusbLite.BandwidthTracker.ReleaseLock();

                    }

                    // Cleanup nodes removed from dictionary.
                    foreach (KeyValuePair<Valdano.Wireless.API.Ultrawideband.IPerformanceMeasure, System.Windows.Forms.TreeNode> keyValue in _nodes)
                    {
                        // Measures are cast to ReplicationBase to read Destroyed. The loop stops
                        // after the first removal, because RemoveTreeNode changes _nodes, and
                        // continuing the enumeration would throw. Any further destroyed nodes are
                        // removed on later calls.
                        if ((keyValue.Key as Valdano.Replication.ReplicationBase).Destroyed)
                        {
                            newNode = keyValue.Value;
                            RemoveTreeNode(newNode, keyValue.Key);
                            break;
                        }
                    }

                    // Attach nodes to the tree view or to their parent nodes
                    foreach (KeyValuePair<Valdano.Wireless.API.Ultrawideband.IPerformanceMeasure, System.Windows.Forms.TreeNode> keyValue in _nodes)
                    {
                        // Obtain mapped tree node
                        newNode = keyValue.Value;

                        // Only adapter protocol measures become root nodes. Other measures without
                        // a parent keep their node in _nodes but are not attached to the tree.
                        if (keyValue.Key.PerformanceParent == null)
                        {
                            if (keyValue.Key is Valdano.Wireless.API.Ultrawideband.WirelessUSB.WirelessUsbAdapterProtocol && tvStats.Nodes.Contains(newNode) == false)
                            {
                                // A TreeNode can sit in only one collection, so it is detached
                                // from its current place before being added elsewhere.
                                if (newNode.TreeView != null)
                                {
                                    newNode.Remove();
                                }
                                this.tvStats.Nodes.Add(newNode);
                                this.tvStats.ExpandAll();
                            }
                        }
                        else
                        {
                            // Scans the map for the parent's node. The Contains check makes this a
                            // no-op once the node is already under the right parent.
                            foreach (KeyValuePair<Valdano.Wireless.API.Ultrawideband.IPerformanceMeasure, System.Windows.Forms.TreeNode> keyValue2 in _nodes)
                            {
                                // find node to add too. query parent of this node
                                if (keyValue2.Key == keyValue.Key.PerformanceParent && keyValue2.Value.Nodes.Contains(newNode) == false)
                                {
                                    if (newNode.TreeView != null)
                                    {
                                        newNode.Remove();
                                    }
                                    keyValue2.Value.Nodes.Add(newNode);
                                    keyValue2.Value.ExpandAll();
                                }
                            }
                        }
                    }

                    if (selectObj != null)
                    {
                        _nodes.TryGetValue(selectObj, out selectNode);
                    }
                }

                // The selection is set outside the _nodes lock. Setting it can raise
                // tvStats_AfterSelect, which re-enters this method.
                if (selectObj != null)
                {
                    this.tvStats.SelectedNode = selectNode;
                }
                else
                {
                    // Select first item if nothing is selected
                    if (this.tvStats.SelectedNode == null && this.tvStats.Nodes.Count > 0)
                    {
                        this.tvStats.SelectedNode = this.tvStats.Nodes[0];
                    }
                }

            }
            catch (Exception exc)
            {
                Valdano.Utility.Log.Logging.Add(exc);
            }
        }

        /// <summary>
        /// Forgets a measure's node and takes it out of the tree. If the node is selected and has
        /// children, selection moves to its first child before it is removed. Only the tree's root
        /// collection is searched for the node.
        /// </summary>
        private void RemoveTreeNode(System.Windows.Forms.TreeNode treeNode, Valdano.Wireless.API.Ultrawideband.IPerformanceMeasure performObject)
        {
            try
            {
                _nodes.Remove(performObject);

                if (treeNode.IsSelected && treeNode.FirstNode != null)
                {
                    tvStats.SelectedNode = treeNode.FirstNode;
                }

                tvStats.Nodes.Remove(treeNode);

                treeNode.Tag = null;
            }
            catch (Exception exc)
            {
                Valdano.Utility.Log.Logging.Add(exc);
            }
        }

        /// <summary>
        /// Called by the timer once per second to refresh each row's figures from its chart line.
        /// The total column is the line's last value divided by 1,000,000, in megabytes. The rate
        /// is the four-second average divided by 125,000, which is times 8 bits over 1,000,000, in
        /// megabits. For example, an average of 250,000 gives "2.00" and a last value of
        /// 1,234,567,890 gives "1,235".
        /// </summary>
        private void UpdateFormStatistics()
        {
            float updateValue = 0;
            float measureValue = 0;
            try
            {
                // BeginUpdate and EndUpdate batch all row changes into one repaint, and the
                // finally block makes sure EndUpdate is always called.
                this.lvBandwidth.BeginUpdate();

                foreach (Valdano.Controls.Charting.ValdanoChartingLine chartLine in chartBandwidth.ChartedLines)
                {
                    updateValue = chartLine.QueryMeasurementAverage(AverageTimespan);
                    measureValue = chartLine.GetLastValue();
                    measureValue = measureValue / 1000000;
                    updateValue = updateValue / 125000;

                    UpdateListViewItem(chartLine.Tag, string.Format("{0:#,0} {1}", measureValue, _MBStr), string.Format("{0} {1}", updateValue.ToString("0.00"), _mbpsStr));
                }

            }
            finally
            {
                this.lvBandwidth.EndUpdate();
            }
        }

        /// <summary>
        /// Writes the totals and rate texts into the row that owns the tag. Enum tags are matched
        /// by their integer value, because two boxed enum values are separate objects and == on
        /// object compares references. Measure tags are matched by reference.
        /// </summary>
        private void UpdateListViewItem(object tag, string mbTotalText, string averageText)
        {
            // Locate chart item with match tag
            foreach (System.Windows.Forms.ListViewItem item in this.lvBandwidth.Items)
            {
                if (tag is Enum)
                {
                    if (Convert.ToInt32(item.Tag) == Convert.ToInt32(tag))
                    {
                        // Update text
                        item.SubItems[1].Text = mbTotalText;
                        item.SubItems[2].Text = averageText;
                        break;
                    }
                }
                else
                {
                    if (item.Tag == tag)
                    {
                        item.SubItems[1].Text = mbTotalText;
                        item.SubItems[2].Text = averageText;
                        break;
                    }
                }
            }
        }

        private void BandwidthTracker_BandwidthTrackerListItemAddedOrRemoved(object sender, EventArgs e)
        {
            bool registered = Valdano.Wireless.API.WiCenterAPI.ApplicationRegistered;
        }

        /// <summary>
        /// Ignored until the application is registered with WiCenterAPI; otherwise it refreshes the
        /// tree and child rows.
        /// </summary>
        private void BandwidthTracker_BandwidthTrackingPropertyUpdatedEvent(object sender, EventArgs e)
        {
            if (Valdano.Wireless.API.WiCenterAPI.ApplicationRegistered == false)
            {
                return;
            }

            UpdateFormControls();
        }

        /// <summary>
        /// Pushes each chart line's newest tracker sample. It does nothing when the application is
        /// not registered, while _updateChart is false during a rebuild, or when no measure is
        /// selected.
        /// </summary>
        private void BandwidthTracker_BandwidthTrackingListUpdatedEvent(object sender, EventArgs e)
        {
            if (Valdano.Wireless.API.WiCenterAPI.ApplicationRegistered == false)
            {
                return;
            }

            Valdano.WusbLite.BandwidthTrackerContainer container = null;
            float value = 0;
            Valdano.Wireless.API.Ultrawideband.IPerformanceMeasure selectedMeasure = null;

            try
            {
                if (tvStats.SelectedNode != null)
                {
                    selectedMeasure = tvStats.SelectedNode.Tag as Valdano.Wireless.API.Ultrawideband.IPerformanceMeasure;
                }

                if (_updateChart == true && selectedMeasure != null)
                {
                    // Add new measurement data to chart
                    foreach (Valdano.Controls.Charting.ValdanoChartingLine chartLine in chartBandwidth.ChartedLines)
                    {
                        // Category lines all read the selected measure's latest sample and take
                        // the byte counter that matches their category.
                        if (chartLine.Tag is BandwidthType)
                        {
                            BandwidthType type = (BandwidthType)chartLine.Tag;

                            container = Valdano.WusbLite.BandwidthTracker.GetLastMeasurement(selectedMeasure);

                            if (type == BandwidthType.IsocIn)
                            {
                                value = container._stats.IsocBytesRecieved;
                            }
                            else if (type == BandwidthType.IsocOut)
                            {
                                value = container._stats.IsocBytesSent;
                            }
                            else if (type == BandwidthType.BulkIn)
                            {
                                value = container._stats.BulkBytesRecieved;
                            }
                            else if (type == BandwidthType.BulkOut)
                            {
                                value = container._stats.BulkBytesSent;
                            }
                            else if (type == BandwidthType.TotalBandwidth)
                            {
                                value = container._stats.TotalBytes;
                            }
                        }
                        else if (chartLine.Tag is Valdano.Wireless.API.Ultrawideband.IPerformanceMeasure)
                        {
                            container = Valdano.WusbLite.BandwidthTracker.GetLastMeasurement(chartLine.Tag as Valdano.Wireless.API.Ultrawideband.IPerformanceMeasure);
                            if (container != null)
                            {
                                value = container._stats.TotalBytes;
                            }
                        }

                        if (container != null)
                        {
                            // The sample's _entry is passed along with the value, so the chart
                            // places the point at that entry.
                            chartBandwidth.MeasurementUpdate(chartLine.Tag, container._entry, value);
                        }
                    }

                    chartBandwidth.Invalidate();
                }
            }
            catch (Exception exc)
            {
                Valdano.Utility.Log.Logging.Add(exc);
            }
        }

        /// <summary>
        /// Timer tick: refreshes the list text once per second (timerGui.Interval is 1000 ms).
        /// </summary>
        private void timerUpdate_Tick(object sender, EventArgs e)
        {
            this.UpdateFormStatistics();
        }

        /// <summary>
        /// Clears the tracker's stored history for the selected measure, or passes null when
        /// nothing is selected, and then empties every chart line. Rows remain and pick up new
        /// figures on the next tick.
        /// </summary>
        private void btClearStats_Click(object sender, EventArgs e)
        {
            Valdano.Wireless.API.Ultrawideband.IPerformanceMeasure selectedObject = null;;

            try
            {
                if (tvStats.SelectedNode != null)
                {
                    selectedObject = tvStats.SelectedNode.Tag as Valdano.Wireless.API.Ultrawideband.IPerformanceMeasure;
                }

                Valdano.WusbLite.BandwidthTracker.ClearMeasurements(selectedObject);

                chartBandwidth.ClearChartMeasurements();
            }
            catch (Exception exc)
            {
                Valdano.Utility.Log.Logging.Add(exc);
            }
        }

        /// <summary>
        /// Shows or hides the chart line that shares the row's tag. This also fires when code sets
        /// Checked on a new row.
        /// </summary>
        private void lvBandwidth_ItemChecked(object sender, System.Windows.Forms.ItemCheckedEventArgs e)
        {
            System.Windows.Forms.ListViewItem listViewItem = e.Item;
            if (listViewItem != null)
            {
                chartBandwidth.ChartMeasurementVisible(listViewItem.Tag, listViewItem.Checked);
            }
        }

        /// <summary>
        /// Selecting a node rebuilds the list and chart for that node's measure.
        /// </summary>
        private void tvStats_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            System.Windows.Forms.TreeNode selectedNode = e.Node;
            if (selectedNode != null)
            {
                InitializeFormForPerformanceInterface(selectedNode.Tag as Valdano.Wireless.API.Ultrawideband.IPerformanceMeasure);
            }
        }

        /// <summary>
        /// Maps the chosen unit to the chart's divisor: 125,000 bytes per megabit, or 1,000,000
        /// bytes per megabyte. Any other selection passes 0. The unit text is also passed to the
        /// chart as its label.
        /// </summary>
        private void cbSpeed_SelectedIndexChanged(object sender, EventArgs e)
        {
            string value = this.cbSpeed.SelectedItem as string;
            int scale = 0;
            if (value == _mbpsStr)
            {
                scale = 125000;
            }
            else if (value == _MBpsStr)
            {
                scale = 1000000;
            }

            this.chartBandwidth.SetChartScaleModifier(scale);
            this.chartBandwidth.SetNumericModifierName(value);
        }

        /// <summary>
        /// "Current" turns on the chart's instant average; any other choice turns it off.
        /// </summary>
        private void cbChartAvg_SelectedIndexChanged(object sender, EventArgs e)
        {
            string value = this.cbChartAvg.SelectedItem as string;
            this.chartBandwidth.UseInstantAverage = (value == _currentString);
        }

        /// <summary>
        /// On disposal, stops the timer and disposes the designer components. It then ends
        /// monitoring, unsubscribes both tracker events and turns off the chart gate, so late
        /// events change nothing. Finally it releases node tags, the image list and each image
        /// lease. Removing a handler with a new delegate works because delegates compare equal by
        /// target and method.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                this.timerGui.Stop();
                // Dispose children
                components.Dispose();
            }

            if (disposing)
            {
                Valdano.WusbLite.BandwidthTracker.EndPerformanceMonitoring();
                Valdano.WusbLite.BandwidthTracker.BandwidthTrackingListUpdatedEvent -= new EventHandler(BandwidthTracker_BandwidthTrackingListUpdatedEvent);
                Valdano.WusbLite.BandwidthTracker.BandwidthTrackingPropertyUpdatedEvent -= new EventHandler(BandwidthTracker_BandwidthTrackingPropertyUpdatedEvent);

                _updateChart = false;
                _MBStr = null;
                _mbpsStr = null;
                _avgString = null;
                _currentString = null;
               
                if (_nodes != null)
                {
                    lock (_nodes)
                    {
                        // Clear tag references
                        foreach ( System.Windows.Forms.TreeNode node in _nodes.Values)
                        {
                            node.Tag = null;
                        }

                        _nodes.Clear();
                    }
                    _nodes = null;
                }

                if (_imageList != null)
                {
                    lock (_imageList)
                    {
                        _imageList.Dispose();
                        _imageList = null;
                    }
                }

                if (_images != null)
                {
                    lock (_images)
                    {
                        foreach (Valdano.Utility.ResourceManagement.ImageLease image in _images.Values)
                        {
                            image.Dispose();
                        }
                        _images.Clear();
                        _images = null;
                    }
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style layout: chart on top, then the tree, then the reset button and the two
        /// combo boxes, with the list below. The one-second timer is created stopped;
        /// InitializeFormForPerformanceInterface starts it, so the list figures begin updating only
        /// after a node is selected.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.btClearStats = new System.Windows.Forms.Button();
            this.timerGui = new System.Windows.Forms.Timer(this.components);
            this.lvBandwidth = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.tvStats = new System.Windows.Forms.TreeView();
            this.cbSpeed = new System.Windows.Forms.ComboBox();
            this.cbChartAvg = new System.Windows.Forms.ComboBox();
            this.chartBandwidth = new Valdano.Controls.Charting.ValdanoChart();
            this.SuspendLayout();
            // 
            // btClearStats
            // 
            this.btClearStats.Location = new System.Drawing.Point(10, 292);
            this.btClearStats.Name = "btClearStats";
            this.btClearStats.Size = new System.Drawing.Size(70, 23);
            this.btClearStats.TabIndex = 1;
            this.btClearStats.Text = "Reset";
            this.btClearStats.UseVisualStyleBackColor = true;
            this.btClearStats.Visible = true;
            this.btClearStats.Click += new System.EventHandler(this.btClearStats_Click);
            // 
            // timerGui
            // 
            this.timerGui.Interval = 1000;
            this.timerGui.Tick += new System.EventHandler(this.timerUpdate_Tick);
            // 
            // lvBandwidth
            // 
            this.lvBandwidth.CheckBoxes = true;
            this.lvBandwidth.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3});
            this.lvBandwidth.FullRowSelect = true;
            this.lvBandwidth.Location = new System.Drawing.Point(10, 343);
            this.lvBandwidth.Name = "lvBandwidth";
            this.lvBandwidth.Size = new System.Drawing.Size(344, 137);
            this.lvBandwidth.TabIndex = 15;
            this.lvBandwidth.UseCompatibleStateImageBehavior = false;
            this.lvBandwidth.View = System.Windows.Forms.View.Details;
            this.lvBandwidth.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.lvBandwidth_ItemChecked);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Name";
            this.columnHeader1.Width = 98;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "MB";
            this.columnHeader2.Width = 73;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Mbps";
            this.columnHeader3.Width = 62;
            // 
            // tvStats
            // 
            this.tvStats.HideSelection = false;
            this.tvStats.Location = new System.Drawing.Point(10, 177);
            this.tvStats.Name = "tvStats";
            this.tvStats.Size = new System.Drawing.Size(348, 109);
            this.tvStats.TabIndex = 16;
            this.tvStats.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tvStats_AfterSelect);
            // 
            // cbSpeed
            // 
            this.cbSpeed.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbSpeed.FormattingEnabled = true;
            this.cbSpeed.Location = new System.Drawing.Point(290, 292);
            this.cbSpeed.Name = "cbSpeed";
            this.cbSpeed.Size = new System.Drawing.Size(68, 21);
            this.cbSpeed.TabIndex = 17;
            this.cbSpeed.SelectedIndexChanged += new System.EventHandler(this.cbSpeed_SelectedIndexChanged);
            // 
            // cbChartAvg
            // 
            this.cbChartAvg.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbChartAvg.FormattingEnabled = true;
            this.cbChartAvg.Location = new System.Drawing.Point(189, 292);
            this.cbChartAvg.Name = "cbChartAvg";
            this.cbChartAvg.Size = new System.Drawing.Size(95, 21);
            this.cbChartAvg.TabIndex = 18;
            this.cbChartAvg.SelectedIndexChanged += new System.EventHandler(this.cbChartAvg_SelectedIndexChanged);
            // 
            // chartBandwidth
            // 
            this.chartBandwidth.BackColor = System.Drawing.Color.Black;
            this.chartBandwidth.Location = new System.Drawing.Point(10, 5);
            this.chartBandwidth.Name = "chartBandwidth";
            this.chartBandwidth.Size = new System.Drawing.Size(348, 167);
            this.chartBandwidth.TabIndex = 0;
            this.chartBandwidth.UseInstantAverage = false;
            // 
            // HostStatisticsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(366, 319);
            this.Controls.Add(this.cbChartAvg);
            this.Controls.Add(this.cbSpeed);
            this.Controls.Add(this.tvStats);
            this.Controls.Add(this.lvBandwidth);
            this.Controls.Add(this.chartBandwidth);
            this.Controls.Add(this.btClearStats);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "HostStatisticsForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "HostStatisticsForm";
            this.ResumeLayout(false);
        }
    }
}
