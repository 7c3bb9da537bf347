using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Valdano.Wireless.API.Ultrawideband;

namespace Valdano.Wireless.SDK.Ultrawideband.WirelessUSB.Cbaf
{
    /// <summary>
    /// One entry of CBAF_ASSOCIATION_INFORMATION: an association the cable device asks for and the
    /// size of the data that goes with it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct WUSB_CBAF_AssociationRequest_t
    {
        public byte RequestID;
        public byte Reserved;
        public AssociationTypeId AssociationTypeID;
        public AssociationSubTypeId AssociationSubTypeID;
        public uint AssociationTypeInfoSize;

        /// <summary>
        /// Only Wireless USB associations are handled.
        /// </summary>
        public bool IsRequestValid
        {
            get { return AssociationTypeID == AssociationTypeId.WUSB_ASSOCIATION_ATTRIBUTE_ASSOCIATION_TYPE_ID_WUSB; }
        }
    }

    /// <summary>
    /// The CDID attribute of a device's association request.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct CBAF_CDID_ATTRIBUTE
    {
        public AssociationAttributeId AttributeId;
        public ushort AttributeLength;
        public WusbRadioId CID;
    }

    /// <summary>
    /// The band groups attribute of a device's association request.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct CBAF_BAND_GROUPS_ATTRIBUTE
    {
        public AssociationAttributeId AttributeId;
        public ushort AttributeLength;
        public UwbBandGroups BandGroups;
    }

    /// <summary>
    /// The language attribute of a device's association request.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct CBAF_LANG_ID_ATTRIBUTE
    {
        public AssociationAttributeId AttributeId;
        public ushort AttributeLength;
        public ushort LangID;
    }

    /// <summary>
    /// The device friendly name attribute: NameLength bytes of UTF-8 text, at most 64.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct CBAF_FRIENDLY_NAME_ATTRIBUTE
    {
        public const int MaximumNameLength = 64;

        public AssociationAttributeId AttributeId;
        public ushort NameLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaximumNameLength)]
        public byte[] Name;

        public string FriendlyName
        {
            get
            {
                if (Name == null)
                {
                    return string.Empty;
                }
                return Encoding.UTF8.GetString(Name, 0, Math.Min((int)NameLength, Name.Length)).TrimEnd('\0');
            }
        }
    }

    /// <summary>
    /// The data of a device's Wireless USB association request: its CDID, band groups, language
    /// and friendly name. The name is variable, so a request is MinimumSize plus the name length.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct CBAF_DEVICE_INFORMATION
    {
        public CBAF_CDID_ATTRIBUTE CDID;
        public CBAF_BAND_GROUPS_ATTRIBUTE BandGroups;
        public CBAF_LANG_ID_ATTRIBUTE LangID;
        public CBAF_FRIENDLY_NAME_ATTRIBUTE DeviceFriendlyName;

        public static readonly int MinimumSize = Marshal.SizeOf(typeof(CBAF_DEVICE_INFORMATION)) - CBAF_FRIENDLY_NAME_ATTRIBUTE.MaximumNameLength;
    }

    /// <summary>
    /// The host information a cable device asks for first: the host's CHID, language and name.
    /// Bytes gives the attribute list with the UTF-8 name cut to 64 bytes.
    /// </summary>
    internal struct CBAF_HOST_INFORMATION
    {
        public WusbRadioId CHID;
        public string HostFriendlyName;
        public ushort LangID;

        public CBAF_HOST_INFORMATION(WusbRadioId chid, string hostFriendlyName, ushort langId)
        {
            CHID = chid;
            HostFriendlyName = hostFriendlyName;
            LangID = langId;
        }

        public byte[] Bytes
        {
            get
            {
                byte[] name = Encoding.UTF8.GetBytes(HostFriendlyName ?? string.Empty);
                int nameLength = Math.Min(name.Length, CBAF_FRIENDLY_NAME_ATTRIBUTE.MaximumNameLength);
                List<byte> bytes = new List<byte>();

                AddAttribute(bytes, AssociationAttributeId.WUSB_ASSOCIATION_ATTRIBUTE_ASSOCIATION_TYPE_ID_ID,
                    BitConverter.GetBytes((ushort)AssociationTypeId.WUSB_ASSOCIATION_ATTRIBUTE_ASSOCIATION_TYPE_ID_WUSB));
                AddAttribute(bytes, AssociationAttributeId.WUSB_ASSOCIATION_ATTRIBUTE_ASSOCIATION_SUB_TYPE_ID_ID,
                    BitConverter.GetBytes((ushort)AssociationSubTypeId.WUSB_ASSOCIATION_ATTRIBUTE_ASSOCIATION_SUB_TYPE_ID_RETRIEVE_HOST_INFO));
                AddAttribute(bytes, AssociationAttributeId.WUSB_ASSOCIATION_ATTRIBUTE_CHID_ID, CHID.Bytes);
                AddAttribute(bytes, AssociationAttributeId.WUSB_ASSOCIATION_ATTRIBUTE_LANG_ID_ID, BitConverter.GetBytes(LangID));

                byte[] nameBytes = new byte[nameLength];
                Buffer.BlockCopy(name, 0, nameBytes, 0, nameLength);
                AddAttribute(bytes, AssociationAttributeId.WUSB_ASSOCIATION_ATTRIBUTE_HOST_FRIENDLY_NAME_ID, nameBytes);
                return bytes.ToArray();
            }
        }

        /// <summary>
        /// Writes one association attribute: a 16-bit id, a 16-bit length and the value.
        /// </summary>
        private static void AddAttribute(List<byte> bytes, AssociationAttributeId id, byte[] value)
        {
            bytes.AddRange(BitConverter.GetBytes((ushort)id));
            bytes.AddRange(BitConverter.GetBytes((ushort)value.Length));
            bytes.AddRange(value);
        }
    }

    /// <summary>
    /// The host information addressed to one association of a device that has several.
    /// </summary>
    internal struct CBAF_SET_ASSOCIATION_RESPONSE
    {
        public ushort Index;
        public CBAF_HOST_INFORMATION Data;

        public byte[] Bytes
        {
            get
            {
                byte[] data = Data.Bytes;
                byte[] bytes = new byte[2 + data.Length];
                Buffer.BlockCopy(BitConverter.GetBytes(Index), 0, bytes, 0, 2);
                Buffer.BlockCopy(data, 0, bytes, 2, data.Length);
                return bytes;
            }
        }
    }

    /// <summary>
    /// The connection data that completes an association: the connection context (CHID, CDID and
    /// CK) and the band groups the device may use. Length is the size of the whole structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct CBAF_CC_DATA_FORMAT_SUCCESS
    {
        public AssociationAttributeId TypeIdAttribute;
        public ushort TypeIdLength;
        public AssociationTypeId TypeId;
        public AssociationAttributeId SubTypeIdAttribute;
        public ushort SubTypeIdLength;
        public AssociationSubTypeId SubTypeId;
        public AssociationAttributeId LengthAttribute;
        public ushort LengthLength;
        public uint Length;
        public AssociationAttributeId ConnectionContextAttribute;
        public ushort ConnectionContextLength;
        public WusbRadioId CHID;
        public WusbRadioId CDID;
        public WusbRadioId CK;
        public AssociationAttributeId BandGroupsAttribute;
        public ushort BandGroupsLength;
        public UwbBandGroups BandGroups;

        public CBAF_CC_DATA_FORMAT_SUCCESS(UwbBandGroups bandGroups, WusbRadioId cdid, WusbRadioId ck, WusbRadioId chid)
        {
            TypeIdAttribute = AssociationAttributeId.WUSB_ASSOCIATION_ATTRIBUTE_ASSOCIATION_TYPE_ID_ID;
            TypeIdLength = 2;
            TypeId = AssociationTypeId.WUSB_ASSOCIATION_ATTRIBUTE_ASSOCIATION_TYPE_ID_WUSB;
            SubTypeIdAttribute = AssociationAttributeId.WUSB_ASSOCIATION_ATTRIBUTE_ASSOCIATION_SUB_TYPE_ID_ID;
            SubTypeIdLength = 2;
            SubTypeId = AssociationSubTypeId.WUSB_ASSOCIATION_ATTRIBUTE_ASSOCIATION_SUB_TYPE_ID_ASSOCIATE_WUSB;
            LengthAttribute = AssociationAttributeId.WUSB_ASSOCIATION_ATTRIBUTE_LENGTH_ID;
            LengthLength = 4;
            Length = (uint)Marshal.SizeOf(typeof(CBAF_CC_DATA_FORMAT_SUCCESS));
            ConnectionContextAttribute = AssociationAttributeId.WUSB_ASSOCIATION_ATTRIBUTE_CONNECTION_CONTEXT_ID;
            ConnectionContextLength = (ushort)(3 * WusbRadioId.SizeOf);
            CHID = chid;
            CDID = cdid;
            CK = ck;
            BandGroupsAttribute = AssociationAttributeId.WUSB_ASSOCIATION_ATTRIBUTE_BAND_GROUPS_ID;
            BandGroupsLength = 2;
            BandGroups = bandGroups;
        }

        public WirelessUsbConnectionContext ConnectionContext
        {
            get
            {
                WirelessUsbConnectionContext cc = new WirelessUsbConnectionContext();
                cc.CHID = CHID;
                cc.CDID = CDID;
                cc.CK = CK;
                return cc;
            }
        }
    }

    /// <summary>
    /// Tells the device that the association failed, and why.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct CBAF_CC_DATA_FORMAT_FAILURE
    {
        public AssociationAttributeId TypeIdAttribute;
        public ushort TypeIdLength;
        public AssociationTypeId TypeId;
        public AssociationAttributeId SubTypeIdAttribute;
        public ushort SubTypeIdLength;
        public AssociationSubTypeId SubTypeId;
        public AssociationAttributeId LengthAttribute;
        public ushort LengthLength;
        public uint Length;
        public AssociationAttributeId StatusAttribute;
        public ushort StatusLength;
        public AssociationStatusResult Status;

        public CBAF_CC_DATA_FORMAT_FAILURE(AssociationStatusResult status)
        {
            TypeIdAttribute = AssociationAttributeId.WUSB_ASSOCIATION_ATTRIBUTE_ASSOCIATION_TYPE_ID_ID;
            TypeIdLength = 2;
            TypeId = AssociationTypeId.WUSB_ASSOCIATION_ATTRIBUTE_ASSOCIATION_TYPE_ID_WUSB;
            SubTypeIdAttribute = AssociationAttributeId.WUSB_ASSOCIATION_ATTRIBUTE_ASSOCIATION_SUB_TYPE_ID_ID;
            SubTypeIdLength = 2;
            SubTypeId = AssociationSubTypeId.WUSB_ASSOCIATION_ATTRIBUTE_ASSOCIATION_SUB_TYPE_ID_ASSOCIATE_WUSB;
            LengthAttribute = AssociationAttributeId.WUSB_ASSOCIATION_ATTRIBUTE_LENGTH_ID;
            LengthLength = 4;
            Length = (uint)Marshal.SizeOf(typeof(CBAF_CC_DATA_FORMAT_FAILURE));
            StatusAttribute = AssociationAttributeId.WUSB_ASSOCIATION_ATTRIBUTE_ASSOCIATION_STATUS_ID;
            StatusLength = 4;
            Status = status;
        }
    }
}
