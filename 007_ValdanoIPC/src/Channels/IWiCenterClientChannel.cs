using System;

namespace Valdano.IPC.Channels
{
	/// <summary>
	/// Client end of a transport. SendSyncMessage blocks until the service answers or the
	/// channel's wait runs out, and returns false then.
	/// </summary>
	public interface IWiCenterClientChannel : IDisposable
	{
		event EventHandler<IpcMessageRecievedEventArgs> WiCenterMessageRecieved;
		event EventHandler ConnectionError;

		bool Start(Guid clientGuid, string applicationName);
		bool Stop();
		bool SendSyncMessage(ref byte[] msg, out byte[] returnMsgBytes);
		void SendAsyncMessage(ref byte[] msg);
	}
}
