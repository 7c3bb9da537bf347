namespace Valdano.IPC
{
	/// <summary>
	/// Kind of frame on a channel. Invalid is zero, so a header that was never filled in reads as
	/// Invalid.
	/// </summary>
	public enum IpcMessageType
	{
		Invalid,
		Control,
		SyncronousRequest,
		SyncronousResponse,
		AsyncronousRequest,
	}
}
