namespace Valdano.Wireless.Core
{
	/// <summary>
	/// Result of a connection request.
	/// </summary>
	public enum ConnectionResult
	{
		Failed
	}
}
