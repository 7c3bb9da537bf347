/*
 * Reads a debug switch from the current user's Software\Valdano\WusbManager\Debug key each time
 * ShowDeviceDetails is read.
 */
using System;

namespace Valdano.WusbLite
{
    public static class RegistrySettingsHelper
    {
        private static readonly string RegistryPath = @"Software\Valdano\WusbManager\Debug";

        public static bool ShowDeviceDetails
        {
            get
            {
                Microsoft.Win32.RegistryKey rkey = null;
                bool boolValue = false;
                try
                {
                    rkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath);
                    if (rkey != null)
                    {
                        // A missing value defaults to "False"; a non-string value makes the cast
                        // throw, which is logged and leaves false, and TryParse leaves false on
                        // text it cannot parse.
                        string value = (string)rkey.GetValue("ShowDeviceDetails", bool.FalseString, Microsoft.Win32.RegistryValueOptions.None);
                        bool.TryParse(value, out boolValue);
                    }
                }
                catch (Exception ex)
                {
                    Valdano.Utility.Log.Logging.Add(ex);
                }
                finally
                {
                    // Runs on every path, including exceptions, so the key is always closed.
                    if (rkey != null)
                        rkey.Close();
                    rkey = null;
                }
                return boolValue;
            }
        }
    }
}
