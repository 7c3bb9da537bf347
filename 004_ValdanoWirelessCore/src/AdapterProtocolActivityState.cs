using System;

namespace Valdano.Wireless.Core
{
	/// <summary>
	/// What an adapter protocol is busy with; several flags can be set at once.
	/// </summary>
	[Flags]
	public enum AdapterProtocolActivityState
	{
		Inactive = 0,
		DiscoveryInProgress = 1
	}
}
