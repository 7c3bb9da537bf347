namespace Valdano.Wireless.API.Ultrawideband
{
    /// <summary>
    /// Type of beacon.
    /// </summary>
    public enum BeaconType : byte
    {
        /// <summary>
        /// Unitializes or unspecified beacon type.
        /// </summary>
        Reserved = 0,

        /// <summary>
        /// Beacon is self-beaconing.
        /// </summary>
        SelfBeacon = 1,

        /// <summary>
        /// Beaconing on behalf of another device.
        /// </summary>
        DirectedBeacon = 2,

        /// <summary>
        /// Device is not beaconing.
        /// </summary>
        NoBeacon = 3
    }
}
