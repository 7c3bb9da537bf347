/*
 * Declares the enumerations that the WusbLite code shares: keys naming user-interface text
 * entries, the kinds of notification, device sort orders, a bit mask of optional features, and
 * vendor identifiers. The Vendor and OptionalFeatures enums work together. Each Vendor member
 * carries an OptionalFeatureSupported attribute whose argument is a constant expression built from
 * OptionalFeatures bits, so finding a vendor's features means reading that attribute and testing
 * bits in its mask. The System import supplies FlagsAttribute and UInt32.
 */
using System;

namespace Valdano.WusbLite
{
    /// <summary>
    /// No member has an explicit value, so the first is 0 and each later member is one more than
    /// the one before it. Blank lines and name prefixes have no effect on the numbering. Inserting,
    /// removing or reordering a member renumbers every member after it, so any value kept as a
    /// plain number, such as a saved integer or an array index, would then name a different entry.
    /// </summary>
    internal enum CompactWusbStrings
    {
        /// <summary>
        /// Symbols_ColonAfter has value 0, so default(CompactWusbStrings) and any unassigned field
        /// of this type name this entry.
        /// </summary>
        Symbols_ColonAfter,
        Application_Name,
        Application_WirelessUsb_Default_Remote_Name,
        Application_WirelessUsb_Hardware_PCI,
        Application_WirelessUsb_Hardware_USB,
        Application_Button_OK,
        Application_Button_Cancel,
        Application_Button_Apply,
        Application_Button_Close,
        Application_NotifyIcon_Menu_AirplaneMode,
        Application_NotifyIcon_Menu_Shutdown,
        Application_NotifyIcon_Menu_Open,
        Application_MainMenu_Help_About,
        Application_Os_Change,

        Tab_Devices_Text,
        Tab_Devices_Group_AccessPoint,
        Tab_Devices_Group_Audio,
        Tab_Devices_Group_Communication,
        Tab_Devices_Group_Computers,
        Tab_Devices_Group_Hubs,
        Tab_Devices_Group_Imaging,
        Tab_Devices_Group_InputDevices,
        Tab_Devices_Group_MassStorage,
        Tab_Devices_Group_Other,
        Tab_Devices_Group_Printing,
        Tab_Devices_Group_Docking,
        Tab_Devices_Group_Unknown,
        Tab_Devices_Group_CollumnMod,
        Tab_Devices_DeviceMenu_Remove,
        Tab_Devices_DeviceMenu_Rename,
        Tab_Devices_DeviceMenu_IsDefault,
        Tab_Devices_DeviceMenu_Disconnect,
        Tab_Devices_DeviceMenu_Connect,
        Tab_Devices_DeviceMenu_AllowAutoConnect,
        Tab_Devices_DeviceMenu_DeviceDetails,
        Tab_Devices_DeviceMenu_DeviceFirmware,
        Tab_Devices_DeviceMenu_View,
        Tab_Devices_DeviceMenu_LargeIcons,
        Tab_Devices_DeviceMenu_Details,
        Tab_Devices_DeviceMenu_Tiles,
        Tab_Devices_DeviceMenu_SortBy,
        Tab_Devices_DeviceMenu_SortBy_Name,
        Tab_Devices_DeviceMenu_SortBy_LastConnected,
        Tab_Devices_DeviceMenu_SortBy_Ascending,
        Tab_Devices_DeviceMenu_GroupBy,
        Tab_Devices_DeviceMenu_GroupBy_Connection,
        Tab_Devices_DeviceMenu_GroupBy_DeviceType,
        Tab_Devices_DeviceMenu_GroupBy_NoGroups,
        Tab_Devices_Collumn_Name,
        Tab_Devices_Collumn_DeviecType,
        Tab_Devices_Collumn_Connection,
        Tab_Devices_Collumn_LastConnected,
        Tab_Devices_Certificate_Missing,
        Tab_Devices_Certificate_Expired,
        Tab_Devices_Certificate_Invalid,

        Tab_NewDevices_Text,
        Tab_NewDevices_Label_AssocInfo,
        Tab_NewDevices_GroupBox_NumericCompare,
        Tab_NewDevices_Label_NumericCompare_Tip,
        Tab_NewDevices_GroupBox_DeviceClassOptions,
        Tab_NewDevices_CheckBox_Monitors,
        Tab_NewDevices_CheckBox_Docks,
        /// <summary>
        /// These two carry the Tab_Devices prefix but sit in the NewDevices run, and their values
        /// come from position alone. Tab_NewDevices_Text is 55, so these two are 62 and 63, right
        /// after Tab_NewDevices_CheckBox_Docks at 61.
        /// </summary>
        Tab_Devices_EmptyGroup_Connected,
        Tab_Devices_EmptyGroup_NonConnected,


        Tab_Connections_Label_WirelessAssociations_NotAllowed,
        Tab_Connections_Label_WirelessAssociations_Allowed,


        Tab_Options_Text,
        Tab_Options_Checkbox_NotIcon,
        Tab_Options_Checkbox_ShowNotDialog,
        Tab_Options_GroupBox_FriendlyName,
        Tab_Options_GroupBox_ConnectionRules,
        Tab_Options_ConnectionRules_Tip,
        Tab_Options_RadioButton_AutoNotify,
        Tab_Options_RadioButton_ManualPrompt,
        Tab_Options_RadioButton_Ignore,
        Tab_Options_Button_RestoreDefaults,
        Tab_Options_GroupBox_Notifications,
        Tab_Options_GroupBox_NotificationArea,
        Tab_Options_Checkbox_Notification_Connections,
        Tab_Options_Checkbox_Notification_Disconnects,
        Tab_Options_Checkbox_Notification_ConnRequests,


        Tab_Radios_Text,
        Tab_Radios_Collum_HardwareName,
        Tab_Radios_Collum_HardwareType,
        Tab_Radios_GroupBox_DeviceProperties,
        Tab_Radios_GroupBox_AirplaneMode,
        Tab_Radios_Label_Manufacturer,
        Tab_Radios_Label_DeviceStatus,
        Tab_Radios_Label_FirmwareVersion,
        Tab_Radios_Label_ChannelRequest,
        Tab_Radios_Label_RateRequest,
        Tab_Radios_Label_CurrentChannel,
        Tab_Radios_AirplaneMode_Disabled,
        Tab_Radios_AirplaneMode_Enabled,
        Tab_Radios_AirplaneMode_Transition,
        Tab_Radios_Button_AdvancedFeatures,
        Tab_Radios_Menu_Updatefirmware,
        Tab_Radios_Menu_PerformanceMonitor,


        RemoteDevice_Status_Connected,
        RemoteDevice_Status_NotConnected,
        RemoteDevice_Status_Disconnecting,
        RemoteDevice_Status_Connecting,
        RemoteDevice_Status_Connectable,
        RemoteDevice_Status_CableConnected,

        RemoteDevice_Status_LastConnected,
        RemoteDevice_Status_LastConnected_Ago,
        RemoteDevice_Status_LastConnected_Minutes,
        RemoteDevice_Status_LastConnected_Hours,
        RemoteDevice_Status_LastConnected_Days,
        RemoteDevice_Status_LastConnected_Weeks,
        RemoteDevice_Status_LastConnected_Never,
        RemoteDevice_Status_LastConnected_Now,

        RemoteDevice_Status_Attached1,
        RemoteDevice_Status_Attached2,
        RemoteDevice_Status_Docked,
        RemoteDevice_Status_NotDocked,

        RemoteDevice_Status_PartiallyConnected,
        RemoteDevice_Status_AutoConnectionEnabled,
        RemoteDevice_Status_AutoConnectionDisabled,
        RemoteDevice_Status_SharedDevice,
        RemoteDevice_Status_ConnectToMe,

        RemoteDevice_Error_FailedToLoad,
        RemoteDevice_Error_DeviceDisabled,
        RemoteDevice_Error_DriversNotInstalled,
        RemoteDevice_Error_CertificateExpired,
        RemoteDevice_Error_CertificateInvalid,
        RemoteDevice_Error_ConnectionAttempt,
        RemoteDevice_Error_FailedConnectAttempt,
        RemoteDevice_Error_HostOnNonMatchingBandGroup,
        RemoteDevice_Error_HostHasNoMatchingBandGroups,
        RemoteDevice_Error_DwaTether,

        LocalHardware_Status_WorkingProperly,
        LocalHardware_Status_Changing,
        LocalHardware_Status_Inactive,
        LocalHardware_Status_Channel_Inactive,

        /// <summary>
        /// The numbers inside these names are part of the identifiers, not the enum values. By
        /// position, Wusb_Phy_Rate_Mbps is 135 and Wusb_Phy_Rate_53_3 is 136, and each following
        /// rate entry is one higher.
        /// </summary>
        Wusb_Phy_Rate_Mbps,
        Wusb_Phy_Rate_53_3,
        Wusb_Phy_Rate_80_0,
        Wusb_Phy_Rate_106_7,
        Wusb_Phy_Rate_160_0,
        Wusb_Phy_Rate_200_0,
        Wusb_Phy_Rate_320_0,
        Wusb_Phy_Rate_400_0,
        Wusb_Phy_Rate_480_0,
        Wusb_Phy_Channel,
        Wusb_Settings_Automatic_Selection,

        Dialog_NumericCompare_Text,
        Dialog_NumericCompare_Label_Header,
        Dialog_NumericCompare_Label_Pin,
        Dialog_NumericCompare_Button_Yes_MainText,
        Dialog_NumericCompare_Button_Yes_SecondaryText_Auto,
        Dialog_NumericCompare_Button_Yes_SecondaryText_Manual,
        Dialog_NumericCompare_Button_No_MainText,
        Dialog_NumericCompare_Button_No_SecondaryText,
        Dialog_NumericCompare_AssociationStatus_PendingHost,
        Dialog_NumericCompare_AssociationStatus_PendingDevice,
        Dialog_NumericCompare_AssociationStatus_Cancelling,
        Dialog_NumericCompare_AssociationStatus_TimedOut,
        Dialog_NumericCompare_AssociationStatus_Refused,
        Dialog_NumericCompare_AssociationStatus_Success,
        Dialog_NumericCompare_AssociationStatus_Failed,

        Dialog_Cbaf_Text,
        Dialog_Cbaf_Label_Header,
        Dialog_Cbaf_Button_Yes_MainText,
        Dialog_Cbaf_Button_Yes_SecondaryText_Auto,
        Dialog_Cbaf_Button_Yes_SecondaryText_Manual,
        Dialog_Cbaf_Button_No_MainText,
        Dialog_Cbaf_Button_No_SecondaryText,
        Dialog_Cbaf_AssociationStatus_PendingHost,
        Dialog_Cbaf_AssociationStatus_InProgress,
        Dialog_Cbaf_AssociationStatus_Cancelling,
        Dialog_Cbaf_AssociationStatus_Success,
        Dialog_Cbaf_AssociationStatus_Failed,
        Dialog_Cbaf_AssociationStatus_Interupted,

        Dialog_About_Title,
        Dialog_About_Copyright,
        Dialog_About_ListView_Collum_Name,
        Dialog_About_ListView_Collum_Version,
        Dialog_About_ListView_Collum_CPU,
        Dialog_About_ListView_Version_Format,

        Dialog_Minimize_Notify_Title,
        Dialog_Minimize_Notify_Label_MainTip,
        Dialog_Minimize_Notify_Checkbox,
        Dialog_Minimize_Notify_Groupbox,
        Dialog_Minimize_Notify_Label_Key_Present,
        Dialog_Minimize_Notify_Label_Key_NotPresent,
        Dialog_Minimize_Notify_Label_Key_AirplaneMode,


        Messagebox_Removal_Title,
        Messagebox_Removal_Body,

        Messagebox_HardwareSet_Title,
        Messagebox_HardwareSet_Body,

        Messagebox_CbafAssoc_Title,
        Messagebox_CbafAssoc_Body,

        Messagebox_ServiceLost_Body,
        Messagebox_ServiceLost_Title,

        Notification_Cbaf_AssociationSuccess_Title,
        Notification_Cbaf_AssociationSuccess_Tip,

        Notification_Error_Unauthorized_Title,
        Notification_Error_Unauthorized_Tip,
        Notification_Error_ConnectFailed_Title,
        Notification_Error_ConnectFailed_Tip,
        Notification_Error_CertExpired_Title,
        Notification_Error_CertExpired_Tip,
        Notification_Error_CertMissing_Title,
        Notification_Error_CertMissing_Tip,
        Notification_Error_CertInvalid_Title,
        Notification_Error_CertInvalid_Tip,
        Notification_Error_ChannelConflict_Title,
        Notification_Error_ChannelConflict_Tip,
        Notification_Error_CableAssocFailed_Title,
        Notification_Error_CableAssocFailed_Tip,

        Notification_Info_NumericCompareInitiated_Title,
        Notification_Info_NumericCompareInitiated_Tip,
        Notification_Info_CbafInitiated_Title,
        Notification_Info_CbafInitiated_Tip,
        Notification_Info_CableAssocRefreshed_Title,
        Notification_Info_CableAssocRefreshed_Tip,
        Notification_Info_CableAssocIgnored_Title,
        Notification_Info_CableAssocIgnored_Tip,

        Notification_Connect_Title,
        Notification_Connect_Tip,
        Notification_Disconnect_Title,
        Notification_Disconnect_Tip,
        Notification_ConnectRequest_Title,
        Notification_ConnectRequest_Tip,

        /// <summary>
        /// Maximum is 225, the count of members declared before it (0 through 224). The members
        /// declared after it continue from 226 (WarningDialog_Title) up to 296
        /// (NotifyText_DevicesSignal). A range or array bounded by Maximum therefore includes only
        /// the 225 earlier entries.
        /// </summary>
        Maximum,

        WarningDialog_Title,
        WarningDialog_MainText,
        WarningDialog_SecondaryText,
        WarningDialog_WarnMe,
        WarningDialog_YesButton,
        WarningDialog_NoButton,
        WarningDialog_Dock,
        WarningDialog_Monitor,


        FirmwareDialog_Title,
        FirmwareDialog_Groupbox_CurrentFirmware,
        FirmwareDialog_Groupbox_NewFirmware,
        FirmwareDialog_Label_Version,
        FirmwareDialog_Label_Product,
        FirmwareDialog_Label_Date,
        FirmwareDialog_Label_File,
        FirmwareDialog_Button_SelectFile,
        FirmwareDialog_Button_Start,

        FirmwareDialog_Label_State_SelectFirmware,
        FirmwareDialog_Label_State_PreparingDevice,
        FirmwareDialog_Label_State_VerifyFirmware,
        FirmwareDialog_Label_State_CompareFirmware,
        FirmwareDialog_Label_State_TransferFirmware,
        FirmwareDialog_Label_State_EraseFirmware,

        FirmwareDialog_Label_State_FirmwareUpdateSuccess_Restart,
        FirmwareDialog_Label_State_FirmwareUpdateSuccess_Replug,
        FirmwareDialog_Label_State_FirmwareUpdateSuccess_CyclePower,

        FirmwareDialog_Label_State_Error_Generic,
        FirmwareDialog_Label_State_HostNotPresent,

        FirmwareDialog_Label_State_InvalidFirmware_Generic,
        FirmwareDialog_Label_State_InvalidFirmware_FirmwareNotFound,
        FirmwareDialog_Label_State_InvalidFirmware_IncompatibleHardware,

        FirmwareDialog_Label_State_ValidFirmware_Newer,
        FirmwareDialog_Label_State_ValidFirmware_Older,
        FirmwareDialog_Label_State_ValidFirmware_Same,
        FirmwareDialog_Label_Note,

        FirmwareDialog_FilePicker_Filter,



        PinAssociationDialog_Title,

        PinAssociationDialog_Label_Status_WaitingForPin,
        PinAssociationDialog_Label_Status_Negotiating,
        PinAssociationDialog_Label_Status_Cancelling,
        PinAssociationDialog_Label_Status_Error_PinMismatch,
        PinAssociationDialog_Label_Status_Error_Timeout,
        PinAssociationDialog_Label_Status_Error_Generic,
        PinAssociationDialog_Label_Status_Success,

        PinAssociationDialog_Button_Accept_MainText,
        PinAssociationDialog_Button_Accept_SecondaryText_StaticPinLen,
        PinAssociationDialog_Button_Accept_SecondaryText_DynamicPinLen,

        PinAssociationDialog_Textbox_Pin_UserHint,


        ResourceMonitorDialog_Title,
        ResourceMonitorDialog_Button_Reset,
        ResourceMonitorDialog_Groupbox_Details,

        ResourceMonitorDialog_Label_BulkIn,
        ResourceMonitorDialog_Label_BulkOut,
        ResourceMonitorDialog_Label_IsocIn,
        ResourceMonitorDialog_Label_IsocOut,
        ResourceMonitorDialog_Label_Totals,
        ResourceMonitorDialog_Label_MegaBitsPerSecond,
        ResourceMonitorDialog_Label_MegaBytesPerSecond,
        ResourceMonitorDialog_Label_MB,
        ResourceMonitorDialog_Label_Average,
        ResourceMonitorDialog_Label_Current,
        ResourceMonitorDialog_Label_NoMeasurements,



        /// <summary>
        /// Values follow declaration order, not signal strength: Excellent 288, Good 289, Low 290,
        /// VeryGood 291, VeryLow 292, ExtremelyWeak 293. Comparing these values numerically does
        /// not rank strength.
        /// </summary>
        Signal_Excellent,
        Signal_Good,
        Signal_Low,
        Signal_VeryGood,
        Signal_VeryLow,
        Signal_ExtremelyWeak,

        NotifyText_DevicesConnected_singular,
        NotifyText_DevicesConnected_plural,

        NotifyText_DevicesSignal,
    };

    /// <summary>
    /// Five kinds, numbered 0 to 4 in declaration order. Connect is 0, so it is what
    /// default(NotificationType) yields.
    /// </summary>
    public enum NotificationType
    {
        Connect,
        Disconnect,
        Association,
        Error,
        ConnectRequest
    }

    /// <summary>
    /// LastConnected is 0, so an unset SortBy field or default(SortBy) selects ordering by last
    /// connection rather than by name.
    /// </summary>
    public enum SortBy
    {
        LastConnected,
        Name
    }

    /// <summary>
    /// With Flags, each named feature is a single bit, so masks combine with | and are tested with
    /// &amp;. ToString on a combination lists the set names; for example, NumericAssociation |
    /// PinAssociation is 0x0003 and prints as "NumericAssociation, PinAssociation".
    /// </summary>
    [Flags]
    internal enum OptionalFeatures : uint
    {
        /// <summary>
        /// None is 0. Because (mask &amp; 0) == 0 for every mask, HasFlag(OptionalFeatures.None)
        /// returns true for any value, so an empty mask has to be detected with == None instead.
        /// </summary>
        None = UInt32.MinValue,
        /// <summary>
        /// The features from NumericAssociation through RemoteBootSelect fill bits 0 to 10 (0x0001
        /// to 0x0400), one bit each. Bits 11 to 22 have no named member.
        /// </summary>
        NumericAssociation = 0x0001,
        PinAssociation = 0x0002,
        HostFirmwareUpdate = 0x0004,
        DeviceFirmwareUpdate = 0x0008,
        ConnectionAlert = 0x0010,
        BandwidthMonitoring = 0x0020,
        ExtendedErrorReports = 0x0040,
        HostChannelChange = 0x0080,
        ConnectToMe = 0x0100,
        SingleSharedConnection = 0x0200,
        RemoteBootSelect = 0x0400,
        /// <summary>
        /// DebugIoctlForm is bit 23 (0x800000), separate from the contiguous low feature bits.
        /// </summary>
        DebugIoctlForm = 0x800000,
        /// <summary>
        /// AllFeatures sets all 32 bits, including the 20 that have no named member. A mask written
        /// as AllFeatures &amp; ~x therefore keeps those unnamed bits set as well.
        /// HasFlag(AllFeatures) is true only for a value with every bit set.
        /// </summary>
        AllFeatures = UInt32.MaxValue
    }


    /// <summary>
    /// Each member's value is a vendor identifier. The feature mask is attached to the member as
    /// attribute metadata rather than stored in the value, so it is read through reflection on the
    /// enum field for that member. Attribute arguments must be compile-time constants, which is why
    /// every mask is written as a constant expression of OptionalFeatures.
    /// </summary>
    internal enum Vendor : uint
    {
        /// <summary>
        /// Limited has value 0, so default(Vendor) is Limited. Its mask is 0x0081:
        /// NumericAssociation (0x0001) plus HostChannelChange (0x0080), and nothing else.
        /// </summary>
        [OptionalFeatureSupported(OptionalFeatures.NumericAssociation |
            OptionalFeatures.HostChannelChange)]
        Limited = 0x0000,
        /// <summary>
        /// Solvimex's mask is 0x0083: the two Limited features plus PinAssociation (0x0002).
        /// </summary>
        [OptionalFeatureSupported(OptionalFeatures.NumericAssociation | OptionalFeatures.PinAssociation 
            | OptionalFeatures.HostChannelChange)]
        Solvimex = 0x16F1A,
        /// <summary>
        /// The removed features sum to 0x0080046C (0x800000 + 0x400 + 0x40 + 0x20 + 0x08 + 0x04).
        /// Of the named features, NumericAssociation, PinAssociation, ConnectionAlert,
        /// HostChannelChange, ConnectToMe and SingleSharedConnection stay set, along with every
        /// unnamed bit.
        /// </summary>
        [OptionalFeatureSupported(OptionalFeatures.AllFeatures & ~(OptionalFeatures.DebugIoctlForm | OptionalFeatures.RemoteBootSelect
            | OptionalFeatures.ExtendedErrorReports | OptionalFeatures.BandwidthMonitoring
            | OptionalFeatures.DeviceFirmwareUpdate | OptionalFeatures.HostFirmwareUpdate))]
        Peldatix = 0x67F5B,
        /// <summary>
        /// Same mask as Peldatix, 0xFF7FFB93. If the feature set for one of these three vendors
        /// changes, the other two stay as they are unless edited too.
        /// </summary>
        [OptionalFeatureSupported(OptionalFeatures.AllFeatures & ~(OptionalFeatures.DebugIoctlForm | OptionalFeatures.RemoteBootSelect
            | OptionalFeatures.ExtendedErrorReports | OptionalFeatures.BandwidthMonitoring
            | OptionalFeatures.DeviceFirmwareUpdate | OptionalFeatures.HostFirmwareUpdate))]
        WELVIREL_Soft = 0x98CDF,
        /// <summary>
        /// Same mask as Peldatix and WELVIREL_Soft, 0xFF7FFB93.
        /// </summary>
        [OptionalFeatureSupported(OptionalFeatures.AllFeatures & ~(OptionalFeatures.DebugIoctlForm | OptionalFeatures.RemoteBootSelect
            | OptionalFeatures.ExtendedErrorReports | OptionalFeatures.BandwidthMonitoring
            | OptionalFeatures.DeviceFirmwareUpdate | OptionalFeatures.HostFirmwareUpdate))]
        GenericCustomer = 0x1234567,
        /// <summary>
        /// The mask is 0, so testing any feature with &amp; gives 0 for this vendor. HasFlag(None)
        /// is still true here, as it is for every mask.
        /// </summary>
        [OptionalFeatureSupported(OptionalFeatures.None)]
        NoFeaturesCustomer = 0xFEA3,
        /// <summary>
        /// Valdano's mask clears only ExtendedErrorReports (0x0040), giving 0xFFFFFFBF. Unlike the
        /// three vendors above, it keeps DebugIoctlForm, RemoteBootSelect, BandwidthMonitoring and
        /// both firmware-update bits.
        /// </summary>
        [OptionalFeatureSupported(OptionalFeatures.AllFeatures & ~OptionalFeatures.ExtendedErrorReports)]
        Valdano = 0x1234
    }



}
