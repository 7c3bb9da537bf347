/*
 * Defines a single-field struct that carries a message type, laid out sequentially with one-byte
 * packing.
 */
using System.Runtime.InteropServices;

namespace Valdano.Replication
{
	/// <summary>
	/// Pack = 1 with a byte-backed enum field gives the struct a one-byte layout.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct ReplicationMessage
	{
		public ReplicationMessageType Message;
	}
}
