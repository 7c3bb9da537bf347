using System;

namespace Valdano.Wireless.SDK.Ultrawideband
{
    /// <summary>
    /// One event read from a driver's wait buffer. A buffer can hold several events back to back;
    /// SimpleHardware creates one instance per event and lets it parse itself from the offset
    /// where the previous one ended.
    /// </summary>
    internal abstract class MonitorEventArgs : EventArgs
    {
        protected MonitorEventArgs()
            : base()
        {
        }

        /// <summary>
        /// Reads one event from messageData starting at offset. Returns the number of bytes the
        /// event takes, or 0 when no complete event starts there.
        /// </summary>
        internal abstract int Parse(byte[] messageData, int offset);
    }
}
