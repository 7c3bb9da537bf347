/*
 * Lists byte-sized message types, with values running from Invalid at 0 to EventRaise at 7.
 */
namespace Valdano.Replication
{
	internal enum ReplicationMessageType : byte
	{
		Invalid,
		Request,
		Response,
		OneWay,
		RegisterRequest,
		RegisterGuid,
		ClientPropertyUpdate,
		EventRaise,
	}
}
