/*
 * Lists the two kinds of list change, Added and Removed; zero is Invalid.
 */
namespace Valdano.Replication
{
	public enum ReplicationListUpdate
	{
		Invalid,
		Added,
		Removed,
	}
}
