using Valdano.Replication;
using Valdano.Wireless.Core;

namespace Valdano.Wireless.API.Ultrawideband
{
    /// <summary>
    /// A Ultrawideband ConnectionRequest Event
    /// </summary>
    [ReplicationItem("E4F4CE0C-825B-4a55-AF6B-DA9BD8044296")]
    [ReplicationServerItem, ReplicationClientItem]
    public class UltrawidebandConnectionRequestEventArgs : ReplicationEventArgs
    {
        /// <summary>
        /// Identifiers for UltrawidebandConnectionRequestEventArgs properties
        /// </summary>
        [ReplicationIdentifier("5C7EE39D-5C09-4c64-8581-A699D477414A")]
        public enum UltrawidebandConnectionRequestEventArgsProperty
        {
            /// <summary>
            /// Wireless Protocol - the device making the request
            /// </summary>
            ConnectingDevice
        }

        /// <summary>
        /// Wireless Protocol - the device making the request
        /// </summary>
        [ReplicationProperty(UltrawidebandConnectionRequestEventArgsProperty.ConnectingDevice)]
        public WirelessProtocol ConnectingDevice
        {
            // ConnectingDevice is not marked persistent, unlike the manager settings, so it lives
            // only with this event.
            get { return GetProperty<WirelessProtocol>(UltrawidebandConnectionRequestEventArgsProperty.ConnectingDevice); }
            // Only this assembly or a subclass sets the device, so handlers can read it but not
            // change it.
            protected internal set { SetProperty<WirelessProtocol>(UltrawidebandConnectionRequestEventArgsProperty.ConnectingDevice, value); }
        }

        /// <summary>
        /// The constructor is internal, so handlers outside this assembly cannot create these
        /// arguments.
        /// </summary>
        internal UltrawidebandConnectionRequestEventArgs() { }
    }
}
