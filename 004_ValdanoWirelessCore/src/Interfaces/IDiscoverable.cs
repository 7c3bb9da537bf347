namespace Valdano.Wireless.Core.Interfaces
{
	/// <summary>
	/// An adapter protocol that can search for remote devices.
	/// </summary>
	public interface IDiscoverable
	{
		void InitiateRemoteDeviceSearch();

		void CancelRemoteDeviceSearch();
	}
}
