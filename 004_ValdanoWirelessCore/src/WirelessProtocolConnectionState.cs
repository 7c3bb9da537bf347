namespace Valdano.Wireless.Core
{
	/// <summary>
	/// Connection state of a remote device. Disconnected means seen in range and connectable,
	/// NotConnected means not seen, ConnectedInterferenceCheck is a partial link and Associated
	/// means bound by cable.
	/// </summary>
	public enum WirelessProtocolConnectionState
	{
		Unknown,
		NotConnected,
		Disconnected,
		Connecting,
		Connected,
		ConnectedInterferenceCheck,
		Disconnecting,
		Associated,
		AlwaysAssociateConnected
	}
}
