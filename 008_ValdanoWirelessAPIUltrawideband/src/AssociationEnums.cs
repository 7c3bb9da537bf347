namespace Valdano.Wireless.API.Ultrawideband
{
    /// <summary>
    /// Represents errors that may occur with the device
    /// </summary>
    public enum AssociationError
    {
        /// <summary>
        /// Successfully associated
        /// </summary>
        Success,

        /// <summary>
        /// Most errors are undefined
        /// </summary>
        Unknown,

        /// <summary>
        /// If the device cannot be opened
        /// </summary>
        DeviceNotOpen,

        /// <summary>
        /// The command failed to execute for any reason
        /// </summary>
        CommandFailed,

        /// <summary>
        /// A device attempts to associate without prior knowledge of its host
        /// </summary>
        NoKnownHost,

        /// <summary>
        /// A device attempts a connection without prior knowledge of its host
        /// </summary>
        NoKnownAssociation,

        /// <summary>
        /// The device detects another device to check against known lists
        /// </summary>
        KnownDeviceDetected,

        /// <summary>
        /// The device detected another device in mid transaction
        /// </summary>
        ConnectionInterupted,

        /// <summary>
        /// The other end rejected the connection
        /// </summary>
        AssociationRefused,

        /// <summary>
        /// The connecting device timed out
        /// </summary>
        AssociationTimedOut,
        CbafClaimInterfaceFailed,
        CbafOperationInProgress,
        InternalError,
        InvalidParameter,
        Other,
        PinNotEntered,
        UnresponsiveRemote
    }

    /// <summary>
    /// Represents the method of pairing performed by the device
    /// </summary>
    public enum AssociationMethod
    {
        /// <summary>
        /// The user or device is not aware or not creating the method
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Pairing is used over a physical cable
        /// </summary>
        Cable = 1,

        /// <summary>
        /// A PIN or similar numeric password is used to make the device
        /// pair-able.  UWB can only implement PIN pairing as numeric
        /// until the API is changed
        /// </summary>
        Numeric = 2,

        /// <summary>
        /// A PIN or similar numeric password is used to make the device
        /// pair-able
        /// </summary>
        Pin = 3,

        /// <summary>
        /// The device is pre-paired with its host(s)
        /// </summary>
        PrePaired = 4,
        Auto = 5,
        Direct = 6,
        Replicated = 7
    }
}
