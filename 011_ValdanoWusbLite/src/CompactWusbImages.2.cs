using System.Drawing;
using Valdano.Utility;
using Valdano.Utility.ResourceManagement;

namespace Valdano.WusbLite
{
    #region CompactWusbImages
    /// <summary>
    /// Each member loads the embedded file named in its attribute; renaming or moving a file
    /// without updating the attribute breaks the lookup. Signal images run from 0, meaning no
    /// signal, to 5, meaning excellent, so strength can index straight into the run. The Quavilor
    /// tray icons go the opposite way by file number: signal 0 uses ds_tray_6 and signal 5 uses
    /// ds_tray_1. Keep each run of six contiguous and in order, since inserting a member between
    /// them shifts every later value. Members with several attributes hold one image per button
    /// state, normal, pressed and mouse over, and the order of those attributes does not matter
    /// because each names its state.
    /// </summary>
    enum CompactWusbImages
    {
        /// <summary>
        /// MB Bubble Alert
        /// </summary>
		[EmbeddedImage("icon.alert.png")]
		Alert,
        /// <summary>
        /// MB Bubble Error
        /// </summary>
        [EmbeddedImage("icon.error.png")]
        Error,
        /// <summary>
        /// Grey Divider in Device Menu
        /// </summary>
        [EmbeddedImage("popup_line_2px.png")]
		GroupDivider,
        /// <summary>
        /// Minimize to Tray button, WUSB 1.0 Build
        /// </summary>
        [EmbeddedImage("minimize.tray.png")]
		MinimizeToTrayXP,
        /// <summary>
        /// Minimize to Tray button, WUSB 1.x Build
        /// </summary>
        [EmbeddedImage("minimize.tray.vista.png")]
		MinimizeToTrayVista,
        /// <summary>
        /// Minimize to Tray button, WUSB 2.0 Build
        /// </summary>
        [EmbeddedImage("minimize.tray.win7.png")]
        MinimizeToTrayWin7,
        /// <summary>
        /// Monitor Icon
        /// </summary>
        [EmbeddedImage("dev.display.png")]
		RemoteDevice_Display,
        /// <summary>
        /// Favorite Monitor Icon
        /// </summary>
		[EmbeddedImage("icon_monitor_favorite.png")]
        RemoteDevice_Dispplay_Favorite,
        /// <summary>
        /// MB Bubble signal strength 0 (none)
        /// </summary>
        [EmbeddedImage("NewIcon_Signal0.png")]
		NewIcon_Signal0,
        /// <summary>
        /// MB Bubble signal strength 1  (weakest)
        /// </summary>
        [EmbeddedImage("NewIcon_Signal1.png")]
		NewIcon_Signal1,
        /// <summary>
        /// MB Bubble signal strength 2
        /// </summary>
        [EmbeddedImage("NewIcon_Signal2.png")]
		NewIcon_Signal2,
        /// <summary>
        /// MB Bubble signal strength 3
        /// </summary>
        [EmbeddedImage("NewIcon_Signal3.png")]
		NewIcon_Signal3,
        /// <summary>
        /// MB Bubble signal strength 4
        /// </summary>
        [EmbeddedImage("NewIcon_Signal4.png")]
		NewIcon_Signal4,
        /// <summary>
        /// MB Bubble signal strength 5  (excellent)
        /// </summary>
        [EmbeddedImage("NewIcon_Signal5.png")]
		NewIcon_Signal5,
        /// <summary>
        /// MB Bubble signal strength 0 (none)
        /// </summary>
        [EmbeddedImage("ds_tray_6.ico")]
		QuavilorIcon_Signal0,
        /// <summary>
        /// MB Bubble signal strength 1  (weakest)
        /// </summary>
		[EmbeddedImage("ds_tray_5.ico")]
		QuavilorIcon_Signal1,
        /// <summary>
        /// MB Bubble signal strength 2
        /// </summary>
		[EmbeddedImage("ds_tray_4.ico")]
		QuavilorIcon_Signal2,
        /// <summary>
        /// MB Bubble signal strength 3
        /// </summary>
		[EmbeddedImage("ds_tray_3.ico")]
		QuavilorIcon_Signal3,
        /// <summary>
        /// MB Bubble signal strength 4
        /// </summary>
		[EmbeddedImage("ds_tray_2.ico")]
		QuavilorIcon_Signal4,
        /// <summary>
        /// MB Bubble signal strength 5  (excellent)
        /// </summary>
        [EmbeddedImage("ds_tray_1.ico")]
		QuavilorIcon_Signal5,
        /// <summary>
        /// Disconnect button
        /// </summary>
        [EmbeddedImage("icon_signal_close.png")]
		NewIcon_SignalClose,
        /// <summary>
        /// Connect button
        /// </summary>
        [EmbeddedImage("icon_signal_check.png")]
		NewIcon_SignalCheck,
        /// <summary>
        /// Background for Compact UI in WUSB 2.0 Build
        /// </summary>
        [EmbeddedImage("FormBackground.png")]
		Background,

        /// <summary>
        /// Border (Left side)
        /// </summary>
		[EmbeddedImage("Bg_Popup_A_cen_left.png")]
        Border_Left_Mid,
        /// <summary>
        /// Border (Right side)
        /// </summary>
		[EmbeddedImage("Bg_Popup_A_cen_right.png")]
        Border_Right_Mid,
        /// <summary>
        /// Border (Top Middle)
        /// </summary>
		[EmbeddedImage("Bg_Popup_A_top_center.png")]
        Border_Top_Mid1Pixel,
        /// <summary>
        /// Border (Top Mid Center)
        /// </summary>
		[EmbeddedImage("Bg_Popup_A_top_gra.png")]
        Border_Top_MidCenter,
        /// <summary>
        /// Border (Top Left corner)
        /// </summary>
		[EmbeddedImage("Bg_Popup_A_top_left.png")]
        Border_Top_Left_Corner,
        /// <summary>
        /// Border (Top Right corner)
        /// </summary>
		[EmbeddedImage("Bg_Popup_A_top_right.png")]
        Border_Top_Right_Corner,
        /// <summary>
        /// Border (Bottom Center)
        /// </summary>
		[EmbeddedImage("Bg_Popup_bot_center.png")]
        Border_Bottom_Center,
        /// <summary>
        /// Border (Bottom Left corner)
        /// </summary>
		[EmbeddedImage("Bg_Popup_bot_left.png")]
        Border_Bottom_Left,
        /// <summary>
        /// Border (Bottom Right corner)
        /// </summary>
		[EmbeddedImage("Bg_Popup_bot_right.png")]
        Border_Bottom_Right,

        /// <summary>
        /// Close button (Normal)
        /// </summary>
		[EmbeddedImage("CloseButton_Normal.png")]
        CloseButton_Normal,
        /// <summary>
        /// Close button (Hover)
        /// </summary>
		[EmbeddedImage("CloseButton_Hover.png")]
        CloseButton_Hover,
        /// <summary>
        /// Close button (Clicked)
        /// </summary>
		[EmbeddedImage("CloseButton_Pressed.png")]
        CloseButton_Pressed,
        /// <summary>
        /// Icon for About Dialog
        /// </summary>
		[EmbeddedImage("wm_48_1.png")]
        AboutDialogAppImage,
        /// <summary>
        /// Custom button, left side of button
        /// </summary>
        [EmbeddedImage("button.normal.left.png", State = ImageState.Normal)]
        [EmbeddedImage("button.pressed.left.png", State = ImageState.Pressed)]
        [EmbeddedImage("button.over.left.png", State = ImageState.Hover)]
        QuavilorButtonLeft,
        /// <summary>
        /// Custom button, right side of button
        /// </summary>
        [EmbeddedImage("button.over.right.png", State = ImageState.Hover)]
        [EmbeddedImage("button.pressed.right.png", State = ImageState.Pressed)]
        [EmbeddedImage("button.normal.right.png", State = ImageState.Normal)]
        QuavilorButtonRight,
        /// <summary>
        /// Custom button, center of button
        /// </summary>
        [EmbeddedImage("button.over.center.png", State = ImageState.Hover)]
        [EmbeddedImage("button.pressed.center.png", State = ImageState.Pressed)]
        [EmbeddedImage("button.normal.center.png", State = ImageState.Normal)]
        QuavilorButtonCenter,
        /// <summary>
        /// Sentinel returned or compared when no image matches; keep it last so it never collides
        /// with a real image.
        /// </summary>
        NotFound
    }
    #endregion
}
