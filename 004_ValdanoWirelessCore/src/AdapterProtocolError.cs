namespace Valdano.Wireless.Core
{
	/// <summary>
	/// Last error of an adapter protocol.
	/// </summary>
	public enum AdapterProtocolError
	{
		None
	}
}
