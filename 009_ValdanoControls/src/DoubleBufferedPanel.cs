/*
 * Panel with double buffering and all painting done in WM_PAINT, to reduce flicker.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Valdano.Controls {
    public class DoubleBufferedPanel : Panel {
        public DoubleBufferedPanel() {
            SetStyle(ControlStyles.OptimizedDoubleBuffer|ControlStyles.AllPaintingInWmPaint,true);
        }
    }
}
