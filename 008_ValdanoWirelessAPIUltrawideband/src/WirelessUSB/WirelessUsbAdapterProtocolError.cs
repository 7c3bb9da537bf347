using Valdano.Replication;

namespace Valdano.Wireless.API.Ultrawideband.WirelessUSB
{
    // These represent the error event types that the driver will fire regarding
    // some new on the air events or in the case of dwa devices some new data
    // from the device.
    public enum WirelessUsbAdapterProtocolError
    {
        // No Error, this is an OK event.
        None,

        // Channel Conflict Detected on the Device (best guess at this point)
        //  This probably applies specifically to dwa and tells of interference
        //  (such as a nearby Wireless Usb device)
        ChannelConflict,

        // A device is attempting to connect to the dwa controller that doesn't
        // support the dwa reconnect methodology.
        UnSupportedDwaDevice,

        // This error is hit when a dwa device attempts to reconnect with an
        // incorrect band group parameters.
        InvalidReconnectAttempt,

        /// <summary>
        /// Ordinals are implicit, starting at None = 0. Any insertion renumbers every later error
        /// that the driver fires.
        /// </summary>
        UnknownError,

        InvalidHostDevice,

        // a remote device is known to the host (paired) but did not respond to the 
        // DRP Beacon request.  This indicates the device may not be in the area and has 
        // returned to sleep.
        RemoteDeviceConnectionFailed,
        /// <summary>
        /// This sits between connection errors and isoch support, at ordinal 7.
        /// </summary>
        HwaFirmwareUpdate,

        // Isochronous is only supported on certain chipsets, the gen-1 dwa (peregrine)
        // cannot support high speed isoch traffic.
        DeviceNotSupportedIsoch,
        ActiveChannelChanged,

        // Many times dwa devices will send back spectrum data that indicates a channel conflict is present.
        // These three states are various levels.  Minimal is si 10, moderate is si 12, and extreme is si 14.
        // this basically tells us what displayed error code we want to display to the user, since si 10 is 
        // typically just dwa interference in someone's control room, it may want to be treated differently than
        // extreme cases.
        SpectrumDataIndicatedBadChannel_Minimal,
        /// <summary>
        /// These are ordered by severity, so the three spectrum levels occupy consecutive ordinals
        /// 10 to 12.
        /// </summary>
        SpectrumDataIndicatedBadChannel_Moderate,
        SpectrumDataIndicatedBadChannel_Exterme,
        FailedCheckLicense,
        FailedConnectOnBoot,
        LostRadioControlEvent
    };
}
