using System;

namespace Valdano.Utility.ResourceManagement
{
    /// <summary>
    /// Base for leased resources with a size in pixels. Derived classes release their resources by
    /// overriding Dispose(bool).
    /// </summary>
    public abstract class ResourceLease : IDisposable
    {
        /// <summary>
        /// The width of the image (in pixels)
        /// </summary>
        public abstract int Width { get; }

        /// <summary>
        /// The height of the image (in pixels)
        /// </summary>
        public abstract int Height { get; }

        /// <summary>
        /// Required destructor
        /// </summary>
        ~ResourceLease()
        {
            Dispose(false);
        }

        /// <summary>
        /// isDisposing is false when called from the finalizer. Overrides should then leave other
        /// managed objects untouched.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
