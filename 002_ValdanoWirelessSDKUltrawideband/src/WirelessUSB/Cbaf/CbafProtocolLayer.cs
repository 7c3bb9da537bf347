/*
 * Defines the identifiers and byte-packed structures for CBAF association exchanges: ushort ids
 * for association types, subtypes and attributes, a uint status code, and structs for a count,
 * index-based get requests, association information, and success or failure results. Every struct
 * uses Pack = 1, so fields follow one another with no padding and each struct's marshalled size is
 * the plain sum of its field sizes.
 */
using System;
using System.Runtime.InteropServices;
using Valdano.Utility;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.Core;

namespace Valdano.Wireless.SDK.Ultrawideband.WirelessUSB.Cbaf
{
    public enum AssociationTypeId : ushort
    {
        WUSB_ASSOCIATION_ATTRIBUTE_ASSOCIATION_TYPE_ID_WUSB = 1,
    }

    public enum AssociationSubTypeId : ushort
    {
        WUSB_ASSOCIATION_ATTRIBUTE_ASSOCIATION_SUB_TYPE_ID_RETRIEVE_HOST_INFO = 0,
        WUSB_ASSOCIATION_ATTRIBUTE_ASSOCIATION_SUB_TYPE_ID_ASSOCIATE_WUSB = 1,
    }

    public enum AssociationAttributeId : ushort
    {
        WUSB_ASSOCIATION_ATTRIBUTE_ASSOCIATION_TYPE_ID_ID = 0,
        WUSB_ASSOCIATION_ATTRIBUTE_ASSOCIATION_SUB_TYPE_ID_ID = 1,
        WUSB_ASSOCIATION_ATTRIBUTE_LENGTH_ID = 2,
        WUSB_ASSOCIATION_ATTRIBUTE_ASSOCIATION_STATUS_ID = 4,
        WUSB_ASSOCIATION_ATTRIBUTE_LANG_ID_ID = 8,
        WUSB_ASSOCIATION_ATTRIBUTE_DEVICE_FRIENDLY_NAME_ID = 11,
        WUSB_ASSOCIATION_ATTRIBUTE_HOST_FRIENDLY_NAME_ID = 12,
        WUSB_ASSOCIATION_ATTRIBUTE_CHID_ID = 0x1000,
        WUSB_ASSOCIATION_ATTRIBUTE_CDID_ID = 0x1001,
        WUSB_ASSOCIATION_ATTRIBUTE_CONNECTION_CONTEXT_ID = 0x1002,
        WUSB_ASSOCIATION_ATTRIBUTE_BAND_GROUPS_ID = 0x1004,
    }

    internal enum AssociationStatusResult : uint
    {
        /// <summary>
        /// Zero is the success code; each nonzero value names a different failure kind.
        /// </summary>
        WUSB_CBAF_ASSOCIATION_STATUS_SUCCESS = 0x0000,
        WUSB_CBAF_ASSOCIATION_STATUS_UNSUCCESSFUL = 0x0001,
        WUSB_CBAF_ASSOCIATION_STATUS_MALFORMED_ASSOCIATION_REQUEST = 0x0002,
        WUSB_CBAF_ASSOCIATION_STATUS_ASSOCIATION_TYPE_NOT_SUPPORTED = 0x0003,
    }

    /// <summary>
    /// Marshals to exactly two bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CBAF_GET_NUMBER_OF_ASSOCIATIONS
    {
        public UInt16 Count;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct CBAF_GET_ASSOCIATION_INFORMATION
    {
        public UInt16 Index;
    }

    /// <summary>
    /// With Pack = 1 the header is 2 + 1 + 2 = 5 bytes, so RequestArray starts at byte offset 5 and
    /// is marshalled as exactly four entries, whatever NumAssociationRequests says.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct CBAF_ASSOCIATION_INFORMATION
    {
        //part of CBAF_ASSOCIATION_INFORMATION_HDR
        public UInt16 Length;
        public byte NumAssociationRequests;
        public UInt16 Flags;
        //end CBAF_ASSOCIATION_INFORMATION_HDR

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public WUSB_CBAF_AssociationRequest_t[] RequestArray;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct CBAF_GET_ASSOCIATION_REQUEST
    {
        public UInt16 Index;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct CBAF_SET_ASSOCIATION_SUCCESS
    {
        public UInt16 Index;
        /// <summary>
        /// Data starts at byte offset 2, right after the two-byte Index, since Pack = 1 adds no
        /// alignment padding.
        /// </summary>
        public CBAF_CC_DATA_FORMAT_SUCCESS Data;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct CBAF_SET_ASSOCIATION_FAILURE
    {
        public UInt16 Index;
        /// <summary>
        /// As in the success case, Data starts at byte offset 2.
        /// </summary>
        public CBAF_CC_DATA_FORMAT_FAILURE Data;
    }
}
