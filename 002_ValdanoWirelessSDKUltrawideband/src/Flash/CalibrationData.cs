/*
 * Holds the raw calibration date stamp and the fixed constants for the baseband calibration block:
 * band-group support bits, TPC packing sizes and masks, the flash sector and storage identifiers,
 * and temperature and gain defaults. The one piece of logic is the Date property, which turns the
 * stamp's BCD year plus binary day and month into a DateTime and falls back to DateTime.MinValue
 * when they don't form a valid date.
 */
using System;
using System.Linq;
using Valdano.Wireless.Core;
using Valdano.Utility;
using Valdano.Utility.Log;

namespace Valdano.Wireless.SDK.Ultrawideband.Flash
{
    /// <summary>
    /// Raw date stamp as stored: day and month are used as plain binary numbers, while the year is
    /// BCD, so Date must convert the year before building a DateTime.
    /// </summary>
    internal struct CalDateStampVals_t
    {
        public byte u8Day;   // Day calibrated
        public byte u8Month; // Month calibrated
        public ushort u16Year; // Year calibrated in BCD format

        /// <summary>
        /// Converts the HEX DateTimes to User Friendly/Usable DateTime
        /// </summary>
        public DateTime Date
        {
            get
            {
                DateTime retDate = DateTime.MinValue;
                int yearParsed = 0;
                try
                {
                    // Printing the BCD year as four hex digits yields its decimal digits, e.g.
                    // 0x0123 becomes "0123" and parses to 123; a nibble above 9 prints as a
                    // letter, so Parse throws.
                    yearParsed = Int32.Parse(String.Format("{0:X4}", u16Year));
                    // An out-of-range month or day, or a year of 0, also throws here.
                    retDate = new DateTime(yearParsed, u8Month, u8Day);
                }
                catch (Exception) { }
                // Every failure is swallowed, so callers receive DateTime.MinValue instead of an
                // exception and should treat it as "no valid stamp".
                return retDate;
            }
        }
    }

    internal static class CalibrationData
    {
        public const int BBP_SUPPORTED_BG_MAP_1 = (1 << 0);
        public const int BBP_SUPPORTED_1 = 1;
        public const int BBP_SUPPORTED_BG_MAP_2 = (1 << 1);
        public const int BBP_SUPPORTED_2 = 1;
        public const int BBP_SUPPORTED_BG_MAP_3 = (1 << 2);
        public const int BBP_SUPPORTED_3 = 1;
        public const int BBP_SUPPORTED_BG_MAP_4 = (1 << 3);
        public const int BBP_SUPPORTED_4 = 1;
        public const int BBP_SUPPORTED_BG_MAP_5 = (1 << 4);
        public const int BBP_SUPPORTED_5 = 1;
        public const int BBP_SUPPORTED_BG_MAP_6 = (1 << 5);
        public const int BBP_SUPPORTED_6 = 1;
        /// <summary>
        /// 63 is the OR of the six map bits above (1|2|4|8|16|32), one bit per band group.
        /// </summary>
        public const int BBP_SUPPORTED_BG_MAP = 63;
        public const int BBP_SUPPORTED_BG_NUM = 6;

        public const int RFIC_DC_COMP_MAX_PACKED_BYTES = 36;

        public const int BBP_NUM_BANDS_IN_BG = 3;
        public const int BBP_NUM_BANDGROUPS_MAX = 6;

        // BBP Calibration Block Definitions
        public const byte BBP_NUM_WORDS_PACKED_TPC = 3;
        /// <summary>
        /// Six 5-bit TPC values per word fill 30 bits; 0x1F masks a single value and 0x3FFFFFFF
        /// masks all 30 low bits of a packed word.
        /// </summary>
        public const byte BBP_NUM_PACKED_TPC_PER_WORD = 6;
        public const byte BBP_NUM_TPC_BITS = 5;
        public const int BBP_TPC_VALUE_MASK = 0x1F;
        public const int BBP_LAST_TPC_VALUE_MASK = 0x3FFFFFFF;

        // the location we will write to/read from in Flash on the BBP ADC & DAC
        public const byte BBP_FLASH_STORAGE_SECTOR = 127;

        // for Flash
        public static readonly int BBP_FLASH_STORAGE_VERSION = 196612; // version for flash storage
        public static readonly int BBP_FLASH_STORAGE_KEY1 = 1163084098;
        public static readonly int BBP_FLASH_STORAGE_KEY2 = 1145979202;
        // for Temperature
        public static readonly int BBP_TEMP_CHANGE_THRESHOLD = 1; // 1 deg Celsius
        public static readonly int BBP_DEFAULT_INITIAL_GAIN_DBFS = -15;
    }
}
