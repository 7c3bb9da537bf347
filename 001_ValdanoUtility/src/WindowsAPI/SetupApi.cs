using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Valdano.Utility.Log;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// The device tree through setupapi.dll and cfgmgr32.dll: finding device interfaces, walking
    /// devnodes, reading their registry properties and changing their state.
    /// </summary>
    public static class SetupApi
    {
        #region Constants
        const string SetupApiLibrary = "setupapi.dll";
        const string CfgMgrLibrary = "cfgmgr32.dll";

        private const uint DIGCF_PRESENT = 0x2;
        private const uint DIGCF_DEVICEINTERFACE = 0x10;
        private const uint DIF_PROPERTYCHANGE = 0x12;
        private const uint DICS_ENABLE = 0x1;
        private const uint DICS_DISABLE = 0x2;
        private const uint DICS_PROPCHANGE = 0x3;
        private const uint DICS_FLAG_GLOBAL = 0x1;
        private const int MAX_DEVICE_ID_LEN = 200;
        private const uint REG_SZ = 1;
        private const uint REG_EXPAND_SZ = 2;
        private const uint REG_DWORD = 4;
        private const uint REG_MULTI_SZ = 7;

        /// <summary>
        /// GUID_DEVINTERFACE_DISK: the disks, mass-storage volumes among them.
        /// </summary>
        private static readonly Guid DiskInterface = new Guid("53f56307-b6bf-11d0-94f2-00a0c91efb8b");
        /// <summary>
        /// GUID_DEVINTERFACE_USB_HUB.
        /// </summary>
        private static readonly Guid UsbHubInterface = new Guid("f18a0e88-c30c-11d0-8815-00a0c906bed8");
        #endregion

        #region cfgmgr32
        /// <summary>
        /// Sets pdnDevInst to the first child of dnDevInst, or to 0 when it has none.
        /// </summary>
        [DllImport(CfgMgrLibrary)]
        public static extern CrStatus CM_Get_Child(ref uint pdnDevInst, uint dnDevInst, int ulFlags);

        /// <summary>
        /// Sets pdnDevInst to the parent of dnDevInst, or to 0 when it has none.
        /// </summary>
        [DllImport(CfgMgrLibrary)]
        public static extern CrStatus CM_Get_Parent(ref uint pdnDevInst, uint dnDevInst, int ulFlags);

        /// <summary>
        /// Sets pdnDevInst to the next sibling of dnDevInst, or to 0 after the last one.
        /// </summary>
        [DllImport(CfgMgrLibrary)]
        public static extern CrStatus CM_Get_Sibling(ref uint pdnDevInst, uint dnDevInst, int ulFlags);

        /// <summary>
        /// CR_NO_SUCH_DEVNODE for a device that is not present.
        /// </summary>
        [DllImport(CfgMgrLibrary)]
        public static extern CrStatus CM_Get_DevNode_Status(ref DnProblem pulStatus, ref CmProblem pulProblemNumber, uint dnDevInst, int ulFlags);

        [DllImport(CfgMgrLibrary, CharSet = CharSet.Unicode)]
        public static extern CrStatus CM_Get_Device_ID(uint dnDevInst, StringBuilder buffer, uint bufferLen, int ulFlags);

        /// <summary>
        /// Removes the device and the devices below it; pszVetoName gets the reason of a veto.
        /// </summary>
        [DllImport(CfgMgrLibrary, CharSet = CharSet.Unicode)]
        public static extern CrStatus CM_Request_Device_Eject(uint dnDevInst, IntPtr pVetoType, StringBuilder pszVetoName, uint ulNameLength, int ulFlags);

        [DllImport(CfgMgrLibrary, CharSet = CharSet.Unicode)]
        private static extern CrStatus CM_Get_DevNode_Registry_Property(uint dnDevInst, CmDevNodeRegistry ulProperty, out uint pulRegDataType, byte[] buffer, ref uint pulLength, int ulFlags);
        #endregion

        #region setupapi
        [DllImport(SetupApiLibrary, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, string enumerator, IntPtr hwndParent, uint flags);

        [DllImport(SetupApiLibrary, SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid, uint memberIndex, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);

        [DllImport(SetupApiLibrary, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData, IntPtr deviceInterfaceDetailData, int deviceInterfaceDetailDataSize, out int requiredSize, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport(SetupApiLibrary, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiSetClassInstallParams(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, ref SP_PROPCHANGE_PARAMS classInstallParams, int classInstallParamsSize);

        [DllImport(SetupApiLibrary, SetLastError = true)]
        private static extern bool SetupDiCallClassInstaller(uint installFunction, IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport(SetupApiLibrary, SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);
        #endregion

        #region Devices
        /// <summary>
        /// The devices with an interface of the class: with HardwarePresentOnly the present ones,
        /// otherwise every installed one.
        /// </summary>
        public static List<SystemDevice> GetSystemDevices(Guid interfaceGuid, HardwarePresent presence)
        {
            List<SystemDevice> devices = new List<SystemDevice>();
            VisitDeviceInterfaces(interfaceGuid, presence, delegate(IntPtr deviceInfoSet, SP_DEVINFO_DATA deviceInfo, string devicePath)
            {
                devices.Add(new SystemDevice(interfaceGuid, devicePath, deviceInfo.DevInst));
                return false;
            });
            return devices;
        }

        /// <summary>
        /// The device with the interface at devicePath (compared without case), or null.
        /// </summary>
        public static SystemDevice GetSystemDevice(Guid interfaceGuid, string devicePath, HardwarePresent presence)
        {
            SystemDevice device = null;
            VisitDeviceInterfaces(interfaceGuid, presence, delegate(IntPtr deviceInfoSet, SP_DEVINFO_DATA deviceInfo, string path)
            {
                if (!string.Equals(path, devicePath, StringComparison.OrdinalIgnoreCase))
                    return false;
                device = new SystemDevice(interfaceGuid, path, deviceInfo.DevInst);
                return true;
            });
            return device;
        }

        /// <summary>
        /// The present USB hub whose physical device object is pdoPath, or null.
        /// </summary>
        public static SystemDevice GetSystemDevice(string pdoPath)
        {
            SystemDevice device = null;
            VisitDeviceInterfaces(UsbHubInterface, HardwarePresent.HardwarePresentOnly, delegate(IntPtr deviceInfoSet, SP_DEVINFO_DATA deviceInfo, string path)
            {
                if (!string.Equals(GetRegistryProperty(deviceInfo.DevInst, CmDevNodeRegistry.CM_DRP_PHYSICAL_DEVICE_OBJECT_NAME), pdoPath, StringComparison.OrdinalIgnoreCase))
                    return false;
                device = new SystemDevice(UsbHubInterface, path, deviceInfo.DevInst);
                return true;
            });
            return device;
        }

        /// <summary>
        /// The path of the present device interface at devicePath, as the system spells it; null
        /// when there is none.
        /// </summary>
        public static string GetDeviceNameFromPath(Guid interfaceGuid, string devicePath)
        {
            SystemDevice device = GetSystemDevice(interfaceGuid, devicePath, HardwarePresent.HardwarePresentOnly);
            return (device != null) ? device.DevicePath : null;
        }

        /// <summary>
        /// The path of the present disk whose devnode is devInst.
        /// </summary>
        public static bool GetMassStorageDevicePath(uint devInst, ref string devicePath)
        {
            string found = null;
            VisitDeviceInterfaces(DiskInterface, HardwarePresent.HardwarePresentOnly, delegate(IntPtr deviceInfoSet, SP_DEVINFO_DATA deviceInfo, string path)
            {
                if (deviceInfo.DevInst != devInst)
                    return false;
                found = path;
                return true;
            });
            if (found == null)
                return false;
            devicePath = found;
            return true;
        }

        /// <summary>
        /// Enables or disables the device with the interface at devicePath.
        /// </summary>
        public static bool EnableHardware(bool enable, Guid interfaceGuid, string devicePath)
        {
            return ChangeState(interfaceGuid, devicePath, enable ? DICS_ENABLE : DICS_DISABLE);
        }

        /// <summary>
        /// Stops and starts again the device with the interface at devicePath.
        /// </summary>
        public static bool RestartHardware(Guid interfaceGuid, string devicePath)
        {
            return ChangeState(interfaceGuid, devicePath, DICS_PROPCHANGE);
        }
        #endregion

        #region Devnodes
        /// <summary>
        /// The property as text: a DWORD in decimal and the first string of a list; null when
        /// the devnode does not have it.
        /// </summary>
        public static string GetRegistryProperty(uint devInst, CmDevNodeRegistry property)
        {
            uint type;
            byte[] data = GetRegistryData(devInst, property, out type);
            if (data == null)
                return null;
            switch (type)
            {
                case REG_SZ:
                case REG_EXPAND_SZ:
                case REG_MULTI_SZ:
                    {
                        string text = Encoding.Unicode.GetString(data);
                        int end = text.IndexOf('\0');
                        return (end < 0) ? text : text.Substring(0, end);
                    }
                case REG_DWORD:
                    return (data.Length >= 4) ? BitConverter.ToUInt32(data, 0).ToString() : null;
            }
            return null;
        }

        public static string GetRegistryProperty(uint devInst, SetupDiRegistryFlag property)
        {
            return GetRegistryProperty(devInst, (CmDevNodeRegistry)((uint)property + 1));
        }

        /// <summary>
        /// True when the devnode has no status (it is not there) or reports a problem, which is
        /// then in problem.
        /// </summary>
        public static bool DoesDeviceHaveAProblem(uint devInst, ref CmProblem problem)
        {
            DnProblem status = 0;
            CmProblem problemNumber = CmProblem.CM_PROB_OK;
            if (CM_Get_DevNode_Status(ref status, ref problemNumber, devInst, 0) != CrStatus.CR_SUCCESS)
                return true;
            if ((status & DnProblem.DN_HAS_PROBLEM) == 0)
                return false;
            problem = problemNumber;
            return true;
        }

        /// <summary>
        /// INSTALLSTATE_FAILED_INSTALL when the devnode has no install state.
        /// </summary>
        public static DEVICE_INSTALL_STATE GetDeviceInstallState(uint devInst)
        {
            uint state;
            return GetRegistryDword(devInst, CmDevNodeRegistry.CM_DRP_INSTALL_STATE, out state)
                ? (DEVICE_INSTALL_STATE)state : DEVICE_INSTALL_STATE.INSTALLSTATE_FAILED_INSTALL;
        }

        public static CmDevCapFlags CmGetDevCapabilities(uint devInst)
        {
            uint capabilities;
            GetRegistryDword(devInst, CmDevNodeRegistry.CM_DRP_CAPABILITIES, out capabilities);
            return (CmDevCapFlags)capabilities;
        }

        /// <summary>
        /// The first child, or 0.
        /// </summary>
        public static uint GetDevNodeChild(uint devInst)
        {
            uint child = 0;
            return (CM_Get_Child(ref child, devInst, 0) == CrStatus.CR_SUCCESS) ? child : 0;
        }

        /// <summary>
        /// The parent, or 0.
        /// </summary>
        public static uint GetDevNodeParent(uint devInst)
        {
            uint parent = 0;
            return (CM_Get_Parent(ref parent, devInst, 0) == CrStatus.CR_SUCCESS) ? parent : 0;
        }

        /// <summary>
        /// The next sibling, or 0.
        /// </summary>
        public static uint GetDevNodeSibling(uint devInst)
        {
            uint sibling = 0;
            return (CM_Get_Sibling(ref sibling, devInst, 0) == CrStatus.CR_SUCCESS) ? sibling : 0;
        }

        internal static string GetDeviceInstanceId(uint devInst)
        {
            StringBuilder id = new StringBuilder(MAX_DEVICE_ID_LEN);
            return (CM_Get_Device_ID(devInst, id, (uint)id.Capacity, 0) == CrStatus.CR_SUCCESS) ? id.ToString() : null;
        }

        /// <summary>
        /// False, with value 0, when the devnode has no such DWORD property.
        /// </summary>
        internal static bool GetRegistryDword(uint devInst, CmDevNodeRegistry property, out uint value)
        {
            uint type;
            byte[] data = GetRegistryData(devInst, property, out type);
            bool found = data != null && type == REG_DWORD && data.Length >= 4;
            value = found ? BitConverter.ToUInt32(data, 0) : 0;
            return found;
        }
        #endregion

        #region Private Methods
        private static byte[] GetRegistryData(uint devInst, CmDevNodeRegistry property, out uint type)
        {
            uint length = 0;
            if (CM_Get_DevNode_Registry_Property(devInst, property, out type, null, ref length, 0) != CrStatus.CR_BUFFER_SMALL || length == 0)
                return null;
            byte[] data = new byte[length];
            if (CM_Get_DevNode_Registry_Property(devInst, property, out type, data, ref length, 0) != CrStatus.CR_SUCCESS)
                return null;
            return data;
        }

        /// <summary>
        /// Hands each device interface of the class to visitor, with its device and path, until
        /// the visitor returns true. HardwarePresentOnly visits the present ones only.
        /// </summary>
        private static void VisitDeviceInterfaces(Guid interfaceGuid, HardwarePresent presence, Func<IntPtr, SP_DEVINFO_DATA, string, bool> visitor)
        {
            uint flags = DIGCF_DEVICEINTERFACE | ((presence == HardwarePresent.HardwarePresentOnly) ? DIGCF_PRESENT : 0);
            IntPtr deviceInfoSet = SetupDiGetClassDevs(ref interfaceGuid, null, IntPtr.Zero, flags);
            if (deviceInfoSet == Kernel32.InvalidHandle)
            {
                Logging.Add(string.Format("SetupApi: SetupDiGetClassDevs failed for {0}: {1}", interfaceGuid, Marshal.GetLastWin32Error()), MessageLevel.Error);
                return;
            }
            try
            {
                SP_DEVICE_INTERFACE_DATA interfaceData = new SP_DEVICE_INTERFACE_DATA();
                interfaceData.cbSize = Marshal.SizeOf(interfaceData);
                for (uint index = 0; SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref interfaceGuid, index, ref interfaceData); index++)
                {
                    SP_DEVINFO_DATA deviceInfo = new SP_DEVINFO_DATA();
                    deviceInfo.cbSize = Marshal.SizeOf(deviceInfo);
                    string devicePath = GetDevicePath(deviceInfoSet, ref interfaceData, ref deviceInfo);
                    if (devicePath != null && visitor(deviceInfoSet, deviceInfo, devicePath))
                        break;
                }
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
        }

        private static string GetDevicePath(IntPtr deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA interfaceData, ref SP_DEVINFO_DATA deviceInfo)
        {
            int size;
            SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, IntPtr.Zero, 0, out size, ref deviceInfo);
            if (size <= 0)
                return null;
            IntPtr detail = Marshal.AllocHGlobal(size);
            try
            {
                // SP_DEVICE_INTERFACE_DETAIL_DATA_W: cbSize, then the path; the structure alone is
                // 8 bytes on 64-bit Windows and 6 on 32-bit.
                Marshal.WriteInt32(detail, (IntPtr.Size == 8) ? 8 : 6);
                if (!SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, detail, size, out size, ref deviceInfo))
                    return null;
                return Marshal.PtrToStringUni(new IntPtr(detail.ToInt64() + 4));
            }
            finally
            {
                Marshal.FreeHGlobal(detail);
            }
        }

        /// <summary>
        /// A DIF_PROPERTYCHANGE on the device with the interface at devicePath. A disabled
        /// device is not present, so every installed device is searched.
        /// </summary>
        private static bool ChangeState(Guid interfaceGuid, string devicePath, uint stateChange)
        {
            bool changed = false;
            bool found = false;
            VisitDeviceInterfaces(interfaceGuid, HardwarePresent.Present, delegate(IntPtr deviceInfoSet, SP_DEVINFO_DATA deviceInfo, string path)
            {
                if (!string.Equals(path, devicePath, StringComparison.OrdinalIgnoreCase))
                    return false;
                found = true;
                SP_PROPCHANGE_PARAMS parameters = new SP_PROPCHANGE_PARAMS();
                parameters.cbSize = 8; // the SP_CLASSINSTALL_HEADER
                parameters.InstallFunction = DIF_PROPERTYCHANGE;
                parameters.StateChange = stateChange;
                parameters.Scope = DICS_FLAG_GLOBAL;
                changed = SetupDiSetClassInstallParams(deviceInfoSet, ref deviceInfo, ref parameters, Marshal.SizeOf(parameters))
                    && SetupDiCallClassInstaller(DIF_PROPERTYCHANGE, deviceInfoSet, ref deviceInfo);
                if (!changed)
                    Logging.Add(string.Format("SetupApi: state change {0} failed for {1}: {2}", stateChange, devicePath, Marshal.GetLastWin32Error()), MessageLevel.Error);
                return true;
            });
            if (!found)
                Logging.Add(string.Format("SetupApi: no device at {0}", devicePath), MessageLevel.Warning);
            return changed;
        }
        #endregion
    }
}
