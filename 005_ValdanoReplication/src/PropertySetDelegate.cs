/*
 * Defines the callback shape for a property assignment, with the new value passed as an object.
 */
using System;

namespace Valdano.Replication
{
	internal delegate void PropertySetDelegate(ReplicationBase item, Guid enumIdentifier, int propertyEnum, object updatedValue);
}
