/*
 * Stages of an association; NotStarted is 0, so a default value means not started.
 */
using Valdano.Replication;

namespace Valdano.Wireless.API.Ultrawideband.Classes.WirelessUsb
{
    public enum CbafAssociationStage
    {
        NotStarted = 0,
        WaitingForResponse,
        Complete,
        CompleteFailed
    };
}
