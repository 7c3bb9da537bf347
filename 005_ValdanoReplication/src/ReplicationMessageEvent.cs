/*
 * Lists byte-sized replication event codes: Invalid is 0, Create is 1, and the members run up to
 * ReplicatedListItemIndexUpdate at 13, all within one byte.
 */
namespace Valdano.Replication
{
	internal enum ReplicationMessageEvent : byte
	{
		Invalid,
		Create,
		Destroy,
		UpdateField,
		RequestAllObjects,
		Method,
		PropertySet,
		PropertyGet,
		Event,
		ItemComplete,
		RegistrationComplete,
		ReplicatedListItemAdded,
		ReplicatedListItemRemoved,
		ReplicatedListItemIndexUpdate,
	}
}
