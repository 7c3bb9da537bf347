/*
 * Shows remote wireless USB devices in a ListView that sorts them into a connected group and a
 * not-connected group, drawn by the items themselves in Tile view. Devices live in a private list,
 * _items, guarded by a lock and mirrored into the base Items collection. A placeholder item fills
 * any group with no devices. Renaming uses a reused TextBox placed over the item's name area, and
 * the text is committed through OnAfterLabelEdit to the device's Name. Sorting waits while the
 * mouse is over the control, image leases are cached per device type or signal strength, and all
 * caches, timers and the message filter are released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Valdano.Wireless.API.Ultrawideband;
using System.Drawing;
using System.Windows.Forms;
using Valdano.Wireless.Core;
using System.Collections;
using Valdano.Utility.ResourceManagement;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Utility.WindowsAPI;
using Valdano.Controls;
using Valdano.Wireless.API;
using Valdano.Utility.Log;

namespace Valdano.WusbLite
{
	/// <summary>
	/// Also implements IMessageFilter, so the constructor registers it for the whole application
	/// and Dispose removes it again.
	/// </summary>
	public class DeviceListView : ListView, ITransparentParent, IMessageFilter
	{
		#region Interop Items

		private const int LVM_FIRST = 0x1000;
		private const int LVN_FIRST = (0 - 100);
		private const int LVM_SETITEMPOSITION32 = (LVM_FIRST + 49);
		/// <summary>
		/// Derived from LVN_FIRST: -100 - 1 = -101.
		/// </summary>
		private const int LVN_ITEMCHANGED = (LVN_FIRST - 1);
		private const int LVM_SETITEMPOSITION = 0x1000 + 15;
		private const int LVM_ARRANGE = (0x1000 + 22);
		private const int LVM_SETITEMA = 0x1000 + 6;
		private const int LVM_SETITEMW = 0x1000 + 76;
		private const int LVM_INSERTITEMA = (0x1000 + 7);
		private const int LVM_INSERTITEMW = (0x1000 + 77);
		private const int LVM_DELETEITEM = (0x1000 + 8);
		private const int LVM_DELETEALLITEMS = (0x1000 + 9);
		private const int LVM_UPDATE = (0x1000 + 42);
		private const int WM_PAINT = 0xf;

		#endregion

		#region Event Handlers

		/// <summary>
		/// Raised only from the View setter, and only when the view really changes.
		/// </summary>
		public event EventHandler OnViewChanged;

		#endregion

		#region Variables

		/// <summary>
		/// Created on the first rename and reused afterwards. Its Tag holds the item being renamed,
		/// and EndNameEdit does not clear it.
		/// </summary>
		private TextBox _tb = null;
		/// <summary>
		/// True from a successful BeginNameEdit until EndNameEdit; while true, further
		/// BeginNameEdit calls do nothing.
		/// </summary>
		private bool _nameEdit = false;
		private bool _clickedControl = false;
		private Timer _transTimer = null;
		/// <summary>
		/// Ticks every 60000 ms and refreshes each item's connection text.
		/// </summary>
		private Timer _textTimer = null;
		private ImageLease _errorImg = null;
		private ImageLease _limitedConnect = null;
		private ImageLease _usbCableImg = null;
		private ImageLease _starImg = null;
		private ImageLease _signalNone = null;
		/// <summary>
		/// These two placeholders have no remote device. UpdateItemGroups adds them only to Items,
		/// never to _items, to fill a group that has no devices.
		/// </summary>
		private DeviceListViewItem _emptyConnectedItem = null;
		private DeviceListViewItem _emptyNonConnectedItem = null;
		/// <summary>
		/// Set when Sort is deferred because the mouse is over the control; OnMouseLeave checks it
		/// and runs the sort.
		/// </summary>
		private bool _sortPending = false;
		private readonly Size _smallImageSize = new Size(35, 22);
		private readonly Size _largeImageSize = new Size(140, 88);
		/// <summary>
		/// Normal-state leases keyed by device type; their enum names also key the ImageList
		/// entries that GetImageIndex looks up.
		/// </summary>
		private Dictionary<UsbDeviceType, ImageLease> _imageLeaseList = new Dictionary<UsbDeviceType, ImageLease>();
		private Dictionary<UsbDeviceType, ImageLease> _hotImageLeaseList = new Dictionary<UsbDeviceType, ImageLease>();
		private Dictionary<SignalStrength, ImageLease> _signalImages = new Dictionary<SignalStrength, ImageLease>();
		/// <summary>
		/// The list of real device items. Every read or write is done under lock(_items).
		/// </summary>
		private List<DeviceListViewItem> _items = new List<DeviceListViewItem>();
		/// <summary>
		/// Restarted by EndNameEdit and OnGotFocus; a delayed BeginNameEdit returns early unless
		/// both report HasTimerElapsed(900).
		/// </summary>
		private AccurateTimer _lastNameEdit = new AccurateTimer();
		private AccurateTimer _gotFocus = new AccurateTimer();
		/// <summary>
		/// Items whose image transparency the 1000 ms _transTimer updates; the timer runs only
		/// while this list is not empty.
		/// </summary>
		private List<DeviceListViewItem> _transparentItems = new List<DeviceListViewItem>();
		private bool _mouseOver = false;

		#endregion

		#region Constructors

		/// <summary>
		/// Setting View to Tile changes it from the WinForms default, LargeIcon, so the setter
		/// turns on OwnerDraw and drops any image lists.
		/// </summary>
		public DeviceListView()
			: base()
		{
			this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
			this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			this.SetStyle(ControlStyles.ContainerControl, true);

			_emptyConnectedItem = new DeviceListViewItem(this, null);
			_emptyConnectedItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_EmptyGroup_Connected);
			_emptyNonConnectedItem = new DeviceListViewItem(this, null);
			_emptyNonConnectedItem.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_EmptyGroup_NonConnected);

			// The placeholders must exist first, because this calls UpdateItemGroups, which finds
			// no devices and inserts both placeholders.
			InitializeGroups();
			UpdateListViewDevicesTileSize();
			View = View.Tile;
			this.TabStop = true;

			_transTimer = new Timer();
			_transTimer.Interval = 1000;
			_transTimer.Tick += new EventHandler(_transTimer_Tick);

			_textTimer = new Timer();
			_textTimer.Interval = 60000;
			_textTimer.Tick += new EventHandler(_textTimer_Tick);
			// Only the text timer starts here; the transparency timer starts when the first
			// transparent item is added.
			_textTimer.Start();

			Application.AddMessageFilter(this);
		}

		#endregion

		#region Properties

		/// <summary>
		/// Fetched on first read and kept in the field; later reads return the same lease.
		/// </summary>
		public ImageLease SignalNone
		{
			get
			{
				if (_signalNone == null)
				{
					_signalNone = CompactWusbImagesHelper.GetImage(CompactWusbImages.SignalNone);
				}
				return _signalNone;
			}
		}

		/// <summary>
		/// Same lazy pattern; unlike SignalNone, this lease and the next three are disposed in
		/// Dispose.
		/// </summary>
		public ImageLease StarImageLease
		{
			get
			{
				if (_starImg == null)
				{
					_starImg = CompactWusbImagesHelper.GetImage(CompactWusbImages.StarIcon);
				}
				return _starImg;
			}
		}

		public ImageLease UsbCableImageLease
		{
			get
			{
				if (_usbCableImg == null)
				{
					_usbCableImg = CompactWusbImagesHelper.GetImage(CompactWusbImages.StatusUsbCable);
				}
				return _usbCableImg;
			}
		}

		public ImageLease LimitedConnectImageLease
		{
			get
			{
				if (_limitedConnect == null)
				{
					_limitedConnect = CompactWusbImagesHelper.GetImage(CompactWusbImages.LimitedConnect);
				}
				return _limitedConnect;
			}
		}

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

		/// <summary>
		/// Builds a new list on each call, so callers may change it freely. Items whose
		/// RemoteDevice is null are skipped.
		/// </summary>
		public List<WirelessUsbRemoteRadio> RemoteDevices
		{
			get
			{
				List<WirelessUsbRemoteRadio> retVal = new List<WirelessUsbRemoteRadio>();
				if (_items != null)
				{
					lock (_items)
					{
						foreach (DeviceListViewItem items in _items)
						{
							if (items.RemoteDevice != null)
							{
								retVal.Add(items.RemoteDevice);
							}
						}
					}
				}
				return retVal;
			}
		}

		public bool IsNameEditing
		{
			get
			{
				return _nameEdit;
			}
		}

		/// <summary>
		/// Returns the item stored in the text box Tag, so after an edit ends it still returns the
		/// last edited item until something clears the Tag.
		/// </summary>
		public DeviceListViewItem NameEditItem
		{
			get
			{
				DeviceListViewItem retVal = null;
				if (_tb != null)
				{
					retVal = _tb.Tag as DeviceListViewItem;
				}
				return retVal;
			}
		}

		/// <summary>
		/// Hides the base property. Tile turns on owner drawing and disposes the image lists; any
		/// other view turns it off and builds an image list, which only happens for Details or
		/// LargeIcon.
		/// </summary>
		public new View View
		{
			get
			{
				return base.View;
			}
			set
			{
				if (base.View != value)
				{
					base.View = value;
					if (value == View.Tile)
					{
						OwnerDraw = true;
						UnloadImagesFromImageList();
					}
					else
					{
						OwnerDraw = false;
						LoadImagesIntoImageList();
					}

					if (OnViewChanged != null)
					{
						OnViewChanged(this, EventArgs.Empty);
					}
				}
			}
		}

		/// <summary>
		/// Scans the base Items, so a selected placeholder counts. An exception is logged and the
		/// result is false.
		/// </summary>
		private bool IsItemSelected
		{
			get
			{
				bool retVal = false;
				try
				{
					foreach (DeviceListViewItem items in Items)
					{
						if (items.Selected)
						{
							retVal = true;
							break;
						}
					}
				}
				catch (System.Exception ex)
				{
					Logging.Add(ex);
				}
				return retVal;
			}
		}

		#endregion

		#region Public Functions

		/// <summary>
		/// Null and duplicate items are ignored. The item is added to _items and Items but gets no
		/// group here, so CalculateItemBounds skips it until UpdateItemGroups places it.
		/// </summary>
		public void AddItem(DeviceListViewItem item)
		{
			if (item == null)
			{
				return;
			}
			try
			{
				if (_items != null)
				{
					lock (_items)
					{
						if (!_items.Contains(item))
						{
							_items.Add(item);
							Items.Add(item);
						}
					}
				}
				CalculateItemBounds();
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Takes the index before removal and moves focus to a neighbour first. For an item at
		/// index 2, the item at index 3 is tried, then index 1.
		/// </summary>
		public void RemoveItem(DeviceListViewItem item)
		{
			if (item == null)
			{
				return;
			}
			int index = 0;
			try
			{
				index = item.Index;
				if (_items != null)
				{
					lock (_items)
					{
						if (_items.Contains(item))
						{
							if (!SelectItem(index + 1))
							{
								SelectItem(index - 1);
							}
							_items.Remove(item);
							Items.Remove(item);
						}
					}
					// Tag is cleared before EndNameEdit, so EndNameEdit sees no item and does not
					// commit the edit to the removed device.
					if (NameEditItem == item)
					{
						_tb.Tag = null;
						EndNameEdit();
					}
				}
				CalculateItemBounds();
				// Puts a placeholder back if the removed item emptied its group.
				UpdateItemGroups(null);
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Only builds the item; the caller must still call AddItem. It returns null if the device
		/// is being destroyed or already destroyed, or if a null device throws and the exception is
		/// logged.
		/// </summary>
		public DeviceListViewItem CreateItem(WirelessUsbRemoteRadio remoteDevice)
		{
			DeviceListViewItem retVal = null;
			try
			{
				if (_items != null)
				{
					lock (_items)
					{
						if (!remoteDevice.BeingDestroyed && !remoteDevice.Destroyed)
						{
							retVal = new DeviceListViewItem(this, remoteDevice);
						}
					}
				}
				CalculateItemBounds();
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
			return retVal;
		}

		/// <summary>
		/// Compares each item's RemoteDevice with == and returns the first match, or null when none
		/// matches.
		/// </summary>
		public DeviceListViewItem FindListViewItem(WirelessUsbRemoteRadio remoteDevice)
		{
			DeviceListViewItem retVal = null;
			try
			{
				if (_items != null)
				{
					lock (_items)
					{
						foreach (DeviceListViewItem items in _items)
						{
							if (items.RemoteDevice == remoteDevice)
							{
								retVal = items;
								break;
							}
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
			return retVal;
		}

		/// <summary>
		/// Renames only the first selected item, without the 900 delay check.
		/// </summary>
		public void StartRenameSelectedItem()
		{
			if (SelectedItems.Count > 0)
			{
				BeginNameEdit(SelectedItems[0] as DeviceListViewItem, false);
			}
		}

		#endregion

		#region Private Functions

		/// <summary>
		/// Tile width is the client width minus 1, or minus 21 when the lowest recorded item bottom
		/// is below the client height. For example, a client 300 wide with overflowing items gets
		/// 279 x 75. The height is always 75.
		/// </summary>
		private void UpdateListViewDevicesTileSize()
		{
			try
			{
				Rectangle rect = this.ClientRectangle;
				int bottomItem = -1;
				int scrollBarSize = 1;
				if (_items != null)
				{
					lock (_items)
					{
						foreach (DeviceListViewItem item in _items)
						{
							try
							{
								if (item.Index < 0 && item.Group != null)
								{
									continue;
								}
								if (item.LastBounds.Bottom > bottomItem)
								{
									bottomItem = item.LastBounds.Bottom;
								}
							}
							catch (System.Exception ex)
							{
								Logging.Add(ex);
							}
						}
					}
				}
				if (bottomItem > rect.Height)
				{
					scrollBarSize += 20;
				}
				// Leaves TileSize unchanged when the width would be zero or negative.
				if (rect.Width > scrollBarSize)
				{
					TileSize = new Size(rect.Width - scrollBarSize, 75);
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Does nothing for a null item, a placeholder, or any view other than Tile, or while an
		/// edit is already open.
		/// </summary>
		private void BeginNameEdit(DeviceListViewItem item, bool timeDelay)
		{
			if (item == null || _clickedControl || View != View.Tile || item.RemoteDevice == null)
			{
				return;
			}
			try
			{
				// With timeDelay set, a rename asked for before 900 has elapsed since the last
				// edit ended, or since focus arrived, is ignored.
				if (timeDelay && !_lastNameEdit.HasTimerElapsed(900))
				{
					return;
				}
				if (timeDelay && !_gotFocus.HasTimerElapsed(900))
				{
					return;
				}

				if (!_nameEdit)
				{
					bool addControl = false;
					_nameEdit = true;
					if (_tb == null)
					{
						_tb = new TextBox();
						_tb.BorderStyle = BorderStyle.FixedSingle;
						_tb.Multiline = false;
						_tb.Size = new System.Drawing.Size(180, 17);
						// Names are limited to 32 characters in the box.
						_tb.MaxLength = 32;
						_tb.Font = new System.Drawing.Font("Segoe UI", (float)8.25, FontStyle.Regular);
						_tb.KeyPress += new KeyPressEventHandler(_tb_KeyPress);
						_tb.LostFocus += new EventHandler(_tb_LostFocus);
						addControl = true;
					}
					else
					{
						_tb.Visible = true;
					}

					_tb.Text = item.Text;
					_tb.Tag = item;
					// The box is positioned before it is added to Controls, so it first appears
					// over the name area.
					UpdateNameEdit();
					if (addControl)
					{
						Controls.Add(_tb);
					}
					_tb.Focus();
					_tb.SelectAll();
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Commits the edit by raising OnAfterLabelEdit with the item's index and the box text. It
		/// is reached from Enter, the box losing focus, scroll-related window messages and
		/// RemoveItem.
		/// </summary>
		private void EndNameEdit()
		{
			DeviceListViewItem item = null;
			try
			{
				if (_nameEdit)
				{
					// Cleared before the box is hidden, so a nested call caused by hiding it finds
					// no edit in progress and returns.
					_nameEdit = false;
					_lastNameEdit.StartTimer();
					if (_tb != null)
					{
						item = _tb.Tag as DeviceListViewItem;
						_tb.Visible = false;
					}

					if (item != null)
					{
						OnAfterLabelEdit(new LabelEditEventArgs(item.Index, _tb.Text));
					}
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Only moves the box while it is visible. Example: NameRect (10.7, 40.2, 120.9, 17.5)
		/// truncates to (10, 40, 120, 17), and the box is set to (10, 35, 120, 17).
		/// </summary>
		private void UpdateNameEdit()
		{
			DeviceListViewItem item = null;
			try
			{
				if (_nameEdit && _tb != null && _tb.Visible)
				{
					item = _tb.Tag as DeviceListViewItem;
					if (item != null)
					{
						Rectangle rect = item.Bounds;
						rect = System.Drawing.Rectangle.Truncate(item.NameRect);
						_tb.SetBounds(rect.X, rect.Y - 5, rect.Width, rect.Height);
					}
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// The sort key and direction are static on DeviceListViewItemSorter, and a sort runs only
		/// when either one changes.
		/// </summary>
		public void UpdateSortingMethod(SortBy sorting, bool ascending)
		{
			if (DeviceListViewItemSorter.SortBy != sorting || DeviceListViewItemSorter.Ascending != ascending)
			{
				DeviceListViewItemSorter.SortBy = sorting;
				DeviceListViewItemSorter.Ascending = ascending;
				Sort();
			}
		}

		/// <summary>
		/// While the mouse is over the control, the sort is deferred and only the rename box is
		/// moved. OnMouseLeave then runs it. With groups, each group is sorted on its own.
		/// </summary>
		public void Sort()
		{
			Point mousePos = PointToClient(System.Windows.Forms.Control.MousePosition);
			if (_mouseOver || ClientRectangle.Contains(mousePos))
			{
				UpdateNameEdit();
				_sortPending = true;
				return;
			}
			try
			{
				_sortPending = false;
				if (Groups.Count > 0)
				{
					foreach (ListViewGroup group in Groups)
					{
						SortItems(group.Items, group);
					}
				}
				else
				{
					SortItems(Items, null);
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Copies the collection into an ArrayList and sorts it with the shared comparer. Only when
		/// the order differs are all its items removed and added back in sorted order, and given
		/// the group again; for a null group, Group ends up null.
		/// </summary>
		private void SortItems(ListView.ListViewItemCollection lvic, ListViewGroup group)
		{
			if (lvic == null)
			{
				return;
			}

			System.Collections.ArrayList sortedList = null;
			bool forceUpdate = false;
			try
			{
				sortedList = new ArrayList(lvic);
				sortedList.Sort(DeviceListViewItemSorter.Instance);
				if (forceUpdate || !DeviceListViewItem.AreListsEqual(sortedList, lvic))
				{
					try
					{
						// EndUpdate in the finally block keeps painting from staying suspended if
						// re-adding throws.
						BeginUpdate();
						foreach (DeviceListViewItem item in sortedList)
						{
							Items.Remove(item);
						}
						foreach (DeviceListViewItem item in sortedList)
						{
							Items.Add(item);
							item.Group = group;
						}
					}
					finally
					{
						EndUpdate();
					}
					UpdateNameEdit();
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Group keys are the enum names Connected and NotConnected; UpdateItemGroups and the
		/// placeholders look groups up by these same keys.
		/// </summary>
		private void InitializeGroups()
		{
			try
			{
				Groups.Clear();
				Groups.Add(WirelessProtocolConnectionState.Connected.ToString(), CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_Connected));
				Groups.Add(WirelessProtocolConnectionState.NotConnected.ToString(), CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_NotConnected));
				UpdateItemGroups(null);
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Puts each real item into the group for its last connection state and counts both groups.
		/// For example, the states Connected, Disconnecting and NotConnected give 2 and 1, so
		/// neither group needs a placeholder. When specificItem is set, every other item is passed
		/// to InsertIntoGroup and a sort is requested; null checks only items whose group differs.
		/// </summary>
		internal void UpdateItemGroups(DeviceListViewItem specificItem)
		{
			int connectedCount = 0;
			int nonConnectedCount = 0;
			ListViewGroup group = null;
			bool needSort = false;
			try
			{
				lock (_items)
				{
					foreach (DeviceListViewItem item in _items)
					{
						if (!item.IsEmptyItem)
						{
							// Connected, Disconnecting and ConnectedInterferenceCheck all count as connected. Every
							// other state goes to the not-connected group.
							if (item.LastConnectionState == WirelessProtocolConnectionState.Connected ||
								item.LastConnectionState == WirelessProtocolConnectionState.Disconnecting ||
								item.LastConnectionState == WirelessProtocolConnectionState.ConnectedInterferenceCheck)
							{
								connectedCount++;
								group = Groups[WirelessProtocolConnectionState.Connected.ToString()];
							}
							else
							{
								nonConnectedCount++;
								group = Groups[WirelessProtocolConnectionState.NotConnected.ToString()];
							}
							if ((specificItem != null && item != specificItem) || item.Group != group)
							{
								InsertIntoGroup(item, group);
								needSort = true;
							}
						}
					}
				}

				// An empty group gets its placeholder; otherwise the placeholder is ungrouped and
				// taken out of Items.
				if (connectedCount == 0)
				{
					InsertIntoGroup(_emptyConnectedItem, Groups[WirelessProtocolConnectionState.Connected.ToString()]);
				}
				else
				{
					_emptyConnectedItem.Group = null;
					if (Items.Contains(_emptyConnectedItem))
					{
						Items.Remove(_emptyConnectedItem);
					}
				}
				if (nonConnectedCount == 0)
				{
					InsertIntoGroup(_emptyNonConnectedItem, Groups[WirelessProtocolConnectionState.NotConnected.ToString()]);
				}
				else
				{
					_emptyNonConnectedItem.Group = null;
					if (Items.Contains(_emptyNonConnectedItem))
					{
						Items.Remove(_emptyNonConnectedItem);
					}
				}
				// Sorts only when at least one item was placed, which keeps unchanged updates
				// cheap.
				if (needSort)
				{
					Sort();
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Does nothing if the item is already in the group; otherwise the item is made sure to be
		/// in Items before it is added to the group's items.
		/// </summary>
		private void InsertIntoGroup(DeviceListViewItem item, ListViewGroup group)
		{
			try
			{
				if (item.Group != group)
				{
					if (!Items.Contains(item))
					{
						Items.Add(item);
					}
					if (!group.Items.Contains(item))
					{
						group.Items.Add(item);
					}
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Clears all the images from the image list. Used when changing view types.
		/// </summary>
		private void UnloadImagesFromImageList()
		{
			try
			{
				if (SmallImageList != null)
				{
					// Set to null after disposal, because LoadImagesIntoImageList builds a new
					// list only when the field is null.
					SmallImageList.Dispose();
					SmallImageList = null;
				}
				if (LargeImageList != null)
				{
					LargeImageList.Dispose();
					LargeImageList = null;
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Loads the images for the master image list into the image list currently being used on this UC.
		/// </summary>
		private void LoadImagesIntoImageList()
		{
			ImageList imgList = null;
			Size size = Size.Empty;
			try
			{
				// A list is built only for Details or LargeIcon and only when none exists; in
				// other cases imgList stays null and no images are copied.
				if (View == View.Details && SmallImageList == null)
				{
					SmallImageList = new ImageList();
					SmallImageList.ColorDepth = ColorDepth.Depth32Bit;
					SmallImageList.ImageSize = _smallImageSize;
					SmallImageList.TransparentColor = Color.Transparent;
					imgList = SmallImageList;
					size = _smallImageSize;
				}
				else if (View == View.LargeIcon && LargeImageList == null)
				{
					LargeImageList = new ImageList();
					LargeImageList.ColorDepth = ColorDepth.Depth32Bit;
					LargeImageList.ImageSize = _largeImageSize;
					LargeImageList.TransparentColor = Color.Transparent;
					imgList = LargeImageList;
					size = _largeImageSize;
				}

				if (imgList != null && _imageLeaseList != null)
				{
					lock (_imageLeaseList)
					{
						foreach (KeyValuePair<UsbDeviceType, ImageLease> items in _imageLeaseList)
						{
							if (!imgList.Images.ContainsKey(items.Key.ToString()))
							{
								Bitmap image = null;
								// Each lease is copied at the list's image size, 35 x 22 or 140 x
								// 88, and stored under the device type's name.
								items.Value.CopyBitmap(ref image, size);
								imgList.Images.Add(items.Key.ToString(), image);
							}
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Returns 0 when there is no image list for the current view. A type missing from the list
		/// gives ImageList's IndexOfKey result of -1.
		/// </summary>
		public int GetImageIndex(UsbDeviceType deviceType)
		{
			int retVal = 0;
			try
			{
				if (View == View.Details && SmallImageList != null)
				{
					retVal = SmallImageList.Images.IndexOfKey(deviceType.ToString());
				}
				else if (View == View.LargeIcon && LargeImageList != null)
				{
					retVal = LargeImageList.Images.IndexOfKey(deviceType.ToString());
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
			return retVal;
		}

		/// <summary>
		/// The first request for a device type leases the image in its default state, caches it,
		/// and then asks for the image list to be loaded. The load runs outside the lock.
		/// </summary>
		public ImageLease GetImage(UsbDeviceType deviceType)
		{
			ImageLease retVal = null;
			bool reloadImages = false;
			try
			{
				if (_imageLeaseList != null)
				{
					lock (_imageLeaseList)
					{
						if (_imageLeaseList.ContainsKey(deviceType))
						{
							retVal = _imageLeaseList[deviceType];
						}
						else
						{
							reloadImages = true;
							retVal = CompactWusbImagesHelper.GetImage(deviceType, default(ImageState));
							_imageLeaseList.Add(deviceType, retVal);
						}
					}
				}
				if (reloadImages)
				{
					LoadImagesIntoImageList();
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
			return retVal;
		}

		/// <summary>
		/// Signal strengths are cached the same way, without any image list reload.
		/// </summary>
		public ImageLease GetSignalImage(SignalStrength signal)
		{
			ImageLease retVal = null;
			try
			{
				if (_signalImages != null)
				{
					lock (_signalImages)
					{
						if (_signalImages.ContainsKey(signal))
						{
							retVal = _signalImages[signal];
						}
						else
						{
							retVal = CompactWusbImagesHelper.GetImage(signal);
							_signalImages.Add(signal, retVal);
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
			return retVal;
		}

		/// <summary>
		/// Hot-state images have their own cache, separate from the normal ones, and are leased
		/// with ImageState.Hot.
		/// </summary>
		public ImageLease GetHotImage(UsbDeviceType deviceType)
		{
			ImageLease retVal = null;
			try
			{
				if (_hotImageLeaseList != null)
				{
					lock (_hotImageLeaseList)
					{
						if (_hotImageLeaseList.ContainsKey(deviceType))
						{
							retVal = _hotImageLeaseList[deviceType];
						}
						else
						{
							retVal = CompactWusbImagesHelper.GetImage(deviceType, ImageState.Hot);
							_hotImageLeaseList.Add(deviceType, retVal);
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
			return retVal;
		}

		/// <summary>
		/// Does nothing until the application is registered. Only the first selected device is
		/// offered for deletion, and only after a Yes in the confirmation box.
		/// </summary>
		public void RemoveSelectedDevices()
		{
			if (!WiCenterAPI.ApplicationRegistered)
			{
				return;
			}

			try
			{
				if (SelectedItems.Count > 0)
				{
					DialogResult result;
					DeviceListViewItem deviceListItem = null;
					WirelessUsbRemoteRadio remoteDevice = null;

					deviceListItem = SelectedItems[0] as DeviceListViewItem;
					if (deviceListItem != null)
					{
						result = MessageBox.Show(this, CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.Messagebox_Removal_Body, deviceListItem.RemoteDevice.Name), CompactWusbStringsHelper.GetString(CompactWusbStrings.Messagebox_Removal_Title), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
						if (result == DialogResult.Yes)
						{
							remoteDevice = deviceListItem.RemoteDevice;
							WiCenterAPI.DeviceManager.DeleteDevice(remoteDevice);
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Finds the item by its current Index in Items and focuses it. It returns false when no
		/// item has that index, for example -1 or one past the end.
		/// </summary>
		private bool SelectItem(int index)
		{
			try
			{
				if (_items != null)
				{
					lock (_items)
					{
						foreach (DeviceListViewItem item in _items)
						{
							if (item.Index == index)
							{
								item.FocusItem();
								return true;
							}
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
			return false;
		}

		/// <summary>
		/// ClearItems(true), as called from Dispose, also disposes and nulls the placeholders, so
		/// UpdateItemGroups must not run afterwards.
		/// </summary>
		public void ClearItems(bool clearEmptyItems)
		{
			List<DeviceListViewItem> itemsCopy = null;
			//dispose of all list items excluding empty group items
			try
			{
				itemsCopy = new List<DeviceListViewItem>();
				if (_items != null)
				{
					lock (_items)
					{
						itemsCopy = new List<DeviceListViewItem>(_items);
					}
				}
				//iterate through a copy, disposing an item modifies the collection
				if (itemsCopy != null)
				{
					foreach (DeviceListViewItem item in itemsCopy)
					{
						if (clearEmptyItems || (item != _emptyConnectedItem && item != _emptyNonConnectedItem))
						{
							item.Dispose();
						}
					}
				}
				if (clearEmptyItems)
				{
					_emptyNonConnectedItem = null;
					_emptyConnectedItem = null;
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
		}

		#endregion

		/// <summary>
		/// Releases the leases, the rename box and its handlers, the items, the image lists, the
		/// timers and the message filter. base.Dispose runs even if any of that cleanup throws.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					if (_imageLeaseList != null)
					{
						lock (_imageLeaseList)
						{
							foreach (ImageLease lease in _imageLeaseList.Values)
							{
								lease.Dispose();
							}
							_imageLeaseList.Clear();
							_imageLeaseList = null;
						}
					}
					if (_hotImageLeaseList != null)
					{
						lock (_hotImageLeaseList)
						{
							foreach (ImageLease lease in _hotImageLeaseList.Values)
							{
								lease.Dispose();
							}
							_hotImageLeaseList.Clear();
							_hotImageLeaseList = null;
						}
					}
					if (_signalImages != null)
					{
						lock (_signalImages)
						{
							foreach (ImageLease lease in _signalImages.Values)
							{
								lease.Dispose();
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
					if (_limitedConnect != null)
					{
						_limitedConnect.Dispose();
					}
					_limitedConnect = null;
					if (_usbCableImg != null)
					{
						_usbCableImg.Dispose();
					}
					_usbCableImg = null;
					if (_starImg != null)
					{
						_starImg.Dispose();
					}
					_starImg = null;
					if (_tb != null)
					{
						_tb.KeyPress -= _tb_KeyPress;
						_tb.LostFocus -= _tb_LostFocus;
						_tb.Dispose();
					}
					_tb = null;
					ClearItems(true);
					UnloadImagesFromImageList();
					if (_textTimer != null)
					{
						_textTimer.Tick -= _textTimer_Tick;
						_textTimer.Stop();
						_textTimer.Dispose();
						_textTimer = null;
					}
					if (_transTimer != null)
					{
						_transTimer.Tick -= _transTimer_Tick;
						_transTimer.Stop();
						_transTimer.Dispose();
						_transTimer = null;
					}
					if (_transparentItems != null)
					{
						lock (_transparentItems)
						{
							_transparentItems.Clear();
						}
						_transparentItems = null;
					}
					_lastNameEdit = null;
					_gotFocus = null;
					Application.RemoveMessageFilter(this);
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
			base.Dispose(disposing);
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			_mouseOver = true;
			base.OnMouseEnter(e);
		}

		/// <summary>
		/// Runs a sort deferred while the pointer was over the control.
		/// </summary>
		protected override void OnMouseLeave(EventArgs e)
		{
			_mouseOver = false;
			if (_sortPending)
			{
				Sort();
			}
			base.OnMouseLeave(e);
		}

		/// <summary>
		/// Reacts only to changes in this control's own Bounds: the tile width is set again first,
		/// then the item bounds are recomputed.
		/// </summary>
		protected override void OnLayout(LayoutEventArgs levent)
		{
			if (levent.AffectedControl == this && levent.AffectedProperty == "Bounds")
			{
				UpdateListViewDevicesTileSize();
				CalculateItemBounds();
			}
			base.OnLayout(levent);
		}

		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
			base.OnPaintBackground(pevent);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
		}

		/// <summary>
		/// Always cancels the built-in label editor; renaming goes only through the overlaid text
		/// box.
		/// </summary>
		protected override void OnBeforeLabelEdit(LabelEditEventArgs e)
		{
			try
			{
				e.CancelEdit = true;
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
			base.OnBeforeLabelEdit(e);
		}

		/// <summary>
		/// e.Item is an index into Items. An empty or null label leaves the device name unchanged.
		/// </summary>
		protected override void OnAfterLabelEdit(LabelEditEventArgs e)
		{
			DeviceListViewItem devListViewItem = null;
			string editLabel = string.Empty;
			WirelessUsbRemoteRadio remoteDevice = null;
			try
			{
				devListViewItem = Items[e.Item] as DeviceListViewItem;
				editLabel = e.Label;
				if (devListViewItem != null && !string.IsNullOrEmpty(editLabel))
				{
					remoteDevice = devListViewItem.RemoteDevice;
					if (remoteDevice != null)
					{
						remoteDevice.Name = editLabel;
					}
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
			base.OnAfterLabelEdit(e);
		}

		protected override void OnSelectedIndexChanged(EventArgs e)
		{
			base.OnSelectedIndexChanged(e);
		}

		/// <summary>
		/// Delete asks to remove the selected device, and F2 starts renaming it.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Delete)
			{
				RemoveSelectedDevices();
			}
			else if (e.KeyCode == Keys.F2)
			{
				StartRenameSelectedItem();
			}
			base.OnKeyDown(e);
		}

		protected override void WndProc(ref Message m)
		{
			switch (m.Msg)
			{
				// Item bounds are updated before every paint, which keeps the rename box aligned
				// with what is drawn.
				case WM_PAINT:
					CalculateItemBounds();
					break;
			}

			// For these three message codes, any open rename is committed, and in Tile view the
			// control is fully repainted.
			if (m.Msg == (int)0x0115 || m.Msg == (int)0x020A || m.Msg == (int)0x0114)
			{
				EndNameEdit();
				if (View == System.Windows.Forms.View.Tile)
				{
					Invalidate();
				}
			}
			base.WndProc(ref m);
		}

		/// <summary>
		/// Only items that are in the list and have a group get new bounds from their tile bounds.
		/// Each item's exception is logged on its own, so one failure does not stop the rest.
		/// </summary>
		private void CalculateItemBounds()
		{
			try
			{
				if (_items != null)
				{
					lock (_items)
					{
						foreach (DeviceListViewItem items in _items)
						{
							try
							{
								if (items.Index >= 0 && items.Group != null)
								{
									items.UpdateBounds(items.TileBounds);
								}
							}
							catch (System.Exception ex)
							{
								Logging.Add(ex);
							}
						}
					}
				}
				UpdateNameEdit();
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Restarts the focus timer that BeginNameEdit checks, and focuses the item at index 0 when
		/// nothing is selected.
		/// </summary>
		protected override void OnGotFocus(EventArgs e)
		{
			try
			{
				if (View == System.Windows.Forms.View.Tile)
				{
					_gotFocus.StartTimer();
					if (!IsItemSelected)
					{
						SelectItem(0);
					}
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
			base.OnGotFocus(e);
		}

		/// <summary>
		/// Every device item is unfocused; placeholders are not in _items and are not touched.
		/// </summary>
		protected override void OnLostFocus(EventArgs e)
		{
			try
			{
				if (_items != null)
				{
					lock (_items)
					{
						foreach (DeviceListViewItem items in _items)
						{
							items.UnFocusItem();
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
			base.OnLostFocus(e);
		}

		private void _textTimer_Tick(object sender, EventArgs e)
		{
			try
			{
				if (_items != null)
				{
					lock (_items)
					{
						foreach (DeviceListViewItem items in _items)
						{
							items.UpdateConnectionText();
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// The transparency timer starts when the list goes from zero items to one; duplicates are
		/// ignored.
		/// </summary>
		public void AddTransparentItem(DeviceListViewItem item)
		{
			try
			{
				if (_transparentItems != null)
				{
					lock (_transparentItems)
					{
						if (!_transparentItems.Contains(item))
						{
							_transparentItems.Add(item);
							if (_transparentItems.Count == 1)
							{
								_transTimer.Start();
							}
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// The timer stops once the last item is removed.
		/// </summary>
		public void RemoveTransparentItem(DeviceListViewItem item)
		{
			try
			{
				if (_transparentItems != null)
				{
					lock (_transparentItems)
					{
						if (_transparentItems.Contains(item))
						{
							_transparentItems.Remove(item);
							if (_transparentItems.Count == 0)
							{
								_transTimer.Stop();
							}
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
		}

		private void _transTimer_Tick(object sender, EventArgs e)
		{
			try
			{
				if (_transparentItems != null)
				{
					lock (_transparentItems)
					{
						foreach (DeviceListViewItem item in _transparentItems)
						{
							item.UpdateImageTransparency();
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
		}

		#region Controls Events

		private void _tb_LostFocus(object sender, EventArgs e)
		{
			EndNameEdit();
		}

		/// <summary>
		/// Enter, character 13, commits the edit; marking it Handled keeps the key from being
		/// processed further.
		/// </summary>
		private void _tb_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (e.KeyChar == 13) //Enter
			{
				e.Handled = true;
				EndNameEdit();
			}
		}

		#endregion

		#region IMessageFilter Members

		/// <summary>
		/// When this message arrives while focus is outside this control and the cursor is over its
		/// client area, a copy is sent straight to this control. It always returns false, so the
		/// original message still reaches its own target.
		/// </summary>
		public bool PreFilterMessage(ref Message m)
		{
			if (m.Msg == 0x20A && CanFocus && !ContainsFocus)
			{
				if (RectangleToScreen(this.ClientRectangle).Contains(Cursor.Position))
				{
					User32.SendMessage(this.Handle, m.Msg, m.WParam, m.LParam);
				}
			}
			return false;
		}

		#endregion

		#region ITransparentParent Members

		void ITransparentParent.ITransparentParent_PaintBackground(PaintEventArgs pea)
		{
		}

		/// <summary>
		/// Each item whose bounds meet the clip rectangle draws itself on the given Graphics.
		/// </summary>
		void ITransparentParent.ITransparentParent_Paint(PaintEventArgs pea)
		{
			try
			{
				if (_items != null)
				{
					lock (_items)
					{
						foreach (DeviceListViewItem item in _items)
						{
							if (pea.ClipRectangle.IntersectsWith(item.Bounds))
							{
								item.DrawItem(pea.Graphics);
							}
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				Logging.Add(ex);
			}
		}

		#endregion
	}
}
