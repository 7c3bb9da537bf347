/*
 * Named visual states for an image, from Normal through Disabled, Hover and None.
 */
namespace Valdano.Utility.ResourceManagement {
    public enum ImageState {
        Normal,
        Hot,
        Pressed,
        Pressed_Hot,
        Disabled,
        Hover,
        None,
    }
}
