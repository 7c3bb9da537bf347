/*
 * Draws a button whose picture is chosen from images registered per state, with the parent's
 * pixels painted underneath. Mouse, focus, enabled and On changes all funnel into UpdateState,
 * which picks the current state and repaints only when it differs. The control's size comes from
 * the background image or the On image, multiplied by ScaleSize. The image dictionary is locked on
 * every access and emptied on disposal, after which it is null.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Valdano.Utility;
using Valdano.Utility.Log;
using Valdano.Utility.ResourceManagement;

namespace Valdano.Controls {
	public class TwoStateButton : Button {
		TwoStateButtonState _state = TwoStateButtonState.None;
		/// <summary>
		/// Holds one lease per state. Leases stored here are disposed with the control.
		/// </summary>
		Dictionary<TwoStateButtonState, ImageLease> _images = new Dictionary<TwoStateButtonState, ImageLease>();
		bool _on = false;
		bool _mouseOver = false;
		bool _mouseDown = false;
		bool _focused = false;
		float _scale = 1.0f;

		public TwoStateButton () : base () {
			SetStyle (ControlStyles.StandardDoubleClick, true);
			SetStyle (ControlStyles.AllPaintingInWmPaint, true);
			SetStyle (ControlStyles.UserPaint, true);
			SetStyle (ControlStyles.SupportsTransparentBackColor, true);
			SetStyle (ControlStyles.OptimizedDoubleBuffer, true);
			SetStyle (ControlStyles.Selectable, true);
			SetStyle (ControlStyles.ResizeRedraw, true);					
			BackColor = Color.Transparent;
			UpdateState ();
		}

		protected override CreateParams CreateParams {
			get {
				CreateParams params_temp = base.CreateParams;
				params_temp.ExStyle |= 0x20;
				return params_temp;
			}
		}

		#region Public Properties

		public Image BackgroundImage {
			get {
				return base.BackgroundImage;
			}
			set {
				base.BackgroundImage = value;
				UpdateSize ();
				UpdateState ();
			}
		}

		/// <summary>
		/// Setting the same value does nothing. Otherwise the control is resized.
		/// </summary>
		public float ScaleSize {	get { return _scale; } set { if (_scale != value) { _scale = value; UpdateSize (); } } }

		public bool On { get { return _on; } set { if (_on != value) { _on = value;	UpdateState (); } } }

		#endregion //	Public Properties

		protected override void Dispose (bool disposing) {
			// Each lease is disposed, and the dictionary is set to null. Later calls to
			// SetStateImage, OnPaint and UpdateSize check for null and skip the images.
			if (disposing && _images != null) {
				lock (_images) {
					foreach (ImageLease image_lease in _images.Values) {
						image_lease.Dispose ();
					}
					_images.Clear ();
					_images = null;
				}
			}
			base.Dispose (disposing);
		}

		protected override void OnLostFocus (EventArgs e) {
			if (_focused) {
				_focused = false;
				Invalidate ();
			}
			base.OnLostFocus (e);
		}

		protected override void OnGotFocus (EventArgs e) {
			if (!_focused) {
				_focused = true;
				UpdateState ();
				Invalidate ();
			}
			base.OnGotFocus (e);
		}

		protected override void OnMouseDown (MouseEventArgs mevent) {
			if (!_mouseDown) {
				_mouseDown = true;
				UpdateState ();
				Invalidate ();
			}
			base.OnMouseDown (mevent);
		}

		protected override void OnMouseUp (MouseEventArgs mevent) {
			if (_mouseDown) {
				_mouseDown = false;
				UpdateState ();
				Invalidate ();
			}
			base.OnMouseUp (mevent);
		}

		protected override void OnMouseLeave (EventArgs e) {
			// This clears the pressed flag without calling UpdateState, so only the invalidate
			// repaints it. The hover branch below recomputes the state.
			if (_mouseDown) {
				_mouseDown = false;
				Invalidate();
			}       	
			if (_mouseOver) {
				_mouseOver = false;
				UpdateState();
			}
			base.OnMouseLeave (e);
		}

		protected override void OnMouseEnter (EventArgs e) {
			if (!_mouseOver) {
				_mouseOver = true;
				UpdateState ();
			}
			base.OnMouseEnter (e);
		}

		protected override void OnPaint (PaintEventArgs pevent) {
			ImageLease imageLease = null;

			Rectangle clientRect = this.ClientRectangle;

			// The parent is drawn first so that transparent parts of the image show what lies
			// behind the control.
			PaintParentPackground (pevent.Graphics, this.Bounds);

			//	we don't have an image to draw, start event chaining
			if (_state == TwoStateButtonState.None) {
				base.OnPaint (pevent);
				return;
			}

			if (clientRect.IsEmpty == false) {
				if (_images != null) {
					lock (_images) {
						if (_images.ContainsKey (_state)) {
							imageLease = _images[_state];
						}
					}
				}

				if (imageLease != null) {
					imageLease.DrawImage (pevent.Graphics, clientRect);
				}
				if (_focused) {
					// Shrinking by one pixel keeps the focus rectangle inside the client area.
					clientRect.Inflate (-1, -1);
					ControlPaint.DrawFocusRectangle (pevent.Graphics, clientRect);
				}
			}
		}

		/// <summary>
		/// Empty because OnPaint already paints the parent's pixels as the background.
		/// </summary>
		protected override void OnPaintBackground (PaintEventArgs pevent) {
			//	do nothing here since the native paint will handle this
		}

		protected override void OnEnabledChanged (EventArgs e) {
			UpdateState();
			base.OnEnabledChanged (e);
		}

		/// <summary>
		/// Throws on a null lease or on None. If a state already has a lease, the first one is kept
		/// and the new one is not stored. Nothing is stored after disposal.
		/// </summary>
		public void SetStateImage (TwoStateButtonState state, ImageLease img) {
			if (img == null) {
				throw new ArgumentNullException ("img");
			}
			if (state == TwoStateButtonState.None) {
				throw new Exception ("Invalid state image");
			}

			if (_images != null) {
				lock (_images) {
					if (_images.ContainsKey (state) == false) {
						_images.Add (state, img);
					}
				}
			}

			UpdateSize();
		}

		protected void PaintParentPackground (Graphics g, Rectangle rect) {
			try {
				if (this.Parent != null) {
					// Shifting by the control's position makes the parent, painting in its own
					// coordinates, land under this control.
					g.TranslateTransform (-rect.X, -rect.Y);
					rect.Width += 1;
					rect.Height += 1;
					rect.X -= 1;
					rect.Y -= 1;

					try {
						using (PaintEventArgs pe = new PaintEventArgs (g, rect)) {
							pe.Graphics.SetClip (rect);
							InvokePaintBackground (this.Parent, pe);
							InvokePaint (this.Parent, pe);
						}
					} finally {
						g.TranslateTransform (rect.X, rect.Y);
					}
				}
			} catch (Exception exception) {
				Logging.Add (exception);
			}
		}

		void UpdateCursor () {
			if (_mouseOver && Enabled) {
				Cursor = Cursors.Hand;
			}
			else {
				Cursor = Cursors.Arrow;
			}
		}

		/// <summary>
		/// Sizes are truncated. For example, a 33x20 image at scale 1.5 gives 49x30.
		/// </summary>
		void UpdateSize () {
			if (BackgroundImage != null) {
				Size = new Size ((int)(BackgroundImage.Width * _scale), (int)(BackgroundImage.Height * _scale));
			}
			else {
				ImageLease image = null;
				if (_images != null) {
					lock (_images) {
						// Without a background image, the On image sets the size, so it should be
						// registered before other states are relied on for layout.
						_images.TryGetValue (TwoStateButtonState.On, out image);
					}
				}
				if (image != null) {
					Size = new Size ((int)(image.ImageSize.Width * _scale), (int)(image.ImageSize.Height * _scale));
				}
			}
		}

		/// <summary>
		/// Priority is background image, then disabled, then hover, then On or Off. With On true
		/// and the mouse over, the state is Hot, and leaving the button returns it to On. The
		/// cursor is updated on every call, even when the state is unchanged.
		/// </summary>
		void UpdateState () {
			TwoStateButtonState newState = TwoStateButtonState.None;
			if (BackgroundImage != null) {
				newState = TwoStateButtonState.None;
			}
			else if (Enabled) {
				if (_mouseOver) {
					newState = TwoStateButtonState.Hot;
				}
				else if (_on) {
					newState = TwoStateButtonState.On;
				}
				else {
					newState = TwoStateButtonState.Off;
				}
			}
			else {
				newState = TwoStateButtonState.Disabled;
			}
			UpdateCursor();
			if (newState != _state) {
				_state = newState;
				Invalidate ();
			}
		}

		#region Enum

		/// <summary>
		/// The values are used as dictionary keys and compared for equality, not combined as flags.
		/// </summary>
		[Flags]
		public enum TwoStateButtonState {
			None = 0x000,
			On = 0x001,
			Off = 0x002,
			Hot = 0x003,
			Disabled = 0x004
		}

		#endregion //	Enum
	}
}
