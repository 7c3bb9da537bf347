/*
 * Keeps the replicated collections of wireless protocols and devices and answers typed lookups
 * over them. WiCenterDaemon.InitializeManagers obtains the single instance through
 * ReplicationManager.FindOrCreate, and internal callers add or remove protocols. Clients filter
 * devices by runtime type, optionally combined with a protocol's name, connection state,
 * authentication state or family. Each filtered query walks the devices, keeps those of the
 * requested type and then tests that device's protocols one by one. DeleteDevice tears a protocol
 * down in two guarded steps, unauthentication then deletion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valdano.Replication;
using Valdano.Utility.Log;
using Valdano.Wireless.Core;

namespace Valdano.Wireless.SDK
{
    [ReplicationServerItemAttribute()]
	[ReplicationSingleInstanceAttribute()]		
	public sealed class RemoteDeviceManager : RemoteManager
	{
        /// <summary>
        /// Internal, so code outside this assembly cannot construct it; the daemon gets the
        /// instance through ReplicationManager.FindOrCreate.
        /// </summary>
        internal RemoteDeviceManager()
            : base()
        {
            Logging.Add("Creating Remote Device Manager.");
        }

        protected override void Dispose(bool isDisposing)
        {
            base.Dispose(isDisposing);
        }
        internal void AddWirelessProtocol(WirelessProtocol wirelessProtocol)
        {
            // The Contains check makes a repeated add of the same protocol a no-op.
            if (!WirelessProtocols.Contains(wirelessProtocol)) WirelessProtocols.Add(wirelessProtocol);
        }

        internal void RemoveWirelessProtocol(WirelessProtocol wirelessProtocol)
        {
            // Removing a protocol that is not in the collection does nothing.
            if (WirelessProtocols.Contains(wirelessProtocol)) WirelessProtocols.Remove(wirelessProtocol);
        }

        public List<RemoteDeviceType> GetDevices<RemoteDeviceType>() where RemoteDeviceType : WirelessDevice
        {
            List<RemoteDeviceType> list = new List<RemoteDeviceType>();
            // Matching uses the is operator on the runtime type, so asking for WirelessDevice
            // returns every device, while a derived type returns only devices of that type or its
            // subclasses.
            foreach (WirelessDevice item in WirelessDevices.SafeList)
                if (item is RemoteDeviceType) list.Add((RemoteDeviceType)item);
            return list;
        }

        /// <summary>
        /// Compares deviceName with the Name of each of the device's protocols, not with a name on
        /// the device itself, using exact case-sensitive string equality. A device is added once
        /// per matching protocol, so a device with two protocols both named deviceName appears
        /// twice in the result.
        /// </summary>
        public List<RemoteDeviceType> GetDevices<RemoteDeviceType>(string deviceName) where RemoteDeviceType : WirelessDevice
        {
            List<RemoteDeviceType> list = new List<RemoteDeviceType>();
            foreach (WirelessDevice item in WirelessDevices.SafeList)
                if (item is RemoteDeviceType)
                    foreach (WirelessProtocol device in item.WirelessProtocols.SafeList)
                        if (device.Name == deviceName) list.Add((RemoteDeviceType)item);
            return list;
        }

        /// <summary>
        /// Uses the same per-protocol walk, keyed on ConnectionState; when nothing matches, the
        /// result is an empty list rather than null.
        /// </summary>
        public List<RemoteDeviceType> GetDevices<RemoteDeviceType>(WirelessProtocolConnectionState deviceConnection) where RemoteDeviceType : WirelessDevice
        {
            List<RemoteDeviceType> list = new List<RemoteDeviceType>();
            foreach (WirelessDevice item in WirelessDevices.SafeList)
                if (item is RemoteDeviceType)
                    foreach (WirelessProtocol device in item.WirelessProtocols.SafeList)
                        if (device.ConnectionState == deviceConnection) list.Add((RemoteDeviceType)item);
            return list;
        }

        /// <summary>
        /// Uses the same per-protocol walk, keyed on each protocol's AuthenticationState.
        /// </summary>
        public List<RemoteDeviceType> GetDevices<RemoteDeviceType>(WirelessRadioAuthentication authenticationStatus) where RemoteDeviceType : WirelessDevice
        {
            List<RemoteDeviceType> list = new List<RemoteDeviceType>();
            foreach (WirelessDevice item in WirelessDevices.SafeList)
                if (item is RemoteDeviceType)
                    foreach (WirelessProtocol device in item.WirelessProtocols.SafeList)
                        if (device.AuthenticationState == authenticationStatus) list.Add((RemoteDeviceType)item);
            return list;
        }

        /// <summary>
        /// Uses the same per-protocol walk, keyed on each protocol's FamilyType.
        /// </summary>
        public List<RemoteDeviceType> GetDevices<RemoteDeviceType>(DeviceFamily deviceFamily) where RemoteDeviceType : WirelessDevice
        {
            List<RemoteDeviceType> list = new List<RemoteDeviceType>();
            foreach (WirelessDevice item in WirelessDevices.SafeList)
                if (item is RemoteDeviceType)
                    foreach (WirelessProtocol device in item.WirelessProtocols.SafeList)
                        if (device.FamilyType == deviceFamily) list.Add((RemoteDeviceType)item);
            return list;
        }

        public WirelessDevice[] GetAllDevices()
        {
            // CopyTo creates the array, sized to the collection, and hands it back through its
            // out parameter.
            WirelessDevice[] copy = null;
            WirelessDevices.CopyTo(out copy, 0);
            return copy;
        }

        public WirelessProtocol[] GetAllWirelessProtocols()
        {
            // Builds a new array from the protocol collection in the same way as GetAllDevices, so
            // replacing array elements leaves the collection unchanged.
            WirelessProtocol[] copy = null;
            WirelessProtocols.CopyTo(out copy, 0);
            return copy;
        }

        /// <summary>
        /// Unauthentication and deletion sit in separate try blocks. An exception from
        /// UnAuthenticate is logged and deletion is still attempted, and no exception escapes the
        /// method.
        /// </summary>
        public override void DeleteDevice(WirelessProtocol device)
        {
            Logging.Add((string.Format("RemoteDeviceManager.DeleteDevice: Deleting device, '{0}', starting...", device.Name)));

            try
            {
                Logging.Add("RemoteDeviceManager.DeleteDevice: Unauthenticating device...");
                device.UnAuthenticate();
                Logging.Add("RemoteDeviceManager.DeleteDevice: Unauthenticating device completed.");
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            try
            {
                // A protocol already flagged MarkedForDeleteion is not deleted here; only a
                // warning is logged.
                if (device.MarkedForDeleteion == false)
                {
                    Logging.Add("RemoteDeviceManager.DeleteDevice: Deleting device");
                    device.Delete();
                }
                else
                {
                    Logging.Add("RemoteDeviceManager.DeleteDevice: Postponing Deleting device - it has been marked for deletition", MessageLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            // Logged after both steps, whether or not either of them threw.
            Logging.Add("RemoteDeviceManager.DeleteDevice: Deleting device completed.");
        }
	}
}
