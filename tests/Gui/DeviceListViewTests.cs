using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Valdano.WusbLite;
using Xunit;

namespace Valdano.Tests.Gui
{
    public class DeviceListViewTests
    {
        [Fact]
        public void TilesAreDrawnAcrossTheTileWidthWhereTheListPlacesThem()
        {
            using (Form form = new Form())
            {
                // As MainForm's designer sets up its device list.
                DeviceListView list = new DeviceListView();
                list.Dock = DockStyle.Fill;
                list.OwnerDraw = true;
                list.TileSize = new Size(321, 75);
                list.View = View.Tile;
                form.ClientSize = new Size(366, 355);
                form.Controls.Add(list);
                form.Show();
                Stopwatch watch = Stopwatch.StartNew();
                while (watch.ElapsedMilliseconds < 1000)
                {
                    Application.DoEvents();
                }
                // The two placeholder tiles ("No devices are connected." and "No other devices are known.").
                Assert.Equal(2, list.Items.Count);
                foreach (DeviceListViewItem item in list.Items)
                {
                    Assert.Equal(new Rectangle(item.Bounds.Location, list.TileSize), item.LastBounds);
                    // The name area ends 70 px before the tile's right edge, leaving room for the signal image.
                    Assert.Equal(item.LastBounds.Right - 70, item.NameRect.Right);
                }
            }
        }
    }
}
