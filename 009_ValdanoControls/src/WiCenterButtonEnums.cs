using System;

namespace Valdano.Controls {

    /// <summary>
    /// Selects the icon set that WiCenterButtonHelper.LoadIcon adds to a button.
    /// </summary>
    public enum WiCenterButtonIconType : int {
        NavIconPlus,
        NavIconMinus,
        NavOther
    }

    /// <summary>
    /// Defines button states
    /// </summary>
    public enum WiCenterButtonState : int {
        Normal,
        Disabled,
        /// <summary>
        /// LoadIcon and LoadTemplate never assign images, icons or colours to Checked or Default.
        /// </summary>
        Checked,
        Pressed,
        Hot,
        PressedHot,
        /// <summary>
        /// Only the NavCustom template gives Focused an image set.
        /// </summary>
        Focused,
        Default
    }

    /// <summary>
    /// Defines the display styles for the button
    /// </summary>
    public enum WiCenterButtonDisplayStyle : int {
        TextAndIcon,
        TextOnly,
        IconOnly,
        None
    }

    /// <summary>
    /// Specifies button styling methods
    /// </summary>
    [Flags]
    public enum WiCenterButtonStyles : int {
        /// <summary>
        /// Values are single bits so styles can be combined with OR; SetButtonStyle switches one of
        /// them on or off.
        /// </summary>
        None = 0,
        /// <summary>
        /// Both templates switch this on, so their button height follows content and imagery.
        /// </summary>
        AutoSizeButtonHeight = 1,
        AutoSizeButtonWidth = 2,
        StretchImageSetVertically = 4,
        StretchImageSetHorizontally = 8
    }

    /// <summary>
    /// Defines icon states
    /// </summary>
    public enum WiCenterButtonIconState : int {
        /// <summary>
        /// LoadIcon keys icons by WiCenterButtonState, not by this enum.
        /// </summary>
        Hot,
        Regular,
        Pressed,
        Disabled
    }

    /// <summary>
    /// Defines text orientation
    /// </summary>
    public enum WiCenterButtonTextRelation : int {
        /// <summary>
        /// Text is to the left, icon is to the right
        /// </summary>
        TextBeforeIcon,
        /// <summary>
        /// Icon is to the left, text is to the right
        /// </summary>
        IconBeforeText
    }

    /// <summary>
    /// Defines button templates
    /// </summary>
    public enum WiCenterButtonTemplate : int {
        /// <summary>
        /// Dialog box button template, custom imagery
        /// </summary>
        DialogCustom,
        /// <summary>
        /// Simple bottom navigation bar button template, custom imagery
        /// </summary>
        NavCustom,
        /// <summary>
        /// Navigation bar button template, non-custom imagery
        /// </summary>
        NavRegular
    }
}
