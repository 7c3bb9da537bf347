using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Valdano.Utility.ResourceManagement
{
    /// <summary>
    /// A borrowed ImageCharter: holds one lease on the charter from construction until Dispose,
    /// and draws or copies its bitmap.
    /// </summary>
    public class ImageLease : ResourceLease
    {
        private ImageCharter _charter;
        private bool _disposed;

        public ImageLease(ImageCharter charter)
        {
            _charter = charter;
            _charter.StartLease();
        }

        public override int Width
        {
            get { return _charter.Bounds.Width; }
        }

        public override int Height
        {
            get { return _charter.Bounds.Height; }
        }

        /// <summary>
        /// The bitmap's size in pixels.
        /// </summary>
        public Size ImageSize
        {
            get { return _charter.Bounds.Size; }
        }

        /// <summary>
        /// The size at which the image is drawn: its pixel size scaled from the image's dpi to 96
        /// dpi.
        /// </summary>
        public Size DisplaySize
        {
            get
            {
                SizeF dpi = _charter.ImageDpi;
                return new Size((int)Math.Round(Width * 96F / dpi.Width), (int)Math.Round(Height * 96F / dpi.Height));
            }
        }

        public string ImageName
        {
            get { return _charter.ImageName; }
        }

        public ImageState ImageState
        {
            get { return _charter.ImageState; }
        }

        public void DrawImage(Graphics g, Rectangle destination)
        {
            g.DrawImage(_charter.Image, destination);
        }

        public void DrawImage(Graphics g, Rectangle destination, Rectangle source, GraphicsUnit unit)
        {
            g.DrawImage(_charter.Image, destination, source, unit);
        }

        public void DrawImage(Graphics g, Point location)
        {
            DrawImage(g, new Rectangle(location, DisplaySize));
        }

        public void DrawImage(Graphics g, int x, int y)
        {
            DrawImage(g, new Point(x, y));
        }

        /// <summary>
        /// Draws the image in grey scale.
        /// </summary>
        public void DrawImageDisabled(Graphics g, Rectangle destination)
        {
            ColorMatrix gray = new ColorMatrix(new float[][]
            {
                new float[] { 0.3F, 0.3F, 0.3F, 0, 0 },
                new float[] { 0.59F, 0.59F, 0.59F, 0, 0 },
                new float[] { 0.11F, 0.11F, 0.11F, 0, 0 },
                new float[] { 0, 0, 0, 1, 0 },
                new float[] { 0, 0, 0, 0, 1 },
            });
            using (ImageAttributes attributes = new ImageAttributes())
            {
                attributes.SetColorMatrix(gray);
                g.DrawImage(_charter.Image, destination, 0, 0, Width, Height, GraphicsUnit.Pixel, attributes);
            }
        }

        /// <summary>
        /// Hands the caller its own copy of the bitmap.
        /// </summary>
        public void CopyBitmap(out Bitmap bitmap)
        {
            bitmap = new Bitmap(_charter.Image);
        }

        public void CopyBitmap(ref Bitmap bitmap, Size size)
        {
            bitmap = new Bitmap(_charter.Image, size);
        }

        /// <summary>
        /// Shows a copy of the image as the control's background image.
        /// </summary>
        public void SetBackgroundImageProperty(Control control)
        {
            Bitmap bitmap;
            CopyBitmap(out bitmap);
            control.BackgroundImage = bitmap;
        }

        protected override void Dispose(bool isDisposing)
        {
            if (!_disposed && isDisposing)
            {
                _disposed = true;
                _charter.EndLease();
            }
        }
    }
}
