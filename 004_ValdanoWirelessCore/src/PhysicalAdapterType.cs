namespace Valdano.Wireless.Core
{
	/// <summary>
	/// Bus an adapter is attached through.
	/// </summary>
	public enum PhysicalAdapterType
	{
		Unknown,
		Pci,
		Usb,
		CompactFlash
	}
}
