using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Valdano.Wireless.SDK.Ultrawideband.Flash
{
    #region Enums

    /// <summary>
    /// Where an image is written or which image boots next. The numbered slots are the three
    /// images of the boot manager table; the product names map onto them.
    /// </summary>
    enum T_E_BOOT_IMAGE_OPTION
    {
        INVALID = 0,
        BOOT_ONE,
        BOOT_TWO,
        BOOT_THREE,
        BOOT_WHCI,
        BOOT_DWA,
        BOOT_CBAF,
        BOOT_HWA,
        BOOT_RET,
        BOOT_DFU,
        BOOT_ADMIN,
        BOOT_ADMIN_THEN_ONE,
        BOOT_ADMIN_THEN_TWO,
        BOOT_ADMIN_THEN_THREE,
        BOOT_USB_ADMIN_OR_ONE,
        BOOT_USB_ADMIN_OR_TWO,
        BOOT_USB_ADMIN_OR_THREE,
    }

    /// <summary>
    /// The boot ROM of the radio chip, which decides the flash layout.
    /// </summary>
    enum T_E_BOOT_ROM_TYPE
    {
        NOT_SET = 0,
        BOOT_ROM_TYPE_UNKNOWN,
        BOOT_ROM_TYPE_AL5300,
        BOOT_ROM_TYPE_AL5301,
        BOOT_ROM_TYPE_AL5350,
    }

    /// <summary>
    /// The protocol a passthrough packet belongs to.
    /// </summary>
    enum T_E_IMP_PROTO : byte
    {
        PRO_Boot = 0x01,
    }

    /// <summary>
    /// Messages of the boot protocol; each request is answered by its confirmation.
    /// </summary>
    enum PC_Boot : byte
    {
        boot_down_start = 0x01,
        boot_run_req = 0x05,
        boot_write_flash_req = 0x10,
        boot_read_flash_req = 0x12,
        boot_read_flash_cfm = 0x13,
        boot_erase_flash_req = 0x14,
    }

    /// <summary>
    /// Commands of the MCU that holds the connection contexts.
    /// </summary>
    enum PC_Mcu : byte
    {
        mcu_version_req = 0x01,
        mcu_read_req = 0x02,
    }

    /// <summary>
    /// ELF section types.
    /// </summary>
    enum sh_type : uint
    {
        SHT_NULL = 0,
        SHT_PROGBITS = 1,
        SHT_SYMTAB = 2,
        SHT_STRTAB = 3,
        SHT_NOBITS = 8,
    }

    /// <summary>
    /// ELF section flags.
    /// </summary>
    [Flags]
    enum shf_type : uint
    {
        SHF_WRITE = 0x1,
        SHF_ALLOC = 0x2,
        SHF_EXECINSTR = 0x4,
    }

    #endregion

    #region Constants

    static class Elf
    {
        /// <summary>
        /// The first four bytes of an ELF file (0x7F 'E' 'L' 'F') read as a little-endian Int32.
        /// </summary>
        public const int ELF_MAGIC = 0x464C457F;
    }

    #endregion

    #region Passthrough packets

    /// <summary>
    /// Starts every passthrough packet: protocol, message, payload length and sequence number.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct T_S_IMP_HEADER
    {
        public T_E_IMP_PROTO protocolID;
        public PC_Boot messageID;
        public ushort dataLen;
        public byte seqNumber;
        public byte reserved_1;
        public ushort reserved_2;

        public static readonly int SizeOf = Marshal.SizeOf(typeof(T_S_IMP_HEADER));
    }

    #endregion

    #region Flash layout

    /// <summary>
    /// The header written in front of each firmware image. header_crc covers everything before
    /// its last 8 bytes (header_crc and rsvd2).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct firmware_image_header_t
    {
        public const int VersionSize = 32;

        public uint magic;
        public uint rev;
        public uint size;
        public uint crc;
        public ushort status;
        public ushort flags;
        public byte type;
        public byte sequence;
        public ushort rsvd;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = VersionSize)]
        public byte[] version;
        public uint header_crc;
        public uint rsvd2;

        /// <summary>
        /// The version bytes as ASCII text up to the first NUL; a longer text is cut to 31
        /// characters so the terminator fits.
        /// </summary>
        public string Version
        {
            get
            {
                if (version == null)
                {
                    return string.Empty;
                }
                int end = Array.IndexOf(version, (byte)0);
                return Encoding.ASCII.GetString(version, 0, end < 0 ? version.Length : end);
            }
            set
            {
                version = new byte[VersionSize];
                byte[] text = Encoding.ASCII.GetBytes(value ?? string.Empty);
                Buffer.BlockCopy(text, 0, version, 0, Math.Min(text.Length, VersionSize - 1));
            }
        }
    }

    /// <summary>
    /// Flash addresses of the three firmware images.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct fw_address_t
    {
        public uint first_image_address;
        public uint second_image_address;
        public uint third_image_address;
    }

    /// <summary>
    /// The boot manager table: its version, the image addresses and where the boot select word
    /// lives, followed by a CRC over everything before it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct boot_manager_table_t
    {
        public uint bm_table_version;
        public fw_address_t fw_address_struct;
        public uint image_selector_address;
        public uint crc;
    }

    /// <summary>
    /// The second version of the table keeps the first version's layout, CRC included, and adds
    /// reserved words after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct boot_manager_table_v2_t
    {
        public uint bm_table_version;
        public fw_address_t fw_address_struct;
        public uint image_selector_address;
        public uint crc;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public uint[] rsvd;
    }

    /// <summary>
    /// One block of the AL5300 ROM's allocation table; a type of 0xFFFFFFFF ends the table.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct rom_flash_block_5300_t
    {
        public uint type;
        public uint max_size;
        public uint offset;
    }

    /// <summary>
    /// The AL5300 ROM's table at address 0, recognised by its boot magic.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct rom_flash_block_allocation_table_5300_t
    {
        public uint magic;
        public uint rev;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public rom_flash_block_5300_t[] blocks;
    }

    /// <summary>
    /// The header of an image in the AL5300 ROM layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct rom_boot_image_header_5300_t
    {
        public uint magic;
        public uint rev;
        public uint size;
        public uint crc;
        public ushort status;
        public ushort flags;
        public byte type;
        public byte sequence;
        public ushort rsvd;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = firmware_image_header_t.VersionSize)]
        public byte[] version;
    }

    /// <summary>
    /// The AL5350 ROM's layout at address 0, recognised by its CRC over everything before crc.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct rom_flash_layout_5350_t
    {
        public uint magic;
        public uint rev;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public uint[] region_addresses;
        public uint crc;
    }

    #endregion

    #region Factory data

    /// <summary>
    /// The radio's MAC address, the factory data version and its channel map.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct mac_ch_map_data_t
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = FactoryData.MAC_ADDRESS_SIZE)]
        public byte[] wimedia_eui48;
        public FactoryDataVersion version;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] channel_map;
    }

    /// <summary>
    /// The first generation of USB ids: two vendor and product pairs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct gen_ids_t
    {
        public ushort primary_vid;
        public ushort primary_pid;
        public ushort secondary_vid;
        public ushort secondary_pid;
    }

    /// <summary>
    /// From factory data version 2 on: one vendor id and three product ids.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct gen_ids_v2_t
    {
        public ushort primary_vid;
        public ushort primary_pid;
        public ushort secondary_pid;
        public ushort third_pid;
    }

    /// <summary>
    /// The same eight bytes read in the form of the factory data's version.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    struct factory_vid_pids_t
    {
        [FieldOffset(0)]
        public gen_ids_t gen_ids;
        [FieldOffset(0)]
        public gen_ids_v2_t gen_ids_v2;
    }

    /// <summary>
    /// The factory data sector. The product name and serial number start with their length byte;
    /// crc32 covers everything before it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct factory_data_t
    {
        public mac_ch_map_data_t mac_ch_map_data;
        public factory_vid_pids_t factory_vid_pids;
        public uint mac_version;
        public byte rfic_version;
        public byte bb_verison;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = FactoryData.FACTORY_DATA_PRODUCT_STRING_LEN)]
        public byte[] product_name;
        public byte board_revision;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] rsvd1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = FactoryData.FACTORY_DATA_SERIAL_STRING_LEN)]
        public byte[] serial_number;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
        public byte[] rsvd2;
        public uint crc32;

        /// <summary>
        /// The product name without its length byte.
        /// </summary>
        public string ProductName
        {
            get
            {
                if (product_name == null || product_name.Length == 0)
                {
                    return string.Empty;
                }
                int length = Math.Min((int)product_name[0], product_name.Length - 1);
                return Encoding.ASCII.GetString(product_name, 1, length).TrimEnd('\0');
            }
        }
    }

    #endregion

    #region Calibration

    /// <summary>
    /// Settings of the baseband that are not calibration values, such as the band groups the
    /// board supports (one bit per band group).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct bbp_non_cal_variables
    {
        public uint u32Key1;
        public uint u32Key2;
        public uint u32Version;
        public byte u8SupportedBgMask;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] u8Reserved;
    }

    /// <summary>
    /// Calibration that holds for every band group: the packed RFIC DC compensation.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct bbp_non_bandgroup_specific_cals
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = CalibrationData.RFIC_DC_COMP_MAX_PACKED_BYTES)]
        public byte[] u8RficDcCompPacked;
    }

    /// <summary>
    /// Calibration of one band group: the packed transmit power words of its bands.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct bbp_bandgroup_specific_cals
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = CalibrationData.BBP_NUM_BANDS_IN_BG * CalibrationData.BBP_NUM_WORDS_PACKED_TPC)]
        public uint[] u32PackedTpc;
    }

    /// <summary>
    /// The start of the calibration sector; one band group block per supported band group
    /// follows z_non_bg_specific_cals, the first of them in z_bg_specific_cals.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct bbp_flash_vars_t
    {
        public bbp_non_cal_variables z_non_cal_vars;
        public bbp_non_bandgroup_specific_cals z_non_bg_specific_cals;
        public bbp_bandgroup_specific_cals z_bg_specific_cals;
    }

    /// <summary>
    /// What follows the band group blocks: the date of the calibration.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct bbp_flash_vars_end_t
    {
        public CalDateStampVals_t zCalibrationDate;
    }

    #endregion

    #region Radio controller flash

    /// <summary>
    /// Placed in front of each segment written with IOCTL_URC_WRITE_FLASH_UPDATE.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct WriteFlashInformation
    {
        public ushort Length;
        public uint Offset;

        public static readonly int SizeOf = Marshal.SizeOf(typeof(WriteFlashInformation));
    }

    /// <summary>
    /// The answer to IOCTL_URC_GET_FLASH_INFORMATION: the chip, the boot selection and the
    /// version of the running firmware.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct QueryFlashInformation
    {
        public uint chip_id;
        public BootSelectType BootSelect;
        public VALDANO_FIRMWARE_VERSION AlVersion;
    }

    #endregion
}
