/*
 * Moves an adapter and its protocols between present and absent states in response to device
 * notifications, and keeps its radio and protocol lists in step with those objects' lifetimes.
 * HandleDeviceNotification sends arrivals to AdapterArrival and removals to AdapterRemoved.
 * Removal stops each protocol's management and disconnects the wireless protocols bound to it.
 * Arrival copies the adapter's state back into each protocol. The adapter subscribes to each added
 * radio's and protocol's Disposed event, so disposing one drops it from the list.
 */
namespace Valdano.Wireless.SDK
{
	using System;
	using System.Collections.Generic;
	using System.Windows.Forms;
	using Valdano.Wireless.Core;
	using Valdano.Utility.Log;
	using Valdano.Utility.WindowsAPI;
	using Valdano.Replication;

	[ReplicationServerItem]
	public sealed class AdapterServer : Adapter
	{
		#region Constructors

		internal AdapterServer() : base()
		{
		}

		#endregion

		#region Private Methods

		private void AdapterRemoved()
		{
			if (Destroyed)
				return;

			try
			{
				Logging.Add("AdapterServer.AdapterRemoved: Starting...");

				// Set Adapter properties...
				this.Availability = AdapterAvailability.NotPresent;
				this.IsPresent = false;

				foreach (AdapterProtocol adapterProtocol in this.Protocols.SafeList)
				{
					adapterProtocol.Availability = AdapterAvailability.NotPresent;
					adapterProtocol.IsPresent = false;

					// Only wireless protocols whose ParentAdapterProtocol is this protocol are set
					// NotConnected, so protocols on other adapters under the same manager keep
					// their state.
					adapterProtocol.StopManagement();

					// Update WirelessProtocols...
					if (adapterProtocol.ParentManager != null)
					{
						foreach (WirelessProtocol wirelessProtocol in adapterProtocol.ParentManager.WirelessProtocols.SafeList)
						{
							if (wirelessProtocol.ParentAdapterProtocol == adapterProtocol)
								wirelessProtocol.SetConnectionState(WirelessProtocolConnectionState.NotConnected);
						}
					}
				}

				Logging.Add("AdapterServer.AdapterRemoved: Completed.");
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// The protocols take the adapter's Ready/present state again, as removal marked them
		/// absent; they are restarted only while the parent manager manages adapters.
		/// </summary>
		private void AdapterArrival()
		{
			if (Destroyed)
				return;

			try
			{
				Logging.Add("AdapterServer.AdapterArrival: Starting...");

				// Set Adapter properties...
				this.Availability = AdapterAvailability.PresentEnabled;
				this.IsPresent = true;

				foreach (AdapterProtocol adapterProtocol in this.Protocols.SafeList)
					this.SetAdapterProtocolProperties(adapterProtocol);

				if ((this.ParentManager != null) && (this.ParentManager.ManageAdapters == true))
				{
					foreach (AdapterProtocol adapterProtocol in this.Protocols.SafeList)
					{
						adapterProtocol.StartManagement();
					}
				}

				Logging.Add("AdapterServer.AdapterArrival: Completed.");
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		internal void HandleDeviceNotification(NotifyDeviceEvent notifyEvent)
		{
			if (Destroyed)
				return;

			try
			{
				Logging.Add(string.Format("AdapterServer.HandleDeviceNotification: NotifyEvent: {0}", notifyEvent));

				switch (notifyEvent)
				{
					case NotifyDeviceEvent.DEVICE_ARRIVAL:
					// A failed remove query means the device stayed, so it is handled as an
					// arrival to undo the absent state set when DEVICE_QUERY_REMOVE arrived.
					case NotifyDeviceEvent.DEVICE_QUERY_REMOVE_FAILED:
					{
						this.AdapterArrival();
						break;
					}
					// Removal is acted on at the first query, before it is known whether the
					// removal will go through.
					case NotifyDeviceEvent.DEVICE_QUERY_REMOVE:
					case NotifyDeviceEvent.DEVICE_REMOVE_PENDING:
					case NotifyDeviceEvent.DEVICE_REMOVE_COMPLETE:
					{
						this.AdapterRemoved();
						break;
					}
					// Other events change no state and are only logged as a warning.
					default:
					{
						Logging.Add(string.Format("Unhandled Device notification: {0}", notifyEvent), MessageLevel.Warning);
						break;
					}
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		internal void AddAdapterRadio(AdapterRadio radio)
		{
			if (Destroyed)
				return;

			if (radio == null)
				throw new ArgumentNullException("radio");

			try
			{
				// A radio already in the list is not subscribed a second time, but its
				// ParentAdapter is still set.
				if (!this.Radios.Contains(radio))
				{
					radio.Disposed += new EventHandler(radio_Disposed);
					this.Radios.Add(radio);
				}

				radio.ParentAdapter = this;
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}


		private void RemoveAdapterRadio(AdapterRadio radio)
		{
			if (radio == null)
				throw new ArgumentNullException("radio");

			if (Destroyed)
				return;

			try
			{
				if (this.Radios.Contains(radio))
				{
					// Unsubscribing before removal means a later Disposed from this radio no
					// longer reaches this adapter.
					radio.Disposed -= new EventHandler(radio_Disposed);
					this.Radios.Remove(radio);
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		internal void AddAdapterProtocol(AdapterProtocol protocol)
		{
			if (protocol == null)
				throw new ArgumentNullException("protocol");

			if (Destroyed)
				return;

			try
			{
				// Properties are copied even when the protocol is already listed, so a repeated
				// add refreshes its state from the adapter.
				this.SetAdapterProtocolProperties(protocol);

				if (!this.Protocols.Contains(protocol))
				{
					protocol.Disposed += new EventHandler(protocol_Disposed);
					this.Protocols.Add(protocol);
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Used on add and on arrival; after AdapterRemoved, this is what gives protocols the
		/// adapter's present state again.
		/// </summary>
		private void SetAdapterProtocolProperties(AdapterProtocol adapterProtocol)
		{
			try
			{
				adapterProtocol.ParentAdapter = this;
				adapterProtocol.Availability = this.Availability;
				adapterProtocol.IsPresent = this.IsPresent;

				adapterProtocol.DeviceInstanceId = this.DeviceInstanceId;

				adapterProtocol.SystemDescription = this.AdapterDescription;
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		private void RemoveAdapterProtocol(AdapterProtocol protocol)
		{
			if (protocol == null)
				throw new ArgumentNullException("protocol");

			if (Destroyed)
				return;

			try
			{
				if (this.Protocols.Contains(protocol))
				{
					protocol.Disposed -= new EventHandler(protocol_Disposed);
					this.Protocols.Remove(protocol);
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// The result is Success only when SetupApi.EnableHardware returns true; any other outcome
		/// maps to GeneralFailure.
		/// </summary>
		public override WiCenterResultCode EnableHardware()
		{
			return (SetupApi.EnableHardware(true, this.DeviceInterface, this.AdapterDevicePath) == true) ? WiCenterResultCode.Success : WiCenterResultCode.GeneralFailure;
		}

		public override WiCenterResultCode DisableHardware()
		{
			return (SetupApi.EnableHardware(false, this.DeviceInterface, this.AdapterDevicePath) == true) ? WiCenterResultCode.Success : WiCenterResultCode.GeneralFailure;
		}

		#endregion

		#region Event Handlers

		/// <summary>
		/// The cast gives null if sender is not an AdapterRadio, and RemoveAdapterRadio then throws
		/// ArgumentNullException.
		/// </summary>
		private void radio_Disposed(object sender, EventArgs e)
		{
			this.RemoveAdapterRadio(sender as AdapterRadio);
		}

		/// <summary>
		/// The cast gives null if sender is not an AdapterProtocol, and RemoveAdapterProtocol then
		/// throws ArgumentNullException.
		/// </summary>
		private void protocol_Disposed(object sender, EventArgs e)
		{
			this.RemoveAdapterProtocol(sender as AdapterProtocol);
		}

		#endregion
	}
}
