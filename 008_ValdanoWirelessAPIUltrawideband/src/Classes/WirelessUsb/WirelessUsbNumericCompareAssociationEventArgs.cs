/*
 * Carries the data for a numeric-compare association event. It adds the device name, the PIN code
 * to compare, the current stage and the number of digits to display, and keeps each one in the
 * replication property store under its own enum key.
 */
using Valdano.Replication;

namespace Valdano.Wireless.API.Ultrawideband.Classes.WirelessUsb
{
    /// <summary>
    /// Classe EventArgs for Wireless USB Numeric Compare event
    /// </summary>
    [ReplicationClientItem]
    [ReplicationItem("FC46958D-D4D0-4875-AFF5-EBB7D88D9484")]
    [ReplicationServerItem]
    public class WirelessUsbNumericCompareAssociationEventArgs : UltrawidebandAssociationEventArgs
    {
        /// <summary>
        /// None of these members has an explicit value, so they take 0 to 3 in the order listed.
        /// Inserting or reordering a member shifts the key of every property after it, so for
        /// example AssociationStage would move from 2 to 3.
        /// </summary>
        [ReplicationIdentifier("735C82D2-0C71-4895-8907-BCD595707363")]
        public enum WirelessUsbNumericCompareAssociationEventArgsProperty
        {
            AssociatingDeviceName,
            AssociationPinCode,
            AssociationStage,
            NumberOfDisplayDigits,
        }

        /// <summary>
        /// Being internal, this constructor lets only this assembly create instances.
        /// </summary>
        internal WirelessUsbNumericCompareAssociationEventArgs()
        {
        }

        /// <summary>
        /// Gets a string representing the Device Name.
        /// </summary>
        [ReplicationProperty(WirelessUsbNumericCompareAssociationEventArgsProperty.AssociatingDeviceName)]
        public string AssociatingDeviceName
        {
            get { return GetProperty<string>(WirelessUsbNumericCompareAssociationEventArgsProperty.AssociatingDeviceName); }
            protected internal set { SetProperty<string>(WirelessUsbNumericCompareAssociationEventArgsProperty.AssociatingDeviceName, value); }
        }

        /// <summary>
        /// Gets a string representing the Device PIN Code.
        /// </summary>
        [ReplicationProperty(WirelessUsbNumericCompareAssociationEventArgsProperty.AssociationPinCode)]
        public string AssociationPinCode
        {
            // The code is held as a string, not a number, so leading zeros survive: "042" stays
            // three characters, while the int 42 would lose its zero.
            get { return GetProperty<string>(WirelessUsbNumericCompareAssociationEventArgsProperty.AssociationPinCode); }
            protected internal set { SetProperty<string>(WirelessUsbNumericCompareAssociationEventArgsProperty.AssociationPinCode, value); }
        }

        /// <summary>
        /// Gets the Association state.
        /// </summary>
        [ReplicationProperty(WirelessUsbNumericCompareAssociationEventArgsProperty.AssociationStage)]
        public NumericCompareAssociationStage AssociationStage
        {
            // This stage uses NumericCompareAssociationStage and its own enum key, not the base
            // enum's Stage member.
            get { return GetProperty<NumericCompareAssociationStage>(WirelessUsbNumericCompareAssociationEventArgsProperty.AssociationStage); }
            protected internal set { SetProperty<NumericCompareAssociationStage>(WirelessUsbNumericCompareAssociationEventArgsProperty.AssociationStage, value); }
        }

        /// <summary>
        /// Gets the Pincode length.
        /// </summary>
        [ReplicationProperty(WirelessUsbNumericCompareAssociationEventArgsProperty.NumberOfDisplayDigits)]
        public int NumberOfDisplayDigits
        {
            // The digit count is stored apart from AssociationPinCode, and no code here ties the
            // two together.
            get { return GetProperty<int>(WirelessUsbNumericCompareAssociationEventArgsProperty.NumberOfDisplayDigits); }
            protected internal set { SetProperty<int>(WirelessUsbNumericCompareAssociationEventArgsProperty.NumberOfDisplayDigits, value); }
        }
    }
}
