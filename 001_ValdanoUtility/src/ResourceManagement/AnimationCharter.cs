using System;
using System.Collections.Generic;
using Valdano.Utility.Log;
using System.Reflection;

namespace Valdano.Utility.ResourceManagement
{
    /// <summary>
    /// A class that stores animation sprite images for later visual use.
    /// </summary>
    public class AnimationCharter : IDisposable
    {
        #region Initializers

        public AnimationCharter()
        {
        }

        /// <summary>
        /// Loads every frame for the given type right away. The parameterless constructor leaves
        /// the set empty with no image type.
        /// </summary>
        public AnimationCharter(Enum animationImageType)
        {
            this._animationImageType = animationImageType;

            InitializeImages();
        }
        #endregion

        #region Fields

        private bool _alreadyDisposed = false;
        private int _leaseCount;
        /// <summary>
        /// Keyed by animation order, so enumeration always yields frames in ascending order.
        /// </summary>
        private SortedList<int, ImageLease> _images = new SortedList<int, ImageLease>();
        private Enum _animationImageType;

        #endregion

        #region Public Methods

        ~AnimationCharter()
        {
            Dispose(false);
        }

        /// <summary>
        /// Disposes this animation set.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_alreadyDisposed == true)
                return;

            if (disposing)
            {
                // Set before the leases are released, so AddImage and InitializeImages return
                // early from now on.
                _alreadyDisposed = true;

                lock (_images)
                {
                    foreach (KeyValuePair<int, ImageLease> lease in _images)
                    {
                        lease.Value.Dispose();
                    }
                    _images.Clear();
                }

                _images = null;
            }
        }

        /// <summary>
        /// Ends the lease on this animation set, meaning no other resources
        /// are borrowing this set.
        /// </summary>
        public void EndLease()
        {
            // Interlocked keeps the count consistent across threads. Cleanup runs only on the
            // decrement that reaches exactly zero.
            if (System.Threading.Interlocked.Decrement(ref _leaseCount) == 0)
                ImageHandler.ForceManualResourceCleanup();
        }

        private void InitializeImages()
        {
            if (_alreadyDisposed == true)
                return;

            EmbeddedAnimationAttribute[] images = ImageHandler.GetAnimationAttributes(_animationImageType);

            lock (this._images)
            {
                foreach (EmbeddedAnimationAttribute renderImage in images)
                {
                    // When two attributes share an AnimationOrder, the first one wins.
                    // SortedList.Add would throw on the duplicate key.
                    if (!this._images.ContainsKey(renderImage.AnimationOrder))
                    {
                        // Resources are read from the assembly that defines the enum type.
                        Assembly assemblyInExecutable = Assembly.GetAssembly(this._animationImageType.GetType());
                        string imageEmbeddedName = ImageHandler.ConvertBaseNameToCompleteResourceName(this._animationImageType, renderImage);

                        this._images.Add(renderImage.AnimationOrder, ImageHandler.GetImageLease(imageEmbeddedName, assemblyInExecutable));
                    }
                }
            }
        }

        /// <summary>
        /// Starts the lease on the animation set, meaning other resources are
        /// borrowing the set.
        /// </summary>
        public void StartLease()
        {
            System.Threading.Interlocked.Increment(ref _leaseCount);
        }

        /// <summary>
        /// Adds the given image at the given index of the backing animation
        /// set.
        /// </summary>
        /// <param name="imgLease">The image to insert.</param>
        /// <param name="imgIndex">The position of the image.</param>
        public void AddImage(ImageLease imgLease, int imgIndex)
        {
            if (_alreadyDisposed == true)
                return;

            lock (this._images)
            {
                // SortedList.Add throws ArgumentException if imgIndex is already used. An existing
                // frame is never replaced.
                this._images.Add(imgIndex, imgLease);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the flag indicating whether or not this object has been disposed.
        /// </summary>
        public bool Disposed
        {
            get { return this._alreadyDisposed; }
        }

        /// <summary>
        /// Gets the animation image type for the images belonging to this
        /// object.
        /// </summary>
        public Enum AnimationImageType
        {
            get { return this._animationImageType; }
        }

        /// <summary>
        /// Gets the image count belonging to this animation.
        /// </summary>
        public int ImageCount
        {
            get { return _images.Count; }
        }

        /// <summary>
        /// Gets the flag indicating whether or not this object has any
        /// other object's leasing it.
        /// </summary>
        public Boolean HasLeases
        {
            get
            {
                return (this._leaseCount > 0);
            }
        }

        public ImageLease this[int index]
        {
            get
            {
                // An unknown index is logged as an IndexOutOfRangeException but does not throw. A
                // lease from GetImageLease(null) is then stored at that index and returned, so
                // later reads of the same index are not logged again.
                lock (this._images)
                {
                    if (_images.ContainsKey(index))
                        return _images[index];
                }

                // Sounds strict, but would be nice to see. Log an exception but proceed silently.
                try
                {
                    throw new IndexOutOfRangeException();
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }

                lock (this._images)
                {
                    // Checked again under the lock, because another thread may have added the
                    // index since the first check.
                    if (!_images.ContainsKey(index))
                        _images.Add(index, ImageHandler.GetImageLease((Enum)null));

                    return _images[index];
                } // lock _images
            }
        }
        #endregion
    }
}
