/*
 * Tests AdapterManager on the server endpoint through small subclasses. Manager reaches the
 * protected start, Protocol records whether StartManagement ran and can disable itself, and
 * RemoteDevice is a bare wireless protocol. Each test registers the server endpoint first and
 * builds its items through Make. In finally it disposes them all before setting the endpoint back
 * to Invalid, so no item outlives its test into the next.
 */
using System.Collections.Generic;
using Valdano.Replication;
using Valdano.Wireless.Core;
using Xunit;

namespace Valdano.Tests.Core
{
    public class AdapterManagerTests
    {
        [ReplicationItem("0B7C2E55-8A51-4F0E-B5B9-7D4C7C1E2A61")]
        [ReplicationServerItem]
        private class Manager : AdapterManager
        {
            public void Start()
            {
                HandleStartManagement();
            }
        }

        [ReplicationItem("5C2A8F31-6E0B-4B8D-9F47-1A3D2C6B7E92")]
        [ReplicationServerItem]
        private class Protocol : AdapterProtocol
        {
            /// <summary>
            /// Set by the override only; it stays false for a protocol whose StartManagement is
            /// never called.
            /// </summary>
            public bool Started;

            public override WiCenterResultCode StartManagement()
            {
                Started = true;
                return WiCenterResultCode.Success;
            }

            public void Disable()
            {
                SetInitializationStateDisabled();
            }
        }

        [ReplicationItem("9E4D1B27-3C6A-4F58-A2E1-5B8C0D7F3A14")]
        [ReplicationServerItem]
        private class RemoteDevice : WirelessProtocol
        {
        }

        [ReplicationServerItem]
        private class TestAdapter : Adapter
        {
        }

        /// <summary>
        /// Collects everything Make creates, so the finally blocks can dispose it in creation
        /// order.
        /// </summary>
        private readonly List<ReplicationBase> _items = new List<ReplicationBase>();

        private T Make<T>(T item) where T : ReplicationBase
        {
            _items.Add(item);
            return item;
        }

        /// <summary>
        /// Builds an adapter with the given availability holding one protocol and adds it to the
        /// manager; the returned protocol tells whether the start reached it.
        /// </summary>
        private Protocol AddAdapter(Manager manager, AdapterAvailability availability)
        {
            var adapter = Make(new TestAdapter());
            var protocol = Make(new Protocol());
            adapter.Availability = availability;
            adapter.Protocols.Add(protocol);
            manager.Adapters.Add(adapter);
            return protocol;
        }

        [Fact]
        public void StartingManagementRunsTheManagerAndStartsPresentEnabledAdaptersOnly()
        {
            ReplicationManager.RegisterEndPoint(ReplicationEndPoint.Server);
            try
            {
                var manager = Make(new Manager());
                // A new manager starts out Stopped, so the Running checked below comes from Start.
                Assert.Equal(AdapterManagerState.Stopped, manager.ManagerState);
                // One adapter per availability; only the first should see StartManagement.
                Protocol enabled = AddAdapter(manager, AdapterAvailability.PresentEnabled);
                Protocol disabled = AddAdapter(manager, AdapterAvailability.PresentDisabled);
                Protocol absent = AddAdapter(manager, AdapterAvailability.NotPresent);

                manager.Start();

                // The plug-in's adapter creation acts only on Running.
                Assert.Equal(AdapterManagerState.Running, manager.ManagerState);
                Assert.True(enabled.Started);
                Assert.False(disabled.Started);
                Assert.False(absent.Started);
            }
            finally
            {
                _items.ForEach(item => item.Dispose());
                ReplicationManager.RegisterEndPoint(ReplicationEndPoint.Invalid);
            }
        }

        [Fact]
        public void DisablingAProtocolDropsOnlyItsOwnDevicesToNotConnected()
        {
            ReplicationManager.RegisterEndPoint(ReplicationEndPoint.Server);
            try
            {
                var manager = Make(new Manager());
                var stopping = Make(new Protocol());
                var running = Make(new Protocol());
                // Both protocols are known to the manager before the radios are created under
                // them, so each radio is tied to one parent.
                manager.HandleAdapterProtocolCreation(stopping);
                manager.HandleAdapterProtocolCreation(running);
                var lost = Make(new RemoteDevice());
                var kept = Make(new RemoteDevice());
                manager.HandleWirelessRadioCreation(lost, stopping);
                manager.HandleWirelessRadioCreation(kept, running);
                lost.SetConnectionState(WirelessProtocolConnectionState.Connected);
                kept.SetConnectionState(WirelessProtocolConnectionState.Connected);
                // stopping begins Enabled, so the check after Disable sees a real change of state.
                stopping.InitializationState = AdapterProtocolInitializationState.Enabled;

                stopping.Disable();

                Assert.Equal(AdapterProtocolInitializationState.Disabled, stopping.InitializationState);
                // Only the radio created under the disabled protocol loses its connection; the
                // other keeps Connected.
                Assert.Equal(WirelessProtocolConnectionState.NotConnected, lost.ConnectionState);
                Assert.Equal(WirelessProtocolConnectionState.Connected, kept.ConnectionState);
            }
            finally
            {
                _items.ForEach(item => item.Dispose());
                ReplicationManager.RegisterEndPoint(ReplicationEndPoint.Invalid);
            }
        }
    }
}
