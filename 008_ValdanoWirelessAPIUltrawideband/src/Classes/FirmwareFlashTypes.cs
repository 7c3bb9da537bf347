using Valdano.Replication;

namespace Valdano.Wireless.API.Ultrawideband.Classes
{
    // Represents the result of an attempt to verify a Firmware image for
    // a device
    public enum FirmwareVerifyResult
    {
        // The firmware image provided was invalid
        Invalid = 0,

        // When attempting to search for the firmware to apply none was found
        InvalidFirmwareNotFound,

        // When attempting to apply the located firmware , the device's product string
        // did not match what we expected given the binary we found
        InvalidHardwareDoesNotMatch,

        // The firmware image provided is newer than the existing image already stored
        // in the device
        ValidNewer = 11,

        // The firmware image provided has the same version as the existing image already stored
        // in the device
        ValidSameVersion = 12,

        // The firmware image provided is older than the existing image already stored
        // in the device
        ValidOlder = 13
    };

    // Represents the result of an attempt to flash the firmware onto the device
    public enum FirmwareFlashEvent
    {
        // No event is currently taking place
        None = 0,

        // The device's firmware is being erased
        EraseInProgress = 1,

        // The device's firmware is being verfied
        VerifyInProgress = 2,

        // The device's firmware is being programmed
        ProgramInProgress = 3,

        // The firmware has successfully applied to the device
        FirmwareFlashCompleted = 4,

        // The firmware has failed to apply to the device
        FirmwareFlashFailed = 5,

        // An unknown error occurred while attempting to apply the firmware.
        Error = 6
    };
}
