/*
 * Wraps the shared ImageHandler for this assembly's embedded images. Start registers the handler
 * with a form and loads the CompactWusbImages resources under the Valdano.WusbLite.Images prefix,
 * and Stop undoes both in reverse order. The Get methods hand out image leases, animation leases
 * and icons from that handler. A static Started flag makes repeated Start or Stop calls do
 * nothing, but the getters do not check it.
 */
using Valdano.Utility.ResourceManagement;
using Valdano.Utility.Log;
using System.Windows.Forms;
using Valdano.Wireless.Core;

namespace Valdano.WusbLite
{
    internal static class CompactWusbImagesHelper
    {
        private const string ImagesFileDirectory = "Valdano.WusbLite.Images";
        /// <summary>
        /// Shared by Start and Stop only, so a second Start before Stop skips both the form
        /// registration and the resource load.
        /// </summary>
        private static bool Started = false;

        public static void Start(Form form)
        {
            if (!Started)
            {
                ImageHandler.Start(form);

                // This just needs to be done once.
                ImageHandler.InitializeAssemblyResources(typeof(CompactWusbImages), ImagesFileDirectory);

                Started = true;
            }
        }

        public static void Stop()
        {
            if (Started)
            {
                Started = false;

                // Resources are released before ImageHandler.Stop, the reverse of the order Start
                // used.
                ImageHandler.UninitializeAssemblyResources(typeof(CompactWusbImages));

                ImageHandler.Stop();
            }
        }

        public static AnimationLease GetAnimation(CompactWusbImages img)
        {
            return ImageHandler.GetAnimationLease(img);
        }

        /// <summary>
        /// Maps seven named SignalStrength levels onto six bar icons: VeryLowSignal and WeakSignal
        /// share Signal1, and ExtremelyWeakSignal or any unlisted value falls through to Signal0.
        /// </summary>
        public static ImageLease GetImage(SignalStrength ss)
        {
            switch (ss)
            {
                case SignalStrength.ExcellentSignal:
                    return ImageHandler.GetImageLease(CompactWusbImages.NewIcon_Signal5);
                case SignalStrength.VeryGoodSignal:
                    return ImageHandler.GetImageLease(CompactWusbImages.NewIcon_Signal4);
                case SignalStrength.GoodSignal:
                    return ImageHandler.GetImageLease(CompactWusbImages.NewIcon_Signal3);
                case SignalStrength.LowSignal:
                    return ImageHandler.GetImageLease(CompactWusbImages.NewIcon_Signal2);
                case SignalStrength.VeryLowSignal:
                case SignalStrength.WeakSignal:
                    return ImageHandler.GetImageLease(CompactWusbImages.NewIcon_Signal1);
                case SignalStrength.ExtremelyWeakSignal:
                default:
                    return ImageHandler.GetImageLease(CompactWusbImages.NewIcon_Signal0);
            }
        }

        public static ImageLease GetImage(CompactWusbImages image)
        {
            // Normal is the default image state for callers that do not name one.
            return GetImage(image, ImageState.Normal);
        }

        public static ImageLease GetImage(CompactWusbImages image, ImageState state)
        {
            return ImageHandler.GetImageLease(image, state);
        }

        public static ManagedIcon GetIcon(CompactWusbImages image)
        {
            return ImageHandler.GetIcon(image);
        }
    }
}
