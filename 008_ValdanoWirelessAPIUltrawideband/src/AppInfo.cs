namespace Valdano.Wireless.API.Ultrawideband
{
    using System;

    using Valdano.Utility.WindowsAPI;

    /// <summary>
    /// Facts about the machine the application runs on.
    /// </summary>
    public static class AppInfo
    {
        /// <summary>
        /// The NetBIOS name of this computer.
        /// </summary>
        public static string ComputerName
        {
            get { return Environment.MachineName; }
        }

        /// <summary>
        /// True while the computer runs on mains (AC) power.
        /// </summary>
        public static bool PowerOnline
        {
            get
            {
                SYSTEM_POWER_STATUS status = new SYSTEM_POWER_STATUS();
                return Kernel32.GetSystemPowerStatus(ref status) && status.ACLineStatus == 1;
            }
        }
    }
}
