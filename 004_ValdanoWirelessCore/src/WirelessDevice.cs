using Valdano.Replication;

namespace Valdano.Wireless.Core
{
	/// <summary>
	/// Base for one remote device; it groups the wireless protocols through which the device is
	/// reached.
	/// </summary>
	public abstract class WirelessDevice : ReplicationBase
	{
		#region Replicated Dictionary Enum

		[ReplicationIdentifier("0DDBCE16-D5C4-47A4-8A5D-C1E3EE82111C")]
		public enum Properties
		{
			WirelessProtocols
		}

		#endregion

		protected WirelessDevice()
		{
		}

		#region WirelessProtocols

		[ReplicationProperty(Properties.WirelessProtocols, IsPersistant = true)]
		public ReplicatedList<WirelessProtocol> WirelessProtocols
		{
			get { return GetProperty<ReplicatedList<WirelessProtocol>>(Properties.WirelessProtocols); }
		}

		#endregion
	}
}
