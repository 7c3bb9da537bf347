/*
 * Shows a borderless window whose look comes from a 32-bit ARGB bitmap, composited onto the screen
 * with per-pixel alpha as a layered window. A caller supplies the bitmap once through SetBitmap.
 * After that, each background paint does two things: it renders OnPaint into the window device
 * context, then redraws the stored bitmap and pushes it to the screen with UpdateLayeredWindow.
 * Until a bitmap is set, the layered update does nothing.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Valdano.Utility.WindowsAPI;
using Valdano.Utility.Log;

namespace Valdano.Controls
{
    public class AlphaForm : Form
    {
        //! No extern winAPI calls in this class.
        private const int Alpha = 235;
        private System.ComponentModel.IContainer components;
        private Bitmap _backgroundBmp;
        /// <summary>
        /// Drawing surface over _backgroundBmp; each layered update paints through it, so drawing
        /// builds up on the stored bitmap.
        /// </summary>
        private Graphics _graphics;
        private bool _backgroundSet;
        private BLENDFUNCTION _blending = new BLENDFUNCTION();

        public AlphaForm()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);

            // Values 0 and 1 are AC_SRC_OVER and AC_SRC_ALPHA: source-over blending that uses the
            // bitmap's per-pixel alpha as well as SourceConstantAlpha.
            _blending.BlendOp = 0;
            _blending.BlendFlags = 0;
            _blending.SourceConstantAlpha = Alpha;
            _blending.AlphaFormat = 1;

            InitializeComponent();
        }

        public bool BackgroundSet
        {
            get { return _backgroundSet; }
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // AlphaForm
            // 
            this.ClientSize = new System.Drawing.Size(300, 265);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AlphaForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Sets the Bitmap of the Form
        /// </summary>
        /// <param name="bitmap">The Bitmap</param>
        /// <param name="opacity">The form alpha</param>
        private void SetBitmap(Bitmap bitmap, byte opacity)
        {
            // UpdateLayeredWindow with ULW_ALPHA needs an alpha channel, so any other pixel format
            // is rejected here, before any field is set.
            if (bitmap.PixelFormat != PixelFormat.Format32bppArgb)
            {
                // ARGB = 32bit (A) = 8bit, (R) = 8bit, (G) = 8bit, (B) = 8bit
                throw new ApplicationException("The bitmap must be 32ppp with alpha-channel.");
            }
            // The form takes the bitmap's size because the layered update sends exactly Size
            // pixels from the bitmap.
            Size = bitmap.Size;
            _backgroundBmp = bitmap;
            _graphics = Graphics.FromImage(_backgroundBmp);
        }

        public void SetBitmap(Bitmap bitmap)
        {
            // Only the first bitmap is accepted; later calls return without changing it.
            if (_backgroundSet)
                return;
            _backgroundSet = true;
            SetBitmap(bitmap, 255);

        }

        private void MessageHandlePaint()
        {
            // The window is painted normally first, then the layered content is refreshed from the
            // stored bitmap.
            PerformWmPaint();
            UpdateLayeredWindow();
        }

        private void PerformWmPaint()
        {
            PAINTSTRUCT ps = new PAINTSTRUCT();
            RECT winRect = new RECT();
            try
            {
                var hDc = User32.BeginPaint(Handle, ref ps);
                User32.GetWindowRect(Handle, ref winRect);
                // Create a rectangle based on the area to be updated.
                Rectangle r = new Rectangle(0, 0, winRect.right - winRect.left, winRect.bottom - winRect.top);

                // Painting goes into a temporary bitmap the size of the window and is copied to
                // the window in one DrawImageUnscaled call.
                using (Graphics graphics = Graphics.FromHdc(hDc))
                {
                    // Create a bitmap in the same dimensions as the area to be updated.
                    using (Bitmap bitmap = new Bitmap(r.Width, r.Height))
                    {
                        using (Graphics updateGraphics = Graphics.FromImage(bitmap))
                        {
                            this.OnPaint(new PaintEventArgs(updateGraphics, r));
                        }
                        graphics.DrawImageUnscaled(bitmap, 0, 0);
                    }
                }

                // Ends the paint cycle opened by BeginPaint.
                User32.EndPaint(Handle, ref ps);
            }
            catch (Exception)
            {
            }
        }

        private void UpdateLayeredWindow()
        {
            // Without SetBitmap there is no surface to draw into, so the layered update is
            // skipped.
            if (_graphics == null)
                return;

            var srcLoc = Location;
            var dstSize = Size;

            var screenDeviceContext = IntPtr.Zero;
            var memoryDeviceContext = IntPtr.Zero;
            var targetBitmap = IntPtr.Zero;
            var oldBitmap = IntPtr.Zero;

            try
            {
                Rectangle r = new Rectangle(0, 0, dstSize.Width, dstSize.Height);
                this.OnPaint(new PaintEventArgs(_graphics, r));
                
                screenDeviceContext = User32.GetDC(IntPtr.Zero);
                memoryDeviceContext = Gdi32.CreateCompatibleDC(screenDeviceContext);

                // Creates a GDI copy of the bitmap so it can be selected into the memory DC; empty
                // areas use transparent black.
                targetBitmap = _backgroundBmp.GetHbitmap(Color.FromArgb(0));
                oldBitmap = Gdi32.SelectObject(memoryDeviceContext, targetBitmap);

                SIZE size;
                size.cx = dstSize.Width;
                size.cy = dstSize.Height;
                POINT sourcePoint;
                sourcePoint.x = srcLoc.X;
                sourcePoint.y = srcLoc.Y;
                POINT topPos;
                topPos.x = 0;
                topPos.y = 0;
                // In the API's argument order, the form's Location is the destination screen
                // position, and topPos (0,0) is the source origin in the memory DC.
                User32.UpdateLayeredWindow(Handle, screenDeviceContext, ref sourcePoint, ref size, memoryDeviceContext, ref topPos, 0, ref _blending, LayeredWindowFlags.ULW_ALPHA);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                // The old bitmap is put back before the GDI copy is deleted, because a bitmap
                // still selected into a DC should not be deleted.
                Gdi32.SelectObject(memoryDeviceContext, oldBitmap);
                User32.ReleaseDC(IntPtr.Zero, screenDeviceContext);
                if (targetBitmap != IntPtr.Zero)
                    Gdi32.DeleteObject(targetBitmap);
                Gdi32.DeleteDC(memoryDeviceContext);
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            MessageHandlePaint();
            base.OnPaintBackground(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var ret = base.CreateParams;
                // Both branches add 0x80000 (WS_EX_LAYERED), so the style is set whether or not
                // the form is in design mode. UpdateLayeredWindow needs that style.
                if (Site != null && !Site.DesignMode)
                {
                    ret.ExStyle |= 0x80000;
                }
                else
                    ret.ExStyle |= 0x80000;
                return ret;
            }
        }        
    }
}
