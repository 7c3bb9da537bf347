/*
 * Holds the replicated lists of remote wireless devices and wireless protocols. Two virtual calls
 * use Invoke to request that a protocol of a given Type be created or that a protocol be deleted.
 */
using System;
using Valdano.Replication;

namespace Valdano.Wireless.Core
{
	#region Replicated Dictionary Enum

	[ReplicationItem("F62F7297-9FB6-4a01-B56F-182AF66ACDCF")]
	public abstract class RemoteManager : ReplicationBase
	{
		#region Replicated Dictionary Enum

		[ReplicationIdentifier("C47EC3A4-84E9-4c06-9275-18C861CFF5F5")]
		public enum RemoteManagerProperties
		{
			WirelessDevices,
			WirelessProtocols
		}

		#endregion 

		#region Replicated Wireless Adapter Properties

		#region WirelessDevices

		[ReplicationProperty(RemoteManagerProperties.WirelessDevices, IsPersistant = true)]
		public ReplicatedList<WirelessDevice> WirelessDevices
		{
			get { return GetProperty<ReplicatedList<WirelessDevice>>(RemoteManagerProperties.WirelessDevices); }
		}

		#endregion WirelessDevices

		#region WirelessProtocols

		[ReplicationProperty(RemoteManagerProperties.WirelessProtocols, IsPersistant = true)]
		public ReplicatedList<WirelessProtocol> WirelessProtocols
		{
			get { return GetProperty<ReplicatedList<WirelessProtocol>>(RemoteManagerProperties.WirelessProtocols); }
		}

		#endregion 

		#endregion
		#region ReplicatedDictionaryEnum

		/// <summary>
		/// Implicit numbering makes Delete 0 and Create 1, so adding a member before them changes
		/// both values.
		/// </summary>
		[ReplicationIdentifier("606305AC-88B0-11DC-B6B2-207255D89593")]
		public enum RemoteManagerMethods
		{
			Delete,
			Create
		}

		#endregion

		#region Creation Methods

		/// <summary>
		/// Passes the requested Type to Invoke under the Create key and returns the
		/// WirelessProtocol that Invoke yields.
		/// </summary>
		[ReplicationMethod(RemoteManagerMethods.Create)]
		public virtual WirelessProtocol CreateNewDevice(Type wirelessProtocolType)
		{
			return Invoke<WirelessProtocol>(RemoteManagerMethods.Create, wirelessProtocolType);
		}

		[ReplicationMethod(RemoteManagerMethods.Delete)]
		public virtual void DeleteDevice(WirelessProtocol device)
		{
			Invoke(RemoteManagerMethods.Delete, device);
		}

		#endregion Creation Methods
	}

	#endregion
}
