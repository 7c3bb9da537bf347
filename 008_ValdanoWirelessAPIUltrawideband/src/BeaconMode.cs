namespace Valdano.Wireless.API.Ultrawideband
{
    /// <summary>
    /// Represents the current beacon mode for the UWB device.
    /// </summary>
    public enum BeaconMode : uint
    {
        /// <summary>
        /// Disables beaconing on the device.
        /// </summary>
        Disabled = 0,

        /// <summary>
        /// Enables beaconing on the device.
        /// </summary>
        Enabled = 1,

        /// <summary>
        /// Disable the radio, but begin beaconing.
        /// </summary>
        DisabledForceBeacon = 2,

        /// <summary>
        /// Enable the radio and begin beaconing.
        /// </summary>
        EnabledForceBeacon = 3
    }

    /// <summary>
    /// The current state of the beacon.  Generally indicates a change in progress.
    /// </summary>
    public enum BeaconState : uint //nonstandard
    {
        /// <summary>
        /// Signifies that the device is not beaconing.
        /// </summary>
        NotBeaconing = 0,

        /// <summary>
        /// Indicates that the device is beaconing.
        /// </summary>
        Beaconing = 1,

        /// <summary>
        /// Indicates that beacon has been requested to stop but is not yet.
        /// </summary>
        StopRequest = 2,

        /// <summary>
        /// Indicates that the beaconing is in the process of stopping.
        /// </summary>
        StopInProgress = 3,

        /// <summary>
        /// Indicates that the beaconing is in the process of starting.
        /// </summary>
        StartInProgress = 4
    }
}
