namespace Valdano.IPC.Channels
{
	/// <summary>
	/// A frame that can be written to a channel as one block of bytes.
	/// </summary>
	public interface IToBytes
	{
		byte[] ToBytes();
	}
}
