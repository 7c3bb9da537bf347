namespace Valdano.Wireless.Core
{
	/// <summary>
	/// Family of a remote device. The names are also read from the USB family map, so they must not change.
	/// </summary>
	public enum DeviceFamily
	{
		Unknown,
		Invalid,
		AccessPoint,
		Audio,
		Communication,
		Computers,
		Docking,
		FirmwareUpgradeMode,
		GenericFamily3,
		Hubs,
		Imaging,
		InputDevices,
		MassStorage,
		Other,
		Printing
	}
}
