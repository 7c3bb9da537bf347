/*
 * Defines the abstract base for a protocol endpoint on a local adapter. Its state lives in the
 * replication base's property store, keyed by the Properties enum. Its commands go through Invoke,
 * keyed by the Methods enum, and its two discovery notifications are raised keyed by the Events
 * enum. Subclasses drive discovery by calling SendDiscoveryInitiatedEvent and later
 * SendDiscoveryCompletedEvent, which set and clear the DiscoveryInProgress bit in ActivityState
 * that IsDiscoveryInProgress reads. SetInitializationStateDisabled marks the parent manager's
 * wireless protocols that point back at this instance as not connected, and then disables the
 * protocol.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Timers;

using Valdano.Replication;
using Valdano.Utility.Log;
using Valdano.Utility.Helpers;

namespace Valdano.Wireless.Core
{
	public abstract class AdapterProtocol : ReplicationBase
	{
		/// <summary>
		/// Set on the first Dispose call; it makes later Dispose calls return at once and makes
		/// ToString return an empty string.
		/// </summary>
		private bool _alreadyDisposed;

		#region Replicated Dictionary Enum

		/// <summary>
		/// Each member names one replicated property, and the attributes and every
		/// GetProperty/SetProperty call below use these members as keys, so a member still used by
		/// a property has to stay in this enum.
		/// </summary>
		[ReplicationIdentifier("67718D6F-CBA4-4503-8963-3DDB595F25C0")]
		public enum Properties
		{
			ParentManager,
			ParentRadio,
			ParentAdapter,
			DeviceAddress,
			SystemName,
			SystemDescription,
			FriendlyName,
			ActivityState,
			InitializationState,
			DiscoveryTime,
			MaximumNumberOfConnectionsAllowed,
			CurrentNumberOfConnectionsInUse,
			IsNewConnectionAllowed,
			ThroughputMaximum,
			ThroughputReserved,
			DeviceInstanceId,
			Error,
			Availability,
			IsPresent
		}

		/// <summary>
		/// Keys for the replicated calls; CancelConnect and Disconnect each have a separate _Radio
		/// member so their two overloads are told apart when passed to Invoke.
		/// </summary>
		[ReplicationIdentifier("7A5849BC-F1E3-4362-8529-BCB4CEFE826B")]
		public enum Methods
		{
			CancelConnect,
			CancelConnect_Radio,
			Connect,
			Disconnect,
			Disconnect_Radio,
			StartManagement,
			StopManagement,
			EnterSuspendMode,
			LeaveSuspendMode
		}

		/// <summary>
		/// Keys for the two replicated events declared below and for the RaiseEvent calls in the
		/// two Send methods.
		/// </summary>
		[ReplicationIdentifier("1B7EF256-28FF-417f-A3E3-DCA9920242EA")]
		public enum Events
		{
			DiscoveryInitiatedEvent,
			DiscoveryCompletedEvent
		}

		#endregion

		protected AdapterProtocol()
		{
		}

		#region IDisposable Members

		/// <summary>
		/// The body runs only once. A disposing call drops every subscriber of both discovery
		/// events, while a call with isDisposing false leaves the events alone. In both cases the
		/// object is marked disposed before the base class disposes.
		/// </summary>
		protected override void Dispose(bool isDisposing)
		{
			if (_alreadyDisposed) return;

			if (isDisposing)
			{
				DiscoveryInitiatedEvent = null;
				DiscoveryCompletedEvent = null;
			}

			_alreadyDisposed = true;
			base.Dispose(isDisposing);
		}

		#endregion

		#region AdapterProtocolProperties

		#region IsPresent

		[ReplicationProperty(Properties.IsPresent)]
		public bool IsPresent
		{
			get { return GetProperty<bool>(Properties.IsPresent); }
			protected internal set { SetProperty<bool>(Properties.IsPresent, value); }
		}

		#endregion IsPresent

		#region Availability

		[ReplicationProperty(Properties.Availability)]
		public AdapterAvailability Availability
		{
			get { return GetProperty<AdapterAvailability>(Properties.Availability); }
			protected internal set { SetProperty<AdapterAvailability>(Properties.Availability, value); }
		}

		#endregion Availability

		#region ParentManager

		[ReplicationProperty(Properties.ParentManager)]
		public AdapterManager ParentManager
		{
			get { return GetProperty<AdapterManager>(Properties.ParentManager); }
			protected internal set { SetProperty<AdapterManager>(Properties.ParentManager, value); }
		}

		#endregion ParentManager

		#region ParentRadio

		/// <summary>
		/// The parent links, address, names and DeviceInstanceId are flagged IsPersistant = true,
		/// while the state and counter properties carry no such flag and Error sets it to false.
		/// </summary>
		[ReplicationProperty(Properties.ParentRadio, IsPersistant = true)]
		public AdapterRadio ParentRadio
		{
			get { return GetProperty<AdapterRadio>(Properties.ParentRadio); }
			protected internal set { SetProperty<AdapterRadio>(Properties.ParentRadio, value); }
		}

		#endregion ParentRadio

		#region ParentAdapter

		[ReplicationProperty(Properties.ParentAdapter, IsPersistant = true)]
		public Adapter ParentAdapter
		{
			get { return GetProperty<Adapter>(Properties.ParentAdapter); }
			protected internal set { SetProperty<Adapter>(Properties.ParentAdapter, value); }
		}

		#endregion ParentAdapter

		#region DeviceAddress

		[ReplicationProperty(Properties.DeviceAddress, IsPersistant = true)]
		public MacAddress DeviceAddress
		{
			[DebuggerStepThrough]
			get { return GetProperty<MacAddress>(Properties.DeviceAddress); }
			protected internal set { SetProperty<MacAddress>(Properties.DeviceAddress, value); }
		}

		#endregion DeviceAddress

		#region SystemName

		[ReplicationProperty(Properties.SystemName, IsPersistant = true)]
		public string SystemName
		{
			get { return GetProperty<string>(Properties.SystemName); }
			protected internal set { SetProperty<string>(Properties.SystemName, value); }
		}

		#endregion SystemName

		#region SystemDescription

		[ReplicationProperty(Properties.SystemDescription, IsPersistant = true)]
		public string SystemDescription
		{
			get { return GetProperty<string>(Properties.SystemDescription); }
			protected internal set { SetProperty<string>(Properties.SystemDescription, value); }
		}

		#endregion SystemDescription

		#region FriendlyName

		/// <summary>
		/// FriendlyName is the only property here with a public setter; the other settable ones can
		/// only be set from this assembly or from subclasses.
		/// </summary>
		[ReplicationProperty(Properties.FriendlyName, IsPersistant = true)]
		public string FriendlyName
		{
			get { return GetProperty<string>(Properties.FriendlyName); }
			set { SetProperty<string>(Properties.FriendlyName, value); }
		}

		#endregion FriendlyName

		#region ActivityState

		/// <summary>
		/// Used as a set of flags: SetActivityState and RemoveActivityState add or remove bits
		/// rather than replacing the whole value, and IsDiscoveryInProgress tests the
		/// DiscoveryInProgress bit.
		/// </summary>
		[ReplicationProperty(Properties.ActivityState)]
		[DefaultValue(AdapterProtocolActivityState.Inactive)]
		public AdapterProtocolActivityState ActivityState
		{
			get { return GetProperty<AdapterProtocolActivityState>(Properties.ActivityState); }
			protected internal set { SetProperty<AdapterProtocolActivityState>(Properties.ActivityState, value); }
		}

		#endregion ActivityState

		#region InitializationState

		[DefaultValue(AdapterProtocolInitializationState.Disabled)]
		[ReplicationProperty(Properties.InitializationState)]
		public AdapterProtocolInitializationState InitializationState
		{
			get { return GetProperty<AdapterProtocolInitializationState>(Properties.InitializationState); }
			protected internal set { SetProperty<AdapterProtocolInitializationState>(Properties.InitializationState, value); }
		}

		#endregion

		#region MaximumNumberOfConnectionsAllowed

		[ReplicationProperty(Properties.MaximumNumberOfConnectionsAllowed)]
		public int MaximumNumberOfConnectionsAllowed
		{
			get { return GetProperty<int>(Properties.MaximumNumberOfConnectionsAllowed); }
			protected internal set { SetProperty<int>(Properties.MaximumNumberOfConnectionsAllowed, value); }
		}

		#endregion MaximumNumberOfConnectionsAllowed

		#region CurrentNumberOfConnectionsInUse

		[ReplicationProperty(Properties.CurrentNumberOfConnectionsInUse)]
		public int CurrentNumberOfConnectionsInUse
		{
			get { return GetProperty<int>(Properties.CurrentNumberOfConnectionsInUse); }
			protected internal set { SetProperty<int>(Properties.CurrentNumberOfConnectionsInUse, value); }
		}

		#endregion CurrentNumberOfConnectionsInUse

		#region IsNewConnectionAllowed

		[ReplicationProperty(Properties.IsNewConnectionAllowed)]
		public bool IsNewConnectionAllowed
		{
			get { return GetProperty<bool>(Properties.IsNewConnectionAllowed); }
			protected internal set { SetProperty<bool>(Properties.IsNewConnectionAllowed, value); }
		}

		#endregion IsNewConnectionAllowed

		#region ThroughputMaximum

		/// <summary>
		/// ThroughputMaximum and ThroughputReserved have only getters, and nothing in this class
		/// writes their keys.
		/// </summary>
		[ReplicationProperty(Properties.ThroughputMaximum)]
		public float ThroughputMaximum
		{
			get { return GetProperty<float>(Properties.ThroughputMaximum); }
		}

		#endregion ThroughputMaximum

		#region ThroughputReserved

		[ReplicationProperty(Properties.ThroughputReserved)]
		public float ThroughputReserved
		{
			get { return GetProperty<float>(Properties.ThroughputReserved); }
		}

		#endregion ThroughputReserved

		#region DeviceInstanceId

		[ReplicationProperty(Properties.DeviceInstanceId, IsPersistant = true)]
		public string DeviceInstanceId
		{
			get { return GetProperty<string>(Properties.DeviceInstanceId); }
			protected internal set { SetProperty<string>(Properties.DeviceInstanceId, value); }
		}

		#endregion DeviceInstanceId

		#region Error

		[ReplicationProperty(Properties.Error, IsPersistant = false)]
		public AdapterProtocolError Error
		{
			get { return GetProperty<AdapterProtocolError>(Properties.Error); }
			protected internal set { SetProperty<AdapterProtocolError>(Properties.Error, value); }
		}

		#endregion Error

		#endregion AdapterProtocolProperties

		#region Event Members

		#region DiscoveryInitiatedEvent

		/// <summary>
		/// Raised only by SendDiscoveryInitiatedEvent, and only when this process is the
		/// replication server.
		/// </summary>
		[ReplicationEventAttribute(AdapterProtocol.Events.DiscoveryInitiatedEvent)]
		public event ReplicationEventHandler<DiscoveryInitiatedArgs> DiscoveryInitiatedEvent;

		/// <summary>
		/// Reports the DiscoveryInProgress bit, which the server sets in
		/// SendDiscoveryInitiatedEvent and clears in SendDiscoveryCompletedEvent.
		/// </summary>
		public bool IsDiscoveryInProgress
		{
			get
			{
				return FlagsEnumHelper<AdapterProtocolActivityState>.IsSet(this.ActivityState, AdapterProtocolActivityState.DiscoveryInProgress);
			}
		}

		#endregion

		#region DiscoveryCompletedEvent

		/// <summary>
		/// Raised only by SendDiscoveryCompletedEvent on the server endpoint; Dispose(true) removes
		/// all its subscribers.
		/// </summary>
		[ReplicationEventAttribute(AdapterProtocol.Events.DiscoveryCompletedEvent)]
		public event ReplicationEventHandler<DiscoveryCompletedArgs> DiscoveryCompletedEvent;

		#endregion

		#endregion Event Members

		#region Methods

		/// <summary>
		/// Each public operation below passes its Methods key and arguments to the base class's
		/// Invoke and returns what Invoke yields; being virtual, any of them can be overridden by a
		/// subclass.
		/// </summary>
		[ReplicationMethod(AdapterProtocol.Methods.CancelConnect)]
		public virtual WiCenterResultCode CancelConnect()
		{
			return Invoke<WiCenterResultCode>(AdapterProtocol.Methods.CancelConnect);
		}

		[ReplicationMethod(AdapterProtocol.Methods.CancelConnect_Radio)]
		public virtual WiCenterResultCode CancelConnect(WirelessProtocol radio)
		{
			return Invoke<WiCenterResultCode>(AdapterProtocol.Methods.CancelConnect_Radio, radio);
		}

		[ReplicationMethod(AdapterProtocol.Methods.Connect)]
		public virtual ConnectionResult Connect(WirelessProtocol wirelessProtocol)
		{
			return Invoke<ConnectionResult>(AdapterProtocol.Methods.Connect, wirelessProtocol);
		}

		[ReplicationMethod(AdapterProtocol.Methods.Disconnect)]
		public virtual WiCenterResultCode Disconnect()
		{
			return Invoke<WiCenterResultCode>(AdapterProtocol.Methods.Disconnect);
		}

		[ReplicationMethod(AdapterProtocol.Methods.Disconnect_Radio)]
		public virtual WiCenterResultCode Disconnect(WirelessProtocol wirelessProtocol)
		{
			return Invoke<WiCenterResultCode>(AdapterProtocol.Methods.Disconnect_Radio, wirelessProtocol);
		}

		[ReplicationMethod(AdapterProtocol.Methods.StartManagement)]
		public virtual WiCenterResultCode StartManagement()
		{
			return Invoke<WiCenterResultCode>(AdapterProtocol.Methods.StartManagement);
		}

		[ReplicationMethod(AdapterProtocol.Methods.StopManagement)]
		public virtual WiCenterResultCode StopManagement()
		{
			return Invoke<WiCenterResultCode>(AdapterProtocol.Methods.StopManagement);
		}

		/// <summary>
		/// The suspend pair return nothing and use the non-generic Invoke.
		/// </summary>
		[ReplicationMethod(AdapterProtocol.Methods.EnterSuspendMode)]
		public virtual void EnterSuspendMode()
		{
			Invoke(AdapterProtocol.Methods.EnterSuspendMode);
		}

		[ReplicationMethod(AdapterProtocol.Methods.LeaveSuspendMode)]
		public virtual void LeaveSuspendMode()
		{
			Invoke(AdapterProtocol.Methods.LeaveSuspendMode);
		}

		#endregion Methods

		#region Internal/Protected Methods

		/// <summary>
		/// Clears only the given bits: if ActivityState holds A|B, RemoveActivityState(B) stores A.
		/// The value is read through the getter and written back through the setter, so each call
		/// makes one property write.
		/// </summary>
		protected void RemoveActivityState(AdapterProtocolActivityState state)
		{
			this.ActivityState &= ~state;
		}

		/// <summary>
		/// Adds the given bits with OR; setting a bit that is already set writes the same value
		/// again.
		/// </summary>
		protected void SetActivityState(AdapterProtocolActivityState state)
		{
			this.ActivityState |= state;
		}

		/// <summary>
		/// Does nothing unless this process is the replication server. The DiscoveryInProgress bit
		/// is cleared before the event is raised, so handlers that read IsDiscoveryInProgress
		/// already see false.
		/// </summary>
		protected void SendDiscoveryCompletedEvent()
		{
			{
				if (ReplicationManager.ReplicationEndPoint != ReplicationEndPoint.Server) return;

				this.RemoveActivityState(AdapterProtocolActivityState.DiscoveryInProgress);

				RaiseEvent(AdapterProtocol.Events.DiscoveryCompletedEvent,
					new DiscoveryCompletedArgs(this));
			}
		}

		/// <summary>
		/// Server only, like SendDiscoveryCompletedEvent; the bit is set before raising, so
		/// handlers see discovery in progress. The time is passed as whole milliseconds: 30 seconds
		/// becomes 30000, Convert.ToInt32 rounds 1.5 ms to 2, and a span above Int32.MaxValue
		/// milliseconds, about 24.8 days, throws OverflowException.
		/// </summary>
		protected void SendDiscoveryInitiatedEvent(TimeSpan discoverableTime)
		{
			{
				if (ReplicationManager.ReplicationEndPoint != ReplicationEndPoint.Server) return;
				this.SetActivityState(AdapterProtocolActivityState.DiscoveryInProgress);

				RaiseEvent(AdapterProtocol.Events.DiscoveryInitiatedEvent,
					new DiscoveryInitiatedArgs(
						Convert.ToInt32(discoverableTime.TotalMilliseconds), this
						));
			}
		}

		#endregion Internal/Protected Methods

		#region Public Utility Methods

		/// <summary>
		/// Goes through the SafeList of the parent manager's WirelessProtocols and sets each
		/// protocol whose ParentAdapterProtocol is this instance to NotConnected. Any exception in
		/// that loop is logged and swallowed. InitializationState becomes Disabled in every case,
		/// including when there is no parent manager or no protocol list.
		/// </summary>
		protected void SetInitializationStateDisabled()
		{
			var parentAdapter = this.ParentManager;
			if (parentAdapter != null && parentAdapter.WirelessProtocols != null)
			{
				try
				{

					var protocols = parentAdapter.WirelessProtocols.SafeList;
					foreach (WirelessProtocol item in protocols)
					{
						if (item.ParentAdapterProtocol == this)
						{
							item.SetConnectionState(WirelessProtocolConnectionState.NotConnected);
						}
					}
				}
				catch (Exception e)
				{
					Logging.Add(e);
				}
			}
			this.InitializationState = AdapterProtocolInitializationState.Disabled;
		}

		/// <summary>
		/// Returns SystemName, or an empty string once disposed; a null SystemName also yields an
		/// empty string through string.Format.
		/// </summary>
		public override string ToString()
		{
			if (_alreadyDisposed) return string.Empty;
			return string.Format("{0}", this.SystemName);
		}

		#endregion
	}
}
