using System;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// One device interface found by SetupApi, with the identity, state and descriptions read for
    /// it.
    /// </summary>
    public class SystemDevice
    {
        public string DevicePath { get; internal set; }

        public Guid DeviceInterfaceGuid { get; internal set; }

        /// <summary>
        /// The devnode handle.
        /// </summary>
        public uint DeviceInstance { get; internal set; }

        public string DeviceInstanceId { get; internal set; }

        public HardwarePresent DeviceAvailibility { get; internal set; }

        public HardwareEnabled DeviceEnabled { get; internal set; }

        public SystemDeviceType DeviceType { get; internal set; }

        public string DeviceDescription { get; internal set; }

        public string Manufacturer { get; internal set; }

        public string PdoPath { get; internal set; }

        /// <summary>
        /// The bus address of the device.
        /// </summary>
        public uint DeviceAddress { get; internal set; }
    }
}
