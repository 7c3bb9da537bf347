namespace Valdano.Wireless.Core
{
	/// <summary>
	/// Whether a remote device is trusted for connections.
	/// </summary>
	public enum WirelessRadioAuthentication
	{
		UnAuthenticated,
		Authenticating,
		Authenticated
	}
}
