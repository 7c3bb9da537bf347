using System;

namespace Valdano.WusbLite
{
    #region OptionalFeatures
    /// <summary>
    /// Bit values combine into one mask per vendor; each new feature needs its own unused bit.
    /// </summary>
    [Flags]
    enum OptionalFeatures : uint
    {
        None = 0x00000000,
        NumericAssociation = 0x00000001,
        PinAssociation = 0x00000002,
        HostFirmwareUpdate = 0x00000004,
        DeviceFirmwareUpdate = 0x00000008,
        ConnectionAlert = 0x00000010,
        BandwidthMonitoring = 0x00000020,
        ExtendedErrorReports = 0x00000040,
        HostChannelChange = 0x00000080,
        ConnectToMe = 0x00000100,
        SingleSharedConnection = 0x00000200,
        RemoteBootSelect = 0x00000400,
        DebugIoctlForm = 0x00800000,
        /// <summary>
        /// Every bit set, so clearing bits from it yields all features except the ones removed,
        /// including any added later.
        /// </summary>
        AllFeatures = 0xFFFFFFFF
    }
    #endregion

    #region Vendor
    /// <summary>
    /// Members' values are vendor ids, and each attribute lists the features that vendor may use.
    /// Vendors built as AllFeatures minus exclusions gain any new flag automatically, while the
    /// explicit lists of Limited and Solvimex do not. Limited is zero, so an unset vendor falls
    /// back to the limited feature set.
    /// </summary>
    enum Vendor : uint
    {
        [OptionalFeatureSupported(OptionalFeatures.NumericAssociation | OptionalFeatures.HostChannelChange)]
        Limited = 0,
        [OptionalFeatureSupported(OptionalFeatures.NumericAssociation | OptionalFeatures.PinAssociation | OptionalFeatures.HostChannelChange)]
        Solvimex = 93978,
        /// <summary>
        /// Same mask as the two vendors below; change all three together if they should stay equal.
        /// </summary>
        [OptionalFeatureSupported(OptionalFeatures.AllFeatures & ~(OptionalFeatures.HostFirmwareUpdate | OptionalFeatures.BandwidthMonitoring | OptionalFeatures.ExtendedErrorReports | OptionalFeatures.DebugIoctlForm))]
        Peldatix = 425819,
        [OptionalFeatureSupported(OptionalFeatures.AllFeatures & ~(OptionalFeatures.HostFirmwareUpdate | OptionalFeatures.BandwidthMonitoring | OptionalFeatures.ExtendedErrorReports | OptionalFeatures.DebugIoctlForm))]
        WELVIREL_Soft = 625887,
        [OptionalFeatureSupported(OptionalFeatures.AllFeatures & ~(OptionalFeatures.HostFirmwareUpdate | OptionalFeatures.BandwidthMonitoring | OptionalFeatures.ExtendedErrorReports | OptionalFeatures.DebugIoctlForm))]
        GenericCustomer = 19088743,
        /// <summary>
        /// Explicitly empty, so every optional feature stays off for this vendor.
        /// </summary>
        [OptionalFeatureSupported(OptionalFeatures.None)]
        NoFeaturesCustomer = 65187,
        [OptionalFeatureSupported(OptionalFeatures.AllFeatures & ~OptionalFeatures.ExtendedErrorReports)]
        Valdano = 4660
    }
    #endregion
}
