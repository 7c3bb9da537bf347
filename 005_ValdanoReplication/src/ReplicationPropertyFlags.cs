/*
 * Defines property capability bit flags, where each named value is a distinct bit that can be
 * combined with bitwise OR.
 */
using System;

namespace Valdano.Replication
{
	[Flags]
	public enum ReplicationPropertyFlags : byte
	{
		None = 0,
		/// <summary>
		/// For example, Get | Set is 3, and adding Persistent gives 7.
		/// </summary>
		Get = 1,
		Set = 2,
		Persistent = 4,
		Cached = 8,
	}
}
