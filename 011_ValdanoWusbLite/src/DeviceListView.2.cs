using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

using Valdano.Utility.Log;
using Valdano.Utility.ResourceManagement;
using Valdano.Wireless.Core;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;

namespace Valdano.WusbLite
{

    /// <summary>
    /// <para>A scrolling list of remote devices, grouped by their connection state.</para>
    /// </summary>
    public class DeviceListView : FlowLayoutPanel
    {
        #region DeviceListView Construction
        public DeviceListView()
        {
            // Optimize Double Buffer
            // Draws a complete image before sending it to the screen, prevents flicker of the background color briefly displaying before the control can paint it's foreground
            // This doesn't require override OnPaintBackground, but it doesn't hurt to have it either
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);

            this.SetStyle(ControlStyles.ContainerControl, false);

            this.SetStyle(ControlStyles.Opaque, false);

            this.SetStyle(ControlStyles.Selectable, false);

            this.SetStyle(ControlStyles.UserPaint, true);

            FlowDirection = FlowDirection.TopDown;

            AutoScroll = true;
            this.WrapContents = false;

            this.HScroll = false;

            // this is prolly rarely needed, but certainly when a neighboring panel's backcolor is drawn into this control
            this.BackColor = QuavilorConstants.MainFormBackgroundColor;

            // Set the padding, otherwise a right edge scrollbar will overlap the (right edge aligned) controls and scrolling will never reveal the obscured parts
            // Also, the very first time this control is loaded, the DockFill WndProc(131) is sometimes called with the minimum got's width of 4, before the scrollbar can deal
            this.Padding = new Padding(0, 0, 0, 0);
            UpdateListViewDevicesTileSize();

            InitializeGroups();

            TabStop = true;

            // Load the margin properties before the WndProc(131)'s width can require it
            _nameFont = new Font(QuavilorConstants.CommonFontName, 12.0F, FontStyle.Bold);
            _secondaryTextFont = new Font(QuavilorConstants.CommonFontName, 10.0F, FontStyle.Regular);
            _secondaryTextBrush = new SolidBrush(Color.FromArgb((int)255, (int)0, (int)92, (int)140));
        }
        #endregion


        #region Accessors and Properties

        DeviceListViewItem _selectedItem = null;
        public DeviceListViewItem SelectedItem
        {
            get { return _selectedItem; }
        }

        SolidBrush _secondaryTextBrush = null;
        public SolidBrush SecondaryTextBrush
        {
            get { return _secondaryTextBrush; }
        }

        Font _secondaryTextFont = null;
        public Font SecondaryFont
        {
            get { return _secondaryTextFont; }
        }

        Font _nameFont = null;
        public Font NameFont
        {
            get { return _nameFont; }
        }
        
        /// <summary>
        /// The icon images are loaded on first use and released in Dispose. After disposal the next
        /// read loads them again.
        /// </summary>
        ImageLease _monitorImage = null;
        public ImageLease MonitorImage
        {
            get
            {
                if (_monitorImage == null)
                {
                    _monitorImage = CompactWusbImagesHelper.GetImage(CompactWusbImages.RemoteDevice_Display);
                }
                return _monitorImage;
            }
        }

        ImageLease _monitorImageFavorite = null;
        public ImageLease MonitorImageFavorite
        {
            get
            {
                if (_monitorImageFavorite == null)
                {
                    _monitorImageFavorite = CompactWusbImagesHelper.GetImage(CompactWusbImages.RemoteDevice_Dispplay_Favorite);
                }
                return _monitorImageFavorite;
            }
        }

        ImageLease _signalCheck = null;
        public ImageLease SignalCheck
        {
            get
            {
                if (_signalCheck == null)
                {
                    _signalCheck = CompactWusbImagesHelper.GetImage(CompactWusbImages.NewIcon_SignalCheck);
                }
                return _signalCheck;
            }
        }

        ImageLease _noSignal = null;
        public ImageLease NoSignal
        {
            get
            {
                if (_noSignal == null)
                {
                    _noSignal = CompactWusbImagesHelper.GetImage(CompactWusbImages.NewIcon_Signal0);
                }
                return _noSignal;
            }
        }

        ImageLease _signalNotValid = null;
        public ImageLease SignalNotValid
        {
            get
            {
                if (_signalNotValid == null)
                {
                    _signalNotValid = CompactWusbImagesHelper.GetImage(CompactWusbImages.NewIcon_SignalClose);
                }
                return _signalNotValid;
            }
        }

        Size _tileSize = new Size(200, 57);
        public Size TileSize
        {
            get { return _tileSize; }
            private set { _tileSize = value; }
        }

        ImageLease _errorImg = null;
        public ImageLease ErrorImageLease
        {
            get
            {
                if (_errorImg == null)
                {
                    _errorImg = CompactWusbImagesHelper.GetImage(CompactWusbImages.Error);
                }
                return _errorImg;
            }
        }

        public int ItemsCount
        {
            get
            {
                int number = 0;
                if (_items != null)
                {
                    number = _items.Count;
                }
                return number;
            }
        }

        private List<DeviceListViewItem> _items = new List<DeviceListViewItem>();
        /// <summary>
        /// Each call builds a new list in group order, connected first. Callers may reorder it, as
        /// SelectNext does, without touching the groups.
        /// </summary>
        public List<DeviceListViewItem> Items
        {
            get
            {
                List<DeviceListViewItem> items = new List<DeviceListViewItem>();
                if (_groups != null)
                {
                    lock (_groups)
                    {
                        foreach (DeviceListViewGroup group in _groups)
                        {
                            items.AddRange(group.Items);
                        }
                    }
                }
                return items;
            }
        }

        /// <summary>
        /// Devices are returned in the same group order as Items, built fresh on each call.
        /// </summary>
        public List<WirelessUsbRemoteRadio> RemoteDevices
        {
            get
            {
                List<WirelessUsbRemoteRadio> devices = new List<WirelessUsbRemoteRadio>();
                if (_groups != null)
                {
                    lock (_groups)
                    {
                        foreach (DeviceListViewGroup group in _groups)
                        {
                            foreach (DeviceListViewItem item in group.Items)
                            {
                                devices.Add(item.RemoteDevice);
                            }
                        }
                    }
                }
                return devices;
            }
        }

        bool IsItemSelected
        {
            get { return _selectedItem != null; }
        }

        private Dictionary<SignalStrength, ImageLease> _signalImages = new Dictionary<SignalStrength, ImageLease>();
        private List<DeviceListViewGroup> _groups = new List<DeviceListViewGroup>();
        #endregion

        /// <summary>
        /// No item is created for a device that is being destroyed or already destroyed. In that
        /// case, or if construction throws, null is returned. Callers must handle a null result.
        /// </summary>
        public DeviceListViewItem CreateItem(WirelessUsbRemoteRadio remoteDevice)
        {
            DeviceListViewItem item = null;

            try
            {
                if (!remoteDevice.BeingDestroyed && !remoteDevice.Destroyed)
                {
                    item = new DeviceListViewItem(this, remoteDevice, _tileSize);
                    item.Padding = new Padding(0, 0, 0, 0);
                    item.OnSelectedChanged += new EventHandler(item_OnSelectedChanged);
                    item.OnDisposed += new EventHandler(item_OnDisposed);
                    // _items only tracks tiles for selection and disposal. A new tile is not shown
                    // until it is placed in a group, for example through UpdateDeviceGroup.
                    lock (_items)
                    {
                        _items.Add(item);
                    }
                    item.ContextMenuStrip = ContextMenuStrip;
                    // The item is registered and wired up before its first update, so any
                    // selection or dispose event raised during that update reaches this panel.
                    item.MasterUpdateMethod();
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return item;
        }

        /// <summary>
        /// Only one tile stays selected. Every other tracked tile is cleared, which raises their
        /// own selection-changed events.
        /// </summary>
        private void ItemSelected(DeviceListViewItem item)
        {
            try
            {
                _selectedItem = item;
                lock (_items)
                {
                    foreach (DeviceListViewItem otherItem in _items)
                    {
                        if (otherItem != item)
                        {
                            otherItem.Selected = false;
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
        /// Finds the ListView item that corresponds to a RemoteDevice
        /// </summary>
        /// <param name="remoteDevice">The RemoteDevice object to search for</param>
        /// <returns>The ListView item found</returns>
        public DeviceListViewItem FindListViewItem(WirelessUsbRemoteRadio remoteDevice)
        {
            // Find and select the list view item for the new device
            DeviceListViewItem item = null;
            try
            {
                if (_groups != null)
                {
                    lock (_groups)
                    {
                        foreach (DeviceListViewGroup group in _groups)
                        {
                            foreach (DeviceListViewItem deviceItem in group.Items)
                            {
                                // break only leaves the inner loop. The outer loop keeps going but
                                // finds no second match, because an item belongs to only one
                                // group.
                                if (deviceItem.RemoteDevice == remoteDevice)
                                {
                                    item = deviceItem;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return item;
        }

        /// <summary>
        /// Select a list view item given a remote radio
        /// </summary>
        /// <param name="remoteDevice">The remote radio corresponding to the list view item that should be selected</param>
        public void SelectItem(WirelessUsbRemoteRadio remoteDevice)
        {
            try
            {
                // Get the list of items
                foreach (DeviceListViewItem item in Items)
                {
                    // Find the item for this device
                    if (item.RemoteDevice == remoteDevice)
                    {
                        // Select this item
                        item.Selected = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Selects the next or previous item whether any of them are selected or not
        /// </summary>
        /// <param name="selectPrevious">true implies select previous, false implies select next</param>
        public void SelectNext(DeviceListViewItem item, bool selectPrevious)
        {
            bool itemFound = false;
            List<DeviceListViewItem> items = null;
            try
            {
                items = Items;
                if (selectPrevious)
                {
                    items.Reverse();
                }

                foreach (DeviceListViewItem searchItem in items)
                {
                    if (searchItem == item)
                    {
                        itemFound = true;
                        continue;
                    }
                    if (itemFound)
                    {
                        searchItem.Selected = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Starts item edit for the currently selected item
        /// </summary>
        public void StartRenameSelectedItem()
        {
            try
            {
                if (_selectedItem != null)
                {
                    _selectedItem.BeginNameEdit(false);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// This is called from the constructor, from WndProc, from OnLayout and whenever a group
        /// gains or loses a tile, so it must be safe to call before any size is known. When Width
        /// is zero or negative nothing is changed.
        /// </summary>
        private void UpdateListViewDevicesTileSize()
        {
            int width;
            int totalHeight = 0;
            try
            {
                width = Width;

                // Subtract room for that scrollbar if present, there's no ScrollbarWidth or MinimumScrollbarWidth property,
                // so I'll have to live with the discrepancy of sometimes reflowing the text depending on whether the scrollbar is initially shown
                if (VScroll == true)
                {
                    // VScroll gives no scrollbar width, so 18 pixels are reserved instead. For
                    // example, a 220 wide panel with a scrollbar gives 202 wide tiles.
                    width -= 18;
                }

                // We'll be required to fire WndProc Msgs 5, 46, and 131 at least once more when the scrollbar is turned on or off
                // Which means this method will be required at the end, and we do need to sort(ContentsChanged) or the scrollbar may
                // not know where to stop. We also need to be sure that ContentsChanged is always set to true after IsHidden is set to false
                // and the scrollbar refreshed.
                if (width > 0)
                {

                    // Calculate the size of each tile.
                    TileSize = new Size(width, 57);

                    // Set the width of each tile.
                    foreach (DeviceListViewGroup group in _groups)
                    {
                        group.Width = width;
                        // HeightRequired is read after the width is set, so each group reports its
                        // height for the new width.
                        totalHeight += group.HeightRequired;
                    }

                    // The scroll extent is the sum of the group heights plus 40 pixels of slack.
                    // For example, groups of 30 and 144 give a minimum height of 214.
                    AutoScrollMinSize = new Size(width, totalHeight + 40);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }


        /// <summary>
        /// Sort the items by the Compare method, location, and size
        /// </summary>
        public void Sort()
        {
            // The list is not re-sorted while the panel is hidden or the mouse is over it, so
            // tiles do not jump under the cursor. Instead one 500 ms timer is started and the sort
            // is retried from its tick. _sortPending keeps repeated calls from stacking up further
            // timers until a real sort runs.
            if (!Visible || Bounds.Contains(PointToClient(Control.MousePosition)))
            {
                if (!_sortPending)
                {
                    _sortPending = true;
                    _sortTimer = new Timer();
                    _sortTimer.Interval = 500;
                    _sortTimer.Tick+=new EventHandler(_sortTimer_Tick);
                    _sortTimer.Start();
                    Valdano.Utility.Log.Logging.Add("DeviceListView.Sort: Mouse is over the control, don't perform the sort.", MessageLevel.MethodTrace);
                }
                return;
            }

            try
            {
                // Layout is suspended across both group sorts so the panel reflows once, not once
                // per moved tile.
                this.SuspendLayout();
                
                lock (_groups)
                {
                    foreach (DeviceListViewGroup group in _groups)
                    {
                        group.SortItems(DeviceListViewItemSorter.Instance);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                // The flag is cleared even when a group sort throws, so a failed sort does not
                // block later deferred sorts.
                _sortPending = false;
                this.ResumeLayout();
            }
        }

        Timer _sortTimer = null;
        private void _sortTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // The timer keeps ticking while the panel is hidden or the mouse stays over it. It
                // is stopped and disposed before Sort is called, because Sort may start a new
                // timer while _sortPending is still set.
                if (Visible)
                {
                    if (!Bounds.Contains(PointToClient(Control.MousePosition)))
                    {
                        if (_sortTimer != null)
                        {
                            _sortTimer.Enabled = false;
                            _sortTimer.Dispose();
                            _sortTimer = null;
                        }
                        Sort();
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Checks two lists for equal logic: equal lengths, and each element of l1 must be == to the elements of l2
        /// </summary>
        /// <param name="list1">a list of objects to be checked for identicality</param>
        /// <param name="list2">another list of objects to be checked for identicality</param>
        /// <returns></returns>
        public static bool AreListsEqual(ArrayList list1, ArrayList list2)
        {
            // Two lists of different length count as not equal. An exception while comparing, for
            // example a null list or an element that is not a DeviceListViewItem, is logged and
            // the result stays true.
            bool result = true;
            int i = 0;
            try
            {
                if (list1.Count != list2.Count)
                {
                    return false;
                }
                else
                {
                    foreach (DeviceListViewItem o in list1)
                    {
                        if (o != list2[i++])
                        {
                            result = false;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return result;
        }

        /// <summary>
        /// The order in which groups are added sets both their top-down display order and the
        /// indexes used by UpdateDeviceGroup. The lists are cleared first, so calling this again
        /// rebuilds the two groups rather than adding more.
        /// </summary>
        private void InitializeGroups()
        {
            DeviceListViewGroup group = null;

            try
            {
                lock (_groups)
                {
                    _groups.Clear();
                    group = new DeviceListViewGroup(this, WirelessProtocolConnectionState.Connected, CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_ConnectedMonitors), false);
                    group.Size = new Size(TileSize.Width, 30);
                    group.Location = new Point(0, 0);
                    group.Margin = new Padding(0, 0, 0, 0);
                    group.RequiresEmptyGroupMessage = true;
                    group.EmptyGroupMessage = CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Group_Connected_EmptyGroup);
                    // Whenever a group gains or loses a tile, the tile width and scroll extent are
                    // worked out again.
                    group.ControlAdded += new ControlEventHandler(group_ControlAdded);
                    group.ControlRemoved += new ControlEventHandler(group_ControlRemoved);
                    _groups.Add(group);
                    this.Controls.Add(group);

                    group = new DeviceListViewGroup(this, WirelessProtocolConnectionState.Detected, CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_DetectedMonitors), true);
                    group.Size = new Size(TileSize.Width, 30);
                    // The second header starts one pixel below the 30 pixel first header.
                    group.Location = new Point(0, 31);
                    group.Margin = new Padding(0, 0, 0, 0);
                    group.RequiresEmptyGroupMessage = true;
                    group.EmptyGroupMessage = CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Group_Detected_EmptyGroup);
                    group.ControlAdded += new ControlEventHandler(group_ControlAdded);
                    group.ControlRemoved += new ControlEventHandler(group_ControlRemoved);
                    _groups.Add(group);
                    this.Controls.Add(group);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private void group_ControlRemoved(object sender, ControlEventArgs e)
        {
            UpdateListViewDevicesTileSize();
        }

        private void group_ControlAdded(object sender, ControlEventArgs e)
        {
            UpdateListViewDevicesTileSize();
        }

        /// <summary>
        /// Moves the ListView item into the appropriate group.
        /// </summary>
        /// <param name="item">The ListView item</param>
        public void UpdateDeviceGroup(DeviceListViewItem item)
        {
            DeviceListViewGroup groupAssigned = null;

            try
            {
                //check current device connected state, then move the item based on that
                switch (item.LastConnectionState)
                {
                    case WirelessProtocolConnectionState.Connected:
                    case WirelessProtocolConnectionState.Ready:
                    case WirelessProtocolConnectionState.Connecting:
                        // This depends on InitializeGroups adding the connected group first and
                        // the detected group second. Connected, Ready and Connecting all count as
                        // connected. Every other state, including unknown ones, goes to the
                        // detected group.
                        groupAssigned = (DeviceListViewGroup)_groups[0];
                        break;

                    default:
                        groupAssigned = (DeviceListViewGroup)_groups[1];
                        break;
                }

                // Assigning Group moves the tile between groups. That raises ControlAdded and
                // ControlRemoved, which resize the tiles. Only the receiving group is re-sorted.
                item.Group = groupAssigned;

                groupAssigned.SortItems(DeviceListViewItemSorter.Instance);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Each signal strength image is loaded once and cached until the panel is disposed. It
        /// returns null after disposal, or when loading throws.
        /// </summary>
        public ImageLease GetSignalImage(SignalStrength signal)
        {
            ImageLease img = null;

            try
            {
                if (_signalImages != null)
                {
                    lock (_signalImages)
                    {
                        if (_signalImages.ContainsKey(signal))
                        {
                            img = _signalImages[signal];
                        }
                        else
                        {
                            img = CompactWusbImagesHelper.GetImage(signal);
                            _signalImages.Add(signal, img);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            return img;
        }

        /// <summary>
        /// index counts across both groups in display order. The method returns false when index is
        /// negative or past the last item.
        /// </summary>
        private bool SelectItem(int index)
        {
            int i = 0;
            try
            {
                lock (_groups)
                {
                    foreach (DeviceListViewGroup group in _groups)
                    {
                        foreach (DeviceListViewItem item in group.Items)
                        {
                            if (i++ == index)
                            {
                                item.FocusItem();
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return false;
        }

        public void ClearItems()
        {
            try
            {
                foreach (DeviceListViewItem item in Items)
                {
                    // Items is a copy, so each disposal can remove the tile from the tracked lists
                    // while this loop goes on.
                    item.Dispose(); //this will clean up the item form the list
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        public void UnselectAllItems()
        {
            try
            {
                foreach (DeviceListViewItem item in Items)
                {
                    item.Selected = false;
                }
                this.Focus();
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if (_signalImages != null)
                    {
                        lock (_signalImages)
                        {
                            foreach (ImageLease img in _signalImages.Values)
                            {
                                img.Dispose();
                            }

                            _signalImages.Clear();
                            _signalImages = null;
                        }
                    }
                    if (_errorImg != null)
                    {
                        _errorImg.Dispose();
                    }
                    _errorImg = null;
                    if (_monitorImageFavorite != null)
                    {
                        _monitorImageFavorite.Dispose();
                    }
                    _monitorImageFavorite = null;
                    if (_monitorImage != null)
                    {
                        _monitorImage.Dispose();
                    }
                    _monitorImage = null;
                    if (_noSignal != null)
                    {
                        _noSignal.Dispose();
                    }
                    _noSignal = null;
                    if (_signalCheck != null)
                    {
                        _signalCheck.Dispose();
                    }
                    _signalCheck = null;
                    if (_signalNotValid != null)
                    {
                        _signalNotValid.Dispose();
                    }
                    _signalNotValid = null;
                    _nameFont = null;
                    _secondaryTextFont = null;
                    _secondaryTextBrush = null;

                    // The tiles are disposed before their groups, so each tile is dropped through
                    // item_OnDisposed while the groups still exist.
                    ClearItems();

                    if (_groups != null)
                    {
                        foreach (DeviceListViewGroup group in _groups)
                        {
                            group.Dispose();
                        }
                        _groups.Clear();
                    }
                    _groups = null;

                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            base.Dispose(disposing);
        }

        #region OnXXX methods

        protected override void OnLayout(LayoutEventArgs levent)
        {
            // Only a change to this panel's own bounds resizes the tiles. Layout passes caused by
            // child controls are passed straight to the base class.
            if (levent.AffectedControl == this)
            {
                if (levent.AffectedProperty == "Bounds")
                {
                    UpdateListViewDevicesTileSize();
                }
            }
            base.OnLayout(levent);
        }

        /// <summary>
        /// Tried using the DefaultBackButton to fix the flicker at the bottom of the Remote Device forms tab area, but OnPaint didn't fire at all, they might 
        /// be snug to the edge of the form anyway and not relayout, but I'm not causing any flicker to be visible there anymore.
        /// 
        /// Not sure if needed now that FlexForm actually kinda does this itself, but if this is a backimage lewser control there may be background colors 
        /// that get drawn into this area
        /// </summary>
        /// <param name="pevent"></param>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            Rectangle r = this.ClientRectangle;
            try
            {
                if (r.Width > 0 && r.Height > 0)
                {
                    // The whole client area is filled with the main form colour, and the base
                    // background painting is skipped.
                    pevent.Graphics.FillRectangle(QuavilorConstants.MainFormBackgroundBrush, r);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
        }

        /// <summary>
        /// We have to override the resizing method to set the item width when our control gets its first size, something the Form is not forcing us to.
        /// </summary>
        /// <param name="m">The Windows Message to process</param>
        protected override void WndProc(ref Message m)
        {
            // Message 131 arrives when the non-client area is recalculated, for example when the
            // scrollbar appears or goes away. The tile width has to follow the new client width.
            if (m.Msg == 131) //WM_NCCALCSIZE = 0x0083
            {
                UpdateListViewDevicesTileSize();
            }
            base.WndProc(ref m);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // A click on the empty panel area clears the selection and moves focus to the panel.
            UnselectAllItems();
            base.OnMouseDown(e);
        }

        bool _sortPending = false;

        /// <summary>
        /// Processes the keyboard command.
        /// </summary>
        /// <param name="msg">The Windows Message to process.</param>
        /// <param name="keyData">The Keys data.</param>
        /// <returns>False for navigating to next control, true for stopping here</returns>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            bool result = false;

            // Up and Down are always consumed, even when nothing moves. The first press with no
            // selection selects the first tile. Other keys go to the base handling.
            if (keyData == Keys.Up || keyData == Keys.Down)
            {
                List<DeviceListViewItem> items = Items;

                result = true;

                if (!IsItemSelected)
                {
                    // focus the first item
                    if (items.Count > 0)
                    {
                        items[0].Selected = true;
                    }
                }
                else
                {
                    // advance the focus to the next
                    if (keyData == Keys.Down)
                    {
                        SelectNext(_selectedItem, false);
                    }
                    // advance the focus to the previous (hold the prior item highlight until we find our own item)
                    else if (keyData == Keys.Up)
                    {
                        SelectNext(_selectedItem, true);
                    }
                }
            }
            return result || base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Disposing a tile unhooks it and drops it from _items, so ClearItems and Dispose need no
        /// further removal step.
        /// </summary>
        void item_OnDisposed(object sender, EventArgs e)
        {
            DeviceListViewItem item = sender as DeviceListViewItem;
            try
            {
                item.OnSelectedChanged -= new EventHandler(item_OnSelectedChanged);
                item.OnDisposed -= new EventHandler(item_OnDisposed);
                lock (_items)
                {
                    if (_items.Contains(item))
                    {
                        _items.Remove(item);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// A tile that is deselected clears _selectedItem only if it is still the current one. This
        /// way, clearing the old tile during a new selection does not wipe out the new selection.
        /// </summary>
        void item_OnSelectedChanged(object sender, EventArgs e)
        {
            DeviceListViewItem item = sender as DeviceListViewItem;
            try
            {
                if (item.Selected)
                {
                    ItemSelected(item);
                }
                else if (_selectedItem == item)
                {
                    _selectedItem = null;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        #endregion OnXXX methods


        /// <summary>
        /// Key-down messages are only traced. Returning false always lets the message go on as
        /// normal.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg == 0x100 /*WM_KEYDOWN*/)
            {
                Logging.Add("KEY DOWN", MessageLevel.MethodTrace);
            }
            return false;
        }

    }

}
