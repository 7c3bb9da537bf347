/*
 * Lists the embedded pictures the controls can draw. Each member names one picture part and
 * carries one EmbeddedImage attribute per ImageState, giving the resource file for that state.
 * WiCenterButtonHelper passes a member and a state to ImageHandler.GetImageLease to get each
 * lease, and every state it names for a member appears among that member's attributes here. Within
 * a member each state is listed at most once, but the order of the attributes differs from member
 * to member.
 */
using Valdano.Utility.ResourceManagement;

namespace Valdano.Controls.Internal {
    /// <summary>
    /// Defines all possible control images.
    /// </summary>
    public enum ControlImages {
        /// <summary>
        /// The three dialog parts form one left, center and right set. For each part, Hot and
        /// Pressed name the same Hot file, so the helper's dialog template, which asks for Pressed
        /// on its hot states, shows the same picture either way.
        /// </summary>
        [EmbeddedImage("button.dialog.left.Gray.png", State = ImageState.Disabled)]
        [EmbeddedImage("button.dialog.left.png", State = ImageState.Normal)]
        [EmbeddedImage("button.dialog.left.Hot.png", State = ImageState.Hot)]
        [EmbeddedImage("button.dialog.left.Hot.png", State = ImageState.Pressed)]
        Button_Dialog_Left,
        [EmbeddedImage("button.dialog.right.Hot.png", State = ImageState.Hot)]
        [EmbeddedImage("button.dialog.right.Gray.png", State = ImageState.Disabled)]
        [EmbeddedImage("button.dialog.right.png", State = ImageState.Normal)]
        [EmbeddedImage("button.dialog.right.Hot.png", State = ImageState.Pressed)]
        Button_Dialog_Right,
        [EmbeddedImage("button.dialog.center.Gray.png", State = ImageState.Disabled)]
        [EmbeddedImage("button.dialog.center.Hot.png", State = ImageState.Pressed)]
        [EmbeddedImage("button.dialog.center.Hot.png", State = ImageState.Hot)]
        [EmbeddedImage("button.dialog.center.png", State = ImageState.Normal)]
        Button_Dialog_Center,

        /// <summary>
        /// The nav parts provide every state that LoadTemplate_NavCustom asks for: Normal, Disabled,
        /// Hot, Pressed and Pressed_Hot.
        /// </summary>
        [EmbeddedImage("nav.left.png", State = ImageState.Normal)]
        [EmbeddedImage("nav.left.On.png", State = ImageState.Pressed)]
        [EmbeddedImage("nav.left.On.Hot.png", State = ImageState.Pressed_Hot)]
        [EmbeddedImage("nav.left.Hot.png", State = ImageState.Hot)]
        [EmbeddedImage("nav.left.Gray.png", State = ImageState.Disabled)]
        NavBar_Button_Custom_Left,
        /// <summary>
        /// The right and center nav parts mirror the left one state for state, so any nav state can
        /// be drawn with all three parts in matching imagery.
        /// </summary>
        [EmbeddedImage("nav.right.On.Hot.png", State = ImageState.Pressed_Hot)]
        [EmbeddedImage("nav.right.png", State = ImageState.Normal)]
        [EmbeddedImage("nav.right.On.png", State = ImageState.Pressed)]
        [EmbeddedImage("nav.right.Hot.png", State = ImageState.Hot)]
        [EmbeddedImage("nav.right.Gray.png", State = ImageState.Disabled)]
        NavBar_Button_Custom_Right,
        [EmbeddedImage("nav.center.On.png", State = ImageState.Pressed)]
        [EmbeddedImage("nav.center.Hot.png", State = ImageState.Hot)]
        [EmbeddedImage("nav.center.png", State = ImageState.Normal)]
        [EmbeddedImage("nav.center.On.Hot.png", State = ImageState.Pressed_Hot)]
        [EmbeddedImage("nav.center.Gray.png", State = ImageState.Disabled)]
        NavBar_Button_Custom_Center,

        /// <summary>
        /// This icon uses ImageState.Hover rather than Hot and has no Disabled file. LoadIcon maps
        /// the button's Hot state to Hover and reuses the Pressed file for PressedHot.
        /// </summary>
        [EmbeddedImage("nav.other.icon.green.Click.png", State = ImageState.Pressed)]
        [EmbeddedImage("nav.other.icon.green.Hover.png", State = ImageState.Hover)]
        [EmbeddedImage("nav.other.icon.green.png", State = ImageState.Normal)]
        NavBar_Other_Icon,

        /// <summary>
        /// Plus and minus icons have no Hot or Hover file, and Pressed and Pressed_Hot share the
        /// White file, so a pressed icon looks the same whether or not the pointer is over it.
        /// </summary>
        [EmbeddedImage("nav.plus.icon.Blue.png", State = ImageState.Normal)]
        [EmbeddedImage("nav.plus.icon.White.png", State = ImageState.Pressed_Hot)]
        [EmbeddedImage("nav.plus.icon.Gray.png", State = ImageState.Disabled)]
        [EmbeddedImage("nav.plus.icon.White.png", State = ImageState.Pressed)]
        Nav_Icon_Plus,
        [EmbeddedImage("nav.minus.icon.Blue.png", State = ImageState.Normal)]
        [EmbeddedImage("nav.minus.icon.White.png", State = ImageState.Pressed_Hot)]
        [EmbeddedImage("nav.minus.icon.Gray.png", State = ImageState.Disabled)]
        [EmbeddedImage("nav.minus.icon.White.png", State = ImageState.Pressed)]
        Nav_Icon_Minus,

        /// <summary>
        /// Checked has only Hover, Normal and Pressed files, while the unchecked member below also
        /// has a Disabled file; no method in the helper asks for either member.
        /// </summary>
        [EmbeddedImage("check.on.hover.png", State = ImageState.Hover)]
        [EmbeddedImage("check.on.normal.png", State = ImageState.Normal)]
        [EmbeddedImage("check.on.pressed.png", State = ImageState.Pressed)]
        Check_Checked,
        [EmbeddedImage("check.off.hover.png", State = ImageState.Hover)]
        [EmbeddedImage("check.off.disabled.png", State = ImageState.Disabled)]
        [EmbeddedImage("check.off.normal.png", State = ImageState.Normal)]
        [EmbeddedImage("check.off.pressed.png", State = ImageState.Pressed)]
        Check_Unchecked,
    }
}
