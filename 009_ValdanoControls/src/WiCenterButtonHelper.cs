/*
 * Fills a WiCenterButton with ready-made imagery and styling. LoadIcon adds per-state icon leases
 * for one of three icon types. LoadTemplate dispatches to a private loader that builds a
 * three-part WiCenterImageSet for each button state with CreateImageSet, then sets fore colors,
 * font, alignment, display style and the auto-height flag. Every lease comes from
 * ImageHandler.GetImageLease, keyed by a ControlImages member and an ImageState. Each state gets
 * its own new image set, even when its imagery matches another state's.
 */
using System.Drawing;
using System.Windows.Forms;
using Valdano.Controls.Internal;
using Valdano.Utility.ResourceManagement;

namespace Valdano.Controls {
    /// <summary>
    /// Defines helper methods to load the most common icon/image/template configurations for use with WiCenterButton instances.
    /// </summary>
    public static class WiCenterButtonHelper {
        /// <summary>
        /// Loads a predefined icon set for a button
        /// </summary>
        /// <param name="iconType">The icon set</param>
        /// <param name="button">The WiCenterButton to apply the set to</param>
        public static void LoadIcon(WiCenterButtonIconType iconType, WiCenterButton button) {
            // Each case maps button states to icon states of one ControlImages member; a value
            // matching none of the cases adds nothing.
            switch (iconType) {
                case WiCenterButtonIconType.NavIconMinus:
                    // Four states get icons and Hot gets none. PressedHot takes the Pressed_Hot
                    // entry, which points at the same White file as Pressed.
                    button.AddIcon(WiCenterButtonState.Normal, ImageHandler.GetImageLease(ControlImages.Nav_Icon_Minus, ImageState.Normal));
                    button.AddIcon(WiCenterButtonState.Pressed, ImageHandler.GetImageLease(ControlImages.Nav_Icon_Minus, ImageState.Pressed));
                    button.AddIcon(WiCenterButtonState.Disabled, ImageHandler.GetImageLease(ControlImages.Nav_Icon_Minus, ImageState.Disabled));
                    button.AddIcon(WiCenterButtonState.PressedHot, ImageHandler.GetImageLease(ControlImages.Nav_Icon_Minus, ImageState.Pressed_Hot));
                    break;
                case WiCenterButtonIconType.NavIconPlus:
                    button.AddIcon(WiCenterButtonState.Normal, ImageHandler.GetImageLease(ControlImages.Nav_Icon_Plus, ImageState.Normal));
                    button.AddIcon(WiCenterButtonState.Pressed, ImageHandler.GetImageLease(ControlImages.Nav_Icon_Plus, ImageState.Pressed));
                    button.AddIcon(WiCenterButtonState.Disabled, ImageHandler.GetImageLease(ControlImages.Nav_Icon_Plus, ImageState.Disabled));
                    button.AddIcon(WiCenterButtonState.PressedHot, ImageHandler.GetImageLease(ControlImages.Nav_Icon_Plus, ImageState.Pressed_Hot));
                    break;
                // Hot is served by ImageState.Hover because this member defines no Hot entry,
                // PressedHot reuses the Pressed image, and Disabled gets no icon.
                case WiCenterButtonIconType.NavOther:
                    button.AddIcon(WiCenterButtonState.Normal, ImageHandler.GetImageLease(ControlImages.NavBar_Other_Icon, ImageState.Normal));
                    button.AddIcon(WiCenterButtonState.Hot, ImageHandler.GetImageLease(ControlImages.NavBar_Other_Icon, ImageState.Hover));
                    button.AddIcon(WiCenterButtonState.Pressed, ImageHandler.GetImageLease(ControlImages.NavBar_Other_Icon, ImageState.Pressed));
                    button.AddIcon(WiCenterButtonState.PressedHot, ImageHandler.GetImageLease(ControlImages.NavBar_Other_Icon, ImageState.Pressed));
                    break;
            }
        }

        /// <summary>
        /// Loads a predefined template for a button
        /// </summary>
        /// <param name="template">The template</param>
        /// <param name="button">The WiCenterButton to apply the template to</param>
        public static void LoadTemplate(WiCenterButtonTemplate template, WiCenterButton button) {
            // Only DialogCustom and NavCustom have loaders; NavRegular, or any other value,
            // matches no case and leaves the button as it was.
            switch (template) {
                case WiCenterButtonTemplate.DialogCustom:
                    LoadTemplate_DialogCustom(button);
                    break;
                case WiCenterButtonTemplate.NavCustom:
                    LoadTemplate_NavCustom(button);
                    break;
            }
        }

        /// <summary>
        /// Takes one lease per part, all in the same state, and hands them to the three-part
        /// constructor; the resulting set disposes those leases when it is disposed. When painted,
        /// the left and right parts keep their own widths and the center fills the rest. For
        /// example, a 100 pixel wide button with 5 pixel ends gets a 90 pixel center starting at x
        /// 5. With createCustomImageLease true, the center lease is rebuilt only when that width
        /// changes. With false, a bitmap is retiled whenever the button size changes.
        /// </summary>
        private static WiCenterImageSet CreateImageSet(ControlImages left, ControlImages center, ControlImages right, ImageState state, bool createCustomImageLease) {
            return new WiCenterImageSet(ImageHandler.GetImageLease(left, state), ImageHandler.GetImageLease(center, state), ImageHandler.GetImageLease(right, state), createCustomImageLease);
        }

        /// <summary>
        /// Dialog buttons pass false, so each set retiles a temporary bitmap instead of keeping a
        /// custom lease. Hot and PressedHot ask for ImageState.Pressed and so look like Pressed.
        /// Each call still builds separate leases, because every image set disposes the leases it
        /// holds.
        /// </summary>
        private static void LoadTemplate_DialogCustom(WiCenterButton button) {
            button.AddImageSet(WiCenterButtonState.Normal, CreateImageSet(ControlImages.Button_Dialog_Left, ControlImages.Button_Dialog_Center, ControlImages.Button_Dialog_Right, ImageState.Normal, false));
            button.AddImageSet(WiCenterButtonState.Pressed, CreateImageSet(ControlImages.Button_Dialog_Left, ControlImages.Button_Dialog_Center, ControlImages.Button_Dialog_Right, ImageState.Pressed, false));
            button.AddImageSet(WiCenterButtonState.PressedHot, CreateImageSet(ControlImages.Button_Dialog_Left, ControlImages.Button_Dialog_Center, ControlImages.Button_Dialog_Right, ImageState.Pressed, false));
            button.AddImageSet(WiCenterButtonState.Disabled, CreateImageSet(ControlImages.Button_Dialog_Left, ControlImages.Button_Dialog_Center, ControlImages.Button_Dialog_Right, ImageState.Disabled, false));
            button.AddImageSet(WiCenterButtonState.Hot, CreateImageSet(ControlImages.Button_Dialog_Left, ControlImages.Button_Dialog_Center, ControlImages.Button_Dialog_Right, ImageState.Pressed, false));
            // Only the Normal state gets a fore color in this template.
            button.AddForeColor(WiCenterButtonState.Normal, WiCenterButton.DialogButtonColor);
            button.Font = WiCenterButton.DialogFontMedium;
            button.ContentAlignment = ContentAlignment.MiddleCenter;
            button.DisplayStyle = WiCenterButtonDisplayStyle.TextOnly;
            // Sets only the height auto-size flag; AutoSizeButtonWidth is not passed.
            button.SetButtonStyle(WiCenterButtonStyles.AutoSizeButtonHeight, true);
        }

        /// <summary>
        /// Nav buttons pass true, so each set keeps a custom lease sized to its center width and
        /// rebuilds it only when that width changes.
        /// </summary>
        private static void LoadTemplate_NavCustom(WiCenterButton button) {
            WiCenterImageSet normalImageSet = CreateImageSet(ControlImages.NavBar_Button_Custom_Left, ControlImages.NavBar_Button_Custom_Center, ControlImages.NavBar_Button_Custom_Right, ImageState.Normal, true);
            WiCenterImageSet disabledImageSet = CreateImageSet(ControlImages.NavBar_Button_Custom_Left, ControlImages.NavBar_Button_Custom_Center, ControlImages.NavBar_Button_Custom_Right, ImageState.Disabled, true);
            WiCenterImageSet hotImageSet = CreateImageSet(ControlImages.NavBar_Button_Custom_Left, ControlImages.NavBar_Button_Custom_Center, ControlImages.NavBar_Button_Custom_Right, ImageState.Hot, true);
            WiCenterImageSet pressedImageSet = CreateImageSet(ControlImages.NavBar_Button_Custom_Left, ControlImages.NavBar_Button_Custom_Center, ControlImages.NavBar_Button_Custom_Right, ImageState.Pressed, true);
            WiCenterImageSet pressedHotImageSet = CreateImageSet(ControlImages.NavBar_Button_Custom_Left, ControlImages.NavBar_Button_Custom_Center, ControlImages.NavBar_Button_Custom_Right, ImageState.Pressed_Hot, true);
            // Focused reuses ImageState.Hot, so it looks the same as hovering, but it gets a
            // separate set that owns its own leases.
            WiCenterImageSet focusedImageSet = CreateImageSet(ControlImages.NavBar_Button_Custom_Left, ControlImages.NavBar_Button_Custom_Center, ControlImages.NavBar_Button_Custom_Right, ImageState.Hot, true);
            button.AddImageSet(WiCenterButtonState.Normal, normalImageSet);
            button.AddImageSet(WiCenterButtonState.Disabled, disabledImageSet);
            button.AddImageSet(WiCenterButtonState.Hot, hotImageSet);
            button.AddImageSet(WiCenterButtonState.Pressed, pressedImageSet);
            button.AddImageSet(WiCenterButtonState.PressedHot, pressedHotImageSet);
            button.AddImageSet(WiCenterButtonState.Focused, focusedImageSet);
            // Normal and Hot share one text color and Pressed and PressedHot share another;
            // Focused gets no fore color here.
            button.AddForeColor(WiCenterButtonState.Normal, WiCenterButton.ButtonTextColor);
            button.AddForeColor(WiCenterButtonState.Hot, WiCenterButton.ButtonTextColor);
            button.AddForeColor(WiCenterButtonState.Disabled, WiCenterButton.ButtonTextColorDisabled);
            button.AddForeColor(WiCenterButtonState.Pressed, WiCenterButton.ButtonTextColorPressed);
            button.AddForeColor(WiCenterButtonState.PressedHot, WiCenterButton.ButtonTextColorPressed);
            button.Font = WiCenterButton.ButtonTextFont;
            // Places the icon before the text. This template adds no icons itself; LoadIcon is the
            // helper that adds them.
            button.TextRelation = WiCenterButtonTextRelation.IconBeforeText;
            button.ContentAlignment = ContentAlignment.MiddleCenter;
            button.SetButtonStyle(WiCenterButtonStyles.AutoSizeButtonHeight, true);
            // TextAndIcon is set last, after the image sets, colors, font and alignment are in
            // place.
            button.DisplayStyle = WiCenterButtonDisplayStyle.TextAndIcon;
        } 

    }
}
