/*
 * Reads, erases, programs and verifies device flash over a passthrough channel, chooses which
 * firmware image boots, and fetches calibration, factory and connection-context data. All device
 * traffic goes through the IFlashable stored by InitializeFlashInterface, which must run first.
 * The static state it sets is shared by every method: the transport, the progress wrapper, the
 * rolling IMP sequence number and the CRC-good flags. Boot-protocol operations build a
 * T_S_IMP_HEADER followed by a request structure, send it with PassthroughWrite, and most read one
 * confirmation with PassthroughRead and check its cause code, moving data in 256-byte blocks.
 * imp_programImage chains boot-table reading, erasing, programming and verifying while reporting
 * progress, and the MCU commands switch the interface into raw mode only for their own exchanges.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.Classes;
using Valdano.Utility;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;

namespace Valdano.Wireless.SDK.Ultrawideband.Flash
{
    /// <summary>
    /// All state is static, so every caller shares one passthrough interface, one progress wrapper
    /// and one sequence counter. InitializeFlashInterface replaces all of them for everyone at
    /// once.
    /// </summary>
    internal static class FlashHelper
    {
        #region Defines


        #region Protocol PC_Boot

        /// <summary>
        /// cmd_select treats the call as a success only when this byte is the first byte of the
        /// reply. Any other first byte counts as a failed selection.
        /// </summary>
        private const byte ASCII_ACK = 0x06;
        private const byte ASCII_NACK = 0x15;
        private const int MAX_SERIAL_INPUT = 1200;
        private const int MAX_HEX_INPUT = 4096;
        /// <summary>
        /// Size of the reply buffer used by the IMP read, single-word write, erase and
        /// block-program exchanges.
        /// </summary>
        private const int MAX_BUFFER_SIZE = 512;
        #region MAC Specific

        /// <summary>
        /// Largest payload requested per boot_read_flash_req in imp_readRange and per read in
        /// imp_verifyImage. For example, a 1000-byte read becomes requests of 256, 256, 256 and 232
        /// bytes.
        /// </summary>
        private const int HOST_BOOT_BLOCK_READ_SIZE = 256;
        /// <summary>
        /// Largest data payload per packet in imp_programRangeFromBuffer and
        /// imp_writeMemRangeFromBuffer. It is also the block size behind the progress step while
        /// programming.
        /// </summary>
        private const int HOST_BOOT_BLOCK_WRITE_SIZE = 256;

        private const int FLASH_MAX_SECTOR = 128;
        /// <summary>
        /// The flash erase unit. imp_eraseRange rejects offsets and lengths that are not multiples
        /// of it, and imp_programImage rounds its erase length up to it. FLASH_MAX_SECTOR sectors
        /// of this size give 0x80000 bytes, the end address that the bound checks use.
        /// </summary>
        public const int FLASH_SECTOR_SIZE = 4096;


        /// <summary>
        /// Flash address of the boot manager table read by imp_readBootManTable and
        /// imp_getImageHeader. The table supplies the three image slot addresses and the image
        /// selector address.
        /// </summary>
        private const uint BOOT_TABLE_ADDRESS = 0x200;
        /// <summary>
        /// Address of the image selector word. imp_getBootSelect reads it directly, and
        /// imp_selectForBoot refuses to write unless the boot table reports this same address.
        /// </summary>
        private const uint BOOT_SELECT_ADDRESS = 0x1000;

        #region Flash Layout AL 5300

        private const int BLOCK_TABLE_MAX_ENTRIES = 8;
        /// <summary>
        /// Block type value that ends the block table walk in dump_al5300_header.
        /// </summary>
        private const uint BLOCK_TYPE_NOT_USED = 0xFFFFFFFF;

        #endregion // Flash Layout AL 5300

        #region firmware_image_header

        private const int FW_HEADER_VERSION_SIZE = 32;
        //this is the current revision
        private const int FW_HEADER_VERSION = 1;

        /// <summary>
        /// Magic written into every header that imp_programImage builds. dump_al5300_image checks
        /// it before logging the remaining header fields.
        /// </summary>
        private const int FW_HEADER_VALDANO_MAGIC2 = 0x03454200;

        /// <summary>
        /// Magic that read_al5300_header and dump_al5300_header expect at flash offset 0 to
        /// recognize the 5300 block allocation table.
        /// </summary>
        private const int VALDANO_MAGIC_BOOT = 0x7600C200;
        private const int VALDANO_MAGIC_BOOT2 = 0x03454200;

        private const int FW_HEADER_TYPE_DELETED = 0;
        private const int FW_HEADER_TYPE_ELF_IMAGE = 1;
        private const int FW_HEADER_TYPE_DATA = 2;
        private const int FW_HEADER_TYPE_CFP_CIS = 3;
        private const int FW_HEADER_TYPE_SDIO_F0_CIS = 4;
        private const int FW_HEADER_TYPE_SDIO_F1_CIS = 5;
        // new type for OneBoot Enhancements - same as FW_HEADER_TYPE_ELF_IMAGE but bootmanager "ignores" boot count
        private const byte FW_HEADER_TYPE_ELF_IMAGE_2 = 6;
        /// <summary>
        /// Header type that imp_programImage writes for the third slot (RET and THREE). The first
        /// two slots get FW_HEADER_TYPE_ELF_IMAGE_2 instead.
        /// </summary>
        private const byte FW_HEADER_TYPE_ELF_IMAGE_3 = 7;

        private const uint FW_HEADER_TYPE_NOT_USED = 0xFFFFFFFF;

        private const byte FW_HEADER_STATUS_BOOT_FAIL = 0x00;
        private const byte FW_HEADER_STATUS_BOOT_OK = 0x01;
        private const byte FW_HEADER_STATUS_CRC_FAIL = 0x03;
        private const byte FW_HEADER_STATUS_BOOT_MAX = 0x0F;

        /// <summary>
        /// Public image cap of 0x40000 bytes (256 KiB), the same value as FIRMWARE_IMAGE_MAX_SIZE.
        /// </summary>
        public const int FW_IMAGE_MAX_SIZE = 0x00040000;


        /// <summary>
        /// imp_programImage sets this header flag for a 5300 ROM and FW_HEADER_FLAGS_DONT_USE_CRC
        /// for a 5350 ROM.
        /// </summary>
        private const ushort FW_HEADER_FLAGS_USE_CRC = 0x0002;
        private const ushort FW_HEADER_FLAGS_DONT_USE_CRC = 0x0000;

        #endregion // firmware_image_header

        #endregion // MAC Specific

        /// <summary>
        /// Size limit for images in the first and second slots. A firmware file longer than 0x40000
        /// bytes is rejected before anything is erased.
        /// </summary>
        private const int FIRMWARE_IMAGE_MAX_SIZE = 0x00040000;
        /// <summary>
        /// Size limit for the third (RET) slot: 0x20000 bytes, half the limit of the other two
        /// slots.
        /// </summary>
        private const int MAX_RET_IMAGE_SIZE = 0x00020000;

        #endregion //Protocol PC_Boot

        #endregion Defines

        #region Private Member Variables

        /// <summary>
        /// Stamped into every boot-protocol request header and post-incremented each time. Being a
        /// byte, it wraps from 255 back to 0. InitializeFlashInterface resets it to 0.
        /// </summary>
        private static byte g_impSequenceNumber;

        /// <summary>
        /// Transport for all passthrough traffic, set only by InitializeFlashInterface. Every
        /// method except imp_closeDriver uses it directly, so initialization must happen before any
        /// of them is called.
        /// </summary>
        private static IFlashable flashInterface;
        /// <summary>
        /// Receives progress percentages and FirmwareFlashEvent values from the erase, program and
        /// verify loops. Erase and program only touch it when progStart is positive, which is why
        /// write_FactoryData passes -1.
        /// </summary>
        private static FirmwareFlashWrapperServer FlashWrapper;
        private static bool started;

        #region Flash AL5300

        /// <summary>
        /// Result of the most recent boot manager table CRC check done after a successful read in
        /// imp_readBootManTable. imp_programImage, imp_verifyImage and imp_selectForBoot stop while
        /// it is false. Only InitializeFlashInterface clears it.
        /// </summary>
        private static bool g_is_BootManager_CRC_good;
        /// <summary>
        /// Set to true by read_al5350_header when the 5350 layout CRC matches. Only
        /// InitializeFlashInterface clears it.
        /// </summary>
        private static bool g_is_AL5350_FlashLayout_CRC_good;
        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// Returns the interface stored by InitializeFlashInterface, or null before that call.
        /// </summary>
        public static IFlashable FlashInterface
        {
            get { return flashInterface; }
        }

        #endregion //Properties

        #region Public Functions

        /// <summary>
        /// Must run before any other method. It stores the transport and progress wrapper and
        /// resets the sequence counter and both CRC flags, so a new device starts with no cached
        /// table state. Only flash is checked for null; flashWrapper may be null.
        /// </summary>
        public static void InitializeFlashInterface(IFlashable flash, FirmwareFlashWrapperServer flashWrapper)
        {
            if (flash == null)
            {
                throw new ArgumentNullException("flashInterface");
            }

            flashInterface = flash;
            FlashWrapper = flashWrapper;
            g_impSequenceNumber = 0;

            g_is_BootManager_CRC_good = false;
            g_is_AL5350_FlashLayout_CRC_good = false;
        }

        /// <summary>
        /// Leaves passthrough mode. imp_readRange calls this after a failed transport write or
        /// read. Returns false when no interface was ever initialized.
        /// </summary>
        public static bool imp_closeDriver()
        {
            if (flashInterface == null)
            {
                return false;
            }
            return (flashInterface.ClosePassthroughMode());
        }

        /// <summary>
        /// Recognizes the 5300 boot ROM by reading a rom_flash_block_allocation_table_5300_t from
        /// offset 0 and matching its magic against VALDANO_MAGIC_BOOT. No CRC is checked. Read
        /// failures and exceptions are logged and give false.
        /// </summary>
        public static bool read_al5300_header()
        {
            var header = new rom_flash_block_allocation_table_5300_t { };
            byte[] read_buffer = null;

            try
            {
                read_buffer = new byte[Marshal.SizeOf(typeof(rom_flash_block_allocation_table_5300_t))];

                if (imp_readRange(0x0000, (uint)read_buffer.Length, ref read_buffer))
                {
                    MarshalHelper.ByteArrayToObject(read_buffer, ref header);
                    if (VALDANO_MAGIC_BOOT == header.magic)
                    {
                        return (true);
                    }
                }
            }
            catch (Exception err)
            {
                Logging.Add(err);
            }
            return (false);
        }

        /// <summary>
        /// Recognizes the 5350 layout by reading a rom_flash_layout_5350_t from offset 0 and
        /// checking its CRC, which covers every byte except the trailing 4-byte crc field. A match
        /// also sets g_is_AL5350_FlashLayout_CRC_good.
        /// </summary>
        public static bool read_al5350_header()
        {
            var header = new rom_flash_layout_5350_t { };
            byte[] read_buffer = null;
            uint crc = 0;
            try
            {
                read_buffer = new byte[Marshal.SizeOf(typeof(rom_flash_layout_5350_t))];
                if (imp_readRange(0, (uint)read_buffer.Length, ref read_buffer))
                {
                    MarshalHelper.ByteArrayToObject(read_buffer, ref header);
                    // The CRC starts from the value CRC.crc32 returns for no data and then runs
                    // over the structure minus its last 4 bytes. For a 64-byte structure, bytes 0
                    // to 59 are hashed and the result is compared with header.crc.
                    crc = CRC.crc32(0, null, 0);
                    crc = CRC.crc32(crc, read_buffer, (uint)read_buffer.Length - 4);
                    if (crc == header.crc)
                    {
                        g_is_AL5350_FlashLayout_CRC_good = true;
                        return true;
                    }
                }
            }
            catch (Exception err)
            {
                Logging.Add(err);
            }
            return (false);
        }

        /// <summary>
        /// Debug-logs the firmware image header found at the given flash offset. The magic is
        /// always logged. The other fields are logged only when the magic equals
        /// FW_HEADER_VALDANO_MAGIC2, so a slot with any other magic shows just that value.
        /// </summary>
        public static void dump_al5300_image(uint offset)
        {
            var image_header = new rom_boot_image_header_5300_t { };
            byte[] read_buffer = null;
            try
            {
                read_buffer = new byte[Marshal.SizeOf(typeof(rom_boot_image_header_5300_t))];
                if (imp_readRange(offset, (uint)read_buffer.Length, ref read_buffer))
                {
                    MarshalHelper.ByteArrayToObject(read_buffer, ref image_header);
                    Logging.Add("IMAGE HEADER", MessageLevel.Debug);
                    Logging.Add("============", MessageLevel.Debug);
                    Logging.Add(string.Format("0x{0:X2}= magic", image_header.magic), MessageLevel.Debug);
                    if (image_header.magic == FW_HEADER_VALDANO_MAGIC2)
                    {
                        Logging.Add(string.Format("0x{0:X2} = rev", image_header.rev), MessageLevel.Debug);
                        Logging.Add(string.Format("0x{0:X2} = size", image_header.size), MessageLevel.Debug);
                        Logging.Add(string.Format("0x{0:X2} = crc", image_header.crc), MessageLevel.Debug);
                        Logging.Add(string.Format("    0x{0:X2}= status", image_header.status), MessageLevel.Debug);
                        Logging.Add(string.Format("    0x{0:X2} = flags", image_header.flags), MessageLevel.Debug);
                        Logging.Add(string.Format("       0x{0:X2} = type", image_header.type), MessageLevel.Debug);
                        Logging.Add(string.Format("       0x{0:X2}= sequence", image_header.sequence), MessageLevel.Debug);
                        Logging.Add(string.Format("{0} = version string", image_header.version), MessageLevel.Debug);
                    }
                    Logging.Add(string.Format("{0}", image_header.magic), MessageLevel.Debug);
                }
            }
            catch (Exception err)
            {
                Logging.Add(err);
            }
        }

        /// <summary>
        /// Debug-logs the 5300 block allocation table at offset 0. For each used block it also logs
        /// the image header at that block's offset through dump_al5300_image.
        /// </summary>
        public static void dump_al5300_header()
        {
            var header = new rom_flash_block_allocation_table_5300_t { };

            byte[] read_buffer = null;
            uint i = 0;
            try
            {
                read_buffer = new byte[Marshal.SizeOf(typeof(rom_flash_block_allocation_table_5300_t))];
                if (imp_readRange(0, (uint)read_buffer.Length, ref read_buffer))
                {
                    MarshalHelper.ByteArrayToObject(read_buffer, ref header);
                    if (VALDANO_MAGIC_BOOT == header.magic)
                    {
                        Logging.Add("", MessageLevel.Debug);
                        Logging.Add("FLASH LAYOUT AL5300 ROM", MessageLevel.Debug);
                        Logging.Add("=======================", MessageLevel.Debug);
                        Logging.Add(string.Format("0x{0:X2} = magic", header.magic), MessageLevel.Debug);
                        Logging.Add(string.Format("0x{0:X2} = rev", header.rev), MessageLevel.Debug);
                        // Walks at most BLOCK_TABLE_MAX_ENTRIES entries. The type is logged before
                        // the check, so the first BLOCK_TYPE_NOT_USED entry is printed and then
                        // ends the walk, without its size, offset or image.
                        for (i = 0; i < BLOCK_TABLE_MAX_ENTRIES; i++)
                        {
                            {
                                Logging.Add("", MessageLevel.Debug);
                                Logging.Add(string.Format("BLOCK {0}", i), MessageLevel.Debug);
                                Logging.Add("========", MessageLevel.Debug);
                                Logging.Add(string.Format("0x{0:X2} = type", header.blocks[i].type), MessageLevel.Debug);
                                if (BLOCK_TYPE_NOT_USED == header.blocks[i].type)
                                {
                                    break;
                                }
                                Logging.Add(string.Format("0x{0:X2} = max_size", header.blocks[i].max_size), MessageLevel.Debug);
                                Logging.Add(string.Format("0x{0:X2} = offset", header.blocks[i].offset), MessageLevel.Debug);
                                dump_al5300_image(header.blocks[i].offset);
                            }
                        }

                        Logging.Add("AL5300 Header Magic # is GOOD", MessageLevel.Debug);
                    }
                    else
                    {
                        Logging.Add("AL5300 Header Magic # is BAD", MessageLevel.Debug);
                    }
                }
                Logging.Add("", MessageLevel.Debug);
            }
            catch (Exception err)
            {
                Logging.Add(err);
            }

        }

        /// <summary>
        /// Probes in a fixed order: the 5300 magic first, then the 5350 CRC. If flash passes the
        /// 5300 check, the 5350 check never runs and its flag is not updated. When neither matches,
        /// the result is false and rom_type is BOOT_ROM_TYPE_UNKNOWN.
        /// </summary>
        public static bool imp_get_boot_rom_type(out T_E_BOOT_ROM_TYPE rom_type)
        {
            rom_type = T_E_BOOT_ROM_TYPE.BOOT_ROM_TYPE_UNKNOWN;

            if (read_al5300_header())
                rom_type = T_E_BOOT_ROM_TYPE.BOOT_ROM_TYPE_AL5300;
            else if (read_al5350_header())
                rom_type = T_E_BOOT_ROM_TYPE.BOOT_ROM_TYPE_AL5350;

            return (rom_type != T_E_BOOT_ROM_TYPE.BOOT_ROM_TYPE_UNKNOWN);
        }

        public static bool cmd_select(byte selection)
        {
            bool ret = false;
            byte[] mcu_write_buffer = null;
            byte[] mcu_read_buffer = null;

            // Raw mode stays on only for this exchange. The finally block turns it off again,
            // including after the early returns inside try.
            flashInterface.useRawMode = true;
            try
            {
                mcu_write_buffer = new byte[3];
                mcu_read_buffer = new byte[2049];

                // A three-byte command: fixed bytes 0x40 and 0x00, then the selection. The mask
                // keeps the selection to one byte.
                mcu_write_buffer[0] = 0x40;
                mcu_write_buffer[1] = 0x00;
                mcu_write_buffer[2] = (byte)(255 & selection);
                if (flashInterface.PassthroughWrite(mcu_write_buffer, (int)mcu_write_buffer.Length) == false)
                {
                    return (ret);
                }


                // The reply is read into a 2049-byte buffer, but only its first byte is examined.
                if (flashInterface.PassthroughRead(ref mcu_read_buffer, (int)mcu_read_buffer.Length) == false)
                {
                    return  ret;
                }

                if (ASCII_ACK == mcu_read_buffer[0])
                {
                    Logging.Add("MAC selection successful", MessageLevel.Debug);
                    ret = true;
                }
                else
                    Logging.Add("Failed to select the MAC", MessageLevel.Error);
            }
            finally {
                flashInterface.useRawMode=false;
            }
            return (ret);

        }

        /// <summary>
        /// Forwards to cmd_select with the same selection and returns its result unchanged.
        /// </summary>
        public static bool imp_selectMAC(byte selection)
        {
            return(cmd_select(selection));
        }

        /// <summary>
        /// Reads the 4-byte word at BOOT_SELECT_ADDRESS and returns its first byte as the
        /// BootSelectType; the other three bytes are ignored. On a failed read or an exception,
        /// bootSelect stays BOOT_SELECT_FW and the result is false.
        /// </summary>
        public static bool imp_getBootSelect(out BootSelectType bootSelect)
        {
            var bootImageSelection = new byte [4];

            bootSelect = BootSelectType.BOOT_SELECT_FW;

            try
            {
                if (imp_readRange(BOOT_SELECT_ADDRESS,(uint)bootImageSelection.Length,ref bootImageSelection))
						{
                    bootSelect = (BootSelectType)bootImageSelection[0];
                    return (true);
						}
            }
            catch (Exception err)
            {
                Logging.Add(err);
            }
            return (false);

        }

        /// <summary>
        /// This function reads the current boot manager table.
        /// </summary>
        /// <returns>Returns True when the boot manager table's crc was valid.</returns>
        public static bool imp_readBootManTable(out boot_manager_table_v2_t p_BootManagerLayout)
        {
            uint crc = 0;
            byte[] async_Read_Buffer = null;

            p_BootManagerLayout = new boot_manager_table_v2_t { };

            try
            {
                async_Read_Buffer = new byte[Marshal.SizeOf(typeof(boot_manager_table_v2_t))];
                if (imp_readRange(BOOT_TABLE_ADDRESS, (uint)async_Read_Buffer.Length, ref async_Read_Buffer))
                {
                    MarshalHelper.ByteArrayToObject(async_Read_Buffer, ref p_BootManagerLayout);

                    // The CRC is seeded from CRC.crc32 on no data. The hashed span starts at the
                    // first byte read and is the size of boot_manager_table_t minus the 4-byte
                    // crc.
                    crc = CRC.crc32(0, null, 0);
                    crc = CRC.crc32(crc, async_Read_Buffer, (uint)(Marshal.SizeOf(typeof(boot_manager_table_t)) - 4));
                    // The comparison result is cached in the shared flag, and that flag is also
                    // this method's return value.
                    g_is_BootManager_CRC_good = (crc == p_BootManagerLayout.crc);
                }
            }
            catch (Exception err)
            {
                Logging.Add(err);
            }

            return (g_is_BootManager_CRC_good);
        }

        /// <summary>
        /// Programs the given firmware image to any one of the flash programming locations (RET, DWA, CBAF, etc).
        /// </summary>
        /// <param name="imgOption">Which location (RET, DWA, CBAF) to program.</param>
        /// <param name="firmwareData">The image in byte form. This must originate from an ELF binary.</param>
        /// <param name="version_string">The version string stored in the image header.</param>
        /// <returns>True when successful, otherwise false.</returns>
        public static bool imp_programImage(T_E_BOOT_IMAGE_OPTION imgOption, byte[] firmwareData, string version_string)
        {
            boot_manager_table_v2_t bootManager_Data = new boot_manager_table_v2_t { };

            uint firmwareHeaderAddress = 0, firmwareImageDataAddress = 0;
            int eraseLength = 0;
            byte firmware_file_type = 0;

            uint crc = 0;

            T_E_BOOT_ROM_TYPE rom_type;

            byte[] tmp_firmware_buffer = null;

            // verify some params before starting a long process
            if (null == firmwareData || firmwareData.Length <= 0)
            {
                Logging.Add("FlashHelper.imp_programImage: firmwareData was not valid", MessageLevel.Error);
                return (false);
            }

            // The boot manager table supplies the slot addresses. Programming stops here unless
            // the table was read and its CRC matched.
            if (!imp_readBootManTable(out bootManager_Data))
            {
                Logging.Add("FlashHelper.imp_programImage: Failed to read bootmanager table.", MessageLevel.Error);
                return (false);
            }
            if (!g_is_BootManager_CRC_good)
            {
                Logging.Add("FlashHelper.imp_programImage: Bootmanager CRC was invalid.", MessageLevel.Error);
                return (false);
            }

            // Maps the option to a slot. WHCI, DWA and ONE use the first image address; CBAF, TWO
            // and HWA use the second. RET and THREE use the third, with the smaller
            // MAX_RET_IMAGE_SIZE limit and header type FW_HEADER_TYPE_ELF_IMAGE_3. Image data
            // always starts right after a firmware_image_header_t at the slot address. Any other
            // option returns false.
            if (T_E_BOOT_IMAGE_OPTION.BOOT_WHCI == imgOption || T_E_BOOT_IMAGE_OPTION.BOOT_DWA == imgOption || T_E_BOOT_IMAGE_OPTION.BOOT_ONE == imgOption)
            {
                firmwareHeaderAddress = bootManager_Data.fw_address_struct.first_image_address;
                firmwareImageDataAddress = firmwareHeaderAddress + (uint)(Marshal.SizeOf(typeof(firmware_image_header_t)));
                firmware_file_type = FW_HEADER_TYPE_ELF_IMAGE_2;
                eraseLength = (int)FIRMWARE_IMAGE_MAX_SIZE;
            }
            else if (T_E_BOOT_IMAGE_OPTION.BOOT_CBAF == imgOption || T_E_BOOT_IMAGE_OPTION.BOOT_TWO == imgOption || T_E_BOOT_IMAGE_OPTION.BOOT_HWA == imgOption)
            {
                firmwareHeaderAddress = bootManager_Data.fw_address_struct.second_image_address;
                firmwareImageDataAddress = firmwareHeaderAddress + (uint)(Marshal.SizeOf(typeof(firmware_image_header_t)));
                firmware_file_type = FW_HEADER_TYPE_ELF_IMAGE_2;
                eraseLength = (int)FIRMWARE_IMAGE_MAX_SIZE;
            }
            else if (T_E_BOOT_IMAGE_OPTION.BOOT_RET == imgOption || T_E_BOOT_IMAGE_OPTION.BOOT_THREE == imgOption)
            {
                firmwareHeaderAddress = bootManager_Data.fw_address_struct.third_image_address;
                firmwareImageDataAddress = firmwareHeaderAddress + (uint)(Marshal.SizeOf(typeof(firmware_image_header_t)));
                firmware_file_type = FW_HEADER_TYPE_ELF_IMAGE_3;
                eraseLength = (int)MAX_RET_IMAGE_SIZE;

            }
            else
            {
                return (false);
            }

            // Rejects a slot address that is zero, all ones, or above 0x80000, the end of the
            // 128-sector flash.
            if ((firmwareHeaderAddress == uint.MaxValue) || (0 == firmwareHeaderAddress) || (firmwareHeaderAddress > 0x00080000))
            {
                Logging.Add(string.Format("FlashHelper.imp_programImage: Header Address {0} was invalid.", firmwareHeaderAddress), MessageLevel.Error);
                return (false);
            }

            // Here eraseLength still holds the slot limit, so this is the size check. Just below,
            // it is recomputed as the header plus data rounded up to whole sectors. With a 64-byte
            // header and 10000 data bytes, 64 + 10000 + 4095 = 14159, masked to 12288, which is
            // three sectors; + binds tighter than &, so the sum is formed first. imp_eraseRange
            // also requires the slot address to be sector aligned.
            if (firmwareData.Length > eraseLength)
            {
                Logging.Add(string.Format("FlashHelper.imp_programImage: File was too large: {0}", firmwareData.Length), MessageLevel.Error);
                return (false);
            }
            /* Flash erases are specified in sectors(4k).	Any data that does not fall in a 
             * 4k boundery past the firmware data will be erased. */
            eraseLength = (Marshal.SizeOf(typeof(firmware_image_header_t)) + (firmwareData.Length + (FLASH_SECTOR_SIZE - 1)) & ~(FLASH_SECTOR_SIZE - 1));


            // verify is elf file
            if (BitConverter.ToInt32(firmwareData, 0) != Elf.ELF_MAGIC)
            {
                Logging.Add(string.Format("FlashHelper.imp_programImage: File does not appear to be an ELF file."), MessageLevel.Error);
                return (false);
            }


            // The CRC stored in the header covers only the image data, not the header itself.
            crc = CRC.crc32(0, null, 0);
            crc = CRC.crc32(crc, firmwareData, (uint)firmwareData.Length);

            // Probing the ROM type reads flash offset 0 again. Its result only decides the CRC
            // flag in the header and the logged ROM name.
            if (!imp_get_boot_rom_type(out rom_type))
            {
                Logging.Add(string.Format("FlashHelper.imp_programImage: Failed to get ROM type."), MessageLevel.Error);
                return (false);
            }
            Logging.Add(string.Format("FlashHelper.imp_programImage: Found {0} ROM Type.",
                T_E_BOOT_ROM_TYPE.BOOT_ROM_TYPE_AL5350 == rom_type ? "AL5350" : "AL5300"), MessageLevel.Error);

            // The header starts with status FW_HEADER_STATUS_BOOT_OK and sequence 1. The CRC flag
            // is set for a 5300 ROM and cleared for a 5350 ROM. header_crc keeps its default until
            // the next step.
            var firmwareHeader = new firmware_image_header_t
            {
                magic = FW_HEADER_VALDANO_MAGIC2,
                rev = FW_HEADER_VERSION,
                size = (uint)firmwareData.Length,
                crc = crc,
                status = FW_HEADER_STATUS_BOOT_OK,
                flags = (ushort)(T_E_BOOT_ROM_TYPE.BOOT_ROM_TYPE_AL5350 == rom_type ? FW_HEADER_FLAGS_DONT_USE_CRC : FW_HEADER_FLAGS_USE_CRC),
                type = firmware_file_type,
                sequence = 0x01,
                Version = version_string,

            };
				
            // header_crc is computed over the marshalled header minus its final 8 bytes. The
            // header is then marshalled a second time, because the first byte array was made
            // before header_crc was assigned and would not contain it.
            tmp_firmware_buffer = MarshalHelper.StructureToByteArray(firmwareHeader);
            firmwareHeader.header_crc = CRC.crc32(0, tmp_firmware_buffer, (uint)(tmp_firmware_buffer.Length - 4 - 4));

            tmp_firmware_buffer = MarshalHelper.StructureToByteArray(firmwareHeader);

            // Steps run in a fixed order: erase the header and data sectors (progress 5 to 15),
            // program the data (15 to 50), read it back and compare (50 to 85), and write the
            // header last (85 to 90). Until that last step succeeds the header area stays erased,
            // so a failed program or verify leaves this slot without a header.
            Logging.Add(string.Format("Erasing length={0}", eraseLength), MessageLevel.Debug);

            //erase existing firmware
            if (imp_eraseRange(firmwareHeaderAddress, eraseLength, 5, 15) == false)
            {
                Logging.Add(string.Format("FlashHelper.imp_programImage: Failed to erase firmware from the device."), MessageLevel.Error);
                return (false);
            }

            Logging.Add(string.Format("FlashHelper.imp_programImage: Programming Image Length={0}...", firmwareData.Length), MessageLevel.Debug);
            // The data goes to the address after the header space, not to the slot start. The
            // later header write fills that gap.
            if (imp_programRangeFromBuffer(firmwareImageDataAddress, ref firmwareData, (uint)(firmwareData.Length), 15, 50) == false)
            {
                Logging.Add(string.Format("FlashHelper.imp_programImage: Failed to program firmware data."), MessageLevel.Error);
                return (false);
            }

            Logging.Add(string.Format("FlashHelper.imp_programImage: Verifying image..."), MessageLevel.Debug);
            // imp_verifyImage reads the boot table again and derives the data address from
            // imgOption the same way, so it checks the location this method just wrote.
            if (imp_verifyImage(imgOption, firmwareData, 50, 85) == false)
            {
                Logging.Add(string.Format("FlashHelper.imp_programImage: Failed to verify firmware data."), MessageLevel.Error);
                return (false);
            }

            Logging.Add(string.Format("FlashHelper.imp_programImage: Programming header..."), MessageLevel.Debug);
            if (imp_programRangeFromBuffer(firmwareHeaderAddress, ref tmp_firmware_buffer, (uint)tmp_firmware_buffer.Length, 85, 90) == false)
            {
                Logging.Add(string.Format("FlashHelper.imp_programImage: Failed to program header."), MessageLevel.Error);
                return (false);
            }
            // When the interface asks for a pause, about six seconds are spent sleeping while
            // progress steps to 92 and then 94. Progress is set to 96 in both cases.
            if (flashInterface.PauseRequiredAfterFlashCompleted)
            {
                System.Threading.Thread.Sleep(2000);
                FlashWrapper.SetProgress(92.0f);
                System.Threading.Thread.Sleep(2000);
                FlashWrapper.SetProgress(94.0f);
                System.Threading.Thread.Sleep(2000);
            }
            FlashWrapper.SetProgress(96.0f);

            return true;
        }

        /// <summary>
        /// Reads 4096 bytes from address 0x7F000 and returns the calibration data that follows the band group specific calibrations.
        /// </summary>
        /// <returns>True when the 4096 bytes at address 0x7F000 were read.</returns>
        public static bool imp_getCalibrationData(out bbp_flash_vars_end_t pFactoryCalEnd)
        {
            byte[] calData = new byte[FLASH_SECTOR_SIZE];
            var flashLayout = new bbp_flash_vars_t { };
            byte flashMask = 0;
            int factoryCalOffset = 0;
            pFactoryCalEnd = new bbp_flash_vars_end_t {};

            // 0x7F000 plus one 4096-byte sector ends at 0x80000, so this reads sector 127, the
            // last sector of flash.
            bool retVal = imp_readRange(0x0007F000, (uint)calData.Length, ref calData);
            if (true == retVal)
            {
                MarshalHelper.ByteArrayToObject(calData, ref flashLayout);
                // Counts the set bits in the supported band group mask by testing the low bit and
                // shifting right eight times. For example, a mask of 0x05 gives two band groups.
                flashMask = flashLayout.z_non_cal_vars.u8SupportedBgMask;
                int numBandgroups = 0;
                int currentBit;
                for (currentBit = 0; currentBit < 8; currentBit++)
                    {
                        if ((flashMask & 0x01) > 0) 
                        {
                            numBandgroups++;
                        }
                    flashMask >>= 1;
                    }
                // The end structure is read at the offset of z_bg_specific_cals plus one
                // bbp_bandgroup_specific_cals for each band group beyond the first. With two band
                // groups, that is the field offset plus one structure size.
                factoryCalOffset = (int)Marshal.OffsetOf(typeof(bbp_flash_vars_t), "z_bg_specific_cals");
                factoryCalOffset += Marshal.SizeOf(typeof(bbp_bandgroup_specific_cals)) * (numBandgroups - 1);
                MarshalHelper.ByteArrayToObject(calData, factoryCalOffset, ref pFactoryCalEnd);
            }
            // False only when the flash read fails, in which case pFactoryCalEnd stays at its
            // default.
            return retVal;
        }

        public static bool imp_getImageHeader(T_E_BOOT_IMAGE_OPTION i, out firmware_image_header_t image_header)
        {
            uint calculatedCRC = 0;
            // Unlike imp_readBootManTable, this reads the boot_manager_table_t layout and checks
            // its CRC locally, leaving g_is_BootManager_CRC_good untouched.
            byte[] bootManagerData = new byte[Marshal.SizeOf(typeof(boot_manager_table_t))];
            var bootManager_Data = new boot_manager_table_t { };
            byte[] calData = new byte[Marshal.SizeOf(typeof(firmware_image_header_t))]; 
            bool found=false;

            image_header = new firmware_image_header_t {};

            if (imp_readRange(BOOT_TABLE_ADDRESS, (uint)bootManagerData.Length, ref bootManagerData))
            {
                MarshalHelper.ByteArrayToObject(bootManagerData, ref bootManager_Data);

                // The CRC, seeded with 0, covers all of the table except its trailing 4-byte crc
                // field.
                calculatedCRC = CRC.crc32(0, bootManagerData, (uint)(bootManagerData.Length-4));
                if (calculatedCRC == bootManager_Data.crc)
                {
                    // Uses the same option-to-slot mapping as imp_programImage, but reads the
                    // header at the slot address itself. Options outside the three groups leave
                    // found false.
                    switch (i)
                    {
                        case T_E_BOOT_IMAGE_OPTION.BOOT_WHCI:
                        case T_E_BOOT_IMAGE_OPTION.BOOT_DWA:
                        case T_E_BOOT_IMAGE_OPTION.BOOT_ONE:
                            found = imp_readRange(bootManager_Data.fw_address_struct.first_image_address, (uint)calData.Length, ref calData);
                            break;
                        case T_E_BOOT_IMAGE_OPTION.BOOT_CBAF:
                        case T_E_BOOT_IMAGE_OPTION.BOOT_TWO:
                        case T_E_BOOT_IMAGE_OPTION.BOOT_HWA:
                            found = imp_readRange(bootManager_Data.fw_address_struct.second_image_address, (uint)calData.Length, ref calData);
                            break;
                        case T_E_BOOT_IMAGE_OPTION.BOOT_RET:
                        case T_E_BOOT_IMAGE_OPTION.BOOT_THREE:
                            found = imp_readRange(bootManager_Data.fw_address_struct.third_image_address, (uint)calData.Length, ref calData);
                            break;
                        default:
                        break;
                    }
                    if (found)
                    {
                        MarshalHelper.ByteArrayToObject(calData, ref image_header);
                    }
                }
            }

            // False when the table read fails, its CRC does not match, the option has no slot, or
            // the header read fails. image_header is then left at its default.
            return found;
        }

        public static bool write_FactoryData(factory_data_t pFactoryData)
        {
            uint crc = 0;
            byte[] tmp_write_buffer = null;
            try
            {
                // Marshals the data, computes the CRC over everything except the trailing 4-byte
                // crc32 field, stores it, and marshals again so the written bytes include it. This
                // is the same check imp_readFactoryData performs.
                tmp_write_buffer = MarshalHelper.StructureToByteArray(pFactoryData);
                crc = CRC.crc32(0, tmp_write_buffer, (uint)(Marshal.SizeOf(typeof(factory_data_t)) - 4));
                pFactoryData.crc32 = crc;
                tmp_write_buffer = MarshalHelper.StructureToByteArray(pFactoryData);

                // Erases the whole factory data sector before programming it. The -1 progress
                // arguments stop both calls from reporting progress or touching FlashWrapper. The
                // short-circuit && skips programming when the erase fails.
                return imp_eraseRange(FactoryData.FACTORY_DATA_SECTOR_ADDRESS, FLASH_SECTOR_SIZE, -1, -1)
                    && imp_programRangeFromBuffer(FactoryData.FACTORY_DATA_SECTOR_ADDRESS, ref tmp_write_buffer, (uint)tmp_write_buffer.Length, -1, -1);
            }
            catch (Exception err)
            {
                Logging.Add(err);
            }

            return (false);
        }

        public static bool imp_DumpConnectContextInformationFlash(ref List<WirelessUsbConnectionContext> ccList)
        {
            byte[] read_buffer = null;
            bool ccRetrieved = false;

            try
            {
                // Read from the flash
                read_buffer = new byte[(int)McuConnectionContextF326.SizeOf *
                    (int)McuHelper.MaximumNumberOfConnectionContexts];
                // Reads MaximumNumberOfConnectionContexts records, each of
                // McuConnectionContextF326 size, from flash address 0x7D000.
                ccRetrieved = imp_readRange(0x0007D000, (ushort)read_buffer.Length, ref read_buffer);

                // Loop through updating each cc and adding it to a list
                for (int i = 0; i < McuHelper.MaximumNumberOfConnectionContexts; i++)
                {
                    // The record at i times the record size is copied into a new
                    // WirelessUsbConnectionContext with its CDID, CHID and CK. Results are
                    // appended to the caller's list, which is not cleared first.
                    McuConnectionContextF326 cc = new McuConnectionContextF326();
                    WirelessUsbConnectionContext ctx = new WirelessUsbConnectionContext();
                    MarshalHelper.ByteArrayToObject<McuConnectionContextF326>(read_buffer, (int)i * (int)McuConnectionContextF326.SizeOf, ref cc);
                    ctx.CDID = cc.CDID;
                    ctx.CHID = cc.CHID;
                    ctx.CK = cc.CK;
                    ccList.Add(ctx);
                }
            }
            catch (Exception err)
            {
                Logging.Add(err);
            }

            return ccRetrieved;
        }

        public static bool imp_DumpConnectContextInformationMCU(ref List<WirelessUsbConnectionContext> ccList)
        {
            byte[] read_buffer = null;
            bool ccRetrieved = false;
            ushort image_offset = 0;
            byte [] major_version_string=null;

            try
            {
                // Raw mode covers both the version query and the MCU reads. The finally block
                // turns it off on every exit path.
                flashInterface.useRawMode=true;
                if (mcu_get_version(ref image_offset, out major_version_string))
                {
                    // An image_offset of 0 selects the single-context record layout at MCU offset
                    // 0x3600. Any other value selects the two-context layout at 0xE000.
                    switch (image_offset)
                    {
                        case 0x0000:
                        {
                            // Read from the flash of F3.26 MCU type
                            read_buffer = new byte[(int)McuConnectionContextF326.SizeOf *
                                (int)McuHelper.MaximumNumberOfConnectionContexts];
                            ccRetrieved = cmd_read_mcu_flash(0x3600, (ushort)read_buffer.Length, ref read_buffer);
                            if (ccRetrieved)
                            {
                                // Parses eight records only when the MCU read succeeded, one
                                // context per record.
                                for (int i = 0; i < 8; i++)
                                {
                                    McuConnectionContextF326 cc = new McuConnectionContextF326();
                                    WirelessUsbConnectionContext ctx = new WirelessUsbConnectionContext();
                                    MarshalHelper.ByteArrayToObject<McuConnectionContextF326>(read_buffer, (int)i * (int)McuConnectionContextF326.SizeOf, ref cc);
                                    ctx.CDID = cc.CDID;
                                    ctx.CHID = cc.CHID;
                                    ctx.CK = cc.CK;
                                    ccList.Add(ctx);
                                }
                            }
                            break;
                        }
                        default:
                        {
                            // Read from the flash of the F3.40+ MCU type
                            read_buffer = new byte[(int)McuConnectionContextF340.SizeOf *
                                (int)McuHelper.MaximumNumberOfConnectionContexts];
                            ccRetrieved = cmd_read_mcu_flash(0xE000, (ushort)read_buffer.Length, ref read_buffer);

                            // Code to handle the new dual-wusb channel 
                            for (int i = 0; i < 8; i++)
                            {
                                // Each of these records holds two contexts, CDID0/CHID0/CK0 and
                                // CDID1/CHID1/CK1, so eight records add sixteen entries to the
                                // list.
                                McuConnectionContextF340 cc = new McuConnectionContextF340();
                                WirelessUsbConnectionContext ctx = new WirelessUsbConnectionContext();
                                MarshalHelper.ByteArrayToObject<McuConnectionContextF340>(read_buffer, (int)i * (int)McuConnectionContextF340.SizeOf, ref cc);
                                ctx.CDID = cc.CDID0;
                                ctx.CHID = cc.CHID0;
                                ctx.CK = cc.CK0;
                                ccList.Add(ctx);
                                ctx = new WirelessUsbConnectionContext();
                                ctx.CDID = cc.CDID1;
                                ctx.CHID = cc.CHID1;
                                ctx.CK = cc.CK1;
                                ccList.Add(ctx);
                            }
                            break;
                        }
                    }
                }

            }
            catch (Exception err)
            {
                Logging.Add(err);
            }
            finally
            {
                flashInterface.useRawMode=false;

            }
            return ccRetrieved;
        }

        /// <summary>
        /// Sends a mcu_version_req and parses the reply as a DC_Mcu_Version_Cfm. image_offset then
        /// picks the connection-context layout, and version receives the first version_len bytes of
        /// the reply's version field. On a failed write or read, version stays empty and
        /// image_offset is unchanged. Its caller here turns raw mode on before calling it.
        /// </summary>
        static bool mcu_get_version(ref ushort image_offset,out byte [] version )
        {
            byte[] mcu_write_buffer = null;
            byte[] mcu_read_buffer = new byte[120];

            var mcu_version_req = new DC_Mcu_Version_Req { };
            var mcu_version_cfm = new DC_Mcu_Version_Cfm { };

            version=new byte[0];

            mcu_version_req.command = PC_Mcu.mcu_version_req;
            mcu_write_buffer = MarshalHelper.StructureToByteArray(mcu_version_req);

            if (flashInterface.PassthroughWrite(mcu_write_buffer, (int)mcu_write_buffer.Length) == false)
            {
                Logging.Add("Write Command Failed", MessageLevel.Error);
                return(false);
            }

            if (flashInterface.PassthroughRead(ref mcu_read_buffer, (int)mcu_read_buffer.Length) == false)
            {
                Logging.Add("Read Response Failed", MessageLevel.Error);
               return(false);
            }
            MarshalHelper.ByteArrayToObject<DC_Mcu_Version_Cfm>(mcu_read_buffer, ref mcu_version_cfm);
            image_offset=mcu_version_cfm.image_offset;
            version=new byte[mcu_version_cfm.version_len];

            Array.Copy( mcu_version_cfm.version, version , version.Length);

            return(true);
        }

        /// <summary>
        /// Writes the given data to the MCU flash starting at the given offset.
        /// </summary>
        /// <param name="write_offset">The offset in MCU flash to start writing at.</param>
        /// <param name="write_data">The data to write.</param>
        /// <param name="type">The MCU command used for each packet.</param>
        /// <returns>True when all data has been written without error.</returns>
        public static bool cmd_write_mcu_flash(uint write_offset, byte[] write_data, PC_Mcu type)
        {
            byte[] mcu_write_buffer = new byte[2049];
            byte[] mcu_read_buffer = new byte[2049];

            var mcu_write_req = new DC_Mcu_Write_Req { };
            ushort offset = 0;
            ushort size_remainder = 0;
            // Fills mcu_write_req from a zeroed buffer so its data array exists, and its length
            // can cap each packet in the loop below.
            MarshalHelper.ByteArrayToObject(new byte[Marshal.SizeOf(typeof(DC_Mcu_Write_Req))], ref mcu_write_req);

            // Sends packets of at most the request's data field size. Each packet's MCU offset is
            // write_offset plus the bytes already sent, truncated to 16 bits.
            while (offset < write_data.Length)
            {
                // With a 40-byte data field, 100 bytes at write_offset 0x100 go out as 40 bytes at
                // 0x100, 40 at 0x128 and 20 at 0x150.
                size_remainder = (ushort)(write_data.Length - offset);
                if (size_remainder > mcu_write_req.data.Length)
                {
                    mcu_write_req.size = (byte)mcu_write_req.data.Length;
                }
                else
                {
                    mcu_write_req.size = (byte)size_remainder;
                }
                mcu_write_req.command = type;
                mcu_write_req.offset = (ushort)(offset + write_offset);
                Array.Copy(write_data, offset, mcu_write_req.data, 0, mcu_write_req.size);

                mcu_write_buffer = MarshalHelper.StructureToByteArray(mcu_write_req);

                if (flashInterface.PassthroughWrite(mcu_write_buffer, (int)mcu_write_buffer.Length) == false)
                {
                    Logging.Add("Write Command Failed", MessageLevel.Error);
                    return (false);
                }

                // A reply is read after every packet before the next one is sent. Only a transport
                // failure of the write or the read stops the loop.
                if (flashInterface.PassthroughRead(ref mcu_read_buffer, (int)mcu_read_buffer.Length) == false)
                {
                    Logging.Add("Read Response Failed", MessageLevel.Error);
                    return (false);
                }

                offset += mcu_write_req.size;
            }
            return (true);
        }
        /// <summary>
        /// Reads the given amount of bytes from the MCU flash starting at the given offset.
        /// </summary>
        /// <param name="read_offset">The offset in MCU flash to start reading at.</param>
        /// <param name="read_size">The amount of bytes to read.</param>
        /// <param name="read_data">The buffer receiving the data.</param>
        /// <returns>True when the read has completed without error.</returns>
        public static bool cmd_read_mcu_flash(ushort read_offset, ushort read_size, ref byte[] read_data)
        {
            byte[] mcu_write_buffer = new byte[2049];
            byte[] mcu_read_buffer = new byte[2049];

            var mcu_read_req = new DC_Mcu_Read_Req { };
            var mcu_read_cfm = new DC_Mcu_Read_Cfm { };

            ushort offset = 0;
            ushort size_remainder=0;

            try
            {

                // Each request asks for at most the marshalled size of DC_Mcu_Read_Cfm in bytes,
                // and that many bytes are copied from the reply's data field into read_data at the
                // running offset. read_data must hold read_size bytes. Each request's MCU offset
                // is read_offset plus the bytes already read, truncated to 16 bits.
                while (offset < read_size)
                {
                    size_remainder = (ushort)(read_size - offset);
                    if (size_remainder > Marshal.SizeOf(typeof(DC_Mcu_Read_Cfm)))
                    {
                        mcu_read_req.size = (byte) Marshal.SizeOf(typeof (DC_Mcu_Read_Cfm));
                    }
                    else
                    {
                        mcu_read_req.size = (byte) size_remainder;
                    }

                    mcu_read_req.command = PC_Mcu.mcu_read_req;
                    mcu_read_req.offset = (ushort)(offset + read_offset);

                    mcu_write_buffer = MarshalHelper.StructureToByteArray(mcu_read_req);

                    if (flashInterface.PassthroughWrite(mcu_write_buffer, (int) mcu_write_buffer.Length) == false)
                    {
                        Logging.Add("Write Command Failed", MessageLevel.Error);
                        return (false);
                    }

                    if (flashInterface.PassthroughRead(ref mcu_read_buffer, (int) mcu_read_buffer.Length) == false)
                    {
                        Logging.Add("Read Response Failed", MessageLevel.Error);
                        return (false);
                    }

                    MarshalHelper.ByteArrayToObject(mcu_read_buffer, ref mcu_read_cfm);
                    Array.Copy(mcu_read_cfm.data, 0, read_data, offset, mcu_read_req.size);

                    offset += mcu_read_req.size;
                }

                return true;

            }
            catch (Exception err)
            {
                Logging.Add(err);
            }
            return (false);
        }


        /// <summary>
        /// Reads a factory_data_t from the factory data sector into p_factoryData. Returns true
        /// only when the read succeeds and the CRC over everything except the trailing crc32 field
        /// matches. After a CRC mismatch, p_factoryData still holds the bytes read.
        /// </summary>
        public static bool imp_readFactoryData(ref factory_data_t p_factoryData)
        {
            bool retVal = false;
            uint crc_on_start = 0;
            byte[] calData = null;

            try
            {
                calData = new byte[Marshal.SizeOf(typeof(factory_data_t))];
                retVal = imp_readRange(FactoryData.FACTORY_DATA_SECTOR_ADDRESS, (uint)calData.Length, ref calData);
                if (retVal)
                {
                    MarshalHelper.ByteArrayToObject(calData, ref p_factoryData);
                    crc_on_start = CRC.crc32(0, calData, (uint)(Marshal.SizeOf(typeof(factory_data_t)) - 4));
                    retVal = (crc_on_start == p_factoryData.crc32);
                }

            }
            catch (Exception err)
            {
                Logging.Add(err);
            }
            return retVal;
        }

        /// <summary>
        /// Reads the given amount of bytes starting at the given address and stores them in the given byte array.
        /// </summary>
        /// <param name="offset">The offset, in bytes, to read from flash.</param>
        /// <param name="nBytes">The amount of bytes that the given buffer can accept.</param>
        /// <param name="buffer">An array with a capacity of nBytes.</param>
        /// <returns>True if the read was successful, false otherwise.</returns>
        public static bool imp_readRange(uint offset, uint nBytes, ref byte[] buffer)
        {
            if (offset < 0 || nBytes < 0 || buffer == null)
            {
                return false;
            }

            // Only the new IMP protocol is handled. With useNewIMP false, the method returns false
            // without any device traffic.
            if (flashInterface.useNewIMP)
            {
                // The request packet is a T_S_IMP_HEADER followed by a DC_Boot_Read_Flash_Req. It
                // has a fixed length, so one buffer is reused on every pass.
                var fullPacket = new byte[T_S_IMP_HEADER.SizeOf + DC_Boot_Read_Flash_Req.SizeOf];
                var async_recieve_buffer = new byte[MAX_BUFFER_SIZE];
				
                var impHeader = new T_S_IMP_HEADER { };
                var flashReq = new DC_Boot_Read_Flash_Req { };
                var flashConf = new DC_Boot_Read_Flash_Cfm { };

                uint cur_length = 0;
                uint nb_remaining = nBytes;

                // Each pass requests the smaller of 256 and the bytes remaining, then advances by
                // the size the device reports rather than the size asked for. Reading 600 bytes
                // issues requests of 256, 256 and 88 bytes when the device returns what was asked.
                while (cur_length < nBytes)
                {
                    // Setup the requests
                    impHeader.protocolID = T_E_IMP_PROTO.PRO_Boot;
                    impHeader.messageID = PC_Boot.boot_read_flash_req;
                    impHeader.dataLen = (ushort)(DC_Boot_Read_Flash_Req.SizeOf - 0);
                    impHeader.seqNumber = g_impSequenceNumber++;
                    flashReq.offset = offset;
                    flashReq.size = HOST_BOOT_BLOCK_READ_SIZE > nb_remaining ? nb_remaining : HOST_BOOT_BLOCK_READ_SIZE;

                    // Copy headers into the fullpacket buffer
                    Buffer.BlockCopy(MarshalHelper.StructureToByteArray(impHeader), 0,
                        fullPacket, 0, T_S_IMP_HEADER.SizeOf);
                    Buffer.BlockCopy(MarshalHelper.StructureToByteArray(flashReq), 0,
                        fullPacket, T_S_IMP_HEADER.SizeOf, DC_Boot_Read_Flash_Req.SizeOf);

                    // Send data and get results
                    if (flashInterface.PassthroughWrite(fullPacket, fullPacket.Length) == false)
                    {
                        // Transport failures also leave passthrough mode through imp_closeDriver.
                        // The protocol errors below return false without closing it.
                        imp_closeDriver();
                        return false;
                    }
                    if (flashInterface.PassthroughRead(ref async_recieve_buffer, MAX_BUFFER_SIZE) == false)
                    {
                        imp_closeDriver();
                        return false;
                    }
                
                    // Extract the responses
                    MarshalHelper.ByteArrayToObject<T_S_IMP_HEADER>(async_recieve_buffer, 0, ref impHeader);
                    // The reply must be a PRO_Boot boot_read_flash_cfm. Its sequence number is not
                    // compared with the one that was sent.
                    if (impHeader.protocolID != T_E_IMP_PROTO.PRO_Boot || impHeader.messageID != PC_Boot.boot_read_flash_cfm)
                    {
                        Logging.Add(string.Format("ERROR: unexpected packet (proto={0} msg={1})",
                            impHeader.protocolID, impHeader.messageID), MessageLevel.Debug);
                        return false;
                    }
                    MarshalHelper.ByteArrayToObject<DC_Boot_Read_Flash_Cfm>(async_recieve_buffer, T_S_IMP_HEADER.SizeOf, ref flashConf);
                    // Any nonzero cause byte in the confirmation ends the read with false, keeping
                    // the data already copied into buffer.
                    if ((byte)flashConf.cause != 0)
                    {
                        Logging.Add(string.Format("Read confirmation failed with cause={0}", flashConf.cause), MessageLevel.Error);
                        return false;
                    }

                    // As a safeguard to over-writing buffer, ensure returned size isn't bigger than passed-in buffer
                    if (flashConf.size > nBytes)
                    {
                        Logging.Add(string.Format("Read confirmation payload too big.  {0} > {1} (offset=0x{2:X2})\n",
                            flashConf.size, nBytes, offset), MessageLevel.Error);
                        return false;
                    }

                    // Also rejects a reply that would push the running total past nBytes. For
                    // example, with nBytes 300 and 256 already copied, a 64-byte reply is refused,
                    // so the copy below stays within the caller's buffer.
                    if (cur_length + flashConf.size > nBytes)
                    {
                        Logging.Add("Read confirmation failed too much data returned.", MessageLevel.Error);
                        return false;
                    }

                    // Copy data from the received packet to the passed in buffer
                    Buffer.BlockCopy(async_recieve_buffer, T_S_IMP_HEADER.SizeOf + DC_Boot_Read_Flash_Cfm.SizeOf,
                        buffer, (int)cur_length, (int)flashConf.size);

                    // Update state variables
                    offset += flashConf.size;
                    cur_length += flashConf.size;
                    nb_remaining -= flashConf.size;
                } // while (cur_length < nBytes)
            } // if new_imps
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes one 32-bit value at address as a single boot_write_flash_req with a 4-byte
        /// payload, in the byte order BitConverter uses on the host. imp_selectForBoot erases the
        /// selector sector before each call.
        /// </summary>
        public static bool imp_writeU32Flash(uint address, uint value)
        {
            var fullPacket = new byte[T_S_IMP_HEADER.SizeOf + DC_Boot_Write_Flash_Req.SizeOf + 0x00000004];
            var async_recieve_buffer = new byte[MAX_BUFFER_SIZE];
            var writeHeader = new T_S_IMP_HEADER { };
            var flashReq = new DC_Boot_Write_Flash_Req();
            var flashConf = new DC_Boot_Write_Flash_Cfm();

            // Rejects addresses beyond 0x80000, the end of flash.
            if (address > 0x00080000)
            {
                Logging.Add("Address is out of bounds", MessageLevel.Error);
                return false;
            }

            Logging.Add("FlashHelper.imp_writeU32Flash: Write begining", MessageLevel.Debug);
            try
            {
                // Header
                writeHeader.protocolID = T_E_IMP_PROTO.PRO_Boot;
                writeHeader.messageID = PC_Boot.boot_write_flash_req;
                // Takes the next shared sequence number, like every other IMP request in this
                // class.
                writeHeader.seqNumber = g_impSequenceNumber++;

                // Flash Request
                flashReq.offset = address;
                flashReq.size = 0x00000004;

                // Copy into buffer
                writeHeader.dataLen = (ushort)(DC_Boot_Write_Flash_Req.SizeOf + 0x00000004);
                Buffer.BlockCopy(MarshalHelper.StructureToByteArray(writeHeader), 0,
                    fullPacket, 0, T_S_IMP_HEADER.SizeOf);
                Buffer.BlockCopy(MarshalHelper.StructureToByteArray(flashReq), 0,
                    fullPacket, T_S_IMP_HEADER.SizeOf, DC_Boot_Write_Flash_Req.SizeOf);
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0,
                    fullPacket, T_S_IMP_HEADER.SizeOf + DC_Boot_Write_Flash_Req.SizeOf, 0x00000004);

                if (flashInterface.PassthroughWrite(fullPacket, fullPacket.Length) == false)
                {
                    Logging.Add("Write Command Failed", MessageLevel.Error);
                    return (false);
                }
                if (flashInterface.PassthroughRead(ref async_recieve_buffer, MAX_BUFFER_SIZE) == false)
                {
                    Logging.Add("Read Response Failed", MessageLevel.Error);
                    return (false);
                }
                // Only the confirmation's cause is examined; a nonzero cause returns false.
                MarshalHelper.ByteArrayToObject<DC_Boot_Write_Flash_Cfm>(async_recieve_buffer, T_S_IMP_HEADER.SizeOf, ref flashConf);
                if ((byte)flashConf.cause != 0)
                {
                    Logging.Add(string.Format("MAC returned cause code={0}", flashConf.cause), MessageLevel.Error);
                    return (false);
                }
            }
            catch (Exception err)
            {
                Logging.Add(err);
            }

            return true;
        }

        /// <summary>
        /// Erases the given amount of bytes starting at the given address.
        /// </summary>
        /// <param name="offset">The offset, in bytes, to erase.</param>
        /// <param name="nBytes">The amount of bytes to erase.</param>
        /// <returns>True when the erase has completed successfully, false otherwise.</returns>
        public static bool imp_eraseRange(uint offset, int nBytes, int progStart, int progEnd)
        {
            byte[] fullPacket = new byte[T_S_IMP_HEADER.SizeOf + DC_Boot_Erase_Flash_Req.SizeOf];
            byte[] async_recieve_buffer = new byte[MAX_BUFFER_SIZE];

            var impHeader = new T_S_IMP_HEADER { };
            var eraseRequest = new DC_Boot_Erase_Flash_Req { };
            var eraseConfirmation = new DC_Boot_Erase_Flash_Cfm { };

            uint currentSector = 0;

            uint sectorsToErase = 0;
            float progressIncrement = 0;
            // The offset and length must both be whole sectors, and the range must end at or
            // before 0x80000. For example, offset 0x1000 with 8192 bytes passes and erases sectors
            // 1 and 2.
            if ((offset % FLASH_SECTOR_SIZE) != 0)
            {
                Logging.Add("FlashHelper.imp_eraseRange: Offset is not aligned on a sector boundary", MessageLevel.Error);
                return false;
            }


            
            if ((nBytes % FLASH_SECTOR_SIZE) != 0)
            {
                Logging.Add("FlashHelper.imp_eraseRange: nBytes is not aligned on a sector boundary", MessageLevel.Error);
                return false;
            }

            if ((offset + nBytes) > 0x00080000)
            {
                Logging.Add("FlashHelper.imp_eraseRange: Parameters extend past the end of flash", MessageLevel.Error);
                return false;
            }


            Logging.Add("FlashHelper.imp_eraseRange: Starting...",MessageLevel.Debug);


            // Progress is reported only when progStart is positive and a wrapper exists.
            // write_FactoryData passes -1 to stay silent.
            if ((progStart > 0) && (null!=FlashWrapper))
            {
                FlashWrapper.SetProgress(progStart);
                FlashWrapper.Event = FirmwareFlashEvent.EraseInProgress;
            }

            // Determine the number of sectors to erase
            currentSector = offset / FLASH_SECTOR_SIZE;
            // sectorsToErase is the exclusive end sector, not a count: offset 0x1000 with 8192
            // bytes covers sectors 1 up to but not including 3. The progress span is split evenly
            // per sector, so going from 5 to 15 over 4 sectors adds 2.5 each time.
            sectorsToErase = (offset + (uint)nBytes) / FLASH_SECTOR_SIZE;
            if (progStart > 0)
              progressIncrement = (progEnd - progStart) / (float)(sectorsToErase - currentSector);

            // Sends one boot_erase_flash_req per sector and waits for its confirmation. A nonzero
            // cause stops the loop, and sectors erased before it stay erased.
            while (currentSector < sectorsToErase)
            {
                // Setup header
                impHeader.protocolID = T_E_IMP_PROTO.PRO_Boot;
                impHeader.messageID = PC_Boot.boot_erase_flash_req;
                impHeader.dataLen = (ushort)DC_Boot_Erase_Flash_Req.SizeOf;
                impHeader.seqNumber = g_impSequenceNumber++;; // this field is used to mark async transmissions with different values...								
                                                    

                eraseRequest.sector = currentSector;

                // Copy headers to new buffer
                Buffer.BlockCopy(MarshalHelper.StructureToByteArray(impHeader), 0,
                    fullPacket, 0, T_S_IMP_HEADER.SizeOf);
                Buffer.BlockCopy(MarshalHelper.StructureToByteArray(eraseRequest),0,
                    fullPacket, T_S_IMP_HEADER.SizeOf, DC_Boot_Erase_Flash_Req.SizeOf);

                // Call passthrough
                if (flashInterface.PassthroughWrite(fullPacket, (int)fullPacket.Length) == false)
                {
                    Logging.Add("FlashHelper.imp_eraseRange: Write of Erase command failed", MessageLevel.Error);
                    return (false);
                }
                if (flashInterface.PassthroughRead(ref async_recieve_buffer, (int)async_recieve_buffer.Length) == false)
                {
                    Logging.Add("FlashHelper.imp_eraseRange: Read response failed", MessageLevel.Error);
                    return (false);
                }

                // Get the results
                MarshalHelper.ByteArrayToObject(async_recieve_buffer, 0, ref impHeader);
                MarshalHelper.ByteArrayToObject(async_recieve_buffer, T_S_IMP_HEADER.SizeOf, ref eraseConfirmation);
                if ((byte)eraseConfirmation.cause != 0)
                {
                    Logging.Add(string.Format("FlashHelper.imp_eraseRange: MAC returned cause code={0}", eraseConfirmation.cause), MessageLevel.Error);
                    return (false);
                }

                if ((progStart > 0) && (null != FlashWrapper))
                    FlashWrapper.IncrementProgress(progressIncrement);
                currentSector++;
            } //erase sector(s)
            // Sets progress to exactly progEnd after the loop, whatever value the summed float
            // increments reached.
            if ((progStart > 0) && (null != FlashWrapper))
                FlashWrapper.SetProgress(progEnd);
            return (true);
        }

        /// <summary>
        /// Programs the array of bytes to the given address in flash memory.
        /// </summary>
        /// <param name="startAddress">Address in flash to start the program cycle.</param>
        /// <param name="data">The bytes to program into the flash.</param>
        /// <param name="dataLength">The amount of bytes to program.</param>
        /// <returns>True if the program cycle was successful, false otherwise.</returns>
        public static bool imp_programRangeFromBuffer(uint startAddress, ref byte[] data, uint dataLength, int progStart, int progEnd)
        {
            byte[] fullPacket = null;
            byte[] async_recieve_buffer = new byte[MAX_BUFFER_SIZE];

            var impHeader = new T_S_IMP_HEADER { };
            var timedWriteFlashRequest = new DC_Boot_Write_Flash_Req {  };
            var timedWriteFlashConfirm = new DC_Boot_Write_Flash_Cfm { };

            // The position of data to check during a write
            int dataPosition = 0;
            int numBytes=0;
            float progressIncrement = 0;
            // Requires the new IMP protocol, a range ending at or before 0x80000, and a non-empty
            // buffer. None of these rejections sends anything to the device.
            if (false ==flashInterface.useNewIMP)
            {
                return false;
            }
            if ((startAddress + dataLength) > 0x00080000)
            {
                Logging.Add("Parameters extend past the end of flash", MessageLevel.Error);
                return false;
            }
            if ((null == data) || (dataLength == 0))
            {
                Logging.Add("No data given as input", MessageLevel.Error);
                return false;
            }

            Logging.Add("FlashHelper.imp_programRangeFromBuffer: Program started...", MessageLevel.Debug);

            if (progStart > 0)
            {
                // The progress step counts only whole 256-byte blocks. For 1000 bytes the divisor
                // is 3 but 4 packets are sent, so progress passes progEnd by one step before the
                // final SetProgress(progEnd) resets it.
                progressIncrement = (progEnd - progStart) / (float)(dataLength / HOST_BOOT_BLOCK_WRITE_SIZE);
                FlashWrapper.SetProgress(progStart);
                FlashWrapper.Event = FirmwareFlashEvent.ProgramInProgress;
            }


            // Loop through each 256 byte block
            while (dataPosition < dataLength)
            {

                if ((dataLength - dataPosition) >= HOST_BOOT_BLOCK_WRITE_SIZE)
                {
                    numBytes = HOST_BOOT_BLOCK_WRITE_SIZE;
                }
                else
                {
                    numBytes = (int)dataLength - dataPosition;
                }
                // The packet is rebuilt on each pass because its length depends on numBytes. The
                // header's dataLen counts the request structure plus the payload, so a 232-byte
                // tail gives DC_Boot_Write_Flash_Req.SizeOf + 232.
                fullPacket = new byte[T_S_IMP_HEADER.SizeOf + DC_Boot_Write_Flash_Req.SizeOf + numBytes];

                // Setup header
                impHeader.protocolID = T_E_IMP_PROTO.PRO_Boot;
                impHeader.messageID = PC_Boot.boot_write_flash_req;
                impHeader.seqNumber = g_impSequenceNumber++;; // this field is used to mark async transmissions with different values...
                // The flash address for this block is the start address plus the bytes already
                // sent: 0x100, 0x200, 0x300 past the start for the second, third and fourth
                // blocks.
                timedWriteFlashRequest.offset = startAddress + (uint)dataPosition;
                timedWriteFlashRequest.size = (uint)numBytes;

                impHeader.dataLen = (ushort)(DC_Boot_Write_Flash_Req.SizeOf + (long)timedWriteFlashRequest.size);
                impHeader.messageID = PC_Boot.boot_write_flash_req;
                Buffer.BlockCopy(MarshalHelper.StructureToByteArray(impHeader), 0,
                    fullPacket, 0, T_S_IMP_HEADER.SizeOf);
                Buffer.BlockCopy(MarshalHelper.StructureToByteArray(timedWriteFlashRequest), 0,
                    fullPacket, T_S_IMP_HEADER.SizeOf, DC_Boot_Write_Flash_Req.SizeOf);
                Buffer.BlockCopy(data, dataPosition,
                    fullPacket, T_S_IMP_HEADER.SizeOf + DC_Boot_Write_Flash_Req.SizeOf, numBytes);
                
                if (flashInterface.PassthroughWrite(fullPacket, (int)fullPacket.Length) == false)
                {
                    Logging.Add("Write Command Failed", MessageLevel.Error);
                    return (false);
                }

                if (flashInterface.PassthroughRead(ref async_recieve_buffer, (int)async_recieve_buffer.Length) == false)
                {
                    Logging.Add("Read Response Failed", MessageLevel.Error);
                    return (false);
                }

                MarshalHelper.ByteArrayToObject(async_recieve_buffer, 0, ref impHeader);
                MarshalHelper.ByteArrayToObject(async_recieve_buffer, T_S_IMP_HEADER.SizeOf, ref timedWriteFlashConfirm);
                // A nonzero cause from any block aborts the loop, and blocks programmed before it
                // stay programmed.
                if ((byte)timedWriteFlashConfirm.cause != 0)
                {
                    Logging.Add(string.Format("MAC returned cause code={0}", timedWriteFlashConfirm.cause), MessageLevel.Error);
                    return (false);
                }
                else
                {
                    if (progStart > 0)
                        FlashWrapper.IncrementProgress(progressIncrement);
                }
                dataPosition += numBytes;
            }
            if (progStart > 0)
                FlashWrapper.SetProgress(progEnd);
            Logging.Add("FlashHelper.imp_programRangeFromBuffer: Program Completed.", MessageLevel.Debug);
            Logging.Add(string.Format("{0} bytes programmed.", dataLength), MessageLevel.Debug);
            return (true);
        }

        /// <summary>
        /// Verifies that the data in flash behind the header of the given image matches the data in the firmwareBytes array.
        /// </summary>
        /// <param name="i">The image location (RET, DWA, CBAF, etc) to verify.</param>
        /// <param name="firmwareBytes">A byte array respresenting a firmware image.</param>
        /// <returns>True when the firmware data matches that in flash.</returns>
        public static bool imp_verifyImage(T_E_BOOT_IMAGE_OPTION i, byte[] firmwareBytes, int progStart, int progEnd)	// verifies the "payload" without the header
        {
			boot_manager_table_v2_t boot_manager_data = new boot_manager_table_v2_t {};

			uint crc = 0;
            
					uint address = 0,offset=0;
					byte [] tmp_buffer=null;
					uint verify_size = 0;
					float progressIncrement = 0;
					uint actual_verify_size=0;

            try
            {

						if (firmwareBytes == null)
						{
							Logging.Add("FlashHelper.imp_verifyImage: Firmware data was invalid", MessageLevel.Error);
							return (false);
						} 
						if (!imp_readBootManTable(out boot_manager_data))
						{
							Logging.Add("FlashHelper.imp_verifyImage: Failed to read bootmanager table.", MessageLevel.Error);
							return (false);
						}
						if (!g_is_BootManager_CRC_good)
						{
							Logging.Add("FlashHelper.imp_verifyImage: Current bootmanager table CRC is invalid.", MessageLevel.Error);
							return (false);
						}


						verify_size = (uint)firmwareBytes.Length;
						crc = CRC.crc32(0, null, 0);
						crc = CRC.crc32(crc, firmwareBytes, verify_size);

						// Uses the same slot mapping as imp_programImage. offset points just past
						// the header, so only the image payload is compared.
						switch (i)
						{
							case T_E_BOOT_IMAGE_OPTION.BOOT_WHCI:
							case T_E_BOOT_IMAGE_OPTION.BOOT_DWA:
							case T_E_BOOT_IMAGE_OPTION.BOOT_ONE:
								address = boot_manager_data.fw_address_struct.first_image_address;
                                offset = address + (uint)Marshal.SizeOf(typeof(firmware_image_header_t));
								break;
							case T_E_BOOT_IMAGE_OPTION.BOOT_CBAF:
							case T_E_BOOT_IMAGE_OPTION.BOOT_TWO:
							case T_E_BOOT_IMAGE_OPTION.BOOT_HWA:
								address = boot_manager_data.fw_address_struct.second_image_address;
                                offset = address + (uint)Marshal.SizeOf(typeof(firmware_image_header_t));
								break;
							case T_E_BOOT_IMAGE_OPTION.BOOT_RET:
							case T_E_BOOT_IMAGE_OPTION.BOOT_THREE:
								address = boot_manager_data.fw_address_struct.third_image_address;
                                offset = address + (uint)Marshal.SizeOf(typeof(firmware_image_header_t));
								break;
							default:

								return (false);

						}

                        Logging.Add("FlashHelper.imp_verifyImage: Verify started...", MessageLevel.Debug);
                    
						tmp_buffer = new byte[HOST_BOOT_BLOCK_READ_SIZE];
						uint current_verify_offset=0;
                        actual_verify_size = (uint)firmwareBytes.Length;
                        // Progress uses whole 256-byte blocks of the image, the same scheme as
                        // imp_programRangeFromBuffer. With 50 to 85 from imp_programImage and 2560
                        // bytes, each block adds 3.5.
                        progressIncrement = (progEnd - progStart) / (float)(actual_verify_size / HOST_BOOT_BLOCK_READ_SIZE);

                        // Give the FlashWrapper error handlers and program start states
                        FlashWrapper.Event = FirmwareFlashEvent.VerifyInProgress;
                        FlashWrapper.SetProgress(progStart);

						while (current_verify_offset < actual_verify_size)
						{						
                            //this is how much we need to compare
							int current_verify_size = (HOST_BOOT_BLOCK_READ_SIZE > ((int)actual_verify_size - (int)current_verify_offset) ? (int)(actual_verify_size - current_verify_offset) : HOST_BOOT_BLOCK_READ_SIZE);
                            bool areEqual = true;

                            // Each pass reads the smaller of 256 and the bytes remaining into
                            // tmp_buffer and compares it with the matching slice of firmwareBytes.
                            // A 600-byte image is checked as 256, 256 and 88 bytes.
                            if (!imp_readRange(offset,(uint) current_verify_size, ref tmp_buffer))
							{
								Logging.Add("FlashHelper.imp_verifyImage: Read Range failed.", MessageLevel.Error);
                                return false;
							}

							//compare what we read from flash with what we think is in it...
							for (int b_idx=0;b_idx<current_verify_size;b_idx++)
							{
								if (firmwareBytes[b_idx + current_verify_offset] != tmp_buffer[b_idx])
								{
                                    areEqual = false; break;							
								}

							} //for

                            // At the first mismatching block, both the expected and the read bytes
                            // of that whole block are logged as hex strings and the method returns
                            // false. Later blocks are not checked.
                            if (!areEqual)
                            {
								{
									StringBuilder expected_string = new StringBuilder();
									StringBuilder actual_string = new StringBuilder();

                                    Logging.Add("FlashHelper.imp_verifyImage: Verify failed!", MessageLevel.Error);
                                    Logging.Add("FlashHelper.imp_verifyImage: Expected values:", MessageLevel.Error);

                                    for (int p = 0; p < current_verify_size; p++)
                                    {
                                        expected_string.Append(String.Format("{0:X2}", firmwareBytes[current_verify_offset + p]));
                                    }
                                    Logging.Add(expected_string.ToString(), MessageLevel.Error);

                                    Logging.Add("", MessageLevel.Error);
                                    Logging.Add("FlashHelper.imp_verifyImage: Read values:", MessageLevel.Error);
                                    for (int j = 0; j < current_verify_size; j++)
                                    {
                                        actual_string.Append(String.Format("{0:X2}", tmp_buffer[j]));
                                    }
                                    Logging.Add(actual_string.ToString(), MessageLevel.Error);

                                    Logging.Add("", MessageLevel.Error);
                                    return false;
								}
                            }

                            // Update state
                            FlashWrapper.IncrementProgress(progressIncrement);
                            offset+=(uint)current_verify_size;
							current_verify_offset+=(uint)current_verify_size;
						} //while

                        FlashWrapper.SetProgress(progEnd);

                        Logging.Add("FlashHelper.imp_verifyImage: Verify Completed.", MessageLevel.Debug);
                        return (true);
                    }
                    catch (Exception err)
                    {
                        // Exceptions, such as a NullReferenceException from a null FlashWrapper,
                        // are logged and reported as a failed verify.
                        Logging.Add(err);
                        return (false);
                    }
        }

        /// <summary>
        /// Selects the image the boot manager starts by rewriting the image selector in flash.
        /// </summary>
        /// <param name="i">The image you want to boot (RET, DWA, CBAF, etc)</param>
        /// <returns>True when the selection was written, false otherwise.</returns>
        public static bool imp_selectForBoot(T_E_BOOT_IMAGE_OPTION i)
        {
            bool retVal = false;
            boot_manager_table_v2_t bootManager_Data = new boot_manager_table_v2_t { };
            //Get flash layout data
            retVal = imp_readBootManTable(out bootManager_Data);
            if (false == retVal)
            {
                Logging.Add("Failed to read bootmanager table.", MessageLevel.Error);
                return (false);
            }
            // Both the table CRC and the selector address, which must equal BOOT_SELECT_ADDRESS,
            // are checked before any erase. A table that fails either check never leads to a flash
            // change.
            if (false == g_is_BootManager_CRC_good)
            {
                Logging.Add("Current bootmanager table CRC is invalid.", MessageLevel.Error);
                return (false);
            }

            // Compare flash_address
            if (BOOT_SELECT_ADDRESS != bootManager_Data.image_selector_address)
            {
                Logging.Add(string.Format("Flash selector address value is unexpected 0x{0:X8}\n",bootManager_Data.image_selector_address),MessageLevel.Error);
                return (false);
            }

            // Each selection erases the selector sector first, because flash bits can only be set
            // by an erase, and then writes the 32-bit selector value. The selection counts as
            // written only when both steps succeed.
            switch (i)
            {
                // Each option writes its own selector value, and options that share a slot share a
                // value: WHCI and ONE write 0x00, TWO and HWA write 0x01. Progress moves from 98
                // to 99 during the erase.
                case T_E_BOOT_IMAGE_OPTION.BOOT_DFU:
                    retVal = imp_eraseRange(bootManager_Data.image_selector_address, FLASH_SECTOR_SIZE, 98, 99)
                        && imp_writeU32Flash(bootManager_Data.image_selector_address, 0xFE);
                    break;

                case T_E_BOOT_IMAGE_OPTION.BOOT_ADMIN:
                    retVal = imp_eraseRange(bootManager_Data.image_selector_address, FLASH_SECTOR_SIZE, 98, 99)
                        && imp_writeU32Flash(bootManager_Data.image_selector_address, 0xFD);
                    break;

                case T_E_BOOT_IMAGE_OPTION.BOOT_WHCI:
                case T_E_BOOT_IMAGE_OPTION.BOOT_ONE:
                    retVal = imp_eraseRange(bootManager_Data.image_selector_address, FLASH_SECTOR_SIZE, 98, 99)
                        && imp_writeU32Flash(bootManager_Data.image_selector_address, 0x00);
                    break;

                case T_E_BOOT_IMAGE_OPTION.BOOT_TWO:
                case T_E_BOOT_IMAGE_OPTION.BOOT_HWA:
                    retVal = imp_eraseRange(bootManager_Data.image_selector_address, FLASH_SECTOR_SIZE, 98, 99)
                        && imp_writeU32Flash(bootManager_Data.image_selector_address, 0x01);
                    break;

                // RET and THREE only erase the selector sector and write no value, so the selector
                // word stays in its erased state.
                case T_E_BOOT_IMAGE_OPTION.BOOT_RET:
                case T_E_BOOT_IMAGE_OPTION.BOOT_THREE:
                    retVal = imp_eraseRange(bootManager_Data.image_selector_address, FLASH_SECTOR_SIZE, 98, 99);
                    break;
                case T_E_BOOT_IMAGE_OPTION.BOOT_ADMIN_THEN_ONE:
                    retVal = imp_eraseRange(bootManager_Data.image_selector_address, FLASH_SECTOR_SIZE, 98, 99)
                        && imp_writeU32Flash(bootManager_Data.image_selector_address, 0xF0);
                    break;
                case T_E_BOOT_IMAGE_OPTION.BOOT_ADMIN_THEN_TWO:
                    retVal = imp_eraseRange(bootManager_Data.image_selector_address, FLASH_SECTOR_SIZE, 98, 99)
                        && imp_writeU32Flash(bootManager_Data.image_selector_address, 0xF1);
                    break;
                case T_E_BOOT_IMAGE_OPTION.BOOT_ADMIN_THEN_THREE:
                    retVal = imp_eraseRange(bootManager_Data.image_selector_address, FLASH_SECTOR_SIZE, 98, 99)
                        && imp_writeU32Flash(bootManager_Data.image_selector_address, 0xF2);
                    break;
                case T_E_BOOT_IMAGE_OPTION.BOOT_USB_ADMIN_OR_ONE:
                    retVal = imp_eraseRange(bootManager_Data.image_selector_address, FLASH_SECTOR_SIZE, 98, 99)
                        && imp_writeU32Flash(bootManager_Data.image_selector_address, 0x10);
                    break;
                case T_E_BOOT_IMAGE_OPTION.BOOT_USB_ADMIN_OR_TWO:
                    retVal = imp_eraseRange(bootManager_Data.image_selector_address, FLASH_SECTOR_SIZE, 98, 99)
                        && imp_writeU32Flash(bootManager_Data.image_selector_address, 0x11);
                    break;
                case T_E_BOOT_IMAGE_OPTION.BOOT_USB_ADMIN_OR_THREE:
                    retVal = imp_eraseRange(bootManager_Data.image_selector_address, FLASH_SECTOR_SIZE, 98, 99)
                        && imp_writeU32Flash(bootManager_Data.image_selector_address, 0x12);
                    break;
                // Options without a case, including DWA and CBAF, are logged and rejected without
                // touching flash, even though imp_programImage accepts DWA and CBAF.
                default:
                    Logging.Add(string.Format("Index {0} not supported",i),MessageLevel.Error);				
                    return (false);
            }

            return (retVal);
        }

        /// <summary>
        /// Sends data in chunks of up to 256 bytes as boot_down_start messages, each carrying a
        /// DC_Boot_Write_Req with the target address and size, and waits for a DC_Boot_Write_Cfm
        /// after each one. There is no progress reporting. A transport failure or nonzero cause
        /// returns false, and chunks sent before it stay written.
        /// </summary>
        public static bool imp_writeMemRangeFromBuffer(uint startAddressOffset, byte[] data)
        {
            var impHeader = new T_S_IMP_HEADER { };
            var writeRequest = new DC_Boot_Write_Req { };
            var writeConfirm = new DC_Boot_Write_Cfm { };

            byte[] fullPacket = null;
            byte[] async_recieve_buffer = null;
            int dataPos = 0;
            int actualbytes = 0;
            int totalBytes = 0;

            try
            {

                // The reply buffer holds exactly one header and one confirmation.
                async_recieve_buffer = new byte[T_S_IMP_HEADER.SizeOf + DC_Boot_Write_Cfm.SizeOf];

                if (false == flashInterface.useNewIMP)
                {
                    Logging.Add("FlashHelper.imp_writeMemRangeFromBuffer: UseNewImp not supported.", MessageLevel.Error);
                    return (false);
                }
                if ((null == data) || (data.Length == 0))
                {
                    Logging.Add("FlashHelper.imp_writeMemRangeFromBuffer: No data given as input.", MessageLevel.Error);
                    return (false);
                }


                // Loop through each 256 byte block
                while (dataPos < data.Length)
                {
                    totalBytes = data.Length - dataPos;
                    actualbytes = (totalBytes > HOST_BOOT_BLOCK_WRITE_SIZE) ? HOST_BOOT_BLOCK_WRITE_SIZE : totalBytes;
                    impHeader.protocolID = T_E_IMP_PROTO.PRO_Boot;
                    impHeader.messageID = PC_Boot.boot_down_start;
                    impHeader.seqNumber = g_impSequenceNumber++; ; // this field is used to mark async transmissions with different values...								
                    // For example, startAddressOffset 0x2000 with 600 bytes sends 256 bytes to
                    // 0x2000, 256 to 0x2100 and 88 to 0x2200.
                    writeRequest.address = startAddressOffset + (uint)dataPos;
                    writeRequest.size = (uint)actualbytes;
                    impHeader.dataLen = (ushort)(DC_Boot_Write_Req.SizeOf + (long)actualbytes);
                    fullPacket = new byte[DC_Boot_Write_Req.SizeOf + T_S_IMP_HEADER.SizeOf + actualbytes];

                    Buffer.BlockCopy(MarshalHelper.StructureToByteArray(impHeader), 0,
                        fullPacket, 0, T_S_IMP_HEADER.SizeOf);
                    Buffer.BlockCopy(MarshalHelper.StructureToByteArray(writeRequest), 0,
                        fullPacket, T_S_IMP_HEADER.SizeOf, DC_Boot_Write_Req.SizeOf);
                    Buffer.BlockCopy(data, dataPos,
                        fullPacket, T_S_IMP_HEADER.SizeOf + DC_Boot_Write_Req.SizeOf, actualbytes);

                    if (flashInterface.PassthroughWrite(fullPacket, (int)fullPacket.Length) == false)
                    {
                        Logging.Add("FlashHelper.imp_writeMemRangeFromBuffer: Write Command Failed", MessageLevel.Error);
                        return (false);
                    }

                    if (flashInterface.PassthroughRead(ref async_recieve_buffer, (int)async_recieve_buffer.Length) == false)
                    {
                        Logging.Add("FlashHelper.imp_writeMemRangeFromBuffer: Read Response Failed", MessageLevel.Error);
                        return (false);
                    }

                    MarshalHelper.ByteArrayToObject(async_recieve_buffer, T_S_IMP_HEADER.SizeOf, ref writeConfirm);
                    if ((byte)writeConfirm.cause != 0)
                    {
                        Logging.Add(string.Format("FlashHelper.imp_writeMemRangeFromBuffer: MAC returned cause code={0}",
                            writeConfirm.cause), MessageLevel.Error);
                        return (false);
                    }

                    dataPos += actualbytes;
                }
                return (true);
            }
            catch (Exception err)
            {
                Logging.Add(err);
            }
            return (false);
        }


        /// <summary>
        /// Tells the MAC to run a program at the given address
        /// </summary>
        /// <param name="address">Address of the program to run.</param>
        /// <returns>True when bootRequest is ackd; false otherwise.</returns>
        public static bool imp_bootRequest(uint address)
        {
            byte[] async_recieve_buffer = null;
            var impHeader = new T_S_IMP_HEADER { };
            var bootRunReq = new DC_Boot_Run_Req { };
            try
            {
                if (false == flashInterface.useNewIMP)
                {
                    Logging.Add("FlashHelper.imp_bootRequest: Old IMPS not yet supported.", MessageLevel.Error);
                    return (false);
                }
                // The outgoing packet is built in async_recieve_buffer: a header followed by a
                // DC_Boot_Run_Req whose vector is the target address. command_context and arg0 to
                // arg3 carry the fixed values 0, 0, 1, 2 and 3.
                async_recieve_buffer = new byte[T_S_IMP_HEADER.SizeOf + DC_Boot_Run_Req.SizeOf];

                impHeader.protocolID = T_E_IMP_PROTO.PRO_Boot;
                impHeader.messageID = PC_Boot.boot_run_req;
                impHeader.dataLen = (ushort)DC_Boot_Run_Req.SizeOf;
                impHeader.seqNumber = g_impSequenceNumber++; ; // this field is used to mark async transmissions with different values...								
                bootRunReq.vector = address;
                //Dummy data really
                bootRunReq.command_context = 0;
                bootRunReq.arg0 = 0x00;
                bootRunReq.arg1 = 0x01;
                bootRunReq.arg2 = 0x02;
                bootRunReq.arg3 = 0x03;

                Buffer.BlockCopy(MarshalHelper.StructureToByteArray(impHeader), 0,
                    async_recieve_buffer, 0, T_S_IMP_HEADER.SizeOf);
                Buffer.BlockCopy(MarshalHelper.StructureToByteArray(bootRunReq), 0,
                    async_recieve_buffer, T_S_IMP_HEADER.SizeOf, DC_Boot_Run_Req.SizeOf);

                if (flashInterface.PassthroughWrite(async_recieve_buffer, (int)async_recieve_buffer.Length)==false)
                {
                    Logging.Add("FlashHelper.imp_bootRequest: Write of Erase command failed.", MessageLevel.Error);
                    return (false);
                }
                //We don't get a response, mode has ceased to be ... no response...
                return (true);
            }
            catch (Exception err)
            {
                Logging.Add(err);
            }
            return (false);
        }

		


        #endregion //Public Functions
    }
}
