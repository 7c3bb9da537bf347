namespace Valdano.Wireless.Core
{
	/// <summary>
	/// Airplane mode of an adapter manager; Enabling and Disabling are the transitions.
	/// </summary>
	public enum AirplaneMode
	{
		Disabled,
		Enabling,
		Enabled,
		Disabling,
		Unavailable
	}
}
