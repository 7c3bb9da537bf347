/*
 * Context menu strip that, when Left or Right is pressed with no item selected, selects the first
 * visible item, and marks those keys as input keys so the strip handles them.
 */
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace Valdano.Controls {
  public class CustomContextMenu : ContextMenuStrip {

    public CustomContextMenu() : base() {
    }

    /// <summary>
    /// Only this constructor sets Professional rendering; the parameterless one keeps the default.
    /// </summary>
    public CustomContextMenu(IContainer container) : base(container) {
      RenderMode = ToolStripRenderMode.Professional;
    }

    /// <summary>
    /// True when any item in Items is selected.
    /// </summary>
    bool IsAMenuItemSelected {
      get {
        foreach (ToolStripItem menuItem in Items) {
          if (menuItem.Selected) return true;
        }
        return false;
      }
    }

    protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e) {
      if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Left) {
        if (!IsAMenuItemSelected) {
          foreach (ToolStripItem menuItem in Items) {
            if (menuItem.Visible) {
              menuItem.Select();
              break;
            }
          }
        }
        e.IsInputKey = true;
      }
      base.OnPreviewKeyDown(e);
    }
  }
}
