#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using Valdano.Controls.Internal;
using Valdano.Utility.ResourceManagement;

#endregion

namespace Valdano.Controls
{
	/// <summary>
	/// Represents common appearances and styles for a WiCenterButton based 
	/// on the sample size and default images used in the Client.  Use of 
	/// images of different sizes will cause subtle formatting issues, so 
	/// it is best to use these images for consistency.
	/// </summary>
	[ToolboxItem(typeof(WiCenterButton))]
	public class WiCenterButton : Control, IButtonControl
	{
		// styles for dialog buttons
		public static Color ButtonTextColor = Color.FromArgb(0, 0x1F, 130);
		public static Color ButtonTextColorPressed = Color.FromArgb(0xFF, 0xFF, 0xFF);
		public static Font ButtonTextFont = new Font("Arial", 10, FontStyle.Regular, GraphicsUnit.Point);
        public static Color ButtonTextColorDisabled = Color.FromArgb(50, 0, 0x1F, 130);
        public static Color DialogButtonColor = Color.FromArgb(0, 0x1F, 130);
        public static Font DialogFontMedium = new Font(FontFamily.GenericSansSerif, 9.0f, FontStyle.Regular, GraphicsUnit.Point);

		#region Internal Fields

		ContentAlignment _contentAligntment = ContentAlignment.TopLeft;

		int _maxImageHeight = 0;
		int _maxImageWidth = 0;

		InternalState _internalStates = InternalState.Normal;
		WiCenterButtonState _buttonState = WiCenterButtonState.Normal;
		WiCenterButtonStyles _buttonStyles = WiCenterButtonStyles.None;

		SortedList<WiCenterButtonState, WiCenterImageSet> ImageSets = new SortedList<WiCenterButtonState, WiCenterImageSet>();
		SortedList<WiCenterButtonState, ImageLease> Icons = new SortedList<WiCenterButtonState, ImageLease>();
		SortedList<WiCenterButtonState, Color> ForeColors = new SortedList<WiCenterButtonState, Color>();

		WiCenterImageSet _imageSet;
		ImageLease _icon;

		bool _isCheckable = false;
		bool _isChecked = false;

		Font _font = new Font(FontFamily.GenericSansSerif, 8, FontStyle.Regular, GraphicsUnit.Pixel);
		Pen _textFocusedPen = new Pen(SystemColors.ButtonShadow, 2);
		bool _useTextFocusOutline = false;

		Point _iconLocation = new Point(0, 0);
		PointF _textLocation = new PointF(0f, 0f);
		SizeF _textSizeF = new SizeF(0f, 0f);
		WiCenterButtonTextRelation _textRelation = WiCenterButtonTextRelation.IconBeforeText;
		Point _textAndIconOffset = new Point(0, 0);
		int _textAndIconSpacing = 5;

		WiCenterButtonDisplayStyle _displayStyle = WiCenterButtonDisplayStyle.TextAndIcon;

		Control _parent;

		#endregion

		#region Constructors

		public WiCenterButton()
		{
			ControlImageHelper.Start();
			InitializeComponent();
			SetStyles();

			_textFocusedPen.DashPattern = new float[] { 1, 1 };
		}

		#endregion

		#region Protected Fields

		public bool MouseOver
		{
			get { return StateIsActive( InternalState.MouseOver ); }
		}

		/// <summary>
		/// Returns the WiCenterImageSet that this WiCenterButton is currently
		/// using for background images.
		/// </summary>
    	public WiCenterImageSet CurrentImageSet
    	{
    		get
    		{
    			return _imageSet;
    		}
    	}

		public void AddForeColor(WiCenterButtonState buttonState, Color foreColor)
		{
			if( ForeColors.ContainsKey( buttonState ) == false )
			{
				ForeColors.Add( buttonState, foreColor );
			}
			else
			{
				ForeColors[buttonState] = foreColor;
			}

			RefreshStates( false );
		}

		public void AddIcon(WiCenterButtonState buttonState, ImageLease imageLease )
		{
			ImageLease existingIcon;

			if( Icons.TryGetValue( buttonState, out existingIcon) == false )
			{
				Icons.Add( buttonState, imageLease );
			}
			else
			{
				// Replacing the icon for a state disposes the previous lease, so callers must not
				// keep using it.
				Icons.Remove( buttonState );
				existingIcon.Dispose();

				Icons.Add(buttonState, imageLease);
			}

			RefreshStates( false );
		}

		public void AddImageSet(WiCenterButtonState buttonState, WiCenterImageSet imageSet)
		{
			WiCenterImageSet existingSet;

			// The largest image sizes are tracked only when a state gets its first set. Replacing
			// a state's set does not update them.
			if (ImageSets.TryGetValue(buttonState, out existingSet) == false)
			{
				ImageSets.Add(buttonState, imageSet);

				bool heightChange = false;

				// we have to make sure all image sets are the same or have an image so 
				// we can get dimensions from it
				if (imageSet.Image != null && _maxImageHeight < imageSet.Image.Height)
				{
					_maxImageHeight = imageSet.Image.Height;
					heightChange = true;
				}

				if (imageSet.ImageRight != null && _maxImageHeight < imageSet.ImageRight.Height)
				{
					_maxImageHeight = imageSet.ImageRight.Height;
					heightChange = true;
				}

				if (imageSet.ImageLeft != null && _maxImageHeight < imageSet.ImageLeft.Height)
				{
					_maxImageHeight = imageSet.ImageLeft.Height;
					heightChange = true;
				}

				// This call only tests the style and discards the result. The height itself
				// changes later, through HandleAutoSize.
				if (heightChange)
					StyleIsActive(WiCenterButtonStyles.AutoSizeButtonHeight);

				if (imageSet.Image != null && _maxImageWidth < imageSet.Image.Width)
				{
					_maxImageWidth = imageSet.Image.Width;

					if (StyleIsActive(WiCenterButtonStyles.AutoSizeButtonWidth))
						this.Size = new Size(_maxImageWidth + (int)_textSizeF.Width, this.Size.Height);
				}
			}
			else
			{
				// The replaced image set is not disposed here, unlike a replaced icon.
				ImageSets[buttonState] = imageSet;
			}

			RefreshStates(false);
		}

		protected void PaintParentBackground( Graphics g )
		{
			Rectangle clipRect = this.Bounds;

			try
			{
				if (this.Parent != null)
				{
					// The shift makes the parent draw in its own coordinates, so its pixels under
					// this control's Bounds land at the control's origin.
					g.TranslateTransform(-clipRect.X, -clipRect.Y);

					// clears a spot a bit larger so we don't get ghosting
					clipRect.Width += 1;
					clipRect.Height += 1;
					clipRect.X -= 1;
					clipRect.Y -= 1;

					PaintEventArgs pea = new PaintEventArgs(g, clipRect);
					try
					{
						pea.Graphics.SetClip(clipRect);

						// A parent that implements ITransparentParent paints itself. Any other
						// parent has its background and paint handlers invoked directly.
						if (this.Parent is ITransparentParent)
						{
							(this.Parent as ITransparentParent).ITransparentParent_Paint(pea);
						}
						else
						{
							InvokePaintBackground(this.Parent, pea);
							InvokePaint(this.Parent, pea);
						}
					}
					finally
					{
						pea.Dispose();
						g.ResetClip();
						g.ResetTransform();
					}
				}
			}
			catch (Exception exc)
			{
				Utility.Log.Logging.Add(exc);
			}
		}

		private void AlignContentsBottom()
		{
			// assumes the control height is set already!
			Size iconSize = new Size(0, 0);

			if( _icon != null )
				iconSize = _icon.DisplaySize;

			// align icon
			_iconLocation.Y = ClientSize.Height - iconSize.Height - Padding.Bottom;
			_textLocation.Y = ClientSize.Height - _textSizeF.Height - Padding.Bottom;
		}

		private void AlignContentsCenter()
		{
			// assumes the control width has been set already!
			Size iconSize = new Size(0, 0);

			if( _icon != null )
				iconSize = _icon.DisplaySize;

			switch( _displayStyle )
			{
				case WiCenterButtonDisplayStyle.TextAndIcon:
					switch( _textRelation )
					{
						case WiCenterButtonTextRelation.IconBeforeText:
							// This assumes Text is not null.
							if (_icon != null && Text.Length > 0)
							{
								// wow we need to split the difference
								_iconLocation.X = ( Width - iconSize.Width - (int)_textSizeF.Width - _textAndIconSpacing ) / 2;
								_textLocation.X = _iconLocation.X + iconSize.Width + _textAndIconSpacing;
							}
							else if (_icon != null)
							{
								_iconLocation.X = ( Width - iconSize.Width ) / 2;
							}
							else
							{
								_textLocation.X = ( Width - _textSizeF.Width ) / 2;
							}
							break;
						case WiCenterButtonTextRelation.TextBeforeIcon:
							_textLocation.X = ( Width - iconSize.Width - (int)_textSizeF.Width - _textAndIconSpacing ) / 2;
							_iconLocation.X = (int)_textLocation.X + (int)_textSizeF.Width + _textAndIconSpacing;
							break;
					}
					break;

				case WiCenterButtonDisplayStyle.IconOnly:
					_iconLocation.X = ( Width - iconSize.Width ) / 2;
					break;

				case WiCenterButtonDisplayStyle.TextOnly:
					// The extra -1 moves centred text-only content one pixel left.
					_textLocation.X = ( Width - _textSizeF.Width ) / 2 - 1;
					break;
			}
		}

		private void AlignContentsLeft()
		{
			// assumes the control width has been set already!
			Size iconSize = new Size(0, 0);

			if( _icon != null )
				iconSize = _icon.DisplaySize;

			switch( _displayStyle )
			{
				case WiCenterButtonDisplayStyle.TextAndIcon:
					switch( _textRelation )
					{
						case WiCenterButtonTextRelation.IconBeforeText:
							if( _icon != null )
							{
								_iconLocation.X = Padding.Left;
								_textLocation.X = _iconLocation.X + iconSize.Width + _textAndIconSpacing;
							}
							else
								_textLocation.X = Padding.Left;
							break;
						case WiCenterButtonTextRelation.TextBeforeIcon:
							if (Text != null && Text.Length > 0)
							{
								_textLocation.X = Padding.Left;
								_iconLocation.X = (int)_textLocation.X + (int)_textSizeF.Width + _textAndIconSpacing;
							}
							else
								_iconLocation.X = Padding.Left;
							break;
					}
					break;

				case WiCenterButtonDisplayStyle.IconOnly:
					_iconLocation.X = Padding.Left;
					break;

				case WiCenterButtonDisplayStyle.TextOnly:
					_textLocation.X = Padding.Left;
					break;
			}
		}

		private void AlignContentsMiddle()
		{
			Size iconSize = new Size(0, 0);

			if( _icon != null )
				iconSize = _icon.DisplaySize;

			// align icon
			_iconLocation.Y = ( Height - iconSize.Height ) / 2;
			_textLocation.Y = ( Height - _textSizeF.Height ) / 2;
		}

		private void AlignContentsRight()
		{
			Size iconSize = new Size(0, 0);

			if( _icon != null )
				iconSize = _icon.DisplaySize;

			switch( _displayStyle )
			{
				case WiCenterButtonDisplayStyle.TextAndIcon:
					switch( _textRelation )
					{
						case WiCenterButtonTextRelation.IconBeforeText:
							if (_icon != null && Text.Length > 0)
							{
								// The group is right-aligned, so the text's right edge sits at
								// Width minus Padding.Right and the icon is placed before it.
								_iconLocation.X = Width - Padding.Right - (int)_textSizeF.Width - _textAndIconSpacing - iconSize.Width;
								_textLocation.X = Width - Padding.Right - (int)_textSizeF.Width;
							}
							else if (_icon != null)
								_iconLocation.X = Width - Padding.Right - iconSize.Width;
							else
								_textLocation.X = Width - Padding.Right - _textSizeF.Width;
							break;
						case WiCenterButtonTextRelation.TextBeforeIcon:
							_textLocation.X = Width - Padding.Right - _textSizeF.Width - _textAndIconSpacing - iconSize.Width;
							_iconLocation.X = Width - Padding.Right - iconSize.Width;
							break;
					}
					break;

				case WiCenterButtonDisplayStyle.TextOnly:
					_textLocation.X = Width - Padding.Right - _textSizeF.Width;
					break;

				case WiCenterButtonDisplayStyle.IconOnly:
					_iconLocation.X = Width - Padding.Right - iconSize.Width;
					break;
			}
		}

		private void AlignContentsTop()
		{
			// align image
			_iconLocation.Y = Padding.Top;
			_textLocation.Y = Padding.Top;
		}

		private void DisableState( InternalState state )
		{
			// is this state active?
			if( StateIsActive( state ) )
			{
				// disable it
				_internalStates ^= state;
			}
		}

		private void EnableState( InternalState state )
		{
			// bitwise or it up
			_internalStates |= state;
		}

		/// <summary>
		/// Added to take the same behavior as the MS Implementing IButtonControl Library article
		/// </summary>
		/// <param name="value"></param>
		public void NotifyDefault( bool value )
		{
			// Does nothing when the value is unchanged, so there is no extra refresh.
			if( this.IsDefault == value )
				return;

			this.IsDefault = value;
		}

		/// <summary>
		/// Added to take the same behavior as the MS Implementing IButtonControl Library article
		/// </summary>
		public void PerformClick()
		{
			// The click is raised only when the control can be selected, as Selectable and Enabled
			// allow.
			if( this.CanSelect == true )
				this.OnClick( EventArgs.Empty );
		}

		/// <summary>
		/// Refreshes the layout of the contents based off the specified ContentAlignment value.
		/// </summary>
		private void RefreshLayout()
		{
			// MiddleCenter and the other cases each set Y first and then X. Values not listed here
			// leave the locations unchanged.
			switch( _contentAligntment )
			{
				case ContentAlignment.BottomCenter:
					AlignContentsBottom();
					AlignContentsCenter();
					break;

				case ContentAlignment.BottomLeft:
					AlignContentsBottom();
					AlignContentsLeft();
					break;

				case ContentAlignment.BottomRight:
					AlignContentsBottom();
					AlignContentsRight();
					break;

				case ContentAlignment.MiddleCenter:
					AlignContentsMiddle();
					AlignContentsCenter();
					break;

				case ContentAlignment.MiddleLeft:
					AlignContentsMiddle();
					AlignContentsLeft();
					break;

				case ContentAlignment.MiddleRight:
					AlignContentsMiddle();
					AlignContentsRight();
					break;

				case ContentAlignment.TopCenter:
					AlignContentsTop();
					AlignContentsCenter();
					break;

				case ContentAlignment.TopRight:
					AlignContentsTop();
					AlignContentsRight();
					break;

				case ContentAlignment.TopLeft:
					AlignContentsTop();
					AlignContentsLeft();
					break;
			}

			// The offset is applied after alignment, so it shifts both icon and text the same way
			// whatever the alignment is.
			if( _textAndIconOffset.IsEmpty == false )
			{
				_iconLocation = new Point( _iconLocation.X + _textAndIconOffset.X, _iconLocation.Y + _textAndIconOffset.Y );
				_textLocation = new PointF( _textLocation.X + _textAndIconOffset.X, _textLocation.Y + _textAndIconOffset.Y );
			}
		}

		private void RefreshButtonState()
		{
			if( StateIsActive( InternalState.Disabled ) )
			{
				// Checks run from highest to lowest priority, so Disabled wins over everything and
				// a key or mouse press over the mouse also being on the button gives PressedHot.
				// Reordering these branches changes which image set, icon and fore colour a
				// combined state picks.
				_buttonState = WiCenterButtonState.Disabled;
			}
			else if( StateIsActive( InternalState.KeyDown | InternalState.MouseOver ) )
			{
				_buttonState = WiCenterButtonState.PressedHot;
			}
			else if( StateIsActive( InternalState.MouseDown | InternalState.MouseOver ) )
			{
				_buttonState = WiCenterButtonState.PressedHot;
			}
			else if( StateIsActive( InternalState.KeyDown ) )
			{
				_buttonState = WiCenterButtonState.Pressed;
			}
			else if( StateIsActive( InternalState.MouseDown ) )
			{
				_buttonState = WiCenterButtonState.Pressed;
			}
			else if( StateIsActive( InternalState.MouseOver ) )
			{
				_buttonState = WiCenterButtonState.Hot;
			}
			else if( StateIsActive( InternalState.Focused ) )
			{
				_buttonState = WiCenterButtonState.Focused;
			}
			else if( StateIsActive( InternalState.Default ) )
			{
				_buttonState = WiCenterButtonState.Default;
			}
			else
				_buttonState = WiCenterButtonState.Normal;
		}

		/// <summary>
		/// Refreshes the state of the button based on the currently active internal states.
		/// </summary>
		private void RefreshStates( bool forceInvalidate )
		{
			// Image set, icon and fore colour each fall back in the same order: Checked (only
			// while enabled and checked), then the current state, then Normal, then the
			// lowest-sorted entry. Invalidate runs only when one of them actually changed or the
			// caller forces it.
			bool updateImage = forceInvalidate;

			// start by resetting the button state to standard
			RefreshButtonState();

			#region Set the Right Image Set
			// set the image based on the button state
			if( Enabled == true && _isChecked == true && ImageSets.ContainsKey( WiCenterButtonState.Checked ) == true )
			{
				if (_imageSet != ImageSets[WiCenterButtonState.Checked])
				{
					_imageSet = ImageSets[WiCenterButtonState.Checked];
					updateImage = true;
				}
			}
			else
			{
				if( ImageSets.ContainsKey( _buttonState ) == true )
				{
					if (_imageSet != ImageSets[_buttonState])
					{
						_imageSet = ImageSets[_buttonState];
						updateImage = true;
					}
				}
				else if( ImageSets.ContainsKey( WiCenterButtonState.Normal ) == true )
				{
					if ( _imageSet != ImageSets[WiCenterButtonState.Normal] )
					{
						_imageSet = ImageSets[WiCenterButtonState.Normal];
						updateImage = true;
					}
				}
				else if (ImageSets.Count > 0)
				{
					// just in case we already wrote a default image
					if ( _imageSet != ImageSets.Values[0] )
					{
						_imageSet = ImageSets.Values[0];
						updateImage = true;
					}
				}

			}
			#endregion

			#region Set the Right Icon
			if( _displayStyle == WiCenterButtonDisplayStyle.TextAndIcon ||
				_displayStyle == WiCenterButtonDisplayStyle.IconOnly )
			{

				// set the icon based on the button state
				if( Enabled == true && _isChecked == true && Icons.ContainsKey( WiCenterButtonState.Checked ) == true )
				{

					if (_icon != Icons[WiCenterButtonState.Checked])
					{
						_icon = Icons[WiCenterButtonState.Checked];
						updateImage = true;
					}
				}
				else if( Icons.ContainsKey( _buttonState ) == true && ( _buttonState != WiCenterButtonState.Hot || ( ( TopLevelControl == null )
					|| ( _buttonState == WiCenterButtonState.Hot && TopLevelControl != null && TopLevelControl.ContainsFocus == true ) ) ) )
				{
					if (_icon != Icons[_buttonState])
					{
						_icon = Icons[_buttonState];
						updateImage = true;
					}
				}
				else if (Icons.ContainsKey(WiCenterButtonState.Normal) == true)
				{
					if (_icon != Icons[WiCenterButtonState.Normal])
					{
						_icon = Icons[WiCenterButtonState.Normal];
						updateImage = true;
					}
				}
				else if (Icons.Count > 0)
				{
					// just in case we already wrote a default icon
					if (_icon != Icons.Values[0])
					{
						_icon = Icons.Values[0];
						updateImage = true;
					}
				}

			}
			#endregion

			#region Set the Right Color
			if( _displayStyle == WiCenterButtonDisplayStyle.TextAndIcon ||
				_displayStyle == WiCenterButtonDisplayStyle.TextOnly )
			{
				// set the color based on the button state
				if( Enabled == true && _isChecked == true && ForeColors.ContainsKey( WiCenterButtonState.Checked ) == true )
				{
					if (this.ForeColor != ForeColors[WiCenterButtonState.Checked])
					{
						this.ForeColor = ForeColors[WiCenterButtonState.Checked];
						updateImage = true;
					}
				}
				else if( ForeColors.ContainsKey( _buttonState ) == true && ( ( _buttonState != WiCenterButtonState.Hot )
					|| ( ( TopLevelControl == null )
					|| ( _buttonState == WiCenterButtonState.Hot && TopLevelControl != null && TopLevelControl.ContainsFocus == true ) ) ) )
				{
					if (this.ForeColor != ForeColors[_buttonState])
					{
						this.ForeColor = ForeColors[_buttonState];
						updateImage = true;
					}
				}
				else if (ForeColors.ContainsKey(WiCenterButtonState.Normal) == true)
				{
					if (this.ForeColor != ForeColors[WiCenterButtonState.Normal])
					{
						this.ForeColor = ForeColors[WiCenterButtonState.Normal];
						updateImage = true;
					}
				}
				else if (ForeColors.Count > 0)
				{
					// just in case we already wrote a default image
					if (this.ForeColor != ForeColors.Values[0])
					{
						this.ForeColor = ForeColors.Values[0];
						updateImage = true;
					}
				}
			}
			#endregion

			if (updateImage)
				Invalidate();
		}

		private void RefreshTextSize()
		{
			if ( String.IsNullOrEmpty(Text) == false && _font != null )
			{
				using (Graphics g = CreateGraphics())
				{
					// The measuring box is limited to 100 by 20 pixels, so longer text is measured
					// no wider than that. Five pixels of margin are then added.
					_textSizeF = g.MeasureString(Text, _font, new Size(100, 20), StringFormat.GenericTypographic);
					_textSizeF = new SizeF(_textSizeF.Width + 5, _textSizeF.Height); // add a little space for margin
				}
			}
			else
			{
				// Empty or null text has zero size. Painting in TextAndIcon mode then skips
				// drawing the text.
				_textSizeF = new Size(0, 0);
			}

			// kick off the auto resizing of button size based on text size
			HandleAutoSize();
		}

		private void HandleAutoSize()
		{
			try
			{
				int sizeHeight = Height;
				int sizeWidth = Width;

				// Height is the larger of image and text height plus 4. For example, a 24-pixel
				// image with 16-pixel text gives 28.
				if (StyleIsActive(WiCenterButtonStyles.AutoSizeButtonHeight))
					sizeHeight = (int)Math.Max(_maxImageHeight, _textSizeF.Height) + 4;

				// Width is image width plus text width plus 15. For example, 80 + 45.5 gives 140
				// after truncation.
				if (StyleIsActive(WiCenterButtonStyles.AutoSizeButtonWidth))
					sizeWidth = (int)(_maxImageWidth + _textSizeF.Width) + 15;

				// Setting Size raises OnSizeChanged, which calls back into here. This settles
				// because the same size is computed the second time and no further change is
				// raised.
				this.Size = new Size(sizeWidth, sizeHeight);
				RefreshLayout();
			}
			catch (Exception err)
			{
				Utility.Log.Logging.Add(err);
			}
		}

		public void SetButtonStyle( WiCenterButtonStyles style, bool value )
		{
			// Passing None with true clears every style. Passing None with false leaves the styles
			// unchanged, because XOR with zero does nothing.
			if( style == WiCenterButtonStyles.None && value == true )
			{
				_buttonStyles = WiCenterButtonStyles.None;
			}
			else if( value == true )
			{
				if( ( _buttonStyles & style ) != style )
					_buttonStyles |= style;
			}
			else
			{
				if( ( _buttonStyles & style ) == style )
					_buttonStyles ^= style;
			}

			HandleAutoSize();
		}

		/// <summary>
		/// Sets the control styling based on the intent of the WiCenterButton
		/// </summary>
		private void SetStyles()
		{
			SetStyle(ControlStyles.Selectable, true);
			SetStyle(ControlStyles.StandardClick, false);
			SetStyle(ControlStyles.Opaque, true);
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			SetStyle(ControlStyles.UserPaint, true);
			SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
			SetStyle(ControlStyles.ResizeRedraw, true);
			SetStyle(ControlStyles.EnableNotifyMessage, true);
		}

		private bool StateIsActive( InternalState internalState )
		{
			// With a combined mask this is true only when every flag in the mask is set. For
			// example, KeyDown | MouseOver needs both.
			return ( _internalStates & internalState ) == internalState;
		}

		private bool StyleIsActive( WiCenterButtonStyles buttonStyle )
		{
			// True only when every bit of buttonStyle is set. For None (zero) this is always true.
			return ( _buttonStyles & buttonStyle ) == buttonStyle;
		}

		#endregion

		#region Overrides

		/// <summary>
		/// Sets the use of some events when the parent of this control changes
		/// </summary>
		/// <param name="e"></param>
		protected override void OnParentChanged(EventArgs e)
		{
			// The handler moves from the old parent to the new one, so a button that is
			// re-parented never stays subscribed to two parents.
			Control newParent = Parent;

			if (_parent != newParent)
			{
				if (_parent != null)
				{
					_parent.Invalidated -= new InvalidateEventHandler(_parent_Invalidated);
				}

				_parent = newParent;

				if (_parent != null)
				{
					_parent.Invalidated += new InvalidateEventHandler(_parent_Invalidated);
				}
			}

			base.OnParentChanged(e);
		}

		protected override void OnClick( EventArgs e )
		{
			if( this._isCheckable == true )
			{
				this.Checked = !this._isChecked;
				this.RefreshStates( false );
			}
			base.OnClick( e );
		}

		protected override void OnForeColorChanged( EventArgs e )
        {
            base.OnForeColorChanged( e );
        }

		protected override void OnEnabledChanged(EventArgs e)
		{
			// Normal is toggled opposite to Disabled, but RefreshButtonState never reads the
			// Normal flag.
			if( Enabled == true )
			{
				DisableState( InternalState.Disabled );
				EnableState( InternalState.Normal );
			}
			else
			{
				EnableState( InternalState.Disabled );
				DisableState( InternalState.Normal );
			}

			RefreshStates( false );

			base.OnEnabledChanged(e);
		}

		protected override void OnGotFocus(EventArgs e)
		{
			EnableState( InternalState.Focused );
			// The focus outline is drawn in OnPaint, so a forced repaint is needed only when that
			// outline is in use.
			RefreshStates( this._useTextFocusOutline );

			base.OnGotFocus(e);
		}

		protected override void OnLayout(LayoutEventArgs levent)
		{
			RefreshLayout();
			base.OnLayout(levent);
		}

		protected override void OnLostFocus(EventArgs e)
		{
			DisableState( InternalState.Focused );
			RefreshStates( this._useTextFocusOutline );
			base.OnLostFocus(e);
		}

		protected override void OnKeyDown( KeyEventArgs e )
		{
			// A plain Escape moves focus to the parent, or to the grandparent if the parent
			// refuses it. It then returns before base.OnKeyDown, so KeyDown handlers never see it.
			if( e.Alt == false && e.Control == false && e.Shift == false && e.KeyCode == Keys.Escape )
			{
				if( this.Parent != null )
				{
					if( this.Parent.Focus() == false && this.Parent.Parent != null )
						this.Parent.Parent.Focus();
				}
				else
					this.InvokeLostFocus( this, new EventArgs() );

				return;
			}
			else if( e.KeyCode == Keys.Return || ( this._isCheckable == true && e.KeyCode == Keys.Space ) )
			{
				EnableState( InternalState.KeyDown );
				RefreshStates( false );
			}

			base.OnKeyDown( e );
		}

		protected override void OnKeyUp( KeyEventArgs e )
		{
			// Any key release clears KeyDown, not only Return or Space.
			DisableState( InternalState.KeyDown );
			RefreshStates( false );

			base.OnKeyUp( e );
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			if( e.Button == MouseButtons.Left )
			{
				EnableState( InternalState.MouseDown );
				RefreshStates( false );
				// Focus is taken on press, so the Focused state is already set when the mouse is
				// released.
				Focus();
			}

			base.OnMouseDown(e);
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			EnableState( InternalState.MouseOver );
			Cursor = Cursors.Hand;
			RefreshStates( false ); // update the background of the control			

			base.OnMouseEnter(e);
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			// MouseDown is cleared as well, so leaving while the button is held shows no pressed
			// look. Coming back will not restore it.
			DisableState( InternalState.MouseDown );
			DisableState( InternalState.MouseOver );
			Cursor = Cursors.Arrow;

			RefreshStates( false ); // update the background of the control	

			base.OnMouseLeave(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			if( e.Button == MouseButtons.Left )
			{
				DisableState( InternalState.MouseDown );
				RefreshStates( false );

				// DoEvents pumps pending messages, so the released image can paint before Click
				// handlers run. It can also run other queued input in the middle of this call.
				Application.DoEvents(); // give the repaint time to come through

				// Once IsDoubleClickable turns StandardClick on, the base class raises Click and
				// this path stays out, so one release never raises Click twice.
				if( this.GetStyle( ControlStyles.StandardClick ) == false )
				{
					// Click fires only if the cursor is still over the button when the left button
					// is released. Dragging off the button cancels the click.
					if( this.RectangleToScreen( this.ClientRectangle ).Contains( MousePosition ) )
						OnClick( EventArgs.Empty );
				}
			}

			base.OnMouseUp(e);
		}

		protected override void OnNotifyMessage( Message m )
		{
			// refresh the states on the 0x84 message
			if( m.Msg == 0x84 )
			{
				RefreshStates( false );
			}
		}

		protected override void OnPaint(PaintEventArgs pe)
		{
			try
			{
				// The button paints the parent's pixels under itself first because the Opaque
				// style and the empty OnPaintBackground leave nothing else behind the images.
				PaintParentBackground(pe.Graphics);

				// start with the image set
				if (_imageSet != null)
					_imageSet.Paint(pe, this.Size);

				// do all of this outside the image so loosing the image doesnt make us bak ugly
				pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
				pe.Graphics.TextContrast = 8;
				pe.Graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
				pe.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;

				// adds icon and/or text layers based on the configuration
				if( _displayStyle == WiCenterButtonDisplayStyle.TextAndIcon )
				{
					// paint icon
					if (_icon != null)
					{
						Rectangle area = new Rectangle(_iconLocation, _icon.DisplaySize);

						if (pe.ClipRectangle.IntersectsWith(area))
							_icon.DrawImage(pe.Graphics, _iconLocation);
					}

					// paint the text
					if (Text.Length > 0 && _textSizeF.Width != 0 && _textSizeF.Height != 0)
					{
						pe.Graphics.DrawString(Text, _font, BrushCache.GetBrush(ForeColor), _textLocation);

						if( _useTextFocusOutline == true && Focused == true )
							pe.Graphics.DrawRectangle( _textFocusedPen, _textLocation.X, _textLocation.Y, _textSizeF.Width, _textSizeF.Height );
					}
				}
				else if( _displayStyle == WiCenterButtonDisplayStyle.IconOnly )
				{
					// paint icon
					if (_icon != null)
					{
						Rectangle area = new Rectangle(_iconLocation, _icon.DisplaySize);

						if (pe.ClipRectangle.IntersectsWith(area))
							_icon.DrawImage(pe.Graphics, _iconLocation);
					}
				}
				else if( _displayStyle == WiCenterButtonDisplayStyle.TextOnly )
				{
					if( Text.Length > 0 )
					{
						pe.Graphics.DrawString( Text, _font, BrushCache.GetBrush(ForeColor), _textLocation);

						if( _useTextFocusOutline == true && Focused == true )
							pe.Graphics.DrawRectangle( _textFocusedPen, _textLocation.X, _textLocation.Y, _textSizeF.Width, _textSizeF.Height );
					}
				}
			}
			catch (Exception exc)
			{
				Utility.Log.Logging.Add(exc);
			}
		}

		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
			// don't do this!!  We should always paint completely clean, and we do this to prevent 
			// flickering and also to stop the base InvokePaintBackground from getting called
		}

		protected override void OnSizeChanged( EventArgs e )
		{
			// recompute text render locations
			HandleAutoSize();

			base.OnSizeChanged( e );
		}

		protected override void OnTextChanged(EventArgs e)
		{
			// measure the text size
			RefreshTextSize();
			// RefreshTextSize already lays out through HandleAutoSize. This extra call keeps the
			// positions current even if the auto-size path throws.
			RefreshLayout();

			// needs to happen to get immediere refresh
			Invalidate();

			base.OnTextChanged(e);
		}

		#endregion

		#region Public Properties

		public ContentAlignment ContentAlignment
		{
			set
			{
				if( _contentAligntment != value )
				{
					_contentAligntment = value;
					RefreshLayout();
				}
			}
			get { return _contentAligntment; }
		}

		DialogResult _dialogResult;

		/// <summary>
		/// Gets or sets the WinForms.DialogResult of the button.
		/// </summary>
		public DialogResult DialogResult
		{
			set
			{
				// Values outside the DialogResult enum are ignored silently, and the previous
				// value is kept.
				if( Enum.IsDefined( typeof( DialogResult ), value ) == true )
				{
					_dialogResult = value;
				}
			}
			get { return _dialogResult; }
		}

		/// <summary>
		/// Gets or sets the display style and what visuals are rendered in the WiCenterButton and how they are rendered.
		/// </summary>
		public WiCenterButtonDisplayStyle DisplayStyle
		{
			set
			{
				if( _displayStyle != value )
				{
					// Changing the display style only repaints. The icon and colour choice is
					// refreshed on the next state change.
					_displayStyle = value;
					Invalidate();
				}
			}
			get { return _displayStyle; }
		}

		/// <summary>
		/// Overriden to always return this WiCenterButton as transparent.
		/// </summary>
		[ReadOnly(true)]
		public override Color BackColor
		{
			get
			{
				return base.BackColor;
			}
		}

		/// <summary>
		/// Gets or sets whether the WiCenterButton is in checked mode.
		/// </summary>
		public bool Checked
		{
			set
			{
				if( _isChecked != value )
				{
					_isChecked = value;

					// A button that is not checkable records the value but does not change its
					// look until something else calls RefreshStates.
					if( _isCheckable == true )
						RefreshStates( false );
				}
			}
			get { return _isChecked; }
		}

		/// <summary>
		/// Gets or sets the Font of this WiCenterButton.
		/// </summary>
		public Font Font
		{
			set
			{
				// CreateGraphics forces the window handle to be created, so setting Font also
				// creates the handle. A null value fails at value.FontFamily unless the DPI is 96.
				using( Graphics g = this.CreateGraphics() )
				{
					// patch for horrible text rendering issues on LCD and Plasma screens
					if( g.DpiX != 96 )
					{
						float divideFactor = g.DpiX / 96;
						_font = new Font( value.FontFamily.Name, value.Size / divideFactor, value.Style, value.Unit );
					}
					else
						_font = value;
				}

				RefreshTextSize();
			}
			get { return _font; }
		}

		/// <summary>
		/// Gets or sets whether this WiCenterButton is checkable and will become "pressed" with
		/// a mouse click.
		/// </summary>
		public bool IsCheckable
		{
			set
			{
				_isCheckable = value;
				RefreshStates( false );
			}
			get { return _isCheckable; }
		}

		/// <summary>
		/// Gets or sets whether this WiCenterButton will raise double clicks or not (sets the StandardDoubleClick control style).
		/// </summary>
		public bool IsDoubleClickable
		{
			set
			{
				// Both styles are set together. Turning StandardClick on hands click raising to
				// the base class instead of OnMouseUp.
				this.SetStyle( ControlStyles.StandardClick, value );
				this.SetStyle( ControlStyles.StandardDoubleClick, value );
			}
			get
			{
				return this.GetStyle( ControlStyles.StandardDoubleClick );
			}
		}

		/// <summary>
		/// Gets or sets whether the WiCenterButton is or should be the default button on a parent
		/// container.
		/// </summary>
		public bool IsDefault
		{
			set
			{
				if( value == true )
					EnableState( InternalState.Default );
				else
					DisableState( InternalState.Default );
				RefreshStates( false );
			}
			get { return StateIsActive( InternalState.Default ); }
		}

		/// <summary>
		/// Gets or sets whether this WiCenterButton is selectable (sets the CanSelect control style).
		/// </summary>
		public bool IsSelectable
		{
			set
			{
				SetStyle( ControlStyles.Selectable, value );

				// Turning off selection while focused raises LostFocus on this control directly.
				if( value == false && Focused == true )
				{
					// remove focus
					this.InvokeLostFocus( this, new EventArgs() );
				}
			}
			get { return GetStyle( ControlStyles.Selectable ); }
		}

		/// <summary>
		/// Gets or sets wheter WiCenterButton focus should be indicated border drawing for the text (off by default).
		/// </summary>
		public bool UseTextFocusOutline
		{
			set
			{
				_useTextFocusOutline = value;
				this.Invalidate();
			}
			get { return _useTextFocusOutline; }
		}

		/// <summary>
		/// Gets or sets an offset to be used when aligning both the text and icon for this WiCenterButton.
		/// </summary>
		public Point TextAndIconOffset
		{
			set
			{
				// The offset takes effect at the next RefreshLayout. Invalidate alone does not
				// reposition the content.
				_textAndIconOffset = value;
				this.Invalidate();
			}
			get { return _textAndIconOffset; }
		}

		/// <summary>
		/// Gets or sets the amount of spacing to use between text and icon, if both are used.
		/// </summary>
		public int TextAndIconSpacing
		{
			set
			{
				_textAndIconSpacing = value;
				this.RefreshLayout();
			}
			get { return _textAndIconSpacing; }
		}

		public WiCenterButtonTextRelation TextRelation
		{
			set
			{
				_textRelation = value;
				this.RefreshLayout();
			}
			get { return _textRelation; }
		}

		public new string Text
		{
			set
			{
				base.Text = value;
			}
			get { return base.Text; }
		}

		#endregion

		#region Child Control Members

		/// <summary>
		/// The button repaints whenever the parent invalidates a region overlapping its Bounds,
		/// since it shows the parent's pixels through its own transparent areas.
		/// </summary>
		private void _parent_Invalidated( object sender, InvalidateEventArgs e )
		{
			if( e.InvalidRect.IntersectsWith( this.Bounds ) == true )
				this.Invalidate();
		}

		#endregion

		#region Internal Junk that should just work as we expect it to

		#region Implementing IDisposable

		protected override void Dispose( bool disposing )
		{
			if (disposing)
			{
			    components?.Dispose();
			}

			// Stored image sets and icon leases are disposed whether or not disposing is true.
			// This control owns what was passed to AddImageSet and AddIcon.
			foreach (var imageSet in ImageSets)
			{
			    imageSet.Value.Dispose();
			}

			foreach (var imageLease in Icons)
			{
			    imageLease.Value.Dispose();
			}

			_imageSet?.Dispose();
			_icon?.Dispose();
			_textFocusedPen?.Dispose();

			// call the base version
			base.Dispose( disposing );
		}

		#endregion

		#region Windows Form Designer generated code

		private IContainer components;

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}

		#endregion

		#region internal class bs

		[Flags()]
		enum InternalState
		{
			None = 0, // the thus far unused state
			Normal = 1, // not actually in use at this point?
			Disabled = 2,
			MouseDown = 4,
			KeyDown = 8,
			Focused = 16,
			MouseOver = 32,
			Default = 64
		}
		#endregion

		#endregion
	}
}
