using System;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// A device interface found by SetupApi, with what the system says about its device at the
    /// time it was found.
    /// </summary>
    public class SystemDevice
    {
        #region Private Data - Members
        private readonly Guid _deviceInterfaceGuid;
        private readonly string _devicePath;
        private readonly uint _deviceInstance;
        private readonly string _deviceInstanceId;
        private readonly HardwarePresent _deviceAvailibility;
        private readonly HardwareEnabled _deviceEnabled;
        private readonly SystemDeviceType _deviceType;
        private readonly string _deviceDescription;
        private readonly string _manufacturer;
        private readonly string _pdoPath;
        private readonly uint _deviceAddress;
        #endregion

        #region Constructors
        /// <summary>
        /// A device whose devnode has no status is not present; one that reports
        /// CM_PROB_DISABLED is disabled.
        /// </summary>
        internal SystemDevice(Guid deviceInterfaceGuid, string devicePath, uint deviceInstance)
        {
            _deviceInterfaceGuid = deviceInterfaceGuid;
            _devicePath = devicePath;
            _deviceInstance = deviceInstance;
            _deviceInstanceId = SetupApi.GetDeviceInstanceId(deviceInstance);

            DnProblem status = 0;
            CmProblem problem = CmProblem.CM_PROB_OK;
            _deviceAvailibility = (SetupApi.CM_Get_DevNode_Status(ref status, ref problem, deviceInstance, 0) == CrStatus.CR_SUCCESS)
                ? HardwarePresent.Present : HardwarePresent.NotPresent;
            _deviceEnabled = (problem == CmProblem.CM_PROB_DISABLED) ? HardwareEnabled.Disabled : HardwareEnabled.Enabled;

            // The enumerator that created the device names the bus, e.g. USB\VID_xxxx&PID_xxxx\...
            string enumerator = (_deviceInstanceId ?? string.Empty).Split('\\')[0];
            if (string.Equals(enumerator, "PCI", StringComparison.OrdinalIgnoreCase))
                _deviceType = SystemDeviceType.Pci;
            else if (string.Equals(enumerator, "USB", StringComparison.OrdinalIgnoreCase))
                _deviceType = SystemDeviceType.Usb;
            else if (string.Equals(enumerator, "PCMCIA", StringComparison.OrdinalIgnoreCase))
                _deviceType = SystemDeviceType.CF;
            else
                _deviceType = SystemDeviceType.Unknown;

            _deviceDescription = SetupApi.GetRegistryProperty(deviceInstance, CmDevNodeRegistry.CM_DRP_DEVICEDESC);
            _manufacturer = SetupApi.GetRegistryProperty(deviceInstance, CmDevNodeRegistry.CM_DRP_MFG);
            _pdoPath = SetupApi.GetRegistryProperty(deviceInstance, CmDevNodeRegistry.CM_DRP_PHYSICAL_DEVICE_OBJECT_NAME);
            SetupApi.GetRegistryDword(deviceInstance, CmDevNodeRegistry.CM_DRP_ADDRESS, out _deviceAddress);
        }
        #endregion

        #region Public Accessors
        public Guid DeviceInterfaceGuid
        {
            get { return _deviceInterfaceGuid; }
        }

        /// <summary>
        /// The path that opens the device interface.
        /// </summary>
        public string DevicePath
        {
            get { return _devicePath; }
        }

        /// <summary>
        /// The devnode (DEVINST) of the device.
        /// </summary>
        public uint DeviceInstance
        {
            get { return _deviceInstance; }
        }

        public string DeviceInstanceId
        {
            get { return _deviceInstanceId; }
        }

        public HardwarePresent DeviceAvailibility
        {
            get { return _deviceAvailibility; }
        }

        public HardwareEnabled DeviceEnabled
        {
            get { return _deviceEnabled; }
        }

        public SystemDeviceType DeviceType
        {
            get { return _deviceType; }
        }

        public string DeviceDescription
        {
            get { return _deviceDescription; }
        }

        public string Manufacturer
        {
            get { return _manufacturer; }
        }

        /// <summary>
        /// The name of the physical device object, e.g. \Device\USBPDO-5.
        /// </summary>
        public string PdoPath
        {
            get { return _pdoPath; }
        }

        /// <summary>
        /// The device's address on its bus (for USB, the port number); 0 when it has none.
        /// </summary>
        public uint DeviceAddress
        {
            get { return _deviceAddress; }
        }
        #endregion
    }
}
