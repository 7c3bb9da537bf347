using Valdano.Replication;

namespace Valdano.Wireless.API.Ultrawideband.WirelessUSB
{
    /// <summary>
    /// None is 0. The later members escalate from a recoverable failure to a permanently
    /// unsupported device.
    /// </summary>
    public enum WirelessUsbRemoteRadioError
    {
        None,

        // A remote device attempted to connect to us but we failed in this
        // transaction.  Typically this occurs for BG2/3+ devices.  This
        // is a temporaray state that can be recovered from.
        FailedConnectAttempt,

        // This is assuming the band groups we support are such that we
        // could never connect to the device.  Most likely because the
        // device doesn't broadcast BG1 in their band group.
        HostBandGroupsIndicateNonConnectable,

        // This is the equivalent of connection impossible, the remote
        // device will never support the band groups we can support.
        HostSupportedBandGroupsIndicateDeviceNotSupported,

        FriendlyNameConflict,
        ConnectedSetupRequired,
        ConnectedSetupOverdue
    };
}
