using System;
using System.Collections.Generic;
using System.Text;
using Valdano.Utility.Helpers;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;

namespace Valdano.Wireless.SDK.Ultrawideband.Pnp
{
    /// <summary>
    /// Wraps one plug-and-play device node, identified by its configuration manager instance
    /// handle. It caches registry properties and status flags, classifies the device into a
    /// UsbDeviceType, and for hubs keeps a child list. Events are raised synchronously, and handler
    /// exceptions are swallowed.
    /// </summary>
    internal class PnpDevice : IDisposable
    {
        #region Class GUIDs

        /// <summary>
        /// Compared by value against the class GUID parsed from CM_DRP_CLASSGUID in
        /// UpdateDeviceProperties.
        /// </summary>
        private static readonly Guid GUID_DEVCLASS_1394 = new Guid(0x6bdd1fc1, 0x810f, 0x11d0, 0xbe, 0xc7, 0x08, 0x00, 0x2b, 0xe2, 0x09, 0x2f);
        private static readonly Guid GUID_DEVCLASS_1394DEBUG = new Guid(0x66f250d6, 0x7801, 0x4a64, 0xb1, 0x39, 0xee, 0xa8, 0x0a, 0x45, 0x0b, 0x24);
        private static readonly Guid GUID_DEVCLASS_61883 = new Guid(0x7ebefbc0, 0x3200, 0x11d2, 0xb4, 0xc2, 0x00, 0xa0, 0xc9, 0x69, 0x7d, 0x07);
        private static readonly Guid GUID_DEVCLASS_ADAPTER = new Guid(0x4d36e964, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_APMSUPPORT = new Guid(0xd45b1c18, 0xc8fa, 0x11d1, 0x9f, 0x77, 0x00, 0x00, 0xf8, 0x05, 0xf5, 0x30);
        private static readonly Guid GUID_DEVCLASS_AVC = new Guid(0xc06ff265, 0xae09, 0x48f0, 0x81, 0x2c, 0x16, 0x75, 0x3d, 0x7c, 0xba, 0x83);
        private static readonly Guid GUID_DEVCLASS_BATTERY = new Guid(0x72631e54, 0x78A4, 0x11d0, 0xbc, 0xf7, 0x00, 0xaa, 0x00, 0xb7, 0xb3, 0x2a);
        private static readonly Guid GUID_DEVCLASS_CDROM = new Guid(0x4d36e965, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_COMPUTER = new Guid(0x4d36e966, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_DECODER = new Guid(0x6bdd1fc2, 0x810f, 0x11d0, 0xbe, 0xc7, 0x08, 0x00, 0x2b, 0xe2, 0x09, 0x2f);
        private static readonly Guid GUID_DEVCLASS_DISKDRIVE = new Guid(0x4d36e967, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_DISPLAY = new Guid(0x4d36e968, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_DOT4 = new Guid(0x48721b56, 0x6795, 0x11d2, 0xb1, 0xa8, 0x00, 0x80, 0xc7, 0x2e, 0x74, 0xa2);
        private static readonly Guid GUID_DEVCLASS_DOT4PRINT = new Guid(0x49ce6ac8, 0x6f86, 0x11d2, 0xb1, 0xe5, 0x00, 0x80, 0xc7, 0x2e, 0x74, 0xa2);
        private static readonly Guid GUID_DEVCLASS_ENUM1394 = new Guid(0xc459df55, 0xdb08, 0x11d1, 0xb0, 0x09, 0x00, 0xa0, 0xc9, 0x08, 0x1f, 0xf6);
        private static readonly Guid GUID_DEVCLASS_FDC = new Guid(0x4d36e969, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_FLOPPYDISK = new Guid(0x4d36e980, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_GPS = new Guid(0x6bdd1fc3, 0x810f, 0x11d0, 0xbe, 0xc7, 0x08, 0x00, 0x2b, 0xe2, 0x09, 0x2f);
        private static readonly Guid GUID_DEVCLASS_HDC = new Guid(0x4d36e96a, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_HIDCLASS = new Guid(0x745a17a0, 0x74d3, 0x11d0, 0xb6, 0xfe, 0x00, 0xa0, 0xc9, 0x0f, 0x57, 0xda);
        private static readonly Guid GUID_DEVCLASS_IMAGE = new Guid(0x6bdd1fc6, 0x810f, 0x11d0, 0xbe, 0xc7, 0x08, 0x00, 0x2b, 0xe2, 0x09, 0x2f);
        private static readonly Guid GUID_DEVCLASS_INFRARED = new Guid(0x6bdd1fc5, 0x810f, 0x11d0, 0xbe, 0xc7, 0x08, 0x00, 0x2b, 0xe2, 0x09, 0x2f);
        private static readonly Guid GUID_DEVCLASS_BLUETOOTH = new Guid(0xe0cbf06c, 0xcd8b, 0x4647, 0xbb, 0x8a, 0x26, 0x3b, 0x43, 0xf0, 0xf9, 0x74);
        private static readonly Guid GUID_DEVCLASS_KEYBOARD = new Guid(0x4d36e96b, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_LEGACYDRIVER = new Guid(0x8ecc055d, 0x047f, 0x11d1, 0xa5, 0x37, 0x00, 0x00, 0xf8, 0x75, 0x3e, 0xd1);
        private static readonly Guid GUID_DEVCLASS_MEDIA = new Guid(0x4d36e96c, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_MEDIUM_CHANGER = new Guid(0xCE5939AE, 0xEBDE, 0x11D0, 0xB1, 0x81, 0x00, 0x00, 0xF8, 0x75, 0x3E, 0xC4);
        private static readonly Guid GUID_DEVCLASS_MODEM = new Guid(0x4d36e96d, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_MONITOR = new Guid(0x4d36e96e, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_MOUSE = new Guid(0x4d36e96f, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_MTD = new Guid(0x4d36e970, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_MULTIFUNCTION = new Guid(0x4d36e971, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_MULTIPORTSERIAL = new Guid(0x50906cb8, 0xba12, 0x11d1, 0xbf, 0x5d, 0x00, 0x00, 0xf8, 0x05, 0xf5, 0x30);
        private static readonly Guid GUID_DEVCLASS_NET = new Guid(0x4d36e972, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_NETCLIENT = new Guid(0x4d36e973, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_NETSERVICE = new Guid(0x4d36e974, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_NETTRANS = new Guid(0x4d36e975, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_NODRIVER = new Guid(0x4d36e976, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_PCMCIA = new Guid(0x4d36e977, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_PNPPRINTERS = new Guid(0x4658ee7E, 0xf050, 0x11D1, 0xB6, 0xBD, 0x00, 0xC0, 0x4F, 0xA3, 0x72, 0xA7);
        private static readonly Guid GUID_DEVCLASS_PORTS = new Guid(0x4d36e978, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_PRINTER = new Guid(0x4d36e979, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_PRINTERUPGRADE = new Guid(0x4d36e97a, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_PROCESSOR = new Guid(0x50127dc3, 0x0f36, 0x415e, 0xa6, 0xcc, 0x4c, 0xb3, 0xbe, 0x91, 0x0b, 0x65);
        private static readonly Guid GUID_DEVCLASS_SBP2 = new Guid(0xd48179be, 0xec20, 0x11d1, 0xb6, 0xb8, 0x00, 0xc0, 0x4f, 0xa3, 0x72, 0xa7);
        private static readonly Guid GUID_DEVCLASS_SCSIADAPTER = new Guid(0x4d36e97b, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_SMARTCARDREADER = new Guid(0x50dd5230, 0xba8a, 0x11d1, 0xbf, 0x5d, 0x00, 0x00, 0xf8, 0x05, 0xf5, 0x30);
        private static readonly Guid GUID_DEVCLASS_SOUND = new Guid(0x4d36e97c, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_SYSTEM = new Guid(0x4d36e97d, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_TAPEDRIVE = new Guid(0x6D807884, 0x7D21, 0x11CF, 0x80, 0x1C, 0x08, 0x00, 0x2B, 0xE1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_UNKNOWN = new Guid(0x4d36e97e, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static readonly Guid GUID_DEVCLASS_USB = new Guid(0x36fc9e60, 0xc465, 0x11cf, 0x80, 0x56, 0x44, 0x45, 0x53, 0x54, 0x00, 0x00);
        private static readonly Guid GUID_DEVCLASS_VOLUME = new Guid(0x71a27cdd, 0x812a, 0x11d0, 0xbe, 0xc7, 0x08, 0x00, 0x2b, 0xe2, 0x09, 0x2f);
        private static readonly Guid GUID_DEVCLASS_VOLUMESNAPSHOT = new Guid(0x533c5b84, 0xec70, 0x11d2, 0x95, 0x05, 0x00, 0xc0, 0x4f, 0x79, 0xde, 0xaf);
        private static readonly Guid GUID_DEVCLASS_WCEUSBS = new Guid(0x25dbce51, 0x6c8f, 0x4a72, 0x8a, 0x6d, 0xb5, 0x4c, 0x2b, 0x4f, 0xc8, 0x35);
        private static readonly Guid GUID_DEVCLASS_MONITOR2 = new Guid("3376f4ce-ff8d-40a2-a80f-bb4359d1415c");

        #endregion

        #region instance fields

        protected bool _alreadyDisposed;

        // Event management variables
        private bool _initialized;
        /// <summary>
        /// Zero means no instance is set. UpdateDeviceProperties logs and does nothing, and
        /// SafelyRemove throws.
        /// </summary>
        private uint _hDeviceInst;

        /// <summary>
        /// Written only from a successful CM_Get_DevNode_Status call. The capabilities are read
        /// only together with the registry properties.
        /// </summary>
        private CmProblem _driverError;
        private CmDevCapFlags _cmDevCaps;
        private DnProblem _dnProb;
        private UsbDeviceType _usbDeviceType;

        private PnpDevice _parentDevice;
        /// <summary>
        /// Zero means not yet known. UpdateDeviceProperties keeps re-reading the hardware ID until
        /// both are non-zero.
        /// </summary>
        private ushort _vid;
        private ushort _pid;

        #endregion

        #region public events

        public event EventHandler OnPropertiesChanged;
        public event EventHandler OnChildDevicesChanged;
        public event EventHandler OnSiblingDevicesChanged;

        // Fired when Dispose() is called.
        public event EventHandler OnDisposed;

        #endregion

        #region cached driver and device attributes

        /// <summary>
        /// Start empty and become null after Dispose. UpdateDeviceProperties overwrites them only
        /// with non-empty values.
        /// </summary>
        private string _driverKey = string.Empty;                   // registry key of the driver
        private string _driverDesc = string.Empty;                  // driver's short description
        private string _driverInstanceId = string.Empty;            // Device Driver Instance, Example: USB\VID_03DA&PID_0001\5&3F40era&0&1
        private string _driverPdoPath = string.Empty;               // Used to communicate with driver of this physical entity.  This property can be opened as a file (using device IO request) to open a channel connecting the device. Example: \device\0000002a
        private string _friendlyName = string.Empty;
        private Guid _classGuid = Guid.Empty;
        private string _driverServiceName = string.Empty;
        private string _driverDeviceType = string.Empty;
        private string _pnpDeviceAddress = string.Empty;

        #endregion

        // internal class members which are used to generate the device tree
        private List<PnpDevice> _siblingDevices = new List<PnpDevice>();
        /// <summary>
        /// Each list is also its own lock. Both become null on Dispose, so every reader checks for
        /// null before locking.
        /// </summary>
        private List<PnpDevice> _childDevices = new List<PnpDevice>();

        #region constructor/destructor

        /// <summary>
        /// Explicit Empty Constructor
        /// </summary>
        private PnpDevice()
        {
        }

        /// <summary>
        /// Constructor with device instance handle and device instance id string
        /// </summary>
        /// <param name="hDevInst"></param>
        /// <param name="devInstId"></param>
        /// <remarks>This constructor is used internally, handles need to be still usable</remarks>
        internal PnpDevice(uint hDevInst, string devInstId)
        {
            // SetDeviceInstance compares against the field defaults (0 and string.Empty). Any
            // other pair runs a full UpdateDeviceProperties inside the constructor. That can raise
            // events before anyone has subscribed, and it disposes the object if the node no
            // longer exists.
            SetDeviceInstance(hDevInst, devInstId);
        }

        /// <summary>
        /// Destructor for a PnpDevice object, cleans up all
        /// of the objects internal CM_Handle objects.
        /// </summary>
        ~PnpDevice()
        {
            // Passes false, and Dispose(bool) does work only when disposing is true. Finalization
            // therefore raises no event and clears nothing.
            Dispose(false);
        }

        /// <summary>
        /// Virtual dispose method, used by both managed and unmanaged code.
        /// Guidelines indicate that it should NOT be public.
        /// </summary>
        /// <param name="disposing">Flag that is TRUE if the object is being called from a Dispose() call,
        /// and FALSE if it's being called by the GC finalizer.  This lets us know if we
        /// services (managed classes) we should be cleaning up so we aren't invoked after the object is gone.
        /// </param>
        protected void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls harmless.
            if (_alreadyDisposed)
            {
                return;
            }

            if (disposing)
            {
                // Set before OnDisposed runs, so a handler that calls Dispose again returns at the
                // guard.
                _alreadyDisposed = true;

                // Fire the OnDispose notification.
                try
                {
                    if (OnDisposed != null)
                    {
                        // Handler exceptions are swallowed so the cleanup below always runs.
                        OnDisposed(this, EventArgs.Empty);
                    }
                }
                catch (Exception)
                {
                }

                // Free managed objects and clear local lists.
                if (_siblingDevices != null)
                {
                    // Locks each list before nulling it, so a reader already holding the lock
                    // finishes on the old list. Readers that arrive later see null and fall back
                    // to empty results.
                    lock (_siblingDevices)
                    {
                        _siblingDevices.Clear();
                        _siblingDevices = null;
                    }
                }

                if (_childDevices != null)
                {
                    lock (_childDevices)
                    {
                        _childDevices.Clear();
                        _childDevices = null;
                    }
                }

                _parentDevice = null;

                // After Dispose the string properties return null rather than empty strings.
                _pnpDeviceAddress = null;
                _driverDesc = null;
                _driverDeviceType = null;
                _driverInstanceId = null;
                _driverKey = null;
                _driverPdoPath = null;
                _driverServiceName = null;
                _friendlyName = null;

                // Clearing the delegates releases the references this object holds to its
                // subscribers.
                OnDisposed = null;
                OnSiblingDevicesChanged = null;
                OnChildDevicesChanged = null;
                OnPropertiesChanged = null;
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// For IDisposable
        /// </summary>
        /// <remarks>
        /// Calls Dispose(true) where paramater(disposing) is true
        /// </remarks>
        public void Dispose()
        {
            Dispose(true);

            // tell the GC that the Dispose method was called by the user and we already freed the objects,
            // so our destructor doesn't need to be called.
            GC.SuppressFinalize(this);
        }

        public ushort PID
        {
            get { return _pid; }
            internal set { _pid = value; }
        }

        public ushort VID
        {
            get { return _vid; }
            internal set { _vid = value; }
        }

        internal bool AlreadyDisposed
        {
            get { return _alreadyDisposed; }
        }

        /// <summary>
        /// Meaningful only when IsDriverProblem is true, and the branch order decides the state.
        /// Failed load or failed start gives DriverNotLoaded, and a disabled device gives
        /// DriverDisabled. A node with no loaded driver but some other problem code gives
        /// DriverInstalled, because IsDriverInstalled is true whenever DN_DRIVER_LOADED is clear.
        /// </summary>
        public UsbErrorState UsbError
        {
            get
            {
                UsbErrorState usbError = UsbErrorState.None;
                if (IsDriverProblem)
                {
                    if (IsDriverFailedToLoad)
                    {
                        usbError = UsbErrorState.FailedToLoad;
                    }
                    else if (IsDriverDisabled)
                    {
                        usbError = UsbErrorState.DeviceDisabled;
                    }
                    else if (IsDriverInstalled)
                    {
                        usbError = UsbErrorState.DriverInstalled;
                    }
                    else
                    {
                        // Reached when the driver is loaded, DN_HAS_PROBLEM is set, and the code
                        // is none of those tested above.
                        usbError = UsbErrorState.FailedToLoad;
                    }
                }
                return usbError;
            }
        }

        /// <summary>
        /// DeviceType is the best description of the device, e.g. Storage Device, etc.
        /// </summary>
        public UsbDeviceType UsbDeviceType
        {
            get { return _usbDeviceType; }
        }

        /// <summary>
        /// Determines if the device is an HID-like device (keyboard, mouse, etc).
        /// </summary>
        public HidDeviceType HidType
        {
            // Not cached: every read walks the HID node's direct children through the
            // configuration manager. Each child whose service is kbdhid or mouhid ORs in a flag.
            // The walk stops when the handle reads zero, and childHandle starts at zero so a node
            // with no children returns None.
            get
            {
                var type = HidDeviceType.None;

                if (IsHidDevice)
                {
                    // get the child device off of the HID device node
                    uint childHandle = 0;
                    SetupApi.CM_Get_Child(ref childHandle, _hDeviceInst, 0);
                    while (childHandle > 0)
                    {
                        var service = SetupApi.GetRegistryProperty(childHandle, SetupDiRegistryFlag.SPDRP_SERVICE);
                        if (string.Equals(service, "kbdhid", StringComparison.OrdinalIgnoreCase))
                        {
                            type |= HidDeviceType.Keyboard;
                        }
                        else if (string.Equals(service, "mouhid", StringComparison.OrdinalIgnoreCase))
                        {
                            type |= HidDeviceType.Mouse;
                        }

                        SetupApi.CM_Get_Sibling(ref childHandle, childHandle, 0);
                    }
                }

                return type;
            }
        }

        /// <summary>
        /// A fixed VID/PID list with no configuration manager query. It stays false until VID and
        /// PID have been parsed.
        /// </summary>
        public bool IsDock
        {
            get
            {
                if (VID == 0x0918 && PID == 0x0514)
                {
                    return true;
                }

                if (VID == 0x17E9)
                {
                    if (PID == 0x0110 || PID == 0x8040)
                    {
                        return true;
                    }
                }

                if (VID == 0x0930)
                {
                    if (PID == 0x0514 || PID == 0x0515 || PID == 0x0516 || PID == 0x0518)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Is the device in the image device class (Example: Scanner)
        /// </summary>
        public bool IsImagingClass
        {
            get { return GUID_DEVCLASS_IMAGE == _classGuid; }
        }

        /// <summary>
        /// Is the device a usbscan based device
        /// </summary>
        public bool IsScanner
        {
            get
            {
                return string.Equals(_driverServiceName, "usbscan", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Is the device a usbprint based device
        /// </summary>
        public bool IsPrinter
        {
            get
            {
                return string.Equals(_driverServiceName, "usbprint", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Usbccgp is Composite Device Driver from Microsoft, or a drive which has a pseudo childs e.g. Device and USB Storage device
        /// </summary>
        public bool IsCompositeDevice
        {
            get
            {
                return string.Equals(_driverServiceName, "usbccgp", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Is HID Class Device (e.g keyboard or mouse)
        /// </summary>
        public bool IsHidDevice
        {
            get { return GUID_DEVCLASS_HIDCLASS == _classGuid; }
        }

        /// <summary>
        /// Finds and returns the mass storage PnpDevice for the current device.
        /// Note: This is required because the mass storage
        /// child device isn't always the device that reports itself as mass storage,
        /// i.e. some usbccgp, do that (super weirdness).
        /// </summary>
        public PnpDevice MassStorageDevice
        {
            get
            {
                // For a device that is not composite, returns itself or null. For a composite
                // device, it re-enumerates children on every read and returns the first one whose
                // IsMassStorage is true, which can be a nested composite.
                if (IsCompositeDevice == false)
                {
                    return IsMassStorage ? this : null;
                }

                var children = PnpEnumerator.GetDeviceList(DeviceInst);
                foreach (var child in children)
                {
                    if (child.IsMassStorage)
                    {
                        return child;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Is this a USB Mass Storage device
        /// </summary>
        public bool IsMassStorage
        {
            get
            {
                // Recursive through nested composite children, and it re-enumerates on each read.
                // UpdateUsbDeviceType calls it on every update that gets past the earlier
                // branches.
                if (IsCompositeDevice)
                {
                    var children = PnpEnumerator.GetDeviceList(DeviceInst);
                    foreach (var child in children)
                    {
                        if (child.IsMassStorage)
                        {
                            return true;
                        }
                    }

                    return false;
                }

                return string.Equals(_driverServiceName, "usbstor", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Returns true if the driver is not loaded or the DN_HAS_PROBLEM flag is set on the device
        /// </summary>
        /// <returns>True if the DN_HAS_PROBLEM flag is set</returns>
        public bool IsDriverProblem
        {
            get
            {
                // Either condition is enough. A node with no driver loaded counts as a problem
                // even when it reports no problem code.
                return !FlagsEnumHelper<DnProblem>.IsSet(_dnProb, DnProblem.DN_DRIVER_LOADED) || FlagsEnumHelper<DnProblem>.IsSet(_dnProb, DnProblem.DN_HAS_PROBLEM);
            }
        }

        /// <summary>
        /// Returns true if the DN_STARTED flag is set true on the device
        /// </summary>
        /// <returns>True if the DN_STARTED flag is set</returns>
        public bool IsDriverStarted
        {
            get { return FlagsEnumHelper<DnProblem>.IsSet(_dnProb, DnProblem.DN_STARTED); }
        }

        /// <summary>
        /// Returns true if the DN_DRIVER_LOADED flag is cleared on the device or the device
        /// has CM_PROB_NOT_CONFIGURED or CM_PROB_REINSTALL problem code (which means some other
        /// compatible driver will need to be loaded, Valdano Driver)
        /// </summary>
        /// <returns>True if the device driver is installed</returns>
        public bool IsDriverInstalled
        {
            get
            {
                // True whenever DN_DRIVER_LOADED is clear, whatever the problem code. Otherwise it
                // is true only for CM_PROB_NOT_CONFIGURED or CM_PROB_REINSTALL.
                return !FlagsEnumHelper<DnProblem>.IsSet(_dnProb, DnProblem.DN_DRIVER_LOADED) || _driverError == CmProblem.CM_PROB_NOT_CONFIGURED || _driverError == CmProblem.CM_PROB_REINSTALL;
            }
        }

        /// <summary>
        /// Returns true if the device is being held for eject
        /// </summary>
        public bool IsDriverHeldForEject
        {
            get { return _driverError == CmProblem.CM_PROB_HELD_FOR_EJECT; }
        }

        /// <summary>
        /// Is the driver in a state where the driver failed to load
        /// </summary>
        public bool IsDriverFailedToLoad
        {
            get
            {
                return _driverError == CmProblem.CM_PROB_DRIVER_FAILED_LOAD || _driverError == CmProblem.CM_PROB_FAILED_START;
            }
        }

        /// <summary>
        /// Is the driver in a disabled state, which means there is an installed driver
        /// but the user has chosen to disable the device, which overrides the ability of the
        /// driver to control device properties.
        /// </summary>
        public bool IsDriverDisabled
        {
            get { return _driverError == CmProblem.CM_PROB_DISABLED; }
        }

        /// <summary>
        /// Returns true if the driver is loaded for the device.
        /// </summary>
        public bool IsDriverLoaded
        {
            get { return FlagsEnumHelper<DnProblem>.IsSet(_dnProb, DnProblem.DN_DRIVER_LOADED); }
        }

        /// <summary>
        /// Returns true if the device is not shown in the device manager
        /// </summary>
        public bool IsDriverHidden
        {
            get { return FlagsEnumHelper<DnProblem>.IsSet(_dnProb, DnProblem.DN_NO_SHOW_IN_DM); }
        }

        /// <summary>
        /// Determines if the device is installed.
        /// </summary>
        /// <returns></returns>
        public bool IsInstalled
        {
            // Queried live on each read, not cached.
            get { return SetupApi.GetDeviceInstallState(_hDeviceInst) == DEVICE_INSTALL_STATE.INSTALLSTATE_INSTALLED; }
        }

        /// <summary>
        /// Does the device have the CM_DEVCAP_REMOVABLE flag set
        /// </summary>
        public bool IsRemovable
        {
            // Uses the last cached capabilities, which are 0 until the first successful read.
            get { return FlagsEnumHelper<CmDevCapFlags>.IsSet(_cmDevCaps, CmDevCapFlags.CM_DEVCAP_REMOVABLE); }
        }

        /// <summary>
        /// Does the device if it can be ejected
        /// This flag will be set for removable devices which do not require that the OS stop using
        /// the device prior to removing power from the device
        /// </summary>
        public bool IsEjectable
        {
            get { return FlagsEnumHelper<CmDevCapFlags>.IsSet(_cmDevCaps, CmDevCapFlags.CM_DEVCAP_EJECTSUPPORTED); }
        }

        /// <summary>
        /// Determines if the device must be safely removed prior to unplugging or
        /// turning off device power.
        /// </summary>
        public bool RequiresSafeRemoval
        {
            get
            {
                // Example: REMOVABLE set and SURPRISEREMOVALOK clear gives true. With both set, or
                // with REMOVABLE clear, it gives false. SafelyRemove throws unless this is true.
                return FlagsEnumHelper<CmDevCapFlags>.IsSet(_cmDevCaps, CmDevCapFlags.CM_DEVCAP_REMOVABLE)
                    && !FlagsEnumHelper<CmDevCapFlags>.IsSet(_cmDevCaps, CmDevCapFlags.CM_DEVCAP_SURPRISEREMOVALOK);
            }
        }

        /// <summary>
        /// Determines if a device is considered a dockable device.
        /// </summary>
        public bool IsDockingDevice
        {
            get { return FlagsEnumHelper<CmDevCapFlags>.IsSet(_cmDevCaps, CmDevCapFlags.CM_DEVCAP_DOCKDEVICE); }
        }

        /// <summary>
        /// Determines if the device is a hub.  In some cases, USB IDs are not allocated correctly,
        /// o that some hubs will not be able to be detected using their IDs.  If this occurs,
        /// we also check the device service name to try to determine if this is a hub.
        /// </summary>
        public bool IsHub
        {
            get
            {
                // determine if the device is a hub.  In some cases, USB IDs are not allocated correctly,
                // so that some hubs will not be able to be detected using their IDs.  If this occurs,
                // we also check the device service name to try to determine if this is a hub.
                return string.Equals(_driverServiceName, "usbhub", StringComparison.OrdinalIgnoreCase) || IsDwa;
            }
        }

        /// <summary>
        /// Check if the device is a DWA
        /// </summary>
        public bool IsDwa
        {
            get
            {
                // Reads the previously stored type. A device already classified key7201 keeps
                // matching here on later updates, because UpdateUsbDeviceType tests IsDwa before
                // replacing _usbDeviceType.
                return _usbDeviceType == UsbDeviceType.DWA
                    || string.Equals(_driverServiceName, "aldwa", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(_driverServiceName, "ss1dwadv", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(_driverServiceName, "rtdwa", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(_driverServiceName, "wq_usbdwa", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(_driverServiceName, "nwdwad", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Is the device in the MT_BLUETOOTH (Bluetooth) device class.
        /// </summary>
        public bool IsBluetooth
        {
            get { return GUID_DEVCLASS_BLUETOOTH == _classGuid; }
        }

        /// <summary>
        /// Is the device in the MT_INFRARED (Infrared (including IrDA)) device class.
        /// </summary>
        public bool IsRemote
        {
            get { return GUID_DEVCLASS_INFRARED == _classGuid; }
        }

        /// <summary>
        /// Determines if the device is a computer
        /// </summary>
        public bool IsComputer
        {
            // Either the computer or the system class counts.
            get { return GUID_DEVCLASS_COMPUTER == _classGuid || GUID_DEVCLASS_SYSTEM == _classGuid; }  // mostly used for tethered device
        }

        /// <summary>
        /// Is the device in the MT_MODEM (Modems) device class.
        /// </summary>
        public bool IsModem
        {
            get { return GUID_DEVCLASS_MODEM == _classGuid; }
        }

        /// <summary>
        /// Is the device in the MT_GPS (GPS receivers) device class.
        /// </summary>
        public bool IsGPS
        {
            get { return GUID_DEVCLASS_GPS == _classGuid; }
        }

        /// <summary>
        /// Determines if the device is a Monitor
        /// </summary>
        public bool IsMonitor
        {
            get
            {
                return GUID_DEVCLASS_MONITOR == _classGuid || GUID_DEVCLASS_MONITOR2 == _classGuid
                    || GUID_DEVCLASS_DISPLAY == _classGuid
                    || string.Equals(_driverServiceName, "DisplayLinkUsbPort", StringComparison.OrdinalIgnoreCase);
            }
        }


        public bool IsNetClass
        {
            get { return GUID_DEVCLASS_NET == _classGuid; }
        }

        /// <summary>
        /// Is the device a video device
        /// </summary>
        public bool IsVideo
        {
            get { return string.Equals(_driverServiceName, "usbvideo", StringComparison.OrdinalIgnoreCase); }
        }


        public bool IsAudioVideo
        {
            // Constant false. Only DetermineCompositeDeviceType produces AudioVideo.
            get { return false; }
        }

        /// <summary>
        /// Is the device a audio device
        /// </summary>
        public bool IsAudio
        {
            get
            {
                return GUID_DEVCLASS_SOUND == _classGuid || string.Equals(_driverServiceName, "usbaudio", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Is the device part of ActiveSync Device class
        /// </summary>
        public bool IsActiveSync
        {
            get { return GUID_DEVCLASS_WCEUSBS == _classGuid || string.Equals(_driverServiceName, "wceusbsh", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// The registry key of the device
        /// </summary>
        public string DriverInstanceId
        {
            // The id given at construction. UpdateDeviceProperties does not refresh it.
            get { return _driverInstanceId; }
        }

        /// <summary>
        /// The registry key of the device
        /// </summary>
        public string DriverKey
        {
            // The CM_DRP_DRIVER value, used by FindChildDevice for its case-insensitive match.
            get { return _driverKey; }
        }

        public string PdoPath
        {
            get { return _driverPdoPath; }
        }

        /// <summary>
        /// The device instance for the device
        /// </summary>
        public uint DeviceInst
        {
            get { return _hDeviceInst; }
        }

        /// <summary>
        /// Returns the number of child devices
        /// </summary>
        /// <returns>Number of child devices</returns>
        public int NumberOfChildDevices
        {
            get
            {
                var devCount = 0;

                if (_childDevices != null)
                {
                    lock (_childDevices)
                    {
                        devCount = _childDevices.Count;
                    }
                }

                return devCount;
            }
        }

        /// <summary>
        /// Returns a list of child devices, if any.
        /// </summary>
        /// <returns>List of PnP Devices that are children of the current device.</returns>
        public List<PnpDevice> ChildDevices
        {
            get
            {
                List<PnpDevice> retList;

                if (_childDevices != null)
                {
                    lock (_childDevices)
                    {
                        // return a copy of our internal state (don't expose internals of the class)
                        retList = new List<PnpDevice>(_childDevices);
                    }
                }
                else
                {
                    // After Dispose this returns a new empty list, never null. The same holds for
                    // SiblingDevices.
                    return new List<PnpDevice>();
                }

                return retList;
            }
        }

        /// <summary>
        /// Returns a list of sibling devices, if any.
        /// </summary>
        /// <returns>List of PnP Devices that are siblings of the current device.</returns>
        public List<PnpDevice> SiblingDevices
        {
            get
            {
                List<PnpDevice> retList;

                if (_siblingDevices != null)
                {
                    lock (_siblingDevices)
                    {
                        // return a copy of our internal state (don't expose internals of the class)
                        retList = new List<PnpDevice>(_siblingDevices);
                    }
                }
                else
                {
                    return new List<PnpDevice>();
                }

                return retList;
            }
        }

        /// <summary>
        /// Returns the parent device, or null if it doesn't have a parent
        /// </summary>
        /// <returns>Parent device</returns>
        public PnpDevice Parent
        {
            get { return _parentDevice; }
        }

        /// <summary>
        /// Returns the address string of the device (if one exists)
        /// </summary>
        /// <returns>String representation of the device address</returns>
        public uint PnpDeviceAddress
        {
            get
            {
                uint result = 0;
                // TryParse sets the result to 0 on failure, so a null, empty or non-numeric
                // address returns 0 and logs an error. Example: the sample address 5568767746 is
                // above uint.MaxValue (4294967295), so it parses to 0.
                if (!uint.TryParse(_pnpDeviceAddress, out result))
                {
                    Logging.Add(string.Format("PnpDevice.DeviceAddress: Failed to parse PnpDeviceAddress: {0}", _pnpDeviceAddress), MessageLevel.Error);
                }
                return result;
            }
        }

        /// <summary>
        /// Returns the string description from the device driver manifest. Usually
        /// this is a terse string description telling you what sort of device driver
        /// this is
        /// </summary>
        public string DriverDescription
        {
            get
            {
                return _driverDesc;
            }
        }

        /// <summary>
        /// Returns the friendly string name from the device driver.
        /// Normally this is a better description of what the device actually is,
        /// i.e. This is a Compaq HP Deskjet 610C Series (sometimes restricted to 32 characters), where the
        /// driver description might be:  USB Printing Device (DESKJET)
        /// </summary>
        public string FriendlyName
        {
            get
            {
                return _friendlyName;
            }
        }

        #endregion

        #region private and internal methods

        /// <summary>
        /// This function returns an interesting device from a composite device.
        /// For example this method might choose between USB Storage and USB
        /// Video if we have a digital camera that supports both capabilities.
        /// </summary>
        /// <remarks>
        /// This method just takes the easy way out and picks the first
        /// usable device (not a hub) it finds.  If you want a more specific
        /// child device you need to add extra code to enumerate the children
        /// and pick the one you want.
        /// </remarks>
        private PnpDevice FindBestCompositeDevice()
        {
            // Returns the first child whose type is in the preferred list below. Failing that, it
            // returns the last child with any type other than None, or null when there is none.
            // Children are enumerated fresh through PnpEnumerator, not taken from the cached list.
            PnpDevice bestChild = null;
            UsbDeviceType deviceType;
            var children = PnpEnumerator.GetDeviceList(DeviceInst);

            foreach (var child in children)
            {
                deviceType = child.UsbDeviceType;

                // have to have a device type, hubs don't count
                if (deviceType == UsbDeviceType.Invalid)
                {
                    continue;
                }

                // found a candidate device, save it off as a fall-back
                bestChild = child;

                // look for device classes that we know about that we want to
                // expose.  If found, return it as the friendly name.
                switch (deviceType)
                {
                    case UsbDeviceType.Printer:
                    case UsbDeviceType.Audio:
                    case UsbDeviceType.BluetoothRadio:
                    case UsbDeviceType.unsupportedUsbController:
                    case UsbDeviceType.Video:
                    case UsbDeviceType.Camera:
                    case UsbDeviceType.Keyboard:
                        return bestChild;
                }
            }

            // at this point the best we can do is just return the last device we found
            return bestChild;
        }

        /// <summary>
        /// Simple method that ennumerates common sources of device names and
        /// returns the most useful one it can find.
        /// </summary>
        internal string DetermineDeviceName()
        {
            // Order of precedence: for a composite device, the name comes from its children. For a
            // device that is not a hub, the first child's friendly name is used, then that child's
            // description, then DriverDescription. Hubs keep DriverDescription. An exception logs
            // and returns whatever was set before it.
            var friendlyName = string.Empty;

            try
            {
                // by default the driver description is probably the most useful.
                friendlyName = DriverDescription;

                // this determines if the device type is a composite device, which
                // means that the device will most likely have child devices, and we need to
                // look at them to generate a "nicename", e.g. Nokia N800
                if (IsCompositeDevice)
                {
                    friendlyName = DetermineCompositeDeviceName();
                }
                else if (IsHub == false)
                {
                    var childName = string.Empty;
                    var deviceRegistryName = string.Empty;
                    var hChild = 0u;
                    var hDev = 0u;

                    hDev = DeviceInst;
                    // Only the first child is read. Its siblings are ignored.
                    if (SetupApi.CM_Get_Child(ref hChild, hDev, 0) == CrStatus.CR_SUCCESS && hChild > 0)
                    {
                        deviceRegistryName = SetupApi.GetRegistryProperty(hChild, CmDevNodeRegistry.CM_DRP_DEVICEDESC);
                        childName = SetupApi.GetRegistryProperty(hChild, CmDevNodeRegistry.CM_DRP_FRIENDLYNAME);

                        if (!string.IsNullOrEmpty(childName))
                        {
                            friendlyName = childName;
                        }
                        else if (!string.IsNullOrEmpty(deviceRegistryName))
                        {
                            friendlyName = deviceRegistryName;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return friendlyName;
        }

        /// <summary>
        /// Starts from the best child and walks down its first-child chain. Each level with a
        /// non-empty name overrides the one above, so the deepest named descendant wins. A friendly
        /// name beats a device description at the same level.
        /// </summary>
        private string DetermineCompositeDeviceName()
        {
            string friendlyName = null;
            uint hChild = 0;
            PnpDevice bestChild = null;
            string deviceRegistryName = null;
            string childName = null;

            // start off with the driver description
            friendlyName = DriverDescription;

            // use the child with the most interesting device description for the friendly name.
            bestChild = FindBestCompositeDevice();
            if (bestChild != null)
            {
                hChild = bestChild.DeviceInst;
                while (hChild > 0)
                {
                    // look for the best combination of friendly name and device description
                    deviceRegistryName = SetupApi.GetRegistryProperty(hChild, CmDevNodeRegistry.CM_DRP_DEVICEDESC);
                    childName = SetupApi.GetRegistryProperty(hChild, CmDevNodeRegistry.CM_DRP_FRIENDLYNAME);

                    if (!string.IsNullOrEmpty(childName))
                    {
                        friendlyName = childName;
                    }
                    else if (!string.IsNullOrEmpty(deviceRegistryName))
                    {
                        friendlyName = deviceRegistryName;
                    }

                    // Descends to the first child. Siblings at each level are not consulted.
                    SetupApi.CM_Get_Child(ref hChild, hChild, 0);
                }
            }

            return friendlyName;
        }

        /// <summary>
        /// Chooses AudioVideo when at least one child is audio and at least one child is video or a
        /// monitor, even if those are different children. Otherwise it takes the type of
        /// FindBestCompositeDevice's pick, or None.
        /// </summary>
        private UsbDeviceType DetermineCompositeDeviceType()
        {
            var deviceType = UsbDeviceType.Invalid;

            // Mostly used for composite video/audio devices present themselves
            // as A/V devices. Test the child interfaces from the viewpoint of a combined audio/video device.
            var children = PnpEnumerator.GetDeviceList(DeviceInst);
            var hasAudio = false;
            var hasVideo = false;

            foreach (var child in children)
            {
                hasAudio |= child.IsAudio;
                hasVideo |= child.IsVideo || child.IsMonitor;
            }

            if (hasVideo && hasAudio)
            {
                deviceType = UsbDeviceType.AudioVideo;
            }
            else
            {
                // at this point the best we can do is just return the last device we found
                var bestChild = FindBestCompositeDevice();
                if (bestChild != null)
                {
                    // this changed the description to the child description
                    deviceType = bestChild.UsbDeviceType;
                }
            }

            return deviceType;
        }

        /// <summary>
        /// Returns a device with a specific driver key, or null if the device isn't found in this devices current tree.
        /// </summary>
        /// <param name="driverKey">Valid device instance id string</param>
        /// <returns>PnpDevice for the requested driver key, or null if the device can't be located</returns>
        internal PnpDevice FindChildDevice(string driverKey)
        {
            // Depth-first and pre-order, so the first match wins. The check is case-insensitive on
            // DriverKey. This node's lock is held while each child takes its own lock, so locks
            // are always taken parent before child. Returns null after Dispose.
            PnpDevice retDevice = null;

            if (_childDevices != null)
            {
                lock (_childDevices)
                {
                    foreach (var currentDevice in _childDevices)
                    {
                        if (string.Equals(currentDevice.DriverKey, driverKey, StringComparison.OrdinalIgnoreCase))
                        {
                            retDevice = currentDevice;
                            break;
                        }

                        if (currentDevice.NumberOfChildDevices > 0)
                        {
                            retDevice = currentDevice.FindChildDevice(driverKey);
                            if (retDevice != null)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            return retDevice;
        }

        /// <summary>
        /// Updates the child device list.
        /// </summary>
        internal void UpdateChildDeviceList()
        {
            // Enumerates outside the lock. The cached list is replaced only when AreListsEqual
            // reports a difference, and the event is raised after the lock is released. After
            // Dispose the list is null, so nothing is stored and no event fires. Dropped child
            // objects are not disposed here.
            var changed = false;
            List<PnpDevice> enumeratedDevices = null;

            enumeratedDevices = PnpEnumerator.GetDeviceList(_hDeviceInst);

            // keep track of the current enumerated state.  but, don't publish

            if (_childDevices != null)
            {
                lock (_childDevices)
                {
                    // everytime we ennumerate devices, mark the current list as
                    // inactive, so we can see which devices change
                    if ((changed = !PnpEnumerator.AreListsEqual(enumeratedDevices, _childDevices)))
                    {
                        // synch up the lists
                        _childDevices.Clear();
                        // Inserting at 0 into the just-cleared list gives the same order as the
                        // enumeration.
                        _childDevices.InsertRange(0, enumeratedDevices);
                    }
                }
            }

            // publish events
            if (changed)
            {
                Logging.Add(string.Format("PnpDevice.UpdateChildDeviceList: Child device list has changed: {0}", DriverInstanceId), MessageLevel.Debug);

                try
                {
                    if (OnChildDevicesChanged != null)
                    {
                        OnChildDevicesChanged(this, EventArgs.Empty);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// True only when the handle is non-zero, this node has no problem, and none of its direct
        /// children has one. Grandchildren are not checked. An exception yields false.
        /// </summary>
        private bool IsEntireDeviceEnumerated()
        {
            var retVal = false;
            var hDev = 0u;
            CmProblem problemNumber = default(CmProblem);

            try
            {
                if (_hDeviceInst > 0 && !SetupApi.DoesDeviceHaveAProblem(_hDeviceInst, ref problemNumber))
                {
                    retVal = true;

                    SetupApi.CM_Get_Child(ref hDev, _hDeviceInst, 0);
                    while (hDev > 0)
                    {
                        if (SetupApi.DoesDeviceHaveAProblem(hDev, ref problemNumber))
                        {
                            retVal = false;
                            break;
                        }

                        SetupApi.CM_Get_Sibling(ref hDev, hDev, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            return retVal;
        }

        /// <summary>
        /// This function updates cached values are called when a device arrives at a bus.
        /// This method will only cause events to fire (that the properties have changed) in the following situations:
        /// 1) A device property/state has changed
        /// 1) A device driver has been loaded (for example the driver was previously disabled)
        /// 3) If friendly/service/device name have been generated for this device
        ///     By firing events, services can choose what to do with device list changes, and re-enumerate resources
        ///     if nessesary (for example if a drive/device letter was assigned).
        /// </summary>
        internal void UpdateDeviceProperties()
        {
            // Refreshes the cached state from the configuration manager, and never throws. Node
            // status is read on every call. Registry properties are re-read only while the driver
            // is loaded without a problem, or on the first pass. After that the type is
            // reclassified, at most one OnPropertiesChanged is raised, and hubs rebuild their
            // child list. If the node is gone, the object disposes itself.
            var doEvents = false;
            string pnpDeviceAddress = null;
            string driverDesc = null;
            string driverDeviceType = null;
            string driverKey = null;
            string driverPdoPath = null;
            Guid classGUID = Guid.Empty;
            string driverServiceName = null;
            string friendlyName = null;
            CmDevCapFlags cmDevCaps = 0;
            DnProblem dnProb = 0;
            CmProblem driverError = 0;
            CrStatus cmStatus = 0;
            ushort vid = 0;
            ushort pid = 0;
            ushort msp = 0;

            try
            {
                if (_hDeviceInst > 0)
                {
                    // determine if the device is having a problem
                    // For all devices
                    cmStatus = SetupApi.CM_Get_DevNode_Status(ref dnProb, ref driverError, _hDeviceInst, 0);
                    if (cmStatus == CrStatus.CR_SUCCESS)
                    {
                        if (dnProb != _dnProb || driverError != _driverError)
                        {
                            _dnProb = dnProb;
                            _driverError = driverError;
                            doEvents = true;
                        }

                        // The !_initialized term makes the first pass read names and class even
                        // for a device with a problem. On later passes a device with a problem is
                        // skipped, so the cache keeps the last values read while it was healthy.
                        if ((FlagsEnumHelper<DnProblem>.IsSet(dnProb, DnProblem.DN_DRIVER_LOADED) && !FlagsEnumHelper<DnProblem>.IsSet(dnProb, DnProblem.DN_HAS_PROBLEM)) || !_initialized)
                        {
                            try
                            {
                                // for all devices
                                pnpDeviceAddress = SetupApi.GetRegistryProperty(_hDeviceInst, CmDevNodeRegistry.CM_DRP_ADDRESS); // Example: 5568767746
                                driverDesc = SetupApi.GetRegistryProperty(_hDeviceInst, CmDevNodeRegistry.CM_DRP_DEVICEDESC); // Example: WirelessUSB Hub
                                driverDeviceType = SetupApi.GetRegistryProperty(_hDeviceInst, CmDevNodeRegistry.CM_DRP_DEVTYPE);
                                driverKey = SetupApi.GetRegistryProperty(_hDeviceInst, CmDevNodeRegistry.CM_DRP_DRIVER);  // Example: {36fc9e60-c465-11cf-8056-444553540000}\0016
                                driverPdoPath = SetupApi.GetRegistryProperty(_hDeviceInst, CmDevNodeRegistry.CM_DRP_PHYSICAL_DEVICE_OBJECT_NAME); // Example: /device/0000002a

                                driverServiceName = SetupApi.GetRegistryProperty(_hDeviceInst, CmDevNodeRegistry.CM_DRP_SERVICE); // Example: usbhub, usbstor
                                friendlyName = SetupApi.GetRegistryProperty(_hDeviceInst, CmDevNodeRegistry.CM_DRP_FRIENDLYNAME); // Example: WirelessUSB Hub
                                cmDevCaps = SetupApi.CmGetDevCapabilities(_hDeviceInst);

                                // VID and PID are parsed only while either one is still zero. Once
                                // both are known, hardware IDs are not read again unless the
                                // internal setters reset them.
                                if (_vid == 0 || _pid == 0)
                                {
                                    var hardwareIds = SetupApi.GetRegistryProperty(_hDeviceInst, CmDevNodeRegistry.CM_DRP_HARDWAREID); // Example: USB\VID_03DA&PID_0001&MSPID_2008 or USB\VID_03DA&PID_0001&REV_0002&MI_00
                                    if (!string.IsNullOrEmpty(hardwareIds))
                                    {
                                        UrcHelper.ParseVidPid(hardwareIds, out vid, out pid, out msp);
                                    }
                                }

                                // The class GUID is read last. If a malformed string makes the
                                // constructor throw here, the values already read above are still
                                // compared and stored.
                                var classID = SetupApi.GetRegistryProperty(_hDeviceInst, CmDevNodeRegistry.CM_DRP_CLASSGUID);
                                if (!string.IsNullOrEmpty(classID))
                                {
                                    classGUID = new Guid(classID); // Example: {36FC9E60-C465-11CF-8056-444553540000}
                                }
                            }
                            catch (Exception ex)
                            {
                                Logging.Add(ex);
                            }

                            if (pnpDeviceAddress != _pnpDeviceAddress)
                            {
                                _pnpDeviceAddress = pnpDeviceAddress;
                                doEvents = true;
                            }

                            // Strings replace the cache only when non-empty, so a read that comes
                            // back empty does not blank a known value. The address above has no
                            // such check and can become null.
                            if (!string.IsNullOrEmpty(driverDesc) && driverDesc != _driverDesc)
                            {
                                _driverDesc = driverDesc;
                                doEvents = true;
                            }

                            if (!string.IsNullOrEmpty(driverDeviceType) && driverDeviceType != _driverDeviceType)
                            {
                                _driverDeviceType = driverDeviceType;
                                doEvents = true;
                            }

                            if (!string.IsNullOrEmpty(driverKey) && driverKey != _driverKey)
                            {
                                _driverKey = driverKey;
                                doEvents = true;
                            }

                            if (!string.IsNullOrEmpty(driverPdoPath) && driverPdoPath != _driverPdoPath)
                            {
                                _driverPdoPath = driverPdoPath;
                                doEvents = true;
                            }

                            if (classGUID != Guid.Empty && classGUID != _classGuid)
                            {
                                _classGuid = classGUID;
                                doEvents = true;
                            }

                            if (!string.IsNullOrEmpty(driverServiceName) && driverServiceName != _driverServiceName)
                            {
                                _driverServiceName = driverServiceName;
                                doEvents = true;
                            }

                            if (!string.IsNullOrEmpty(friendlyName) && friendlyName != _friendlyName)
                            {
                                _friendlyName = friendlyName;
                                doEvents = true;
                            }

                            // Capabilities are compared without an emptiness check. If the reads
                            // above threw before this value was read, it is still 0, and 0 is
                            // stored.
                            if (cmDevCaps != _cmDevCaps)
                            {
                                _cmDevCaps = cmDevCaps;
                                doEvents = true;
                            }

                            // Only a non-zero VID is taken. The PID is stored together with it,
                            // even if the PID is zero.
                            if (vid > 0)
                            {
                                if (vid != _vid || pid != _pid)
                                {
                                    _vid = vid;
                                    _pid = pid;
                                    doEvents = true;
                                }
                            }

                            // Set even when the reads above threw, so the unconditional first read
                            // happens only once.
                            _initialized = true;
                        }

                        // Reclassified on every successful status read, even when properties were
                        // not re-read. Composite and HID types depend on the current children, not
                        // on cached fields.
                        if (UpdateUsbDeviceType())
                        {
                            doEvents = true;
                        }

                        // fired notification that the device's properties have changed
                        if (doEvents)
                        {
                            Logging.Add(string.Format("PnpDevice.UpdateDeviceProperties: PnPDevice properties have changed: {0}", _driverInstanceId), MessageLevel.Debug);

                            try
                            {
                                if (OnPropertiesChanged != null)
                                {
                                    OnPropertiesChanged(this, EventArgs.Empty);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }

                        // build the child list
                        if (IsHub)
                        {
                            UpdateChildDeviceList();
                        }
                    }
                    else if (cmStatus == CrStatus.CR_NO_SUCH_DEVNODE)
                    {
                        Logging.Add(string.Format("PnpDevice.UpdateDeviceProperties: Device Node '{0}' was not found - Which means Pnpdevice was removed from the system", _hDeviceInst), MessageLevel.Debug);
                        // Dispose raises OnDisposed and clears every event and cached string, so
                        // callers must not use this object after this call returns.
                        Dispose();
                    }
                    else
                    {
                        Logging.Add(string.Format("PnpDevice.UpdateDeviceProperties: Unhandled status code: {0}", cmStatus), MessageLevel.Error);
                    }
                }
                else
                {
                    Logging.Add("PnpDevice.UpdateDeviceProperties: Device Instance wasn't set.", MessageLevel.Error);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// An ordered cascade where the first match wins, so the order decides overlaps. A dock
        /// whose service is usbstor is Dock, not DiskDrive. A composite HID is classified from its
        /// children. Returns true only when the stored type changes.
        /// </summary>
        private bool UpdateUsbDeviceType()
        {
            var usbDeviceType = UsbDeviceType.Invalid;

            // default type label (use the device driver description, if possible
            // determine some human readable string about the type of device
            if (IsCompositeDevice)
            {
                usbDeviceType = DetermineCompositeDeviceType();
            }
            else if (IsHidDevice)
            {
                // HidType is a flag combination. A node with both a kbdhid and a mouhid child
                // yields Keyboard | Mouse, which matches neither case and becomes OtherHidDevice.
                switch (HidType)
                {
                    case HidDeviceType.Mouse:
                        usbDeviceType = UsbDeviceType.Mouse;
                        break;

                    case HidDeviceType.Keyboard:
                        usbDeviceType = UsbDeviceType.Keyboard;
                        break;

                    case HidDeviceType.GameController:
                    default:
                        usbDeviceType = UsbDeviceType.GenericHID;
                        break;
                }
            }
            else if (IsDock)
            {
                usbDeviceType = UsbDeviceType.Dock;
            }
            else if (IsMassStorage)
            {
                usbDeviceType = UsbDeviceType.MassStorage_Generic;
            }
            else if (IsDwa)
            {
                usbDeviceType = UsbDeviceType.DWA;
            }
            else if (IsHub)
            {
                usbDeviceType = UsbDeviceType.Hub;
            }
            else if (IsPrinter)
            {
                usbDeviceType = UsbDeviceType.Printer;
            }
            else if (IsScanner)
            {
                // A usbscan service maps to MassStorageDevice. Image-class devices reach Camera
                // further down only when their service is not usbscan.
                usbDeviceType = UsbDeviceType.MassStorage_Generic;
            }
            else if (IsActiveSync)
            {
                usbDeviceType = UsbDeviceType.ActiveSync;
            }
            else if (IsAudioVideo)
            {
                usbDeviceType = UsbDeviceType.AudioVideo;
            }
            else if (IsAudio)
            {
                usbDeviceType = UsbDeviceType.Audio;
            }
            else if (IsVideo)
            {
                usbDeviceType = UsbDeviceType.Video;
            }
            else if (IsNetClass)
            {
                usbDeviceType = UsbDeviceType.Network;
            }
            else if (IsImagingClass)
            {
                usbDeviceType = UsbDeviceType.Camera;
            }
            else if (IsMonitor)
            {
                usbDeviceType = UsbDeviceType.Monitor;
            }
            else if (IsComputer)
            {
                usbDeviceType = UsbDeviceType.Computer;
            }
            else if (IsModem)
            {
                usbDeviceType = UsbDeviceType.Modem;
            }
            else if (IsRemote)
            {
                usbDeviceType = UsbDeviceType.RemoteControl;
            }
            else if (IsBluetooth)
            {
                usbDeviceType = UsbDeviceType.BluetoothRadio;
            }

            if (_usbDeviceType != usbDeviceType)
            {
                _usbDeviceType = usbDeviceType;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the device instance for this instance
        /// </summary>
        private void SetDeviceInstance(uint hDevInst, string deviceInstanceId)
        {
            // Ordinal comparison. Properties reload only when the handle or the id actually
            // changes.
            if (_hDeviceInst != hDevInst || _driverInstanceId != deviceInstanceId)
            {
                Logging.Add(string.Format("PnPDevice.SetDeviceInstance: {0}:{1} - {2}:{3}", _hDeviceInst, hDevInst, _driverInstanceId, deviceInstanceId), MessageLevel.Debug);

                _hDeviceInst = hDevInst;
                _driverInstanceId = deviceInstanceId;

                UpdateDeviceProperties();
            }
        }

        /// <summary>
        /// Safely eject the device from the system
        /// </summary>
        internal bool SafelyRemove()
        {
            // Precondition failures throw before the try block, so they reach the caller. Eject
            // failures and exceptions inside the try are logged, and the method returns false. It
            // returns true only on CR_SUCCESS.
            CrStatus cmStatus;
            StringBuilder deviceNameBuffer;

            if (_hDeviceInst == 0)
            {
                throw new Exception("Cannot eject");
            }

            // Checked on this node even for a composite device. The child that is actually ejected
            // is chosen below by its own capability flags.
            if (!RequiresSafeRemoval)
            {
                throw new Exception("SafeRemoval is not required");
            }

            // Any problem code other than CM_PROB_OK blocks the eject, including
            // CM_PROB_HELD_FOR_EJECT.
            if (_driverError != CmProblem.CM_PROB_OK)
            {
                throw new Exception("SafeRemoval is not allowed - device is in error status");
            }

            try
            {
                cmStatus = CrStatus.CR_SUCCESS;
                // The capacity is passed as the buffer length. The veto name the call can write
                // into it is never read.
                deviceNameBuffer = new StringBuilder(1024);
                uint deviceToEject = 0;

                // For a composite device, the first child that itself requires safe removal is the
                // one ejected.
                if (IsCompositeDevice)
                {
                    var children = PnpEnumerator.GetDeviceList(DeviceInst);
                    foreach (var child in children)
                    {
                        if (child.RequiresSafeRemoval)
                        {
                            deviceToEject = child.DeviceInst;
                            break;
                        }
                    }
                }
                else
                {
                    deviceToEject = _hDeviceInst;
                }

                Logging.Add(string.Format("PnpDevice.TryEject: Attempting to Eject Device: {0}", deviceToEject), MessageLevel.Debug);
                // vetoType is always coming back as a PNP_VetoTypeUnknown, so remove it as a parameter
                cmStatus = SetupApi.CM_Request_Device_Eject(deviceToEject, IntPtr.Zero, deviceNameBuffer, (uint)deviceNameBuffer.Capacity, 0);
                if (cmStatus != CrStatus.CR_SUCCESS)
                {
                    Logging.Add(string.Format("PnpDevice.TryEject: CM_Request_Device_Eject Failed: {0}:{1}", cmStatus, Kernel32.GetLastErrorCode()), MessageLevel.Error);
                }
                else
                {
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
        /// ToString. Saves us the ocassional tooltip in a pinch
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // After Dispose both values are null, which string.Format renders as empty text,
            // giving just ":".
            return string.Format("{0}:{1}", DriverDescription, DriverInstanceId);
        }

        #endregion
    }
}
