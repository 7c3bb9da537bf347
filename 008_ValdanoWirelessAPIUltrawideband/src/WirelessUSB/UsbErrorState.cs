using Valdano.Replication;

namespace Valdano.Wireless.API.Ultrawideband.WirelessUSB
{
    // This enumeration contains a list of likely usb device errors that may occur.
    public enum UsbErrorState
    {
        /// <summary>
        /// Zero means no error, so a default value reads as None.
        /// </summary>
        None = 0,
        FailedToLoad,
        DeviceDisabled,
        DeviceNotSupported,
        DriversNotInstalled,
        EjectFailed,
        DriverInstalled,
        DeviceDriverErr,
        DeviceFirmwareErr,
        IncorrectDriver,
        IsocIssue,
        MemoryAllocationIssue,
        TransactionStalled,
        TransactionTimedOut
    };
}
