namespace Valdano.Wireless.Core
{
	/// <summary>
	/// Whether an adapter's hardware is present and enabled.
	/// </summary>
	public enum AdapterAvailability
	{
		NotPresent,
		PresentDisabled,
		PresentEnabled
	}
}
