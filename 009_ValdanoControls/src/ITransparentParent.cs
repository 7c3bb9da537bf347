using System.Windows.Forms;

namespace Valdano.Controls {
    /// <summary>
    /// Defines a parent control which supports transparency in targeting controls
    /// </summary>
    public interface ITransparentParent {
        /// <summary>
        /// Called by a child control prior to regular paint. Allows child controls to get any background before making the background transparent.
        /// </summary>
        /// <param name="pea">PaintEventArgs instance</param>
        void ITransparentParent_PaintBackground(PaintEventArgs pea);

        /// <summary>
        /// Called by a child control during regular paint with its own mechanism to mimic a reverse paint event. Allows clipping and affixing off-base controls. 
        /// </summary>
        /// <param name="pea">PaintEventArgs instance</param>
        void ITransparentParent_Paint(PaintEventArgs pea);
    }
}
