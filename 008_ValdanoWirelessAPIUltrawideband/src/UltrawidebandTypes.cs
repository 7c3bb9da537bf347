using System;
using Valdano.Replication;
namespace Valdano.Wireless.API.Ultrawideband
{
    /// <summary>
    /// There is one TFI and one FFI bit per band group, two bits each for groups 1 to 6. Bits
    /// 0x1000 to 0x4000 are left unassigned. TFI2 is a separate high bit that is combined with a
    /// TFI bit, never used alone in the channel links.
    /// </summary>
    [FlagsAttribute]
    public enum UwbBandGroups : ushort
    {
        BandGroup1_TFI = 0x0001,
        BandGroup1_FFI = 0x0002,
        BandGroup2_TFI = 0x0004,
        BandGroup2_FFI = 0x0008,
        BandGroup3_TFI = 0x0010,
        BandGroup3_FFI = 0x0020,
        BandGroup4_TFI = 0x0040,
        BandGroup4_FFI = 0x0080,
        BandGroup5_TFI = 0x0100,
        BandGroup5_FFI = 0x0200,
        BandGroup6_TFI = 0x0400,
        BandGroup6_FFI = 0x0800,
        TFI2 = 0x8000,
        BandGroup1AndBandGroup2 = BandGroup1_TFI | BandGroup1_FFI | BandGroup2_TFI | BandGroup2_FFI,
        /// <summary>
        /// The mandatory band group 1.
        /// </summary>
        StandardSet = BandGroup1_TFI | BandGroup1_FFI
    }

    /// <summary>
    /// There is one bit per band, from Band1 to Band14. Zero means no band.
    /// </summary>
    [FlagsAttribute]
    internal enum UwbBands : uint
    {
        None = 0,
        Band1 = 0x00000001,
        Band2 = 0x00000002,
        Band3 = 0x00000004,
        Band4 = 0x00000008,
        Band5 = 0x00000010,
        Band6 = 0x00000020,
        Band7 = 0x00000040,
        Band8 = 0x00000080,
        Band9 = 0x00000100,
        Band10 = 0x00000200,
        Band11 = 0x00000400,
        Band12 = 0x00000800,
        Band13 = 0x00001000,
        Band14 = 0x00002000,
    }

    /// <summary>
    /// There is one bit per channel number, packed in ascending channel order, so the bit position
    /// is not the channel number. Channel_9 is bit 0 and Channel_114 is bit 52. The attribute links
    /// each channel to its band group and interleaving kind.
    /// </summary>
    [FlagsAttribute]
    public enum UwbPhyChannels : UInt64
    {
        [UwbPhyChannelLink(UwbBandGroups.BandGroup1_TFI)]
        Channel_9 = 0x0000000000000001,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup1_TFI)]
        Channel_10 = 0x0000000000000002,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup1_TFI)]
        Channel_11 = 0x0000000000000004,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup1_TFI)]
        Channel_12 = 0x0000000000000008,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup1_FFI)]
        Channel_13 = 0x0000000000000010,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup1_FFI)]
        Channel_14 = 0x0000000000000020,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup1_FFI)]
        Channel_15 = 0x0000000000000040,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup2_TFI)]
        Channel_17 = 0x0000000000000080,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup2_TFI)]
        Channel_18 = 0x0000000000000100,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup2_TFI)]
        Channel_19 = 0x0000000000000200,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup2_TFI)]
        Channel_20 = 0x0000000000000400,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup2_FFI)]
        Channel_21 = 0x0000000000000800,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup2_FFI)]
        Channel_22 = 0x0000000000001000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup2_FFI)]
        Channel_23 = 0x0000000000002000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup3_TFI)]
        Channel_25 = 0x0000000000004000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup3_TFI)]
        Channel_26 = 0x0000000000008000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup3_TFI)]
        Channel_27 = 0x0000000000010000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup3_TFI)]
        Channel_28 = 0x0000000000020000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup3_FFI)]
        Channel_29 = 0x0000000000040000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup3_FFI)]
        Channel_30 = 0x0000000000080000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup3_FFI)]
        Channel_31 = 0x0000000000100000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup4_TFI)]
        Channel_33 = 0x0000000000200000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup4_TFI)]
        Channel_34 = 0x0000000000400000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup4_TFI)]
        Channel_35 = 0x0000000000800000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup4_TFI)]
        Channel_36 = 0x0000000001000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup4_FFI)]
        Channel_37 = 0x0000000002000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup4_FFI)]
        Channel_38 = 0x0000000004000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup4_FFI)]
        Channel_39 = 0x0000000008000000,

        /// <summary>
        /// Band group 5 has no TFI channels in the lower range, only FFI channels 45 and 46.
        /// </summary>
        [UwbPhyChannelLink(UwbBandGroups.BandGroup5_FFI)]
        Channel_45 = 0x0000000010000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup5_FFI)]
        Channel_46 = 0x0000000020000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup6_TFI)]
        Channel_49 = 0x0000000040000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup6_TFI)]
        Channel_50 = 0x0000000080000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup6_TFI)]
        Channel_51 = 0x0000000100000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup6_TFI)]
        Channel_52 = 0x0000000200000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup6_FFI)]
        Channel_53 = 0x0000000400000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup6_FFI)]
        Channel_54 = 0x0000000800000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup6_FFI)]
        Channel_55 = 0x0000001000000000,

        /// <summary>
        /// From channel 72 onward every link carries TFI2 ORed with the group's TFI bit. For
        /// example, BandGroup1_TFI | TFI2 gives 0x8001.
        /// </summary>
        [UwbPhyChannelLink(UwbBandGroups.BandGroup1_TFI | UwbBandGroups.TFI2)]
        Channel_72 = 0x0000002000000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup1_TFI | UwbBandGroups.TFI2)]
        Channel_73 = 0x0000004000000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup1_TFI | UwbBandGroups.TFI2)]
        Channel_74 = 0x0000008000000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup2_TFI | UwbBandGroups.TFI2)]
        Channel_80 = 0x0000010000000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup2_TFI | UwbBandGroups.TFI2)]
        Channel_81 = 0x0000020000000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup2_TFI | UwbBandGroups.TFI2)]
        Channel_82 = 0x0000040000000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup3_TFI | UwbBandGroups.TFI2)]
        Channel_88 = 0x0000080000000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup3_TFI | UwbBandGroups.TFI2)]
        Channel_89 = 0x0000100000000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup3_TFI | UwbBandGroups.TFI2)]
        Channel_90 = 0x0000200000000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup4_TFI | UwbBandGroups.TFI2)]
        Channel_96 = 0x0000400000000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup4_TFI | UwbBandGroups.TFI2)]
        Channel_97 = 0x0000800000000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup4_TFI | UwbBandGroups.TFI2)]
        Channel_98 = 0x0001000000000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup5_TFI | UwbBandGroups.TFI2)]
        Channel_104 = 0x0002000000000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup6_TFI | UwbBandGroups.TFI2)]
        Channel_112 = 0x0004000000000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup6_TFI | UwbBandGroups.TFI2)]
        Channel_113 = 0x0008000000000000,

        [UwbPhyChannelLink(UwbBandGroups.BandGroup6_TFI | UwbBandGroups.TFI2)]
        Channel_114 = 0x0010000000000000,
    }

    [FlagsAttribute]
    public enum PhyDataRates : uint
    {
        None = 0,
        /// <summary>
        /// There is one bit per rate, from the lowest to the highest rate in eight bits.
        /// </summary>
        FIFTYTHREE_3_MEGA_BITS_VALUE = 0x00000001,
        EIGHTY_MEGA_BITS_VALUE = 0x00000002,
        ONEOHHSIX_7_MEGA_BITS_VALUE = 0x00000004,
        ONESIXTY_MEGA_BITS_VALUE = 0x00000008,
        TWENTYOHH_MEGA_BITS_VALUE = 0x00000010,
        THIRTYTWOOHH_MEGA_BITS_VALUE = 0x00000020,
        FORTYOHH_MEGA_BITS_VALUE = 0x00000040,
        FOUREIGHTY_MEGA_BITS_VALUE = 0x00000080,
        /// <summary>
        /// This is the OR of all eight rate bits, 0x01 through 0x80, which gives 0xFF.
        /// </summary>
        AllRates = 0xFF
    }

    // Whether the radio is switched on.
    public enum RadioMode : uint
    {
        Disabled = 0,
        Enabled = 1
    }

    // The protocol carried over the ultra-wideband radio.
    public enum UltrawidebandProtocol
    {
        Unknown = 0,
        WirelessUsb,
        WiNet,
        Bluetooth
    }

    // The type of bus that the device is attached to on the machine.
    public enum PhysicalBusType : ushort
    {
        /// <summary>
        /// Values are ushort to match a 16-bit field. Unknown is all ones at 0xFFFF, not zero.
        /// </summary>
        PAL_PHYSICAL_BUS_TYPE_PCI = 1,
        PAL_PHYSICAL_BUS_TYPE_USB = 2,
        PAL_PHYSICAL_BUS_TYPE_UNKNOWN = 0xFFFF,
        WiHD = 3,
        Emulated = 4
    }

    // Type of device attached to the bus
    public enum PhysicalDeviceType : ushort
    {
        /// <summary>
        /// Unknown is 0xFFFF, like PhysicalBusType, so zero is never a valid device type.
        /// </summary>
        PAL_PHYSICAL_DEVICE_TYPE_WHCI = 1,
        PAL_PHYSICAL_DEVICE_TYPE_HWA = 2,
        PAL_PHYSICAL_DEVICE_TYPE_UNKNOWN = 0xFFFF,
        PAL_PDT_UWBRC = 3
    }

    // Usb Descriptor Types
    public enum UsbDescriptorType : byte
    {
        /// <summary>
        /// These values match the descriptor type codes defined by USB. Gaps such as 9 to 10 are
        /// intentional and must not be renumbered.
        /// </summary>
        Device = 1,
        Configuration = 2,
        String = 3,
        Interface = 4,
        Endpoint = 5,
        Reserved = 6,
        ConfigurationPower = 7,
        InterfacePower = 8,
        InterfaceAssociation = 11,
        HidDescriptor = 33,
        ReportDescriptor = 34,
        PhysicalDescriptor = 35,
        HubDescriptor = 41
    }

    // Interface Class
    public enum UsbInterfaceClass : byte
    {
        // A value that can be used for strict type checking, better than just int
        Unknown = 0x000000,
        /// <summary>
        /// These values are the USB interface class codes. The leading zeros in the hex literals do
        /// not change the byte values, for example 0x000dc is 0xDC.
        /// </summary>
        Audio = 0x000001,
        Communications = 0x000002,
        HID = 0x3, //Human Interface Device
        Physical = 0x5,
        Image = 0x000006,
        Printer = 0x7,
        MassStorage = 0x8,
        Hub = 0x9,
        CDCData = 0xa,
        SmartCard = 0xb,
        ContentSecurity = 0x000d,
        Video = 0x000e,
        Diagnostic = 0x000dc,
        Wireless = 0x000e0,
        Misc = 0x000ef,
        AppSpecific = 0x000fe,
        VendorSpecific = 0x000ff
    }

    // An enumeration containing the likely types of device we are using to plug into
    // the wireless usb dongle
    public enum UsbDeviceType
    {
        /// <summary>
        /// Members use implicit ordinals starting at 0 for Invalid. Inserting a member shifts every
        /// later value.
        /// </summary>
        Invalid,

        // Some type of audio device
        Audio,

        // A cell phone!
        CellPhone,

        // Must be a microphone.
        Microphone,

        // A modem style usb device
        Modem,

        // Define, indicates a phone device on the usb
        Phone,

        // Some variation of mouse.
        Mouse,

        // A keyboard
        Keyboard,

        // Some kind of HID/Human Interface Device
        GenericHID,

        // You get this one, it's a camera
        Camera,

        Scanner,

        ImagingGeneric,

        // A printing device
        Printer,

        // Some kind of flashdrive/usb stick (I guess)
        FlashDrive,

        CD_DVD_Drive,
        Floppy_Drive,
        TapeDrive,
        ScsiDevice,

        // Seems that usb hard drives and flashdrives are handled here.
        MassStorage_Generic,

        // Hubs (hubs on hubs)
        Hub,

        // Some type of video camera I'm guessing
        Webcam,

        CardReader,

        // a smart card
        SmartCard,

        Video,

        // Valdano Diagnostic Device
        Diagnostic,

        // Some kind of bluetooth thingy.
        BluetoothRadio,

        // the HWA (host wire adapter)
        HWA,

        RemoteNDIS,

        // The device we want to connect wireless usb to a wire interface
        DWA,

        // Something to do with cellphones and micosoft active sync
        ActiveSync,

        // For IPhones and other devices that need a syncing step.
        PalmSync,

        CBAF,

        Computer,

        Network,

        Monitor,

        RemoteControl,

        Dock,

        AudioVideo,

        Projector,

        HanShin2Radio,

        ToshibaMiniDock,

        ValdanoAdminDevice,

        DaneElecZen,

        DaneElecStingray,

        unsupportedUsbController,

        MicrosoftSdkDevice
    };

    // Wireless USB hosts can connect up to a certain number of devices at one time
    // given the device type.
    public enum WirelessUsbAssociation
    {
        /// <summary>
        /// The only states are 0 and 1. Any other number is not a defined association state.
        /// </summary>
        NotAssociated = 0,
        Associated
    };

    // This is the type of connection to the device.  Wireless USB is a wireless dongle.  That means
    // Wire Cables only becomes Wireless Usb when you start adding a dongle into the equation.  This
    // setting accounts for that property in the PAL.
    public enum WirelessUsbConnectionType
    {
        /// <summary>
        /// Zero is Unknown, so an unset value is never read as Cable.
        /// </summary>
        Unknown = 0,
        Cable,
        Wireless
    };

    // This is the type of Remote Connection Policy
    public enum RemoteConnectionSecurityStatus
    {
        /// <summary>
        /// Manual is ordinal 0, so it is the default when no value is set.
        /// </summary>
        Manual,
        Automatic,
        Initiating
    };
}
