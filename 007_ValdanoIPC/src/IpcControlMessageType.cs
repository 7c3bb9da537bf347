namespace Valdano.IPC
{
	/// <summary>
	/// What a Control frame asks of the service.
	/// </summary>
	public enum IpcControlMessageType
	{
		Invalid,
		OpenClientChannel,
		KeepAlive,
	}
}
