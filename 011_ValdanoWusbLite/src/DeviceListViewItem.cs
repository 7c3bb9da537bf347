/*
 * Draws and tracks one owner-drawn tile in a DeviceListView for a wireless USB remote radio, or a
 * placeholder with an information icon when no radio is given. The item subscribes to property
 * updates from the radio, from its underlying USB device and, recursively, from every device
 * attached below it. Each of those events goes through MasterUpdateMethod, which refreshes the
 * cached state (ready-device count, connection and error state, signal, images) under a draw lock
 * and then recomputes the layout and invalidates the tile. Painting happens in the parent's
 * DrawItem event, in Tile view only, using rectangles cached by UpdateBounds. A connect button, an
 * auto-connect checkbox and a progress animation are created and destroyed under one lock as the
 * connection state and model change, and Dispose(true) unhooks all of it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Data;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Valdano.Controls;
using Valdano.Replication;
using Valdano.Utility.Log;
using Valdano.Wireless.Core;
using Valdano.Wireless.API.Ultrawideband;
using System.Drawing.Imaging;
using Valdano.Utility;
using Valdano.Utility.ResourceManagement;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;

namespace Valdano.WusbLite {
	/// <summary>
	/// The item places child WinForms controls on the parent list and hooks events on the parent
	/// and on the devices. Dispose(true) is the only path in this class that removes those, because
	/// the finalizer path does nothing.
	/// </summary>
	public class DeviceListViewItem : ListViewItem, IDisposable {
		public const int DefaultHeight = 75;
		/// <summary>
		/// Used by UpdateBounds to centre the three stacked text lines: the first line starts 1.35
		/// text heights above the tile's vertical middle.
		/// </summary>
		private const float LinesOfText = 1.35f;
		/// <summary>
		/// Offset of the default-device star from the tile top. UpdateBounds and UpdateDeviceImages
		/// write the same 15 pixels literally for the device image.
		/// </summary>
		private const int DeviceImageHeightOffset = 15;
		private const int TextAfterImageOffset = 5;

		#region Private Members

		/// <summary>
		/// Each member's ordinal is used directly as a SubItems index, so the order here fixes
		/// which sub-item holds which text. DeviceName lands on sub-item 0, which in WinForms is
		/// the item's own Text.
		/// </summary>
		private enum CollumName {
			DeviceName, DeviceType, ConnectionSpecific, LastConnected, ExtendedConnection, ErrorText,
		}

		/// <summary>
		/// Serialises the state refresh in MasterUpdateMethod with painting in listView_DrawItem.
		/// Dispose nulls it, after which the disposed flags keep both methods from reaching it.
		/// </summary>
		private object _drawLock = new object();
		/// <summary>
		/// _disposing is set at the start of Dispose(true) and _alreadyDisposed at the end. Almost
		/// every handler returns early on either flag, so events that arrive during or after
		/// teardown are ignored.
		/// </summary>
		private bool _alreadyDisposed = false;
		private bool _disposing = false;

		private DeviceListView _parent = null;
		/// <summary>
		/// Signal-strength image taken from the parent, replaced whenever the cached signal value
		/// changes.
		/// </summary>
		private ImageLease _ssImg = null;
		/// <summary>
		/// Hover/selected variant of the device image, drawn over _deviceImg while the item is
		/// Selected.
		/// </summary>
		private ImageLease _deviceImgSelected;
		/// <summary>
		/// Device image chosen by USB device type. For an empty item it is the system information
		/// icon set in the constructor.
		/// </summary>
		private ImageLease _deviceImg;
		private bool _isDefaultDevice = false;

		/// <summary>
		/// USB device behind the remote radio. Its attached-device list seeds _downstreamDevices.
		/// </summary>
		private UsbDevice _underlyingDevice = null;
		/// <summary>
		/// Flat list of every device reachable below the underlying USB device, filled recursively
		/// by AddUsbDevice. The list is also the lock for its own contents. Dispose sets it to
		/// null, so later add/remove calls skip the list entirely.
		/// </summary>
		private List<UsbDevice> _downstreamDevices = new List<UsbDevice>();

		private WirelessUsbRemoteRadio _remoteDevice = null;

		/// <summary>
		/// Factor applied to the device image size. Shown code only lowers it, in 0.01 steps in
		/// UpdateDeviceImages, until the image plus 30 pixels of margin fits the tile height.
		/// </summary>
		private float _imgScaling = 1.0f;
		/// <summary>
		/// True while the pointer is over the checkbox or the connect button. It switches the third
		/// text line to a hint.
		/// </summary>
		private bool _mouseOverControl = false;
		/// <summary>
		/// True while the pointer is inside this tile's _bounds, as decided by the parent mouse
		/// handlers.
		/// </summary>
		private bool _mouseOver = false;

		/// <summary>
		/// Tile rectangle last given to UpdateBounds. Painting, hit-testing and invalidation all
		/// use this cached value.
		/// </summary>
		private Rectangle _bounds = Rectangle.Empty;
		/// <summary>
		/// One pixel narrower and shorter than _bounds, so the hover border drawn with
		/// DrawRectangle stays inside the tile.
		/// </summary>
		private Rectangle _innerBounds = Rectangle.Empty;
		private int _strConTextWidth = 0;
		private int _textStartY;
		/// <summary>
		/// Height of one text line plus a pixel. The name, status and extra-text rectangles are
		/// stacked one such height apart.
		/// </summary>
		private int _textHeight;
		private Rectangle _imgDestRect = Rectangle.Empty;
		private RectangleF _nameRect = RectangleF.Empty;
		private RectangleF _statusRect = RectangleF.Empty;
		private RectangleF _addTextRect = RectangleF.Empty;
		private SolidBrush _backgroundBrush = null;
		private Font _boldFont = null;
		private UsbDeviceType _lastDevtype = (UsbDeviceType)(-1);

		/// <summary>
		/// Each _last* field caches the last value read from the device. The enum-typed ones start
		/// at -1 cast to the enum, so unless the device reports that exact value, the first
		/// UpdateRemoteDeviceProperties call takes every change branch, for example creating the
		/// connect button or the checkbox.
		/// </summary>
		private SignalStrength _lastSignal = (SignalStrength)(-1);
		private DeviceFamily _lastFamily = (DeviceFamily)(-1);
		private WirelessRadioErrorState _lastError = (WirelessRadioErrorState)(-1);
		private WirelessProtocolConnectionState _lastConState = (WirelessProtocolConnectionState)(-1);
		private RemoteConnectionSecurityStatus _lastSecurityState = (RemoteConnectionSecurityStatus)(-1);
		private DateTime _lastConnected = DateTime.MinValue;
		/// <summary>
		/// Unlike its neighbours this one has no initializer, so it starts at the enum's zero
		/// value.
		/// </summary>
		private WirelessUsbRemoteRadioError _lastWusbError;
		private WirelessUsbConnectionModel _lastConModel = (WirelessUsbConnectionModel)(-1);
		/// <summary>
		/// Number of downstream devices that are ready and are not hubs, as counted by
		/// UpdateReadyDeviceCount. It is shown in the hub status text.
		/// </summary>
		private int _deviceCount = 0;

		/// <summary>
		/// Copied from the underlying USB device's IsHub on each refresh.
		/// </summary>
		private bool _isHub = false;
		/// <summary>
		/// True when the remote uses a compound connection and its model is anything other than
		/// SharedRfAndData.
		/// </summary>
		private bool _isDock = false;

		/// <summary>
		/// Colour matrix that scales alpha, used to composite the off-screen tile bitmap.
		/// UpdateImageTransparency replaces it when the fade value changes.
		/// </summary>
		ImageAttributes _imgAttributes = new ImageAttributes();
		float _lastAlpha = 1.0f;

		/// <summary>
		/// The child controls below are created and destroyed only inside _createDestroyObjLock.
		/// The parent's Controls collection owns them while they exist.
		/// </summary>
		CustomCheckbox _checkbox = null;
		WiCenterButton _connectAlert = null;
		CircleProgressAnim _circleProgress = null;

		object _createDestroyObjLock = new object();
		bool _mouseOverConnAlert = false;
		bool _mouseOverCheckBox = false;
		/// <summary>
		/// Parent client area seen by the last layout. A change here forces UpdateBounds to
		/// recompute even when the tile bounds are unchanged.
		/// </summary>
		Rectangle _lastParentBounds = Rectangle.Empty;
		#endregion

		#region Constructors

		/// <summary>
		/// Throws for a null list view. A null remoteDevice yields a placeholder item that shows
		/// the information icon and the item Text. The sub-items must exist before RemoteDevice is
		/// set, because attaching the underlying USB device already runs MasterUpdateMethod, which
		/// indexes SubItems through UpdateCollumnText.
		/// </summary>
		public DeviceListViewItem(DeviceListView listView, WirelessUsbRemoteRadio remoteDevice) {
			if(listView == null) {
				throw new ArgumentNullException("listView");
			}
			// Adds one empty sub-item per CollumName member so every ordinal used with SubItems is
			// a valid index.
			foreach(CollumName col in Enum.GetValues(typeof(CollumName))) {
				SubItems.Add(string.Empty);
			}
			if(remoteDevice == null) {
				_deviceImg = new ImageLease(new ImageCharter("SystemIcons.Information", SystemIcons.Information.ToBitmap()));
			}
			// Hooks the parent's paint, mouse and view events and registers this item with it.
			Parent = listView;
			RemoteDevice = remoteDevice;
			_backgroundBrush = new SolidBrush(BackColor);
			_textHeight = TextRenderer.MeasureText("A", Font).Height + 1;
			_boldFont = new Font("Segoe UI", 8.25f, FontStyle.Bold);
			Font = new Font("Segoe UI", 8.25f, FontStyle.Regular);
			// Refreshes once more now that the brush and fonts exist, so the first paint has
			// current text, images and layout.
			MasterUpdateMethod();
		}

		#endregion

		#region Destructor & Dispose

		/// <summary>
		/// Calls Dispose(false), which passes the guard but skips all teardown, because every step
		/// sits under isDisposing.
		/// </summary>
		~DeviceListViewItem() {
			Dispose(false);
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Teardown order: mark disposing, leave the parent's fade list, detach downstream devices,
		/// remove the child controls, drop both device subscriptions, then unhook from the parent,
		/// which also calls RemoveItem. An exception is logged and leaves _alreadyDisposed false,
		/// but _disposing stays true, so later calls still return at the guard.
		/// </summary>
		protected virtual void Dispose(bool isDisposing) {
			if(_alreadyDisposed || _disposing) {
				return;
			}
			try {
				if(isDisposing) {
					_disposing = true;
					if(_parent != null) {
						_parent.RemoveTransparentItem(this);
					}
					if(_downstreamDevices != null) {
						List<UsbDevice> _itemsToRemove = null;
						lock(_downstreamDevices) {
							// The list is copied and nulled under its lock, and the devices are
							// unhooked outside it. Because the list is now null, RemoveUsbDevice
							// only removes the event handlers, and its MasterUpdateMethod call
							// returns at once since _disposing is set.
							_itemsToRemove = new List<UsbDevice>(_downstreamDevices);
							_downstreamDevices.Clear();
							_downstreamDevices = null;
						}
						foreach(var item in _itemsToRemove) {
							RemoveUsbDevice(item);
						}
					}
					DestroyCheckBoxControl();
					DestroyCircleProgressAnimation();
					DestroyConnectionAlertButton();
					// The RemoteDevice setter leaves the underlying USB device alone when given
					// null, so the next line detaches that device separately.
					RemoteDevice = null;
					UnderlyingUsbDevice = null;
					Parent = null;
					if(_backgroundBrush != null) {
						_backgroundBrush.Dispose();
					}
					_backgroundBrush = null;
					if(_boldFont != null) {
						_boldFont.Dispose();
					}
					_boldFont = null;
					_deviceImgSelected = null;
					_deviceImg = null;
					_ssImg = null;
					// From here on, any path that locks _drawLock would fail. The disposed flags
					// stop MasterUpdateMethod and listView_DrawItem before they reach it.
					_drawLock = null;
					_alreadyDisposed = true;
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			}
		}
		#endregion

		#region Properties
		/// <summary>
		/// The rectangle cached by the last UpdateBounds call, which can differ from the live
		/// WinForms Bounds.
		/// </summary>
		public Rectangle LastBounds {
			get {
				return _bounds;
			}
		}

		/// <summary>
		/// True for the placeholder item built without a remote radio.
		/// </summary>
		public bool IsEmptyItem {
			get { return _remoteDevice == null; }
		}

		/// <summary>
		/// The item's tile: in Tile view its location with the list's TileSize (the bounds Windows
		/// gives a tile; Mono sizes Bounds to the text), else Bounds.
		/// </summary>
		public Rectangle TileBounds {
			// Computed on each read from the live Bounds, so MasterUpdateMethod lays out against
			// the list's current placement.
			get {
				Rectangle bounds = Bounds;
				return _parent != null && _parent.View == View.Tile ? new Rectangle(bounds.Location, _parent.TileSize) : bounds;
			}
		}

		/// <summary>
		/// Cached state from the last refresh, not a live read from the device.
		/// </summary>
		public WirelessProtocolConnectionState LastConnectionState {
			get { return _lastConState; }
		}

		/// <summary>
		/// True only for Disconnected, which the UI labels connectable, and Connecting.
		/// </summary>
		public bool IsConnectableOrConnecting {
			get {
				return _lastConState == WirelessProtocolConnectionState.Disconnected ||
					   _lastConState == WirelessProtocolConnectionState.Connecting;
			}
		}

		public DeviceListView Parent {
			get {
				return _parent;
			}
			// Assigning the current parent does nothing. Otherwise the same nine handlers are
			// removed from the old list and added to the new one, so a handler added in one block
			// must be added to the other as well.
			set {
				if(_parent != value) {
					if(_parent != null) {
						_parent.DrawItem -= listView_DrawItem;
						_parent.MouseEnter -= _parent_MouseEnter;
						_parent.MouseMove -= _parent_MouseMove;
						_parent.MouseLeave -= _parent_MouseLeave;
						_parent.Layout -= _parent_Layout;
						_parent.Invalidated -= _parent_Invalidated;
						_parent.OnViewChanged -= _parent_OnViewChanged;
						_parent.MouseWheel -= _parent_MouseWheel;
						_parent.MouseDoubleClick -= _parent_MouseDoubleClick;
						_parent.RemoveItem(this);
					}
					_parent = value;
					if(_parent != null) {
						_parent.DrawItem += listView_DrawItem;
						_parent.MouseMove += _parent_MouseMove;
						_parent.MouseLeave += _parent_MouseLeave;
						_parent.MouseEnter += _parent_MouseEnter;
						_parent.Layout += _parent_Layout;
						_parent.Invalidated += _parent_Invalidated;
						_parent.OnViewChanged += _parent_OnViewChanged;
						_parent.MouseWheel += _parent_MouseWheel;
						_parent.MouseDoubleClick += _parent_MouseDoubleClick;
						_parent.AddItem(this);
					}
				}
			}
		}

		public WirelessUsbRemoteRadio RemoteDevice {
			get {
				return _remoteDevice;
			}
			// Switching devices moves both subscriptions and adopts the new radio's underlying USB
			// device. Assigning null unsubscribes but keeps the underlying device, which Dispose
			// clears on its own.
			private set {
				if(_remoteDevice != value) {
					if(_remoteDevice != null) {
						_remoteDevice.OnCachedPropertyUpdate -= _remoteDevice_OnCachedPropertyUpdate;
						_remoteDevice.Disposed -= _remoteDevice_Disposed;
					}
					_remoteDevice = value;
					if(_remoteDevice != null) {
						_remoteDevice.OnCachedPropertyUpdate += _remoteDevice_OnCachedPropertyUpdate;
						_remoteDevice.Disposed += _remoteDevice_Disposed;
						UnderlyingUsbDevice = _remoteDevice.UnderlyingUsbDevice;
					}
				}
			} 
		}

		private UsbDevice UnderlyingUsbDevice {
			get {
				return _underlyingDevice;
			}
			// The attached-device list is hooked before its current contents are walked, so
			// devices added later arrive through DownstreamDevices_ListUpdated. A device seen both
			// ways is kept once, because AddUsbDevice checks Contains.
			set {
				if(_underlyingDevice != value) {
					if(_underlyingDevice != null) {
						_underlyingDevice.OnCachedPropertyUpdate -= UnderlyingUsbDevice_OnCachedPropertyUpdate;
						if(_underlyingDevice.AttachedDevices != null) {
							_underlyingDevice.AttachedDevices.ListUpdated -= DownstreamDevices_ListUpdated;
						}
					}
					_underlyingDevice = value;
					if(_underlyingDevice != null) {
						_underlyingDevice.OnCachedPropertyUpdate += UnderlyingUsbDevice_OnCachedPropertyUpdate;
						_underlyingDevice.AttachedDevices.ListUpdated += DownstreamDevices_ListUpdated;
						foreach(var device in _underlyingDevice.AttachedDevices.SafeList) {
							AddUsbDevice(device);
						}
					}
				}
			}
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Computes the fade alpha from LastSeen. If reading it throws, alpha stays 1. Only a
		/// change in alpha rebuilds the ImageAttributes and repaints the tile, so repeated calls
		/// with the same value cost nothing.
		/// </summary>
		internal void UpdateImageTransparency() {
			float alpha = 1f;
			try {
				if(_lastConState == WirelessProtocolConnectionState.Disconnected) {
					DateTime lastSeen = _remoteDevice.LastSeen;
					// Fade for a Disconnected (connectable) device: alpha = (40 - seconds since LastSeen) / 30,
					// clamped to [0.1, 1]. For example, 10 s ago gives 1.0, 25 s gives 0.5, and 37
					// s or more gives 0.1. All other states stay fully opaque.
					alpha = (float)((40 - DateTime.Now.Subtract(lastSeen).TotalSeconds) / 30);
					if(alpha > 1f) {
						alpha = 1f;
					} else if(alpha < 0.1f) {
						alpha = 0.1f;
					}
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			}
			try {
				if(_lastAlpha != alpha) {
					_lastAlpha = alpha;
					// Identity colour matrix except entry [3][3], which multiplies every pixel's
					// alpha by the fade value. For example, 0.5 makes the composited tile half
					// transparent.
					float[][] ptsArray ={ new float[] {1, 0, 0, 0, 0},
                                          new float[] {0, 1, 0, 0, 0},
                                          new float[] {0, 0, 1, 0, 0},
                                          new float[] {0, 0, 0, alpha, 0},
                                          new float[] {0, 0, 0, 0, 1}};
					// A fresh ImageAttributes replaces the old one rather than being modified, so
					// a paint already holding the previous instance keeps a consistent matrix.
					ColorMatrix clrMatrix = new ColorMatrix(ptsArray);
					_imgAttributes = new ImageAttributes();
					_imgAttributes.SetColorMatrix(
						clrMatrix,
						ColorMatrixFlag.Default,
						ColorAdjustType.Bitmap);
					InvalidateThis();
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			}
		}
		
		/// <summary>
		/// The initial check state mirrors the Automatic security status, and later changes are
		/// re-synced in UpdateRemoteDeviceProperties. UpdateBounds positions the box before it
		/// joins the parent's Controls. BringToFront puts it above the list's other child controls.
		/// </summary>
		private void CreateCheckboxControl() {
			bool lockWasTaken = false;
			try {
				// Monitor.Enter with the ref flag lets the finally block release the lock only if
				// it was actually taken.
				Monitor.Enter(_createDestroyObjLock, ref lockWasTaken);
				if(_checkbox == null) {
					_checkbox = new CustomCheckbox();
					_checkbox.Checked = _lastSecurityState == RemoteConnectionSecurityStatus.Automatic ? true : false;
					_checkbox.CustomPaint = false;
					_checkbox.TabStop = false;
					_checkbox.CheckChangedRequestEvent += _checkbox_CheckChangedRequestEvent;
					_checkbox.MouseEnter += _checkbox_MouseEnter;
					_checkbox.MouseLeave += _checkbox_MouseLeave;
					// Lays the box out now so its first appearance already has the right location
					// and visibility.
					UpdateBounds(_bounds, true);
					_parent.Controls.Add(_checkbox);
					_checkbox.BringToFront();
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			} finally {
				if(lockWasTaken) {
					Monitor.Exit(_createDestroyObjLock);
				}
			}
		}

		/// <summary>
		/// The fields are copied to locals inside the lock so the unhook, removal and disposal all
		/// act on the same instance. Clearing the hover flag and re-running UpdateMouseOverControl
		/// drops any hint text that was showing for the removed box.
		/// </summary>
		private void DestroyCheckBoxControl() {
			CustomCheckbox checkBox = null;
			DeviceListView parent = null;
			bool lockWasTaken = false;
			try {
				Monitor.Enter(_createDestroyObjLock, ref lockWasTaken);
				checkBox = _checkbox;
				parent = _parent;
				if(checkBox != null) {
					checkBox.CheckChangedRequestEvent -= _checkbox_CheckChangedRequestEvent;
					checkBox.MouseEnter -= _checkbox_MouseEnter;
					checkBox.MouseLeave -= _checkbox_MouseLeave;
					if(parent != null) {
						parent.Controls.Remove(checkBox);
					}
					checkBox.Dispose();
					_checkbox = null;
					_mouseOverCheckBox = false;
					UpdateMouseOverControl();
					// The forced re-layout lets the connect button, if present, take its position
					// without the checkbox.
					UpdateBounds(_bounds, true);
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			} finally {
				if(lockWasTaken) {
					Monitor.Exit(_createDestroyObjLock);
				}
			}
		}

		/// <summary>
		/// Same pattern as DestroyCheckBoxControl: unhook, remove from the parent, dispose, clear
		/// the hover flag, then re-lay out. With no parent, the control is still disposed.
		/// </summary>
		private void DestroyConnectionAlertButton() {
			WiCenterButton connectAlert = null;
			DeviceListView parent = null;
			bool lockWasTaken = false;
			try {
				Monitor.Enter(_createDestroyObjLock, ref lockWasTaken);
				connectAlert = _connectAlert;
				parent = _parent;
				if(connectAlert != null) {
					connectAlert.Click -= _connectAlert_Click;
					connectAlert.MouseEnter -= _connectAlert_MouseEnter;
					connectAlert.MouseLeave -= _connectAlert_MouseLeave;
					if(parent != null) {
						parent.Controls.Remove(connectAlert);
					}
					connectAlert.Dispose();
					_connectAlert = null;
					_mouseOverConnAlert = false;
					UpdateMouseOverControl();
					UpdateBounds(_bounds, true);
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			} finally {
				if(lockWasTaken) {
					Monitor.Exit(_createDestroyObjLock);
				}
			}
		}

		/// <summary>
		/// The button starts visible only if the pointer is already over the tile, and its text
		/// comes from the localised string table. Layout runs before it is added to the parent so
		/// it appears at the right place.
		/// </summary>
		private void CreateConnectionAlertButton() {
			bool lockWasTaken = false;
			try {
				Monitor.Enter(_createDestroyObjLock, ref lockWasTaken);
				if(_connectAlert == null) {
					_connectAlert = new WiCenterButton();
					_connectAlert.SetButtonStyle(WiCenterButtonStyles.AutoSizeButtonHeight, true);
					_connectAlert.SetButtonStyle(WiCenterButtonStyles.AutoSizeButtonWidth, true);
					_connectAlert.Click += _connectAlert_Click;
					_connectAlert.MouseEnter += _connectAlert_MouseEnter;
					_connectAlert.MouseLeave += _connectAlert_MouseLeave;
					_connectAlert.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_Connect);
					_connectAlert.DisplayStyle = WiCenterButtonDisplayStyle.TextAndIcon;
					_connectAlert.ContentAlignment = ContentAlignment.MiddleCenter;
					_connectAlert.Font = Font;
					_connectAlert.TabIndex = 0;
					_connectAlert.Visible = _mouseOver;
					_connectAlert.Enabled = true;
					WiCenterButtonHelper.LoadTemplate(WiCenterButtonTemplate.DialogCustom, _connectAlert);
					UpdateBounds(_bounds, true);
					_parent.Controls.Add(_connectAlert);
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			} finally {
				if(lockWasTaken) {
					Monitor.Exit(_createDestroyObjLock);
				}
			}
		}

		/// <summary>
		/// The caller picks the colour: light green while connecting, red while disconnecting. The
		/// animation is not a child control. DrawDeviceImages paints it, and each AnimUpdate
		/// invalidates the tile to show the next frame.
		/// </summary>
		private void CreateCircleProgressAnimation(Color color) {
			bool lockWasTaken = false;
			try {
				Monitor.Enter(_createDestroyObjLock, ref lockWasTaken);
				if(_circleProgress == null) {
					_circleProgress = new CircleProgressAnim(color);
					_circleProgress.AnimUpdate += _circleProgress_AnimUpdate;
					_circleProgress.Enabled = true;
					UpdateBounds(_bounds, true);
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			} finally {
				if(lockWasTaken) {
					Monitor.Exit(_createDestroyObjLock);
				}
			}
		}

		/// <summary>
		/// Unhooks before disposing so a frame event from a disposed animation cannot reach this
		/// item.
		/// </summary>
		private void DestroyCircleProgressAnimation() {
			bool lockWasTaken = false;
			try {
				Monitor.Enter(_createDestroyObjLock, ref lockWasTaken);
				if(_circleProgress != null) {
					_circleProgress.AnimUpdate -= _circleProgress_AnimUpdate;
					_circleProgress.Dispose();
					_circleProgress = null;
					UpdateBounds(_bounds, true);
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			} finally {
				if(lockWasTaken) {
					Monitor.Exit(_createDestroyObjLock);
				}
			}
		}

		/// <summary>
		/// Both focuses and selects, so the tile is drawn with its selected image.
		/// </summary>
		public void FocusItem() {
			Focused = true;
			Selected = true;
		}

		/// <summary>
		/// Clears focus only. Selection is left as it is.
		/// </summary>
		public void UnFocusItem() {
			Focused = false;
		}
		#endregion

		#region Private Methods

		/// <summary>
		/// Walks the device tree depth-first, hooking each device once. The nested lock on the same
		/// list is taken again on the same thread, which Monitor allows. Every call, including a
		/// duplicate, ends with a refresh, so attaching a hub with three devices below it runs
		/// MasterUpdateMethod four times.
		/// </summary>
		private void AddUsbDevice(UsbDevice usbDevice) {
			try {
				if(_downstreamDevices != null) {
					lock(_downstreamDevices) {
						if(!_downstreamDevices.Contains(usbDevice)) {
							_downstreamDevices.Add(usbDevice);
							usbDevice.Disposed += usbDevice_Disposed;
							usbDevice.OnCachedPropertyUpdate += usbDevice_OnCachedPropertyUpdate;
							usbDevice.AttachedDevices.ListUpdated += DownstreamDevices_ListUpdated;
							foreach(var device in usbDevice.AttachedDevices.SafeList) {
								AddUsbDevice(device);
							}
						}
					}
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			} finally {
				MasterUpdateMethod();
			}
		}

		/// <summary>
		/// Unhooks the device even when it is not in the list, as during Dispose when the list is
		/// already null.
		/// </summary>
		private void RemoveUsbDevice(UsbDevice usbDevice) {
			try {
				if(_downstreamDevices != null) {
					lock(_downstreamDevices) {
						if(_downstreamDevices.Contains(usbDevice)) {
							_downstreamDevices.Remove(usbDevice);
						}
					}
				}
				usbDevice.Disposed -= usbDevice_Disposed;
				usbDevice.OnCachedPropertyUpdate -= usbDevice_OnCachedPropertyUpdate;
				if(usbDevice.AttachedDevices != null) {
					usbDevice.AttachedDevices.ListUpdated -= DownstreamDevices_ListUpdated;
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			} finally {
				MasterUpdateMethod();
			}
		}

		/// <summary>
		/// Counts ready non-hub devices and returns true only when the count changed. For example,
		/// a hub tree holding two ready keyboards and one nested hub counts 2.
		/// </summary>
		private bool UpdateReadyDeviceCount() {
			if(_alreadyDisposed || _disposing) {
				return false;
			}
			int count = 0;
			bool changed = false;
			try {
				if(_downstreamDevices != null) {
					lock(_downstreamDevices) {
						foreach(UsbDevice device in _downstreamDevices) {
							if(!device.IsHub && device.IsReady) {
								count++;
							}
						}
					}
				}
				if(_deviceCount != count) {
					_deviceCount = count;
					changed = true;
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			}
			return changed;
		}

		/// <summary>
		/// Writes and repaints only when the text actually differs, so refreshes that produce the
		/// same strings cause no repaint.
		/// </summary>
		private void UpdateCollumnText(CollumName col, string text) {
			if(SubItems[(int)col].Text != text) {
				SubItems[(int)col].Text = text;
				if(col == CollumName.ConnectionSpecific || col == CollumName.ExtendedConnection) {
					// Records the measured width of the two connection texts, plus a pixel,
					// whenever either one changes.
					_strConTextWidth = TextRenderer.MeasureText(text, Font).Width + 1;
				}
				InvalidateThis();
			}
		}

		/// <summary>
		/// Returns an empty string for a null text or for an ordinal beyond the sub-items present.
		/// </summary>
		private string GetCollumnText(CollumName col) {
			string text = string.Empty;
			int colInt = (int)col;
			if(SubItems.Count > colInt) {
				text = SubItems[colInt].Text;
				if(text == null) {
					text = string.Empty;
				}
			}
			return text;
		}

		/// <summary>
		/// Central refresh reached from the constructor, from every device event and from public
		/// callers. The three updates run as separate checks under _drawLock so each one executes
		/// and painting never sees a half-updated tile. Layout and invalidation follow outside the
		/// lock, and only if something reported a change.
		/// </summary>
		public void MasterUpdateMethod() {
			if(_alreadyDisposed || _disposing) {
				return;
			}
			bool eventUpdate = false;
            try {
                lock (_drawLock) {
                    if (UpdateReadyDeviceCount()) {
                        eventUpdate = true;
                    }
                    if (UpdateRemoteDeviceProperties()) {
                        eventUpdate = true;
                    }
                    if (UpdateDeviceImages()) {
                        eventUpdate = true;
                    }
                }
				if(eventUpdate) {
					UpdateBounds(TileBounds, true);
					InvalidateThis();
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Copies the radio and its USB device to locals, reads every property in one guarded
		/// block, then compares each value with its cached field. If a read throws partway, the
		/// values not yet read keep the defaults set above, such as NotConnected and no errors, and
		/// those defaults are what get compared.
		/// </summary>
		private bool UpdateRemoteDeviceProperties() {
			if(_alreadyDisposed || _disposing || _remoteDevice == null) return false;
			WirelessProtocolConnectionState newConState = WirelessProtocolConnectionState.NotConnected;
			WirelessRadioErrorState newErrorState = WirelessRadioErrorState.None;
			DeviceFamily newFamilyType = DeviceFamily.Unknown;
			WirelessUsbRemoteRadio _remote = _remoteDevice;
			UsbDevice _underlying = _underlyingDevice;
			DateTime connected = DateTime.MinValue;
			bool eventUpdated = false;
			WirelessUsbRemoteRadioError wusbError = WirelessUsbRemoteRadioError.None;
			WirelessUsbConnectionModel conModel = WirelessUsbConnectionModel.SeparateRfAndData;
			bool updateConnectionTextForAnimation = false;
			bool updateConnectionText = false;
			bool forceSortItems = false;
			SignalStrength newSignal = SignalStrength.None;
			DateTime lastSeen = DateTime.MinValue;
			RemoteConnectionSecurityStatus connectionSecurity = (RemoteConnectionSecurityStatus)(-1);
			bool isDefault = false;
			// With a remote device present, this makes the method report a change on every call,
			// so each refresh re-lays out and repaints the tile.
			eventUpdated = true;
			try {
				if(_remote != null) {
					newConState = _remote.ConnectionState;
					newErrorState = _remote.LastError;
					newFamilyType = _remote.FamilyType;
					connectionSecurity = _remote.ConnectionSecurity;
					connected = _remote.LastConnected;
					wusbError = _remote.WirelessUsbError;
					conModel = _remote.ConnectionModel;
					// Example: compound connection with SeparateRfAndData gives true,
					// SharedRfAndData gives false, and no compound connection gives false whatever
					// the model.
					_isDock = _remote.CompoundConnectionInUse ? conModel != WirelessUsbConnectionModel.SharedRfAndData : false;
					newSignal = _remote.Signal;
					lastSeen = _remote.LastSeen;
					isDefault = _remote.IsDefault;
					UnderlyingUsbDevice = _remote.UnderlyingUsbDevice;
					// An unknown family is shown as GenericFamily3, so the family label and
					// grouping always have a concrete value.
					if(newFamilyType == DeviceFamily.Unknown) {
						newFamilyType = DeviceFamily.GenericFamily3;
					}
					UpdateCollumnText(CollumName.DeviceName, _remote.Name);
				}
				if(_underlying != null) {
					_isHub = _underlying.IsHub;
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			}
			if(isDefault != _isDefaultDevice) {
				_isDefaultDevice = isDefault;
				eventUpdated = true;
			}
			// The checkbox is re-synced here, which keeps its tick matching the device after
			// SwitchConnectionSecurity succeeds or fails.
			if(connectionSecurity != _lastSecurityState) {
				_lastSecurityState = connectionSecurity;
				eventUpdated = true;
				if(_checkbox != null) {
					_checkbox.Checked = _lastSecurityState == RemoteConnectionSecurityStatus.Automatic ? true : false;
				}
			}
			if(newFamilyType != _lastFamily) {
				_lastFamily = newFamilyType;
				updateConnectionTextForAnimation = true;
			}
			if(_lastError != newErrorState) {
				_lastError = newErrorState;
				UpdateCollumnText(CollumName.ErrorText, CompactWusbStringsHelper.GetString(_lastError));
			}
			// The setup-required and setup-overdue errors are accepted only when
			// ExtendedErrorReports is supported. Otherwise the cached value keeps its old value
			// and the same comparison repeats on the next refresh.
			if(_lastWusbError != wusbError) {
				bool update = true;
				if(wusbError == WirelessUsbRemoteRadioError.ConnectedSetupRequired ||
					wusbError == WirelessUsbRemoteRadioError.ConnectedSetupOverdue
				) {
					if(!OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.ExtendedErrorReports)) {
						update = false;
					}
				}
				if(update) {
					_lastWusbError = wusbError;
					// A radio error text takes precedence. The USB error text replaces it only
					// while the radio reports no error.
					if(_lastError == WirelessRadioErrorState.None) {
						UpdateCollumnText(CollumName.ErrorText, CompactWusbStringsHelper.GetString(_lastWusbError));
					}
				}
			}
			if(_lastConState != newConState) {
				_lastConState = newConState;
				try {
					// Only Disconnected (connectable) devices get the connect button and are faded via the
					// parent's transparency list. Leaving Disconnected restores full opacity.
					if(_lastConState == WirelessProtocolConnectionState.Disconnected) {
						CreateConnectionAlertButton();
						_parent.AddTransparentItem(this);
					} else {
						DestroyConnectionAlertButton();
						_parent.RemoveTransparentItem(this);
						_lastAlpha = 1f;
					}
	
					// The spinner exists only for the two transition states: green while
					// connecting, red while disconnecting. Any other state removes it.
					if(_lastConState == WirelessProtocolConnectionState.Connecting ||
						_lastConState == WirelessProtocolConnectionState.Disconnecting) {
						CreateCircleProgressAnimation(_lastConState == WirelessProtocolConnectionState.Connecting ? Color.LightGreen : Color.Red);
					} else {
						DestroyCircleProgressAnimation();
					}
				} catch(Exception ex) {
					Logging.Add(ex);
				}
				// A state change can move the tile between groups and changes its sort key, so it
				// triggers regrouping, new connection texts and a re-sort.
				updateConnectionTextForAnimation = true;
				updateConnectionText = true;
				forceSortItems = true;
			}
			if(_lastConnected != connected) {
				_lastConnected = connected;
				forceSortItems = true;
				updateConnectionText = true;
			}
			// The auto-connect checkbox exists only for the SeparateRfAndData model and is removed
			// for any other model.
			if(_lastConModel != conModel) {
				_lastConModel = conModel;
				if(_lastConModel == WirelessUsbConnectionModel.SeparateRfAndData) {
					CreateCheckboxControl();
				} else {
					DestroyCheckBoxControl();
				}
			}
			if(_lastSignal != newSignal) {
				_lastSignal = newSignal;
				// A signal change swaps the icon and re-sorts, since the parent's ordering can
				// depend on signal.
				_ssImg = _parent.GetSignalImage(newSignal);
				eventUpdated = true;
				forceSortItems = true;
			}
			// The device-type line is worded by situation while connected. Example: a connected
			// hub with three ready devices uses the Attached2 format with its family name and 3,
			// and a hub with one device uses Attached1. When not connected, the line shows just
			// the family name.
			if((_lastConState == WirelessProtocolConnectionState.Connected || _lastConState == WirelessProtocolConnectionState.ConnectedInterferenceCheck)) {
				if(_isDock) {
					if(_lastConState == WirelessProtocolConnectionState.Connected) {
						UpdateCollumnText(CollumName.DeviceType, CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.RemoteDevice_Status_Docked, CompactWusbStringsHelper.GetString(_lastFamily)));
					} else {
						UpdateCollumnText(CollumName.DeviceType, String.Format(CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_NotDocked), CompactWusbStringsHelper.GetString(DeviceFamily.Docking)));
					}
				} else if(_isHub) {
					if(_deviceCount == 1) {
						UpdateCollumnText(CollumName.DeviceType, CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.RemoteDevice_Status_Attached1, CompactWusbStringsHelper.GetString(_lastFamily), _deviceCount));
					} else {
						UpdateCollumnText(CollumName.DeviceType, CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.RemoteDevice_Status_Attached2, CompactWusbStringsHelper.GetString(_lastFamily), _deviceCount));
					}
				} else {
					UpdateCollumnText(CollumName.DeviceType, CompactWusbStringsHelper.GetString(_lastFamily));
				}
			} else {
				UpdateCollumnText(CollumName.DeviceType, CompactWusbStringsHelper.GetString(_lastFamily));
			}
			if(updateConnectionText) {
				UpdateConnectionText();
			}
			if(updateConnectionTextForAnimation) {
				_parent.UpdateItemGroups(this);
			}
			if(forceSortItems) {
				ForceParentToSortItems();
			}
			return eventUpdated;
		}

		/// <summary>
		/// Updates three sub-items from the cached state. ConnectionSpecific changes only for the
		/// four states listed, and any other state leaves its previous text. LastConnected must be
		/// set before ExtendedConnection, because the final fallback formats the LastConnected
		/// text.
		/// </summary>
		public void UpdateConnectionText() {
			string str = null;
			try {
				if(_lastConState == WirelessProtocolConnectionState.Connected) {
					UpdateCollumnText(CollumName.ConnectionSpecific, CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_Connected));
				} else if(_lastConState == WirelessProtocolConnectionState.NotConnected) {
					UpdateCollumnText(CollumName.ConnectionSpecific, CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_NotConnected));
				} else if(_lastConState == WirelessProtocolConnectionState.Disconnecting) {
					UpdateCollumnText(CollumName.ConnectionSpecific, CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_Disconnecting));
				} else if(_lastConState == WirelessProtocolConnectionState.Associated) {
					if(OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.DeviceFirmwareUpdate)) {
						UpdateCollumnText(CollumName.ConnectionSpecific, CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_CableConnected));
					} else {
						UpdateCollumnText(CollumName.ConnectionSpecific, CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_NotConnected));
					}
				}

				if(_lastConState == WirelessProtocolConnectionState.NotConnected ||
					_lastConState == WirelessProtocolConnectionState.Associated) {
					// DateTime.MinValue and MaxValue both mean the device was never connected.
					if(_lastConnected == DateTime.MinValue || _lastConnected == DateTime.MaxValue) {
						UpdateCollumnText(CollumName.LastConnected, CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_LastConnected_Never));
					} else {
						// Picks the largest whole unit. Example: 45 minutes shows minutes, 5 hours
						// shows hours, 3 days shows days, and 20 days shows 20 / 7 = 2 weeks.
						// Spans of 14 days or more use weeks.
						TimeSpan span = DateTime.Now.Subtract(_lastConnected);
						if(span.Days == 0 && span.Hours == 0) {
							UpdateCollumnText(CollumName.LastConnected, CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.RemoteDevice_Status_LastConnected_Ago, span.Minutes, CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_LastConnected_Minutes)));
						} else if(span.Days == 0) {
							UpdateCollumnText(CollumName.LastConnected, CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.RemoteDevice_Status_LastConnected_Ago, span.Hours, CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_LastConnected_Hours)));
						} else if(span.Days < 14) {
							UpdateCollumnText(CollumName.LastConnected, CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.RemoteDevice_Status_LastConnected_Ago, span.Days, CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_LastConnected_Days)));
						} else {
							UpdateCollumnText(CollumName.LastConnected, CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.RemoteDevice_Status_LastConnected_Ago, span.Days / 7, CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_LastConnected_Weeks)));
						}
					}
				} else {
					UpdateCollumnText(CollumName.LastConnected, CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_LastConnected_Now));
				}

				if(_lastConState == WirelessProtocolConnectionState.Connected) {
					str = CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_Connected);
				} else if(_lastConState == WirelessProtocolConnectionState.ConnectedInterferenceCheck) {
					str = CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_PartiallyConnected);
				} else if(_lastConState == WirelessProtocolConnectionState.Disconnected) {
					str = CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_Connectable);
				} else if(_lastConState == WirelessProtocolConnectionState.Connecting) {
					str = CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_Connecting);
				} else if(_lastConState == WirelessProtocolConnectionState.Associated && OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.DeviceFirmwareUpdate)) {
					str = CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_CableConnected);
				} else if(_lastConState == WirelessProtocolConnectionState.Disconnecting) {
					str = CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_Disconnecting);
				} else {
					// Reached for NotConnected, and for Associated without the firmware-update
					// feature, so the line reads as a last-connected phrase built from the column
					// above.
					str = CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.RemoteDevice_Status_LastConnected, GetCollumnText(CollumName.LastConnected));
				}
				UpdateCollumnText(CollumName.ExtendedConnection, str);
			} catch(Exception ex) {
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Asks the parent to re-sort. Any exception here is swallowed without logging.
		/// </summary>
		internal void ForceParentToSortItems() {
			try {
				if(_parent != null) {
					_parent.Sort();
				}
			} catch(Exception) {

			}
		}

		/// <summary>
		/// Compares by reference and position. Equal counts with the same item at every index give
		/// true. A count difference or the first mismatch gives false.
		/// </summary>
		public static bool AreListsEqual(ArrayList list1, ListView.ListViewItemCollection list2) {
			bool isEqual = true;
			int i = 0;
			try {
				if(list1.Count != list2.Count) {
					isEqual = false;
				} else {
					foreach(DeviceListViewItem item in list1) {
						if(item != list2[i++]) {
							isEqual = false;
							break;
						}
					}
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			}
			return isEqual;
		}

		/// <summary>
		/// Does work only when the device type changes. A radio without an underlying USB device
		/// counts as Invalid. It takes the normal and hot images plus the ImageIndex used by the
		/// list's other views from the parent, then shrinks the scale factor.
		/// </summary>
		private bool UpdateDeviceImages() {
			UsbDeviceType newType = UsbDeviceType.Invalid;
			bool returnVal = false;
			try {
				if(_remoteDevice != null) {
					if(_underlyingDevice != null) {
						newType = _underlyingDevice.DeviceType;
					} else {
						newType = UsbDeviceType.Invalid;
					}
	
					if(_lastDevtype != newType) {
						_lastDevtype = newType;
	
						_deviceImg = _parent.GetImage(_lastDevtype);
						_deviceImgSelected = _parent.GetHotImage(_lastDevtype);
						this.ImageIndex = _parent.GetImageIndex(_lastDevtype);
	
						int totalHeight = _deviceImg.Height + (2 * 15);
						// Example: a 64-pixel image gives 94 with margins. Against a 75-pixel tile
						// the factor drops to 0.79, since 94 × 0.80 = 75.2 is still too tall, and
						// the image is drawn 50 pixels high.
						while((totalHeight * _imgScaling) > _parent.TileSize.Height) {
							_imgScaling -= 0.01f;
						}
						returnVal = true;
					}
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			}
			return returnVal;
		}

		/// <summary>
		/// Hovering the tile or one of its controls draws a light vertical gradient with a
		/// one-pixel border. Otherwise the tile is filled with the brush made once from BackColor
		/// in the constructor.
		/// </summary>
		private void DrawBackground(Graphics g) {
			try {
				if(_mouseOver || _mouseOverControl) {
					using(LinearGradientBrush brush = new LinearGradientBrush(
						_bounds, Color.FromArgb(249, 253, 255), Color.FromArgb(234, 247, 255), LinearGradientMode.Vertical)) {
						g.FillRectangle(brush, _bounds);
					}
					using(Pen innerBorder = new Pen(Color.FromArgb(218, 242, 252), 1.0f)) {
						g.DrawRectangle(innerBorder, _innerBounds);
					}
				} else {
					g.FillRectangle(_backgroundBrush, _bounds);
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Draws up to three lines: name, connection status and an extra line. The name is skipped
		/// while this item's name is being edited so the editor is not overdrawn. A placeholder
		/// item draws only its Text at a fixed offset.
		/// </summary>
		private void DrawDeviceText(Graphics g) {
			try {
				if(_remoteDevice != null) {
					if(!_parent.IsNameEditing || _parent.NameEditItem != this) {
						StringFormat format = new StringFormat(StringFormatFlags.NoWrap);
						format.Alignment = StringAlignment.Near;
						format.Trimming = StringTrimming.EllipsisCharacter;
						g.DrawString(GetCollumnText(CollumName.DeviceName), Font, Brushes.Black, _nameRect, format);
					}
					// Active or in-progress states show the status in green, and the rest in gray.
					if(_lastConState == WirelessProtocolConnectionState.Connected ||
						_lastConState == WirelessProtocolConnectionState.Disconnecting ||
						_lastConState == WirelessProtocolConnectionState.Disconnected ||
						_lastConState == WirelessProtocolConnectionState.Connecting ||
						(_lastConState == WirelessProtocolConnectionState.Associated && OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.DeviceFirmwareUpdate))) {
						g.DrawString(GetCollumnText(CollumName.ExtendedConnection), Font, Brushes.Green, _statusRect);
					} else {
						g.DrawString(GetCollumnText(CollumName.ExtendedConnection), Font, Brushes.Gray, _statusRect);
					}

					// While a control is hovered, the third line explains that control. Otherwise
					// it shows the error text in bold red, or the device-type text in gray.
					if(_mouseOverControl) {
						if(_mouseOverCheckBox) {
							if(_lastConModel == WirelessUsbConnectionModel.SharedRfAndData) {
								g.DrawString(CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_SharedDevice), Font, Brushes.Black, _addTextRect);
							} else if(_lastSecurityState == RemoteConnectionSecurityStatus.Automatic) {
								g.DrawString(CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_AutoConnectionEnabled), Font, Brushes.Black, _addTextRect);
							} else {
								g.DrawString(CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_AutoConnectionDisabled), Font, Brushes.Black, _addTextRect);
							}
						} else if(_connectAlert != null && _connectAlert.MouseOver) {
							g.DrawString(CompactWusbStringsHelper.GetString(CompactWusbStrings.RemoteDevice_Status_ConnectToMe), Font, Brushes.Black, _addTextRect);
						}
					} else {
						if(_lastWusbError != WirelessUsbRemoteRadioError.None ||
							_lastError != WirelessRadioErrorState.None) {
							g.DrawString(GetCollumnText(CollumName.ErrorText), _boldFont, Brushes.Red, _addTextRect);
						} else {
							g.DrawString(GetCollumnText(CollumName.DeviceType), Font, Brushes.Gray, _addTextRect);
						}
					}
				} else {
					g.DrawString(Text, Font, Brushes.Black, new Rectangle(_bounds.X + 75, _bounds.Y + 28, _bounds.Width - 100, 30));
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Paints in layers, later ones over earlier ones: device image, selected overlay,
		/// signal/none/cable icon at the top right, then spinner or limited-connect overlay, error
		/// badge at the image's lower right, and the default star.
		/// </summary>
		private void DrawDeviceImages(Graphics g, ListViewItemStates state) {
			Point signalConnectPos = Point.Empty;
			Point testErrPos = Point.Empty;
			try {
				if(_remoteDevice != null) {
					if(_deviceImg != null) {
						_deviceImg.DrawImage(g, _imgDestRect);
					}
					if(Selected && _deviceImgSelected != null) {
						_deviceImgSelected.DrawImage(g, _imgDestRect);
					}
					signalConnectPos = new Point(_bounds.Right - 60, (_bounds.Top + 18));
					if(_lastConState == WirelessProtocolConnectionState.Connected ||
						_lastConState == WirelessProtocolConnectionState.Disconnected ||
						_lastConState == WirelessProtocolConnectionState.Connecting ||
						_lastConState == WirelessProtocolConnectionState.ConnectedInterferenceCheck
					) {
						if(_ssImg != null) {
							_ssImg.DrawImage(g, signalConnectPos);
						}
					} else if(_lastConState == WirelessProtocolConnectionState.NotConnected) {
						if(_parent != null) {
							ImageLease lease = _parent.SignalNone;
							if(lease != null) {
								lease.DrawImage(g, signalConnectPos);
							}
						}
					} else if(_lastConState == WirelessProtocolConnectionState.Associated &&
						OptionalFeatureHeler.IsFeatureSupported(OptionalFeatures.DeviceFirmwareUpdate
					)) {
						_parent.UsbCableImageLease.DrawImage(g, signalConnectPos);
					}
					// The spinner and the limited-connect overlay never show for a Disconnected
					// device, whose fade already marks it.
					if(_lastConState != WirelessProtocolConnectionState.Disconnected) {
						if(_lastConState == WirelessProtocolConnectionState.Connecting ||
							_lastConState == WirelessProtocolConnectionState.Disconnecting) {
							if(_circleProgress != null) {
								_circleProgress.PaintThis(g, new Rectangle(_bounds.X + 65, _bounds.Bottom - 35, 32, 32));
							}
						} else if(_lastConState == WirelessProtocolConnectionState.ConnectedInterferenceCheck) {
							_parent.LimitedConnectImageLease.DrawImage(g, _imgDestRect);
						}
					}

					if(_lastError != WirelessRadioErrorState.None || _lastWusbError != WirelessUsbRemoteRadioError.None) {
						testErrPos = new Point(_imgDestRect.Right - 30, _imgDestRect.Bottom - 27);
						_parent.ErrorImageLease.DrawImage(g, testErrPos);
					}

					if(_isDefaultDevice) {
						_parent.StarImageLease.DrawImage(g, new Point(_bounds.X + 80, _bounds.Top + DeviceImageHeightOffset));
					}
				} else {
					if(_deviceImg != null) {
						_deviceImg.DrawImage(g, new Point(_bounds.X + 30, _bounds.Y + 20));
					}
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Public entry that recomputes only when the bounds or the parent's client area changed.
		/// </summary>
		public void UpdateBounds(Rectangle bounds) {
			UpdateBounds(bounds, false);
		}

		/// <summary>
		/// Derives every cached rectangle from the tile bounds. Example: bounds (0,0,300,75) with a
		/// 50-pixel image give an image rect at (5,15) ending at x 55, and a name rect starting at
		/// x 60 that is 300 − 130 = 170 wide. With a 14-pixel line, the name sits at y 18, the
		/// status at 32 and the extra line at 46. Without a parent the ClientRectangle read throws,
		/// the exception is logged and the layout is left as it was.
		/// </summary>
		private void UpdateBounds(Rectangle bounds, bool forceUpdate) {
			try {
				Rectangle parentBounds = _parent.ClientRectangle;
				// Work is skipped unless forced or either the tile's bounds or the parent's client
				// area changed.
				if(forceUpdate || _bounds != bounds || _lastParentBounds != parentBounds) {
					_bounds = bounds;
					_lastParentBounds = parentBounds;
					_innerBounds = new Rectangle(bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
	
					if(_deviceImg != null) {
						_imgDestRect = new Rectangle(bounds.Location.X + 5, bounds.Location.Y + 15, (int)(_deviceImg.Width * _imgScaling), (int)(_deviceImg.Height * _imgScaling));
					}
	
					_textStartY = (int)(bounds.Y + (bounds.Height / 2) - (LinesOfText * _textHeight));
					_nameRect = new RectangleF((float)(_imgDestRect.Right + 5), (float)_textStartY, bounds.Width - (_imgDestRect.Right + 5 + 70), 15);
					_statusRect = new RectangleF(_nameRect.X, _nameRect.Y + (_textHeight), _nameRect.Width, _nameRect.Height);
					_addTextRect = new RectangleF(_nameRect.X, _nameRect.Y + (_textHeight * 2), _nameRect.Width, _nameRect.Height + 12);
	
					if(!bounds.IsEmpty && parentBounds.IntersectsWith(bounds)) {
						// The connect button and checkbox are never shown together; while the
						// button exists the checkbox is hidden and disabled. Both are hidden when
						// the tile is empty or does not intersect the parent's client area.
						if(_connectAlert != null) {
							_connectAlert.Visible = _mouseOver;
							if(_checkbox != null) {
								_checkbox.Visible = false;
								_checkbox.Enabled = false;
							}
							// The button is right-aligned 5 pixels from the tile edge, on the same
							// row as the signal icon.
							_connectAlert.Location = new Point(_bounds.Right - _connectAlert.Width - 5, (_bounds.Top + 18));
						} else if(_checkbox != null) {
							_checkbox.Visible = true;
							_checkbox.Enabled = true;
							// The checkbox is vertically centred against the tile's left edge.
							_checkbox.Location = new Point(bounds.X + 5, bounds.Y + ((bounds.Height - _checkbox.Height) / 2));
						}
					} else {
						if(_checkbox != null) {
							_checkbox.Visible = false;
						}
						if(_connectAlert != null) {
							_connectAlert.Visible = false;
						}
					}
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// The rectangle where the name text is drawn, as computed by the last layout.
		/// </summary>
		public RectangleF NameRect {
			get { return _nameRect; }
		}

		/// <summary>
		/// True whenever the button exists, whether or not it is currently visible.
		/// </summary>
		public bool ConnectButtonVisible {
			get {
				return _connectAlert != null;
			}
		}

		/// <summary>
		/// Repaints only this tile's cached rectangle, and only when the parent draws its items
		/// itself.
		/// </summary>
		private void InvalidateThis() {
			try {
				if(_parent != null && _parent.OwnerDraw) {
					_parent.Invalidate(_bounds);
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			}
		}
		#endregion

		#region Event Handlers

		/// <summary>
		/// Hides and disables the button before connecting so it cannot be clicked twice. A false
		/// result from ConnectDevice restores it. Once the state leaves Disconnected, the next
		/// refresh destroys the button.
		/// </summary>
		private void _connectAlert_Click(object sender, EventArgs e) {
			if(_alreadyDisposed || _disposing) {
				return;
			}
			var btn = _connectAlert;
			try {
				btn.Enabled = false;
				btn.Visible = false;
				if(!DeviceHelper.ConnectDevice(_remoteDevice)) {
					btn.Enabled = true;
					btn.Visible = true;
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			}
		}

		private void _checkbox_CheckChangedRequestEvent(object sender, EventArgs e) {
			if(_alreadyDisposed || _disposing) {
				return;
			}
			try {
				// Holding Ctrl during the click passes true to SwitchConnectionSecurity.
				DeviceHelper.SwitchConnectionSecurity(_remoteDevice, Control.ModifierKeys == Keys.Control);
			} catch(Exception ex) {
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Combines the two control hover flags and repaints only when the combined value flips.
		/// </summary>
		private void UpdateMouseOverControl() {
			if(_alreadyDisposed || _disposing) {
				return;
			}
			bool newMouseOverCont = false;
			try {
				newMouseOverCont = _mouseOverCheckBox || _mouseOverConnAlert;
				if(_mouseOverControl != newMouseOverCont) {
					_mouseOverControl = newMouseOverCont;
					InvalidateThis();
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Synthesises a DrawItem event with the live Bounds and the default state and sends it
		/// through the normal paint path. That path still does nothing outside Tile view.
		/// </summary>
		public void DrawItem(Graphics g) {
			listView_DrawItem(Parent, new DrawListViewItemEventArgs(g, this, Bounds, Index, ListViewItemStates.Default));
		}

		/// <summary>
		/// Every item subscribes to the same parent DrawItem event, so each one ignores events for
		/// other items. Layout is refreshed from the event's location before painting.
		/// </summary>
		private void listView_DrawItem(object sender, DrawListViewItemEventArgs e) {
			if(_alreadyDisposed || _disposing || e.Item != this) {
				return;
			}
			if(_parent == null || _parent.View != View.Tile) {
				return;
			}
			// The tile is drawn where the list places it now.
			UpdateBounds(new Rectangle(e.Bounds.Location, _parent.TileSize));
			Bitmap img = null;
			Graphics g = e.Graphics;
			float alpha = _lastAlpha;
			try {
				lock(_drawLock) {
					if(_bounds.IsEmpty) {
						return;
					}
					// Below full opacity the tile is painted into a bitmap of its own size. The
					// transform shifts coordinates so the drawing code needs no changes. The
					// bitmap is then blended onto the list through _imgAttributes.
					if(alpha < 1f) {
						img = new Bitmap(_bounds.Width, _bounds.Height);
						g = Graphics.FromImage(img);
						g.TranslateTransform(-_bounds.X, -_bounds.Y);
					}
					// Turns off the default WinForms drawing so only this item's painting appears.
					e.DrawDefault = false;
					g.CompositingQuality = CompositingQuality.GammaCorrected;
					DrawBackground(g);
					DrawDeviceImages(g, e.State);
					DrawDeviceText(g);
					if(g != e.Graphics) {
						e.Graphics.DrawImage(img, _bounds, 0, 0, _bounds.Width, _bounds.Height, GraphicsUnit.Pixel, _imgAttributes);
					}
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			} finally {
				// The bitmap and its Graphics exist only in the faded case and are released here
				// even when painting throws.
				if(img != null) {
					img.Dispose();
					g.Dispose();
				}
			}
		}

		private void _circleProgress_AnimUpdate(object sender, EventArgs e) {
			if(_alreadyDisposed || _disposing) {
				return;
			}
			InvalidateThis();
		}

		/// <summary>
		/// Scrolling moves the tile, so it is repainted at its new place.
		/// </summary>
		private void _parent_MouseWheel(object sender, MouseEventArgs e) {
			if(_alreadyDisposed || _disposing) {
				return;
			}
			InvalidateThis();
		}

		/// <summary>
		/// A view change can switch image lists, so the ImageIndex for the current device type is
		/// applied again.
		/// </summary>
		private void _parent_OnViewChanged(object sender, EventArgs e) {
			if(_alreadyDisposed || _disposing) {
				return;
			}
			try {
				this.ImageIndex = _parent.GetImageIndex(_lastDevtype);
			} catch(Exception ex) {
				Logging.Add(ex);
			}
		}

		private void _parent_Invalidated(object sender, InvalidateEventArgs e) {
			if(_alreadyDisposed || _disposing) {
				return;
			}
		}

		private void _parent_Layout(object sender, LayoutEventArgs e) {
			if(_alreadyDisposed || _disposing) {
				return;
			}
		}

		/// <summary>
		/// Fires for every item on the same list, so each marks itself hovered and shows its
		/// connect button, enabled according to CanPerformQuickLink. The next MouseMove narrows
		/// this to the tile under the pointer.
		/// </summary>
		private void _parent_MouseEnter(object sender, EventArgs e) {
			if(_alreadyDisposed || _disposing) {
				return;
			}
			try {
				if(!_mouseOver) {
					_mouseOver = true;
					if(_connectAlert != null) {
						_connectAlert.Visible = true;
						_connectAlert.Enabled = DeviceHelper.CanPerformQuickLink();
					}
					InvalidateThis();
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Clears both hover flags when the pointer leaves the list, repainting only if either was
		/// set.
		/// </summary>
		private void _parent_MouseLeave(object sender, EventArgs e) {
			if(_alreadyDisposed || _disposing) {
				return;
			}
			bool invalidateNeeded = false;
			try {
				if(_mouseOver) {
					_mouseOver = false;
					invalidateNeeded = true;
				}
				if(_mouseOverControl) {
					_mouseOverControl = false;
					invalidateNeeded = true;
				}
				if(invalidateNeeded) {
					InvalidateThis();
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Hit-tests the pointer against the cached tile rectangle. Only a change in hover state
		/// toggles the connect button and repaints.
		/// </summary>
		private void _parent_MouseMove(object sender, MouseEventArgs e) {
			if(_alreadyDisposed || _disposing) {
				return;
			}
			try {
				bool newMouseOver = _bounds.Contains(e.Location);
				if(_mouseOver != newMouseOver) {
					_mouseOver = newMouseOver;
					if(_connectAlert != null) {
						_connectAlert.Visible = newMouseOver;
					}
					InvalidateThis();
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Every item receives the list's double-click. Only the hovered one toggles its
		/// connection, and a placeholder item ignores it.
		/// </summary>
		private void _parent_MouseDoubleClick(object sender, MouseEventArgs e) {
			if(_remoteDevice == null) {
				return;
			}
			try {
				if(_mouseOver) {
					DeviceHelper.SwitchConnectionState(_remoteDevice);
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// The radio may be disposed on another thread. The call is then marshalled to the list's
		/// UI thread with Invoke before the item disposes itself. With no parent, nothing happens.
		/// </summary>
		private void _remoteDevice_Disposed(object sender, EventArgs e) {
			if(_alreadyDisposed || _disposing) {
				return;
			}
			try {
				if(_parent != null) {
					if(!_parent.InvokeRequired) {
						Dispose();
					} else {
						_parent.Invoke(new EventHandler(_remoteDevice_Disposed), new[] { sender, e });
					}
				}
			} catch(Exception ex) {
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// A downstream property change, such as IsReady, can alter the ready count, so it triggers
		/// a full refresh.
		/// </summary>
		private void usbDevice_OnCachedPropertyUpdate(object sender, PropertyUpdateEventArgs e) {
			if(_alreadyDisposed || _disposing) {
				return;
			}
			MasterUpdateMethod();
		}

		private void usbDevice_Disposed(object sender, EventArgs e) {
			if(_alreadyDisposed || _disposing) {
				return;
			}
			RemoveUsbDevice(sender as UsbDevice);
		}
		
        /// <summary>
        /// Shared by the underlying device and every downstream device's attached list. Only adds
        /// and removals are handled, and failures log just the message text.
        /// </summary>
        private void DownstreamDevices_ListUpdated(object sender, ReplicatedList<UsbDevice>.ReplicatedListUpdatedEventArgs e) {
			if(_alreadyDisposed || _disposing) {
				return;
			}
            try {
                if (e.ListUpdate == ReplicatedListUpdateEnum.ItemAdded) {
                    AddUsbDevice(e.Item);
                } else if (e.ListUpdate == ReplicatedListUpdateEnum.ItemRemoved) {
                    RemoveUsbDevice(e.Item);
                }
            } catch (Exception ex) {
                Logging.Add(ex.Message, MessageLevel.Error);
            }
        }

        /// <summary>
        /// Changes on the underlying USB device, such as its type or hub status, reach the tile
        /// through this refresh.
        /// </summary>
        private void UnderlyingUsbDevice_OnCachedPropertyUpdate(object sender, PropertyUpdateEventArgs e) {
			if(_alreadyDisposed || _disposing) {
				return;
			}
			try {
				MasterUpdateMethod();
			} catch(Exception ex) {
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Any cached property change on the radio runs the full refresh, which compares and
		/// updates only what differs.
		/// </summary>
		private void _remoteDevice_OnCachedPropertyUpdate(object sender, PropertyUpdateEventArgs e) {
			if(_alreadyDisposed || _disposing) {
				return;
			}
			try {
				MasterUpdateMethod();
			} catch(Exception ex) {
				Logging.Add(ex);
			}
		}
		
		/// <summary>
		/// The checkbox hover flag feeds UpdateMouseOverControl, which switches the third text line
		/// to the auto-connect hint.
		/// </summary>
		private void _checkbox_MouseLeave(object sender, EventArgs e) {
			_mouseOverCheckBox = false;
			UpdateMouseOverControl();
		}

		private void _checkbox_MouseEnter(object sender, EventArgs e) {
			_mouseOverCheckBox = true;
			UpdateMouseOverControl();
		}

		/// <summary>
		/// The connect-button hover flag works the same way and selects the connect hint text.
		/// </summary>
		private void _connectAlert_MouseLeave(object sender, EventArgs e) {
			_mouseOverConnAlert = false;
			UpdateMouseOverControl();
		}

		private void _connectAlert_MouseEnter(object sender, EventArgs e) {
			_mouseOverConnAlert = true;
			UpdateMouseOverControl();
		}
        #endregion
	}

}
