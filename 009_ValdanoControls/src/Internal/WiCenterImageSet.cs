using System;
using System.Drawing;
using System.Windows.Forms;
using Valdano.Utility.ResourceManagement;

namespace Valdano.Controls.Internal {
    /// <summary>
    /// Defines imagery for a WiCenterButton instance, including scalable image support.
    /// </summary>
    public class WiCenterImageSet : IDisposable {

        /// <summary>
        /// Set by Dispose so that a second call, or the finalizer after Dispose, releases nothing
        /// twice.
        /// </summary>
        bool _alreadyDisposed;
        /// <summary>
        /// Chooses how the tiled centre is cached: true keeps a lease sized to the centre width,
        /// false keeps a Bitmap rebuilt whenever the painted size changes.
        /// </summary>
        bool _createCustomImageLease;
        /// <summary>
        /// Holds the single image in the one-image form and the centre tile in the three-part form;
        /// this instance disposes it.
        /// </summary>
        ImageLease _image;
        ImageLease _imageLeft;
        ImageLease _imageRight;
        ImageLease _imageCenterCustom;
        /// <summary>
        /// Starts as Size.Empty, so the first uncached paint always builds _imageCenter.
        /// </summary>
        Size _lastSize;
        Bitmap _imageCenter;

        /// <summary>
        /// Create a WiCenterImageSet with the specified image.  
        /// </summary>
        /// <param name="image">The image to draw, centered in the area.</param>
        public WiCenterImageSet(ImageLease image) {
            _image = image;
        }

        /// <summary>
        /// Create a WiCenterImageSet with the specified imagery.  
        /// </summary>
        /// <param name="imageLeft">The image to draw on the left. This image will always be drawn with the same size.</param>
        /// <param name="imageCenter">The image to draw in the center. Imagery will be tiled across available space. NOTE: A single pixel wide image is ideal for this.</param>
        /// <param name="imageRight">The image to draw on the right. This image will always be drawn with the same size.</param>
        /// <param name="createCustomImageLease">
        /// Creates a custom ImageLease to cache the result for future paint operations, rather than drawing to a temporary Bitmap. Pass true if the size of the
        /// area will be relatively consistent, and false if the size may vary continuously. Pass false if you have extremely limited memory resources.
        /// </param>
        public WiCenterImageSet(ImageLease imageLeft, ImageLease imageCenter, ImageLease imageRight, bool createCustomImageLease) {
            // The centre tile is kept in _image so the one-image fields and Dispose handle it as
            // well.
            _image = imageCenter;
            _imageLeft = imageLeft;
            _imageRight = imageRight;
            _createCustomImageLease = createCustomImageLease;
        }

        /// <summary>
        /// The finalizer passes false, so leases and bitmaps are left untouched there and only the
        /// disposed flag is set.
        /// </summary>
        ~WiCenterImageSet() {
            this.Dispose(false);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases any resources owned by this WiCenterImageSet instance.
        /// </summary>
        public void Dispose() {
            this.Dispose(true);
        }

        /// <summary>
        /// Each field is set to null after disposal, so Paint on a disposed set meets null leases
        /// instead of disposed ones.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (_alreadyDisposed) {
                return;
            }
            if (disposing) {
                if (_image != null) {
                    _image.Dispose();
                }
                _image = null;
                if (_imageLeft != null) {
                    _imageLeft.Dispose();
                }
                _imageLeft = null;
                if (_imageRight != null) {
                    _imageRight.Dispose();
                }
                _imageRight = null;
                if (_imageCenterCustom != null) {
                    _imageCenterCustom.Dispose();
                }
                _imageCenterCustom = null;
                if (_imageCenter != null) {
                    _imageCenter.Dispose();
                }
                _imageCenter = null;
            }
            _alreadyDisposed = true;
        }

        #region Paint
        /// <summary>
        /// Paints the image set and its associated imagery to the supplied PaintEventArgs instance.
        /// </summary>
        /// <param name="pe">The instance to paint to.</param>
        /// <param name="size">The size of the imagery surface to display the imagery in.</param>
        public void Paint(PaintEventArgs pe, Size size) {
            Rectangle target;
            // With either cap missing, _image alone is stretched over the whole area.
            if (_imageLeft == null || _imageRight == null) {
                target = new Rectangle(0, 0, size.Width, size.Height);
                // Each part is drawn only when it meets the clip rectangle, so a repaint of one
                // edge skips the other parts.
                if (pe.ClipRectangle.IntersectsWith(target)) {
                    _image.DrawImage(pe.Graphics, target);
                }
            } else {
                //Left image
                target = new Rectangle(0, 0, _imageLeft.Width, size.Height);
                if (pe.ClipRectangle.IntersectsWith(target)) {
                    _imageLeft.DrawImage(pe.Graphics, target);
                }
                //Center image
                target = new Rectangle(_imageLeft.Width, 0, size.Width - _imageLeft.Width - _imageRight.Width, size.Height);
                if (target.Width > 0 && pe.ClipRectangle.IntersectsWith(target)) {
                    if (_createCustomImageLease) {
                        // The cache is keyed only on width; a height change reuses the existing
                        // lease and leaves the stretching to DrawImage.
                        if (_imageCenterCustom == null || _imageCenterCustom.Width != target.Width) {
                            if (_imageCenterCustom != null) {
                                _imageCenterCustom.Dispose();
                            }
                            // The new lease is made at 96 by 96 dpi from the plain tile, and Image
                            // then returns it in place of _image.
                            _imageCenterCustom = ImageHandler.CreateImageLeaseWidth(_image, target.Width, new SizeF(96, 96));
                        }
                        _imageCenterCustom.DrawImage(pe.Graphics, target);
                    } else {
                        // Rebuilds on any change of width or height. Example: size 100x30 with 10
                        // px caps gives an 80x30 bitmap.
                        if (_lastSize != size) {
                            _lastSize = size;
                            if (_imageCenter != null) {
                                _imageCenter.Dispose();
                            }
                            _imageCenter = null;
                            // The centre width leaves out both caps; this is zero or negative when
                            // the caps together are as wide as the area or wider.
                            int targetWidth = size.Width - _imageRight.Width - _imageLeft.Width;
                            int startLeft = _imageLeft.Width;
                            int imageWidth = _image.Width;
                            int imageHeight = _image.Height;
                            int targetHeight = size.Height;
                            _imageCenter = new Bitmap(targetWidth, targetHeight, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                            using (Graphics g = Graphics.FromImage(_imageCenter)) {
                                // Tiles from the left in steps of the tile width; the last copy
                                // can go past targetWidth and is cut off by the bitmap edge.
                                // Example: an 80 px area with a 3 px tile draws 27 copies.
                                for (int left = 0; left < targetWidth; left += imageWidth) {
                                    // The source rectangle is the whole tile, so each copy is
                                    // stretched only vertically to the target height.
                                    _image.DrawImage(g, new Rectangle(left, 0, imageWidth, targetHeight), new Rectangle(0, 0, imageWidth, imageHeight), GraphicsUnit.Pixel);
                                }
                            }
                        }
                        // Drawn at its own pixel size, not scaled to target.
                        pe.Graphics.DrawImage(_imageCenter, new Point(_imageLeft.Width, 0));
                    }
                }
                //Right image
                target = new Rectangle(size.Width - _imageRight.Width, 0, _imageRight.Width, size.Height);
                if (pe.ClipRectangle.IntersectsWith(target)) {
                    _imageRight.DrawImage(pe.Graphics, target);
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns the cached centre lease once one exists, otherwise the tile or single image.
        /// </summary>
        public ImageLease Image { get { return _imageCenterCustom ?? _image; } }
        public ImageLease ImageRight { get { return _imageRight; } }
        public ImageLease ImageLeft { get { return _imageLeft; } }
    }

}
