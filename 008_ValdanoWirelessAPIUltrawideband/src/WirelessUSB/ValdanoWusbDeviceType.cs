using Valdano.Replication;

namespace Valdano.Wireless.API.Ultrawideband.WirelessUSB
{
    // This enumeration contains device types recognized by the WUSB adapters (those
    // that pass in a device type when connecting that is not fd_unkown)
    // It must be synced manually to the inf (for the hwa drivers) and the winet.
    public enum ValdanoWusbDeviceType : ushort
    {
        // Not really defined in the WUSB Specification
        fd_device_type_unknown = 0,

        // dwa device
        fd_device_type_dwa = 1,

        // docks are weird in wusb, valdano uses epcap on center band
        // to send across the non band group 1 hua control acks and band
        // group one ... s control channel.  This is to compensate for our
        // radio diplexer that is not abg compliant.
        fd_device_type_dock_one_radio = 2, // Hua focus sent acks on BG1...
        /// <summary>
        /// This is an alias with the same value 2 as fd_device_type_dock_one_radio. ToString and
        /// parsing may yield either name.
        /// </summary>
        fd_device_type_small_dock = 2,

        // also a dock but a fake one that has to send out beacon's for both bg1 and bg47
        fd_device_type_dock_two_radio = 3, // Hua focus sent acks on BG47.
        /// <summary>
        /// This is an alias with the same value 3 as fd_device_type_dock_two_radio.
        /// </summary>
        fd_device_type_large_dock = 3,

        // graphics adapter
        fd_device_type_graphics_adapter = 4,

        // hard drives, but this is for usb dwa devices only, for winet we have to do something else
        fd_device_type_hdd = 5,

        // a still camera.
        fd_device_type_still_camera = 6,

        // Video Camera
        fd_device_type_video_camera = 7,

        // webcam like the integrated camera on a laptop
        fd_device_type_webcam = 8,

        // a head set
        fd_device_type_headset = 9,

        // a projector
        fd_device_type_projector = 10,

        /// <summary>
        /// Values 11 to 22 are consecutive. They must stay identical to the inf and WiNET lists
        /// because they are synced by hand.
        /// </summary>
        fd_device_type_mouse = 11,

        fd_device_type_keyboard = 12,

        fd_device_type_audio_video = 13,

        fd_device_type_cell_phone = 14,

        fd_device_type_picture_frame = 15,

        fd_device_type_monitor = 16,

        fd_device_type_iphone = 17,

        fd_device_type_printer = 18,

        fd_device_type_scanner = 19,

        // wireless fax machine
        fd_device_type_fax = 20,

        // Multi-function printer
        fd_device_type_mf_printer = 21,

        /// <summary>
        /// This is the last assigned code. A new type takes 23 and must be added to the inf and
        /// WiNET as well.
        /// </summary>
        fd_device_type_han_shin_2Radio = 22,

        // this must be 16 bits wide.
        fd_device_type_not_applicable = 0xFFFF
    };
}
