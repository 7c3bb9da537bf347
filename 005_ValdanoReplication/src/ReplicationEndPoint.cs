/*
 * Names the client or server role; an unset value reads as Invalid, which is zero.
 */
namespace Valdano.Replication
{
	public enum ReplicationEndPoint
	{
		Invalid,
		Client,
		Server,
	}
}
