/*
 * Event arguments for the cable-based association monitor that carry no payload of their own.
 */
using Valdano.Utility;

namespace Valdano.Wireless.SDK.Ultrawideband.WirelessUSB.Cbaf
{
    internal class SimpleCbafEventArgs : MonitorEventArgs
    {
        #region Constructors..
        public SimpleCbafEventArgs()
            : base() { }

        #endregion

        #region Internal Methods..

        /// <summary>
        /// Ignores the message data and returns 0 whatever the offset.
        /// </summary>
        internal override int Parse(byte[] messageData, int offset)
        {
            return 0;
        }
        #endregion
    }
}
