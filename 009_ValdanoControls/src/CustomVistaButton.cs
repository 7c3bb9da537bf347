/*
 * Draws a white button with an optional image at the top left, a bold main line of text and a
 * smaller secondary block below it, plus an optional checkbox whose state picks which secondary
 * text is shown. Layout recomputes the two text rectangles from the current size and image, and
 * that pass also creates, moves or removes the checkbox. Paint draws the image, the main text and
 * the chosen secondary text into those rectangles with one fixed dark-blue brush. Text setters
 * only store and invalidate, while MainImage and UseCheckBox also redo layout or checkbox work.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Valdano.Utility.ResourceManagement;
using System.Drawing;
using Valdano.Controls.Internal;
using Valdano.Utility;
using System.Drawing.Text;

namespace Valdano.Controls {
    public class CustomVistaButton : Button {
        /// <summary>
        /// OnResize raises any smaller height to this value.
        /// </summary>
        const int MinimumHeight = 70;

        /// <summary>
        /// Pixel padding between the control edge, the image and the text.
        /// </summary>
        const int TextOffsetX = 5;
        const int TextOffsetY = 5;

        bool _useCheckBox = false;
        private CheckBox _cb = null;

        string _secondaryTextChecked = null;
        string _secondaryText = null;
        string _mainText = null;
        /// <summary>
        /// Owned by the control and disposed in Dispose.
        /// </summary>
        Font _mainFont = new Font("Arial", 10, FontStyle.Bold, GraphicsUnit.Point);
        Font _secondaryFont = new Font("Arial", 9, FontStyle.Regular, GraphicsUnit.Point);
        StringFormat _mainSf = new StringFormat();
        StringFormat _secondarySf = new StringFormat();

        /// <summary>
        /// Filled by CalculateRectangles and empty until the first layout or image change.
        /// </summary>
        Rectangle _mainRect;
        Rectangle _secondaryRect;
        /// <summary>
        /// The button owns this lease: replacing it or disposing the button disposes it.
        /// </summary>
        ImageLease _mainImage = null;

        public CustomVistaButton()
        {
            // The base text is cleared so the standard button draws no caption, and all visible
            // text comes from MainText and the secondary strings.
            base.Text = null;
            this.BackColor = Color.White;
           // LineLimit draws only lines that fit whole, and the last visible line is cut with an
           // ellipsis.
           _mainSf =new StringFormat(StringFormatFlags.LineLimit);
           _mainSf.Trimming = StringTrimming.EllipsisCharacter;
           _mainSf.LineAlignment = StringAlignment.Near;
           _mainSf.Alignment = StringAlignment.Near;

           _secondarySf =new StringFormat(StringFormatFlags.LineLimit);
           _secondarySf.Trimming = StringTrimming.EllipsisCharacter;
           _secondarySf.LineAlignment = StringAlignment.Near;
           _secondarySf.Alignment = StringAlignment.Near;
        }

        /// <summary>
        /// Example: Width 200, Height 70, 32-pixel image gives start 5+32+5=42, width 200-42-5=153,
        /// main rect (42,5,153,20), secondary rect (42,25,153,40).
        /// </summary>
        void CalculateRectangles() {

            int mainTextStart = TextOffsetX;
            int mainTextWidth = 0;

            if(_mainImage != null) {
                mainTextStart += _mainImage.Width + TextOffsetX;
            } else if(_useCheckBox) {
                // With no image but a checkbox, 18 pixels are kept for the checkbox column, so the
                // text starts at 23.
                mainTextStart += 18;
            }
            mainTextWidth = this.Width - mainTextStart - TextOffsetX;

            _mainRect = new Rectangle(mainTextStart,TextOffsetY,mainTextWidth,20);
            _secondaryRect = new Rectangle(mainTextStart,_mainRect.Bottom,mainTextWidth,this.Height - _mainRect.Bottom - TextOffsetY);

            // Checkbox placement reads _secondaryRect, so it has to run after the rectangles are
            // rebuilt.
            UpdateCheckboxState();
        }

        /// <summary>
        /// Creates the checkbox lazily the first time it is enabled and places it to the left of
        /// the secondary text; when disabled it is removed, unhooked and disposed.
        /// </summary>
        void UpdateCheckboxState() {
            if(_useCheckBox) {
                if(_cb == null) {
                    _cb = new CheckBox();
                    _cb.Text = String.Empty;
                    _cb.BackColor = Color.Transparent;
                    _cb.AutoSize = true;
                    _cb.CheckedChanged += new EventHandler(_cb_CheckedChanged);
                    Controls.Add(_cb);
                }
                // Example: secondary X 23 and Y 25 give location (23/2-6, 25+5) = (5, 30) with
                // integer division.
                _cb.Location = new Point(_secondaryRect.X/2 - 6,_secondaryRect.Y + TextOffsetY);
            } else {
                if(_cb != null) {

                    if(Controls.Contains(_cb))
                        Controls.Remove(_cb);
                    _cb.CheckedChanged -= new EventHandler(_cb_CheckedChanged);
                    _cb.Dispose();
                    _cb = null;
                }
            }
        }

        /// <summary>
        /// Only the secondary area is repainted, since the checked state only changes which
        /// secondary string is drawn.
        /// </summary>
        void _cb_CheckedChanged(object sender,EventArgs e) {
            Invalidate(_secondaryRect);
        }

        protected override void Dispose(bool disposing) {
            if(disposing) {
                if(null != _mainImage)
                    _mainImage.Dispose();
                _mainImage = null;
                if(null != _mainFont)
                    _mainFont.Dispose();

                _mainFont = null;
                if(null != _secondaryFont)
                    _secondaryFont.Dispose();

                _secondaryFont = null;
                if(null != _mainSf)
                    _mainSf.Dispose();

                _mainSf = null;
                if(null != _secondarySf)
                    _secondarySf.Dispose();

                _secondarySf = null;
                _mainText = null;
                _secondaryText = null;
                _secondaryTextChecked = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Assigning Height here raises another resize, which then passes the check.
        /// </summary>
        protected override void OnResize(EventArgs e) {
            if(Height < MinimumHeight)
                Height = MinimumHeight;

            base.OnResize(e);
        }

        /// <summary>
        /// Rectangles are rebuilt before the base layout so painting and the checkbox position
        /// follow the new size.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent) {
            CalculateRectangles();
            base.OnLayout(levent);
        }


        protected override void OnPaint(PaintEventArgs pevent) {
            base.OnPaint(pevent);
            string secondaryString = null;
            // Contrast and antialiasing apply to both text draws below.
            pevent.Graphics.TextContrast = 8;
            pevent.Graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
            if(_mainImage != null) {
                _mainImage.DrawImage(pevent.Graphics,TextOffsetX,TextOffsetY);
            }

            using(SolidBrush b = new SolidBrush(Color.FromArgb(46,50,101))) {
                if(!string.IsNullOrEmpty(MainText))
                    pevent.Graphics.DrawString(MainText,_mainFont,b,_mainRect,_mainSf);
                // When checked, SecondaryTextChecked is used even if it is empty, in which case no
                // secondary text is drawn.
                if(UseCheckBox && _cb != null && _cb.Checked) {
                    secondaryString = SecondaryTextChecked;
                } else {
                    secondaryString = SecondaryText;
                }
                if(!string.IsNullOrEmpty(secondaryString))
                    pevent.Graphics.DrawString(secondaryString,_secondaryFont,b,_secondaryRect,_secondarySf);
            }
        }

        /// <summary>
        /// Reads false and ignores writes while no checkbox exists, so UseCheckBox must be set
        /// first.
        /// </summary>
        public bool CheckboxChecked {
            get {
                bool ret = false;
                if(_cb != null) {
                    ret = _cb.Checked;
                }return ret;
            }
            set {
                if(_cb != null) {
                    _cb.Checked = value;
                }
            }
        }

        /// <summary>
        /// Only creates or removes the checkbox; its position comes from the rectangles of the last
        /// layout.
        /// </summary>
        public bool UseCheckBox {
            get {
                return _useCheckBox;
            }
            set {
                _useCheckBox = value;
                UpdateCheckboxState();
            }
        }

        public ImageLease MainImage {
            get {
                return _mainImage;
            }
            set {
                // Assigning the current lease does nothing; a different one disposes the old lease
                // and recomputes where the text starts.
                if(_mainImage != value) {
                    if(_mainImage != null) {
                        _mainImage.Dispose();
                    }
                    _mainImage = value;
                    CalculateRectangles();
                    this.Invalidate();
                }
            }
        }

        /// <summary>
        /// Text setters leave layout alone and only trigger a repaint.
        /// </summary>
        public string MainText {
            get {
                return _mainText;
            }
            set {
                _mainText = value;
                this.Invalidate();
            }
        }

        public string SecondaryText {
            get {
                return _secondaryText;
            }
            set {
                _secondaryText = value;
                this.Invalidate();
            }
        }

        public string SecondaryTextChecked {
            get {
                return _secondaryTextChecked;
            }
            set {
                _secondaryTextChecked = value;
                this.Invalidate();
            }
        }

    }
}
