using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Threading;
using Valdano.Utility.Log;

namespace Valdano.Utility.ResourceManagement
{
    /// <summary>
    /// Holds one bitmap with its name, state, bounds and a thread-safe lease count; disposing it
    /// disposes the bitmap.
    /// </summary>
    public class ImageCharter : IDisposable
    {
        private Bitmap _image;
        /// <summary>
        /// Stays at 96 unless the deviceDpi constructor is used.
        /// </summary>
        private SizeF _imageDpi = new SizeF(96F, 96F);
        private string _imageName = string.Empty;
        private bool _alreadyDisposed;
        private ImageState _imageState = ImageState.None;
        private Rectangle _bounds = Rectangle.Empty;
        private int _leaseCount;

        public ImageCharter()
        {
            Image = CreateMissingXImage();
        }

        /// <summary>
        /// imageName must be a manifest resource name of the assembly. A missing resource, null
        /// stream or unreadable image is logged, and the X placeholder is used instead, so Image is
        /// never null after this constructor.
        /// </summary>
        public ImageCharter(string imageName, ImageState state, Assembly assembly)
        {
            //Flags checking when we've lazily loaded it by default.
            bool loaded = false;

            //Set the state
            _imageState = state;

            //Set the name
            _imageName = imageName;

            //If have a valid assembly and image name
            if (!String.IsNullOrEmpty(imageName) && assembly != null)
            {
                // Exceptions from reading or decoding are logged, not rethrown.
                try
                {
                    //Get the bitmap stream
                    if(!String.IsNullOrEmpty(imageName))
                    {
                        //Get the stream
                        Stream assemblyStream = assembly.GetManifestResourceStream(imageName);

                        //Check it passed
                        if(assemblyStream != null)
                        {
                            //Load the image 
                            Image = new Bitmap(assemblyStream);

                            //Check that our loading operation didn't fail.
                            if (Image != null)
                            {
                                //Flag we're fully loaded
                                loaded = true;

                                //Clear our stream reference
                                assemblyStream = null;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
            }

            //If not loaded
            if (!loaded)
            {
                //Create an big X as the fall back.
                Image = CreateMissingXImage();
            }
        }

		public ImageCharter(String imageName, Bitmap image, SizeF deviceDpi)
		{
			_imageDpi = deviceDpi;
			_imageName = imageName;
			Image = image;
		}

        public ImageCharter(string imageName, Bitmap image)
        {
            _imageName = imageName;
            Image = image;
        }

        public ImageCharter(string imageName, Bitmap image, ImageState state)
            : this(imageName, image)
        {
            _imageState = state;
        }

        public ImageCharter(string imageName, ImageLease imageLease, Color newColor)
        {
            _imageName = imageName;
            Bitmap newImage;
            imageLease.CopyBitmap(out newImage);
            // Pixel (0,0) is taken as the background. Every other colour becomes newColor, so a
            // 16x16 icon on white turns into a solid newColor shape on white.
            Color colorToChange = newImage.GetPixel(0, 0);
            for (int x = 0; x < newImage.Width; x++)
                for (int y = 0; y < newImage.Height; y++)
                    if (newImage.GetPixel(x, y) != colorToChange)
                        newImage.SetPixel(x, y, newColor);
            Image = newImage;
        }

        ~ImageCharter() 
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the bitmap itself, so any Image reference a caller still holds becomes
        /// unusable.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            //If we've already been disposed, don't let someone nutt this thing up
            if (_alreadyDisposed)
                return;

            //Check the parameter
            if (disposing)
            {
                //Flag we've been disposed
                _alreadyDisposed = true;
                
                //Dispose of the Image
                if (_image != null)
                    _image.Dispose();

                //Clear it
                _image = null;

                //Release the name value; it's explicitly just a string.  There'd be no need to do this:
                // but since the InternalString is stored in 'unreachable object' state until the GC is 
                // activated to finalize it, lets ignore a round trip into the Release valley in the grand 
                // picture: you dont have to release _all_ things; especially cheap ones!
                _imageName = null;
            }
        }

        #region Static 'caching' engagement verbs

        public override string ToString()
        {
            return _imageName;
        }

        #endregion

        private Bitmap CreateMissingXImage()
        {
            //Create an X
            Bitmap newBitMap = new Bitmap(16, 16, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            using (Graphics graphicsHandle = Graphics.FromImage(newBitMap))
            {
                graphicsHandle.FillRectangle(Brushes.White, new Rectangle(0, 0, 16, 16));
                graphicsHandle.DrawLine(Pens.Red, new Point(0, 0), new Point(15, 15));
                graphicsHandle.DrawLine(Pens.Red, new Point(0, 15), new Point(15, 0));
                // A rectangle of width 15 from 0 covers pixels 0 through 15, the edge pixels of
                // the 16-pixel bitmap.
                graphicsHandle.DrawRectangle(Pens.Black, new Rectangle(0, 0, 15, 15));
            }
            return newBitMap;
        }

        public void EndLease()
        {
            // Calls must pair with StartLease. Cleanup is requested only on the transition to
            // zero; Interlocked keeps concurrent counts exact.
            if (Interlocked.Decrement(ref _leaseCount) == 0)
                ImageHandler.ForceManualResourceCleanup();
        }

        public void StartLease()
        {
            Interlocked.Increment(ref _leaseCount);
        }

        public void ChangeImage(Bitmap img)
        {
            // The previous bitmap is not disposed here; the caller keeps ownership of it.
            Image = img;
        }

        public bool Disposed
        {
            get { return _alreadyDisposed; }
        }

        public ImageState ImageState
        {
            get { return _imageState; }
            set { _imageState = value; }
        }

        public bool HasLeases
        {
            get { return _leaseCount > 0;}
        }

        public int LeaseCount
        {
            get { return _leaseCount; }
        }
        
        public Image Image
        {
            get { return _image; }
            private set 
            { 
                // The value must be a Bitmap. A null keeps the previous bounds.
                _image = (Bitmap)value;

                if(_image != null)
                    _bounds = new Rectangle(0,0,_image.Width, _image.Height);
            }
        }

		public SizeF ImageDpi
		{
			get { return _imageDpi; }
		}

        public string ImageName
        {
            get 
            { return _imageName; }
        }

        public Rectangle Bounds
        {
            get { return _bounds; }
        }
    }

}
