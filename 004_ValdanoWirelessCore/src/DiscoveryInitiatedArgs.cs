using Valdano.Replication;

namespace Valdano.Wireless.Core
{
	/// <summary>
	/// Raised when an adapter protocol starts looking for remote devices.
	/// </summary>
	[ReplicationItem("BBB023FA-E086-4468-BC17-5B32299686F6")]
	[ReplicationServerItem, ReplicationClientItem]
	public class DiscoveryInitiatedArgs : ReplicationEventArgs
	{
		[ReplicationIdentifier("6D1AE3C8-5BFF-4E5A-A17D-ED2C4EE8B432")]
		public enum Properties
		{
			DiscoverableTime,
			AdapterProtocol
		}

		/// <summary>
		/// Used by replication when the arguments arrive on a client.
		/// </summary>
		internal DiscoveryInitiatedArgs()
		{
		}

		internal DiscoveryInitiatedArgs(int discoverableTime, AdapterProtocol adapterProtocol)
		{
			DiscoverableTime = discoverableTime;
			AdapterProtocol = adapterProtocol;
		}

		/// <summary>
		/// How long the protocol stays discoverable, in milliseconds.
		/// </summary>
		[ReplicationProperty(Properties.DiscoverableTime)]
		public int DiscoverableTime
		{
			get { return GetProperty<int>(Properties.DiscoverableTime); }
			protected internal set { SetProperty<int>(Properties.DiscoverableTime, value); }
		}

		[ReplicationProperty(Properties.AdapterProtocol)]
		public AdapterProtocol AdapterProtocol
		{
			get { return GetProperty<AdapterProtocol>(Properties.AdapterProtocol); }
			protected internal set { SetProperty<AdapterProtocol>(Properties.AdapterProtocol, value); }
		}
	}
}
