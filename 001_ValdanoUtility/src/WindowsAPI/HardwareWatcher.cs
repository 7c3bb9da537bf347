using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Valdano.Utility.Log;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Takes over the service's control handler (Advapi32.RegisterServiceCtrlHandlerEx): the
    /// service's stop, shutdown and power requests then arrive as OnStop, OnShutdown and
    /// OnPowerEvent, and the arrivals and removals of device interfaces go to the delegates
    /// registered for their interface class.
    /// </summary>
    public static class HardwareWatcher
    {
        #region Private Data - Members
        private delegate uint ServiceControlHandlerEx(uint dwControl, uint dwEventType, IntPtr lpEventData, IntPtr lpContext);

        private static readonly object _sync = new object();
        /// <summary>
        /// Kept for the life of the process: a control handler cannot be unregistered, so it may
        /// be called after StopHardwareWatcher.
        /// </summary>
        private static ServiceControlHandlerEx _handler;
        /// <summary>
        /// The status handle the handler registration returned; IntPtr.Zero while stopped.
        /// </summary>
        private static IntPtr _recipient = IntPtr.Zero;
        private static NotifyHandleType _handleType;
        private static readonly Dictionary<IntPtr, KeyValuePair<Guid, HardwareWatcherEventDelegate>> _registrations =
            new Dictionary<IntPtr, KeyValuePair<Guid, HardwareWatcherEventDelegate>>();
        #endregion

        #region Events
        public static event EventHandler OnStop;
        public static event EventHandler OnShutdown;
        public static event EventHandler<PowerEventArgs> OnPowerEvent;
        #endregion

        #region Public Methods
        /// <summary>
        /// Registers the control handler of the service called name. Device notifications are then
        /// sent to the status handle this registration returns, which on Windows is the service's
        /// own handle. Returns false when the handle type is not a service's or the registration
        /// fails.
        /// </summary>
        public static bool StartHardwareWatcher(NotifyHandleType handleType, IntPtr handle, string name)
        {
            try
            {
                lock (_sync)
                {
                    if (_recipient != IntPtr.Zero)
                    {
                        Logging.Add("HardwareWatcher.StartHardwareWatcher: already started", MessageLevel.Warning);
                        return true;
                    }
                    if (handleType != NotifyHandleType.DEVICE_NOTIFY_SERVICE_HANDLE)
                    {
                        Logging.Add(string.Format("HardwareWatcher.StartHardwareWatcher: unsupported handle type {0}", handleType), MessageLevel.Error);
                        return false;
                    }

                    if (_handler == null)
                        _handler = new ServiceControlHandlerEx(ServiceControlHandler);
                    IntPtr statusHandle = Advapi32.RegisterServiceCtrlHandlerEx(name, Marshal.GetFunctionPointerForDelegate(_handler), IntPtr.Zero);
                    if (statusHandle == IntPtr.Zero)
                    {
                        Logging.Add(string.Format("HardwareWatcher.StartHardwareWatcher: RegisterServiceCtrlHandlerEx failed for {0}: {1}", name, Marshal.GetLastWin32Error()), MessageLevel.Error);
                        return false;
                    }
                    _recipient = statusHandle;
                    _handleType = handleType;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return false;
        }

        /// <summary>
        /// Ends every device-interface registration. Control requests still raise the events.
        /// </summary>
        public static void StopHardwareWatcher()
        {
            lock (_sync)
            {
                foreach (IntPtr registration in _registrations.Keys)
                {
                    try
                    {
                        User32.UnregisterDeviceNotification(registration);
                    }
                    catch (Exception ex)
                    {
                        Logging.Add(ex);
                    }
                }
                _registrations.Clear();
                _recipient = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Sends the events of the interface class to handler until UnregisterDeviceInterface.
        /// Returns the registration handle, or IntPtr.Zero when the watcher is not started or the
        /// registration fails.
        /// </summary>
        public static IntPtr RegisterDeviceInterface(Guid interfaceGuid, HardwareWatcherEventDelegate handler)
        {
            IntPtr registration = IntPtr.Zero;
            try
            {
                lock (_sync)
                {
                    if (_recipient == IntPtr.Zero)
                    {
                        Logging.Add("HardwareWatcher.RegisterDeviceInterface: the watcher is not started", MessageLevel.Warning);
                        return IntPtr.Zero;
                    }

                    DEV_BROADCAST_DEVICEINTERFACE filter = new DEV_BROADCAST_DEVICEINTERFACE();
                    filter.dbcc_size = Marshal.SizeOf(filter);
                    filter.dbcc_devicetype = DEV_BROADCAST_DEVICEINTERFACE.DBT_DEVTYP_DEVICEINTERFACE;
                    filter.dbcc_classguid = interfaceGuid;
                    registration = User32.RegisterDeviceNotification(_recipient, ref filter, _handleType);
                    if (registration == IntPtr.Zero)
                        Logging.Add(string.Format("HardwareWatcher.RegisterDeviceInterface: RegisterDeviceNotification failed for {0}: {1}", interfaceGuid, Marshal.GetLastWin32Error()), MessageLevel.Error);
                    else
                        _registrations.Add(registration, new KeyValuePair<Guid, HardwareWatcherEventDelegate>(interfaceGuid, handler));
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return registration;
        }

        /// <summary>
        /// A handle that is not registered (any more) is ignored.
        /// </summary>
        public static void UnregisterDeviceInterface(IntPtr registration)
        {
            try
            {
                lock (_sync)
                {
                    if (_registrations.Remove(registration))
                        User32.UnregisterDeviceNotification(registration);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Called by the service control manager; nothing may be thrown back to it.
        /// </summary>
        private static uint ServiceControlHandler(uint dwControl, uint dwEventType, IntPtr lpEventData, IntPtr lpContext)
        {
            try
            {
                switch (dwControl)
                {
                    case Advapi32.SERVICE_CONTROL_STOP:
                        {
                            EventHandler stop = OnStop;
                            if (stop != null)
                                stop(null, EventArgs.Empty);
                            break;
                        }
                    case Advapi32.SERVICE_CONTROL_SHUTDOWN:
                        {
                            EventHandler shutdown = OnShutdown;
                            if (shutdown != null)
                                shutdown(null, EventArgs.Empty);
                            break;
                        }
                    case Advapi32.SERVICE_CONTROL_POWEREVENT:
                        {
                            EventHandler<PowerEventArgs> powerEvent = OnPowerEvent;
                            if (powerEvent != null)
                                powerEvent(null, new PowerEventArgs((PowerEvents)dwEventType));
                            break;
                        }
                    case Advapi32.SERVICE_CONTROL_DEVICEEVENT:
                        {
                            DispatchDeviceEvent((NotifyDeviceEvent)dwEventType, lpEventData);
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return Advapi32.NO_ERROR;
        }

        /// <summary>
        /// Hands a device-interface event to every registration for its interface class. Other
        /// broadcasts (volumes, handles) are not watched.
        /// </summary>
        private static void DispatchDeviceEvent(NotifyDeviceEvent deviceEvent, IntPtr eventData)
        {
            if (eventData == IntPtr.Zero)
                return;

            DEV_BROADCAST_DEVICEINTERFACE broadcast = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(eventData, typeof(DEV_BROADCAST_DEVICEINTERFACE));
            if (broadcast.dbcc_devicetype != DEV_BROADCAST_DEVICEINTERFACE.DBT_DEVTYP_DEVICEINTERFACE)
                return;
            string devicePath = Marshal.PtrToStringUni(new IntPtr(eventData.ToInt64() +
                Marshal.OffsetOf(typeof(DEV_BROADCAST_DEVICEINTERFACE), "dbcc_name").ToInt64()));

            // The delegates run outside the lock, so they may register and unregister.
            List<KeyValuePair<IntPtr, HardwareWatcherEventDelegate>> targets = new List<KeyValuePair<IntPtr, HardwareWatcherEventDelegate>>();
            lock (_sync)
            {
                foreach (KeyValuePair<IntPtr, KeyValuePair<Guid, HardwareWatcherEventDelegate>> kv in _registrations)
                {
                    if (kv.Value.Key == broadcast.dbcc_classguid)
                        targets.Add(new KeyValuePair<IntPtr, HardwareWatcherEventDelegate>(kv.Key, kv.Value.Value));
                }
            }

            foreach (KeyValuePair<IntPtr, HardwareWatcherEventDelegate> target in targets)
            {
                try
                {
                    target.Value(new HardwareWatcherEventArgs(deviceEvent, broadcast.dbcc_classguid, devicePath, target.Key));
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
            }
        }
        #endregion
    }
}
