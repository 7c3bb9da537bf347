/*
 * Calls ImageHandler.InitializeAssemblyResources for ControlImages and the
 * "Valdano.Controls.Images" prefix once, triggered by the static constructor on first use, and
 * hands out leases by image and state. Stop only clears the flag, so a later Start initializes
 * again.
 */
using System;
using Valdano.Utility.ResourceManagement;

namespace Valdano.Controls.Internal {
    public static class ControlImageHelper {
        static Boolean Started = false;
        static ControlImageHelper() { Start(); }
        
        public static void Start() {
            if(!Started) {
                ImageHandler.InitializeAssemblyResources(typeof(ControlImages),"Valdano.Controls.Images");
                Started = true;
            }
        }

        public static void Stop() {
            if(Started) {
                Started = false;
            }
        }

        public static ImageLease GetImage(ControlImages img,ImageState state) {
            return ImageHandler.GetImageLease(img,state);
        }
    }
}
