using Valdano.Replication;

namespace Valdano.Wireless.Core
{
	/// <summary>
	/// Raised when an adapter protocol has finished looking for remote devices.
	/// </summary>
	[ReplicationItem("5DA256CC-2984-4ABC-B086-D98B2B05D9BB")]
	[ReplicationServerItem, ReplicationClientItem]
	public class DiscoveryCompletedArgs : ReplicationEventArgs
	{
		[ReplicationIdentifier("12880638-8594-497E-813B-A345BA440CF0")]
		public enum Properties
		{
			AdapterProtocol
		}

		/// <summary>
		/// Used by replication when the arguments arrive on a client.
		/// </summary>
		internal DiscoveryCompletedArgs()
		{
		}

		internal DiscoveryCompletedArgs(AdapterProtocol adapterProtocol)
		{
			AdapterProtocol = adapterProtocol;
		}

		[ReplicationProperty(Properties.AdapterProtocol)]
		public AdapterProtocol AdapterProtocol
		{
			get { return GetProperty<AdapterProtocol>(Properties.AdapterProtocol); }
			protected internal set { SetProperty<AdapterProtocol>(Properties.AdapterProtocol, value); }
		}
	}
}
