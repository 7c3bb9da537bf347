/*
 * Lists the transport choices: named pipes, TCP socket or IPC channel; zero is Invalid.
 */
namespace Valdano.Replication
{
	public enum ReplicationIpc
	{
		Invalid,
		NamedPipes,
		TcpSocket,
		IpcChannel,
	}
}
