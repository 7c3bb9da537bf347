/*
 * Lists three kinds of save request; default(PersisentReplicationSaveRequestType) is
 * SaveAllProperties, because it is member zero.
 */
namespace Valdano.Replication
{
	internal enum PersisentReplicationSaveRequestType
	{
		SaveAllProperties,
		SaveSingleProperty,
		SaveAllPersisentObjects,
	}
}
