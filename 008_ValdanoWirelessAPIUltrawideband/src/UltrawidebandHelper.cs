namespace Valdano.Wireless.API.Ultrawideband
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;

    using Valdano.Utility;
    using Log = Valdano.Utility.Log;
    using Valdano.Utility.Helpers;
    using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
    using Valdano.Wireless.Core;

    using Microsoft.Win32;

    /// <summary>
    /// A helper class for working with Ultrawideband-related functions and
    /// properties.
    /// </summary>
    public static class UltrawidebandHelper
    {
        #region Constants
        /// <summary>
        /// The maximum length for the device's friendly name.
        /// </summary>
        public const int MaxFriendlyNameLength = 32;
        #endregion

        #region Accessors
        /// <summary>
        /// Gets the vendor, provided by the driver.
        /// </summary>
        public static UInt32 Vendor
        {
            get
            {
                // This returns 0 when the key or the value is missing, or on any error. GetValue's
                // default of 0 covers a missing value.
                UInt32 retVal = 0;

                RegistryKey regKey = null;
                Object regVal = null;

                try
                {
                    regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Valdano\\WusbManager",
                                                          RegistryKeyPermissionCheck.ReadSubTree);

                    if (regKey != null)
                    {
                        regVal = regKey.GetValue("Vendor", 0);

                        if (regVal != null)
                            retVal = Convert.ToUInt32(regVal);

                        regKey.Close();
                    }
                }
                catch (Exception ex)
                {
                    Log.Logging.Add(ex);
                }

                return retVal;
            }
        }

        /// <summary>
        /// Returns our behavior for prioritizing the FFI band group.
        /// If true, the FFI band group will be prioritized during channel scan operations.
        /// </summary>
        private static bool PrioritizeFFI
        {
            get
            {
                bool retVal = false;

                RegistryKey regKey = null;
                Object regVal = null;
                
                try
                {
                    regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Valdano\\WusbManager",
                                                          RegistryKeyPermissionCheck.ReadSubTree);

                    if (regKey != null)
                    {
                        regVal = regKey.GetValue("PrioritizeFFI", 0);

                        if (regVal != null)
                            retVal = Convert.ToUInt32(regVal) != 0;

                        regKey.Close();
                    }
                }
                catch (Exception ex)
                {
                    Log.Logging.Add(ex);
                }

                return retVal;
            }
        }
        #endregion

        #region WUSB class / device type helper functions
        /// <summary>
        /// Determines whether a particular WUSB device type is a dock.
        /// </summary>
        /// <param name="devType">Type of the dev.</param>
        /// <returns>True if the device type is a dock.</returns>
        public static bool IsDock(ValdanoWusbDeviceType devType)
        {
            return (devType == ValdanoWusbDeviceType.fd_device_type_dock_one_radio)
                || (devType == ValdanoWusbDeviceType.fd_device_type_dock_two_radio)
                || (devType == ValdanoWusbDeviceType.fd_device_type_han_shin_2Radio)
                || (devType == ValdanoWusbDeviceType.fd_device_type_dock_two_radio)
                || (devType == ValdanoWusbDeviceType.fd_device_type_dock_one_radio);
        }

        /// <summary>
        /// Determines whether a particular WUSB device type is a monitor.
        /// </summary>
        /// <param name="devType">Type of the dev.</param>
        /// <returns>True if the device type is a monitor.</returns>
        public static bool IsMonitor(ValdanoWusbDeviceType devType)
        {
            return (devType == ValdanoWusbDeviceType.fd_device_type_monitor);
        }
        #endregion

        #region UWB phy channels / band group helper functions
        /// <summary>
        /// Returns the band group for a particular PHY channel.
        /// </summary>
        /// <param name="phyChannel">The phy channel.</param>
        /// <returns>The band group corresponding to the specified PHY channel.</returns>
        public static UwbBandGroups GetBandGroup(this UwbPhyChannels phyChannel)
        {
            UwbPhyChannelLinkAttribute[] phyChannelLinkAttributes = null;
            try
            {
                // The band group is read from the UwbPhyChannelLinkAttribute on the enum field. A
                // combined or unnamed value has no matching field, and a field without the
                // attribute fails at [0]. Both cases fall through to FFI.
                FieldInfo fi = phyChannel.GetType().GetField(phyChannel.ToString());
                phyChannelLinkAttributes = (UwbPhyChannelLinkAttribute[])fi.GetCustomAttributes(typeof(UwbPhyChannelLinkAttribute), false);
                return phyChannelLinkAttributes[0].BandGroup;
            }
            catch (Exception)
            {
            }

            // on error assume FFI.
            return UwbBandGroups.BandGroup1_FFI;
        }

        public static uint GetChannelNumber(this UwbPhyChannels phyChannel)
        {
            // Example: Channel_29 gives 29. An unnamed value makes GetName return null, so Replace
            // throws, and the result is 0 after logging.
            uint u32RetVal = 0;
            string strTmp = null;

            try
            {
                strTmp = Enum.GetName(typeof(UwbPhyChannels), phyChannel);
                strTmp = strTmp.Replace("Channel_", "");
                uint.TryParse(strTmp, out u32RetVal);
            }
            catch (Exception e)
            {
                Log.Logging.Add(e);
            }

            return u32RetVal;
        }

        public static UwbPhyChannels GetChannelValue(uint phyChannel)
        {
            // An input of 0 returns (UwbPhyChannels)0. Example: 13 gives Channel_13. A number with
            // no Channel_ member throws in Enum.Parse, is logged, and returns 0.
            UwbPhyChannels retVal = (UwbPhyChannels) 0;

            try
            {
                if (phyChannel > 0)
                {
                    retVal = (UwbPhyChannels) Enum.Parse(typeof (UwbPhyChannels), string.Format("Channel_{0}",phyChannel));
                }
            }
            catch (Exception e)
            {
                Log.Logging.Add(e);
            }
            return retVal;
        }

        public static List<UwbPhyChannels> GetPhyChannels(UwbBandGroups bandGroup)
        {
            var retVal = new List<UwbPhyChannels>();

            foreach (UwbPhyChannels phyChannel in Enum.GetValues(typeof(UwbPhyChannels)))
            {
                UwbBandGroups bg = GetBandGroup(phyChannel);
                // A channel is kept only if every band group flag of its own group is also set in
                // bandGroup.
                bool isSetInAllBandGroups = true;

                foreach (UwbBandGroups tmp in Enum.GetValues(typeof(UwbBandGroups)))
                {
                    if (FlagsEnumHelper<UwbBandGroups>.IsSet(bg, tmp) && !FlagsEnumHelper<UwbBandGroups>.IsSet(bandGroup, tmp))
                    {
                        isSetInAllBandGroups = false;
                        break;
                    }
                }

                if (isSetInAllBandGroups)
                    retVal.Add(phyChannel);
            }

            return retVal;
        }
	

        /// <summary>
        /// Attempts to find the next best channel to use for beaconing based on the following algorithm:
        /// 1) Pick the next best channel in the prioritized band group.
        /// 2) If no suitable channel was found in the prioritized band group, pick based on the next supported band group. 
        /// </summary>
        /// <param name="occupiedChannels">The occupied channels.</param>
        /// <param name="channelsToSearch">The channels to search.</param>
        /// <param name="supportedBandGroups">The supported band groups.</param>
        /// <param name="vendor">The vendor.</param>
        /// <param name="region">The region.</param>
        public static UwbPhyChannels FindNextBestChannel(UwbPhyChannels occupiedChannels, UwbPhyChannels channelsToSearch, UwbBandGroups supportedBandGroups, uint vendor, RegionIdentifier region)
        {
            // A value of 0 means no channel chosen yet. The loops below rely on this to detect
            // success.
            UwbPhyChannels phyChannel = 0;
            UwbBandGroups phyChannelBandGroup = 0;
            UwbBandGroups prioritizedBandGroup = supportedBandGroups;
            ArrayList orderedChannelList = null;

            try
            {
                // Check for PHY channel preference
                if (region == RegionIdentifier.China && vendor == 0x00098CDF)
                    prioritizedBandGroup = UwbBandGroups.BandGroup6_TFI;                        

                // This is a copy, so the channels added below never change the static
                // ScanOrderList.
                orderedChannelList = new ArrayList(ScanOrderList);

                // Put any channel not in our hard-coded scan order list at the end in arbitrary order
                foreach (UwbPhyChannels allPhyChannels in Enum.GetValues(typeof(UwbPhyChannels)))
                {
                    // Channels are tested as flags, meaning a channel counts only if all its bits
                    // are in channelsToSearch.
                    if ((allPhyChannels & channelsToSearch) == allPhyChannels)
                    {
                        bool inScanOrderList = false;
                        for (int i = 0; i < ScanOrderList.Length; i++)
                        {
                            if (ScanOrderList[i] == allPhyChannels)
                            {
                                inScanOrderList = true;
                                break;
                            }
                        }
                        if (!inScanOrderList)
                        {
                            orderedChannelList.Add(allPhyChannels);
                        }
                    }
                }

                int j;
                // Pass 0 accepts only prioritized band groups. Passes 1 and 2 accept any supported
                // group and see the same inputs.
                for (j = 0; j < 3; j++)
                {
                    foreach (UwbPhyChannels allPhyChannels in orderedChannelList)
                    {
                        // The list also holds scan order channels outside channelsToSearch, so
                        // this filter is still needed here.
                        if ((allPhyChannels & channelsToSearch) == allPhyChannels)
                        {
                            if ((occupiedChannels & allPhyChannels) == allPhyChannels)
                            {
                                Log.Logging.Add(string.Format("Skipping scanning of channel '{0}', it's already been classified as occupied.", allPhyChannels), Log.MessageLevel.Informational);
                                continue;
                            }

                            phyChannelBandGroup = GetBandGroup(allPhyChannels);

                            if ((supportedBandGroups & phyChannelBandGroup) != phyChannelBandGroup)
                            {
                                Log.Logging.Add(string.Format("Skipping scanning of channel '{0}', because our host does not support band group '{1}'", allPhyChannels, phyChannelBandGroup), Log.MessageLevel.Informational);
                                continue;
                            }
                            // All other channels will be in our preferred band group, with the
                            // exception of the fallback scan below.
                            if (j == 0 && (prioritizedBandGroup & phyChannelBandGroup) != phyChannelBandGroup)
                            {
                                Log.Logging.Add(string.Format("Skipping scanning of channel '{0}', because the band group '{1}' is not prioritized.", allPhyChannels, phyChannelBandGroup), Log.MessageLevel.Informational);
                                continue;
                            }
                            phyChannel = allPhyChannels;
                            // This break leaves only the inner foreach. The check after it stops
                            // the outer passes.
                            break;
                        }
                    }
                    if (phyChannel != 0)
                        break;
                }

                if (phyChannel == 0)
                {
                    // The fallback is always Channel_15, whether or not it is occupied or
                    // supported.
                    phyChannel = UwbPhyChannels.Channel_15;
                    Log.Logging.Add(string.Format("No suitable channel could be chosen - picking a random channel: {0}", phyChannel), Log.MessageLevel.Warning);
                }
            }
            catch (Exception e)
            {
                // After an exception the value chosen so far is returned, which can be 0.
                Log.Logging.Add(e);
            }

            return phyChannel;
        }

        /// <summary>
        /// The position in this array is the scan preference. Earlier entries win when they are
        /// free and in a supported band group.
        /// </summary>
        private static readonly UwbPhyChannels[] ScanOrderList = {
          UwbPhyChannels.Channel_29, UwbPhyChannels.Channel_30, UwbPhyChannels.Channel_31,   // BG 6
          UwbPhyChannels.Channel_53, UwbPhyChannels.Channel_54, UwbPhyChannels.Channel_55,   // BG 6
          UwbPhyChannels.Channel_13, UwbPhyChannels.Channel_14, UwbPhyChannels.Channel_15,   // BG 5
          UwbPhyChannels.Channel_25, UwbPhyChannels.Channel_26, UwbPhyChannels.Channel_27, UwbPhyChannels.Channel_28,   // BG 4
          UwbPhyChannels.Channel_49, UwbPhyChannels.Channel_50, UwbPhyChannels.Channel_51, UwbPhyChannels.Channel_52,   // BG 4
          UwbPhyChannels.Channel_9, UwbPhyChannels.Channel_10, UwbPhyChannels.Channel_11, UwbPhyChannels.Channel_12,    // BG 3
        };
        #endregion
    }
}
