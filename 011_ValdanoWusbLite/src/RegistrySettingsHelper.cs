using System;
using Microsoft.Win32;
using Valdano.Utility.Log;

namespace Valdano.WusbLite
{
    /// <summary>
    /// This class is responsible for modifying values in our registry key to allow users to switch on/off things like debug monitors.
    /// </summary>
    public static class RegistrySettingsHelper
    {
        static readonly string RegistryPath = @"Software\Valdano\WusbManager\Debug";
        
        /// <summary>
        /// Return the value regarding whether or not the debug form should show device information or not on startup. 
        /// </summary>
        public static bool ShowDeviceDetails
        {
            get
            {
                RegistryKey regKey = null;
                bool returnValue = false;

                try
                {
                    // Read from HKEY_CURRENT_USER, so each Windows user has their own setting; a
                    // missing key leaves false.
                    regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath);

                    if (regKey != null)
                    {
                        // Stored as text and parsed. A missing value falls back to "False",
                        // unparseable text leaves false, and a non-string value fails the cast, is
                        // logged, and also gives false.
                        string showFlagValue = (string)regKey.GetValue("ShowDeviceDetails", bool.FalseString, RegistryValueOptions.None);

                        bool.TryParse(showFlagValue, out returnValue);
                    }
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
                finally
                {
                    if (regKey != null)
                    {
                        regKey.Close();
                    }

                    regKey = null;
                }

                return returnValue;
            }
        }
    }
}
