namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Receives the events of one HardwareWatcher.RegisterDeviceInterface registration.
    /// </summary>
    public delegate void HardwareWatcherEventDelegate(HardwareWatcherEventArgs args);
}
