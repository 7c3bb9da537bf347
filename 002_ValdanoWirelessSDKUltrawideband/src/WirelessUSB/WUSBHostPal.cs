using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.Core;
using Valdano.Utility;

namespace Valdano.Wireless.SDK.Ultrawideband.WirelessUSB
{
    internal struct WUSB_PREPAIR_CDID_LIST_ENTRY
    {
        public WusbRadioId cdid;
        public WusbRadioId ck;
    }

    /// <summary>
    /// Fixed 16-entry inline array so the struct marshals to a fixed size; entries at or beyond
    /// listCount hold no meaning and must not be read.
    /// </summary>
    internal struct WUSB_PREPAIR_CDID_LIST
    {
        public byte valid; /**< Valid flag if the list is valid */
        /// <summary>
        /// UIntPtr makes this field pointer-sized, so the struct layout differs between 32-bit and
        /// 64-bit processes.
        /// </summary>
        public UIntPtr listCount; /**< Number of pre-paired device in the radio controller. It can be 0 */
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public WUSB_PREPAIR_CDID_LIST_ENTRY[] entries; /**< List of pre-paired device. Valid if <i>listCount</i> is greater than zero and <i>valid</i> is true. */
    }

    internal struct WUSB_SET_PREPAIRED_CDID_CK_EERPROM
    {
        public WusbRadioId cdid;  /**< CDID field of the #WUSB_SET_PREPAIRED_CDID_CK */
        public WusbRadioId ck;    /**< CK field of the #WUSB_SET_PREPAIRED_CDID_CK */
    }

    /// <summary>
    /// Codes are non-contiguous: the even spacing and the separate 0x21000 range must match the
    /// driver's values exactly, so never renumber.
    /// </summary>
    internal enum WusbPalMonitorEventCode : uint
    {
        WUSB_HOST_PAL_EVENT_TYPE_DEVICE_INFORMATION_REQUEST                  = 0x1000, /**< Device contextual information request event code */
        WUSB_HOST_PAL_EVENT_TYPE_NUMERIC_ASSOCIATION_REQUEST                 = 0x1002, /**< Numeric association request event code */
        WUSB_HOST_PAL_EVENT_TYPE_NUMERIC_ASSOCIATION_RESULT                  = 0x1004, /**< Numeric association result event code */
        WUSB_HOST_PAL_EVENT_TYPE_DEVICE_CONNECTION_STATUS                    = 0x1006, /**< Device connection status event code */
        WUSB_HOST_PAL_EVENT_TYPE_DWA_REPORT_ERROR_STATUS                     = 0x1008, /**< DWA Report Error Status event code */
        WUSB_HOST_PAL_EVENT_TYPE_NUMERIC_ASSOCIATION_PIN_REQUEST             = 0x21000, /**< Numeric association pin request event */
        WUSB_HOST_PAL_EVENT_TYPE_NUMERIC_ASSOCIATION_PIN_RESULT              = 0x21002, /**< Numeric association result event */
    };

    /// <summary>
    /// Field order must mirror the driver's event buffer, with EventHeader first; the nested enum
    /// adds no field.
    /// </summary>
    internal struct WUSBHostPALEventDeviceInformationRequestEvent_t
    {
        public PALEventDataHeader_t EventHeader;
        /// <summary>
        /// NewDevice is 1 and ExistingDevice is 0, so test with equality rather than
        /// HasFlag(ExistingDevice), which is always true.
        /// </summary>
        [Flags]
        public enum InformationRequestFlags : uint
        {
            ExistingDevice = 0,
            NewDevice = 1,
        }
        public InformationRequestFlags ConnectionFlags;
        public uint DeviceAddress;
        public WusbRadioId CDID;
    }

    /// <summary>
    /// The PIN length bounds come from the device; a PIN outside MinimumPINLength..MaximumPINLength
    /// should not be sent back.
    /// </summary>
    internal struct WUSBHostPALEventNumericAssociationPINRequestEvent_t
    {
        public PALEventDataHeader_t EventHeader;
        internal enum PinRequestStatus : uint
        {
            WUSB_HOST_PAL_EVENT_NUMERIC_ASSOCIATION_PIN_REQUEST_STATUS_SUCCESS = 0,
            WUSB_HOST_PAL_EVENT_NUMERIC_ASSOCIATION_PIN_REQUEST_STATUS_FAILURE = 1,
        }
        public PinRequestStatus Status;
        public uint DeviceAddress;
        public WusbRadioId CDID;
        public uint MinimumPINLength;
        public uint MaximumPINLength;
    }

    /// <summary>
    /// CK and DeviceMacAddress only carry data when Status is success.
    /// </summary>
    internal struct WUSBHostPALEventNumericAssociationPINResultEvent_t
    {
        public PALEventDataHeader_t EventHeader;
        internal enum ResultEventStatus : uint
        {
            WUSB_HOST_PAL_EVENT_NUMERIC_ASSOCIATION_PIN_RESULT_STATUS_SUCCESS = 0,
            WUSB_HOST_PAL_EVENT_NUMERIC_ASSOCIATION_PIN_RESULT_STATUS_FAILURE = 1,
        }
        public ResultEventStatus Status;
        public uint DeviceAddress;
        public WusbRadioId CDID;
        public WusbRadioId CK;
        public MacAddress DeviceMacAddress;
    }

    internal struct WUSBHostPALQueryExtraDeviceInformation_t
    {
        public uint DeviceAddress;
        public uint Reserved;
    }

    internal struct WUSBHostPALQueryNumberConnectedDevicesData_t
    {
        public uint NumberConnectedDevices;
    }

    /// <summary>
    /// The address list holds at most 16 entries; TotalNumberConnectedDevices can exceed
    /// DevicesAddressListCount, and only the first DevicesAddressListCount entries are filled.
    /// </summary>
    internal struct WUSBHostPALQueryConnectedDeviceList_t
    {
        public uint TotalNumberConnectedDevices;
        public uint DevicesAddressListCount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public uint[] DevicesAddressList;
    }
}
