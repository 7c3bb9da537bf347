/*
 * Defines the callback shape for a list item update, keyed by item GUID, enum GUID and an int
 * property.
 */
using System;

namespace Valdano.Replication
{
	internal delegate void ReplicatedListItemUpdatedDelegate(Guid itemGuid, Guid enumIdentifer, int propertyEnum, ReplicatedListEventArgs args);
}
