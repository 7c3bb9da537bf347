namespace Valdano.Wireless.API.Ultrawideband
{
    using System;

    /// <summary>
    /// Indicates whether the device will allow connections from remote hosts.
    /// </summary>
    [Flags]
    public enum Connectibility
    {
        /// <summary>
        /// If the wusb_state is on the main receiver page and the
        /// connected status is False, then neither new connections
        /// nor associated are allowed.
        /// </summary>
        NothingConnectibile = 0,

        /// <summary>
        /// Connected field == True.
        /// If the adapter is in connection mode, and the connected
        /// field is True, then only devices with which the device
        /// has associated through BAF pairing (or numeric correlated)
        /// may connect.
        /// </summary>
        AssociatedDevices = 1,

        /// <summary>
        /// Connected field==False and wusbstate==Connect.
        /// When the app has requested an association even from the
        /// connect page (via a connection wizard popping up triggered by
        /// a CBAF transaction), then we should address the radio itself
        /// as a stone dead thing on our network by closing connections already
        /// doing the association.
        /// </summary>
        NewConnections = 2
    }
}
