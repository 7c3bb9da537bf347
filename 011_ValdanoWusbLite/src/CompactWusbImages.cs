/*
 * Maps each named user-interface image to the embedded resource files behind it, using attributes
 * on the members of one enum. A member with one EmbeddedImage attribute names a single file. A
 * member with several names one file per ImageState, such as Normal, Hover, Pressed or Hot. The
 * member marked with EmbeddedAnimation lists several numbered files instead. Members take implicit
 * int values from 0 in declaration order, so inserting or moving one renumbers every member after
 * it, and the final member carries no attribute at all.
 */
namespace Valdano.WusbLite
{
    using Valdano.Utility.ResourceManagement;

    /// <summary>
    /// Internal, so it is visible only inside this assembly. It has no explicit values and no Flags
    /// attribute, so its members are distinct sequential ints, not bits meant to be combined.
    /// </summary>
    internal enum CompactWusbImages
    {
        // System Error Dialog Images
        [EmbeddedImage("icon.alert.png")]
        Alert,
        [EmbeddedImage("icon.error.png")]
        Error,

        /// <summary>
        /// ButtonConnectAnim is the only member with EmbeddedAnimation attributes: seven files,
        /// each given an integer from 0 to 6 that is one below the digit in its name, so
        /// Button.Anim4.png gets 3. The attributes are declared out of that sequence, and
        /// reflection does not promise attribute order. The integer, not the position in the
        /// source, is what ties each file to its place in the set.
        /// </summary>
        [EmbeddedAnimation("Button.Anim4.png", 3)]
        [EmbeddedAnimation("Button.Anim5.png", 4)]
        [EmbeddedAnimation("Button.Anim7.png", 6)]
        [EmbeddedAnimation("Button.Anim1.png", 0)]
        [EmbeddedAnimation("Button.Anim3.png", 2)]
        [EmbeddedAnimation("Button.Anim2.png", 1)]
        [EmbeddedAnimation("Button.Anim6.png", 5)]
        ButtonConnectAnim,
        /// <summary>
        /// Stacking three EmbeddedImage attributes on one member compiles only if that attribute
        /// allows multiple use. The State argument, not the line order, tells the pressed, normal
        /// and hover files apart, as ButtonAlert below lists the same three states in a different
        /// order.
        /// </summary>
        [EmbeddedImage("button.pressed.png", State = ImageState.Pressed)]
        [EmbeddedImage("button.normal.png", State = ImageState.Normal)]
        [EmbeddedImage("button.hover.png", State = ImageState.Hover)]
        ButtonConnect,
        [EmbeddedImage("Button.Alert.Normal.png", State = ImageState.Normal)]
        [EmbeddedImage("Button.Alert.Pressed.png", State = ImageState.Pressed)]
        [EmbeddedImage("Button.Alert.Hover.png", State = ImageState.Hover)]
        ButtonAlert,
        /// <summary>
        /// The minimize-to-tray image is split into three members, one per Windows generation: XP,
        /// Vista and Windows 7. Each member has one stateless file, and nothing in this enum
        /// chooses among them.
        /// </summary>
        [EmbeddedImage("minimize.tray.png")]
        MinimizeToTrayXP,
        [EmbeddedImage("minimize.tray.vista.png")]
        MinimizeToTrayVista,
        [EmbeddedImage("minimize.tray.win7.png")]
        MinimizeToTrayWin7,

        // Important Information Advisory Icons
        [EmbeddedImage("icon.lock.png")]
        LockIcon,
        [EmbeddedImage("icon.unlock.png")]
        UnlockIcon,
        [EmbeddedImage("on.png")]
        OnIcon,
        [EmbeddedImage("off.png")]
        OffIcon,
        [EmbeddedImage("off.on.disabled.png")]
        OffOnDisabledIcon,
        [EmbeddedImage("on.off.png")]
        OnOffIcon,

        // Device Information Icons
        [EmbeddedImage("settings.icon.wusb.png")]
        WusbSettingsIcon,
        /// <summary>
        /// The ten digit members are declared in numeric order with nothing between them, so each
        /// one equals NumericCompare_Digit0 plus its digit. For 7, (int)NumericCompare_Digit0 + 7
        /// gives NumericCompare_Digit7. Inserting any member among them would break that
        /// arithmetic.
        /// </summary>
        [EmbeddedImage("digit.zero.Big.png")]
        NumericCompare_Digit0,
        [EmbeddedImage("digit.one.Big.png")]
        NumericCompare_Digit1,
        [EmbeddedImage("digit.two.Big.png")]
        NumericCompare_Digit2,
        [EmbeddedImage("digit.three.Big.png")]
        NumericCompare_Digit3,
        [EmbeddedImage("digit.four.Big.png")]
        NumericCompare_Digit4,
        [EmbeddedImage("digit.five.Big.png")]
        NumericCompare_Digit5,
        [EmbeddedImage("digit.six.Big.png")]
        NumericCompare_Digit6,
        [EmbeddedImage("digit.seven.Big.png")]
        NumericCompare_Digit7,
        [EmbeddedImage("digit.eight.Big.png")]
        NumericCompare_Digit8,
        [EmbeddedImage("digit.nine.Big.png")]
        NumericCompare_Digit9,

        // Remote Device Images
        [EmbeddedImage("dev.ap.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.ap.Hot.png", State = ImageState.Hot)]
        RemoteDevice_AccessPoint,
        /// <summary>
        /// Every remote-device member, from RemoteDevice_AccessPoint down to RemoteDevice_Unknown,
        /// pairs a Normal file with a Hot file, so both states exist for each device type.
        /// </summary>
        [EmbeddedImage("dev.audio.video.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.audio.video.hot.png", State = ImageState.Hot)]
        RemoteDevice_AudioVideo,
        [EmbeddedImage("dev.camera.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.camera.Hot.png", State = ImageState.Hot)]
        RemoteDevice_Camera,
        [EmbeddedImage("dev.camcorder.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.camcorder.Hot.png", State = ImageState.Hot)]
        RemoteDevice_Camcorder,
        [EmbeddedImage("dev.cellphone.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.cellphone.Hot.png", State = ImageState.Hot)]
        RemoteDevice_CellPhone,
        [EmbeddedImage("dev.computer.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.computer.Hot.png", State = ImageState.Hot)]
        RemoteDevice_Computer,
        [EmbeddedImage("dev.cordlessphone.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.cordlessphone.Hot.png", State = ImageState.Hot)]
        RemoteDevice_CordlessPhone,
        [EmbeddedImage("dev.display.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.display.Hot.png", State = ImageState.Hot)]
        RemoteDevice_Display,
        [EmbeddedImage("dev.flashdrive.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.flashdrive.Hot.png", State = ImageState.Hot)]
        RemoteDevice_FlashDrive,
        [EmbeddedImage("dev.harddrive.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.harddrive.Hot.png", State = ImageState.Hot)]
        RemoteDevice_HardDrive,
        [EmbeddedImage("dev.dwahub.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.dwahub.Hot.png", State = ImageState.Hot)]
        RemoteDevice_Hub,
        [EmbeddedImage("dev.valdano.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.valdano.hot.png", State = ImageState.Hot)]
        RemoteDevice_Valdano,
        [EmbeddedImage("dev.headphones.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.headphones.Hot.png", State = ImageState.Hot)]
        RemoteDevice_Headphones,
        [EmbeddedImage("dev.headset.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.headset.Hot.png", State = ImageState.Hot)]
        RemoteDevice_Headset,
        [EmbeddedImage("dev.keyboard.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.keyboard.Hot.png", State = ImageState.Hot)]
        RemoteDevice_Keyboard,
        [EmbeddedImage("dev.laptop.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.laptop.Hot.png", State = ImageState.Hot)]
        RemoteDevice_Laptop,
        [EmbeddedImage("dev.modem.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.modem.Hot.png", State = ImageState.Hot)]
        RemoteDevice_Modem,
        [EmbeddedImage("dev.mouse.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.mouse.Hot.png", State = ImageState.Hot)]
        RemoteDevice_Mouse,
        [EmbeddedImage("dev.pda.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.pda.Hot.png", State = ImageState.Hot)]
        RemoteDevice_PDA,
        [EmbeddedImage("dev.inkjet.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.inkjet.Hot.png", State = ImageState.Hot)]
        RemoteDevice_Printer_Inkjet,
        [EmbeddedImage("dev.laser.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.laser.Hot.png", State = ImageState.Hot)]
        RemoteDevice_Printer_Laser,
        [EmbeddedImage("dev.projector.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.projector.Hot.png", State = ImageState.Hot)]
        RemoteDevice_Projector,
        [EmbeddedImage("dev.remotecontrol.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.remotecontrol.Hot.png", State = ImageState.Hot)]
        RemoteDevice_RemoteControl,
        [EmbeddedImage("dev.scanner.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.scanner.Hot.png", State = ImageState.Hot)]
        RemoteDevice_Scanner,
        [EmbeddedImage("dev.settopbox.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.settopbox.Hot.png", State = ImageState.Hot)]
        RemoteDevice_SetTopBox,
        [EmbeddedImage("dev.speaker.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.speaker.Hot.png", State = ImageState.Hot)]
        RemoteDevice_Speaker,
        [EmbeddedImage("dev.dock.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.dock.hot.png", State = ImageState.Hot)]
        RemoteDevice_Dock,
        [EmbeddedImage("dev.solvimex.minidock.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.solvimex.minidock.hot.png", State = ImageState.Hot)]
        RemoteDevice_SolvimexMiniDock,
        [EmbeddedImage("dev.webcam.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.webcam.Hot.png", State = ImageState.Hot)]
        RemoteDevice_Webcam,
        /// <summary>
        /// RemoteDevice_Unknown uses the generic device files and is the last device-type member;
        /// the signal-status members follow it.
        /// </summary>
        [EmbeddedImage("dev.generic.png", State = ImageState.Normal)]
        [EmbeddedImage("dev.generic.Hot.png", State = ImageState.Hot)]
        RemoteDevice_Unknown,

        // Remote Device Status Images
        [EmbeddedImage("icon.signalzero.png")]
        RemoteDevice_Status_SignalZero,
        /// <summary>
        /// The signal-strength members run from SignalZero to SignalFive with no gaps, so
        /// SignalZero plus a bar count from 0 to 5 gives the matching member; a count of 3 gives
        /// SignalThree. SignalUnknown sits directly after SignalFive, so a count of 6 would land on
        /// it.
        /// </summary>
        [EmbeddedImage("icon.signalone.png")]
        RemoteDevice_Status_SignalOne,
        [EmbeddedImage("icon.signaltwo.png")]
        RemoteDevice_Status_SignalTwo,
        [EmbeddedImage("icon.signalthree.png")]
        RemoteDevice_Status_SignalThree,
        [EmbeddedImage("icon.signalfour.png")]
        RemoteDevice_Status_SignalFour,
        [EmbeddedImage("icon.signalfive.png")]
        RemoteDevice_Status_SignalFive,
        [EmbeddedImage("icon.signalunknown.png")]
        RemoteDevice_Status_SignalUnknown,

        // Application Icons
        [EmbeddedImage("icon.wusb.enabled.ico")]
        WusbEnabledIcon,
        /// <summary>
        /// The three application icons here are .ico files, unlike most members in this enum, which
        /// use PNG images.
        /// </summary>
        [EmbeddedImage("icon.wusb.disabled.ico")]
        WusbDisabledIcon,
        [EmbeddedImage("icon.wusb.airplane.ico")]
        WusbAirplaneModeEnabledIcon,
        
        // Brand Logo
        [EmbeddedImage("WusbLogo.png")]
        WusbLogo,
        
        // Icons
        [EmbeddedImage("icon.x.normal.png", State = ImageState.Normal)]
        [EmbeddedImage("icon.x.hot.png", State = ImageState.Hot)]
        XIcon,
        
        /// <summary>
        /// LeftArrow lists Hot before Normal and RightArrow lists them the other way round. Because
        /// each attribute names its own State, that order changes nothing in the mapping.
        /// </summary>
        [EmbeddedImage("icon.arrow.left.hot.png", State = ImageState.Hot)]
        [EmbeddedImage("icon.arrow.left.normal.png", State = ImageState.Normal)]
        LeftArrow,
        
        [EmbeddedImage("icon.arrow.right.normal.png", State = ImageState.Normal)]
        [EmbeddedImage("icon.arrow.right.hot.png", State = ImageState.Hot)]
        RightArrow,
        
        //RedX
        [EmbeddedImage("red.x.png")]
        RedX,
         
        [EmbeddedImage("status.limitedConnect.png")]
        LimitedConnect,

        [EmbeddedImage("green.check.png")]
        GreenCheck,

        [EmbeddedImage("Status.Cable.Usb.png")]
        StatusUsbCable,
        
        [EmbeddedImage("Star-icon.png")] 
        StarIcon,

        [EmbeddedImage("NewIcon_Display.png")]
        NewIcon_Display,

        [EmbeddedImage("NewIcon_Display_Airplane.png")]
        NewIcon_Display_Airplane,

        [EmbeddedImage("NewIcon_Display_Offline.png")]
        NewIcon_Display_Offline,

        [EmbeddedImage("NewIcon_Display_Operational.png")]
        NewIcon_Display_Operational,

        /// <summary>
        /// NewIcon_Signal1 through NewIcon_Signal5 are consecutive, but the zero-bar file
        /// NewIcon_Signal0.png belongs to SignalNone, which is declared after NewIcon_Signal5. So
        /// NewIcon_Signal1 minus one is NewIcon_Display_Operational, not SignalNone.
        /// </summary>
        [EmbeddedImage("NewIcon_Signal1.png")]
        NewIcon_Signal1,

        [EmbeddedImage("NewIcon_Signal2.png")]
        NewIcon_Signal2,

        [EmbeddedImage("NewIcon_Signal3.png")]
        NewIcon_Signal3,

        [EmbeddedImage("NewIcon_Signal4.png")]
        NewIcon_Signal4,

        [EmbeddedImage("NewIcon_Signal5.png")]
        NewIcon_Signal5,

        /// <summary>
        /// SignalNone holds the zero-signal file of the NewIcon set, and its value is
        /// NewIcon_Signal5 plus one.
        /// </summary>
        [EmbeddedImage("NewIcon_Signal0.png")]
        SignalNone,

        /// <summary>
        /// NotFound has no image attribute, so it names no embedded file. As the last member, its
        /// value is one greater than SignalNone.
        /// </summary>
        NotFound,
    }
}
