using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;

namespace Valdano.Wireless.SDK.Ultrawideband
{
    /// <summary>
    /// A handle to one driver interface: it opens the device path, sends IOCTLs through the
    /// SendCommand family and, once a wait IOCTL is issued, keeps that IOCTL pending on a monitor
    /// thread. Every buffer the wait returns is split into events by the MonitorEventArgs that
    /// CreateMonitorEventArgs makes, and each event is raised on a separate execute thread, so a
    /// handler that sends further IOCTLs never stops the driver's events from being read.
    /// </summary>
    internal abstract class SimpleHardware : IHardware, IDisposable
    {
        #region Constants

        /// <summary>
        /// Size of the buffer handed to the wait IOCTL; it holds several events.
        /// </summary>
        private const int MonitorBufferSize = 4096;

        /// <summary>
        /// Largest reply taken back from a raw IOCTL sent through SendCommand(int, byte[], out byte[]).
        /// </summary>
        private const int RawOutputBufferSize = 4096;

        /// <summary>
        /// How often the monitor looks at the stop flag while its wait IOCTL is pending.
        /// </summary>
        private const uint MonitorPollMs = 250;

        /// <summary>
        /// How long Close waits for the monitor and execute threads to finish.
        /// </summary>
        private const int ThreadStopTimeoutMs = 5000;

        /// <summary>
        /// How long WaitForBufferedEventsToEmpty waits for the queued events to be raised.
        /// </summary>
        private const int BufferedEventsTimeoutMs = 5000;

        #endregion

        #region Member Variables

        protected string _devicePath;
        private IntPtr _deviceHandle = IntPtr.Zero;
        private IntPtr _removalRegistration = IntPtr.Zero;
        private readonly object _handleLock = new object();
        private bool _alreadyDisposed;

        private uint _waitIoctl;
        private Thread _monitorThread;
        private Thread _executeThread;
        private volatile bool _stopMonitor;
        private readonly Queue<MonitorEventArgs> _bufferedEvents = new Queue<MonitorEventArgs>();
        private readonly AutoResetEvent _eventsQueued = new AutoResetEvent(false);
        private volatile bool _executingEvent;

        #endregion

        #region Events

        /// <summary>
        /// Raised on the execute thread for every event the wait IOCTL returns.
        /// </summary>
        public event EventHandler<MonitorEventArgs> MonitorEvent;

        /// <summary>
        /// Raised from Open before the handle is opened.
        /// </summary>
        public event EventHandler BeforeOpenedEvent;

        /// <summary>
        /// Raised from Open, after OnOpenedHandleEvent, once the handle is open.
        /// </summary>
        public event EventHandler OpenedEvent;

        /// <summary>
        /// Raised when the device goes away: the pending wait IOCTL fails, or, for a device opened
        /// without one, its interface is removed; the handle is closed.
        /// </summary>
        public event EventHandler ClosedEvent;

        /// <summary>
        /// Raised once the handle is closed and no monitor or execute thread is left running, so
        /// the owner may dispose this object.
        /// </summary>
        public event EventHandler CompletelyClosed;

        #endregion

        #region Constructors

        protected SimpleHardware()
        {
        }

        ~SimpleHardware()
        {
            Dispose(false);
        }

        #endregion

        #region Properties

        public string DevicePath
        {
            get { return _devicePath; }
        }

        public IntPtr DeviceHandle
        {
            get { return _deviceHandle; }
        }

        public bool IsOpen
        {
            get { return Kernel32.IsHandleValid(_deviceHandle); }
        }

        #endregion

        #region Open / Close

        public virtual bool SetDevicePath(string devicePath)
        {
            _devicePath = devicePath;
            return !string.IsNullOrEmpty(devicePath);
        }

        /// <summary>
        /// Opens the device path. When useWaitEvent is set, ioctlWaitEvent is issued at once as
        /// the wait IOCTL; otherwise the owner calls IssueWaitCommand later. OpenedEvent is raised
        /// before this returns.
        /// </summary>
        public void Open(uint ioctlWaitEvent, bool useWaitEvent)
        {
            if (_alreadyDisposed || IsOpen)
            {
                return;
            }

            RaiseEvent(BeforeOpenedEvent);

            IntPtr handle = Kernel32.CreateFile(_devicePath,
                Convert.ToUInt32(FileRead.Read | FileRead.Write),
                Convert.ToUInt32(FileShare.ReadWrite), IntPtr.Zero,
                Convert.ToUInt32(CreateDisposition.OpenExisting),
                Convert.ToUInt32(FileFlags.Overlapped),
                IntPtr.Zero);

            if (!Kernel32.IsHandleValid(handle))
            {
                Logging.Add(string.Format("SimpleHardware.Open: Could not open '{0}': {1}", _devicePath, Kernel32.GetLastErrorCode()), MessageLevel.Warning);
                return;
            }

            lock (_handleLock)
            {
                _deviceHandle = handle;
                _stopMonitor = false;
            }
            RegisterForRemoval();

            OnOpenedHandleEvent();
            if (useWaitEvent)
            {
                IssueWaitCommand(ioctlWaitEvent);
            }
            OnOpenedEvent();
        }

        public void Close()
        {
            CloseDriver(true);
        }

        /// <summary>
        /// Stops the monitor, closes the handle and, when completeClose is set, raises
        /// CompletelyClosed.
        /// </summary>
        public void CloseDriver(bool completeClose)
        {
            StopThreads();
            CloseHandle();

            if (completeClose)
            {
                RaiseEvent(CompletelyClosed);
            }
        }

        protected virtual void OnOpenedHandleEvent()
        {
        }

        protected virtual void OnOpenedEvent()
        {
            RaiseEvent(OpenedEvent);
        }

        private void CloseHandle()
        {
            IntPtr handle;
            IntPtr registration;
            lock (_handleLock)
            {
                handle = _deviceHandle;
                _deviceHandle = IntPtr.Zero;
                registration = _removalRegistration;
                _removalRegistration = IntPtr.Zero;
            }
            if (registration != IntPtr.Zero)
            {
                HardwareWatcher.UnregisterDeviceInterface(registration);
            }
            if (Kernel32.IsHandleValid(handle))
            {
                Kernel32.CloseHandle(handle);
            }
        }

        /// <summary>
        /// Watches the interface class that ends the device path (\\?\...#{class}) for the removal
        /// of this device.
        /// </summary>
        private void RegisterForRemoval()
        {
            int start = _devicePath.LastIndexOf('{');
            Guid interfaceClass;
            if (start >= 0 && Guid.TryParse(_devicePath.Substring(start), out interfaceClass))
            {
                IntPtr registration = HardwareWatcher.RegisterDeviceInterface(interfaceClass, HandleHardwareEvent);
                lock (_handleLock)
                {
                    _removalRegistration = registration;
                }
            }
        }

        /// <summary>
        /// A device that a monitor reads learns of its removal from its failing wait IOCTL; one
        /// opened without a wait is closed here when its interface is removed.
        /// </summary>
        private void HandleHardwareEvent(HardwareWatcherEventArgs args)
        {
            if ((args.DeviceEvent == NotifyDeviceEvent.DEVICE_QUERY_REMOVE || args.DeviceEvent == NotifyDeviceEvent.DEVICE_REMOVE_COMPLETE) &&
                string.Equals(args.DevicePath, _devicePath, StringComparison.OrdinalIgnoreCase) && _monitorThread == null && IsOpen)
            {
                CloseHandle();
                RaiseEvent(ClosedEvent);
                RaiseEvent(CompletelyClosed);
            }
        }

        #endregion

        #region Monitor

        /// <summary>
        /// Starts reading events with the given wait IOCTL. A monitor already running keeps its
        /// IOCTL.
        /// </summary>
        public void IssueWaitCommand(uint waitIoctl)
        {
            lock (_handleLock)
            {
                if (!IsOpen || _monitorThread != null)
                {
                    return;
                }

                _waitIoctl = waitIoctl;
                _stopMonitor = false;

                _executeThread = new Thread(ExecuteThreadProc);
                _executeThread.Name = "SimpleHardware.Execute";
                _executeThread.IsBackground = true;
                _executeThread.Start();

                _monitorThread = new Thread(MonitorThreadProc);
                _monitorThread.Name = "SimpleHardware.Monitor";
                _monitorThread.IsBackground = true;
                _monitorThread.Start();
            }
        }

        /// <summary>
        /// Blocks until the events read so far have been raised. On the execute thread itself it
        /// returns at once, since waiting there could never end.
        /// </summary>
        protected void WaitForBufferedEventsToEmpty()
        {
            if (Thread.CurrentThread == _executeThread)
            {
                return;
            }

            DateTime giveUp = DateTime.UtcNow.AddMilliseconds(BufferedEventsTimeoutMs);
            while (_executeThread != null && _executeThread.IsAlive)
            {
                lock (_bufferedEvents)
                {
                    if (_bufferedEvents.Count == 0 && !_executingEvent)
                    {
                        return;
                    }
                }
                if (DateTime.UtcNow > giveUp)
                {
                    Logging.Add("SimpleHardware.WaitForBufferedEventsToEmpty: Timed out.", MessageLevel.Warning);
                    return;
                }
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Logs a warning when called from the thread that raises MonitorEvent: a caller there
        /// that waits for a driver event waits for an event that cannot be raised until it
        /// returns.
        /// </summary>
        public void WarnOnSameExecuteThreadContext()
        {
            if (Thread.CurrentThread == _executeThread)
            {
                Logging.Add(string.Format("SimpleHardware: '{0}' is waiting for a driver event on the thread that raises them.", _devicePath), MessageLevel.Warning);
            }
        }

        protected abstract MonitorEventArgs CreateMonitorEventArgs();

        protected virtual void OnMonitorEvent(MonitorEventArgs monitorEventArgs)
        {
            EventHandler<MonitorEventArgs> handler = MonitorEvent;
            if (handler != null)
            {
                handler(this, monitorEventArgs);
            }
        }

        /// <summary>
        /// Splits one buffer returned by the wait IOCTL into its events, in order. Parsing stops at
        /// the first place where no complete event starts.
        /// </summary>
        internal List<MonitorEventArgs> ParseMonitorEvents(byte[] data)
        {
            List<MonitorEventArgs> events = new List<MonitorEventArgs>();
            int offset = 0;

            while (data != null && offset < data.Length)
            {
                MonitorEventArgs args = CreateMonitorEventArgs();
                int consumed = args.Parse(data, offset);
                if (consumed <= 0)
                {
                    break;
                }
                events.Add(args);
                offset += consumed;
            }

            return events;
        }

        private void MonitorThreadProc()
        {
            IntPtr buffer = IntPtr.Zero;
            IntPtr overlapped = IntPtr.Zero;
            IntPtr hEvent = IntPtr.Zero;
            bool deviceLost = false;

            try
            {
                hEvent = Kernel32.CreateEvent(IntPtr.Zero, true, false, null);
                buffer = Marshal.AllocHGlobal(MonitorBufferSize);
                overlapped = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(OVERLAPPED)));

                while (!_stopMonitor)
                {
                    OVERLAPPED ov = new OVERLAPPED();
                    ov.hEvent = hEvent;
                    Marshal.StructureToPtr(ov, overlapped, false);

                    IntPtr handle = _deviceHandle;
                    uint bytesReturned = 0;
                    if (!Kernel32.DeviceIoControl(handle, _waitIoctl, IntPtr.Zero, 0, buffer, MonitorBufferSize, out bytesReturned, overlapped))
                    {
                        Win32ErrorCodes error = Kernel32.GetLastErrorCode();
                        if (error != Win32ErrorCodes.ERROR_IO_PENDING)
                        {
                            deviceLost = !_stopMonitor;
                            Logging.Add(string.Format("SimpleHardware.Monitor: The wait IOCTL failed on '{0}': {1}", _devicePath, error), MessageLevel.Warning);
                            break;
                        }
                    }

                    bool cancelled = false;
                    while (Kernel32.WaitForSingleObject(hEvent, MonitorPollMs) == Kernel32.WAIT_TIMEOUT)
                    {
                        if (_stopMonitor && !cancelled)
                        {
                            Kernel32.CancelIo(handle);
                            cancelled = true;
                        }
                    }

                    if (!Kernel32.GetOverlappedResult(handle, overlapped, out bytesReturned, true))
                    {
                        Win32ErrorCodes error = Kernel32.GetLastErrorCode();
                        if (!_stopMonitor)
                        {
                            deviceLost = true;
                            Logging.Add(string.Format("SimpleHardware.Monitor: The wait IOCTL ended on '{0}': {1}", _devicePath, error), MessageLevel.Warning);
                        }
                        break;
                    }

                    if (bytesReturned > 0)
                    {
                        byte[] data = new byte[bytesReturned];
                        Marshal.Copy(buffer, data, 0, data.Length);
                        QueueEvents(ParseMonitorEvents(data));
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                if (Kernel32.IsHandleValid(hEvent))
                {
                    Kernel32.CloseHandle(hEvent);
                }
                if (overlapped != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(overlapped);
                }
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }

            if (deviceLost)
            {
                HandleDeviceLost();
            }
        }

        /// <summary>
        /// The device stopped answering the wait IOCTL: the handle is closed, ClosedEvent tells the
        /// owner, and CompletelyClosed follows once the execute thread has raised what was read.
        /// </summary>
        private void HandleDeviceLost()
        {
            _stopMonitor = true;
            _eventsQueued.Set();
            CloseHandle();
            RaiseEvent(ClosedEvent);
            JoinThread(_executeThread);
            lock (_handleLock)
            {
                _monitorThread = null;
                _executeThread = null;
            }
            RaiseEvent(CompletelyClosed);
        }

        private void QueueEvents(List<MonitorEventArgs> events)
        {
            if (events.Count == 0)
            {
                return;
            }
            lock (_bufferedEvents)
            {
                foreach (MonitorEventArgs args in events)
                {
                    _bufferedEvents.Enqueue(args);
                }
            }
            _eventsQueued.Set();
        }

        private void ExecuteThreadProc()
        {
            while (true)
            {
                MonitorEventArgs args = null;
                lock (_bufferedEvents)
                {
                    if (_bufferedEvents.Count > 0)
                    {
                        args = _bufferedEvents.Dequeue();
                        _executingEvent = true;
                    }
                }

                if (args == null)
                {
                    if (_stopMonitor)
                    {
                        break;
                    }
                    _eventsQueued.WaitOne((int)MonitorPollMs, false);
                    continue;
                }

                try
                {
                    OnMonitorEvent(args);
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
                finally
                {
                    _executingEvent = false;
                }
            }
        }

        private void StopThreads()
        {
            Thread monitor;
            Thread execute;
            lock (_handleLock)
            {
                _stopMonitor = true;
                monitor = _monitorThread;
                execute = _executeThread;
                _monitorThread = null;
                _executeThread = null;
            }
            _eventsQueued.Set();
            JoinThread(monitor);
            JoinThread(execute);
            lock (_bufferedEvents)
            {
                _bufferedEvents.Clear();
            }
        }

        private static void JoinThread(Thread thread)
        {
            if (thread != null && thread != Thread.CurrentThread)
            {
                if (!thread.Join(ThreadStopTimeoutMs))
                {
                    Logging.Add(string.Format("SimpleHardware: Thread '{0}' did not stop in time.", thread.Name), MessageLevel.Warning);
                }
            }
        }

        #endregion

        #region SendCommand

        /// <summary>
        /// Sends an IOCTL with an input only: a struct, a boxed value, a byte[] sent as it is, or
        /// null for no input.
        /// </summary>
        protected internal WUSBErrorCode SendCommand(int ioctl, object input)
        {
            byte[] output = null;
            uint bytesReturned;
            return Send(ioctl, ToBytes(input), ref output, out bytesReturned);
        }

        /// <summary>
        /// Sends the struct and overwrites it with the driver's answer.
        /// </summary>
        protected internal WUSBErrorCode SendCommand<T>(int ioctl, ref T inOut) where T : struct
        {
            byte[] output = new byte[Marshal.SizeOf(typeof(T))];
            uint bytesReturned;
            WUSBErrorCode result = Send(ioctl, MarshalHelper.StructureToByteArray(inOut), ref output, out bytesReturned);
            if (result == WUSBErrorCode.Success)
            {
                MarshalHelper.ByteArrayToObject(output, ref inOut);
            }
            return result;
        }

        /// <summary>
        /// Sends input and reads the answer into a struct of another type.
        /// </summary>
        protected internal WUSBErrorCode SendCommand<T>(int ioctl, object input, ref T output) where T : struct
        {
            byte[] outBytes = new byte[Marshal.SizeOf(typeof(T))];
            uint bytesReturned;
            WUSBErrorCode result = Send(ioctl, ToBytes(input), ref outBytes, out bytesReturned);
            if (result == WUSBErrorCode.Success)
            {
                MarshalHelper.ByteArrayToObject(outBytes, ref output);
            }
            return result;
        }

        /// <summary>
        /// Sends an unmanaged buffer that the driver reads and overwrites.
        /// </summary>
        protected internal WUSBErrorCode SendCommand(int ioctl, IntPtr buffer, uint length, out uint bytesReturned)
        {
            bytesReturned = 0;
            if (!IsOpen)
            {
                return WUSBErrorCode.NotOpen;
            }
            return ToErrorCode(Kernel32.SynchronousDeviceIoControl(_deviceHandle, (uint)ioctl, buffer, length, buffer, length, out bytesReturned));
        }

        /// <summary>
        /// Sends input and lets the driver write its answer into an unmanaged buffer.
        /// </summary>
        protected internal WUSBErrorCode SendCommand(int ioctl, object input, IntPtr outBuffer, uint outLength, out uint bytesReturned)
        {
            bytesReturned = 0;
            if (!IsOpen)
            {
                return WUSBErrorCode.NotOpen;
            }

            byte[] inBytes = ToBytes(input);
            IntPtr inBuffer = IntPtr.Zero;
            try
            {
                if (inBytes != null)
                {
                    inBuffer = Marshal.AllocHGlobal(inBytes.Length);
                    Marshal.Copy(inBytes, 0, inBuffer, inBytes.Length);
                }
                return ToErrorCode(Kernel32.SynchronousDeviceIoControl(_deviceHandle, (uint)ioctl, inBuffer,
                    inBytes == null ? 0 : (uint)inBytes.Length, outBuffer, outLength, out bytesReturned));
            }
            finally
            {
                if (inBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(inBuffer);
                }
            }
        }

        /// <summary>
        /// Sends raw bytes and returns the raw answer, cut to the length the driver returned.
        /// </summary>
        internal WUSBErrorCode SendCommand(int ioctl, byte[] input, out byte[] output)
        {
            byte[] buffer = new byte[RawOutputBufferSize];
            uint bytesReturned;
            WUSBErrorCode result = Send(ioctl, input, ref buffer, out bytesReturned);

            output = null;
            if (result == WUSBErrorCode.Success)
            {
                output = new byte[Math.Min(bytesReturned, (uint)buffer.Length)];
                Buffer.BlockCopy(buffer, 0, output, 0, output.Length);
            }
            return result;
        }

        private WUSBErrorCode Send(int ioctl, byte[] input, ref byte[] output, out uint bytesReturned)
        {
            bytesReturned = 0;
            if (!IsOpen)
            {
                return WUSBErrorCode.NotOpen;
            }
            return ToErrorCode(Kernel32.SynchronousDeviceIoControl(_deviceHandle, (uint)ioctl, input, ref output, out bytesReturned));
        }

        private static byte[] ToBytes(object input)
        {
            if (input == null)
            {
                return null;
            }
            byte[] bytes = input as byte[];
            if (bytes != null)
            {
                return bytes;
            }
            return MarshalHelper.StructureToByteArray(input);
        }

        private static WUSBErrorCode ToErrorCode(bool succeeded)
        {
            return succeeded ? WUSBErrorCode.Success : WUSBErrorCode.Error;
        }

        #endregion

        #region Helpers

        private void RaiseEvent(EventHandler handler)
        {
            if (handler == null)
            {
                return;
            }
            try
            {
                handler(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The owner's handlers are dropped before the handle is closed, so disposing raises no
        /// event back into the owner.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (_alreadyDisposed)
            {
                return;
            }
            _alreadyDisposed = true;

            if (isDisposing)
            {
                MonitorEvent = null;
                BeforeOpenedEvent = null;
                OpenedEvent = null;
                ClosedEvent = null;
                CompletelyClosed = null;

                StopThreads();
                _eventsQueued.Close();
            }
            CloseHandle();
        }

        #endregion
    }
}
