namespace Valdano.Wireless.SDK
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using Valdano.Wireless.Core;
	using Valdano.Utility.WindowsAPI;
	using Valdano.Utility;
	using Valdano.Utility.Log;
	using Valdano.Replication;
	using Microsoft.Win32;

	/// <summary>
	/// Single replicated instance that owns device-interface registrations and maps hardware events
	/// to the adapter manager that registered them.
	/// </summary>
	[ReplicationSingleInstance]
	[ReplicationServerItem]
	public sealed class WiCenterLocalHardwareManager : LocalManager
	{
		#region Fields

		private bool _alreadyDisposed = false;
		/// <summary>
		/// Keyed by the handle returned from HardwareWatcher registration, so an event's
		/// RegistrationHandle leads back to its manager.
		/// </summary>
		private Dictionary<IntPtr, AdapterManager> _adapterManagerRegistrations = new Dictionary<IntPtr, AdapterManager>();
		/// <summary>
		/// Device paths whose arrival is being handled now; a second arrival for the same path
		/// during that time is dropped.
		/// </summary>
		private List<string> _arrivalsProccessing = new List<string>();

		#endregion

		#region Constructors

		internal WiCenterLocalHardwareManager()
			: base()
		{
		}
		
		#endregion

		#region Dispose

		protected override void Dispose(bool isDisposing)
		{
			if (_alreadyDisposed)
				return;

			if (isDisposing)
			{
				// Set before unregistering so event handlers arriving during teardown return
				// early.
				_alreadyDisposed = true;

				if (_adapterManagerRegistrations != null)
				{
					lock (_adapterManagerRegistrations)
					{
						foreach (KeyValuePair<IntPtr, AdapterManager> kv in _adapterManagerRegistrations)
						{
							HardwareWatcher.UnregisterDeviceInterface(kv.Key);
						}

						_adapterManagerRegistrations.Clear();
					}
					_adapterManagerRegistrations = null;
				}
			}

			base.Dispose(isDisposing);
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Paths compare case-insensitively; a null or empty path never matches and returns null.
		/// </summary>
		private AdapterServer FindAdapter(string adapterPath)
		{
			AdapterServer adapterExisting = null;

			try
			{
				if (!String.IsNullOrEmpty(adapterPath))
				{
					foreach (AdapterServer adapterCurrent in this.Adapters.SafeList)
					{
						if (!String.IsNullOrEmpty(adapterCurrent.AdapterDevicePath) &&
							String.Equals(adapterCurrent.AdapterDevicePath, adapterPath, StringComparison.OrdinalIgnoreCase) == true)
						{
							adapterExisting = adapterCurrent;
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}

			return adapterExisting;
		}

		/// <summary>
		/// Reuses an adapter with the same device path, so repeated arrivals refresh one object
		/// rather than adding duplicates.
		/// </summary>
		private Adapter FindOrCreateAdapter(AdapterManager adapterManager, SystemDevice systemDevice)
		{
			List<AdapterProtocol> allAdapterProtocols = new List<AdapterProtocol>();
			AdapterServer adapter = null;

			try
			{
				adapter = this.FindAdapter(systemDevice.DevicePath);

				if (adapter == null)
				{
					adapter = new AdapterServer();
					this.Adapters.Add(adapter);
				}

				// The manager is set before SetAdapterProperties so the refreshed availability
				// applies under the right parent.
				adapter.ParentManager = adapterManager; // Remember, adapter managers set their avaiablity to NoAdapterAvailable BEFORE this!
				adapter.SetAdapterProperties(systemDevice); // So this will update the adapter.Availability... 

				// If we are managing adapters for this hardware manager (adapterManager.ManageAdapters),
				// then we let the specific AdapterManager create any adapter protocols supported by the adapter.
				// If you are a universal manager or manage any hardware for the system, you may want to create radios from a separate mechanism.
				if (adapterManager.ManageAdapters == true)
				{
					// Protocols are registered only when creation succeeds and yields at least
					// one; an absent adapter with none gives up its manager.
					if (adapterManager.HandleAdapterCreation(adapter, ref allAdapterProtocols))
					{
						if (allAdapterProtocols != null && allAdapterProtocols.Count > 0)
						{
							if (adapterManager.Adapters.Contains(adapter) == false)
								adapterManager.Adapters.Add(adapter);

							foreach (AdapterProtocol adapterProtocol in allAdapterProtocols)
							{
								if (this.AdapterProtocols.Contains(adapterProtocol) == false)
									this.AdapterProtocols.Add(adapterProtocol);

								// Added to the adapter before the manager's creation hook, so the
								// hook sees the protocol already linked to its adapter.
								adapter.AddAdapterProtocol(adapterProtocol);
								adapterManager.HandleAdapterProtocolCreation(adapterProtocol);
							}
						}
					}
					else if (adapter.IsPresent == false)
					{
						// This adapter is not found, and appears to not be supporting any AdapterProtocols, cleanup...
						adapter.ParentManager = null;
					}
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
			return adapter;
		}

		internal void InitializeAdapterManagers()
		{
			try
			{
				Logging.Add("HardwareManager.InitializeAdapterManagers: Starting..");

				// Read once from the registry and given to every manager, so all managers share
				// one region for this pass.
				RegionIdentifier currentRegion = this.CurrentRegion;
				Logging.Add(string.Format("HardwareManager.InitializeAdapterManagers: CurrentRegion: {0}", currentRegion));

				foreach (Type sdkAdapterManagerType in ReplicationManager.GetDerivedTypes(typeof(AdapterManager)))
				{
					AdapterManager adapterManager = null;

					Logging.Add(string.Format("HardwareManager.InitializeAdapterManagers: AdapterManagerType: {0}", sdkAdapterManagerType));

					try
					{
						// Search for existing / Create AdapterProtocol objects...
						adapterManager = this.FindOrCreateAdapterManager(sdkAdapterManagerType);
						adapterManager.Region = currentRegion; // Important for when NewDevice event is hit (we ignore if the device region doesn't match the adapter manager's).
						
						if (adapterManager.ManageAdapters == true)
						{
							adapterManager.StartManagement();
							this.InitializeAdapterManager(adapterManager);
						}
					}
					catch (Exception ex)
					{
						Logging.Add(ex.Message, MessageLevel.Error);
					}
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		private void UninitializeAdapterManager(AdapterManager adapterManager)
		{
			if (adapterManager == null)
				throw new ArgumentNullException("adapterManager");

			// Only initialized managers hold registrations; doing nothing here keeps repeated stop
			// notifications harmless.
			if (!adapterManager.IsInitialized)
				return;

			try
			{
				if (_adapterManagerRegistrations != null)
				{
					lock (_adapterManagerRegistrations)
					{
						foreach (KeyValuePair<IntPtr, AdapterManager> kv in new List<KeyValuePair<IntPtr, AdapterManager>>(_adapterManagerRegistrations))
						{
							if (kv.Value == adapterManager)
							{
								HardwareWatcher.UnregisterDeviceInterface(kv.Key);
								// The loop walks a copy, so removing from the dictionary is safe;
								// every registration for this manager is removed.
								_adapterManagerRegistrations.Remove(kv.Key);
							}

						}
					}
				}

				adapterManager.IsInitialized = false;
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		private void InitializeAdapterManager(AdapterManager adapterManager)
		{
			if (adapterManager == null)
				throw new ArgumentNullException("adapterManager");

			try
			{				
				// Device scanning and registration run on the thread pool, so the caller is not
				// blocked by SetupApi enumeration.
				if (!adapterManager.IsInitialized)
					ThreadPool.QueueUserWorkItem(new WaitCallback(InitializeAdapterManagerThreaded), adapterManager);
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		private void InitializeAdapterManagerThreaded(object state)
		{
			AdapterManager adapterManager = state as AdapterManager;

			try
			{
				if (!adapterManager.IsInitialized)
				{
					Logging.Add(string.Format("HardwareManager.InitializeAdapterManager: Initializing {0}...", adapterManager.GetType()));

					this.FindAndCreateAdapterManagersAdapterProtocols(adapterManager, true);

					adapterManager.IsInitialized = true;
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Scans present devices for every interface GUID the manager supports, and can register
		/// each GUID for later hardware events.
		/// </summary>
		internal void FindAndCreateAdapterManagersAdapterProtocols(AdapterManager adapterManager, bool registerDeviceInterfaces)
		{
			IntPtr registrationHandle = IntPtr.Zero;
			List<SystemDevice> devices = null;

			try
			{
				foreach (Guid interfaceGuid in adapterManager.GetSupportedDevices())
				{
					try
					{
						// NOTE: It is important we use HardwarePresent.HardwarePresentOnly -- you get bad/other USB
						// devices if you specify present or not... making it search for all hardware, essentially.
						Logging.Add(string.Format("HardwareManager.FindAndCreateAdapterManagersAdapterProtocols: Search for devices with interface Guid: {0}", interfaceGuid));
						devices = SetupApi.GetSystemDevices(interfaceGuid, HardwarePresent.HardwarePresentOnly);
						Logging.Add(string.Format("HardwareManager.FindAndCreateAdapterManagersAdapterProtocols: Found {0} devices which match the specified device interface guid", devices.Count));

						foreach (SystemDevice device in devices)
						{
							Logging.Add(string.Format("HardwareManager.FindAndCreateAdapterManagersAdapterProtocols: Found Device: {0}", device.DeviceDescription));
							Logging.Add(string.Format("DevicePath         : {0}", device.DevicePath));
							Logging.Add(string.Format("DeviceInstanceId   : {0}", device.DeviceInstanceId));
							Logging.Add(string.Format("DeviceAvailibility : {0}", device.DeviceAvailibility));

							this.FindOrCreateAdapter(adapterManager, device);
						}

						if (registerDeviceInterfaces)
						{
							Logging.Add(string.Format("HardwareManager.FindAndCreateAdapterManagersAdapterProtocols: Registering Device Interface Guid for Hardware Events: {0}...", interfaceGuid));
							registrationHandle = HardwareWatcher.RegisterDeviceInterface(interfaceGuid, HardwareWatcherEvent);

							// A failed registration skips only this GUID; devices already found
							// for it stay created.
							if (registrationHandle == IntPtr.Zero)
							{
								Logging.Add(string.Format("Failed to register for Device Interface: {0}", interfaceGuid.ToString()), MessageLevel.Error);
								continue;
							}

							lock (_adapterManagerRegistrations)
								_adapterManagerRegistrations.Add(registrationHandle, adapterManager);
						}

						
					}
					catch (Exception ex)
					{
						Logging.Add(ex);
					}
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		private AdapterManager FindOrCreateAdapterManager(Type derivedAdapterManagerType)
		{
			if (derivedAdapterManagerType == null)
				throw new ArgumentNullException("derivedAdapterManagerType");

			if (!typeof(AdapterManager).IsAssignableFrom(derivedAdapterManagerType))
				throw new ArgumentException("derivedAdapterManagerType is not a Valid AdapterManager derived type.");

			AdapterManager adapterManager = null;

			try
			{
				adapterManager = ReplicationManager.GetItem(derivedAdapterManagerType) as AdapterManager;

				// Do not create protocols here, given this is used for searching existing objects as well...
				// It's possible some providers are protocol specific, so we leave it up to devieds of concrete AdapterManagers to implement several of these...
				if (adapterManager == null)
				{
					// Does not echist yet, lets go :)...
					Logging.Add(string.Format("AdapterManager was not found in our replicated list, creating: {0}", derivedAdapterManagerType));
					// Passing true allows non-public constructors, as with this class's own
					// internal constructor.
					adapterManager = Activator.CreateInstance(derivedAdapterManagerType, true) as AdapterManager;
					this.AdapterManagers.Add(adapterManager);
				}

				// A manager that already exists is subscribed again on every call, and so is each
				// list below.
				adapterManager.OnCachedPropertyUpdate += adapterManager_OnCachedPropertyUpdate;

				this.InitializeAdapterManagerObjects(adapterManager);
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}

			return adapterManager;
		}

		private void InitializeAdapterManagerObjects(AdapterManager adapterManager)
		{
			if (adapterManager == null)
				throw new ArgumentNullException("adapterManager");

			try
			{
				// First ensure existing adapterProtocols / wirelessProtocols / adapters are added to this WiCenter...
				foreach (AdapterProtocol adapterProtocol in adapterManager.AdapterProtocols.SafeList)
				{
					WiCenterDaemon.HardwareManager.AddAdapterProtocol(adapterProtocol);
				}

				foreach (WirelessProtocol wirelessProtocol in adapterManager.WirelessProtocols.SafeList)
				{
					WiCenterDaemon.RemoteDeviceManager.AddWirelessProtocol(wirelessProtocol);
				}

				adapterManager.WirelessProtocols.ListUpdated += new EventHandler<ReplicatedList<WirelessProtocol>.ReplicatedListUpdatedEventArgs>(WirelessProtocols_ListUpdated);
				adapterManager.AdapterProtocols.ListUpdated += new EventHandler<ReplicatedList<AdapterProtocol>.ReplicatedListUpdatedEventArgs>(AdapterProtocols_ListUpdated);
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		private void AddAdapterProtocol(AdapterProtocol adapterProtocol)
		{
			// We have been notified of a new AdapterProtocol object, lets add it if it is not yet present.
			try
			{
				if (!this.AdapterProtocols.Contains(adapterProtocol))
					this.AdapterProtocols.Add(adapterProtocol);
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		private void RemoveAdapterProtocol(AdapterProtocol adapterProtocol)
		{
			// We have been notified of a removed AdapterProtocol object, lets remove it if it is present.
			try
			{
				if (this.AdapterProtocols.Contains(adapterProtocol))
					this.AdapterProtocols.Remove(adapterProtocol);
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		#endregion

		#region Private Properties

		private RegionIdentifier CurrentRegion
		{
			get
			{
				RegistryKey subkey = null;
				object value = null;

				RegionIdentifier region = RegionIdentifier.None;

				try
				{
					subkey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Valdano\\BelvoNex");

					if (subkey != null)
					{
						value = subkey.GetValue("Region");
						if (value != null)
						{
							// The value is converted only when stored as an integer type; any
							// other type, or a missing key, gives RegionIdentifier.None.
							if (value is uint || value is int)
								region = (RegionIdentifier)Enum.ToObject(typeof(RegionIdentifier), (int)value);
						}
					}
				}
				catch (Exception ex)
				{
					Logging.Add(ex);
				}
				finally
				{
					if (subkey != null)
						subkey.Close();

					subkey = null;
				}

				return region;
			}
		}

		#endregion

		#region Event Handlers

		private void AdapterProtocols_ListUpdated(object sender, ReplicatedList<AdapterProtocol>.ReplicatedListUpdatedEventArgs e)
		{
			if (_alreadyDisposed)
				return; // Wasted/useless time!

			if (e.ListUpdate == ReplicatedListUpdateEnum.ItemAdded)
			{
				this.AddAdapterProtocol(e.Item);
			}
			else if (e.ListUpdate == ReplicatedListUpdateEnum.ItemRemoved)
			{
				this.RemoveAdapterProtocol(e.Item);
			}
		}

		private void WirelessProtocols_ListUpdated(object sender, ReplicatedList<WirelessProtocol>.ReplicatedListUpdatedEventArgs e)
		{
			if (_alreadyDisposed)
				return; // Wasted/useless time!

			if (e.ListUpdate == ReplicatedListUpdateEnum.ItemAdded)
			{
				WiCenterDaemon.RemoteDeviceManager.AddWirelessProtocol(e.Item);
			}
			else if (e.ListUpdate == ReplicatedListUpdateEnum.ItemRemoved)
			{
				WiCenterDaemon.RemoteDeviceManager.RemoveWirelessProtocol(e.Item);
			}
		}

		private void adapterManager_OnCachedPropertyUpdate(object sender, PropertyUpdateEventArgs e)
		{
			if (this.Destroyed)
				return; // Already cleaned!

			AdapterManager adapterManager = sender as AdapterManager;

			try
			{
				// Properties (we could register for all properties)
				if (e.PropertyIdentifier is AdapterManager.AdapterManagerProperties)
				{
					AdapterManager.AdapterManagerProperties ap = (AdapterManager.AdapterManagerProperties)e.PropertyIdentifier;

					// Toggling ManageAdapters starts or stops management and registers or
					// unregisters device interfaces in step.
					if (ap == AdapterManager.AdapterManagerProperties.ManageAdapters)
					{
						if (adapterManager.ManageAdapters == true)
						{
							adapterManager.OnManageAdaptersStarted();
							adapterManager.StartManagement();
							this.InitializeAdapterManager(adapterManager);
						}
						else
						{
							adapterManager.OnManageAdaptersStopped();
							adapterManager.StopManagement();
							this.UninitializeAdapterManager(adapterManager);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Arrivals go through the manager registered for the handle; all other events go to an
		/// existing adapter with the same device path.
		/// </summary>
		private void HardwareWatcherEvent(HardwareWatcherEventArgs args)
		{
			if (_alreadyDisposed)
				return;

			AdapterServer adapterServer = null;
			AdapterManager adapterManager = null;
			SystemDevice adapterDevice = null;

			try
			{
				Logging.Add(string.Format("HardwareManager.HardwareWatcherEvent: {0}:{1}:{2}", args.DeviceEvent, args.DeviceInterface, args.DevicePath));

				// Generates even for other "Arrivals" in our system..,..
				// Ie. "USB Composite Device, Bus Controller, etc...
				// We need to check for a matching path, then happily ignore others as they do not apply to us.
				if (WiCenterDaemon.SuspendModeEnabled)
				{
					Logging.Add("HardwareManager.HardwareWatcherEvent: IGNORING THIS EVENT - WE'RE GOING TO SLEEP.", MessageLevel.Warning);
					return;
				}

				if (args.DeviceEvent == NotifyDeviceEvent.DEVICE_ARRIVAL)
				{
					// These events lag behind the new Arrival -- we get a device removal (everyone else does too), then an arrival)
					try
					{
						lock (_adapterManagerRegistrations)
							_adapterManagerRegistrations.TryGetValue(args.RegistrationHandle, out adapterManager);

						lock (_arrivalsProccessing)
						{
							if (!_arrivalsProccessing.Contains(args.DevicePath))
								_arrivalsProccessing.Add(args.DevicePath);
							else
							{
								Logging.Add(string.Format("HardwareManager.HardwareWatcherEvent: IGNORING Arrival, appears to be a duplicate. {0}", args.DevicePath), MessageLevel.Warning);
								return;
							}
						}
					}
					catch (Exception ex)
					{
						Logging.Add(ex);
					}

					try
					{
						// Backoff if not found yet...
						if (adapterManager != null)
						{
							// The device may not be listed as present yet when the arrival
							// arrives: up to 5 tries 50 ms apart, about 250 ms at most.
							for (int i = 0; i < 5; i++)
							{
								Logging.Add("HardwareManager.HardwareWatcherEvent: Attempting to find Adapter...");

								adapterDevice = SetupApi.GetSystemDevice(args.DeviceInterface, args.DevicePath, HardwarePresent.HardwarePresentOnly);
								if (adapterDevice != null)
									break;
								else
									Thread.Sleep(50);
							}

							if (adapterDevice != null)
							{
								Logging.Add("HardwareManager.HardwareWatcherEvent: Successfully found the Adapter...");
								this.FindOrCreateAdapter(adapterManager, adapterDevice);
							}
							else
							{
								Logging.Add("HardwareManager.HardwareWatcherEvent: Unable to find SystemDevice for specified Hardware Event", MessageLevel.Warning);
							}
						}
						else
						{
							Logging.Add("HardwareManager.HardwareWatcherEvent: Unable to find AdapterManager for specified Hardware event", MessageLevel.Warning);
						}
					}
					finally
					{
						// Released in finally so a failed arrival does not leave its path blocked,
						// which would make later arrivals look like duplicates.
						lock (_arrivalsProccessing)
						{
							if (_arrivalsProccessing.Contains(args.DevicePath))
								_arrivalsProccessing.Remove(args.DevicePath);
						}
					}
				}
				else
				{
					// Find our current adapter device in our list -- otherwise notify it its gone.
					// Our Protocols listen to the Adapter Removed (ie. they mark themselves as absent!
					// Adapter Arrival is based on name -- new Adapter objects are created only when Adapter Managers hanlde them in the Arrival event.
					adapterServer = this.FindAdapter(args.DevicePath);
					if (adapterServer != null)
						adapterServer.HandleDeviceNotification(args.DeviceEvent);
					else
						Logging.Add("HardwareManager.HardwareWatcherEvent: Unable to find Adapter for the specified hardware event", MessageLevel.Warning);
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		#endregion
	}
}
