/*
 * Defines the callback shape for raising an event on a replicated item, keyed by an enum GUID and
 * an int value.
 */
using System;

namespace Valdano.Replication
{
	internal delegate void EventRaiseDelegate(ReplicationBase item, Guid enumIdentifier, int eventEnum, ReplicationEventArgs args);
}
