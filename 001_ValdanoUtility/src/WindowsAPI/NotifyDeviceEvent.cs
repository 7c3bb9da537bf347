namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// DBT_* device events, the event type of a SERVICE_CONTROL_DEVICEEVENT.
    /// </summary>
    public enum NotifyDeviceEvent : uint
    {
        DEVICE_ARRIVAL = 0x8000,
        DEVICE_QUERY_REMOVE = 0x8001,
        DEVICE_QUERY_REMOVE_FAILED = 0x8002,
        DEVICE_REMOVE_PENDING = 0x8003,
        DEVICE_REMOVE_COMPLETE = 0x8004,
    }
}
