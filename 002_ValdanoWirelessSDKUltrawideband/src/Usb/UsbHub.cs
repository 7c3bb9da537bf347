/*
 * Wraps one USB hub, opened by its device path, and uses hub IOCTLs to read the hub's own node
 * information and, for each downstream port, the connection info, configuration descriptor, string
 * descriptors, driver key and child hub path. Each operation calls OpenHandle, records whether it
 * opened the handle itself, and closes it in finally only in that case, so nested calls made while
 * a handle is open reuse it. Initialize must succeed before UsbDevices returns anything, because
 * PortCount comes from the hub information it stores. Child hubs found on ports get their path
 * from this hub through HubPath and GetHubPath.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Valdano.Utility;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;

namespace Valdano.Wireless.SDK.Ultrawideband.Usb
{
    /// <summary>
    /// A hub is itself a UsbDevice, so a child hub found on a port is built as a UsbHub and gets
    /// the same node info and parent link as any other device.
    /// </summary>
    internal class UsbHub : UsbDevice
    {
        #region Constants

        /// <summary>
        /// Hub ports are numbered from 1, and enumeration runs from this value through PortCount
        /// inclusive; with PortCount 4 it visits ports 1, 2, 3 and 4.
        /// </summary>
        private const int StartHubIndex = 1;

        #endregion Constants

        #region Fields

        /// <summary>
        /// Filled by Initialize; until that query succeeds it holds default zeros, so PortCount
        /// reads 0 and IsHubPowered reads false.
        /// </summary>
        private USB_HUB_INFORMATION _hubInfo;

        /// <summary>
        /// Count of hub handles open across every UsbHub instance, used only in the verbose log
        /// lines; it rises only after a valid open and falls only when a valid handle is closed.
        /// </summary>
        private static int HandlesOpen;

        /// <summary>
        /// IntPtr.Zero means no handle is open; CloseHandle and a failed open both set it back to
        /// zero, which is what GetDriverKey and GetHubPath test against.
        /// </summary>
        private IntPtr _hubHandle = IntPtr.Zero;

        /// <summary>
        /// Set once IOCTL_USB_GET_NODE_INFORMATION succeeds; it stops Initialize from querying
        /// again and stops OpenHandle from calling Initialize.
        /// </summary>
        private bool _hubInitialized;
        /// <summary>
        /// Path given to the path constructor; when it is empty, OpenHandle asks the parent hub for
        /// the path through HubPath instead.
        /// </summary>
        private String _hubPath = String.Empty;

        #endregion Fields

        /// <summary>
        /// Used for hubs found on a parent's port: no path is stored, so node info and the parent
        /// hub must be set before Initialize, or HubPath returns empty and the open fails.
        /// </summary>
        internal UsbHub()
        {
        }

        internal UsbHub(String hubPath)
        {
            _hubPath = hubPath;
            // Initialize runs at once; a path that cannot be opened is logged by OpenHandle and
            // leaves the hub uninitialized with PortCount 0.
            Initialize();
        }

        protected override void Dispose(bool isDisposing)
        {
            // When isDisposing is false the handle is left as it is and only the base class is
            // disposed.
            if (isDisposing)
            {
                CloseHandle();
            }

            base.Dispose(isDisposing);
        }

        /// <summary>
        /// Reads the hub's node information once and keeps its HubInformation part, then runs the
        /// base initialization. On an uninitialized hub, OpenHandle calls Initialize again on the
        /// new handle; that nested call finds the handle already open, so it neither reopens nor
        /// closes it, runs the query and sets _hubInitialized. The outer call then runs its own
        /// query on the same handle and closes it.
        /// </summary>
        internal override void Initialize()
        {
            USB_NODE_INFORMATION nodeInfo = new USB_NODE_INFORMATION();
            UInt32 length = 0;
            UInt32 scratchSize = 0;
            IntPtr buffer = IntPtr.Zero;
            bool isHandleOpenen = false;

            try
            {
                if (!_hubInitialized)
                {
                    // true only when this call opened the handle; false when it was already open
                    // or the open failed.
                    isHandleOpenen = OpenHandle();

                    if (Kernel32.IsHandleValid(_hubHandle))
                    {
                        // The node type is written into the buffer so the same memory serves as
                        // both the input and the output of the IOCTL.
                        nodeInfo.NodeType = Convert.ToInt32(USB_HUB_NODE.UsbHub);
                        length = Convert.ToUInt32(Marshal.SizeOf(nodeInfo));
                        buffer = Marshal.AllocHGlobal((int) length);

                        Marshal.StructureToPtr(nodeInfo, buffer, true);

                        if (
                            Kernel32.DeviceIoControl(
                                _hubHandle,
                                Convert.ToUInt32(UsbIoctls.IOCTL_USB_GET_NODE_INFORMATION),
                                buffer, // InBuffer
                                length, // InBufferSize
                                buffer, // OutBuffer
                                length, // OutBufferSize
                                out scratchSize,
                                IntPtr.Zero))
                        {
                            // The driver writes its reply over the input buffer, so reading the
                            // buffer back gives the hub's answer.
                            nodeInfo = (USB_NODE_INFORMATION)Marshal.PtrToStructure(buffer, typeof(USB_NODE_INFORMATION));

                            _hubInfo = nodeInfo.HubInformation;
                            _hubInitialized = true;
                        }
                        else
                        {
                            // On failure _hubInitialized stays false, so a later Initialize or
                            // OpenHandle retries the query.
                            Logging.Add(String.Format("UsbHub.InitializeHub: Failed: {0}:{1}",
                                Kernel32.GetLastErrorCode(), Kernel32.GetLastError()), MessageLevel.Error);
                        }
                    }
                }
            }
            finally
            {
                // Close only a handle this call opened; a handle that was already open belongs to
                // the caller that opened it.
                if (isHandleOpenen)
                {
                    CloseHandle();
                }

                // The buffer is freed here so a failed IOCTL or an exception does not leave the
                // unmanaged memory allocated.
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }

                buffer = IntPtr.Zero;
            }

            // Runs whether the hub query succeeded, failed or was skipped because the hub was
            // already initialized.
            base.Initialize();
        }

        /// <summary>
        /// This method is responsible for gathering information about the devices connected to the USB ports
        /// of the USB hub specified
        /// </summary>
        public List<UsbDevice> UsbDevices
        {
            get
            {
                // A new list and new device objects are built on every read of this property.
                List<UsbDevice> usbDevices = new List<UsbDevice>();
                UsbDevice usbDevice = null;
                bool isHandleOpenen = false;

                try
                {
                    // The handle stays open for the whole scan, so the per-port queries and each
                    // child's Initialize reuse it instead of reopening the hub.
                    isHandleOpenen = OpenHandle();

                    if (Kernel32.IsHandleValid(_hubHandle))
                    {
                        // PortCount is 0 until Initialize has succeeded, in which case the loop
                        // does not run and the list comes back empty.
                        for (UInt32 index = StartHubIndex; index <= PortCount; index++)
                        {
                            // A fresh structure per port so no data from the previous port carries
                            // over when a query fills only part of it.
                            USB_NODE_CONNECTION_INFORMATION_EX nodeInfoEx = new USB_NODE_CONNECTION_INFORMATION_EX();

                            //Submit the call to get the information about the port
                            if (UsbHelper.GetUsbNodeInfo(_hubHandle, index, ref nodeInfoEx))
                            {
                                // Ports whose query failed and ports with nothing connected are
                                // both left out of the list.
                                if (nodeInfoEx.IsConnected)
                                {
                                    // The IsHub flag from the port's connection info decides
                                    // whether the child can itself be enumerated.
                                    usbDevice = nodeInfoEx.IsHub ? new UsbHub() : new UsbDevice();

                                    usbDevice.SetNodeInfo(nodeInfoEx);
                                    // SetParentHub must come before Initialize: a child UsbHub
                                    // finds its own path through HubPath, which calls GetHubPath
                                    // on this hub while this hub's handle is still open.
                                    usbDevice.SetParentHub(this);
                                    usbDevice.Initialize();
                                    usbDevices.Add(usbDevice);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception ends the scan; the devices gathered up to that point are still
                    // returned.
                    Logging.Add(e);
                }
                finally
                {
                    if (isHandleOpenen)
                    {
                        CloseHandle();
                    }
                }

                return usbDevices;
            }
        }

        /// <summary>
        /// Reducing the counter and closing happen only for a valid handle; the field is reset to
        /// zero in every case so the next OpenHandle opens again.
        /// </summary>
        private void CloseHandle()
        {
            if (Kernel32.IsHandleValid(_hubHandle))
            {
                HandlesOpen--;
                Logging.Add(
                    String.Format("UsbHub.CloseHandle: Handle Closed: HandlesOpen: {0}", HandlesOpen.ToString()),
                    MessageLevel.Verbose);
                Kernel32.CloseHandle(_hubHandle);
            }

            _hubHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Opens the hub only when no valid handle is held. Returns true only when this call opened
        /// a new handle, which tells the caller it must close it; returns false when a handle was
        /// already open, when the path is empty or when the open fails.
        /// </summary>
        private bool OpenHandle()
        {
            try
            {
                if (!Kernel32.IsHandleValid(_hubHandle))
                {
                    String hubPath = String.Empty;

                    // The stored path wins; a hub built without one asks its parent for the path
                    // of the port it sits on.
                    if (!String.IsNullOrEmpty(_hubPath))
                    {
                        hubPath = _hubPath;
                    }
                    else
                    {
                        hubPath = HubPath;
                    }

                    Logging.Add(String.Format("UsbHub.OpenHandle: Hub Path: {0}", hubPath),
                        MessageLevel.Verbose);

                    // An empty path means neither a stored path nor a parent able to supply one;
                    // in that case only an error is logged.
                    if (!String.IsNullOrEmpty(hubPath))
                    {
                        // Opened for reading and writing, on an existing device only, with the
                        // overlapped flag.
                        _hubHandle = Kernel32.CreateFile(hubPath,
                            Convert.ToUInt32(FileRead.Read | FileRead.Write),
                            Convert.ToUInt32(FileShare.None), IntPtr.Zero,
                            Convert.ToUInt32(CreateDisposition.OpenExisting),
                            Convert.ToUInt32(FileFlags.Overlapped),
                            IntPtr.Zero);

                        if (Kernel32.IsHandleValid(_hubHandle))
                        {
                            HandlesOpen++;
                            Logging.Add(
                                String.Format("UsbHub.OpenHandle: Handle Opened: HandlesOpen: {0}",
                                    HandlesOpen.ToString()), MessageLevel.Verbose);

                            // Ensures the hub information is loaded the first time any operation
                            // opens the hub, whichever method triggered the open.
                            if (!_hubInitialized)
                            {
                                Initialize();
                            }

                            return true;
                        }

                        Logging.Add(
                            String.Format("UsbHub.OpenHandle: Failed to open Handle to hub - Error: {0}",
                                Kernel32.GetLastErrorCode()), MessageLevel.Error);

                        // Set back to zero so checks against IntPtr.Zero in GetDriverKey and
                        // GetHubPath treat the failed open as no handle.
                        _hubHandle = IntPtr.Zero;
                    }
                    else
                    {
                        Logging.Add("UsbHub.OpenHandle: Hub path was not valid!", MessageLevel.Error);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and end in a false return, so callers only see that no new
                // handle is owned.
                Logging.Add(e);
            }

            return false;
        }

        /// <summary>
        /// Reads the full configuration descriptor of the device on a port of this hub in two
        /// requests. The first asks only for the fixed-size descriptor to learn wTotalLength; the
        /// second asks for wTotalLength bytes, and the bytes after the request header are copied
        /// into usbDevice.ConfigurationDescriptor. Failures are logged and leave the property
        /// unchanged.
        /// </summary>
        public void GetConfigurationDescriptor(UsbDevice usbDevice)
        {
            int nBytes = 512;
            uint nBytesReturned = 0;
            USB_DESCRIPTOR_REQUEST request = new USB_DESCRIPTOR_REQUEST();
            IntPtr ptrRequest = IntPtr.Zero;
            USB_CONFIGURATION_DESCRIPTOR configDescriptor = new USB_CONFIGURATION_DESCRIPTOR();
            IntPtr ptrConfigDesc = IntPtr.Zero;
            bool isHandleOpen = false;
            uint portIndex = usbDevice.PortIndex;

            try
            {
                isHandleOpen = OpenHandle();

                if (Kernel32.IsHandleValid(_hubHandle))
                {
                    // The request header and the reply share one buffer: the header first, the
                    // descriptor right after it, so the output size is the sum of both.
                    nBytes = (Marshal.SizeOf(typeof(USB_CONFIGURATION_DESCRIPTOR)) +
                              Marshal.SizeOf(typeof(USB_DESCRIPTOR_REQUEST)));

                    request = new USB_DESCRIPTOR_REQUEST();

                    request.ConnectionIndex = portIndex;
                    // The high byte of wValue holds the descriptor type and the low byte the
                    // descriptor index, here 0 for the first configuration.
                    request.SetupPacket.wValue = Convert.ToUInt16(Convert.ToUInt16(UsbDescriptorType.Configuration) << 8);
                    // The first request asks for just the fixed configuration descriptor, which
                    // carries wTotalLength.
                    request.SetupPacket.wLength =
                        (ushort) (nBytes - Marshal.SizeOf(typeof(USB_DESCRIPTOR_REQUEST)));
                    request.SetupPacket.wIndex = 0;

                    // The starting buffer is 512 bytes; it is replaced by a larger one only when
                    // the full descriptor needs more.
                    int bufferSize = 512;

                    try
                    {
                        ptrRequest = Marshal.AllocHGlobal(bufferSize);

                        Marshal.StructureToPtr(request, ptrRequest, true);

                        // The descriptor data starts right after the request header in the shared
                        // buffer.
                        ptrConfigDesc = new IntPtr(ptrRequest.ToInt64() + Marshal.SizeOf(typeof(USB_DESCRIPTOR_REQUEST)));

                        // Success also requires exactly nBytes returned, so a short reply is
                        // handled as a failure.
                        if (Kernel32.SynchronousDeviceIoControl(_hubHandle,
                            Convert.ToUInt32(UsbIoctls.IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION),
                            ptrRequest,
                            Convert.ToUInt32(Marshal.SizeOf(typeof(USB_DESCRIPTOR_REQUEST))),
                            ptrRequest,
                            Convert.ToUInt32(nBytes),
                            out nBytesReturned)
                            && nBytesReturned == nBytes)
                        {
                            configDescriptor =
                                (USB_CONFIGURATION_DESCRIPTOR)
                                    Marshal.PtrToStructure(ptrConfigDesc, typeof(USB_CONFIGURATION_DESCRIPTOR));

                            // Total size for the second request, for example wTotalLength 600
                            // gives 600 plus the request header size, which is above 512 and so
                            // leads to a new buffer of exactly that size.
                            nBytes = configDescriptor.wTotalLength +
                                     Convert.ToInt32(Marshal.SizeOf(typeof(USB_DESCRIPTOR_REQUEST)));

                            // The second request asks for every byte of the configuration,
                            // including its interface and endpoint descriptors.
                            request.SetupPacket.wLength = configDescriptor.wTotalLength;

                            if (nBytes > bufferSize)
                            {
                                // The old buffer is freed before it is replaced, and ptrConfigDesc
                                // is recomputed because it pointed into the old memory.
                                Marshal.FreeHGlobal(ptrRequest);
                                ptrRequest = IntPtr.Zero;

                                bufferSize = nBytes;
                                ptrRequest = Marshal.AllocHGlobal(bufferSize);
                                ptrConfigDesc = new IntPtr(ptrRequest.ToInt64() + Marshal.SizeOf(typeof(USB_DESCRIPTOR_REQUEST)));
                            }

                            // Written again after any reallocation, since a new buffer holds no
                            // request yet and the old one still held the shorter wLength.
                            Marshal.StructureToPtr(request, ptrRequest, true);

                            if (Kernel32.SynchronousDeviceIoControl(_hubHandle,
                                Convert.ToUInt32(UsbIoctls.IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION),
                                ptrRequest,
                                Convert.ToUInt32(Marshal.SizeOf(typeof(USB_DESCRIPTOR_REQUEST))),
                                ptrRequest,
                                Convert.ToUInt32(nBytes),
                                out nBytesReturned) && nBytesReturned == nBytes)
                            {
                                // Only wTotalLength bytes are copied, leaving out the request
                                // header that precedes them in the buffer.
                                byte[] descriptorBytes = new byte[configDescriptor.wTotalLength];

                                Marshal.Copy(ptrConfigDesc, descriptorBytes, 0, descriptorBytes.Length);

                                usbDevice.ConfigurationDescriptor = descriptorBytes;
                            }
                            else
                            {
                                Logging.Add(
                                    String.Format(
                                        "UsbDevice.GetConfigurationDescriptor: IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION Failed: {0}",
                                        Kernel32.GetLastErrorCode()), MessageLevel.Error);
                            }
                        }
                        else
                        {
                            Logging.Add(
                                String.Format(
                                    "UsbDevice.GetConfigurationDescriptor: IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION Failed: {0}",
                                    Kernel32.GetLastErrorCode()), MessageLevel.Error);
                        }
                    }
                    finally
                    {
                        // Freed here so every path, including an early failure, releases whichever
                        // buffer is current at that moment.
                        if (ptrRequest != IntPtr.Zero)
                            Marshal.FreeHGlobal(ptrRequest);

                        ptrRequest = IntPtr.Zero;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
            finally
            {
                if (isHandleOpen)
                {
                    CloseHandle();
                }
            }
        }

        /// <summary>
        /// Reads the manufacturer, product and serial number strings of a device on a port of this
        /// hub, skipping any whose index in the device descriptor is 0, which means the device has
        /// no such string. Each string takes two requests: one for the 2-byte header to learn
        /// bLength, then one sized from it. One 512-byte buffer and one request structure are
        /// reused for all three strings.
        /// </summary>
        public void GetStringDescriptors(UsbDevice usbDev)
        {
            uint nBytesReturned = 0;
            USB_DESCRIPTOR_REQUEST request = new USB_DESCRIPTOR_REQUEST();
            USB_STRING_DESCRIPTOR stringDescr = new USB_STRING_DESCRIPTOR();
            IntPtr ptrRequest = IntPtr.Zero;
            IntPtr ptrStringDesc = IntPtr.Zero;
            bool isHandleOpen = false;

            try
            {
                isHandleOpen = OpenHandle();

                if (Kernel32.IsHandleValid(_hubHandle))
                {
                    ptrRequest = Marshal.AllocHGlobal(512);
                    // The string descriptor is read from just past the request header in the
                    // shared buffer.
                    ptrStringDesc = new IntPtr(ptrRequest.ToInt64() + Marshal.SizeOf(typeof(USB_DESCRIPTOR_REQUEST)));
                    
                    // Get Manufacturer's string
                    if (usbDev.NodeInfo.DeviceDescriptor.iManufacturer > 0)
                    {
                        // The request targets the device's port on this hub.
                        request.ConnectionIndex = usbDev.PortIndex;
                        // The descriptor type goes in the high byte and the string index in the
                        // low byte.
                        request.SetupPacket.wValue =
                            Convert.ToUInt16(
                                Convert.ToUInt16(UsbDescriptorType.String) << 8 |
                                usbDev.NodeInfo.DeviceDescriptor.iManufacturer);

                        // WinUsb_GetDescriptor function fails because of Microsoft bug. It fails if wLength parameter is set to 
                        // less than 2. The workaround is to first retrieve only two bytes by setting wLength to 2. 
                        // Convert the length to two bytes to get the length to retrieve the data.
                        request.SetupPacket.wLength = 2;

                        // wIndex carries the language of the wanted string, taken from the current
                        // culture's LCID.
                        request.SetupPacket.wIndex = Convert.ToUInt16(System.Globalization.CultureInfo.CurrentCulture.LCID);

                        Marshal.StructureToPtr(request, ptrRequest, true);

                        if (Kernel32.SynchronousDeviceIoControl(_hubHandle,
                            Convert.ToUInt32(UsbIoctls.IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION),
                            ptrRequest,
                            Convert.ToUInt32(Marshal.SizeOf(typeof(USB_DESCRIPTOR_REQUEST))),
                            ptrRequest,
                            Convert.ToUInt32(Marshal.SizeOf(typeof(USB_DESCRIPTOR_REQUEST)) +
                                             request.SetupPacket.wLength), out nBytesReturned))
                        {
                            // Only the 2-byte header is valid after this read, and its bLength
                            // gives the size of the whole string descriptor.
                            stringDescr = (USB_STRING_DESCRIPTOR)
                                          Marshal.PtrToStructure(ptrStringDesc,
                                              typeof(USB_STRING_DESCRIPTOR));

                            // Size for the second read: a bLength of 18 gives wLength 20 and an
                            // output size of the request header plus 20 bytes.
                            request.SetupPacket.wLength = Convert.ToUInt16(2 + stringDescr.bLength);

                            // Written again because the buffer still holds the request with
                            // wLength 2.
                            Marshal.StructureToPtr(request, ptrRequest, true);

                            if (Kernel32.SynchronousDeviceIoControl(_hubHandle,
                                Convert.ToUInt32(UsbIoctls.IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION),
                                ptrRequest,
                                Convert.ToUInt32(Marshal.SizeOf(typeof(USB_DESCRIPTOR_REQUEST))),
                                ptrRequest,
                                Convert.ToUInt32(Marshal.SizeOf(typeof(USB_DESCRIPTOR_REQUEST)) +
                                                 request.SetupPacket.wLength), out nBytesReturned))
                            {
                                stringDescr = (USB_STRING_DESCRIPTOR)Marshal.PtrToStructure(ptrStringDesc,
                                    typeof(USB_STRING_DESCRIPTOR));

                                // When this second read fails, no error is logged and Manufacturer
                                // keeps its earlier value.
                                usbDev.Manufacturer = stringDescr.bString;
                            }
                        }
                        else
                        {
                            Logging.Add(
                                String.Format("UsbDevice: IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION Failed: {0}",
                                    Kernel32.GetLastErrorCode()), MessageLevel.Error);
                        }
                    }

                    // Get Product's string
                    if (usbDev.NodeInfo.DeviceDescriptor.iProduct > 0)
                    {
                        // Same two-step read as the manufacturer string on the same buffer;
                        // ConnectionIndex and wValue are set again and wLength is set back to 2,
                        // because the previous string left it at its full length.
                        request.ConnectionIndex = usbDev.PortIndex;

                        request.SetupPacket.wValue =
                            Convert.ToUInt16(
                                Convert.ToUInt16(UsbDescriptorType.String) << 8 |
                                usbDev.NodeInfo.DeviceDescriptor.iProduct);

                        // WinUsb_GetDescriptor function fails because of Microsoft bug. It fails if wLength parameter is set to 
                        // less than 2. The workaround is to first retrieve only two bytes by setting wLength to 2. 
                        // Convert the length to two bytes to get the length to retrieve the data.
                        request.SetupPacket.wLength = 2;

                        request.SetupPacket.wIndex = Convert.ToUInt16(System.Globalization.CultureInfo.CurrentCulture.LCID);

                        Marshal.StructureToPtr(request, ptrRequest, true);

                        if (Kernel32.SynchronousDeviceIoControl(_hubHandle,
                            Convert.ToUInt32(UsbIoctls.IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION),
                            ptrRequest,
                            Convert.ToUInt32(Marshal.SizeOf(typeof(USB_DESCRIPTOR_REQUEST))),
                            ptrRequest,
                            Convert.ToUInt32(Marshal.SizeOf(typeof(USB_DESCRIPTOR_REQUEST)) +
                                             request.SetupPacket.wLength), out nBytesReturned))
                        {
                            stringDescr = (USB_STRING_DESCRIPTOR)
                                          Marshal.PtrToStructure(ptrStringDesc,
                                              typeof(USB_STRING_DESCRIPTOR));

                            // Full length of the product string descriptor, traced the same way as
                            // for the manufacturer string.
                            request.SetupPacket.wLength = Convert.ToUInt16(2 + stringDescr.bLength);

                            Marshal.StructureToPtr(request, ptrRequest, true);

                            if (Kernel32.SynchronousDeviceIoControl(_hubHandle,
                                Convert.ToUInt32(UsbIoctls.IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION),
                                ptrRequest,
                                Convert.ToUInt32(Marshal.SizeOf(typeof(USB_DESCRIPTOR_REQUEST))),
                                ptrRequest,
                                Convert.ToUInt32(Marshal.SizeOf(typeof(USB_DESCRIPTOR_REQUEST)) +
                                                 request.SetupPacket.wLength), out nBytesReturned))
                            {
                                stringDescr = (USB_STRING_DESCRIPTOR)Marshal.PtrToStructure(ptrStringDesc,
                                    typeof(USB_STRING_DESCRIPTOR));

                                // When this second read fails, no error is logged and Product
                                // keeps its earlier value.
                                usbDev.Product = stringDescr.bString;
                            }
                        }
                        else
                        {
                            Logging.Add(
                                String.Format("UsbDevice: IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION Failed: {0}",
                                    Kernel32.GetLastErrorCode()), MessageLevel.Error);
                        }
                    }

                    // Get SerialNumber's string
                    if (usbDev.NodeInfo.DeviceDescriptor.iSerialNumber > 0)
                    {
                        // Same two-step read again, for the serial number string, with wLength set
                        // back to 2 before the first request.
                        request.ConnectionIndex = usbDev.PortIndex;

                        request.SetupPacket.wValue =
                            Convert.ToUInt16(
                                Convert.ToUInt16(UsbDescriptorType.String) << 8 |
                                usbDev.NodeInfo.DeviceDescriptor.iSerialNumber);

                        // WinUsb_GetDescriptor function fails because of Microsoft bug. It fails if wLength parameter is set to 
                        // less than 2. The workaround is to first retrieve only two bytes by setting wLength to 2. 
                        // Convert the length to two bytes to get the length to retrieve the data.
                        request.SetupPacket.wLength = 2;

                        request.SetupPacket.wIndex = Convert.ToUInt16(System.Globalization.CultureInfo.CurrentCulture.LCID);

                        Marshal.StructureToPtr(request, ptrRequest, true);

                        if (Kernel32.SynchronousDeviceIoControl(_hubHandle,
                            Convert.ToUInt32(UsbIoctls.IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION),
                            ptrRequest,
                            Convert.ToUInt32(Marshal.SizeOf(typeof(USB_DESCRIPTOR_REQUEST))),
                            ptrRequest,
                            Convert.ToUInt32(Marshal.SizeOf(typeof(USB_DESCRIPTOR_REQUEST)) +
                                             request.SetupPacket.wLength), out nBytesReturned))
                        {
                            stringDescr = (USB_STRING_DESCRIPTOR)
                                          Marshal.PtrToStructure(ptrStringDesc,
                                              typeof(USB_STRING_DESCRIPTOR));

                            request.SetupPacket.wLength = Convert.ToUInt16(2 + stringDescr.bLength);

                            Marshal.StructureToPtr(request, ptrRequest, true);

                            if (Kernel32.SynchronousDeviceIoControl(_hubHandle,
                                Convert.ToUInt32(UsbIoctls.IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION),
                                ptrRequest,
                                Convert.ToUInt32(Marshal.SizeOf(typeof(USB_DESCRIPTOR_REQUEST))),
                                ptrRequest,
                                Convert.ToUInt32(Marshal.SizeOf(typeof(USB_DESCRIPTOR_REQUEST)) +
                                                 request.SetupPacket.wLength), out nBytesReturned))
                            {
                                stringDescr = (USB_STRING_DESCRIPTOR)Marshal.PtrToStructure(ptrStringDesc,
                                    typeof(USB_STRING_DESCRIPTOR));

                                // When this second read fails, no error is logged and SerialNumber
                                // keeps its earlier value.
                                usbDev.SerialNumber = stringDescr.bString;
                            }
                        }
                        else
                        {
                            Logging.Add(
                                string.Format("UsbDevice: IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION Failed: {0}",
                                    Kernel32.GetLastErrorCode()), MessageLevel.Error);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
            finally
            {
                // The handle is closed only when this call opened it; the shared buffer is freed
                // whatever the outcome.
                if (isHandleOpen)
                {
                    CloseHandle();
                }

                if (ptrRequest != IntPtr.Zero)
                    Marshal.FreeHGlobal(ptrRequest);

                ptrRequest = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Reads the driver key name of the device on the port given by its node info and stores it
        /// in usbDevice.DriverKey. The input and output share one buffer sized exactly to the
        /// structure; a failed IOCTL is logged and leaves DriverKey unchanged.
        /// </summary>
        public void GetDriverKey(UsbDevice usbDevice)
        {
            IntPtr ptrDrvName = IntPtr.Zero;
            USB_NODE_CONNECTION_DRIVERKEY_NAME keyName = new USB_NODE_CONNECTION_DRIVERKEY_NAME();
            // Both the input and the output size are this structure's size, so the name must fit
            // inside it.
            UInt32 dnSize = Convert.ToUInt32(Marshal.SizeOf(typeof(USB_NODE_CONNECTION_DRIVERKEY_NAME)));
            UInt32 nBytesReturned = 0;
            bool isHandleOpen = false;

            try
            {
                isHandleOpen = OpenHandle();

                // A failed open leaves _hubHandle at IntPtr.Zero, so this check skips the query
                // when the hub could not be opened.
                if (_hubHandle != IntPtr.Zero) // Only if it is still plugged in
                {
                    ptrDrvName = Marshal.AllocHGlobal(Convert.ToInt32(dnSize));

                    // The port number comes from the node info's ConnectionIndex, while the
                    // descriptor methods use PortIndex.
                    keyName.ConnectionIndex = (int)usbDevice.NodeInfo.ConnectionIndex;

                    Marshal.StructureToPtr(keyName, ptrDrvName, true); //Copy to preallocated unamanged mem

                    if (Kernel32.DeviceIoControl(_hubHandle,
                        Convert.ToUInt32(UsbIoctls.IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME), //IOCTL number
                        ptrDrvName, // InBuffer
                        dnSize, //Size of input buffer
                        ptrDrvName, // OutBuffer
                        dnSize, //Size of output buffer
                        out nBytesReturned, // # of bytes returned
                        IntPtr.Zero))
                    {
                        // The driver wrote its reply over the request in the same buffer.
                        keyName = (USB_NODE_CONNECTION_DRIVERKEY_NAME)Marshal.PtrToStructure(ptrDrvName, typeof(USB_NODE_CONNECTION_DRIVERKEY_NAME));

                        // Copy driver key to usb device
                        usbDevice.DriverKey = keyName.DriverKeyName;
                    }
                    else
                    {
                        Logging.Add(
                            string.Format("UsbDevice: IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME Failed: {0}",
                                Kernel32.GetLastErrorCode()), MessageLevel.Error);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
            finally
            {
                if (isHandleOpen)
                {
                    CloseHandle();
                }

                if (ptrDrvName != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrDrvName);
                }

                ptrDrvName = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Asks this hub for the symbolic name of whatever is connected on the given port and
        /// returns it as a device path; HubPath on a child hub calls this to find the path it
        /// opens. Returns an empty string when the hub cannot be opened, the query fails or an
        /// exception is caught.
        /// </summary>
        private string GetHubPath(uint portIndex)
        {
            String hubPath = String.Empty;

            UInt32 nBytesReturned = 0;
            USB_NODE_CONNECTION_NAME connectionName = new USB_NODE_CONNECTION_NAME();
            // The same buffer, sized to the structure, serves as both input and output.
            int nBytes = Marshal.SizeOf(typeof(USB_NODE_CONNECTION_NAME));
            IntPtr ptrNodeInfo = IntPtr.Zero;
            bool isHandleOpen = false;

            try
            {
                isHandleOpen = OpenHandle();

                if (_hubHandle != IntPtr.Zero)
                {
                    ptrNodeInfo = Marshal.AllocHGlobal(nBytes);

                    // Selects the port whose connection name is wanted.
                    connectionName.ConnectionIndex = portIndex;
                    Marshal.StructureToPtr(connectionName, ptrNodeInfo, true);

                    if (Kernel32.SynchronousDeviceIoControl(_hubHandle,
                        Convert.ToUInt32(UsbIoctls.IOCTL_USB_GET_NODE_CONNECTION_NAME),
                        ptrNodeInfo,
                        Convert.ToUInt32(nBytes),
                        ptrNodeInfo,
                        Convert.ToUInt32(nBytes),
                        out nBytesReturned))
                    {
                        connectionName = (USB_NODE_CONNECTION_NAME)
                            Marshal.PtrToStructure(ptrNodeInfo, typeof(USB_NODE_CONNECTION_NAME));

                        // Prefixing \\.\ gives a path that CreateFile can open, for example a
                        // NodeName of X becomes \\.\X.
                        hubPath = String.Format(@"\\.\{0}", connectionName.NodeName);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
            finally
            {
                if (isHandleOpen)
                {
                    CloseHandle();
                }

                if (ptrNodeInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrNodeInfo);
                }

                ptrNodeInfo = IntPtr.Zero;
            }

            // Still empty unless the query succeeded, and OpenHandle reports an empty path as not
            // valid.
            return hubPath;
        }

        #region Properties

        /// <summary>
        /// true when the bus-powered flag in the hub information is nonzero; false before
        /// Initialize has succeeded.
        /// </summary>
        public Boolean IsHubPowered
        {
            get
            {
                if (_hubInfo.HubIsBusPowered != 0)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Port count from the hub descriptor; 0 until Initialize has succeeded, which makes
        /// UsbDevices return an empty list.
        /// </summary>
        public byte PortCount
        {
            get
            {
                return _hubInfo.HubDescriptor.bNumberOfPorts;
            }
        }

        private IntPtr HubHandle
        {
            get
            {
                return _hubHandle;
            }
        }

        /// <summary>
        /// Reports whether the node-information query has succeeded at least once.
        /// </summary>
        internal bool HubInitialized
        {
            get
            {
                return _hubInitialized;
            }
        }

        /// <summary>
        /// Path of this hub as reported by its parent for the port it sits on; empty for a hub with
        /// no parent, whose path must come from the path constructor.
        /// </summary>
        public String HubPath
        {
            get 
            {
                if (ParentHub != null)
                {
                    // The parent opens its own handle only when it has none, so during the
                    // parent's enumeration this reuses the parent's open handle.
                    return ParentHub.GetHubPath(PortIndex);
                }

                return String.Empty;
            }
        }

        #endregion Properties
    }
}
