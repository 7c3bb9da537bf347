/*
 * Reads the service's logging settings from HKLM\SOFTWARE\Valdano\BelvoNex\Logging. Each property
 * read opens and closes the key itself, so values are current at the time of the read.
 */
using System;
using System.ComponentModel;
using Microsoft.Win32;
using Valdano.Utility.Log;

namespace Valdano.WiCenterService
{
    /// <summary>
    /// A dictionary of registry keys that define how this service operates.
    /// </summary>
    public static class ServiceRegistry
    {
        static string BaseRegistryPath = @"SOFTWARE\Valdano\BelvoNex\Logging";

        [DefaultValue(true)]
        public static bool LogToSocket
        {
            get
            {
                return GetBoolValue("LogToSocket");
            }
        }

        [DefaultValue(MessageLevel.Informational)]
        public static MessageLevel MessageLevel
        {
            get
            {
                // A missing value gives null and falls back to Informational. A string that names
                // no MessageLevel member makes Enum.Parse throw, and the exception reaches the
                // caller.
                Enum rselection = GetEnumValue("MessageLevel", typeof(MessageLevel));

                if (rselection is MessageLevel)
                {
                    return (MessageLevel)rselection;
                }
                return MessageLevel.Informational;
            }
        }

        [DefaultValue(false)]
        public static bool LogToFile
        {
            get
            {
                return GetBoolValue("LogToFile");
            }
        }

        [DefaultValue(false)]
        public static bool LogToDebugger
        {
            get
            {
                return GetBoolValue("LogToDebugger");
            }
        }

        private static Enum GetEnumValue(string subKey, Type enumType)
        {
            Enum rselection = null;
            RegistryKey rKey = GetRegistryKey();

            if (rKey != null)
            {
                object o = rKey.GetValue(subKey);
                if (o is string)
                    rselection = (Enum)Enum.Parse(enumType, o as string);

                rKey.Close();
            }
            return rselection;
        }

        private static bool GetBoolValue(string subKey)
        {
            RegistryKey rKey = GetRegistryKey();
            bool rselection = false;
            if (rKey != null)
            {
                object o = rKey.GetValue(subKey);
                // Only string values are parsed, and bool.TryParse accepts "true" or "false" in
                // any case. A missing value, a DWORD or any other text leaves the result false.
                if (o is string)
                    bool.TryParse(o as string, out rselection);

                rKey.Close();
            }
            return rselection;
        }

        private static RegistryKey GetRegistryKey()
        {
            // CreateSubKey creates the key if it is absent, so reading a setting can create the
            // key; it opens the key writable.
            return Microsoft.Win32.Registry.LocalMachine.CreateSubKey(
                BaseRegistryPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
        }

    }
}
