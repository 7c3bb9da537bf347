/*
 * A static localization layer that turns program enums into display text for the current UI
 * culture. Start must run before any lookup. It searches below the startup folder for a satellite
 * resources DLL matching the culture, builds a ResourceManager over it, and keeps the resources
 * embedded in this assembly as the English fallback; with no satellite, the embedded resources
 * become the only manager. Each GetString overload maps its enum value to a CompactWusbStrings key
 * and resolves it through GetString(CompactWusbStrings), which looks the key up by its enum member
 * name. Stop drops both managers so Start can build them again. Failures are logged and the
 * lookups return empty text instead of throwing.
 */
using System;
using System.Text;
using System.Windows;
using System.Threading;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Security;
using System.Windows.Forms;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Wireless.Core;
using Valdano.Utility.Log;
using Log = Valdano.Utility.Log;

namespace Valdano.WusbLite
{
    /// <summary>
    /// Provides a simple interface to local depdendency localization.
    /// </summary>
    internal static class CompactWusbStringsHelper
    {
        #region Member Variables
        /// <summary>
        /// Base name of the neutral resources embedded in this assembly. Start appends the culture
        /// name when reading a satellite, so "de-DE" gives
        /// "Valdano.WusbLite.Strings.Strings.de-DE".
        /// </summary>
        private static readonly string SharedStringResources = "Valdano.WusbLite.Strings.Strings";
        //WARNING: Do not change this value without changing the way you build the satteliate assembly.
        private static readonly string LocalizationSatteliteAssemblyName = "WusbLite.resources.dll";
        /// <summary>
        /// Primary manager used by every lookup. It reads the satellite assembly when one loaded,
        /// otherwise the embedded neutral resources. It is null before Start and after Stop.
        /// </summary>
        private static ResourceManager StringManager = null;
        /// <summary>
        /// Set only when a satellite manager was built, so the embedded strings can fill keys the
        /// satellite lacks; null otherwise.
        /// </summary>
        private static ResourceManager EnglishStringManager = null;
        /// <summary>
        /// Makes Start run its body once until Stop resets it; GetString returns an empty string
        /// while this is false.
        /// </summary>
        private static bool Started = false;
        #endregion

        #region Public Methods
        /// <summary>
        /// Builds the managers in two stages: first a satellite manager for the UI culture, then
        /// the embedded manager as either the primary or the English fallback. Calling it again
        /// before Stop does nothing.
        /// </summary>
        public static void Start()
        {
            if (Started == false)
            {
                try
                {
                    Assembly LocalizationAssembly = null;
                    AssemblyName LocalizationAssemblyName = null;

                    // Null for an English UI culture, when no matching folder is found, or when
                    // the DLL cannot be loaded; in those cases only the embedded resources are
                    // used.
                    LocalizationAssembly = GetLocalizationAssembly();
                    if (LocalizationAssembly != null)
                    {
                        LocalizationAssemblyName = LocalizationAssembly.GetName();

                        // The resource set is read directly from the loaded satellite assembly
                        // under a culture-qualified base name, not through the normal satellite
                        // probing of the main assembly.
                        StringManager = new System.Resources.ResourceManager
                            (string.Format("{0}.{1}", SharedStringResources, LocalizationAssemblyName.CultureInfo.Name), LocalizationAssembly);
                        // tryParents is false, so only the satellite's own culture is loaded here
                        // and nothing falls back to neutral resources at this stage.
                        StringManager.GetResourceSet(LocalizationAssemblyName.CultureInfo, true, false);

                        //Prime the resource manager by pulling out one string.
                        StringManager.GetString(CompactWusbStrings.Application_Button_OK.ToString());
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while creating or priming the satellite manager discards it, so
                    // the next block installs the embedded resources as the primary manager
                    // instead.
                    Log.Logging.Add(ex);
                    StringManager = null;
                }

                try
                {
                    // No usable satellite: the embedded neutral resources become the only source
                    // and EnglishStringManager stays null.
                    if (StringManager == null)
                    {
                        StringManager = new ResourceManager(SharedStringResources, typeof(CompactWusbStringsHelper).Assembly);
                    }
                    else
                    {
                        // A satellite loaded: the embedded resources are kept as a second manager
                        // that GetString consults when the satellite returns null or empty text.
                        EnglishStringManager = new ResourceManager(SharedStringResources, typeof(CompactWusbStringsHelper).Assembly);
                    }
                }
                catch (Exception ex)
                {
                    Log.Logging.Add(ex);
                }

                // Set even if neither manager could be built; lookups then end in GetString's
                // catch and return an empty string.
                Started = true;
            }
        }

        /// <summary>
        /// Releases the cached resource sets of both managers and clears them. Resetting Started
        /// lets a later Start rebuild for a possibly changed UI culture.
        /// </summary>
        public static void Stop()
        {
            if (Started)
            {
                if (StringManager != null)
                {
                    StringManager.ReleaseAllResources();
                }
                StringManager = null;

                if (EnglishStringManager != null)
                {
                    EnglishStringManager.ReleaseAllResources();
                }
                EnglishStringManager = null;

                Started = false;
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Returns the satellite assembly for the current UI culture, or null. The full culture
        /// name (for example "de-DE") is tried first, then the two-letter language ("de"), each
        /// searched recursively under the startup folder. Exceptions are logged and yield null.
        /// </summary>
        private static Assembly GetLocalizationAssembly()
        {
            string AssemblyPath = string.Empty;
            string SatelliteDirectory = string.Empty;
            string LocalCultureInfo = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
            string LocalCultureName = Thread.CurrentThread.CurrentUICulture.Name;

            Assembly LocalizationAssembly = null;

            try
            {
                // Any culture whose two-letter language is "en" (such as "en-US" or "en-GB") skips
                // the search and relies on the embedded resources.
                if (String.Equals(LocalCultureInfo, "en", StringComparison.OrdinalIgnoreCase) == false)
                {
                    // The full culture name is tried before the bare language, so a
                    // region-specific folder takes precedence over a language-only one.
                    SatelliteDirectory = FindDirectory(Application.StartupPath, LocalCultureName);
                    if (string.IsNullOrEmpty(SatelliteDirectory))
                    {
                        SatelliteDirectory = FindDirectory(Application.StartupPath, LocalCultureInfo);
                    }

                    if (string.IsNullOrEmpty(SatelliteDirectory) == false)
                    {
                        // The path is joined with a backslash, the Windows separator that
                        // FindDirectory also splits on.
                        AssemblyPath = string.Format(@"{0}\{1}", SatelliteDirectory, LocalizationSatteliteAssemblyName);
                        if (File.Exists(AssemblyPath))
                        {
                            // LoadFile loads the DLL from this exact path rather than by
                            // assembly-name probing.
                            LocalizationAssembly = Assembly.LoadFile(AssemblyPath);
                        }
                        else
                        {
                            Log.Logging.Add(string.Format("GetLocalizationAssembly: File does not exist: {0}", AssemblyPath), MessageLevel.Warning);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Logging.Add(ex);
            }

            return LocalizationAssembly;
        }

        /// <summary>
        /// Depth-first search under searchPath for a folder whose own name starts with
        /// directoryName (ignoring case) and that directly contains a file ending in
        /// LocalizationSatteliteAssemblyName. It returns the first such full path or an empty
        /// string. A folder whose name matches but lacks the DLL is rejected without searching its
        /// subfolders. Directory errors (missing path, denied access) propagate to the caller's
        /// catch.
        /// </summary>
        private static string FindDirectory(string searchPath, string directoryName)
        {
            string directoryValue = string.Empty;
            string[] parts = null;
            bool foundParentDirectory;

            foreach (string folderName in Directory.GetDirectories(searchPath))
            {
                if (!string.IsNullOrEmpty(folderName))
                {
                    // The last backslash-separated segment is the folder's own name.
                    parts = folderName.Split('\\');
                    if (parts != null && parts.Length > 0)
                    {
                        // This is a prefix test, so "de" accepts a folder named "de-DE" as well as
                        // any other folder name beginning with "de".
                        if (parts[parts.Length - 1].StartsWith(directoryName, StringComparison.OrdinalIgnoreCase))
                        {
                            directoryValue = folderName;
                        }
                        else
                        {
                            // Non-matching folders are searched recursively; a non-empty result is
                            // already a validated path and passes the check below.
                            directoryValue = FindDirectory(folderName, directoryName);
                        }
                    }
                    // Reached both for a direct name match and for a result returned by the
                    // recursive search.
                    if(!string.IsNullOrEmpty(directoryValue))
                    {
                        //make sure both the exe and the satellite assembly is there. Otherwise, the message
                        //will be stuck in loop after loop: "Detected Application 32-bit mode but running
                        //on 64-bit Windows". In addition, only the 32 bit wusblite satellite assemblies are 
                        //included in the installer.
                        foundParentDirectory = false;
                        // EndsWith here is case-sensitive, so the DLL's name must match in case.
                        foreach (string fileName in Directory.GetFiles(directoryValue))
                        {
                            if (fileName.EndsWith(LocalizationSatteliteAssemblyName))
                            {
                                foundParentDirectory = true;
                                break;
                            }
                        }
                        if (foundParentDirectory)
                        {
                            // The first folder that has the DLL wins; remaining siblings are not
                            // enumerated.
                            break;
                        }
                        // Clearing the candidate lets the loop try the next sibling, and makes the
                        // method return empty if none qualifies.
                        directoryValue = string.Empty;
                    }
                }
            }
           
            return directoryValue;
        }
        #endregion

        #region Public Helpers for Foreign Types
        /// <summary>
        /// Looks up the enum member's name as the resource key, e.g. Application_Button_OK looks up
        /// "Application_Button_OK". When the primary returns null or empty text and an English
        /// manager exists, the embedded string is used instead. Returns an empty string when not
        /// started or when the lookup throws.
        /// </summary>
        public static string GetString(CompactWusbStrings value)
        {
            string localizedString = string.Empty;

            try
            {
                if (Started == true)
                {
                    localizedString = StringManager.GetString(value.ToString());
                    if (string.IsNullOrEmpty(localizedString) && EnglishStringManager != null)
                    {
                        localizedString = EnglishStringManager.GetString(value.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Logging.Add(ex);
            }

            return localizedString;
        }

        /// <summary>
        /// Formats the localized pattern for format with args. Any argument that is itself a
        /// CompactWusbStrings value is replaced by its localized text first; for example, args
        /// {CompactWusbStrings.Signal_Good, 5} become {"&lt;Good text&gt;", 5}. Returns empty when
        /// not started or on any error.
        /// </summary>
        public static string GetStringFormatted(CompactWusbStrings format, params object[] args)
        {
            string localizedString = string.Empty;

            try
            {
                if (Started == true)
                {
                    // Replacement writes into the caller's args array, so the caller sees the
                    // localized strings afterward. A null array or a pattern that references more
                    // arguments than given is caught and yields an empty string.
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (args[i] is CompactWusbStrings)
                        {
                            args[i] = GetString((CompactWusbStrings)args[i]);
                        }
                    }
                    localizedString = string.Format(GetString(format), args);
                }
            }
            catch (Exception ex)
            {
                Log.Logging.Add(ex);
            }

            return localizedString;
        }

        /// <summary>
        /// Only three remote radio errors have messages; any other value yields an empty string.
        /// </summary>
        public static string GetString(WirelessUsbRemoteRadioError error)
        {
            string localizedString = string.Empty;

            try
            {
                switch (error)
                {
                    case WirelessUsbRemoteRadioError.FailedConnectAttempt:
                        localizedString = GetString(CompactWusbStrings.RemoteDevice_Error_FailedConnectAttempt);
                        break;
                    case WirelessUsbRemoteRadioError.HostBandGroupsIndicateNonConnectable:
                        localizedString = GetString(CompactWusbStrings.RemoteDevice_Error_HostOnNonMatchingBandGroup);
                        break;
                    case WirelessUsbRemoteRadioError.HostSupportedBandGroupsIndicateDeviceNotSupported:
                        localizedString = GetString(CompactWusbStrings.RemoteDevice_Error_HostHasNoMatchingBandGroups);
                        break;
                    default:
                        localizedString = string.Empty;
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Logging.Add(ex);
            }

            return localizedString;
        }

        /// <summary>
        /// DriverNotLoaded and DeviceFailedToStart share the same FailedToLoad message; unmapped
        /// states yield an empty string.
        /// </summary>
        public static string GetString(WirelessRadioErrorState error)
        {
            string localizedString = string.Empty;

            try
            {
                switch (error)
                {
                    case WirelessRadioErrorState.DriverNotLoaded:
                        localizedString = GetString(CompactWusbStrings.RemoteDevice_Error_FailedToLoad);
                        break;
                    case WirelessRadioErrorState.DeviceDisabled:
                        localizedString = GetString(CompactWusbStrings.RemoteDevice_Error_DeviceDisabled);
                        break;
                    case WirelessRadioErrorState.DriversNotInstalled:
                        localizedString = GetString(CompactWusbStrings.RemoteDevice_Error_DriversNotInstalled);
                        break;
                    case WirelessRadioErrorState.DeviceFailedToStart:
                        localizedString = GetString(CompactWusbStrings.RemoteDevice_Error_FailedToLoad);
                        break;
                    case WirelessRadioErrorState.DockReportingDwaTether:
                        localizedString = GetString(CompactWusbStrings.RemoteDevice_Error_DwaTether);
                        break;
                    default:
                        localizedString = string.Empty;
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Logging.Add(ex);
            }

            return localizedString;
        }

        /// <summary>
        /// Maps each device family to its group heading; values not listed fall to the Unknown
        /// group.
        /// </summary>
        public static string GetString(DeviceFamily df)
        {
            string localizedString = string.Empty;

            try
            {
                switch (df)
                {
                    case DeviceFamily.AccessPoint:
                        localizedString = GetString(CompactWusbStrings.Tab_Devices_Group_AccessPoint);
                        break;
                    case DeviceFamily.Audio:
                        localizedString = GetString(CompactWusbStrings.Tab_Devices_Group_Audio);
                        break;
                    case DeviceFamily.Communication:
                        localizedString = GetString(CompactWusbStrings.Tab_Devices_Group_Communication);
                        break;
                    case DeviceFamily.Computers:
                        localizedString = GetString(CompactWusbStrings.Tab_Devices_Group_Computers);
                        break;
                    case DeviceFamily.Hubs:
                        localizedString = GetString(CompactWusbStrings.Tab_Devices_Group_Hubs);
                        break;
                    case DeviceFamily.Imaging:
                        localizedString = GetString(CompactWusbStrings.Tab_Devices_Group_Imaging);
                        break;
                    case DeviceFamily.InputDevices:
                        localizedString = GetString(CompactWusbStrings.Tab_Devices_Group_InputDevices);
                        break;
                    case DeviceFamily.MassStorage:
                        localizedString = GetString(CompactWusbStrings.Tab_Devices_Group_MassStorage);
                        break;
                    case DeviceFamily.Printing:
                        localizedString = GetString(CompactWusbStrings.Tab_Devices_Group_Printing);
                        break;
                    case DeviceFamily.Other:
                        localizedString = GetString(CompactWusbStrings.Tab_Devices_Group_Other);
                        break;
                    case DeviceFamily.Docking:
                        localizedString = GetString(CompactWusbStrings.Tab_Devices_Group_Docking);
                        break;
                    case DeviceFamily.FirmwareUpgradeMode:
                        // This label is a fixed English literal and does not pass through the
                        // resource managers.
                        localizedString = "Firmware Update Mode";
                        break;
                    default:
                        localizedString = GetString(CompactWusbStrings.Tab_Devices_Group_Unknown);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Logging.Add(ex);
            }

            return localizedString;
        }

        /// <summary>
        /// Inserts the numeric channel from UltrawidebandHelper.GetChannelNumber into the localized
        /// Wusb_Phy_Channel pattern's placeholder. Returns an empty string if formatting or the
        /// channel lookup throws.
        /// </summary>
        public static string GetString(UwbPhyChannels phyChannel)
        {
            string format = null;
            uint phyChannelNumber = 0;
            string phyChannelString = string.Empty;

            try
            {
                format = GetString(CompactWusbStrings.Wusb_Phy_Channel);
                phyChannelNumber = UltrawidebandHelper.GetChannelNumber(phyChannel);

                phyChannelString = string.Format(format, phyChannelNumber);
            }
            catch (Exception ex)
            {
                Log.Logging.Add(ex);
            }

            return phyChannelString;
        }

        /// <summary>
        /// Levels 2 through 6 map to named quality labels, and every other value gets the extremely
        /// weak label. The result starts as null, not empty, so null is returned only when the
        /// catch runs.
        /// </summary>
        public static string GetString(SignalStrength ss)
        {
            string localizedString = null;

            try
            {
                switch (ss)
                {
                    case SignalStrength.Level6:
                        localizedString = GetString(CompactWusbStrings.Signal_Excellent);
                        break;
                    case SignalStrength.Level4:
                        localizedString = GetString(CompactWusbStrings.Signal_Good);
                        break;
                    case SignalStrength.Level3:
                        localizedString = GetString(CompactWusbStrings.Signal_Low);
                        break;
                    case SignalStrength.Level5:
                        localizedString = GetString(CompactWusbStrings.Signal_VeryGood);
                        break;
                    case SignalStrength.Level2:
                        localizedString = GetString(CompactWusbStrings.Signal_VeryLow);
                        break;
                    default:
                        localizedString = GetString(CompactWusbStrings.Signal_ExtremelyWeak);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Logging.Add(ex);
            }

            return localizedString;
        }

        /// <summary>
        /// Only the PCI and USB bus types have labels; any other bus type yields an empty string.
        /// </summary>
        public static string GetString(Valdano.Wireless.API.Ultrawideband.PhysicalBusType bus)
        {
            string localizedString = string.Empty;

            try
            {
                switch (bus)
                {
                    case PhysicalBusType.PAL_PHYSICAL_BUS_TYPE_PCI:
                        localizedString = GetString(CompactWusbStrings.Application_WirelessUsb_Hardware_PCI);
                        break;
                    case PhysicalBusType.PAL_PHYSICAL_BUS_TYPE_USB:
                        localizedString = GetString(CompactWusbStrings.Application_WirelessUsb_Hardware_USB);
                        break;
                    default:
                        localizedString = string.Empty;
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Logging.Add(ex);
            }

            return localizedString;
        }

        /// <summary>
        /// Builds a rate label in two localized steps: a per-rate number string is chosen, then
        /// placed into the Wusb_Phy_Rate_Mbps pattern. An unlisted rate throws
        /// NotSupportedException, which the catch logs, and the method returns an empty string.
        /// </summary>
        public static string GetString(PhyDataRates phyRate)
        {
            string format = string.Empty;
            string phyRateString = string.Empty;
            string localizedString = string.Empty;

            try
            {
                // The pattern is fetched before the switch, so it is looked up even for a rate
                // that is then rejected.
                format = GetString(CompactWusbStrings.Wusb_Phy_Rate_Mbps);

                switch (phyRate)
                {
                    case PhyDataRates.FIFTYTHREE_3_MEGA_BITS_VALUE:
                        phyRateString = GetString(CompactWusbStrings.Wusb_Phy_Rate_53_3);
                        break;
                    case PhyDataRates.EIGHTY_MEGA_BITS_VALUE:
                        phyRateString = GetString(CompactWusbStrings.Wusb_Phy_Rate_80_0);
                        break;
                    case PhyDataRates.ONEOHHSIX_7_MEGA_BITS_VALUE:
                        phyRateString = GetString(CompactWusbStrings.Wusb_Phy_Rate_106_7);
                        break;
                    case PhyDataRates.ONESIXTY_MEGA_BITS_VALUE:
                        phyRateString = GetString(CompactWusbStrings.Wusb_Phy_Rate_160_0);
                        break;
                    case PhyDataRates.TWENTYOHH_MEGA_BITS_VALUE:
                        phyRateString = GetString(CompactWusbStrings.Wusb_Phy_Rate_200_0);
                        break;
                    case PhyDataRates.THIRTYTWOOHH_MEGA_BITS_VALUE:
                        phyRateString = GetString(CompactWusbStrings.Wusb_Phy_Rate_320_0);
                        break;
                    case PhyDataRates.FORTYOHH_MEGA_BITS_VALUE:
                        phyRateString = GetString(CompactWusbStrings.Wusb_Phy_Rate_400_0);
                        break;
                    case PhyDataRates.FOUREIGHTY_MEGA_BITS_VALUE:
                        phyRateString = GetString(CompactWusbStrings.Wusb_Phy_Rate_480_0);
                        break;
                    default:
                        // This exception goes straight to the catch below, so callers receive an
                        // empty string rather than an exception.
                        throw new NotSupportedException();
                }

                // The chosen localized number string fills the pattern's first placeholder.
                localizedString = string.Format(format, phyRateString);
            }
            catch (Exception ex)
            {
                Log.Logging.Add(ex);
            }

            return localizedString;
        }
        #endregion
    }
}
