namespace Valdano.Wireless.Core
{
	/// <summary>
	/// Management state of an adapter manager.
	/// </summary>
	public enum AdapterManagerState
	{
		Stopped,
		Starting,
		Running,
		Stopping
	}
}
