using System;

namespace Valdano.IPC.Channels
{
	/// <summary>
	/// Service end of a transport. ClientConnected and ClientDisconnected are raised with the
	/// IpcClientInfo of the client as sender.
	/// </summary>
	public interface IWiCenterServerChannel : IDisposable
	{
		event EventHandler ClientConnected;
		event EventHandler ClientDisconnected;
		event EventHandler<IpcMessageRecievedEventArgs> WiCenterMessageRecieved;

		bool Start();
	}
}
