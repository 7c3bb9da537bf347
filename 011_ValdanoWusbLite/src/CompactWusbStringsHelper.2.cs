using System;
using System.IO;
using System.Resources;
using System.Reflection;
using Valdano.Utility.Log;
using Valdano.Utility.Settings;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Wireless.Core;
using System.Windows.Forms;

namespace Valdano.WusbLite
{
    /// <summary>
    /// Loads UI strings from a localized satellite assembly when one is found beside the app,
    /// otherwise from this assembly's built-in resources.
    /// </summary>
    internal static class CompactWusbStringsHelper
    {
        #region Private Constants

        private static readonly string SharedStringResources = "Valdano.WusbLite.Strings.Strings";
        private static readonly string LocalizationSatteliteAssemblyName = "WusbLite.resources.dll";

        #endregion

        private static ResourceManager StringManager = null;
        private static ResourceManager EnglishStringManager = null;
        private static bool Started = false;

        [DllImport("kernel32.dll")]
        public static extern UInt32 GetSystemDefaultLCID();

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int LCIDToLocaleName(
            UInt32 Locale, // locale identifier
            StringBuilder lpName, // locale name buffer
            int cchName,          // size of locale name buffer
            int dwFlags   // flags
            );

        /// <summary>
        /// Returns null when the call fails, since the API returns 0 on failure. The 500-character
        /// buffer is far larger than any locale name.
        /// </summary>
        public static string GetLCIDToLocaleName(UInt32 lcid)
        {
            StringBuilder locale = new StringBuilder(500);
            string lcidName = null;

            if (LCIDToLocaleName(lcid, locale, 500, 0) > 0)
                lcidName = locale.ToString();

            return lcidName;
        }

        public static void Start()
        {
            if (!Started)
            {
                try
                {
                    Assembly StringsAssembly = null;
                    AssemblyName assemblyName = null;
                    //so what happends is when this application is first install and the country we are installed in
                    //is french, english is the default string resource used and the thread is english culture
                    //but because the iso for english and french are both EN then we never deliver the french langauge
                    //until bootstraps.
                    StringsAssembly = GetLocalizationAssembly();
                    // If no satellite is found, StringManager stays null and the built-in
                    // resources are used below.
                    if (StringsAssembly != null)
                    {
                        assemblyName = StringsAssembly.GetName();
                        // The base name gets the satellite's culture appended, for example
                        // Valdano.WusbLite.Strings.Strings.fr-FR.
                        StringManager = new ResourceManager(String.Format("{0}.{1}", SharedStringResources, assemblyName.CultureInfo.Name), StringsAssembly);

                        //this essentially throws a error so our catch statement catches it.
                        //This force it to throw the exception
                        StringManager.GetResourceSet(assemblyName.CultureInfo, true, false);
                        // Reading one known key proves the satellite holds these resources. On
                        // failure, StringManager is nulled in the catch so the built-in fallback
                        // takes over.
                        StringManager.GetString(CompactWusbStrings.Application_Button_Close.ToString());
                    }
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                    StringManager = null;
                }

                try
                {
                    // EnglishStringManager is set only when a satellite loaded. In the fallback
                    // case it stays null, and GetString's English lookup throws on empty text; the
                    // catch logs that and returns empty.
                    if (StringManager == null)
                    {
                        StringManager = new ResourceManager(SharedStringResources, Assembly.GetExecutingAssembly());
                    }
                    else
                    {
                        EnglishStringManager = new ResourceManager(SharedStringResources, Assembly.GetExecutingAssembly());
                    }
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }

                Started = true;
            }
        }

        public static void Stop()
        {
            if (Started)
            {
                if (StringManager != null)
                    StringManager.ReleaseAllResources();
                StringManager = null;

                // EnglishStringManager is released here but not nulled.
                if (EnglishStringManager != null)
                    EnglishStringManager.ReleaseAllResources();

                Started = false;
            }
        }

        /// <summary>
        /// Go load the localization assembly from the satellite directory.
        /// This just loads the resource file found in the directory
        /// </summary>
        /// <returns></returns>
        private static Assembly GetLocalizationAssembly()
        {
            string path = string.Empty;
            Assembly localizedAssembly = null;
            // These thread-culture values are defaults only; both are replaced from the system
            // default locale below.
            string culture = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
            string cultureAnsi = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
            string directoryFound = string.Empty;

            try
            {
                // Uses the system default locale, not the thread UI culture, so the language
                // follows the installed OS. A null name throws on Substring and is logged, giving
                // a null result.
                cultureAnsi = GetLCIDToLocaleName(GetSystemDefaultLCID());
                culture = cultureAnsi.Substring(0, 2);
                // English is served from the built-in resources, so no satellite is searched for
                // it.
                if (string.Equals(culture, "en", StringComparison.OrdinalIgnoreCase) == false)
                {
                    // Tries the full name first, for example fr-CA, then just the language, for
                    // example fr.
                    directoryFound = FindDirectory(Application.StartupPath, cultureAnsi);
                    if (string.IsNullOrEmpty(directoryFound) == true)
                    {
                        directoryFound = FindDirectory(Application.StartupPath, culture);
                    }

                    if (string.IsNullOrEmpty(directoryFound) == false)
                    {
                        //ok if we found a directory below our startup directory we should find a resource
                        path = string.Format(@"{0}\{1}", directoryFound, LocalizationSatteliteAssemblyName);
                        if (File.Exists(path))
                        {
                            localizedAssembly = Assembly.LoadFile(path);
                        }
                        else
                        {
                            Logging.Add(String.Format("GetLocalizationAssembly: File does not exist: {0}", path), MessageLevel.Warning);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return localizedAssembly;
        }

        /// <summary>
        /// Find all files currently in the directory above this assembly. Find any directory
        /// that ends with the desired localized string po code. after we found a directory
        /// search that directory to see if bootstraps now exist. This will allow us to
        /// update bootstraps but not these files
        /// </summary>
        /// <param name="searchPath"></param>
        /// <param name="directoryName"></param>
        /// <returns></returns>
        private static string FindDirectory(string searchPath, string directoryName)
        {
            string directoryFound = string.Empty;
            string[] delimiter = null;
            bool fileFound;

            foreach (string path in Directory.GetDirectories(searchPath))
            {
                if (string.IsNullOrEmpty(path) == false)
                {
                    delimiter = path.Split('\\');
                    if (delimiter != null && delimiter.Length > 0)
                    {
                        // A prefix match, so "fr" also matches folders such as "fr-FR".
                        if (delimiter[delimiter.Length - 1].StartsWith(directoryName, StringComparison.OrdinalIgnoreCase))
                        {
                            directoryFound = path;
                        }
                        else
                        {
                            // Recurses into non-matching folders; subfolders deeper than this one
                            // are searched too.
                            directoryFound = FindDirectory(path, directoryName);
                        }
                    }

                    if (string.IsNullOrEmpty(directoryFound) == false)
                    {
                        fileFound = false;
                        //ok we found a directory is there a resource in the directory.
                        //if not looks in the directory above. The reason for this
                        //is we may install satellite resource(s) in a directory and then
                        //upgrade this application with a bootstrap head file
                        //so we wont have a satellite directory
                        foreach (string file in Directory.GetFiles(directoryFound))
                        {
                            if (file.EndsWith(LocalizationSatteliteAssemblyName))
                            {
                                fileFound = true;
                                break;
                            }
                        }

                        if (fileFound)
                            break;
                    }
                }
            }
            return directoryFound;
        }

        /// <summary>
        /// Get's the localized string or english if nothing was loaded
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public static string GetString(CompactWusbStrings e)
        {
            string localizedString = string.Empty;
            try
            {
                if (Started)
                {
                    localizedString = StringManager.GetString(e.ToString());
                }
                if (string.IsNullOrEmpty(localizedString) == true)
                {
                    localizedString = EnglishStringManager.GetString(e.ToString());
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            return localizedString;
        }

        /// <summary>
        /// Formats a localized string or English if nothing was loaded.
        /// It will loop through the args and convert any CompactWusbStrings
        /// found to the localized string
        /// </summary>
        /// <param name="s1"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string GetStringFormatted(CompactWusbStrings s1, params object[] args)
        {
            string localizedString = string.Empty;
            try
            {
                if (Started)
                {
                    //ok loop and convert any CompactWusbStrings convert
                    //to actual localized strings
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (args[i] is CompactWusbStrings)
                        {
                            args[i] = GetString((CompactWusbStrings)args[i]);
                        }
                    }

                    localizedString = string.Format(GetString(s1), args);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            return localizedString;
        }

        /// <summary>
        /// Get's the localized string for the wusb specific error
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public static string GetString(WirelessUsbRemoteRadioError error)
        {
            string localizedString = string.Empty;

            try
            {
                switch (error)
                {
                    case WirelessUsbRemoteRadioError.FailedToConnectAttempt:
                        localizedString = GetString(CompactWusbStrings.RemoteDevice_Error_FailedConnectAttempt);
                        break;
                    case WirelessUsbRemoteRadioError.UnknownInternalError:
                    default:
                        localizedString = string.Empty;
                        break;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            return localizedString;
        }

        /// <summary>
        /// Get's the localized string for the general wireless error
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public static string GetString(WirelessRadioErrorState error)
        {
            string localizedString = string.Empty;

            try
            {
                switch (error)
                {
                    case WirelessRadioErrorState.DeviceDisabled:
                        localizedString = GetString(CompactWusbStrings.RemoteDevice_Error_DeviceDisabled);
                        break;
                    case WirelessRadioErrorState.DriversNotInstalled:
                        localizedString = GetString(CompactWusbStrings.RemoteDevice_Error_DriversNotInstalled);
                        break;
                    case WirelessRadioErrorState.FailedToLoad:
                    case WirelessRadioErrorState.InternalError:
                        localizedString = GetString(CompactWusbStrings.RemoteDevice_Error_FailedToLoad);
                        break;
                    case WirelessRadioErrorState.DwaNotInstalled:
                        localizedString = GetString(CompactWusbStrings.RemoteDevice_Error_DwaTether);
                        break;
                    case WirelessRadioErrorState.Unknown:
                    default:
                        localizedString = string.Empty;
                        break;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            return localizedString;
        }

        /// <summary>
        /// Formats the szignal strength into the localized string
        /// </summary>
        /// <param name="ss"></param>
        /// <returns></returns>
        public static string GetString(SignalStrength ss)
        {
            string localizedString = null;
            try
            {
                switch (ss)
                {
                    case SignalStrength.ExcellentSignal:
                        localizedString = GetString(CompactWusbStrings.Signal_Excellent);
                        break;
                    case SignalStrength.GoodSignal:
                        localizedString = GetString(CompactWusbStrings.Signal_Good);
                        break;
                    case SignalStrength.LowSignal:
                        localizedString = GetString(CompactWusbStrings.Signal_Low);
                        break;
                    case SignalStrength.VeryGoodSignal:
                        localizedString = GetString(CompactWusbStrings.Signal_VeryGood);
                        break;
                    case SignalStrength.VeryLowSignal:
                        localizedString = GetString(CompactWusbStrings.Signal_VeryLow);
                        break;
                    case SignalStrength.ExtremelyWeakSignal:
                    default:
                        localizedString = GetString(CompactWusbStrings.Signal_ExtremelyWeak);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            return localizedString;
        }
    }
}
