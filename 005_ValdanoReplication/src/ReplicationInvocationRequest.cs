/*
 * Lists the internal request kinds: method call, property set and property get; zero is Invalid.
 */
namespace Valdano.Replication
{
	internal enum ReplicationInvocationRequest
	{
		Invalid,
		Method,
		PropertySet,
		PropertyGet,
	}
}
