/*
 * Stages of a numeric-compare association, with no separate value for failure.
 */
using Valdano.Replication;

namespace Valdano.Wireless.API.Ultrawideband.Classes.WirelessUsb
{
    public enum NumericCompareAssociationStage
    {
        NotStarted = 0,
        WaitingForResponse,
        Complete
    };
}
