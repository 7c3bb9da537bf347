/*
 * Carries the data for a cable-based association event, adding a stage and the associating
 * device's name to the shared association data. Both values are kept in the replication property
 * store, and only this assembly or a subclass can set them.
 */
using Valdano.Replication;

namespace Valdano.Wireless.API.Ultrawideband.Classes.WirelessUsb
{
    /// <summary>
    /// Classe EventArgs for CBAF association events
    /// </summary>
    [ReplicationClientItem]
    [ReplicationItem("4F37FB55-7A14-4ffb-AE80-1EED899E1950")]
    [ReplicationServerItem]
    public class WirelessUsbCableBasedAssociationEventArgs : UltrawidebandAssociationEventArgs
    {
        /// <summary>
        /// Being internal, this constructor lets only this assembly build these event arguments.
        /// </summary>
        internal WirelessUsbCableBasedAssociationEventArgs()
        {
        }

        [ReplicationProperty(WirelessUsbCableBasedAssociationEventArgsProperty.AssociationStage)]
        public CbafAssociationStage AssociationStage
        {
            get { return GetProperty<CbafAssociationStage>(WirelessUsbCableBasedAssociationEventArgsProperty.AssociationStage); }
            protected internal set { SetProperty<CbafAssociationStage>(WirelessUsbCableBasedAssociationEventArgsProperty.AssociationStage, value); }
        }

        /// <summary>
        /// This property is keyed by this class's own property enum, not by the base enum's
        /// AssociatingDeviceName member.
        /// </summary>
        [ReplicationProperty(WirelessUsbCableBasedAssociationEventArgsProperty.AssociatingDeviceName)]
        public string AssociatingDeviceName
        {
            get { return GetProperty<string>(WirelessUsbCableBasedAssociationEventArgsProperty.AssociatingDeviceName); }
            protected internal set { SetProperty<string>(WirelessUsbCableBasedAssociationEventArgsProperty.AssociatingDeviceName, value); }
        }
    }
}
