/*
 * Parameterless callback whose only job is to return a Bitmap.
 */
#region

using System.Drawing;

#endregion

namespace Valdano.Utility.ResourceManagement {
    public delegate Bitmap CreateBitmapDelegate();
}
