/*
 * Owner-drawn WinForms button that paints one image per visual state, optionally overlaid with an
 * icon animation. Mouse and Enabled changes set or clear flags in _state under _stateLock. Each
 * real change goes through UpdateState, which raises StateChangeEvent and invalidates, and OnPaint
 * then calls PaintThis. PaintThis maps the flags to a single image key, with Disabled taking
 * priority over Pressed and Pressed over Hover. Images are registered one per state with
 * SetStateImage, and the control sizes itself from the background image or the Normal image times
 * ScaleSize. Stored image leases and the animation are disposed with the button.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Valdano.Utility.Helpers;
using Valdano.Utility.Log;
using Valdano.Utility.ResourceManagement;

namespace Valdano.Controls
{
	public class CustomButton : Button
	{
		public event EventHandler StateChangeEvent;

		#region Enums

		/// <summary>
		/// Single bits (1, 4, 8, 32) so states can combine; images are still looked up by one flag
		/// only.
		/// </summary>
		[Flags]
		public enum CustomButtonState
		{
			None = 0,
			Normal = 1 << 0,
			Hover = 1 << 2,
			Pressed = 1 << 3,
			Disabled = 1 << 5,
		}

		#endregion

		#region Fields (with logic)

		private AnimationLease _iconAnimation;
		private CustomButtonState _state = CustomButtonState.Normal;
		/// <summary>
		/// Guards every read and write of _state; the Enabled getter re-enters it from
		/// AddStateFlag, which Monitor allows on the same thread.
		/// </summary>
		private object _stateLock = new object();
		private Dictionary<CustomButtonState, ImageLease> _images = new Dictionary<CustomButtonState, ImageLease>();
		private float _scale = 1;

		#endregion

		#region Constructor

		public CustomButton()
			: base()
		{
			SetStyle(ControlStyles.StandardDoubleClick, true);
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			SetStyle(ControlStyles.UserPaint, true);
			SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
			SetStyle(ControlStyles.Selectable, true);
			// With Opaque set and an empty OnPaintBackground, no background is drawn; OnPaint
			// clears to white itself.
			SetStyle(ControlStyles.Opaque, true);
			BackColor = Color.Transparent;
		}

		#endregion

		#region Methods

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_images != null)
				{
					lock (_images)
					{
						// The button owns each lease stored in _images; a lease passed for a state
						// that already had one was never stored and is not disposed here.
						foreach (ImageLease item in _images.Values)
						{
							item.Dispose();
						}
						_images.Clear();
						_images = null;
					}
				}

				if (_iconAnimation != null)
					_iconAnimation.Dispose();
				_iconAnimation = null;
				_stateLock = null;
				StateChangeEvent = null;
			}
			base.Dispose(disposing);
		}

		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
			// Do not allow the background to be painted.
		}

		protected override void OnPaint(PaintEventArgs pevent)
		{
			// A None state falls back to the stock Button painting.
			if (_state == CustomButtonState.None)
			{
				base.OnPaint(pevent);
				return;
			}
			pevent.Graphics.Clear(Color.White);
			PaintThis(pevent);
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			MouseOver = true;
			base.OnMouseEnter(e);
		}

		protected override void OnMouseDown(MouseEventArgs mevent)
		{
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
			// Pressed is cleared before Hover, so leaving while the button is held ends in plain
			// Normal.
			MouseDown = false;
			MouseOver = false;
			base.OnMouseLeave(e);
		}

		#endregion

		#region Properties

		public new Image BackgroundImage
		{
			get { return base.BackgroundImage; }
			set
			{
				base.BackgroundImage = value;
				UpdateSize();
				UpdateState();
			}
		}

		/// <summary>
		/// Hides Control.Enabled and reads the Disabled flag. Only a real change toggles the flag,
		/// the icon animation and base.Enabled. Turning it off always clears Hover and Pressed,
		/// even if the button was already disabled.
		/// </summary>
		public new bool Enabled
		{
			get { return !IsStateFlagSet(CustomButtonState.Disabled); }
			set
			{
				if (value != !IsStateFlagSet(CustomButtonState.Disabled))
				{
					if (!value)
					{
						AddStateFlag(CustomButtonState.Disabled);
						if (_iconAnimation != null)
							_iconAnimation.StopAnimation();
					}
					else
					{
						RemoveStateFlag(CustomButtonState.Disabled);
						if (_iconAnimation != null)
							_iconAnimation.StartAnimation();
					}
					base.Enabled = value;
				}
				if (!value)
				{
					RemoveStateFlag(CustomButtonState.Hover);
					RemoveStateFlag(CustomButtonState.Pressed);
				}
			}
		}

		public new bool Visible
		{
			get { return base.Visible; }
			set
			{
				try
				{
					base.Visible = value;
					if (value && Enabled)
					{
						if (_iconAnimation != null)
							_iconAnimation.StartAnimation();
					}
					else
					{
						if (_iconAnimation != null)
							_iconAnimation.StopAnimation();
					}
				}
				catch (Exception ex)
				{
					Logging.Add(ex);
				}
			}
		}

		public float ScaleSize
		{
			get { return _scale; }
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
		/// Worked sequence from Normal (1): entering gives Hover (4), pressing gives Hover|Pressed
		/// (12), releasing gives Hover|Normal (5), which still paints as Hover, and leaving returns
		/// to Normal (1).
		/// </summary>
		public bool MouseOver
		{
			get { return IsStateFlagSet(CustomButtonState.Hover); }
			set
			{
				if (value != IsStateFlagSet(CustomButtonState.Hover))
				{
					if (value)
					{
						// Hover is only taken while the button is visible and enabled; clearing it
						// always restores Normal.
						if (Visible && Enabled)
						{
							RemoveStateFlag(CustomButtonState.Normal);
							AddStateFlag(CustomButtonState.Hover);
						}
					}
					else
					{
						RemoveStateFlag(CustomButtonState.Hover);
						AddStateFlag(CustomButtonState.Normal);
					}
				}
			}
		}

		public bool MouseDown
		{
			get { return IsStateFlagSet(CustomButtonState.Pressed); }
			set
			{
				if (value != IsStateFlagSet(CustomButtonState.Pressed))
				{
					if (value)
					{
						if (Visible && Enabled)
						{
							AddStateFlag(CustomButtonState.Pressed);
							RemoveStateFlag(CustomButtonState.Normal);
						}
					}
					else
					{
						RemoveStateFlag(CustomButtonState.Pressed);
						AddStateFlag(CustomButtonState.Normal);
						// The click itself is raised by the base button's mouse-up handling.
					}
				}
			}
		}

		#endregion

		#region Methods

		#region Public

		public void PaintThis(PaintEventArgs pevent)
		{
			ImageLease image = null;
			// ClientRectangle is in this control's own coordinates, matching its Graphics.
			Rectangle rect = ClientRectangle;
			Boolean isDisabled = false;
			CustomButtonState state = _state;

			try
			{
				pevent.Graphics.FillRectangle(Brushes.Transparent, pevent.ClipRectangle);
				if (!rect.IsEmpty)
				{
					// isDisabled comes from the snapshot and decides whether the image is drawn in
					// its disabled form.
					if (isDisabled = FlagsEnumHelper<CustomButtonState>.IsSet(state, CustomButtonState.Disabled))
					{
						state = FlagsEnumHelper<CustomButtonState>.RemoveValue(state, CustomButtonState.Disabled);
					}

					// The highest-priority flag that is set becomes the lookup key; if none of the
					// three is set, the snapshot is used, for example plain Normal.
					if (IsStateFlagSet(CustomButtonState.Disabled))
						state = CustomButtonState.Disabled;
					else if (IsStateFlagSet(CustomButtonState.Pressed))
						state = CustomButtonState.Pressed;
					else if (IsStateFlagSet(CustomButtonState.Hover))
						state = CustomButtonState.Hover;

					if (_images != null)
					{
						lock (_images)
						{
							_images.TryGetValue(state, out image);
						}
					}
					// With no image under the chosen key, only the focus rectangle can be drawn.
					if (image != null)
					{
						if (isDisabled)
						{
							image.DrawImageDisabled(pevent.Graphics, rect);
						}
						else
						{
							image.DrawImage(pevent.Graphics, rect);
							// The icon animation is drawn over the state image except while the
							// button is pressed or disabled.
							if (state != CustomButtonState.Pressed && _iconAnimation != null)
								_iconAnimation.DrawImage(pevent.Graphics, rect);
						}
					}
					if (Focused)
					{
						ControlPaint.DrawFocusRectangle(pevent.Graphics, rect);
					}
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "This exception will always be lightweight")]
		public void SetStateImage(CustomButtonState state, ImageLease img)
		{
			if (img == null)
			{
				throw new ArgumentNullException("img");
			}
			// Images must be keyed by a real state; the first image given for a state is kept and
			// later ones are ignored.
			if (state == CustomButtonState.None)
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

			// Resizes at once, so registering the Normal image sets the button's size when there
			// is no background image.
			UpdateSize();
		}

		public void SetIconAnimation(AnimationLease anim)
		{
			_iconAnimation = anim;
			if (_iconAnimation != null)
			{
				// The animation's events only re-raise StateChangeEvent; they do not invalidate
				// the button.
				_iconAnimation.AnimationSpeed = 100;
				_iconAnimation.AnimationEvent += new EventHandler(_iconAnimation_AnimationEvent);
			}
		}

		#endregion

		#region Private

		/// <summary>
		/// The background image wins over the Normal image. Sizes are scaled and truncated, so a
		/// 40×30 image at ScaleSize 1.5 gives 60×45. With neither image, the size is left as it is.
		/// </summary>
		private void UpdateSize()
		{
			if (BackgroundImage != null)
			{
				this.Size = new Size((Int32)(BackgroundImage.Width * _scale), (Int32)(BackgroundImage.Height * _scale));
			}
			else
			{
				ImageLease normalImage = null;

				if (_images != null)
				{
					lock (_images)
					{
						_images.TryGetValue(CustomButtonState.Normal, out normalImage);
					}
				}
				if (normalImage != null)
				{
					this.Size = new Size((Int32)(normalImage.ImageSize.Width * _scale), (Int32)(normalImage.ImageSize.Height * _scale));
				}
			}
		}

		private void AddStateFlag(CustomButtonState state)
		{
			CustomButtonState tempState;
			lock (_stateLock)
			{
				tempState = _state;
				Boolean visibileState = true;
				// Hover and Pressed cannot be added while disabled; other flags can.
				if (!Enabled && (state == CustomButtonState.Pressed || state == CustomButtonState.Hover))
					visibileState = false;

				if (visibileState)
				{
					_state = FlagsEnumHelper<CustomButtonState>.SetValue(tempState, state);
					// Only a real change raises StateChangeEvent and repaints, and handlers run
					// while _stateLock is held.
					if (tempState != _state)
						UpdateState();
				}
			}
		}

		private void RemoveStateFlag(CustomButtonState state)
		{
			CustomButtonState tempState;
			lock (_stateLock)
			{
				tempState = _state;
				_state = FlagsEnumHelper<CustomButtonState>.RemoveValue(tempState, state);
				if (tempState != _state)
					UpdateState();
			}
		}

		private Boolean IsStateFlagSet(CustomButtonState state)
		{
			lock (_stateLock)
			{
				return FlagsEnumHelper<CustomButtonState>.IsSet(_state, state);
			}
		}

		private void UpdateState()
		{
			if (StateChangeEvent != null)
				StateChangeEvent(this, EventArgs.Empty);
			Invalidate();
		}

		private void _iconAnimation_AnimationEvent(object sender, EventArgs e)
		{
			if (StateChangeEvent != null)
				StateChangeEvent(this, EventArgs.Empty);
		}

		#endregion

		#endregion
	}
}
