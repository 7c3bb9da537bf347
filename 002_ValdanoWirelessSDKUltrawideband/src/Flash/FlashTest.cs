/*
 * Reads device information over a passthrough link, then verifies and programs firmware taken from
 * ALF files. The two extraction methods and FlashMe initialize the flash interface, reuse or open
 * passthrough mode, and close it in finally whichever way they exit. VerifyFirmware works only
 * from device data already cached on the IFlashable. It checks the ALF file's security, chipset,
 * VID/PID pairs and product names, and records the outcome, version and image slot on the wrapper.
 * FlashMe runs only when that recorded outcome reaches ValidNewer; it then writes the image and
 * selects it for boot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Valdano.Utility;
using Valdano.Utility.Log;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.Classes;
using Valdano.ElfToAlf;

namespace Valdano.Wireless.SDK.Ultrawideband.Flash {
  static class FlashTest {
    /// <summary>
    /// Returns true only when the connection-context dump succeeds, read from the MCU when useMcu
    /// is set and from flash otherwise. A failed passthrough open, a failed dump or an exception
    /// all give false. Passthrough is closed in finally even when it was already enabled before the
    /// call.
    /// </summary>
    public static bool ExtractConnectionConextInformation(IFlashable flash, List<WirelessUsbConnectionContext> ccList, bool useMcu) {
      try {
        FlashHelper.InitializeFlashInterface(flash, null);

        // PassThroughEnabled is tested first, so an active passthrough session is reused and
        // OpenPassthroughMode is called only when none is active.
        if (flash.PassThroughEnabled || flash.OpenPassthroughMode()) {

          if (useMcu) {
            if (FlashHelper.imp_DumpConnectContextInformationMCU(ref ccList)) {
              return true;
            } else {
              Logging.Add("FlashTest.ExtractConnectionConextInformation: Failed to extract CC information", MessageLevel.Error);
            }
          } else {
            if (FlashHelper.imp_DumpConnectContextInformationFlash(ref ccList)) {
              return true;
            } else {
              Logging.Add("FlashTest.ExtractConnectionConextInformation: Failed to extract CC information", MessageLevel.Error);
            }
          }
        }
      } catch (Exception e) {
        Logging.Add(e);
      } finally {
        flash.ClosePassthroughMode();
      }

      return false;
    }

    /// <summary>
    /// Five reads are tried in turn: factory data, boot manager table, boot select, the BOOT_ONE
    /// image header and the ROM type. A failed read clears retVal but does not stop the later
    /// reads, so the ref outputs may be partly filled when false is returned. An exception returns
    /// false and keeps whatever was already written.
    /// </summary>
    public static bool ExtractFirmwareInfo(IFlashable flash, ref factory_data_t data, ref firmware_image_header_t header, ref System.Text.StringBuilder versionString, ref System.Text.StringBuilder productString, ref DateTime calibrationDate, ref DateTime firmwareDate, ref ushort vid, ref ushort pid, ref T_E_BOOT_ROM_TYPE zRomType) {

      boot_manager_table_v2_t bmt;
      BootSelectType zBootSelect;
      bool retVal = true;

      try {
        FlashHelper.InitializeFlashInterface(flash, null);

        if (flash.PassThroughEnabled || flash.OpenPassthroughMode()) {
          if (FlashHelper.imp_readFactoryData(ref data)) {
            productString.Append(data.ProductName);

            Logging.Add("== Firmware FactoryData ==");
            Logging.Add(String.Format("wimedia_eui48     : {0}", BitConverter.ToString(data.mac_ch_map_data.wimedia_eui48)));
            Logging.Add(String.Format("version           : {0}", data.mac_ch_map_data.version));
            Logging.Add(String.Format("channel_map       : {0}", BitConverter.ToString(data.mac_ch_map_data.channel_map)));

            Logging.Add(String.Format("VID1              : 0x{0:X4}", data.factory_vid_pids.gen_ids_v2.primary_vid));
            Logging.Add(String.Format("PID1              : 0x{0:X4}", data.factory_vid_pids.gen_ids_v2.primary_pid));
            Logging.Add(String.Format("PID2              : 0x{0:X4}", data.factory_vid_pids.gen_ids_v2.secondary_pid));
            Logging.Add(String.Format("PID3              : 0x{0:X4}", data.factory_vid_pids.gen_ids_v2.third_pid));

            Logging.Add(String.Format("mac_version       : 0x{0:X8}", data.mac_version));
            Logging.Add(String.Format("rfic_version      : 0x{0:X2}", data.rfic_version));
            Logging.Add(String.Format("bb_verison        : 0x{0:X2}", data.bb_verison));
            Logging.Add(String.Format("product_name      : {0} ({1})", BitConverter.ToString(data.product_name), data.ProductName));
            Logging.Add(String.Format("board_revision    : 0x{0:X2}", data.board_revision));
            Logging.Add(String.Format("rsvd1             : {0}", BitConverter.ToString(data.rsvd1)));
            Logging.Add(String.Format("serial_number     : {0}", BitConverter.ToString(data.serial_number)));
            Logging.Add(String.Format("rsvd2             : {0}", BitConverter.ToString(data.rsvd2)));
            Logging.Add(String.Format("crc32             : 0x{0:X8}", data.crc32));

            // VID and PID always come from the gen_ids_v2 fields here, whatever
            // mac_ch_map_data.version says, while VerifyFirmware picks the layout by version.
            vid = data.factory_vid_pids.gen_ids_v2.primary_vid;
            pid = data.factory_vid_pids.gen_ids_v2.primary_pid;
          } else {
            retVal = false;
          }

          if (FlashHelper.imp_readBootManTable(out bmt)) {
            Logging.Add("== BootManager Table ==");
            Logging.Add(String.Format("bm_table_version      : 0x{0:X8}", bmt.bm_table_version));
            Logging.Add(String.Format("first_image_address   : 0x{0:X8}", bmt.fw_address_struct.first_image_address));
            Logging.Add(String.Format("second_image_address  : 0x{0:X8}", bmt.fw_address_struct.second_image_address));
            Logging.Add(String.Format("third_image_address   : 0x{0:X8}", bmt.fw_address_struct.third_image_address));
          } else {
            retVal = false;
          }

          if (FlashHelper.imp_getBootSelect(out zBootSelect)) {
            Logging.Add(String.Format("bootSelect      : {0}", zBootSelect));
          } else {
            retVal = false;
          }

          if (FlashHelper.imp_getImageHeader(T_E_BOOT_IMAGE_OPTION.BOOT_ONE, out header)) {
            Logging.Add("== Firmware ImageHeader ==");
            Logging.Add(String.Format("magic      : 0x{0:X8}", header.magic));
            Logging.Add(String.Format("rev        : 0x{0:X8}", header.rev));
            Logging.Add(String.Format("size       : 0x{0:X8}", header.size));
            Logging.Add(String.Format("crc        : 0x{0:X8}", header.crc));
            Logging.Add(String.Format("status     : 0x{0:X4}", header.status));
            Logging.Add(String.Format("flags      : 0x{0:X4}", header.flags));
            Logging.Add(String.Format("type       : 0x{0:X2}", header.type));
            Logging.Add(String.Format("sequence   : 0x{0:X2}", header.sequence));
            Logging.Add(String.Format("rsvd       : 0x{0:X4}", header.rsvd));
            Logging.Add(String.Format("version    : {0}", BitConverter.ToString(header.version)));
            Logging.Add(String.Format("header_crc : 0x{0:X8}", header.header_crc));
            Logging.Add(String.Format("rsvd2      : 0x{0:X8}", header.rsvd2));

            if (String.IsNullOrEmpty(header.Version)) {
              header.Version = "UNKNOWN";
            }

            // The version is appended, so any text already in the builder comes before it and is
            // included in the digit search below.
            versionString.Append(header.Version);

            try {
              string v = versionString.ToString();
              ushort svn = 0;
              
              if (!string.IsNullOrEmpty(v)) {
                // The first run of digits is taken as the SVN number, so "r1234-x" gives 1234 and
                // its approximate build date. A run above 65535 fails TryParse, and svn stays 0
                // but is still passed to GetApproximateDateForSvnVersion. With no digits, as with
                // "UNKNOWN", firmwareDate is left unchanged.
                var m = Regex.Match(v, @"(\d+)");
                if (m.Success) {
                  ushort.TryParse(m.Groups[1].Value, out svn);
                  DateTime dt = AlfHelper.GetApproximateDateForSvnVersion(svn);
                  firmwareDate = dt;
                }
              }
            } catch (Exception ex) { 
              Logging.Add(ex);
            }
          } else {
            retVal = false;
          }

          // Next we need to determine what firmware type the chip can accept
          if (FlashHelper.imp_get_boot_rom_type(out zRomType)) {
            Logging.Add(string.Format("Rom Type: {0}", zRomType));
          } else {
            Logging.Add(string.Format("FlashTest.ExtractFirmwareInfo: Failed to get ROM type."), MessageLevel.Error);
            retVal = false;
          }
        } else {
          retVal = false;
        }

        return retVal;
      } catch (Exception e) {
        Logging.Add(e);
      } finally {
        flash.ClosePassthroughMode();
      }

      return false;
    }

		/// <summary>
		/// Does not talk to the device. It requires FirmwareInfoPopulated and uses the cached
		/// factory data, ROM type and image header. The whole firmware file is read into memory and
		/// parsed as an ALF file, which must report itself secure before any matching is done.
		/// </summary>
		public static FirmwareVerifyResult VerifyFirmware(IFlashable flash,FirmwareFlashWrapperServer flashWrapper) {
      byte[] firmware = null;
			T_E_BOOT_IMAGE_OPTION imgType = T_E_BOOT_IMAGE_OPTION.INVALID;
      ushort vid = 0;
      ushort pid = 0;
      bool hasErrors = false;
      bool matchedDevice = false;
			FirmwareVerifyResult result = FirmwareVerifyResult.Invalid;
			bool firmwarePathValid = false;
      bool UWBChipMatchesAlf = false;

			factory_data_t factoryData = new factory_data_t();
			string firmwarePath = null;
			try {
				if (flash.FirmwareInfoPopulated) {
					factoryData = flash.FirmwareFactoryData;
					firmwarePath = flashWrapper.FirmwarePath;
					if (System.IO.File.Exists(firmwarePath)) {
						firmwarePathValid = true;
						using (System.IO.FileStream ifs = new System.IO.FileStream(firmwarePath, System.IO.FileMode.Open, System.IO.FileAccess.Read)) {
							firmware = new byte[ifs.Length];
							ifs.Read(firmware, 0, firmware.Length);
						}

						flashWrapper.Alf = AlfFile.CreateAlf(firmware);

						if (flashWrapper.Alf != null && flashWrapper.Alf.IsAlfFileSecure) {

							// Check UWB Controller for ALF file match
							if(flash.RomType == T_E_BOOT_ROM_TYPE.BOOT_ROM_TYPE_AL5300){
								// Each known ROM type maps to one chipset flag, and the ALF
								// matches when that bit is set in ElfUwbChipset, so an ALF listing
								// several chipsets matches each of them. Any other ROM type leaves
								// UWBChipMatchesAlf false, which makes the result Invalid.
								UWBChipMatchesAlf = (flashWrapper.Alf.Header.ElfUwbChipset & ValdanoUltrawidebandChip.Valdano5300) == ValdanoUltrawidebandChip.Valdano5300;
							} else if (flash.RomType == T_E_BOOT_ROM_TYPE.BOOT_ROM_TYPE_AL5301) {
								UWBChipMatchesAlf = (flashWrapper.Alf.Header.ElfUwbChipset & ValdanoUltrawidebandChip.Valdano5301) == ValdanoUltrawidebandChip.Valdano5301;
              } else if (flash.RomType == T_E_BOOT_ROM_TYPE.BOOT_ROM_TYPE_AL5350) {
                UWBChipMatchesAlf = (flashWrapper.Alf.Header.ElfUwbChipset & ValdanoUltrawidebandChip.Valdano5350) == ValdanoUltrawidebandChip.Valdano5350;
              }

              // Check product type of ALF file - set proper image type
              if (flashWrapper.Alf.Header.ElfProductType == ValdanoProductCategory.BRIDGE ||
                  flashWrapper.Alf.Header.ElfProductType == ValdanoProductCategory.BRIDGE_MSD ||
                  flashWrapper.Alf.Header.ElfProductType == ValdanoProductCategory.DWA) {

                // The product category picks the boot image slot. An unrecognised category only
                // logs an error and leaves imgType INVALID; it does not fail verification.
                imgType = T_E_BOOT_IMAGE_OPTION.BOOT_ONE;
			        } else if (flashWrapper.Alf.Header.ElfProductType == ValdanoProductCategory.WHCI) {
				        imgType = T_E_BOOT_IMAGE_OPTION.BOOT_WHCI;
			        } else if (flashWrapper.Alf.Header.ElfProductType == ValdanoProductCategory.RET) {
				        imgType = T_E_BOOT_IMAGE_OPTION.BOOT_RET;
			        } else { 
                Logging.Add(string.Format("FlashTest.VerifyFirmware: Invalid image type."), MessageLevel.Error);
              }

              // Check VIDPIDs
					    switch (factoryData.mac_ch_map_data.version) {
	                // Factory data versions 2 to 4 hold one VID with up to three PIDs, which are
	                // tried in order until IsVidPidSupported accepts one. Other versions hold two
	                // full VID/PID pairs. vid and pid are left at the last pair tried, and that
	                // pair is logged on a match.
	                case FactoryDataVersion.Version2:
	                case FactoryDataVersion.Version3:
	                case FactoryDataVersion.Version4:
	                  vid = factoryData.factory_vid_pids.gen_ids_v2.primary_vid;
	                  pid = factoryData.factory_vid_pids.gen_ids_v2.primary_pid;

	                  if (!matchedDevice) {
	                    matchedDevice = flashWrapper.Alf.IsVidPidSupported(vid, pid);
	                  }

	                  if (!matchedDevice) {
	                    pid = factoryData.factory_vid_pids.gen_ids_v2.secondary_pid;
	                    matchedDevice = flashWrapper.Alf.IsVidPidSupported(vid, pid);
	                  }

	                  if (!matchedDevice) {
	                    pid = factoryData.factory_vid_pids.gen_ids_v2.third_pid;
	                    matchedDevice = flashWrapper.Alf.IsVidPidSupported(vid, pid);
	                  }
	                  break;
	                case FactoryDataVersion.Generic:
	                default:
	                  vid = factoryData.factory_vid_pids.gen_ids.primary_vid;
	                  pid = factoryData.factory_vid_pids.gen_ids.primary_pid;

	                  if (!matchedDevice) {
	                    matchedDevice = flashWrapper.Alf.IsVidPidSupported(vid, pid);
	                  }

	                  if (!matchedDevice) {
	                    vid = factoryData.factory_vid_pids.gen_ids.secondary_vid;
	                    pid = factoryData.factory_vid_pids.gen_ids.secondary_pid;
	                    matchedDevice = flashWrapper.Alf.IsVidPidSupported(vid, pid);
	                  }
	                  break;
	              }

              if (matchedDevice) {
                Logging.Add(string.Format("Found Matching Product: Vid:{0} Pid:{1}", vid, pid));
              }

              // Check Products
              foreach (ValdanoProductModel m in Enum.GetValues(typeof(ValdanoProductModel))) {
                // A model flag counts only if all of its bits are set in ElfProductsSupported. A
                // case-insensitive name match sets matchedDevice even when no VID/PID pair
                // matched, so either check alone is enough.
                if (m != ValdanoProductModel.INVALID && (m & (flashWrapper.Alf.Header.ElfProductsSupported)) == m) {

                  var name = AlfHelper.GetString(m);
                  Logging.Add(string.Format("VerifyFirmware: Checking if '{0}' matches '{1}'.", name, factoryData.ProductName));
                  if (string.Equals(name, factoryData.ProductName, StringComparison.OrdinalIgnoreCase )) {
                    Logging.Add(string.Format("Found Matching Product: {0}", name));
                    matchedDevice = true;
                    break;
                  }
                }
              }

            } else {
              // Invalid Alf file
              Logging.Add("FlashTest.VerifyFirmware: Alf File is not secure, the hash data does not match the expected value.", MessageLevel.Error);
            }
          } else {
            // File doesn't exist
            Logging.Add("FlashTest.VerifyFirmware: Firmware file could not be located.", MessageLevel.Error);
          }
        } else {
          // FactoryData not populated yet
          Logging.Add("FlashTest.VerifyFirmware: Firmware info has not been populated yet.", MessageLevel.Error);
        }
      } catch (Exception e) {
        hasErrors = true;
        Logging.Add(e);
      } finally {
        // Dump Alf Results into firmware package
        try {
          // Running in finally, this sets FirmwareResult even after an exception. A matched device
          // on a matching chipset is checked first.
          if (matchedDevice && UWBChipMatchesAlf) {
            // The ALF header's SVN is compared with the first digit run of the device's current
            // header version. For example, ALF 1500 against device "v1420" gives ValidNewer; equal
            // numbers give ValidSameVersion, and a lower ALF number gives ValidOlder.
            int fwSvn = 0;
            int expSvn = 0;

            try {
              fwSvn = flashWrapper.Alf.Header.ElfSvnVersion;

              if (!string.IsNullOrEmpty(flash.FirmwareHeader.Version)) {
                var m = Regex.Match(flash.FirmwareHeader.Version, @"(\d+)");
                if (m.Success) {
                  int.TryParse(m.Groups[1].Value, out expSvn);
                }
              }
            } catch (Exception e) {
              Logging.Add(e);
            }

            if (fwSvn > 0 && expSvn > 0) {
              if (fwSvn == expSvn) {
                result = FirmwareVerifyResult.ValidSameVersion;
              } else if (fwSvn > expSvn) {
                result = FirmwareVerifyResult.ValidNewer;
              } else { //expSvn > fwSvn
                result = FirmwareVerifyResult.ValidOlder;
              }
            } else {
              // If either number is 0 or less, or could not be parsed (for instance a device
              // version of "UNKNOWN"), the file is treated as newer.
              result = FirmwareVerifyResult.ValidNewer;
            }
					} else if (!firmwarePathValid) {
						result = FirmwareVerifyResult.InvalidFirmwareNotFound;
          } else if (hasErrors) {
            result = FirmwareVerifyResult.Invalid;
          } else if (!matchedDevice || !UWBChipMatchesAlf ) {
            if (!UWBChipMatchesAlf) {
              Logging.Add("FlashTest.RunMe: UWB Chipset does not match the firmware file.", MessageLevel.Error);
            } else if (!matchedDevice) {
              Logging.Add("FlashTest.RunMe: Firmware file does not match the hardware.", MessageLevel.Error);
            }

            result = FirmwareVerifyResult.Invalid;
					} else {
            result = FirmwareVerifyResult.Invalid;
          }

          // FirmwareResult is written even when verification threw, replacing any earlier result.
          flashWrapper.FirmwareResult = result;

          // Only results that sort at or above ValidNewer in the enum copy the version, the
          // creation date and the image slot to the wrapper. The version has the form "{product
          // type}-{SVN}", for example "BRIDGE-1500". FlashMe applies the same threshold.
          if (result >= FirmwareVerifyResult.ValidNewer) {
            flashWrapper.FirmwareVersion = string.Format("{0}-{1}", flashWrapper.Alf.Header.ElfProductType, flashWrapper.Alf.Header.ElfSvnVersion);
            flashWrapper.FirmwareDate = flashWrapper.Alf.Header.ElfCreationDate;
            flashWrapper.FirmwareImg = imgType;
          }
        } catch (Exception e) {
          Logging.Add(e);
        }

			}
			return result;
		}

    /// <summary>
    /// The guards run in order: the stored verify result, cached device info, an ELF payload of at
    /// least 256 bytes, then passthrough. The first two return false without setting Event; the
    /// last two set Event to Error.
    /// </summary>
    public static bool FlashMe(IFlashable flash, FirmwareFlashWrapperServer flashWrapper) {

      try {
        FlashHelper.InitializeFlashInterface(flash, flashWrapper);

        if (flashWrapper.FirmwareResult < FirmwareVerifyResult.ValidNewer) {
          Logging.Add("FlashTest.RunMe: Firmware file does not match the hardware.", MessageLevel.Error);
          Logging.Add("FlashTest.RunMe: Firmware has not been validated - run VerifyFirmware first.", MessageLevel.Error);
          return false;
        }

        if (!flash.FirmwareInfoPopulated) {
          Logging.Add("FlashTest.RunMe: Firmware info hasn't been populated yet.", MessageLevel.Error);
          return false;
        }

        if (flashWrapper.Alf.ElfFileData == null || flashWrapper.Alf.ElfFileData.Length < 256) {
          Logging.Add("FlashTest.RunMe: Firmware bytes are not set - or too short to be a serious image.", MessageLevel.Error);
          flashWrapper.Event = FirmwareFlashEvent.Error;
          return false;
        }

        if (!(flash.PassThroughEnabled || flash.OpenPassthroughMode())) {
          Logging.Add("FlashTest.RunMe: Passthrough was unable to be enabled.", MessageLevel.Error);
          flashWrapper.Event = FirmwareFlashEvent.Error;
          return false;
        }

        Logging.Add(String.Format("Updating from {0} to {1}", flash.FirmwareHeader.Version, flashWrapper.FirmwareVersion));

        // Because && short-circuits, the slot is selected for boot only after programming
        // succeeds, and if either step fails Event becomes FirmwareFlashFailed. An exception here
        // leaves Event unchanged and returns false once finally has closed passthrough.
        if (FlashHelper.imp_programImage(flashWrapper.FirmwareImg, flashWrapper.Alf.ElfFileData, flashWrapper.FirmwareVersion)
            && FlashHelper.imp_selectForBoot(flashWrapper.FirmwareImg)) {

          flashWrapper.SetProgress(100f);
          flashWrapper.Event = FirmwareFlashEvent.FirmwareFlashCompleted;

          Logging.Add("FlastTest.RunMe: Flashing has completed successfully.");
          return true;
        } else {

          flashWrapper.Event = FirmwareFlashEvent.FirmwareFlashFailed;
          Logging.Add("FlastTest.RunMe: Flashing has FAILED!!!!!!", MessageLevel.Critical);
          return false;
        }
      } catch (Exception e) {
        Logging.Add(e);
      } finally {
        flash.ClosePassthroughMode();
      }

      return false;
    }
  }
}
