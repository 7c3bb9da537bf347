using System;
using System.Collections.Generic;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;

namespace Valdano.Wireless.SDK.Ultrawideband.Usb
{
    /// <summary>
    /// A device found on a port of a USB hub: the port's connection information and the
    /// descriptors, strings and driver key that the parent hub reads for it.
    /// </summary>
    internal class UsbDevice : IDisposable
    {
        #region Fields

        private USB_NODE_CONNECTION_INFORMATION_EX _nodeInfo;
        private UsbHub _parentHub;
        private byte[] _configurationDescriptor;
        private string _driverKey = string.Empty;
        private string _manufacturer;
        private string _product;
        private string _serialNumber;
        private bool _alreadyDisposed;

        #endregion Fields

        internal UsbDevice()
        {
        }

        ~UsbDevice()
        {
            Dispose(false);
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            if (_alreadyDisposed)
            {
                return;
            }
            _alreadyDisposed = true;
            if (isDisposing)
            {
                _parentHub = null;
                _configurationDescriptor = null;
            }
        }

        #endregion

        internal void SetNodeInfo(USB_NODE_CONNECTION_INFORMATION_EX nodeInfo)
        {
            _nodeInfo = nodeInfo;
        }

        internal void SetParentHub(UsbHub parentHub)
        {
            _parentHub = parentHub;
        }

        /// <summary>
        /// Reads the configuration descriptor, the strings and the driver key through the parent
        /// hub. A device without a parent hub (a hub opened by path) has nothing to read here.
        /// </summary>
        internal virtual void Initialize()
        {
            if (_parentHub == null)
            {
                return;
            }
            try
            {
                _parentHub.GetConfigurationDescriptor(this);
                _parentHub.GetStringDescriptors(this);
                _parentHub.GetDriverKey(this);
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        #region Properties

        public USB_NODE_CONNECTION_INFORMATION_EX NodeInfo
        {
            get { return _nodeInfo; }
        }

        public USB_DEVICE_DESCRIPTOR DeviceDescriptor
        {
            get { return _nodeInfo.DeviceDescriptor; }
        }

        public int DeviceAddress
        {
            get { return _nodeInfo.DeviceAddress; }
        }

        /// <summary>
        /// The 1-based port of the parent hub this device is plugged into.
        /// </summary>
        public uint PortIndex
        {
            get { return _nodeInfo.ConnectionIndex; }
        }

        public UsbHub ParentHub
        {
            get { return _parentHub; }
        }

        /// <summary>
        /// The whole configuration descriptor, wTotalLength bytes.
        /// </summary>
        public byte[] ConfigurationDescriptor
        {
            get { return _configurationDescriptor; }
            set { _configurationDescriptor = value; }
        }

        /// <summary>
        /// The interface descriptors found in the configuration descriptor, in order.
        /// </summary>
        public List<UsbInterfaceDescriptor> InterfaceDescList
        {
            get
            {
                List<UsbInterfaceDescriptor> interfaces = new List<UsbInterfaceDescriptor>();
                byte[] config = _configurationDescriptor;
                int offset = 0;

                // Each descriptor starts with its length and type; a zero length ends the walk.
                while (config != null && offset + 2 <= config.Length && config[offset] > 0)
                {
                    if (config[offset + 1] == (byte)UsbDescriptorType.Interface)
                    {
                        UsbInterfaceDescriptor descriptor = new UsbInterfaceDescriptor();
                        MarshalHelper.ByteArrayToObject(config, offset, ref descriptor);
                        interfaces.Add(descriptor);
                    }
                    offset += config[offset];
                }
                return interfaces;
            }
        }

        public string DriverKey
        {
            get { return _driverKey; }
            set { _driverKey = value; }
        }

        public string Manufacturer
        {
            get { return _manufacturer; }
            set { _manufacturer = value; }
        }

        public string Product
        {
            get { return _product; }
            set { _product = value; }
        }

        public string SerialNumber
        {
            get { return _serialNumber; }
            set { _serialNumber = value; }
        }

        #endregion
    }
}
