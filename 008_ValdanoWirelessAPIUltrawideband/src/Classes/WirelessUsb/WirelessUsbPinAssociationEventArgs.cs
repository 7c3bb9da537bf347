using Valdano.Replication;
using Valdano.Utility.Log;
using System;

namespace Valdano.Wireless.API.Ultrawideband.Classes.WirelessUsb
{
    /// <summary>
    /// Classe EventArgs for Wireless USB PIN association events
    /// </summary>
    [ReplicationClientItem]
    [ReplicationItem("89A02013-2A21-44fa-A3EB-88BAFF20E341")]
    [ReplicationServerItem]
    public class WirelessUsbPinAssociationEventArgs : UltrawidebandAssociationEventArgs
    {
        /// <summary>
        /// Keys for this class only; they reuse the numbers 0 to 3 also used by the base class
        /// enum, told apart by the enum type.
        /// </summary>
        [ReplicationIdentifier("8B314C93-B5DE-43ff-9B70-D1C621BB36A3")]
        public enum WirelessUsbPinAssociationEventArgsProperty
        {
            AssociationStage = 0,
            AssociatingDeviceName = 1,
            MaximumPINLength = 2,
            MinimumPINLength = 3,
        }

        internal WirelessUsbPinAssociationEventArgs() : base()
        {
        }

        /// <summary>
        /// Get the current stage of the association process.
        /// </summary>
        [ReplicationProperty(WirelessUsbPinAssociationEventArgsProperty.AssociationStage)]
        public PinAssociationStage AssociationStage
        {
            get { return GetProperty<PinAssociationStage>(WirelessUsbPinAssociationEventArgsProperty.AssociationStage); }
            protected internal set { SetProperty<PinAssociationStage>(WirelessUsbPinAssociationEventArgsProperty.AssociationStage, value); }
        }

        /// <summary>
        /// Returns a string representing the Device Name.
        /// </summary>
        [ReplicationProperty(WirelessUsbPinAssociationEventArgsProperty.AssociatingDeviceName)]
        public string AssociatingDeviceName
        {
            get { return GetProperty<string>(WirelessUsbPinAssociationEventArgsProperty.AssociatingDeviceName); }
            protected internal set { SetProperty<string>(WirelessUsbPinAssociationEventArgsProperty.AssociatingDeviceName, value); }
        }

        /// <summary>
        /// Returns a int representing the Device PIN maximum length.
        /// </summary>
        [ReplicationProperty(WirelessUsbPinAssociationEventArgsProperty.MaximumPINLength)]
        public int MaximumPINLength
        {
            get { return GetProperty<int>(WirelessUsbPinAssociationEventArgsProperty.MaximumPINLength); }
            protected internal set { SetProperty<int>(WirelessUsbPinAssociationEventArgsProperty.MaximumPINLength, value); }
        }

        /// <summary>
        /// Returns a int representing the Device PIN minimum length.
        /// </summary>
        [ReplicationProperty(WirelessUsbPinAssociationEventArgsProperty.MinimumPINLength)]
        public int MinimumPINLength
        {
            get { return GetProperty<int>(WirelessUsbPinAssociationEventArgsProperty.MinimumPINLength); }
            protected internal set { SetProperty<int>(WirelessUsbPinAssociationEventArgsProperty.MinimumPINLength, value); }
        }

        /// <summary>
        /// Completes the PIN Association process with the specified PIN code.
        /// </summary>
        /// <param name="pinCode">The PIN code.</param>
        /// <returns>An AssociationError value to indicate the result of the Complete Association command.</returns>
        public AssociationError CompleteAssociation(string pinCode)
        {
            // Starts as CommandFailed so that an exception, which is logged and swallowed, still
            // returns a failure instead of throwing to the caller.
            var error = AssociationError.CommandFailed;

            try
            {
                // Passing true with the PIN completes this pairing, matched by
                // AssociationIdentifier.
                error = UltrawidebandAPI.Manager.AssociationComplete(AssociationIdentifier, pinCode, true);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            return error;
        }

        /// <summary>
        /// Cancels the association.
        /// </summary>
        public void CancelAssociation()
        {
            // Cancelling uses the same call with no PIN and false; errors are only logged, so the
            // caller gets no sign whether the cancel worked.
            try
            {
                UltrawidebandAPI.Manager.AssociationComplete(AssociationIdentifier, null, false);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
    }
}
