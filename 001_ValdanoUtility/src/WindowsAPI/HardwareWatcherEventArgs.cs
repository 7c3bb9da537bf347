using System;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// One device-interface event, handed to the delegate of the registration it matched.
    /// </summary>
    public class HardwareWatcherEventArgs : EventArgs
    {
        private readonly NotifyDeviceEvent _deviceEvent;
        private readonly Guid _deviceInterface;
        private readonly string _devicePath;
        private readonly IntPtr _registrationHandle;

        public HardwareWatcherEventArgs(NotifyDeviceEvent deviceEvent, Guid deviceInterface, string devicePath, IntPtr registrationHandle)
        {
            _deviceEvent = deviceEvent;
            _deviceInterface = deviceInterface;
            _devicePath = devicePath;
            _registrationHandle = registrationHandle;
        }

        public NotifyDeviceEvent DeviceEvent
        {
            get { return _deviceEvent; }
        }

        /// <summary>
        /// The device interface class the event is for.
        /// </summary>
        public Guid DeviceInterface
        {
            get { return _deviceInterface; }
        }

        public string DevicePath
        {
            get { return _devicePath; }
        }

        /// <summary>
        /// The handle HardwareWatcher.RegisterDeviceInterface returned for the registration.
        /// </summary>
        public IntPtr RegistrationHandle
        {
            get { return _registrationHandle; }
        }
    }
}
