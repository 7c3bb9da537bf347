/*
 * Defines the contract for disposable messages that report their size and convert to and from byte
 * arrays.
 */
using System;

namespace Valdano.Replication
{
	internal interface IReplicationMessage : IDisposable
	{
		int Size { get; }
		byte[] ToBytes();
		/// <summary>
		/// Reading starts at offset within the byte array, which is passed by reference.
		/// </summary>
		void FromBytes(ref byte[] bytes, int offset);
	}
}
