namespace Valdano.Wireless.API.Ultrawideband
{
    /// <summary>
    /// Enumerates automatic/manual selection behavior as well as statically
    /// specifying ignorance of a device.
    /// </summary>
    public enum CbafAssociationStatus
    {
        /// <summary>
        /// The UI must prompt the user on how to handle a device.
        /// </summary>
        Manual = 0,

        /// <summary>
        /// Remote devices who CBAF the host can be assumed to accept pairing.
        /// </summary>
        Automatic = 1,

        /// <summary>
        /// This setting should be in the host's known list.  Responses to remote
        /// pairing attempts should act like the system is stone dead, not being
        /// there or offering any response to pairing attempts.  This setting is
        /// bittersweet for both parties (user-facing and radio-device-facing), and
        /// information that this device once paired must be stored on the host so
        /// it will always show up on user-interface device management for the user
        /// to gratuitously delete if needed.
        /// </summary>
        Ignore = 2,
    }
}
