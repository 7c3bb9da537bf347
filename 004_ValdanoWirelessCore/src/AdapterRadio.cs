/*
 * Defines the abstract base for an adapter radio. It keeps replicated properties for its parent
 * adapter, its child protocol list, its enabled flag, its device instance id and whether radio
 * operations are allowed. Two virtual calls pass EnableRadio and DisableRadio to the base class's
 * Invoke and return its bool result.
 */
using System;
using System.ComponentModel;
using System.Timers;

using Valdano.Replication;

namespace Valdano.Wireless.Core
{
	public abstract class AdapterRadio : ReplicationBase
	{
		#region AdapterDictionaryEnums

		/// <summary>
		/// The members carry explicit numbers, so each property key keeps its value even if the
		/// members are reordered.
		/// </summary>
		[ReplicationIdentifier("9D545F37-F925-4c58-A469-8801825A4950")]
		public enum AdapterRadioProperties
		{
			ParentAdapter = 0,
			ChildProtocols = 1,
			RadioEnabled = 2,
			DeviceInstanceId = 3,
			RadioOperationsAllowed = 4
		}

		[ReplicationIdentifier("3CDF5874-D2D7-4b14-BC94-8E7BCCDDC0C2")]
		public enum AdapterRadioMethods
		{
			EnableRadio = 0,
			DisableRadio = 1
		}

		#endregion


		/// <summary>
		/// Guards Dispose so the base disposal runs only once.
		/// </summary>
		private bool _alreadyDisposed;
		protected AdapterRadio()
		{
		}

		#region IDisposable Members

		protected override void Dispose(bool isDisposing)
		{
			if (_alreadyDisposed) return;

			_alreadyDisposed = true;
			base.Dispose(isDisposing);
		}

		#endregion

		#region Radio Properties

		#region ParentAdapter

		[ReplicationProperty(AdapterRadioProperties.ParentAdapter, IsPersistant = true)]
		public Adapter ParentAdapter
		{
			get { return GetProperty<Adapter>(AdapterRadioProperties.ParentAdapter); }
			protected internal set { SetProperty<Adapter>(AdapterRadioProperties.ParentAdapter, value); }
		}

		#endregion ParentAdapter

		#region ChildProtocols

		/// <summary>
		/// Get-only; nothing in this class replaces the list stored under this key.
		/// </summary>
		[ReplicationProperty(AdapterRadioProperties.ChildProtocols, IsPersistant = true)]
		public ReplicatedList<AdapterProtocol> ChildProtocols
		{
			get { return GetProperty<ReplicatedList<AdapterProtocol>>(AdapterRadioProperties.ChildProtocols); }
		}

		#endregion ChildProtocols

		#region RadioEnabled

		[ReplicationProperty(AdapterRadioProperties.RadioEnabled)]
		public bool RadioEnabled
		{
			get { return GetProperty<bool>(AdapterRadioProperties.RadioEnabled); }
			protected internal set { SetProperty<bool>(AdapterRadioProperties.RadioEnabled, value); }
		}

		#endregion RadioEnabled

		#region DeviceInstanceId

		[ReplicationProperty(AdapterRadioProperties.DeviceInstanceId, IsPersistant = true)]
		public string DeviceInstanceId
		{
			get { return GetProperty<string>(AdapterRadioProperties.DeviceInstanceId); }
			protected internal set { SetProperty<string>(AdapterRadioProperties.DeviceInstanceId, value); }
		}

		#endregion DeviceInstanceId

		#region RadioOperationsAllowed

		/// <summary>
		/// Declared default of false; unlike RadioEnabled, this flag is marked persistent.
		/// </summary>
		[DefaultValue(false)]
		[ReplicationProperty(AdapterRadioProperties.RadioOperationsAllowed, IsPersistant = true)]
		public bool RadioOperationsAllowed
		{
			get { return GetProperty<bool>(AdapterRadioProperties.RadioOperationsAllowed); }
			protected internal set { SetProperty<bool>(AdapterRadioProperties.RadioOperationsAllowed, value); }
		}

		#endregion RadioOperationsAllowed

		#endregion

		#region Radio Methods

		/// <summary>
		/// Both calls are virtual and return the bool that Invoke produces for their
		/// AdapterRadioMethods key.
		/// </summary>
		[ReplicationMethod(AdapterRadioMethods.EnableRadio)]
		public virtual bool EnableRadio()
		{
			return Invoke<bool>(AdapterRadioMethods.EnableRadio);
		}

		[ReplicationMethod(AdapterRadioMethods.DisableRadio)]
		public virtual bool DisableRadio()
		{
			return Invoke<bool>(AdapterRadioMethods.DisableRadio);
		}

		#endregion
	}
}
