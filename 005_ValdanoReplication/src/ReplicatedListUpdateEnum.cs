/*
 * Lists the kinds of list update; Invalid is zero, so an unset value reads as Invalid.
 */
namespace Valdano.Replication
{
	public enum ReplicatedListUpdateEnum
	{
		Invalid,
		ItemAdded,
		ItemRemoved,
		ItemIndexUpdated,
	}
}
