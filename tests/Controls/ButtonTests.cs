/*
 * Exercises two button controls hosted in a shown form. The two-state button's size and drawn
 * image follow its On and Enabled state, and its Click is raised both by PerformClick and by raw
 * mouse messages. The split button opens its context menu instead of raising Click once
 * AlwaysOpenMenu is set. Two helpers build solid-colour image leases and sample a control's centre
 * pixel through DrawToBitmap, so the assertions compare colours actually painted rather than
 * property values.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Valdano.Controls;
using Valdano.Utility.ResourceManagement;
using Xunit;

namespace Valdano.Tests.Controls
{
    public class ButtonTests
    {
        [Fact]
        public void TwoStateButtonShowsTheImageOfItsStateAndRaisesClick()
        {
            using (Form form = new Form())
            {
                TwoStateButton button = new TwoStateButton();
                // Lease makes 40 by 20 images, so a ScaleSize of 0.5 should give the 20 by 10 size
                // asserted below.
                button.ScaleSize = 0.5f;
                button.SetStateImage(TwoStateButton.TwoStateButtonState.On, Lease(Color.Green));
                button.SetStateImage(TwoStateButton.TwoStateButtonState.Off, Lease(Color.Red));
                button.SetStateImage(TwoStateButton.TwoStateButtonState.Disabled, Lease(Color.Gray));
                // The On image sets the size, at ScaleSize.
                Assert.Equal(new Size(20, 10), button.Size);

                // Off is the starting state, so the centre shows the Off image's red until On is
                // set. With On still true, disabling then shows gray.
                Assert.Equal(Color.Red.ToArgb(), Centre(button));
                button.On = true;
                Assert.Equal(Color.Green.ToArgb(), Centre(button));
                button.Enabled = false;
                Assert.Equal(Color.Gray.ToArgb(), Centre(button));

                button.Enabled = true;
                int clicks = 0;
                button.Click += delegate { clicks++; };
                // The button is added to a form that is then shown, so it is created and visible
                // before being clicked and before its Handle is used below.
                form.Controls.Add(button);
                form.Show();
                button.PerformClick();
                Assert.Equal(1, clicks);

                // A click of the mouse raises it once too: WM_LBUTTONDOWN and WM_LBUTTONUP inside.
                MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
                // lParam packs the client point with y in the high word and x in the low word,
                // here (5, 5), which lies inside the 20 by 10 button.
                IntPtr inside = (IntPtr)((5 << 16) | 5);
                // WndProc is protected, so it is reached by reflection. wParam 1 marks the left
                // button as held in the down message, and the up message that follows completes
                // the click.
                wndProc.Invoke(button, new object[] { Message.Create(button.Handle, 0x201, (IntPtr)1, inside) });
                wndProc.Invoke(button, new object[] { Message.Create(button.Handle, 0x202, IntPtr.Zero, inside) });
                Assert.Equal(2, clicks);
            }
        }

        [Fact]
        public void SplitButtonOpensItsMenuInsteadOfClickingWhenAlwaysOpenMenu()
        {
            using (Form form = new Form())
            using (ContextMenuStrip menu = new ContextMenuStrip())
            {
                menu.Items.Add("Update firmware");
                CustomSplitButton button = new CustomSplitButton();
                button.ContextMenuStrip = menu;
                int clicks = 0;
                button.Click += delegate { clicks++; };
                form.Controls.Add(button);
                form.Show();

                // Without AlwaysOpenMenu, a click raises Click once and leaves the menu closed.
                button.PerformClick();
                Assert.Equal(1, clicks);
                Assert.False(menu.Visible);

                // With AlwaysOpenMenu set, the same call shows the menu and the click count stays
                // at one.
                button.AlwaysOpenMenu = true;
                button.PerformClick();
                Assert.Equal(1, clicks);
                Assert.True(menu.Visible);
                menu.Close();
            }
        }

        /// <summary>
        /// Builds a 40 by 20 bitmap cleared to one colour and hands it, with the colour's name, to
        /// ImageCharter inside an ImageLease, which SetStateImage takes.
        /// </summary>
        static ImageLease Lease(Color color)
        {
            Bitmap bitmap = new Bitmap(40, 20);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(color);
            }
            return new ImageLease(new ImageCharter(color.Name, bitmap));
        }

        /// <summary>
        /// Renders the control at its own size and returns the ARGB of the middle pixel, for
        /// example (10, 5) for the 20 by 10 button.
        /// </summary>
        static int Centre(Control control)
        {
            using (Bitmap bitmap = new Bitmap(control.Width, control.Height))
            {
                control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, control.Size));
                return bitmap.GetPixel(control.Width / 2, control.Height / 2).ToArgb();
            }
        }
    }
}
