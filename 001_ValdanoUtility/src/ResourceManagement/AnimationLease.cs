/*
 * Animates a shared AnimationCharter for one user. The constructor takes a lease on the charter
 * and wires a Windows Forms timer. Each tick advances the frame index, wrapping at the charter's
 * image count, and raises AnimationEvent. Width, Height and DrawImage all read the current frame.
 * Dispose frees the timer and ends the lease once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valdano.Utility.ResourceManagement
{
    /// <summary>
    /// A borrowed AnimationCharter: while started it steps through the frames every
    /// AnimationSpeed milliseconds and raises AnimationEvent so the owner repaints.
    /// </summary>
    public class AnimationLease : ResourceLease
    {
        private AnimationCharter _charter;
        private System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();
        private int _frame;
        private bool _disposed;

        public event EventHandler AnimationEvent;

        public AnimationLease(AnimationCharter charter)
        {
            _charter = charter;
            // Paired with the EndLease in Dispose, once per lease, so the charter's lease count
            // matches the live leases.
            _charter.StartLease();
            // Frames change every 100 ms until AnimationSpeed sets another interval.
            _timer.Interval = 100;
            _timer.Tick += new EventHandler(OnTick);
        }

        public override int Width
        {
            // A charter with no images gives a size of 0 instead of indexing a frame that does not
            // exist.
            get { return _charter.ImageCount > 0 ? _charter[_frame].Width : 0; }
        }

        public override int Height
        {
            get { return _charter.ImageCount > 0 ? _charter[_frame].Height : 0; }
        }

        /// <summary>
        /// Milliseconds between frames.
        /// </summary>
        public int AnimationSpeed
        {
            get { return _timer.Interval; }
            set { _timer.Interval = value; }
        }

        public void StartAnimation()
        {
            _timer.Start();
        }

        public void StopAnimation()
        {
            _timer.Stop();
        }

        /// <summary>
        /// Draws the current frame.
        /// </summary>
        public void DrawImage(Graphics g, Rectangle destination)
        {
            if (_charter.ImageCount > 0)
                _charter[_frame].DrawImage(g, destination);
        }

        private void OnTick(object sender, EventArgs e)
        {
            if (_charter.ImageCount == 0)
                return;
            // Wraps to the first frame; with 4 images, frame 3 becomes (3 + 1) % 4 = 0.
            _frame = (_frame + 1) % _charter.ImageCount;
            // Copied to a local so an unsubscribe between the null check and the call cannot leave
            // it null.
            EventHandler handler = AnimationEvent;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        protected override void Dispose(bool isDisposing)
        {
            if (!_disposed && isDisposing)
            {
                // Set before releasing so a second Dispose does not end the lease twice; the
                // finalizer path (isDisposing false) does nothing.
                _disposed = true;
                _timer.Dispose();
                _charter.EndLease();
            }
        }
    }
}
