/*
 * PIN association stages; the default value 0 is Invalid, not a waiting stage.
 */
using Valdano.Replication;

namespace Valdano.Wireless.API.Ultrawideband.Classes.WirelessUsb
{
    public enum PinAssociationStage
    {
        Invalid = 0,
        WaitingForPin,
        Complete
    };
}
