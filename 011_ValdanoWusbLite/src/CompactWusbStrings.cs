/*
 * Names the application's text entries as an enum whose implicit values count up from zero in
 * declaration order, grouped by blank lines into tray menu, device menu, device status, errors,
 * about dialog, message box, notifications and signal wording.
 */
using Valdano.Utility;
using Valdano.Utility.ResourceManagement;
using Valdano.Utility.ResourceManagement.FileLocalization;
using Valdano.Wireless.Core;

namespace Valdano.WusbLite
{
    enum CompactWusbStrings
    {
        Application_Name,
        Application_Button_Close,
        Application_NotifyIcon_Menu_Shutdown,
        Application_NotifyIcon_Menu_Information,

        Tab_Devices_Group_Monitor,

        Tab_Devices_DeviceMenu_Rename,
        Tab_Devices_DeviceMenu_IsDefault,
        Tab_Devices_DeviceMenu_Disconnect,
        Tab_Devices_DeviceMenu_Connect,

        RemoteDevice_Status_ConnectedMonitors,
        RemoteDevice_Status_DetectedMonitors,
        RemoteDevice_Group_Connected_EmptyGroup,
        RemoteDevice_Group_Detected_EmptyGroup,

        RemoteDevice_Error_FailedToLoad,
        RemoteDevice_Error_DeviceDisabled,
        RemoteDevice_Error_DriversNotInstalled,
        RemoteDevice_Error_FailedConnectAttempt,
        RemoteDevice_Error_DwaTether,

        Dialog_About_Title,
        Dialog_About_Copyright,
        Dialog_About_Version_Format,

        Messagebox_ServiceLost_Body,
        Messagebox_ServiceLost_Title,

        Notification_Connect_Title,
        Notification_Connect_Tip,

        Notification_Disconnect_Title,
        Notification_Disconnect_Tip,

        Notification_DetectedMonitor_Title,
        Notification_DetectedMonitor_Tip,

        Notification_HostUnplugged_Title,
        Notification_HostUnplugged_Tip,
        /// <summary>
        /// The signal entries are not in strength order (Low comes before VeryGood), so their
        /// values cannot be used as a strength scale.
        /// </summary>
        Signal_Excellent,
        Signal_Good,
        Signal_Low,
        Signal_VeryGood,
        Signal_VeryLow,
        Signal_ExtremelyWeak,

        NotifyText_DevicesConnected_plural,
        NotifyText_DevicesSignal,
        /// <summary>
        /// Maximum is 39, one past the last real entry, so new entries must go above it for Maximum
        /// to keep equalling the entry count.
        /// </summary>
        Maximum
    }
}
