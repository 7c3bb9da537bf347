using Valdano.Replication;
using Valdano.Wireless.API.Ultrawideband.Classes;

namespace Valdano.Wireless.API.Ultrawideband
{

    // This interface is used by all centralized Firmware Managers.  This means the following
    // WiNET, WUSB, the General Core Driver, or any other device that generally has
    // firmware to flash.  Not everything needs to support everything via this interface.  In 
    // order to become family to the NET Core Services you must implement this interface.  You
    // can do so by deriving from FamilyLinker.
    public interface IFirmwareUpdate
    {
        // Returns the string coming off of the device that is indicative of its product
        string FirmwareProductString { get; }
        
        // Returns the firmware version on the device
        string FirmwareVersion { get; }

        // Returns the firmware date on the device.
        System.DateTime FirmwareDate { get; }

        // Returns the device description string
        string DeviceDescriptionName { get; }

        // Tells us wether or not its currently possible to flash firmware (ie Driver Loaded, Device Present and Idle/Ready)
        bool CanFlashFirmware { get; }

        // Device Present/Ready
        bool IsPresent { get; }

        // Firmware Flashable (ie able to determine that we can update the firmware)
        bool IsFirmwareFlashable { get; }

        // Indicates whether the machine will need a restart for the new firmware to be used by the device.
        bool FirmwareUpdateRequiresComputerRestart { get; }

        // Indicates whether the machine will need a power cycle of the device for the new firmware to be used effectively.
        bool FirmwareUpdateUpdateRequiresPowerCycle { get; }

        // Does an actual flash on the device.
        FirmwareFlashWrapper FlashDevice(string firmwareLocation);
        /// <summary>
        /// Split from FlashDevice into a prepare, flash and end sequence. The replicated method
        /// enum lists them in that same order, so reordering either side shifts the replicated
        /// ordinals.
        /// </summary>
        void FlashPrepareDevice();
        void FlashEnd();
    }


    // Keep in sync with IFirmwareManager_Guids.h::eFirmwareManagerProperty

    [ReplicationIdentifier("E9CD3225-CAB0-4e20-88E0-35FB00B5D05D")]
    public enum IFirmwareUpdateProperty
    {
        /// <summary>
        /// Members take implicit ordinals 0 to 8 that must match the native property enum named
        /// above. Insert new members only at the end, never in the middle.
        /// </summary>
        FirmwareProductString,
        FirmwareVersion,
        FirmwareDate,
        DeviceDescriptionName,
        CanFlashFirmware,
        IsPresent,
        IsFirmwareFlashable,
        FirmwareUpdateRequiresComputerRestart,
        FirmwareUpdateUpdateRequiresPowerCycle,
        ForceDeviceFirmwareUpdate
    };


    // Keep in sync with IFirmwareManager_Guids.h::eFirmwareManagerMethod
    [ReplicationIdentifier("234B2AC0-D65E-4839-9CCC-AAA20AFDF966")]
    public enum IFirmwareUpdateMethod
    {
        /// <summary>
        /// These are ordinals of replicated calls and must keep matching the native method enum.
        /// FlashEnd is the last member at ordinal 2.
        /// </summary>
        FlashDevice,
        FlashPrepareDevice,
        FlashEnd
    };
}
