 using System;
 using System.Linq;
 using System.Runtime.InteropServices;
 namespace Valdano.Wireless.SDK.Ultrawideband.Flash
 {
     using API.Ultrawideband;
     using Valdano.ElfToAlf;
     #region ENUMS
     /// <summary>
     /// This enum describes the minihost and the device mode
     /// </summary>
     enum ModeAttrib
     {
         /// <summary>
         /// Device mode
         /// </summary>
         modeDevice,
         /// <summary>
         /// Minihost mode
         /// </summary>
         modeMiniHost,
         /// <summary>
         /// attribute maximum value to use for checking range
         /// </summary>
         modeAttribMax,
         /// <summary>
         /// No change in mode for long push boot
         /// </summary>
         modeNoChange
     }
     /// <summary>
     /// Possible bottom select settings.
     /// </summary>
     enum BootSelectType : byte
     {
         /// <summary>
         /// Boot from firmware image.
         /// </summary>
         BOOT_SELECT_FW = 0x00,
         /// <summary>
         /// Boot from the backup firmware image.
         /// </summary>
         BOOT_SELECT_FW_2 = 0x01,
         /// <summary>
         /// Boot from adminbooter.
         /// </summary>
         BOOT_SELECT_ADMIN = 0xFD,
         /// <summary>
         /// Boot from bootrom.
         /// </summary>
         BOOT_SELECT_DFU = 0xFE,
         /// <summary>
         /// Return to the normal boot selection.
         /// </summary>
         BOOT_SELECT_RET = 0xFF,
         /// <summary>
         /// Decimal 16 to 18 fall between 0x01 and 0xF0, so they do not clash with the hex boot
         /// codes.
         /// </summary>
         BOOT_CF_SDIO_FW_OR_USB_ADMIN = 16,
         BOOT_CF_SDIO_FW_2_OR_USB_ADMIN = 17,
         BOOT_CF_SDIO_FW_3_OR_USB_ADMIN = 18,
         /// <summary>
         /// Values 0xF0 to 0xF2 appear to pair with FW, FW_2 and FW_3, with ADMIN_ONCE in their
         /// names.
         /// </summary>
         BOOT_SELECT_FW_ADMIN_ONCE = 0xF0,
         /// <summary>
         /// Boot from the backup firmware image.
         /// </summary>
         BOOT_SELECT_FW_2_ADMIN_ONCE = 0xF1,
         BOOT_SELECT_FW_3_ADMIN_ONCE = 0xF2,
     };
     /// <summary>
     /// Possible failure causes.
     /// </summary>
     enum CauseCodes : byte
     {
         CauseSuccess = 0,
         CauseInvalidParm = 1,
         CauseUnexpValue = 2,
         CauseInvalidClass = 3,
         CauseInvalidAttrib = 4,
         CauseReadOnlyAttrib = 5,
         CauseInvalidAction = 6,
         CauseUnexpAction = 7,
         CauseTimeOutOccurred = 8,
         CauseActionFailed = 9,
         CauseCrcFailed = 10,
         CauseChksumFailed = 11,
         CauseMemoryUnavail = 12,
         CauseInvalidEndpoint = 13,
         CauseDrpResvUnavail = 14,
         /// <summary>
         /// ResultInProgress is not a failure, so treat it separately from the Cause values when
         /// checking results.
         /// </summary>
         ResultInProgress = 15
     };
     #endregion
     #region structs
     /// <summary>
     /// There is no Pack attribute, so the layout after the SByte and byte fields depends on
     /// default alignment and must match the firmware structure.
     /// </summary>
     struct BBP_vars_t
     {
         public UInt32 u32NumRficBytes;
         public UInt32 u32CurrentBandGroup;
         public UInt32 bFlashInitialized;
         public bbp_non_cal_variables z_non_cal_vars; /* BBP struct containing non cal 6050 specific variables */
         public bbp_non_bandgroup_specific_cals z_non_bg_specific_cals;
         /// <summary>
         /// There are six per-band-group calibration blocks; the marshaller always copies all six.
         /// </summary>
         [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
         public bbp_bandgroup_specific_cals[] z_bg_specific_cals;
         public SByte i8LastCalibrationTemp;
         public byte u8MaxGainTableIndex;
     };
     unsafe struct DC_Scah_Error_Ind
     {
         public byte event_context;
         public CauseCodes result;
         public UInt16 ext_1;
     }
     unsafe struct DC_Boot_Erase_Flash_Cfm
     {
         public byte event_context;
         public CauseCodes cause;
         public UInt16 reserved_1;
     }
     unsafe struct DC_Boot_Read_Cfm
     {
         public byte event_context;
         public CauseCodes cause;
         public UInt16 reserved_1;
         public uint size;
     }
     unsafe struct DC_Boot_Reset_Ind
     {
         public byte event_context;
         public CauseCodes cause;
         public byte level;
         public byte reserved_1;
     }
     unsafe struct DC_Boot_Run_Cfm
     {
         public byte event_context;
         public CauseCodes cause;
         public UInt16 reserved_1;
     }
     unsafe struct DC_Boot_Write_Flash_Cfm
     {
         public byte event_context;
         public CauseCodes cause;
         public UInt16 reserved_1;
     }
     /// <summary>
     /// Pack 1 with a 60-byte payload; a read returns at most 60 bytes.
     /// </summary>
     [StructLayout(LayoutKind.Sequential, Pack = 1)]
     unsafe struct DC_Mcu_Read_Cfm
     {
         [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
         public byte[] data;                         /* data copied from MCU */
     };
     /// <summary>
     /// The size must not exceed the 60-byte read buffer, and offset is the 16-bit address of the
     /// MCU region.
     /// </summary>
     [StructLayout(LayoutKind.Sequential, Pack = 1)]
     unsafe struct DC_Mcu_Read_Req
     {
         public PC_Mcu command;
         public byte size;
         public UInt16 offset;
     };
     /* structure to hold the MCU version and a image identifier */
     [StructLayout(LayoutKind.Sequential, Pack = 1)]
     unsafe struct DC_Mcu_Version_Cfm
     {
         public UInt16 image_offset;             /* indicates the image offset */
         public byte pad;
         public byte version_len;      /* version length, including ending '\0' */
         [MarshalAs(UnmanagedType.ByValArray, SizeConst = 62)]
         public byte[] version;                                /* ascii string version */
     };
     /// <summary>
     /// The pad bytes widen the command to a 4-byte request.
     /// </summary>
     [StructLayout(LayoutKind.Sequential, Pack = 1)]
     unsafe struct DC_Mcu_Version_Req
     {
         public PC_Mcu command;                     /* command issued to the MCU */
         public byte pad1;
         public byte pad2;
         public byte pad3;
     };
     [StructLayout(LayoutKind.Sequential, Pack = 1)]
     unsafe struct DC_Mcu_Write_Cfm
     {
         public UInt16 checksum;                    /* write checksum */
         public byte pad1;
         public byte pad2;
     };
     /// <summary>
     /// The 4-byte header and 60 data bytes make a 64-byte request; size must be 60 or less.
     /// </summary>
     [StructLayout(LayoutKind.Sequential, Pack = 1)]
     unsafe struct DC_Mcu_Write_Req
     {
         public PC_Mcu command;                       /* command issued to the MCU */
         public byte size;                            /* data count */
         public UInt16 offset;                    /* write data offset */
         [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
         public byte[] data;                                  /* write data */
     };
     #endregion
     #region Constants
     static class FactoryData
     {
         /// <summary>
         /// this represents the location of the factory data
         /// </summary>
         public const int FACTORY_DATA_SECTOR = 126;
         /// <summary>
         /// Factory data location(same as sector 126) in numeric form
         /// </summary>
         public const uint FACTORY_DATA_SECTOR_ADDRESS = 0x0007E000;
         /// <summary>
         /// This should match a member of FactoryDataVersion, here Version2.
         /// </summary>
         public const int CURRENT_FACTORY_DATA_VER = 2;
         public const int MAC_ADDRESS_SIZE = 6;
         /// <summary>
         /// this is to be used by applications, the applications need to strip off the lenght byte at the pregan of this product string
         /// </summary>
         public const int FACTORY_DATA_PRODUCT_STRING_LEN = 26;
         /// <summary>
         /// this is to be used by applications, the applications need to strip off the lenght byte at the pregan of this serial string
         /// </summary>
         public const int FACTORY_DATA_SERIAL_STRING_LEN = 26;
     }
     #endregion
     #region Interfaces
     /// <summary>
     /// this interface defines how the device for the devices with passthrough support
     /// </summary>
     interface IFlashable
     {
         /// <summary>
         /// this must be called and populated before the download functions are called
         /// </summary>
         /// <remarks>
         /// if this value is false, then the FirmwareHeader and the FirmwareFactoryData will not be valid
         /// </remarks>
         factory_data_t FirmwareFactoryData { get; }
         /// <summary>
         /// Valid only when FirmwareInfoPopulated is true.
         /// </summary>
         firmware_image_header_t FirmwareHeader { get; }
         T_E_BOOT_ROM_TYPE RomType { get; }
         bool FirmwareInfoPopulated { get; }
         bool useNewIMP { get; set; }
         bool useRawMode { get; set; }
         bool PassThroughEnabled { get; }
         bool PauseRequiredAfterFlashCompleted { get; }
         bool RequiresBootSelect { get; }
         bool OpenPassthroughMode();
         bool ClosePassthroughMode();
         bool PassthroughWrite(byte[] data, int length);
         /// <summary>
         /// The buffer is passed by ref, so the implementation may replace the caller's array.
         /// </summary>
         bool PassthroughRead(ref byte[] data, int length);
         void OnFirmwareUpdateComplete(bool wasSuccessful);
         void OnBeforeFirmwareUpdateStart();
     }
     #endregion
     #region ELF Structs
     /// <summary>
     /// The 16 identity bytes are followed by the ELF32 header fields in order; there is no Pack
     /// attribute, but every field already falls on its natural alignment, so the total is 52
     /// bytes.
     /// </summary>
     struct Elf32_Ehdr
     {
         public const int EI_NIDENT = 16;
         [MarshalAs(UnmanagedType.ByValArray, SizeConst = EI_NIDENT)]
         public byte[] Ident;
         public UInt16 Type;
         public UInt16 Machine;
         public UInt32 Version;
         public UInt32 Entry;
         public UInt32 Phoff;
         public UInt32 Shoff;
         public UInt32 Flags;
         public UInt16 Ehsize;
         public UInt16 Phentsize;
         public UInt16 Phnum;
         public UInt16 Shentsize;
         public UInt16 Shnum;
         public UInt16 Shstrndx;
     }
     /// <summary>
     /// Eight 32-bit fields in the standard ELF32 program header order, 32 bytes in total.
     /// </summary>
     struct Elf32_Phdr
     {
         public UInt32 Type;
         public UInt32 Offset;
         public UInt32 VAddr;
         public UInt32 PAddr;
         public UInt32 FileSz;
         public UInt32 MemSz;
         public UInt32 Flags;
         public UInt32 Align;
     };
     /// <summary>
     /// Ten 32-bit fields, 40 bytes; the Type and Flags enums must stay 32-bit or the offsets
     /// shift.
     /// </summary>
     struct Elf32_Shdr
     {
         public UInt32 Name;
         public sh_type Type;
         public shf_type Flags;
         public UInt32 Addr;
         public UInt32 Offset;
         public UInt32 Size;
         public UInt32 Link;
         public UInt32 Info;
         public UInt32 AddrAlign;
         public UInt32 EntSize;
     };
     #endregion
     /// <summary>
     /// Stored as a 16-bit value in factory data; Generic (0) sorts below all numbered versions.
     /// </summary>
     enum FactoryDataVersion : ushort
     {
         Generic = 0x0000,
         Version1 = 0x0001,
         Version2 = 0x0002,
         Version3 = 0x0003,
         Version4 = 0x0004
     }
 }
