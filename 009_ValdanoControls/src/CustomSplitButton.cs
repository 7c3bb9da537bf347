using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valdano.Controls {
    /// <summary>
    /// Button with a drop-down arrow at its right edge that opens its ContextMenuStrip below the
    /// button. A press on the arrow opens the menu; with AlwaysOpenMenu every click does, and Click
    /// is then not raised.
    /// </summary>
    public class CustomSplitButton : Button {
        const int SplitWidth = 18;

        bool _alwaysOpenMenu = false;

        public bool AlwaysOpenMenu { get { return _alwaysOpenMenu; } set { _alwaysOpenMenu = value; } }

        void ShowMenu() {
            ContextMenuStrip.Show(this, new Point(0, Height), ToolStripDropDownDirection.BelowRight);
        }

        protected override void OnMouseDown(MouseEventArgs mevent) {
            if (!_alwaysOpenMenu && ContextMenuStrip != null && mevent.Button == MouseButtons.Left && mevent.X >= Width - SplitWidth) {
                ShowMenu();
                return;
            }
            base.OnMouseDown(mevent);
        }

        protected override void OnClick(EventArgs e) {
            if (_alwaysOpenMenu && ContextMenuStrip != null) {
                ShowMenu();
                return;
            }
            base.OnClick(e);
        }

        /// <summary>
        /// Auto-size leaves room for the arrow beside the text.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize) {
            Size size = base.GetPreferredSize(proposedSize);
            size.Width += SplitWidth;
            return size;
        }

        protected override void OnPaint(PaintEventArgs pevent) {
            base.OnPaint(pevent);
            int middleX = Width - SplitWidth / 2;
            int middleY = Height / 2;
            Color color = Enabled ? ForeColor : SystemColors.GrayText;
            using (SolidBrush brush = new SolidBrush(color)) {
                pevent.Graphics.FillPolygon(brush, new Point[] { new Point(middleX - 4, middleY - 2), new Point(middleX + 4, middleY - 2), new Point(middleX, middleY + 2) });
            }
            // The separator marks the arrow as a part of its own when only it opens the menu.
            if (!_alwaysOpenMenu) {
                pevent.Graphics.DrawLine(SystemPens.ControlDark, Width - SplitWidth, 4, Width - SplitWidth, Height - 5);
            }
        }
    }
}
