/*
 * Property codes that select which devnode registry value is read; each value is the CM_DRP_
 * constant of the same name.
 */
namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// CM_DRP_* devnode registry properties (SetupApi.GetRegistryProperty).
    /// </summary>
    public enum CmDevNodeRegistry : uint
    {
        CM_DRP_DEVICEDESC = 0x1,
        CM_DRP_HARDWAREID = 0x2,
        CM_DRP_SERVICE = 0x5,
        CM_DRP_CLASSGUID = 0x9,
        CM_DRP_DRIVER = 0xA,
        CM_DRP_MFG = 0xC,
        CM_DRP_FRIENDLYNAME = 0xD,
        CM_DRP_PHYSICAL_DEVICE_OBJECT_NAME = 0xF,
        /// <summary>
        /// The value read holds CmDevCapFlags bits.
        /// </summary>
        CM_DRP_CAPABILITIES = 0x10,
        CM_DRP_DEVTYPE = 0x1A,
        CM_DRP_ADDRESS = 0x1D,
        CM_DRP_INSTALL_STATE = 0x23,
    }
}
