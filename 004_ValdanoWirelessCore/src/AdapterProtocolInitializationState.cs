namespace Valdano.Wireless.Core
{
	/// <summary>
	/// Whether an adapter protocol is up.
	/// </summary>
	public enum AdapterProtocolInitializationState
	{
		Disabled,
		Enabled
	}
}
