using System;
using System.Runtime.InteropServices;
using System.Text;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;
using Valdano.Wireless.Core;
using Valdano.Wireless.SDK.Ultrawideband.Flash;
using Valdano.Wireless.SDK.Ultrawideband.WirelessUSB.Cbaf;

namespace Valdano.Wireless.SDK.Ultrawideband.WirelessUSB
{
    /// <summary>
    /// The admin (DFU) interface of a Valdano device: the image a device boots into so its
    /// firmware can be read and written. Commands go through the admin driver's passthrough
    /// IOCTLs, or through HID reports when the interface is the HID admin one. Once open it reads
    /// the device's factory data and hands itself to the remote device with the same MAC address.
    /// </summary>
    internal sealed class ValdanoAdminDriver : SimpleHardware, IFlashable
    {
        #region Types

        internal enum AdminDriverHardwareType
        {
            /// <summary>
            /// The admin driver's own interface, driven by its passthrough IOCTLs.
            /// </summary>
            UsbAdmin = 0,
            /// <summary>
            /// A HID interface, driven by output and input reports.
            /// </summary>
            HidAdmin = 1,
        }

        #endregion

        #region Constants

        private static readonly int IOCTL_ADMIN_PASSTHROUGH_WRITE = Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN, 0x880, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);
        private static readonly int IOCTL_ADMIN_PASSTHROUGH_READ = Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN, 0x881, Kernel32.METHOD_BUFFERED, Kernel32.FILE_ANY_ACCESS);

        #endregion

        #region Fields

        private AdminDriverHardwareType _hardwareType = AdminDriverHardwareType.UsbAdmin;
        private bool _assumeHWA;
        private bool _passThroughEnabled;
        private bool _useNewImp = true;
        private bool _useRawMode;
        private bool _firmwareInfoPopulated;
        private bool _firmwareUpdateSuccess;
        private factory_data_t _firmwareFactoryData = new factory_data_t();
        private firmware_image_header_t _firmwareHeader = new firmware_image_header_t();
        private T_E_BOOT_ROM_TYPE _romType = T_E_BOOT_ROM_TYPE.NOT_SET;
        private DateTime _firmwareDate = DateTime.MinValue;
        private HIDP_CAPS _hidCaps;

        #endregion

        public event EventHandler FirmwareUpdateComplete;
        public event EventHandler BeforeFirmwareUpdateEvent;

        public ValdanoAdminDriver()
        {
        }

        #region Properties

        /// <summary>
        /// The interface belongs to the host adapter itself rather than to a remote device.
        /// </summary>
        public bool AssumeHWA
        {
            get { return _assumeHWA; }
            set { _assumeHWA = value; }
        }

        public bool FirmwareUpdateSuccess
        {
            get { return _firmwareUpdateSuccess; }
        }

        public DateTime FirmwareDate
        {
            get { return _firmwareDate; }
        }

        #endregion

        public void SetExpectedHardwareType(AdminDriverHardwareType hardwareType)
        {
            _hardwareType = hardwareType;
        }

        /// <summary>
        /// Reads the factory data, the image header and the ROM type through the passthrough, once
        /// per open device.
        /// </summary>
        public bool ExtraFlashInformation()
        {
            if (!IsOpen)
            {
                return false;
            }
            if (_firmwareInfoPopulated)
            {
                return true;
            }

            StringBuilder version = new StringBuilder();
            StringBuilder product = new StringBuilder();
            DateTime calibrationDate = DateTime.MinValue;
            ushort vid = 0;
            ushort pid = 0;
            _firmwareInfoPopulated = FlashTest.ExtractFirmwareInfo(this, ref _firmwareFactoryData, ref _firmwareHeader, ref version, ref product,
                ref calibrationDate, ref _firmwareDate, ref vid, ref pid, ref _romType);
            return _firmwareInfoPopulated;
        }

        protected override MonitorEventArgs CreateMonitorEventArgs()
        {
            return new SimpleCbafEventArgs();
        }

        /// <summary>
        /// A remote device's admin image is handed to the remote device whose address matches the
        /// MAC address in the factory data.
        /// </summary>
        protected override void OnOpenedEvent()
        {
            try
            {
                if (_hardwareType == AdminDriverHardwareType.HidAdmin && !Hid32.GetDeviceCapabilities(DeviceHandle, out _hidCaps))
                {
                    Logging.Add("ValdanoAdminDriver.OnOpenedEvent: Could not read the HID capabilities.", MessageLevel.Warning);
                }

                if (!_assumeHWA && ExtraFlashInformation() && UltrawidebandSDK.Manager != null)
                {
                    MacAddress address = new MacAddress(_firmwareFactoryData.mac_ch_map_data.wimedia_eui48);
                    WirelessUsbRemoteRadioServer remote = UltrawidebandSDK.Manager.FindWirelessDevice(address, true);
                    if (remote != null)
                    {
                        remote.AdminDevice = this;
                    }
                    else
                    {
                        Logging.Add(string.Format("ValdanoAdminDriver.OnOpenedEvent: No remote device has the address {0}.", address), MessageLevel.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            base.OnOpenedEvent();
        }

        #region IFlashable Members

        public factory_data_t FirmwareFactoryData
        {
            get { return _firmwareFactoryData; }
        }

        public firmware_image_header_t FirmwareHeader
        {
            get { return _firmwareHeader; }
        }

        public T_E_BOOT_ROM_TYPE RomType
        {
            get { return _romType; }
        }

        public bool FirmwareInfoPopulated
        {
            get { return _firmwareInfoPopulated; }
        }

        public bool useNewIMP
        {
            get { return _useNewImp; }
            set { _useNewImp = value; }
        }

        public bool useRawMode
        {
            get { return _useRawMode; }
            set { _useRawMode = value; }
        }

        public bool PassThroughEnabled
        {
            get { return _passThroughEnabled; }
        }

        /// <summary>
        /// The admin image writes the flash itself and needs no pause afterwards.
        /// </summary>
        public bool PauseRequiredAfterFlashCompleted
        {
            get { return false; }
        }

        /// <summary>
        /// A device in its admin image has to be boot-selected back to its product firmware.
        /// </summary>
        public bool RequiresBootSelect
        {
            get { return true; }
        }

        /// <summary>
        /// The admin image always speaks the passthrough protocol, so this only needs the device
        /// open.
        /// </summary>
        public bool OpenPassthroughMode()
        {
            _passThroughEnabled = IsOpen;
            return _passThroughEnabled;
        }

        public bool ClosePassthroughMode()
        {
            _passThroughEnabled = false;
            return true;
        }

        public bool PassthroughWrite(byte[] data, int length)
        {
            if (data == null || length < 0 || length > data.Length || !IsOpen)
            {
                return false;
            }

            byte[] packet = new byte[length];
            Buffer.BlockCopy(data, 0, packet, 0, length);
            if (_hardwareType == AdminDriverHardwareType.HidAdmin)
            {
                return WriteHidReport(packet);
            }
            return SendCommand(IOCTL_ADMIN_PASSTHROUGH_WRITE, packet) == WUSBErrorCode.Success;
        }

        /// <summary>
        /// Reads one answer into data; at most length bytes and at most data's size are copied.
        /// </summary>
        public bool PassthroughRead(ref byte[] data, int length)
        {
            if (data == null || !IsOpen)
            {
                return false;
            }

            byte[] answer = null;
            if (_hardwareType == AdminDriverHardwareType.HidAdmin)
            {
                answer = ReadHidReport();
            }
            else if (SendCommand(IOCTL_ADMIN_PASSTHROUGH_READ, null, out answer) != WUSBErrorCode.Success)
            {
                answer = null;
            }

            if (answer == null || answer.Length == 0)
            {
                return false;
            }
            Buffer.BlockCopy(answer, 0, data, 0, Math.Min(Math.Min(answer.Length, length), data.Length));
            return true;
        }

        public void OnFirmwareUpdateComplete(bool wasSuccessful)
        {
            _firmwareUpdateSuccess = wasSuccessful;
            EventHandler handler = FirmwareUpdateComplete;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void OnBeforeFirmwareUpdateStart()
        {
            _firmwareUpdateSuccess = false;
            EventHandler handler = BeforeFirmwareUpdateEvent;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion

        #region HID reports

        /// <summary>
        /// Sends data as output report 0, cut to the report size.
        /// </summary>
        private bool WriteHidReport(byte[] data)
        {
            int reportLength = _hidCaps.OutputReportByteLength;
            if (reportLength < 2)
            {
                return false;
            }

            byte[] report = new byte[reportLength];
            Buffer.BlockCopy(data, 0, report, 1, Math.Min(data.Length, reportLength - 1));
            IntPtr buffer = Marshal.AllocHGlobal(reportLength);
            try
            {
                Marshal.Copy(report, 0, buffer, reportLength);
                return Hid32.HidD_SetOutputReport(DeviceHandle, buffer, (uint)reportLength);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Reads input report 0 and returns it without its report id.
        /// </summary>
        private byte[] ReadHidReport()
        {
            int reportLength = _hidCaps.InputReportByteLength;
            if (reportLength < 2)
            {
                return null;
            }

            IntPtr buffer = Marshal.AllocHGlobal(reportLength);
            try
            {
                Marshal.Copy(new byte[reportLength], 0, buffer, reportLength);
                if (!Hid32.HidD_GetInputReport(DeviceHandle, buffer, (uint)reportLength))
                {
                    return null;
                }
                byte[] answer = new byte[reportLength - 1];
                Marshal.Copy(new IntPtr(buffer.ToInt64() + 1), answer, 0, answer.Length);
                return answer;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        #endregion
    }
}
