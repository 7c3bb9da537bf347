using Valdano.Replication;

namespace Valdano.Wireless.API.Ultrawideband.Classes.WirelessUsb
{
    // These are the event argument properties available to the ReplicationEventSink in regards
    // to the cable based association event.
    [ReplicationIdentifier("925D601F-C90A-4568-9069-20688408DDF2")]
    public enum WirelessUsbCableBasedAssociationEventArgsProperty
    {
        /// <summary>
        /// These argument ordinals are read by the event sink. AssociatingDeviceName is 0 and
        /// AssociationStage is 1.
        /// </summary>
        AssociatingDeviceName,
        AssociationStage
    }
}
