using System;
using Valdano.Wireless.API.Ultrawideband;

namespace Valdano.WusbLite
{
    /// <summary>
    /// One reading of BandwidthTracker: the bandwidth statistics of a tracked object and the time
    /// they were taken. The tracker keeps these in time order and drops the ones older than its
    /// storage time.
    /// </summary>
    class BandwidthTrackerContainer : IDisposable
    {
        // the statistics read from the tracked object.
        public DEVICE_BANDWIDTH_STATISTICS _stats;
        // when the statistics were read.
        public DateTime _entry;

        public BandwidthTrackerContainer(DEVICE_BANDWIDTH_STATISTICS stats, DateTime entry)
        {
            _stats = stats;
            _entry = entry;
        }

        /// <summary>
        /// The reading holds no unmanaged resource; disposing it clears the statistics, so a
        /// reading the tracker has dropped no longer counts anywhere it is still referenced.
        /// </summary>
        public void Dispose()
        {
            _stats = new DEVICE_BANDWIDTH_STATISTICS();
        }
    }
}
