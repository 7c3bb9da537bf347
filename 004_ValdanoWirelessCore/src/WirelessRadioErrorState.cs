namespace Valdano.Wireless.Core
{
	/// <summary>
	/// Last error reported for a remote device; None means no error.
	/// </summary>
	public enum WirelessRadioErrorState
	{
		None,
		DriverNotLoaded,
		DeviceDisabled,
		DriversNotInstalled,
		DeviceFailedToStart,
		DockReportingDwaTether,
		WINUSBDriverOutOfMemory,
		WINUSBDriverTransactionOrRequestTimeout,
		WINUSBDriverTransactionOrRequestError
	}
}
