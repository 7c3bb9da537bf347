/*
 * Exercises the hardware watcher end to end: the test starts it, registers callbacks for two
 * random interface classes, and has the native library raise an arrival for one class. It then
 * unregisters that class, has the library raise a removal for it, and checks what each callback
 * collected. Only the arrival for the registered class reaches its list, and once the watcher
 * stops, a new registration yields a zero handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Valdano.Utility.WindowsAPI;
using Xunit;

namespace Valdano.Tests.Service
{
    public class HardwareWatcherTests
    {
        // The stand-in devices' way to announce an arrival or removal (stubs/win32/user32_devnotify.c).
        [DllImport("libwinstub.so", CharSet = CharSet.Unicode)]
        private static extern int WinStubDeviceInterfaceEvent(NotifyDeviceEvent deviceEvent, ref Guid classGuid, string devicePath);

        [Fact]
        public void HandsDeviceInterfaceEventsToTheRegistrationsForTheirClass()
        {
            Guid radios = Guid.NewGuid();
            Guid others = Guid.NewGuid();
            List<HardwareWatcherEventArgs> radioEvents = new List<HardwareWatcherEventArgs>();
            List<HardwareWatcherEventArgs> otherEvents = new List<HardwareWatcherEventArgs>();

            // Registration is only exercised while the watcher runs, and the finally block stops
            // it even when an assertion fails.
            Assert.True(HardwareWatcher.StartHardwareWatcher(NotifyHandleType.DEVICE_NOTIFY_SERVICE_HANDLE, IntPtr.Zero, "HardwareWatcherTests"));
            try
            {
                IntPtr radioRegistration = HardwareWatcher.RegisterDeviceInterface(radios, radioEvents.Add);
                IntPtr otherRegistration = HardwareWatcher.RegisterDeviceInterface(others, otherEvents.Add);
                Assert.NotEqual(IntPtr.Zero, radioRegistration);

                WinStubDeviceInterfaceEvent(NotifyDeviceEvent.DEVICE_ARRIVAL, ref radios, @"\\?\usb#vid_1234&pid_0001#1#{radio}");
                // Unregistering between the two events is why the removal must not appear in
                // radioEvents.
                HardwareWatcher.UnregisterDeviceInterface(radioRegistration);
                WinStubDeviceInterfaceEvent(NotifyDeviceEvent.DEVICE_REMOVE_COMPLETE, ref radios, @"\\?\usb#vid_1234&pid_0001#1#{radio}");

                HardwareWatcherEventArgs arrival = Assert.Single(radioEvents);
                Assert.Equal(NotifyDeviceEvent.DEVICE_ARRIVAL, arrival.DeviceEvent);
                Assert.Equal(radios, arrival.DeviceInterface);
                Assert.Equal(@"\\?\usb#vid_1234&pid_0001#1#{radio}", arrival.DevicePath);
                // The args carry the same handle that the registration call returned.
                Assert.Equal(radioRegistration, arrival.RegistrationHandle);
                // Events for one class GUID never reach the other class's callback.
                Assert.Empty(otherEvents);
            }
            finally
            {
                HardwareWatcher.StopHardwareWatcher();
            }
            Assert.Equal(IntPtr.Zero, HardwareWatcher.RegisterDeviceInterface(radios, radioEvents.Add));
        }
    }
}
