/*
 * Builds an Icon from a bitmap's native icon handle and owns that handle. Icon.FromHandle does not
 * take ownership, so Dispose or the finalizer calls DestroyIcon itself.
 */
using System;
using System.Drawing;
using Valdano.Utility.WindowsAPI;

namespace Valdano.Utility.ResourceManagement
{
    /// <summary>
    /// An icon made from a leased image; disposing it releases the icon and its native handle.
    /// </summary>
    public class ManagedIcon : IDisposable
    {
        private Icon _icon;
        private IntPtr _handle;

        public ManagedIcon(Bitmap bitmap)
        {
            _handle = bitmap.GetHicon();
            _icon = Icon.FromHandle(_handle);
        }

        ~ManagedIcon()
        {
            // From the finalizer only the native handle is freed; the managed Icon is left alone.
            Dispose(false);
        }

        public Icon Icon
        {
            get { return _icon; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && _icon != null)
            {
                _icon.Dispose();
                _icon = null;
            }
            // Zeroed after destroying so a later call does not destroy the handle again.
            if (_handle != IntPtr.Zero)
            {
                User32.DestroyIcon(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }
}
