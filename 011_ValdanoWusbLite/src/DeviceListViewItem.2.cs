/*
 * Paints one remote radio as a selectable row in a device list, showing a monitor image, signal
 * and error badges, a name line, and a second line with either the friendly name or error text.
 * The item subscribes to the radio's cached-property updates and its Disposed event. Updates reach
 * MasterUpdateMethod on the UI thread, which copies the radio's state into cached fields and
 * column strings, asks the parent to regroup and re-sort, then recomputes layout and repaints.
 * While the radio is Connectable, a one-second timer fades the row by drawing it into an offscreen
 * bitmap with an alpha colour matrix. Renaming overlays a temporary TextBox on the name rectangle
 * and commits it on Enter, on focus loss or on left mouse-up.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Wireless.Core;
using Valdano.Utility.Log;
using System.Threading;
using System.Drawing.Drawing2D;
using Valdano.Replication;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Controls;
using Valdano.Utility.ResourceManagement;
using System.Drawing.Imaging;

namespace Valdano.WusbLite {
    public class DeviceListViewItem : Control {
        /// <summary>
        /// Multiplier on _textHeight used to centre the text block vertically. With height 57 and
        /// _textHeight 14, the start is 57/2 = 28 (integer division) minus 18.9, which gives 9.
        /// </summary>
        const float LinesOfText = 1.35f;
        public const int DefaultHeight = 57;
        /// <summary>
        /// Pixel offsets from the client rectangle. The device image is drawn at (X+32, Y+6), and
        /// the name text starts 60 + 5 pixels to the right of that point.
        /// </summary>
        const int DeviceImageHeightOffset = 6;
        const int DeviceImageWidthOffset = 32;
        const int TextAfterImageOffset = 5;
        /// <summary>
        /// _alreadyDisposed is set only at the end of a successful teardown. _disposing is set at
        /// its start, so callbacks raised during teardown return early.
        /// </summary>
        bool _alreadyDisposed;
        bool _disposing;
        /// <summary>
        /// Backing field for the hiding Parent property below. It records the owning list view,
        /// which supplies fonts, images, grouping and sorting; it is not the WinForms parent.
        /// </summary>
        DeviceListView _parent;

        /// <summary>
        /// Keys into _strings. ErrorText holds whichever error message was written last, whether it
        /// came from the radio error or the wusb error.
        /// </summary>
        enum CollumName:int {
            Name = 0,
            FriendlyName = 1,
            DefaultName = 2,
            ErrorText = 5
        }

        /// <summary>
        /// Cached copy of remote.IsDefault. It selects the favourite monitor image and the
        /// no-signal overlay for an idle default device.
        /// </summary>
        bool _isDefaultDevice;
        /// <summary>
        /// MasterUpdateMethod and OnPaint both take _transparentResourceLock first and this lock
        /// second, so the two paths acquire them in the same order.
        /// </summary>
        object _drawLock = new object();
        WirelessUsbRemoteRadio _remoteDevice;
        /// <summary>
        /// Exists only while the radio is Connectable; each tick recomputes the fade.
        /// </summary>
        System.Windows.Forms.Timer _transparentTimer;

        /// <summary>
        /// Set on mouse enter or move and cleared on leave; it drives the hover gradient in
        /// DrawBackground.
        /// </summary>
        bool _mouseOver;

        /// <summary>
        /// y-coordinate of where device name text begins
        /// </summary>
        int _textStartY;
        /// <summary>
        /// Client rectangle from the last layout. OnPaint draws nothing while it is empty, and the
        /// offscreen bitmap is sized from it.
        /// </summary>
        Rectangle _lastBounds = Rectangle.Empty;
        /// <summary>
        /// Height of "A" in the control font plus one pixel, measured once in the constructor; it
        /// drives every text rectangle.
        /// </summary>
        int _textHeight;
        /// <summary>
        /// Owned by this item and disposed in Dispose; used for the red error line.
        /// </summary>
        Font _boldFont;
        bool _selected;

        /// <summary>
        /// Runs the teardown once; both flags make later or re-entrant calls return before any
        /// work. OnDisposed is raised first, while the item is still intact. Setting RemoteDevice
        /// to null unsubscribes from the radio. Setting Group to null removes the item from its
        /// group. Setting Selected to false happens before OnSelectedChanged is cleared, so
        /// subscribers see the final change. base.Dispose still runs if the teardown throws,
        /// because the catch only logs.
        /// </summary>
        protected override void Dispose(bool isDisposing) {
            if (_alreadyDisposed || _disposing) {
                return;
            }
            try {
                if (isDisposing) {
                    _disposing = true;
                    try {
                        // Listener exceptions are logged so the rest of the teardown still runs.
                        if (OnDisposed != null) OnDisposed(this, EventArgs.Empty);
                    } catch (Exception ex) {
                        Logging.Add(ex);
                    }
                    DestroyCircleProgressAnimation();
                    DestroyConnectionAlertButton();
                    // The private setter detaches both radio handlers, so later property updates
                    // no longer reach this item.
                    RemoteDevice = null;
                    Parent = null;
                    // Calls RemoveItem on the old group with false, since no new group follows.
                    Group = null;
                    Selected = false;
                    OnSelectedChanged = null;
                    OnDisposed = null;
                    if (_boldFont != null) _boldFont.Dispose();
                    _boldFont = null;
                    if (_transparentTimer != null) {
                        _transparentTimer.Dispose();
                    }
                    _transparentTimer = null;
                    // From here on DeviceName returns "Unknown", because _strings is null.
                    _drawLock = null;
                    _strings = null;
                    _alreadyDisposed = true;
                }
            } catch (Exception e) {
                Logging.Add(e);
            }
            base.Dispose(isDisposing);
        }

        public event EventHandler OnSelectedChanged;
        public event EventHandler OnDisposed;

        /// <summary>
        /// Guards creation and removal of the rename TextBox (_tb).
        /// </summary>
        object _textboxLock = new object();

        /// <summary>
        /// Gets the name of the device.
        /// </summary>
        /// <value>The name of the device.</value>
        public string DeviceName {
            // Returns the Name column. The result is an empty string if the name was never set,
            // and "Unknown" once Dispose has cleared _strings.
            get {
                if (_strings != null)
                    return GetCollumnText(CollumName.Name);
                else
                    return "Unknown";
            }
        }

        /// <summary>
        /// One pixel smaller than the client rectangle in width and height, because GDI+
        /// DrawRectangle covers width+1 by height+1 pixels and the border would otherwise fall
        /// outside the control.
        /// </summary>
        Rectangle _innerBounds = Rectangle.Empty;

        DeviceListViewGroup _group;
        /// <summary>
        /// Moves the item between groups; assigning the current group does nothing. The old group
        /// is told whether a new group follows (value != null). Focus is read before removal and
        /// restored after the item joins the new group.
        /// </summary>
        public DeviceListViewGroup Group {
            get { return _group; }
            set {
                if (_group != value) {
                    bool hadFocus = false;
                    if (_group != null) {
                        hadFocus = Focused;
                        _group.RemoveItem(this, (value != null));
                    }
                    _group = value;
                    if (value != null) {
                        value.AddItem(this);
                        if (hadFocus) Focus();
                    }
                }
            }
        }

        /// <summary>
        /// Returns whether this item is in a state that can be connected to (i.e. Connectable or Connecting)
        /// </summary>
        public bool IsConnectableOrConnecting {
            // Reads the cached _lastConState, not the live radio. The initial -1 sentinel
            // therefore yields false until the first update.
            get {
                return _lastConState == WirelessProtocolConnectionState.Connectable ||
                    _lastConState == WirelessProtocolConnectionState.Connecting;
            }
        }

        /// <summary>
        /// Gets the last connection state assigned to this device.
        /// </summary>
        /// <value>The state of the last connection.</value>
        public WirelessProtocolConnectionState LastConnectionState {
            get { return _lastConState; }
        }

        /// <summary>
        /// Hides Control.Parent, so assigning it only stores the list view. CalculateLayout reads
        /// _parent.Bounds, so this must be set before layout runs.
        /// </summary>
        public new DeviceListView Parent {
            get {
                return _parent;
            }
            set {
                if (_parent != value) {
                    _parent = value;
                }
            }
        }

        /// <summary>
        /// Both arguments are required. The styles give double-buffered user painting with full
        /// repaint on resize, and make the item focusable. Parent, the text metrics, the fonts and
        /// the radio are all in place before Size is assigned. The resulting bounds change reaches
        /// CalculateLayout, which reads _parent.
        /// </summary>
        public DeviceListViewItem(DeviceListView listView, WirelessUsbRemoteRadio remoteDevice, Size size) {
            if (listView == null) throw new ArgumentNullException("listView");
            if (remoteDevice == null) throw new ArgumentNullException("remoteDevice");

            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.ContainerControl, false);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.Selectable, true);

            Parent = listView;

            // Measured with the control font at construction. Later font changes do not update it.
            _textHeight = TextRenderer.MeasureText("A", this.Font).Height + 1;
            _boldFont = new Font(QuavilorConstants.CommonFontName, 8.25f, FontStyle.Bold);
            // Long names are cut with an ellipsis to fit _nameRect.
            _nameSf = new StringFormat(StringFormatFlags.FitBlackBox);
            _nameSf.Trimming = StringTrimming.EllipsisCharacter;

            // Fallback label that GetPrimaryText shows when Name equals FriendlyName.
            UpdateCollumnText(CollumName.DefaultName, CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_Group_Monitor));

            // Subscribes to the radio. The cached state fields stay at their -1 sentinels until
            // the first MasterUpdateMethod.
            RemoteDevice = remoteDevice;

            this.Size = size;
        }
        
        /// <summary>
        /// The private setter swaps event subscriptions: it detaches from the old radio before
        /// storing the new one, so only the current radio notifies this item. Assigning the same
        /// instance does nothing, which avoids subscribing twice.
        /// </summary>
        public Valdano.Wireless.API.Ultrawideband.WirelessUSB.WirelessUsbRemoteRadio RemoteDevice {
            get {
                return _remoteDevice;
            }
            private set {
                if (_remoteDevice != value) {
                    if (_remoteDevice != null) {
                        _remoteDevice.OnCachedPropertyUpdate -= new EventHandler<PropertyUpdateEventArgs>(_remoteDevice_OnCachedPropertyUpdate);
                        _remoteDevice.Disposed -= new EventHandler(_remoteDevice_Disposed);
                    }
                    _remoteDevice = value;
                    if (_remoteDevice != null) {
                        _remoteDevice.OnCachedPropertyUpdate += new EventHandler<PropertyUpdateEventArgs>(_remoteDevice_OnCachedPropertyUpdate);
                        _remoteDevice.Disposed += new EventHandler(_remoteDevice_Disposed);
                    }
                }
            }
        }

        /// <summary>
        /// Together with _lastBounds, this forms the key that decides whether CalculateLayout
        /// recomputes.
        /// </summary>
        Rectangle _lastParentBounds;

        /// <summary>
        /// Commits an open rename and does nothing when no TextBox exists, so the later calls from
        /// Enter, LostFocus and mouse-up have no effect after the first. The handlers are detached
        /// before Focus() and removal, so the TextBox losing focus does not re-enter this method.
        /// Focus() moves input back to the row.
        /// </summary>
        public void EndNameEdit() {
            string newName = null;
            try {
                lock (_textboxLock) {
                    if (_tb != null) {
                        newName = _tb.Text;
                        _tb.KeyPress -= new KeyPressEventHandler(_tb_KeyPress);
                        _tb.LostFocus -= new EventHandler(_tb_LostFocus);
                        Focus();
                        Controls.Remove(_tb);
                        _tb.Dispose();
                        _tb = null;
                        // Empty text is not rejected; the device is renamed to its FriendlyName
                        // instead. For example, clearing the box resets the name.
                        if (!String.IsNullOrEmpty(newName)) {
                            _remoteDevice.ChangeName(newName);
                        } else {
                            _remoteDevice.ChangeName(_remoteDevice.FriendlyName);
                        }
                        // Repaints so DrawDeviceText draws the name again; it skips the name while
                        // _tb exists.
                        Invalidate();
                    }
                }
            } catch (Exception e) {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Shows Name unless it equals FriendlyName, in which case the DefaultName column set in
        /// the constructor is shown. Name "Desk" with FriendlyName "X" shows "Desk". Name "X" with
        /// FriendlyName "X" shows the default label, as do two missing columns, since both read as
        /// "".
        /// </summary>
        private string GetPrimaryText() {
            string name = null;
            string friendlyName = null;
            string primaryText = null;
            try {
                name = GetCollumnText(CollumName.Name);
                friendlyName = GetCollumnText(CollumName.FriendlyName);
                if (name == friendlyName) {
                    primaryText = GetCollumnText(CollumName.DefaultName);
                } else {
                    primaryText = name;
                }
            } catch (Exception ee) {
                Logging.Add(ee);
            }
            return primaryText;
        }

        /// <summary>
        /// Opens a rename only in Connected or Suspended state, and only when no edit is already
        /// open. The TextBox sits over _nameRect, raised 4 pixels and 17 pixels high, and is
        /// limited to 32 characters. Its font is a clone of the parent's NameFont. The current
        /// primary text is preselected, so typing replaces it.
        /// </summary>
        public void BeginNameEdit(bool forceDelay) {
            if (_alreadyDisposed) return;
            if (_lastConState != WirelessProtocolConnectionState.Connected && _lastConState != WirelessProtocolConnectionState.Suspended) return;
            try {
                TextBox tb;            
                lock(_textboxLock) {
                    if (_tb == null) {
                        tb = null;
                        tb = new TextBox();
                        tb.BorderStyle = BorderStyle.FixedSingle;
                        tb.Multiline = false;
                        tb.MaxLength = 32;
                        tb.Font = _parent.NameFont.Clone() as Font;
                        tb.Text = GetPrimaryText();
                        tb.Size = new Size((int)_nameRect.Width, 17);
                        tb.Location = new Point((int)_nameRect.X, (int)_nameRect.Y - 4);
                        tb.KeyPress += new KeyPressEventHandler(_tb_KeyPress);                        
                        tb.LostFocus += new EventHandler(_tb_LostFocus);
                        // Adding the child raises OnControlAdded, which calls CalculateLayout.
                        Controls.Add(tb);
                        _tb = tb;
                        tb.Focus();
                        tb.SelectAll();
                        // Repaints without the drawn name, which the TextBox now covers.
                        Invalidate();
                    }
                }
            } catch (Exception ee) {
                Logging.Add(ee);
            }
        }
       
        /// <summary>
        /// Computes alpha as (40 − seconds since LastSeen) / 30, clamped to [0.1, 1]. Some values:
        /// 10 s gives 1.0, 25 s gives 0.5, 37 s gives 0.1, and 50 s gives −0.33, clamped to 0.1.
        /// Any state other than Connectable gives 1.0. New ImageAttributes are built and a repaint
        /// requested only when alpha differs from _lastAlpha.
        /// </summary>
        private void UpdateImageTransparency() {
            float newAlpha = 1.0f;
            DateTime lastSeen;
            try {
                if (_lastConState == WirelessProtocolConnectionState.Connectable) {
                    lastSeen = _remoteDevice.LastSeen;
                    newAlpha = (float)((40 - DateTime.Now.Subtract(lastSeen).TotalSeconds) / 30);
                    if (newAlpha > 1.0f) {
                        newAlpha = 1.0f;
                    } else if (newAlpha < .1f) {
                        newAlpha = .1f;
                    }
                }
            } catch (Exception ee) {
                Logging.Add(ee);
            }
            float[][] newColorMatrix;
            ColorMatrix cm;

            try {
                if (_lastAlpha != newAlpha) {
                    _lastAlpha = newAlpha;
                    // Identity matrix except entry [3][3], which scales only the alpha channel of
                    // the offscreen bitmap.
                    newColorMatrix = new float[][] {
                        new float[] {1,0,0,0,0},
                        new float[] {0,1,0,0,0},
                        new float[] {0,0,1,0,0},
                        new float[] {0,0,0,newAlpha,0},
                        new float[] {0,0,0,0,1}
                        };
                    cm = new ColorMatrix(newColorMatrix);
                    // OnPaint passes these attributes when it copies the offscreen bitmap to the
                    // screen.
                    _imgAttributes = new ImageAttributes();
                    _imgAttributes.SetColorMatrix(cm, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                    Invalidate();
                }
            } catch (Exception ee) {
                Logging.Add(ee);
            }
        }
        
        private void DestroyConnectionAlertButton() {
        }

        private void CreateConnectionAlertButton() {
        }

        /// <summary>
        /// Guards creation and destruction of _circleProgress.
        /// </summary>
        object _createDestroyObjLock = new object();
        /// <summary>
        /// Column texts by key; a key is present only once set. GetCollumnText maps missing or null
        /// entries to "".
        /// </summary>
        Dictionary<CollumName, string> _strings = new Dictionary<CollumName, string>();
        /// <summary>
        /// Spinner that exists only while the connection state is Connecting or Disconnecting.
        /// </summary>
        CircleProgressAnim _circleProgress;
        
        /// <summary>
        /// Creates the spinner only if none exists, so an existing one keeps its colour. Each
        /// AnimUpdate repaints the row.
        /// </summary>
        private void CreateCircleProgressAnimation(Color color) {
            try {
                lock (_createDestroyObjLock) {
                    if (_circleProgress == null) {
                        _circleProgress = new CircleProgressAnim();
                        _circleProgress.CircleColor = color;
                        _circleProgress.AnimUpdate += new EventHandler(_circleProgress_AnimUpdate);
                        _circleProgress.Enabled = true;
                        CalculateLayout();
                    }
                }
            } catch (Exception ee) {
                Logging.Add(ee);
            }
        }

        /// <summary>
        /// Detaches AnimUpdate before disposing, so no late frame invalidates the row. It does
        /// nothing when there is no spinner, which lets every other state change and Dispose call
        /// it unconditionally.
        /// </summary>
        private void DestroyCircleProgressAnimation() {
            try {
                lock (_createDestroyObjLock) {
                    if (_circleProgress != null) {
                        _circleProgress.AnimUpdate -= new EventHandler(_circleProgress_AnimUpdate);
                        _circleProgress.Dispose();
                        _circleProgress = null;
                        CalculateLayout();
                    }
                }
            } catch (Exception ee) {
                Logging.Add(ee);
            }
        }
        

        /// <summary>
        /// Focus normally selects through OnGotFocus. Setting Selected directly as well still
        /// selects when Focus raises no GotFocus, for example when the item already has focus.
        /// </summary>
        public void FocusItem() {
            Focus();
            Selected = true;
        }

        /// <summary>
        /// Stores the text and repaints only when the key is new or the value differs. This lets
        /// callers pass unchanged values on every update at little cost.
        /// </summary>
        private void UpdateCollumnText(CollumName col, string text) {
            try {
                if (!_strings.ContainsKey(col) || _strings[col] != text) {
                    _strings[col] = text;
                    Invalidate();
                }
            } catch (Exception e) {
                Logging.Add(e);
            }
        }

        private string GetCollumnText(CollumName col) {
            string text = String.Empty;
            if (_strings.ContainsKey(col)) {
                text = _strings[col];
                if (text == null) {
                    text = String.Empty;
                }
            }
            return text;
        }

        /// <summary>
        /// Runs on the UI thread; the property handler marshals it there. Relayout and repaint
        /// happen only when UpdateRemoteDeviceProperties reports a change. Changes to the name and
        /// error columns have already invalidated through UpdateCollumnText.
        /// </summary>
        public void MasterUpdateMethod() {
            if (_alreadyDisposed || _disposing) return;
            bool textUpdate = false;
            try {
                lock (_transparentResourceLock) {
                    lock (_drawLock) {
                        if (UpdateRemoteDeviceProperties()) {
                            textUpdate = true;
                        }
                    }
                }
                if (textUpdate) {
                    CalculateLayout();
                    Invalidate();
                }
            } catch (Exception r) {
                Logging.Add(r);
            }
        }

        /// <summary>
        /// Update remote device's properties
        /// </summary>
        private bool UpdateRemoteDeviceProperties() {
            if (_alreadyDisposed || _disposing) return false;
            WirelessProtocolConnectionState tempConState = WirelessProtocolConnectionState.Disconnected;
            WirelessRadioErrorState tempError = WirelessRadioErrorState.None;
            WirelessUsbRemoteRadio remote = _remoteDevice;
            bool tempUpdate = false;

            WirelessUsbRemoteRadioError tempWusbError = WirelessUsbRemoteRadioError.None;

            bool tempIncSignal = false;
            SignalStrength tempSignal = SignalStrength.Lowest;
            bool tempIsDefault = false;

            try {
                if (remote != null) {
                    tempConState = remote.ConnectionState;
                    tempError = remote.LastError;
                    tempWusbError = remote.WirelessUsbError;
                    tempSignal = remote.Signal;
                    tempIsDefault = remote.IsDefault;
                    // Writes the name columns directly; UpdateCollumnText repaints only if they
                    // changed.
                    UpdateCollumnText(CollumName.Name, remote.Name);
                    UpdateCollumnText(CollumName.FriendlyName, remote.FriendlyName);
                }
            } catch (Exception e) {
                Logging.Add(e);
            }
            try {
                #region update file scope
                try {
                    // A change of default flag swaps the monitor image and can change the sort
                    // order.
                    if (tempIsDefault != _isDefaultDevice) {
                        _isDefaultDevice = tempIsDefault;
                        tempUpdate = true;             
                        tempIncSignal = true;
                    }

                    if (_lastError != tempError) {
                        _lastError = tempError;
                        UpdateCollumnText(CollumName.ErrorText, CompactWusbStringsHelper.GetString(_lastError));
                    }
                    if (_lastWusbError != tempWusbError) {
                        bool showError = true;
                        // PeerRejectConnect and PeerRejectLink are not stored, so they never show
                        // as error text. Because the cached value stays different, this branch and
                        // tempUpdate fire again on every update while the radio keeps reporting a
                        // rejection.
                        if (tempWusbError == WirelessUsbRemoteRadioError.PeerRejectConnect || tempWusbError == WirelessUsbRemoteRadioError.PeerRejectLink) {
                            showError = false;
                        }
                        if (showError) {
                            _lastWusbError = tempWusbError;
                            // A radio error takes precedence over the wusb error for the ErrorText
                            // column.
                            if (_lastError == WirelessRadioErrorState.None) {
                                UpdateCollumnText(CollumName.ErrorText, CompactWusbStringsHelper.GetString(_lastWusbError));
                            }
                        }
                        tempUpdate = true;
                    }

                    if (_lastSignal != tempSignal) {
                        _lastSignal = tempSignal;
                        tempUpdate = true;
                        tempIncSignal = true;
                    }
                    
                    // The state is cached before the handlers run. Entering Connectable starts the
                    // fade, and any other state stops it. Connecting shows a light-green spinner
                    // and Disconnecting a red one; every other state removes the spinner. The
                    // parent is then asked to regroup this item.
                    if (_lastConState != tempConState) {
                        _lastConState = tempConState;
                        try {
                            if (tempConState == WirelessProtocolConnectionState.Connectable) {
                                HandleDeviceEnteredConnectableState();
                            } else {
                                HandleDeviceLeaveConnectableState();
                            }

                            if (tempConState == WirelessProtocolConnectionState.Connecting || tempConState == WirelessProtocolConnectionState.Disconnecting) {
                                CreateCircleProgressAnimation(tempConState == WirelessProtocolConnectionState.Connecting ? Color.LightGreen : Color.Red);
                            } else {
                                DestroyCircleProgressAnimation();
                            }

                        } catch (Exception e) {
                            Logging.Add(e);
                        }
                        tempIncSignal = true;
                        tempUpdate = true;
                        _parent.UpdateDeviceGroup(this);
                    }
                    #endregion
                } catch(Exception e) {
                    Logging.Add(e);
                }
            } finally {
                // Sorting runs in finally, so a change of default flag, signal or state re-sorts
                // the list even if later handling threw.
                if (tempIncSignal) {
                    ForceParentToSortItems();
                }
            }
            return tempUpdate;
        }
        
        /// <summary>
        /// True from entering Connectable until leaving it. OnPaint draws offscreen only when this
        /// is set and alpha is below 1.
        /// </summary>
        bool _transparencyModeEnabled = false;
        
        /// <summary>
        /// Stops the fade timer and resets alpha to 1, so OnPaint draws straight to the screen
        /// again. The offscreen resources are freed under the lock OnPaint holds, so they are not
        /// disposed during a paint. Nothing happens when the mode is already off.
        /// </summary>
        private void HandleDeviceLeaveConnectableState() {
            try {
                if (_transparencyModeEnabled) {
                    _transparencyModeEnabled = false;
                    if (_transparentTimer != null) {
                        _transparentTimer.Tick -= new EventHandler(_transparentTimer_Tick);
                        _transparentTimer.Dispose();
                        _transparentTimer = null;
                    }
                    DestroyConnectionAlertButton();
                    _lastAlpha = 1f;
                    lock (_transparentResourceLock) {
                        if (_transparentBitmap != null) {
                            _transparentBitmap.Dispose();
                        }
                        _transparentBitmap = null;
                        if (_transparentGraphics != null) {
                            _transparentGraphics.Dispose();
                        }
                        _transparentGraphics = null;
                    }
                }
            } catch (Exception e) {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Offscreen target sized to _lastBounds; it exists only in transparency mode and is
        /// guarded by _transparentResourceLock.
        /// </summary>
        private Graphics _transparentGraphics;
        private Bitmap _transparentBitmap;
        private object _transparentResourceLock = new object();

        /// <summary>
        /// The flag is set before CreateTransparentGraphicsResources, which returns at once when it
        /// is false. The WinForms timer ticks on the UI thread every 1000 ms; alpha keeps its
        /// current value until the first tick.
        /// </summary>
        private void HandleDeviceEnteredConnectableState() {
            try {
                if (!_transparencyModeEnabled) {
                    _transparencyModeEnabled = true;
                    CreateConnectionAlertButton();
                    CreateTransparentGraphicsResources();
                    _transparentTimer = new System.Windows.Forms.Timer();
                    _transparentTimer.Interval = 1000;
                    _transparentTimer.Tick += new EventHandler(_transparentTimer_Tick);
                    _transparentTimer.Start();
                }
            } catch (Exception e) {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Replaces the offscreen bitmap and its Graphics with new ones matching _lastBounds.
        /// CalculateLayout calls it on every bounds change, so the bitmap tracks the control size.
        /// The ARGB format keeps the alpha that ImageAttributes later scales.
        /// </summary>
        private void CreateTransparentGraphicsResources() {
            if (!_transparencyModeEnabled) return;
            try {
                lock (_transparentResourceLock) {
                    if (_transparentBitmap != null) {
                        _transparentBitmap.Dispose();
                    }
                    if (_transparentGraphics != null) {
                        _transparentGraphics.Dispose();
                    }
                    _transparentBitmap = new Bitmap(_lastBounds.Width, _lastBounds.Height, PixelFormat.Format32bppArgb);
                    _transparentGraphics = Graphics.FromImage(_transparentBitmap);
                }
            } catch (Exception e) {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Does nothing when no parent is set; exceptions from sorting are logged.
        /// </summary>
        internal void ForceParentToSortItems() {
            try {
                if (_parent != null) _parent.Sort();
            } catch (Exception e) {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Fills the row with the highlight brush when selected and the background brush otherwise.
        /// While hovered, it overlays a vertical gradient at alpha 100 and a one-pixel border on
        /// _innerBounds.
        /// </summary>
        private void DrawBackground(Graphics g) {
            try {
                if (Selected) {
                    g.FillRectangle(QuavilorConstants.DeviceItemHightlightBrush, _lastBounds);
                } else {
                    g.FillRectangle(QuavilorConstants.MainFormBackgroundBrush, _lastBounds);
                }
                if (_mouseOver || _mouseOverConnAlert) {
                    using (LinearGradientBrush lgb = new LinearGradientBrush(_lastBounds, Color.FromArgb(100, 249, 253, 255), Color.FromArgb(100, 234, 247, 255), LinearGradientMode.Vertical)) {
                        g.FillRectangle(lgb, _lastBounds);
                    }
                    using (Pen pen = new Pen(Color.FromArgb(218, 242, 252), 1)) {
                        g.DrawRectangle(pen, _innerBounds);
                    }
                }
            } catch (Exception e) {
                Logging.Add(e);
            }
        }

        StringFormat _nameSf;

        /// <summary>
        /// The name is skipped while the rename TextBox is open. The second line shows ErrorText in
        /// bold red when either error is not None; otherwise it shows the friendly name in the
        /// parent's secondary font and brush.
        /// </summary>
        private void DrawDeviceText(Graphics g) {
            try {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                g.TextContrast = 1;
                if (_tb == null) {
                    g.DrawString(GetPrimaryText(), _parent.NameFont, Brushes.Black, _nameRect, _nameSf);
                }
                if (!_mouseOverConnAlert) {
                    if (_lastWusbError != WirelessUsbRemoteRadioError.None || _lastError != WirelessRadioErrorState.None) {
                        g.DrawString(GetCollumnText(CollumName.ErrorText), _boldFont, Brushes.Red, _addTextRect);
                    } else {
                        g.DrawString(GetCollumnText(CollumName.FriendlyName), Parent.SecondaryFont, Parent.SecondaryTextBrush, _addTextRect);
                    }
                }
            } catch (Exception e) {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Sentinel -1 values cast to the enums, so the first snapshot counts as a change.
        /// </summary>
        Valdano.Wireless.Core.SignalStrength _lastSignal = (SignalStrength)(-1);
        Valdano.Wireless.Core.WirelessRadioErrorState _lastError = (WirelessRadioErrorState)(-1);
        WirelessUsbRemoteRadioError _lastWusbError = (WirelessUsbRemoteRadioError)(-1);
        Valdano.Wireless.Core.WirelessProtocolConnectionState _lastConState = (WirelessProtocolConnectionState)(-1);
                
        /// <summary>
        /// Layout results from CalculateLayout, read by the draw methods and by BeginNameEdit.
        /// </summary>
        Point _imgDestPt = Point.Empty;
        RectangleF _nameRect = RectangleF.Empty;
        RectangleF _addTextRect = RectangleF.Empty;
        
        /// <summary>
        /// Always draws the monitor image, using the favourite variant for the default device. In
        /// Connected, Connectable, Connecting, Disconnecting or Suspended state, the signal image
        /// goes 65 px left of the right edge and 17 px down; a 400-wide row puts it at x=335. A
        /// default device in any other state gets the no-signal and not-valid images there instead.
        /// An error badge at (X+27, Y+25) overlays the monitor image when either error is set.
        /// </summary>
        private void DrawDeviceImages(Graphics g) {
            Point imgDestPt = Point.Empty;
            ImageLease signalLease = null;
            ImageLease monitorLease = null;
            try {
                signalLease = _parent.GetSignalImage(_lastSignal);
                monitorLease = _isDefaultDevice ? _parent.MonitorImageFavorite : _parent.MonitorImage;
                if (monitorLease != null) {
                    monitorLease.DrawImage(g, _imgDestPt.X, _imgDestPt.Y);
                }

                if (_lastConState == WirelessProtocolConnectionState.Connected ||
                    _lastConState == WirelessProtocolConnectionState.Connectable ||
                    _lastConState == WirelessProtocolConnectionState.Disconnecting ||
                    _lastConState == WirelessProtocolConnectionState.Connecting ||
                    _lastConState == WirelessProtocolConnectionState.Suspended) {

                    bool isConstrained = false;

                    if (_lastConState == WirelessProtocolConnectionState.Connectable) {
                        isConstrained = false;
                    }

                    if (!isConstrained) {
                        Point signalPt = new Point(_lastBounds.Right - 65, _lastBounds.Top + 17);

                        if (signalLease != null) {
                            signalLease.DrawImage(g, signalPt);
                        }

                        if (_lastConState == WirelessProtocolConnectionState.Connected) {
                            // Connected adds a check-mark image over the signal bars.
                            Parent.SignalCheck.DrawImage(g, signalPt);
                        }
                    }


                    if ((_lastConState == WirelessProtocolConnectionState.Connecting || _lastConState == WirelessProtocolConnectionState.Disconnecting) && _circleProgress != null) {
                        // The spinner occupies a 32×32 square at the left edge, 15 px down.
                        _circleProgress.PaintThis(g, new Rectangle(_lastBounds.X, _lastBounds.Top + 15, 32, 32));
                    }
                }else if (_isDefaultDevice) {
                    Point signalPt = new Point(_lastBounds.Right - 65, _lastBounds.Top + 17);
                    Parent.NoSignal.DrawImage(g, signalPt);
                    Parent.SignalNotValid.DrawImage(g, signalPt);
                }
                if (_lastError != WirelessRadioErrorState.None || _lastWusbError != WirelessUsbRemoteRadioError.None) {
                    imgDestPt = new Point(_lastBounds.X + 27, _lastBounds.Y + 25);
                    _parent.ErrorImageLease.DrawImage(g, imgDestPt);
                }
            } catch (Exception e) {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Uses the current ClientRectangle.
        /// </summary>
        public void CalculateLayout() {
            CalculateLayout(ClientRectangle);
        }

        /// <summary>
        /// Recomputes only when the client rectangle or the parent bounds changed. Trace for
        /// 0,0,400×57 with _textHeight 14: _imgDestPt is (32,6), _textStartY is 9, and width is
        /// 200. _nameRect becomes (97, 9, 200, 21) and _addTextRect becomes (97, 30, 200, 36). It
        /// also rebuilds the offscreen bitmap, which does nothing outside transparency mode.
        /// </summary>
        private void CalculateLayout(Rectangle clientRect) {
            if (_alreadyDisposed) return;
            try {
                Rectangle parentBounds = _parent.Bounds;
                if (_lastBounds != clientRect || _lastParentBounds != parentBounds) {
                    _lastBounds = clientRect;
                    _lastParentBounds = parentBounds;

                    _innerBounds = new Rectangle(clientRect.X, clientRect.Y, clientRect.Width - 1, clientRect.Height - 1);
                    _imgDestPt = new Point(clientRect.Location.X + DeviceImageWidthOffset, clientRect.Location.Y + DeviceImageHeightOffset);
                    _textStartY = (int)(clientRect.Y + ((clientRect.Height / 2) - (LinesOfText * _textHeight)));
                    int width = clientRect.Width - 200;
                    _nameRect = new RectangleF(_imgDestPt.X + 60 + TextAfterImageOffset, _textStartY, width, _textHeight * 1.5f);
                    _addTextRect = new RectangleF(_nameRect.X, _nameRect.Y + (_textHeight * 1.5f), width, _nameRect.Height + 15);
                    CreateTransparentGraphicsResources();
                }
            } catch (Exception e) {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Raises OnSelectedChanged, then focuses when selecting. OnGotFocus sets Selected to true
        /// again, and the equality check stops that recursion.
        /// </summary>
        public bool Selected {
            get {
                return _selected;
            }
            set {
                if (_selected != value) {
                    _selected = value;
                    if (OnSelectedChanged != null) OnSelectedChanged(this, EventArgs.Empty);
                    if (_selected) {
                        Focus();
                    }
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Losing focus leaves the row selected; only the Selected setter changes selection.
        /// </summary>
        protected override void OnLostFocus(EventArgs e) {
            base.OnLostFocus(e);
        }

        /// <summary>
        /// Focus implies selection. Exceptions from OnSelectedChanged subscribers are logged so
        /// base handling still runs.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) {
            try {
                Selected = true;
            } catch (Exception ee) {
                Logging.Add(ee);
            }
            base.OnGotFocus(e);
        }

        /// <summary>
        /// F2 opens a rename. Enter acts like a double-click: a quick link when Connectable and
        /// allowed, or a disconnect when Connected and not the default device. Exactly Ctrl+D
        /// toggles the radio's default flag, so Ctrl+Shift+D does not. The row updates later
        /// through the property-update event.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) {
            try {
                if (e.KeyCode == Keys.F2) {
                    BeginNameEdit(false);
                } else if (e.KeyCode == Keys.Return) {
                    if (_lastConState == WirelessProtocolConnectionState.Connectable) {
                        if (DeviceHelper.CanPerformQuickLink()) {
                            DeviceHelper.PerformQuickLink(_parent, _remoteDevice);
                        }
                    } else if(_lastConState == WirelessProtocolConnectionState.Connected && !_remoteDevice.IsDefault) {
                        _remoteDevice.Disconnect();
                    }
                } else if (e.KeyCode == Keys.D && e.Modifiers == Keys.Control) {
                    _remoteDevice.IsDefault = !_remoteDevice.IsDefault;
                }
            } catch (Exception ee) {
                Logging.Add(ee);
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Repaints on each spinner frame; the guard drops frames arriving during or after
        /// disposal.
        /// </summary>
        private void _circleProgress_AnimUpdate(object sender, EventArgs e) {
            if (_alreadyDisposed || _disposing) return;
            Invalidate();
        }

        /// <summary>
        /// Alpha and bounds are snapshotted first, and nothing is drawn before the first layout. In
        /// transparency mode with alpha below 1, drawing goes to the offscreen Graphics, shifted by
        /// (−X, −Y) so row coordinates land at the bitmap origin. The bitmap is then drawn with
        /// _imgAttributes to fade the whole row. The locks follow the same order as
        /// MasterUpdateMethod.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            if (_alreadyDisposed || _disposing) return;
            Graphics g = e.Graphics;
            
            float lastAlpha = _lastAlpha;
            Rectangle lastBounds = _lastBounds;
            if (lastBounds.IsEmpty) return;
            try {
                lock (_transparentResourceLock) {
                    lock (_drawLock) {
                        if (_transparencyModeEnabled) {
                            if (lastAlpha < 1.0f) {
                                g = _transparentGraphics;
                                g.ResetTransform();
                                g.TranslateTransform(-lastBounds.X, -lastBounds.Y);
                            }
                        }
                        g.CompositingQuality = CompositingQuality.GammaCorrected;
                        DrawBackground(g);
                        DrawDeviceImages(g);
                        DrawDeviceText(g);
                        if (g != e.Graphics) {
                            e.Graphics.DrawImage(_transparentBitmap, _lastBounds, 0, 0, _lastBounds.Width, _lastBounds.Height, GraphicsUnit.Pixel, _imgAttributes);
                        }
                    }
                }
            } catch (Exception ee) {
                Logging.Add(ee);
            }
            base.OnPaint(e);
        }

        /// <summary>
        /// Adding or removing the rename TextBox triggers these; CalculateLayout still returns
        /// early unless the bounds changed.
        /// </summary>
        protected override void OnControlRemoved(ControlEventArgs e) {
            CalculateLayout();
            base.OnControlRemoved(e);
        }

        protected override void OnControlAdded(ControlEventArgs e) {
            CalculateLayout();
            base.OnControlAdded(e);
        }

        /// <summary>
        /// Relayouts only when this control's own bounds changed.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent) {
            if (levent.AffectedControl == this && levent.AffectedProperty == "Bounds") {
                CalculateLayout(ClientRectangle);
            }
            base.OnLayout(levent);
        }

        /// <summary>
        /// Selecting also focuses the row through the Selected setter.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) {
            Selected = true;
            base.OnMouseDown(e);
        }

        /// <summary>
        /// A left-button release commits any open rename. EndNameEdit does nothing without a
        /// TextBox.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) {
                if (!Focused || _tb != null) {
                    EndNameEdit();
                }
            }
            base.OnMouseUp(e);
        }

        /// <summary>
        /// Repaints only on the transition, to clear the hover gradient.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) {
            try {
                if (_mouseOver) {
                    _mouseOver = false;
                    Invalidate();
                }
            } catch (Exception ee) {
                Logging.Add(ee);
            }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e) {
            try {
                if (_lastConState == WirelessProtocolConnectionState.Connectable) {
                    if (DeviceHelper.CanPerformQuickLink()) {
                        DeviceHelper.PerformQuickLink(_parent, _remoteDevice);
                    }
                } else if (_lastConState == WirelessProtocolConnectionState.Connected && !_remoteDevice.IsDefault) {
                    _remoteDevice.Disconnect();
                }
            } catch (Exception ee) {
                Logging.Add(ee);
            }
            base.OnMouseDoubleClick(e);
        }

        protected override void OnMouseEnter(EventArgs e) {
            try {
                // Only the transition into hover repaints.
                if (!_mouseOver) {
                    _mouseOver = true;
                    Invalidate();
                }
            } catch (Exception ee) {
                Logging.Add(ee);
            }
            base.OnMouseEnter(e);
        }
               
        bool _mouseOverConnAlert;

        protected override void OnMouseMove(MouseEventArgs e) {
            try {
                // Re-enables hover if it was cleared while the pointer stayed over the row; only
                // the first such move repaints.
                if (!_mouseOver) {
                    _mouseOver = true;
                    Invalidate();
                }
            } catch (Exception ee) {
                Logging.Add(ee);
            }
            base.OnMouseMove(e);
        }
        
        /// <summary>
        /// Leaving the TextBox commits the rename.
        /// </summary>
        private void _tb_LostFocus(object sender, EventArgs e) {
            EndNameEdit();
        }

        TextBox _tb;

        /// <summary>
        /// Enter commits the rename. Marking it handled stops the TextBox from processing the
        /// carriage return itself.
        /// </summary>
        private void _tb_KeyPress(object sender, KeyPressEventArgs e) {

            if (e.KeyChar == '\r') {
                e.Handled = true;
                EndNameEdit();
            }
        }

        /// <summary>
        /// The radio's disposal disposes this row. The call is marshalled synchronously with Invoke
        /// when raised off the UI thread, and the guard skips it once teardown has begun.
        /// </summary>
        private void _remoteDevice_Disposed(object sender, EventArgs e) {
            if (_alreadyDisposed || _disposing) return;
            if (InvokeRequired) {
                Invoke(new EventHandler(_remoteDevice_Disposed), sender, e);
                return;
            }
            try {
                Dispose();
            } catch (Exception ee) {
                Logging.Add(ee);
            }
        }

        /// <summary>
        /// Ignores updates to the protocol name, to performance-measure properties and to
        /// LastScanError. Any other property, including every WirelessDevice property, triggers
        /// MasterUpdateMethod. Off the UI thread, BeginInvoke queues it without blocking the
        /// caller; each queued call is cheap when nothing changed.
        /// </summary>
        private void _remoteDevice_OnCachedPropertyUpdate(object sender, PropertyUpdateEventArgs e) {
            if (_alreadyDisposed || _disposing) return;
            bool masterUpdate = true;
            try {
                if (e.PropertyIdentifier is WirelessDevice.Properties) {
                    WirelessDevice.Properties prop = (WirelessDevice.Properties)e.PropertyIdentifier;
                } else if (e.PropertyIdentifier is WirelessProtocol.Properties) {
                    WirelessProtocol.Properties prop = (WirelessProtocol.Properties)e.PropertyIdentifier;
                    if (prop == WirelessProtocol.Properties.WirelessProtocolName) {
                        masterUpdate = false;
                    }
                } else if (e.PropertyIdentifier is IPerformanceMeasureProperty) {
                    masterUpdate = false;
                } else if (e.PropertyIdentifier is WirelessUsbRemoteRadio.WirelessUsbRemoteRadioProperty) {
                    WirelessUsbRemoteRadio.WirelessUsbRemoteRadioProperty prop = (WirelessUsbRemoteRadio.WirelessUsbRemoteRadioProperty)e.PropertyIdentifier;
                    if (prop == WirelessUsbRemoteRadio.WirelessUsbRemoteRadioProperty.LastScanError) {
                        masterUpdate = false;
                    }
                }
                if (masterUpdate) {
                    if (InvokeRequired) {
                        BeginInvoke(new MethodInvoker(MasterUpdateMethod));
                    } else {
                        MasterUpdateMethod();
                    }
                }
            } catch (Exception ee) {
                Logging.Add(ee);
            }
        }
        
        /// <summary>
        /// Alpha currently applied; 1 means the row draws straight to the screen.
        /// </summary>
        float _lastAlpha = 1.0f;

        /// <summary>
        /// Runs on the UI thread once a second while the radio is Connectable.
        /// </summary>
        private void _transparentTimer_Tick(object sender, EventArgs e) {

            try {
                UpdateImageTransparency();

            } catch (Exception ee) {
                Logging.Add(ee);
            }
        }
        /// <summary>
        /// Starts with no colour matrix; UpdateImageTransparency replaces it whenever alpha
        /// changes.
        /// </summary>
        ImageAttributes _imgAttributes = new ImageAttributes();
    }
}
