/*
 * Holds the replicated lists of local adapters, adapter managers and adapter protocols, and looks
 * up a manager by type. It sends a remote device search to each manager on a thread-pool thread.
 * ConnectToDevice checks that a wireless protocol supports IConnectable and then calls its own
 * Connect.
 */
using System;
using System.Threading;
using Valdano.Replication;
using Valdano.Utility.Log;

namespace Valdano.Wireless.Core
{
	#region Replicated Dictionary Enum

	[ReplicationItem("A2EBAAEC-0753-40ed-9CF3-89D83CA901C2")]
	public abstract class LocalManager : ReplicationBase
	{
		#region Replicated Dictionary Enum

		[ReplicationIdentifier("E883A601-9363-407c-A44C-4612DDD608A7")]
		public enum Properties
		{
			Adapters,
			AdapterManagers,
			AdapterProtocols,
		}

		#endregion 

		#region Replicated Wireless Adapter Properties

		#region Adapter

		[ReplicationProperty(Properties.Adapters, IsPersistant = true)]
		public ReplicatedList<Adapter> Adapters
		{
			get { return GetProperty<ReplicatedList<Adapter>>(Properties.Adapters); }
		}

		#endregion Adapter

		#region AdapterManagers

		[ReplicationProperty(Properties.AdapterManagers, IsPersistant = true)]
		public ReplicatedList<AdapterManager> AdapterManagers
		{
			get { return GetProperty<ReplicatedList<AdapterManager>>(Properties.AdapterManagers); }
		}

		#endregion AdapterManagers

		#region Protocol

		[ReplicationProperty(Properties.AdapterProtocols, IsPersistant = true)]
		public ReplicatedList<AdapterProtocol> AdapterProtocols
		{
			get { return GetProperty<ReplicatedList<AdapterProtocol>>(Properties.AdapterProtocols); }
		}

		#endregion Protocol

		#endregion

		#region Type methods

		/// <summary>
		/// Returns the first manager, in SafeList order, whose runtime type can be assigned to
		/// interfaceType, so an interface or base class matches derived managers; returns null when
		/// none match or the list is empty.
		/// </summary>
		public AdapterManager GetAdapterManager(Type interfaceType)
		{
			foreach (AdapterManager manager in AdapterManagers.SafeList)
			{
				if (interfaceType.IsAssignableFrom(manager.GetType()))
					return manager;
			}
			return null;
		}

		/// <summary>
		/// The same search with a compile-time type; the class constraint makes
		/// default(AdapterManagerType) null when nothing matches.
		/// </summary>
		public AdapterManagerType GetAdapterManager<AdapterManagerType>()
			where AdapterManagerType : AdapterManager
		{
			foreach (AdapterManager manager in AdapterManagers.SafeList)
			{
				if (manager is AdapterManagerType)
					return (AdapterManagerType)manager;
			}
			return default(AdapterManagerType);
		}

		#endregion
        
        #region Search Methods

        /// <summary>
        /// Returns at once; the search runs later on a thread-pool thread, so its exceptions never
        /// reach the caller.
        /// </summary>
        public void InitiateRemoteDeviceSearch()
        {
            ThreadPool.QueueUserWorkItem(this.InitiateRemoteDeviceSearchThreaded);
        }

		void InitiateRemoteDeviceSearchThreaded(Object state)
		{
			try
			{
				Logging.Add("LocalManager.InitiateRemoteDeviceSearchThreaded: Starting...");

				// Each manager has its own try/catch, so a failing manager is logged and the rest
				// are still asked to search. The outer catch covers failures outside the loop
				// body, and the stop message is logged in every case.
				foreach (AdapterManager manager in AdapterManagers.SafeList)
				{
					try
					{
						manager.InitiateRemoteDeviceSearch();
					}
					catch (Exception e)
					{
						Logging.Add(e);
					}
				}
			}
			catch (Exception e)
			{
				Logging.Add(e);

			}
			finally
			{
				Logging.Add("LocalManager.InitiateRemoteDeviceSearchThreaded: Stopping...");
			}
		}

        #endregion Search Methods

        #region Radio Methods

        /// <summary>
        /// Runs synchronously on the caller's thread. A null argument throws ArgumentNullException,
        /// and a protocol that does not implement IConnectable throws ArgumentException before any
        /// connect is attempted.
        /// </summary>
        public void ConnectToDevice(WirelessProtocol wirelessProtocol)
        {
          if (wirelessProtocol == null)
          {
            throw new ArgumentNullException("radio");
          }

			if (!(wirelessProtocol is Valdano.Wireless.Core.Interfaces.IConnectable))
            {
				throw new ArgumentException("Wireless Protocol must have the interface IConnectable");
            }

			(wirelessProtocol as Valdano.Wireless.Core.Interfaces.IConnectable).Connect();

        }

        #endregion Radio Methods
	}
	#endregion
}
