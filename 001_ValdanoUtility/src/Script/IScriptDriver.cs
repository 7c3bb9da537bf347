using System;

namespace Valdano.Utility.Script
{
    /// <summary>
    /// Contract for a script driver that opens a device path, sends control codes and reports
    /// traffic through events.
    /// </summary>
    public interface IScriptDriver
    {
        event IDriverDataSentDelegate DataSent;
        event IDriverDataReceivedDelegate DataRecieved;

        /// <summary>
        /// Two monitor events, one for script-level output and one for internal output, both
        /// carrying an untyped object.
        /// </summary>
        event IScriptDriverMonitorEventDelegate ScriptMonitorEvent;
        event IScriptDriverMonitorEventDelegate InternalMonitorEvent;

        /// <summary>
        /// Returns the GUID for this driver instance
        /// </summary>
        System.Guid DriverInterfaceGuid
        {
            get;
        }

        /// <summary>
        /// Returns the device path of this driver instance
        /// </summary>
        string DevicePath
        {
            get;
        }

        /// <summary>
        /// Expected to reflect whether OpenDriverInterface succeeded and CloseDriverInterface has
        /// not yet run since.
        /// </summary>
        Boolean IsOpen { get; }

        /// <summary>
        /// Open the driver interface at the specified path
        /// </summary>
        /// <param name="driverPath"></param>
        /// <returns></returns>
        Boolean OpenDriverInterface(String driverPath);

        /// <summary>
        /// Close the current driver, if one is open
        /// </summary>
        /// <returns></returns>
        Boolean CloseDriverInterface();

        /// <summary>
        /// Gives a readable name for a control code, for display in logs and monitors.
        /// </summary>
        void GetIoctlName(Int32 ioctl, out string ioctlName);

        /// <summary>
        /// Parse the data suing this driver, always return true, if cmdData[0] == 0xFF, then a description should be provided in cmdDesc
        /// </summary>
        /// <param name="ioctl"></param>
        /// <param name="cmdData"></param>
        /// <param name="cmdDesc"></param>
        /// <returns></returns>
        Boolean ParseCommandData(Int32 ioctl, ref Byte[] cmdData, out String cmdDesc);
    }
}
