/*
 * Serves as the abstract base for association event data: an identifier, an error flag, an error
 * code and the host protocol. Subclasses add the data for their own kind of association. The PIN
 * subclass passes AssociationIdentifier to UltrawidebandAPI.Manager.AssociationComplete to
 * complete or cancel the pending association.
 */
using Valdano.Replication;
using System;

namespace Valdano.Wireless.API.Ultrawideband
{
    /// <summary>
    /// Classe EventArgs for association events
    /// </summary>
    public abstract class UltrawidebandAssociationEventArgs : ReplicationEventArgs
    {
        /// <summary>
        /// Stage, AssociatingDeviceName and AssociationPinCode are declared here but no property in
        /// this class uses them. The subclasses in this document key their stage, name and PIN
        /// values with their own enums instead.
        /// </summary>
        [ReplicationIdentifier("587A64E6-5988-4bf2-8BB7-C228483C01BA")]
        public enum UltrawidebandAssociationEventArgsProperty
        {
            AssociationIdentifier = 0,
            ErrorOccured = 1,
            Error = 2,
            Host = 3,
            Stage = 4,
            AssociatingDeviceName = 5,
            AssociationPinCode = 6,
        }

        /// <summary>
        /// Being protected, this constructor lets only subclasses create instances, since this type
        /// is abstract.
        /// </summary>
        protected UltrawidebandAssociationEventArgs()
            : base()
        {
        }

        /// <summary>
        /// Get a unique identifier for the association event.
        /// </summary>
        [ReplicationProperty(UltrawidebandAssociationEventArgsProperty.AssociationIdentifier)]
        public Guid AssociationIdentifier
        {
            // This Guid identifies the association. CompleteAssociation and CancelAssociation in
            // the PIN subclass send it back so the manager can match the reply to the right
            // pending association.
            get { return GetProperty<Guid>(UltrawidebandAssociationEventArgsProperty.AssociationIdentifier); }
            protected internal set { SetProperty<Guid>(UltrawidebandAssociationEventArgsProperty.AssociationIdentifier, value); }
        }

        /// <summary>
        /// Gets a boolean value indicating if asociation has failed
        /// </summary>
        [ReplicationProperty(UltrawidebandAssociationEventArgsProperty.ErrorOccured)]
        public Boolean ErrorOccured
        {
            // The flag is stored separately from Error, so readers must check the flag and the
            // code on their own terms.
            get { return GetProperty<Boolean>(UltrawidebandAssociationEventArgsProperty.ErrorOccured); }
            protected internal set { SetProperty<Boolean>(UltrawidebandAssociationEventArgsProperty.ErrorOccured, value); }
        }

       /// <summary>
        /// Gets the association error
       /// </summary>
        [ReplicationProperty(UltrawidebandAssociationEventArgsProperty.Error)]
        public AssociationError Error
        {
            get { return GetProperty<AssociationError>(UltrawidebandAssociationEventArgsProperty.Error); }
            protected internal set { SetProperty<AssociationError>(UltrawidebandAssociationEventArgsProperty.Error, value); }
        }

        /// <summary>
        /// Gets the association Host
        /// </summary>
        [ReplicationProperty(UltrawidebandAssociationEventArgsProperty.Host)]
        public UltrawidebandProtocol Host
        {
            // Host holds the UltrawidebandProtocol taking part in the association, stored like the
            // other values in the replication property store.
            get { return GetProperty<UltrawidebandProtocol>(UltrawidebandAssociationEventArgsProperty.Host); }
            protected internal set { SetProperty<UltrawidebandProtocol>(UltrawidebandAssociationEventArgsProperty.Host, value); }
        }
    }
}
