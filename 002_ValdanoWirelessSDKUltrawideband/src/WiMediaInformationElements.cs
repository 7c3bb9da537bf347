using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Valdano.Utility.WindowsAPI;
using Valdano.Wireless.Core;

namespace Valdano.Wireless.SDK.Ultrawideband
{
    /// <summary>
    /// The fixed start of a beacon's payload: the beaconing device's address, its beacon slot and
    /// its device control byte. The information elements follow it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct MAC_BeaconParameters_t
    {
        public MacAddress DeviceIdentifier;
        public byte BeaconSlotNumber;
        public byte DeviceControl;

        public static readonly int SizeOf = Marshal.SizeOf(typeof(MAC_BeaconParameters_t));
    }

    /// <summary>
    /// The two bytes that start every information element: its id and the length of what follows.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct WIMEDIA_IE_HEADER
    {
        /// <summary>
        /// Element ids of the WiMedia MAC.
        /// </summary>
        public enum WiMediaElementId : byte
        {
            WIMEDIA_IE_BEACON_PERIOD_OCCUPANCY = 0,
            WIMEDIA_IE_DISTRIBUTED_RESERVATION_PROTOCOL = 9,
            WIMEDIA_IE_IDENTIFICATION = 10,
            WIMEDIA_IE_APPLICATION_SPECIFIC_IE = 255,
        }

        public WiMediaElementId bElementID;
        public byte bLength;

        public static readonly int SizeOf = Marshal.SizeOf(typeof(WIMEDIA_IE_HEADER));

        public WIMEDIA_IE_HEADER(byte[] data, int offset)
        {
            bElementID = (WiMediaElementId)data[offset];
            bLength = data[offset + 1];
        }
    }

    /// <summary>
    /// The specifier that starts an application-specific IE and names the vendor it belongs to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct WimediaAsieVendorSpecifier
    {
        public ushort SpecifierId;

        public static readonly int SizeOf = Marshal.SizeOf(typeof(WimediaAsieVendorSpecifier));
    }

    /// <summary>
    /// The header of one vendor element inside an application-specific IE: its id and the length
    /// of its data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct WimediaAsieHeader
    {
        public byte ASIE_ID;
        public byte ASIE_Length;

        public static readonly int SizeOf = Marshal.SizeOf(typeof(WimediaAsieHeader));

        public WimediaAsieHeader(byte[] data, int offset)
        {
            ASIE_ID = data[offset];
            ASIE_Length = data[offset + 1];
        }
    }

    /// <summary>
    /// A DRP IE: the reservation control, the target or owner address and the zone and MAS
    /// bitmaps of each allocation.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct WIMEDIA_DRP_IE
    {
        /// <summary>
        /// The largest IE (255 bytes) holds 62 allocations after its 4 control bytes.
        /// </summary>
        public const int MaximumDrpAllocations = 62;

        /// <summary>
        /// Bit 10 of the DRP control field marks the reservation owner.
        /// </summary>
        private const ushort DrpControlOwner = 0x0400;

        public WIMEDIA_IE_HEADER.WiMediaElementId bElementID;
        public byte bLength;
        public ushort DrpControl;
        public ushort TargetOwnerDevAddr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaximumDrpAllocations)]
        public WIMEDIA_DRP_IE_ALLOCATION[] DrpAllocations;

        public bool IsOwner
        {
            get { return (DrpControl & DrpControlOwner) != 0; }
        }

        public int NumberOfDrpAllocations
        {
            get { return bLength < 4 ? 0 : (bLength - 4) / Marshal.SizeOf(typeof(WIMEDIA_DRP_IE_ALLOCATION)); }
        }
    }

    /// <summary>
    /// The body of an identification IE: a list of device information fields, each a type byte,
    /// a length byte and its data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct Wimedia_Identification_IE
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
        public byte[] DeviceInformation;

        /// <summary>
        /// The fields within the first length bytes; a field that runs past them ends the list.
        /// </summary>
        public IEnumerable<WiMedia_DeviceIdentification> ParseIdentDataList(int length)
        {
            List<WiMedia_DeviceIdentification> fields = new List<WiMedia_DeviceIdentification>();
            int offset = 0;
            length = Math.Min(length, DeviceInformation == null ? 0 : DeviceInformation.Length);

            while (offset + 2 <= length)
            {
                int fieldLength = DeviceInformation[offset + 1];
                if (offset + 2 + fieldLength > length)
                {
                    break;
                }
                byte[] data = new byte[fieldLength];
                Buffer.BlockCopy(DeviceInformation, offset + 2, data, 0, fieldLength);
                fields.Add(new WiMedia_DeviceIdentification((WiMedia_DeviceIdentification.DeviceInfoTypeEnum)DeviceInformation[offset], data));
                offset += 2 + fieldLength;
            }
            return fields;
        }
    }

    /// <summary>
    /// One device information field of an identification IE.
    /// </summary>
    internal class WiMedia_DeviceIdentification
    {
        public enum DeviceInfoTypeEnum : byte
        {
            VendorId = 0x00,
            VendorType = 0x01,
            NameString = 0x02,
        }

        private DeviceInfoTypeEnum _deviceInfoType;
        private byte[] _data;

        public WiMedia_DeviceIdentification(DeviceInfoTypeEnum deviceInfoType, byte[] data)
        {
            _deviceInfoType = deviceInfoType;
            _data = data;
        }

        public DeviceInfoTypeEnum DeviceInfoType
        {
            get { return _deviceInfoType; }
        }

        /// <summary>
        /// The field's data as UTF-8 text.
        /// </summary>
        public string Name
        {
            get { return Encoding.UTF8.GetString(_data).TrimEnd('\0'); }
        }
    }

    /// <summary>
    /// The Wireless USB capabilities element of a device's application-specific IE: one byte of
    /// flags after the element header.
    /// </summary>
    internal class ASIECapabilities_IE
    {
        private const byte LongPinAssociation = 0x01;
        private const byte HostConnect = 0x02;
        private const byte AutoAssociation = 0x04;
        private const byte RemoteBootSelect = 0x08;

        private byte _capabilities;

        /// <summary>
        /// Reads the element whose header starts at offset.
        /// </summary>
        public ASIECapabilities_IE(byte[] data, int offset)
        {
            WimediaAsieHeader header = new WimediaAsieHeader(data, offset);
            if (header.ASIE_Length > 0 && offset + WimediaAsieHeader.SizeOf < data.Length)
            {
                _capabilities = data[offset + WimediaAsieHeader.SizeOf];
            }
        }

        public bool SupportsLongPinAssociation
        {
            get { return (_capabilities & LongPinAssociation) != 0; }
        }

        public bool SupportsHostConnect
        {
            get { return (_capabilities & HostConnect) != 0; }
        }

        public bool SupportsAutoAssociation
        {
            get { return (_capabilities & AutoAssociation) != 0; }
        }

        public bool SupportsRemoteBootSelect
        {
            get { return (_capabilities & RemoteBootSelect) != 0; }
        }
    }
}
