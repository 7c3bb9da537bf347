/*
 * Defines a generic event handler whose argument type must derive from ReplicationEventArgs.
 */
namespace Valdano.Replication
{
	public delegate void ReplicationEventHandler<TEventArgs>(object sender, TEventArgs e) where TEventArgs : ReplicationEventArgs;
}
