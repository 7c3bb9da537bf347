/*
 * Draws a checkbox from leased images, chosen by a flag set of checked, hover, pressed, focus and
 * disabled states, and paints the parent's pixels underneath so the control looks transparent.
 * Mouse, focus and property setters add or remove flags under a lock. Each real change runs
 * UpdateState, which looks up the image for the exact flag combination minus Focused, raises
 * StateChangeEvent and invalidates. The control never toggles itself: a mouse release over the
 * enabled control raises CheckChangedRequestEvent, and a subscriber sets Checked. The size follows
 * the background image or the checked image, multiplied by ScaleSize.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Valdano.Utility.Log;
using Valdano.Controls.Internal;
using Valdano.Utility.ResourceManagement;
using Valdano.Utility.Helpers;

namespace Valdano.Controls
{
    public class CustomCheckbox : CheckBox
    {
        #region Fields

        #region Private Fields

        /// <summary>
        /// Values are combined bitwise, and image lookups use the whole combination as a dictionary
        /// key, so Checked|Hover and Checked are separate entries.
        /// </summary>
        [Flags]
        public enum CustomCheckState
        {
            None = 0x0,
            Checked = 0x1,
            Unchecked = 0x2,
            Hover = 0x4,
            Pressed = 0x8,
            Focused = 0x10,
            Disabled = 0x20,
        }

        /// <summary>
        /// Starts as Unchecked. The Checked setter keeps exactly one of Checked and Unchecked set
        /// by removing one before adding the other.
        /// </summary>
        private CustomCheckState _state = CustomCheckState.Unchecked;
        /// <summary>
        /// Guards reads and writes of _state in the flag helpers. UpdateState runs while this lock
        /// is held, so StateChangeEvent handlers run inside it.
        /// </summary>
        private object _stateLock = new object();
        /// <summary>
        /// Keyed by the exact flag combination, with Focused left out. The dictionary owns the
        /// leases: Dispose disposes each one and then sets the field to null, and the other methods
        /// check for null before use.
        /// </summary>
        private Dictionary<CustomCheckState, ImageLease> _images = new Dictionary<CustomCheckState, ImageLease>();
        /// <summary>
        /// Holds the image for the current state, or null when the combination has no entry, in
        /// which case PaintThis draws nothing.
        /// </summary>
        private ImageLease _currentStateImage = null;
        /// <summary>
        /// Multiplier for the size that UpdateSize computes; it does not scale the drawn image.
        /// </summary>
        private float _scale = 1.0f;
        /// <summary>
        /// When true, PaintThis places the image by Bounds, which is in parent coordinates, instead
        /// of by ClientRectangle.
        /// </summary>
        private bool _customPaint = false;
        /// <summary>
        /// Parent whose Invalidated event is hooked, kept so the handler can be detached when the
        /// parent changes.
        /// </summary>
        private Control _parent = null;

        #endregion Private Fields

        #endregion Fields

        #region Events

        #region Public Events

        /// <summary>
        /// Raised from UpdateState after every actual flag change, whether or not the image was
        /// refreshed.
        /// </summary>
        public event EventHandler StateChangeEvent;

        /// <summary>
        /// Raised on a mouse release over the enabled control. Because AutoCheck is off, a handler
        /// must set Checked for the box to change.
        /// </summary>
        public event EventHandler CheckChangedRequestEvent;

        #endregion Public Events

        #endregion Events

        #region Constructors

        #region Public Constructors

        /// <summary>
        /// Registers images for ten flag combinations. Hover|Pressed uses the pressed image, and
        /// disabled images exist only for the unchecked states. Each registration also resizes the
        /// control from the Checked image. The closing UpdateState(true) selects the Unchecked
        /// image for the initial state.
        /// </summary>
        public CustomCheckbox()
            : base()
        {
            SetStyle(ControlStyles.StandardClick, true);
            SetStyle(ControlStyles.StandardDoubleClick, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, true);
            // Turned off so a click does not flip base.Checked outside the flag set; checking goes
            // through the request event instead.
            AutoCheck = false;
            SetStateImage(CustomCheckState.Checked, ControlImageHelper.GetImage(ControlImages.Check_Checked, ImageState.Normal));
            SetStateImage(CustomCheckState.Checked | CustomCheckState.Pressed, ControlImageHelper.GetImage(ControlImages.Check_Checked, ImageState.Pressed));
            SetStateImage(CustomCheckState.Checked | CustomCheckState.Hover | CustomCheckState.Pressed, ControlImageHelper.GetImage(ControlImages.Check_Checked, ImageState.Pressed));
            SetStateImage(CustomCheckState.Checked | CustomCheckState.Hover, ControlImageHelper.GetImage(ControlImages.Check_Checked, ImageState.Hover));
            SetStateImage(CustomCheckState.Unchecked, ControlImageHelper.GetImage(ControlImages.Check_Unchecked, ImageState.Normal));
            SetStateImage(CustomCheckState.Unchecked | CustomCheckState.Pressed, ControlImageHelper.GetImage(ControlImages.Check_Unchecked, ImageState.Pressed));
            SetStateImage(CustomCheckState.Unchecked | CustomCheckState.Hover | CustomCheckState.Pressed, ControlImageHelper.GetImage(ControlImages.Check_Unchecked, ImageState.Pressed));
            SetStateImage(CustomCheckState.Unchecked | CustomCheckState.Hover, ControlImageHelper.GetImage(ControlImages.Check_Unchecked, ImageState.Hover));
            SetStateImage(CustomCheckState.Unchecked | CustomCheckState.Disabled, ControlImageHelper.GetImage(ControlImages.Check_Unchecked, ImageState.Disabled));
            SetStateImage(CustomCheckState.Unchecked | CustomCheckState.Hover | CustomCheckState.Disabled, ControlImageHelper.GetImage(ControlImages.Check_Unchecked, ImageState.Disabled));
            UpdateState(true);
        }

        #endregion Public Constructors

        #endregion Constructors

        #region Methods

        #region Public Methods

        protected override void Dispose(bool disposing)
        {
            // Releases every image lease and drops all event handlers, so subscribers are no
            // longer referenced.
            if (disposing)
            {
                _currentStateImage = null;
                if (_images != null)
                {
                    lock (_images)
                    {
                        foreach (ImageLease lease in _images.Values)
                        {
                            lease.Dispose();
                        }
                        _images.Clear();
                        _images = null;
                    }
                }
                StateChangeEvent = null;
                CheckChangedRequestEvent = null;
            }
            base.Dispose(disposing);
        }

        #endregion Public Methods

        #region Protected Methods

        protected override void OnParentChanged(EventArgs e)
        {
            // Skips re-hooking when the same parent is reported again, which would otherwise add a
            // second handler.
            if (_parent != Parent)
            {
                if (_parent != null)
                {
                    _parent.Invalidated -= _parent_Invalidated;
                }
                _parent = Parent;
                if (_parent != null)
                {
                    _parent.Invalidated += _parent_Invalidated;
                }
            }
            base.OnParentChanged(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            // Focus is tracked as a flag but removed before the image lookup, so a change only
            // causes a repaint and StateChangeEvent.
            RemoveStateFlag(CustomCheckState.Focused, true);
            base.OnLostFocus(e);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            // AddStateFlag refuses Focused while the control is disabled.
            AddStateFlag(CustomCheckState.Focused, true);
            base.OnGotFocus(e);
        }

        protected override void OnMouseDown(MouseEventArgs mevent)
        {
            // Goes through the MouseDown property, which also decides on release whether a check
            // request is raised.
            MouseDown = true;
            base.OnMouseDown(mevent);
        }

        protected override void OnMouseUp(MouseEventArgs mevent)
        {
            MouseDown = false;
            base.OnMouseUp(mevent);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // MouseOver is cleared before MouseDown, so the release sees no hover and raises no
            // check request when the pointer leaves with the button held.
            MouseOver = false;
            MouseDown = false;
            base.OnMouseLeave(e);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            MouseOver = true;
            base.OnMouseEnter(e);
        }

        /// <summary>
        /// Renders the parent's content under this control into g. Errors are logged and swallowed
        /// so painting continues.
        /// </summary>
        protected void PaintParentPackground(Graphics g)
        {
            Rectangle myRect = this.Bounds;
            try
            {
                if (this.Parent != null)
                {
                    // Maps parent coordinates onto this control. With Bounds at (40,10), the
                    // parent point (40,10) draws at client (0,0).
                    g.TranslateTransform(-myRect.X, -myRect.Y);
                    // Grows the rectangle one pixel to the left and top while keeping the right
                    // and bottom edges. With Bounds (40,10,16,16), the clip becomes (39,9,17,17).
                    myRect.Width += 1;
                    myRect.Height += 1;
                    myRect.X -= 1;
                    myRect.Y -= 1;
                    try
                    {
                        using (PaintEventArgs pea = new PaintEventArgs(g, myRect))
                        {
                            pea.Graphics.SetClip(myRect);
                            // A parent implementing ITransparentParent supplies its own painting;
                            // otherwise the parent's background and paint routines are invoked
                            // directly.
                            if (this.Parent is ITransparentParent)
                            {
                                ((ITransparentParent)Parent).ITransparentParent_Paint(pea);
                            }
                            else
                            {
                                InvokePaintBackground(Parent, pea);
                                InvokePaint(Parent, pea);
                            }
                        }
                    }
                    finally
                    {
                        // Restores the Graphics so PaintThis, called next, draws in this control's
                        // own coordinates.
                        g.ResetClip();
                        g.ResetTransform();
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            // A state with no flags falls back to the standard checkbox rendering.
            if (_state == CustomCheckState.None)
            {
                base.OnPaint(pevent);
                return;
            }
            PaintParentPackground(pevent.Graphics);
            PaintThis(pevent);
        }

        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            // Prevent this from happening, since we manage the background manually
            return;
        }

        /// <summary>
        /// Copies the current image to a local first, so a state change during painting cannot swap
        /// it between the null check and the draw. The image is drawn at its own pixel size from
        /// the top-left of the chosen bounds, regardless of ScaleSize.
        /// </summary>
        public void PaintThis(PaintEventArgs pevent)
        {
            ImageLease img = _currentStateImage;
            Rectangle bounds = this.ClientRectangle;
            try
            {
                if (_customPaint)
                {
                    bounds = this.Bounds;
                }
                if (bounds.IsEmpty == false && img != null)
                {
                    // This reads the Disabled flag through the hiding Enabled property, not
                    // base.Enabled.
                    if (this.Enabled == false)
                    {
                        img.DrawImageDisabled(pevent.Graphics, new Rectangle(bounds.X, bounds.Y, img.Width, img.Height));
                    }
                    else
                    {
                        img.DrawImage(pevent.Graphics, new Rectangle(bounds.X, bounds.Y, img.Width, img.Height));
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Only the first image registered for a combination is kept; later calls with the same key
        /// are ignored without error. After Dispose the image is not stored. Every call still
        /// resizes the control.
        /// </summary>
        public void SetStateImage(CustomCheckState state, ImageLease img)
        {
            if (img == null)
            {
                throw new ArgumentNullException("img");
            }
            if (state == CustomCheckState.None)
            {
                throw new Exception("Invalid state image");
            }
            if (_images != null)
            {
                lock (_images)
                {
                    if (_images.ContainsKey(state) == false)
                    {
                        _images.Add(state, img);
                    }
                }
            }
            UpdateSize();
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Size comes from the background image if one is set, otherwise from the Checked image;
        /// with neither, the size is left alone. The cast truncates, so a 15x15 image at scale 1.5
        /// gives 22x22.
        /// </summary>
        private void UpdateSize()
        {
            // Automatically set the size based on the same as the normal image
            if (BackgroundImage != null)
            {
                Size = new Size((int)(BackgroundImage.Width * _scale), (int)(BackgroundImage.Height * _scale));
            }
            else
            {
                ImageLease normalState = null;
                if (_images != null)
                {
                    lock (_images)
                    {
                        _images.TryGetValue(CustomCheckState.Checked, out normalState);
                    }
                }
                if (normalState != null)
                {
                    Size = new Size((int)(normalState.ImageSize.Width * _scale), (int)(normalState.ImageSize.Height * _scale));
                }
            }
        }

        /// <summary>
        /// Callers hold _stateLock. With updateImage false, only the event and the repaint happen;
        /// the Checked setter uses this for the first half of its two-step swap, so no lookup is
        /// made for the in-between state.
        /// </summary>
        private void UpdateState(bool updateImage)
        {
            try
            {
                if (updateImage)
                {
                    // Remove the focus flag before setting the image to avoid the focus overlay, it should be just an overlay
                    CustomCheckState imageState = FlagsEnumHelper<CustomCheckState>.RemoveValue(_state, CustomCheckState.Focused);
                    if (_images != null)
                    {
                        lock (_images)
                        {
                            // TryGetValue sets the field to null on a miss, for example
                            // Checked|Disabled, which has no entry.
                            _images.TryGetValue(imageState, out _currentStateImage);
                        }
                    }
                }
                if (StateChangeEvent != null)
                {
                    StateChangeEvent(this, EventArgs.Empty);
                }
                Invalidate();
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private bool IsStateFlagSet(CustomCheckState state)
        {
            lock (_stateLock)
            {
                return FlagsEnumHelper<CustomCheckState>.IsSet(_state, state);
            }
        }

        /// <summary>
        /// Pressed and Focused are refused while disabled, but Hover and the other flags are still
        /// applied. UpdateState runs only when the value actually changes, so adding a flag that is
        /// already set raises no event.
        /// </summary>
        private void AddStateFlag(CustomCheckState state, bool updateImage)
        {
            lock (_stateLock)
            {
                CustomCheckState oldState = _state;
                bool canChangeState = true;
                if (Enabled == false && (state == CustomCheckState.Pressed || state == CustomCheckState.Focused))
                {
                    canChangeState = false;
                }
                if (canChangeState)
                {
                    _state = FlagsEnumHelper<CustomCheckState>.SetValue(oldState, state);
                    if (oldState != _state)
                    {
                        UpdateState(updateImage);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike AddStateFlag, removal is never blocked by the enabled state.
        /// </summary>
        private void RemoveStateFlag(CustomCheckState state, bool updateImage)
        {
            lock (_stateLock)
            {
                CustomCheckState oldState = _state;
                _state = FlagsEnumHelper<CustomCheckState>.RemoveValue(oldState, state);
                if (oldState != _state)
                {
                    UpdateState(updateImage);
                }
            }
        }

        #endregion Private Methods

        #endregion Methods

        #region Properties
        public bool CustomPaint
        {
            get { return _customPaint; }
            set
            {
                _customPaint = value;
            }
        }

        /// <summary>
        /// Hides the base property so that changing the image also resizes the control and
        /// reselects the state image.
        /// </summary>
        public new Image BackgroundImage
        {
            get
            {
                return base.BackgroundImage;
            }
            set
            {
                base.BackgroundImage = value;
                UpdateSize();
                UpdateState(true);
            }
        }

        /// <summary>
        /// The disabled state lives in the flag set. The flag is updated before base.Enabled, so
        /// the image and StateChangeEvent reflect the new state first.
        /// </summary>
        public new bool Enabled
        {
            get
            {
                return !IsStateFlagSet(CustomCheckState.Disabled);
            }
            set
            {
                if (value != !IsStateFlagSet(CustomCheckState.Disabled))
                {
                    if (!value)
                    {
                        AddStateFlag(CustomCheckState.Disabled, true);
                    }
                    else
                    {
                        RemoveStateFlag(CustomCheckState.Disabled, true);
                    }
                    base.Enabled = value;
                }
            }
        }

        /// <summary>
        /// Changing the scale only resizes the control; setting an equal value does nothing.
        /// </summary>
        public float ScaleSize
        {
            get
            {
                return _scale;
            }
            set
            {
                if (_scale != value)
                {
                    _scale = value;
                    UpdateSize();
                }
            }
        }

        /// <summary>
        /// Swaps Unchecked and Checked in two steps and then syncs base.Checked. Starting from
        /// Unchecked|Hover, the removal gives Hover (event, no image lookup) and the addition gives
        /// Checked|Hover (image lookup, event).
        /// </summary>
        public new bool Checked
        {
            get
            {
                return IsStateFlagSet(CustomCheckState.Checked);
            }
            set
            {
                if (value != IsStateFlagSet(CustomCheckState.Checked))
                {
                    if (value)
                    {
                        RemoveStateFlag(CustomCheckState.Unchecked, false);
                        AddStateFlag(CustomCheckState.Checked, true);
                    }
                    else
                    {
                        RemoveStateFlag(CustomCheckState.Checked, false);
                        AddStateFlag(CustomCheckState.Unchecked, true);
                    }
                    base.Checked = value;
                }
            }
        }

        /// <summary>
        /// Hover is set only while the control is visible; clearing it always proceeds.
        /// </summary>
        public bool MouseOver
        {
            get
            {
                return IsStateFlagSet(CustomCheckState.Hover);
            }
            set
            {
                if (value != IsStateFlagSet(CustomCheckState.Hover))
                {
                    if (value)
                    {
                        if (Visible)
                        {
                            AddStateFlag(CustomCheckState.Hover, true);
                        }
                    }
                    else
                    {
                        RemoveStateFlag(CustomCheckState.Hover, true);
                    }
                }
            }
        }

        /// <summary>
        /// A press also requires the control to be visible, and AddStateFlag refuses it while
        /// disabled.
        /// </summary>
        public bool MouseDown
        {
            get
            {
                return IsStateFlagSet(CustomCheckState.Pressed);
            }
            set
            {
                if (value != IsStateFlagSet(CustomCheckState.Pressed))
                {
                    if (value)
                    {
                        if (Visible)
                        {
                            AddStateFlag(CustomCheckState.Pressed, true);
                        }
                    }
                    else
                    {
                        RemoveStateFlag(CustomCheckState.Pressed, true);
                    }
                    // Fires only on a release that actually cleared Pressed, with the pointer
                    // still over an enabled control. A press refused while disabled leaves the
                    // flag clear, so its release matches the current value and raises nothing.
                    if (MouseOver && !value && Enabled)
                    {
                        if (CheckChangedRequestEvent != null)
                        {
                            CheckChangedRequestEvent(this, EventArgs.Empty);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The control paints the parent's pixels as its background, so any parent invalidation
        /// overlapping Bounds (both in parent coordinates) forces a repaint here.
        /// </summary>
        private void _parent_Invalidated(object sender, InvalidateEventArgs e)
        {
            if (e.InvalidRect.IntersectsWith(Bounds))
            {
                Invalidate();
            }
        }

        #endregion Properties
    }
}
