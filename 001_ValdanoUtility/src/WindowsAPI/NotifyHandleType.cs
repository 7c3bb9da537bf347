namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// DEVICE_NOTIFY_* recipient kinds of User32.RegisterDeviceNotification: what the handle given to
    /// HardwareWatcher.StartHardwareWatcher is.
    /// </summary>
    public enum NotifyHandleType : uint
    {
        /// <summary>
        /// A service: notifications arrive at its control handler as SERVICE_CONTROL_DEVICEEVENT.
        /// </summary>
        DEVICE_NOTIFY_SERVICE_HANDLE = 0x1,
    }
}
