/*
 * A label that draws its own anti-aliased text, using a cached SolidBrush and StringFormat in
 * place of the base label's text rendering. The constructor and the ForeColor and TextAlign
 * setters rebuild both objects through InitializeLabel, and OnForeColorChanged does so as well.
 * OnPaint then draws with whatever pair is current. A shared lock object serializes the rebuild
 * and the drawing, so a paint never uses a brush or format that is being disposed. Dispose frees
 * both objects and sets a flag that later paints and colour changes check before touching them.
 */
using System.Drawing;
using System.Drawing.Text;

namespace Valdano.Controls
{
    public class CustomLabel : System.Windows.Forms.Label
    {
        #region Private Variables
        /// <summary>
        /// Brush made from ForeColor and replaced, not mutated, whenever the colour changes.
        /// </summary>
        private SolidBrush _fontBrush;
        /// <summary>
        /// Horizontal and vertical placement derived from TextAlign and passed to DrawString.
        /// </summary>
        private StringFormat _sf;
        /// <summary>
        /// Guards swapping _fontBrush and _sf against concurrent painting; cleared to null on
        /// disposal.
        /// </summary>
        private object _lockObj = new object();
        private bool _alreadyDisposed;
        private System.ComponentModel.IContainer components;
        #endregion

        #region Constructor
        public CustomLabel()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

            // Perform object instantiation and graphics object creation
            InitializeLabel();
        }
        #endregion

        #region Properties
        public new System.Drawing.ContentAlignment TextAlign
        {
            get { return base.TextAlign; }
            set { 
                base.TextAlign = value;
                // The base setter does not rebuild the StringFormat, so the new alignment is
                // applied only through this call.
                InitializeLabel();
            }
        }

        public new System.Drawing.Color ForeColor
        {
            get { return base.ForeColor; }
            set { 
                base.ForeColor = value;
                InitializeLabel();
            }
        }
        #endregion

        #region Event Handlers
        protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs pevent)
        {
            base.OnPaintBackground(pevent);
        }

        protected override void OnForeColorChanged(System.EventArgs e)
        {
            // Also catches colour changes that bypass the ForeColor setter, such as one inherited
            // from the parent; skipped after disposal because the brush is gone.
            if (!_alreadyDisposed)
                InitializeLabel();
            base.OnForeColorChanged(e);
        }

        /// <summary>
        /// Handles this control's onpaint event
        /// </summary>
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs pe)
        {
            // Also keeps the lock statement from running on _lockObj, which Dispose sets to null.
            if (_alreadyDisposed)
            {
                return;
            }
            lock (_lockObj)
            {
                // base.OnPaint is not called, so the text appears only through this DrawString
                // call.
                pe.Graphics.TextContrast = 8;
                pe.Graphics.TextRenderingHint = TextRenderingHint.AntiAlias;

                // Empty or null text draws nothing.
                if (!string.IsNullOrEmpty(this.Text))
                {
                    pe.Graphics.DrawString(this.Text,
                        this.Font,
                        _fontBrush,
                        new RectangleF(0, 0, this.ClientRectangle.Width, this.ClientRectangle.Height),
                        _sf);
                }
            }
        }
        #endregion

        #region Private Methods
        private void InitializeLabel()
        {
            lock (_lockObj)
            {
                // The previous brush and format are disposed before replacement so their GDI+
                // handles are released rather than left to the finalizer.
                if (_fontBrush != null)
                    _fontBrush.Dispose();
                _fontBrush = new SolidBrush(this.ForeColor);

                if (_sf != null)
                    _sf.Dispose();
                _sf = new StringFormat();
                // Each ContentAlignment maps to Alignment (horizontal) and LineAlignment
                // (vertical): Near is left or top, Center is middle, Far is right or bottom. For
                // example, BottomRight gives Far and Far.
                if (this.TextAlign == System.Drawing.ContentAlignment.MiddleLeft)
                {
                    _sf.Alignment = StringAlignment.Near;
                    _sf.LineAlignment = StringAlignment.Center;
                }
                else if (this.TextAlign == System.Drawing.ContentAlignment.MiddleRight)
                {
                    _sf.Alignment = StringAlignment.Far;
                    _sf.LineAlignment = StringAlignment.Center;
                }
                else if (this.TextAlign == System.Drawing.ContentAlignment.MiddleCenter)
                {
                    _sf.Alignment = StringAlignment.Center;
                    _sf.LineAlignment = StringAlignment.Center;
                }
                else if (this.TextAlign == System.Drawing.ContentAlignment.BottomCenter)
                {
                    _sf.Alignment = StringAlignment.Center;
                    _sf.LineAlignment = StringAlignment.Far;
                }
                else if (this.TextAlign == System.Drawing.ContentAlignment.BottomLeft)
                {
                    _sf.Alignment = StringAlignment.Near;
                    _sf.LineAlignment = StringAlignment.Far;
                }
                else if (this.TextAlign == System.Drawing.ContentAlignment.BottomRight)
                {
                    _sf.Alignment = StringAlignment.Far;
                    _sf.LineAlignment = StringAlignment.Far;
                }
                else if (this.TextAlign == System.Drawing.ContentAlignment.TopCenter)
                {
                    _sf.Alignment = StringAlignment.Center;
                    _sf.LineAlignment = StringAlignment.Near;
                }
                else if (this.TextAlign == System.Drawing.ContentAlignment.TopLeft)
                {
                    _sf.Alignment = StringAlignment.Near;
                    _sf.LineAlignment = StringAlignment.Near;
                }
                else if (this.TextAlign == System.Drawing.ContentAlignment.TopRight)
                {
                    _sf.Alignment = StringAlignment.Far;
                    _sf.LineAlignment = StringAlignment.Near;
                }
                else
                {
                    // All nine ContentAlignment values are handled above, so this middle-left
                    // fallback applies only to a value outside them.
                    _sf.Alignment = StringAlignment.Near;
                    _sf.LineAlignment = StringAlignment.Center;
                }
            }
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
        #endregion

        #region Dispose
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_alreadyDisposed)
            {
                // The flag is set first so OnPaint and OnForeColorChanged stop using the objects
                // released below.
                _alreadyDisposed = true;

                //Dispose any managed objects
                //-------------------------------------
                if (_fontBrush != null)
                    _fontBrush.Dispose();
                _fontBrush = null;
                if (_sf != null)
                    _sf.Dispose();
                _sf = null;
                _lockObj = null;
            }

            // Clean up any components being used.
            if (disposing && (components != null))
				components.Dispose();

			// The base Label is disposed on every call, including finalizer calls where disposing
			// is false.
			base.Dispose(disposing);
		} 
		#endregion
    }  
}
