using System;
using System.ComponentModel;

using Valdano.Replication;

namespace Valdano.Wireless.Core
{
	/// <summary>
	/// Base for the protocol of one remote device, as seen through a local AdapterProtocol. All
	/// state lives in replicated properties, mirrored between service and clients.
	/// </summary>
	public abstract class WirelessProtocol : ReplicationBase
	{
		#region Replicated Dictionary Enum

		[ReplicationIdentifier("3DFDF362-C524-439E-8FB2-FA2295933039")]
		public enum Properties
		{
			Name,
			ParentAdapterProtocol,
			DeviceAddress,
			ConnectionState,
			AuthenticationState,
			LastError,
			Signal,
			FamilyType,
			IsSecure,
			LastSeen,
			LastConnected,
			ConnectionTimeSpan,
			MarkedForDeleteion
		}

		[ReplicationIdentifier("30C9F4A2-695F-4524-81A0-9550279A6ADA")]
		public enum Methods
		{
			Disconnect,
			UnAuthenticate
		}

		#endregion

		protected WirelessProtocol()
		{
		}

		#region Wireless Protocol Properties

		[ReplicationProperty(Properties.Name, IsPersistant = true)]
		public string Name
		{
			get { return GetProperty<string>(Properties.Name); }
			set { SetProperty<string>(Properties.Name, value); }
		}

		[ReplicationProperty(Properties.ParentAdapterProtocol)]
		public AdapterProtocol ParentAdapterProtocol
		{
			get { return GetProperty<AdapterProtocol>(Properties.ParentAdapterProtocol); }
			protected internal set { SetProperty<AdapterProtocol>(Properties.ParentAdapterProtocol, value); }
		}

		[ReplicationProperty(Properties.DeviceAddress, IsPersistant = true)]
		public MacAddress DeviceAddress
		{
			get { return GetProperty<MacAddress>(Properties.DeviceAddress); }
			protected internal set { SetProperty<MacAddress>(Properties.DeviceAddress, value); }
		}

		/// <summary>
		/// Changed only through SetConnectionState, which also keeps LastConnected and
		/// ConnectionTimeSpan.
		/// </summary>
		[ReplicationProperty(Properties.ConnectionState)]
		[DefaultValue(WirelessProtocolConnectionState.NotConnected)]
		public WirelessProtocolConnectionState ConnectionState
		{
			get { return GetProperty<WirelessProtocolConnectionState>(Properties.ConnectionState); }
		}

		[ReplicationProperty(Properties.AuthenticationState)]
		public WirelessRadioAuthentication AuthenticationState
		{
			get { return GetProperty<WirelessRadioAuthentication>(Properties.AuthenticationState); }
			protected internal set { SetProperty<WirelessRadioAuthentication>(Properties.AuthenticationState, value); }
		}

		[ReplicationProperty(Properties.LastError)]
		public WirelessRadioErrorState LastError
		{
			get { return GetProperty<WirelessRadioErrorState>(Properties.LastError); }
			protected internal set { SetProperty<WirelessRadioErrorState>(Properties.LastError, value); }
		}

		[ReplicationProperty(Properties.Signal)]
		public SignalStrength Signal
		{
			get { return GetProperty<SignalStrength>(Properties.Signal); }
			protected internal set { SetProperty<SignalStrength>(Properties.Signal, value); }
		}

		[ReplicationProperty(Properties.FamilyType, IsPersistant = true)]
		public DeviceFamily FamilyType
		{
			get { return GetProperty<DeviceFamily>(Properties.FamilyType); }
			protected internal set { SetProperty<DeviceFamily>(Properties.FamilyType, value); }
		}

		[ReplicationProperty(Properties.IsSecure)]
		public bool IsSecure
		{
			get { return GetProperty<bool>(Properties.IsSecure); }
			protected internal set { SetProperty<bool>(Properties.IsSecure, value); }
		}

		[ReplicationProperty(Properties.LastSeen)]
		public DateTime LastSeen
		{
			get { return GetProperty<DateTime>(Properties.LastSeen); }
			protected internal set { SetProperty<DateTime>(Properties.LastSeen, value); }
		}

		/// <summary>
		/// While connected this is when the connection came up; otherwise it is when the last
		/// connection ended. DateTime.MinValue means never connected.
		/// </summary>
		[ReplicationProperty(Properties.LastConnected, IsPersistant = true)]
		public DateTime LastConnected
		{
			get { return GetProperty<DateTime>(Properties.LastConnected); }
		}

		/// <summary>
		/// How long the previous connection lasted.
		/// </summary>
		[ReplicationProperty(Properties.ConnectionTimeSpan, IsPersistant = true)]
		public TimeSpan ConnectionTimeSpan
		{
			get { return GetProperty<TimeSpan>(Properties.ConnectionTimeSpan); }
		}

		[ReplicationProperty(Properties.MarkedForDeleteion)]
		public bool MarkedForDeleteion
		{
			get { return GetProperty<bool>(Properties.MarkedForDeleteion); }
			protected internal set { SetProperty<bool>(Properties.MarkedForDeleteion, value); }
		}

		#endregion

		#region Methods

		[ReplicationMethod(Methods.Disconnect)]
		public virtual WiCenterResultCode Disconnect()
		{
			return Invoke<WiCenterResultCode>(Methods.Disconnect);
		}

		[ReplicationMethod(Methods.UnAuthenticate)]
		public virtual void UnAuthenticate()
		{
			Invoke(Methods.UnAuthenticate);
		}

		/// <summary>
		/// Entering a connected state stamps LastConnected; leaving one records the length of the
		/// connection in ConnectionTimeSpan and stamps LastConnected with the end.
		/// </summary>
		internal virtual void SetConnectionState(WirelessProtocolConnectionState state)
		{
			bool wasConnected = IsConnected(ConnectionState);
			bool isConnected = IsConnected(state);
			DateTime now = DateTime.Now;
			if (isConnected && !wasConnected)
			{
				SetProperty<DateTime>(Properties.LastConnected, now);
			}
			else if (wasConnected && !isConnected)
			{
				SetProperty<TimeSpan>(Properties.ConnectionTimeSpan, now - LastConnected);
				SetProperty<DateTime>(Properties.LastConnected, now);
			}
			SetProperty<WirelessProtocolConnectionState>(Properties.ConnectionState, state);
		}

		/// <summary>
		/// The link is up in these states, including the partial link and a pending disconnect.
		/// </summary>
		private static bool IsConnected(WirelessProtocolConnectionState state)
		{
			return state == WirelessProtocolConnectionState.Connected ||
				   state == WirelessProtocolConnectionState.ConnectedInterferenceCheck ||
				   state == WirelessProtocolConnectionState.Disconnecting;
		}

		#endregion
	}
}
