using Valdano.Replication;

namespace Valdano.Wireless.API.Ultrawideband
{
    // This interface is implemented by family linkers.  It provides an interface
    // for providing performance monitoring for the device.  Most of this data comes
    // from the ACC layer at the moment.  The COM interface handles things like 
    // Aggregation, and device ranking such that the proper association between a
    // Family linker and the stats driver can be made.

    [ReplicationInterface]
    public interface IPerformanceMeasure
    {
        /// <summary>
        /// Listed first in the property enum, so it carries ordinal 0 on the wire whatever order
        /// the interface declares.
        /// </summary>
        DEVICE_BANDWIDTH_STATISTICS DeviceBandwidthDetails { get; }

        string PerformanceDescription { get; }

        void ClearDeviceBandwidthStatistics();

        bool PerformanceMonitoringEnabled { get; }

        void BeginPerformanceMonitor();
        void EndPerformanceMonitor();

        /// <summary>
        /// A parent aggregates children. This reference and IsPerformanceParent together describe
        /// where the instance sits in that tree.
        /// </summary>
        IPerformanceMeasure PerformanceParent { get; }
        bool IsPerformanceParent { get; }
        bool IsPerformanceActive { get; }

        string PerformanceUniqueString { get; }
    }

    // A lot of interfaces will need this.  Make sure to keep it in synch with
    // perf_interface_guids.h
    [ReplicationIdentifier("AE1EEA6A-A858-4c67-9493-BA49052B05C6")]
    public enum IPerformanceMeasureProperty
    {
        /// <summary>
        /// The ordinals follow this enum, not the interface declaration order.
        /// PerformanceDescription is 2 here although it is declared before
        /// PerformanceMonitoringEnabled.
        /// </summary>
        DeviceBandwidthDetails,
        PerformanceMonitoringEnabled,
        PerformanceDescription,
        PerformanceParent,
        IsPerformanceParent,
        IsPerformanceActive,
        PerformanceUniqueString,
        WUSB_PM_ACTIVEMETRIC
    }

    /// <summary>
    /// Identifies the method set. The ordinals 0 to 2 must match the native header named above.
    /// </summary>
    [ReplicationIdentifier("36FF45FD-D4ED-42e4-B574-31B4A92EBB64")]
    public enum IPerformanceMeasureMethod
    {
        ClearDeviceBandwidthStatistics,
        BeginPerformanceMonitor,
        EndPerformanceMonitor
    }

}
