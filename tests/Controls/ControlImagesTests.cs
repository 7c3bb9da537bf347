/*
 * Loads every image ControlImages declares, once for each state given by an EmbeddedImageAttribute
 * on its enum field, and checks that each one came out of the assembly resources.
 */
using System;
using System.Drawing;
using Valdano.Controls.Internal;
using Valdano.Utility.ResourceManagement;
using Xunit;

namespace Valdano.Tests.Controls
{
    public class ControlImagesTests
    {
        [Fact]
        public void EveryImageTheControlsNameLoadsFromTheAssembly()
        {
            foreach (ControlImages image in Enum.GetValues(typeof(ControlImages)))
            {
                // Reflection reads the attributes from the enum field of the same name, so a value
                // with several states is checked once per state.
                foreach (EmbeddedImageAttribute attribute in typeof(ControlImages).GetField(image.ToString()).GetCustomAttributes(typeof(EmbeddedImageAttribute), false))
                {
                    using (ImageLease lease = ControlImageHelper.GetImage(image, attribute.State))
                    {
                        Bitmap bitmap;
                        lease.CopyBitmap(out bitmap);
                        using (bitmap)
                        {
                            // The images are transparent; one that is not found is the opaque X.
                            Assert.Equal(0, bitmap.GetPixel(0, 0).A);
                        }
                    }
                }
            }
        }
    }
}
