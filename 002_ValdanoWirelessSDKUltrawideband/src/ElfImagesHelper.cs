/*
 * Maps a UWB chip type to an embedded firmware resource name and a product label, then reads that
 * resource's bytes from the executing assembly. ExtractElfImage chooses the name and label and
 * passes the name to ExtractProductElfData. ExtractProductElfData scans the manifest resources and
 * copies the first match into a buffer. Both methods log exceptions instead of throwing, and
 * report success only as a non-null byte array.
 */
using Valdano.Utility.Log;
using System.IO;
using System.Reflection;
using System;
using USW64 = Valdano.Wireless.SDK.Ultrawideband;

namespace Valdano.Wireless.SDK.Ultrawideband
{
    /// <summary>
    /// a static helper that extracts the contents of a embedded firmware image
    /// </summary>
    internal static class ElfImagesHelper
    {
        /// <summary>
        /// Appended to both product labels, so with 19678 a 5300 or 5301 chip yields
        /// "AL530x_HWA_19678"; changing it changes every label built afterwards.
        /// </summary>
        public static int ElfSvnFirmwareVersion = 19678;

        private static readonly string ElfFirmwareImageName530x = "AL530x_HWA.elf";
        private static readonly string ElfFirmwareImageName6301 = "AL6301_HWA.elf";

        /// <summary>extracts a given image data object's image</summary>
        /// <param name="chip">the type of UWB chip on the device</param>
        /// <param name="elfData">the array of firmware bytes</param>
        /// <param name="productName">the product platform(s) that the image supports</param>        
        public static bool ExtractElfImage(ElfToAlf.ValdanoUltrawidebandChip chip, out byte[] elfData, out string productName)
        {
            string imageName = null;
            elfData = null;
            productName = null;

            try
            {
                // A chip value not listed here leaves imageName null, so no extraction runs and
                // false is returned with productName still null.
                switch (chip)
                {
                    case ElfToAlf.ValdanoUltrawidebandChip.Valdano5300:
                    case ElfToAlf.ValdanoUltrawidebandChip.Valdano5301:
                        productName = string.Format("AL530x_HWA_{0}", ElfSvnFirmwareVersion);
                        imageName = ElfFirmwareImageName530x;
                        break;

                    case ElfToAlf.ValdanoUltrawidebandChip.Valdano6301:
                        productName = string.Format("AL6310_HWA_{0}", ElfSvnFirmwareVersion);
                        imageName = ElfFirmwareImageName6301;
                        break;
                }

                if (!string.IsNullOrEmpty(imageName))
                {
                    ExtractProductElfData(imageName, out elfData);
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
            // productName can already be set when this returns false, for example when no resource
            // matches the image name.
            return elfData != null;
        }

        /// <summary>extracts a firmware image identified by its embedded name</summary>
        /// <param name="elfName">the name of the file</param>
        /// <param name="elfData">the array of firmware bytes</param>
        public static bool ExtractProductElfData(string elfName, out byte[] elfData)
        {
            Assembly currentAssembly = null;
            elfData = null;

            try
            {
                currentAssembly = Assembly.GetExecutingAssembly();
                foreach (String resName in currentAssembly.GetManifestResourceNames())
                {
                    // A substring match rather than equality, so names carrying a namespace prefix
                    // still match; the first match in enumeration order is used.
                    if (resName.Contains(elfName))
                    {
                        using (Stream s = currentAssembly.GetManifestResourceStream(resName))
                        {
                            elfData = new byte[s.Length];
                            // Only one Read call is made; a short read discards the buffer and
                            // logs a warning instead of retrying.
                            if (s.Read(elfData, 0, elfData.Length) != elfData.Length)
                            {
                                Logging.Add("ExtractProductElfData: Did not read the file properly - the amount read was not the amount expected.", MessageLevel.Warning);
                                elfData = null;
                            }
                            s.Close();
                            // Stops after the first matching resource even when its read failed,
                            // so later matches are never tried.
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
            return elfData != null;
        }


    }
}
