using System;
using System.Collections.Generic;
using Valdano.Replication;
using Valdano.Wireless.Core;

namespace Valdano.Wireless.API.Ultrawideband
{
    /// <summary>
    /// UWB Manager - Represents a registered UWB manager object within the Wireless system.
    /// </summary>
    [ReplicationItem("DF075156-DFE3-42e9-9953-D5E71223AACA")]
    [ReplicationClientItem]
    public class UltrawidebandAdapterManager : AdapterManager
    {
        /// <summary>
        /// Identifiers for UltrawidebandAdapterManager properties
        /// </summary>
        [ReplicationIdentifier("73fff4a5-9531-42d4-ab70-5bd3f11e2c90")]
        public enum UltrawidebandAdapterManagerProperty
        {
            /// <summary>
            /// Master CHID property identifier
            /// </summary>
            MasterCHID,
            /// <summary>
            /// UWB Radios property identifier
            /// </summary>
            Radios,
            /// <summary>
            /// Master Friendly Name
            /// </summary>
            MasterFriendlyName,
            /// <summary>
            /// Cbaf Status Property
            /// </summary>
            CbafStatus,
            /// <summary>
            /// Global Remote Connection Security Status Property
            /// </summary>
            DefaultConnectionSecurityStatus,
            /// <summary>
            /// Has the User Cbaf Status Been Changed
            /// </summary>
            HasUserCbafStatusBeenChanged,
            /// <summary>
            /// Preassociated Devices Property
            /// </summary>
            RememberPreAssociatedDevices,
            /// <summary>
            /// Disable Drive Detection Property
            /// </summary>
            DisableDriveDetection,
            /// <summary>
            /// Limit Connected Monitor Devices to One
            /// </summary>
            LimitConnectedMonitorDevicesToOne,
            /// <summary>
            /// Limit Connected Dock Devices to One
            /// </summary>
            LimitConnectedDockDevicesToOne,
            /// <summary>
            /// First Quick Link Request Property
            /// </summary>
            FirstQuickLinkRequest
        }

        /// <summary>
        /// Identifiers for UltrawidebandAdapterManager methods
        /// </summary>
        [ReplicationIdentifier("7E56128B-6DCA-42b6-B965-072F45B3A80E")]
        public enum UltrawidebandAdapterManagerMethods
        {
            /// <summary>
            /// Specify Association Host Method with a Guid Event Properties
            /// </summary>
            SpecifyAssociationHost,
            /// <summary>
            /// Association Complete Method with Guid and Error only
            /// </summary>
            AssociationComplete,
            /// <summary>
            /// Association Complete Method with Guid, String, and Error
            /// </summary>
            AssociationCompleteString,
            /// <summary>
            /// Resend the pending association events for devices that are performing associations
            /// </summary>
            ResendPendingAssociationEvents
        }

        /// <summary>
        /// Identifiers for UltrawidebandAdapterManager events
        /// </summary>
        [ReplicationIdentifier("3BEC1411-20B4-42fe-9FFF-81B39D8C120E")]
        public enum UltrawidebandAdapterManagerEvents
        {
            /// <summary>
            /// Association Event
            /// </summary>
            AssociationEvent,
            /// <summary>
            /// Connection Request Event
            /// </summary>
            ConnectionRequestEvent
        }

        /// <summary>
        /// Association Event Handler
        /// </summary>
        [ReplicationEvent(UltrawidebandAdapterManagerEvents.AssociationEvent)]
        public event ReplicationEventHandler<UltrawidebandAssociationEventArgs> AssociationEvent;

        /// <summary>
        /// Connection Request Event Handler
        /// </summary>
        [ReplicationEvent(UltrawidebandAdapterManagerEvents.ConnectionRequestEvent)]
        public event ReplicationEventHandler<UltrawidebandConnectionRequestEventArgs> ConnectionRequestEvent;

        /// <summary>
        /// Gets or sets the Host CHID for this UWB Manager
        /// </summary>
        [ReplicationProperty(UltrawidebandAdapterManagerProperty.MasterCHID, IsPersistant = true)]
        public WusbRadioId MasterCHID
        {
            // Each property passes its enum member to GetProperty and SetProperty, and enum values
            // follow member order. Inserting a member in UltrawidebandAdapterManagerProperty would
            // shift the identifier of every later property, so new members go at the end.
            get { return GetProperty<WusbRadioId>(UltrawidebandAdapterManagerProperty.MasterCHID); }
            // Outside callers can read MasterCHID but only this assembly or a subclass can assign
            // it.
            protected internal set { SetProperty<WusbRadioId>(UltrawidebandAdapterManagerProperty.MasterCHID, value); }
        }

        /// <summary>
        /// List of Radio associated with this UWB Manager
        /// </summary>
        [ReplicationProperty(UltrawidebandAdapterManagerProperty.Radios, IsPersistant = true)]
        public ReplicatedList<UltrawidebandRadio> Radios
        {
            // No setter is exposed, so callers cannot replace the list itself.
            get { return GetProperty<ReplicatedList<UltrawidebandRadio>>(UltrawidebandAdapterManagerProperty.Radios); }
        }

        /// <summary>
        /// Gets or sets the FriendlyName for this UWB Manager
        /// </summary>
        [ReplicationProperty(UltrawidebandAdapterManagerProperty.MasterFriendlyName, IsPersistant = true)]
        public string MasterFriendlyName
        {
            get { return GetProperty<string>(UltrawidebandAdapterManagerProperty.MasterFriendlyName); }
            // Unlike MasterCHID, the friendly name may be assigned by any caller.
            set { SetProperty<string>(UltrawidebandAdapterManagerProperty.MasterFriendlyName, value); }
        }

        /// <summary>
        /// Gets or sets the CbafAssociationStatus for this UWB Manager
        /// </summary>
        [ReplicationProperty(UltrawidebandAdapterManagerProperty.CbafStatus, IsPersistant = true)]
        [System.ComponentModel.DefaultValue(CbafAssociationStatus.Manual)]
        public CbafAssociationStatus CbafStatus
        {
            get { return GetProperty<CbafAssociationStatus>(UltrawidebandAdapterManagerProperty.CbafStatus); }
            // Setting CbafStatus here does not touch HasUserCbafStatusBeenChanged. That flag has
            // its own protected internal setter.
            set { SetProperty<CbafAssociationStatus>(UltrawidebandAdapterManagerProperty.CbafStatus, value); }
        }

        /// <summary>
        /// Global Remote Connection Security Status Property
        /// </summary>
        [ReplicationProperty(UltrawidebandAdapterManagerProperty.DefaultConnectionSecurityStatus, IsPersistant = true)]
        [System.ComponentModel.DefaultValue(RemoteConnectionSecurityStatus.Automatic)]
        public RemoteConnectionSecurityStatus DefaultConnectionSecurityStatus
        {
            get { return GetProperty<RemoteConnectionSecurityStatus>(UltrawidebandAdapterManagerProperty.DefaultConnectionSecurityStatus); }
            set { SetProperty<RemoteConnectionSecurityStatus>(UltrawidebandAdapterManagerProperty.DefaultConnectionSecurityStatus, value); }
        }

        /// <summary>
        /// Has the User Cbaf Status Been Changed
        /// </summary>
        [ReplicationProperty(UltrawidebandAdapterManagerProperty.HasUserCbafStatusBeenChanged, IsPersistant = true)]
        [System.ComponentModel.DefaultValue(false)]
        public bool HasUserCbafStatusBeenChanged
        {
            get { return GetProperty<bool>(UltrawidebandAdapterManagerProperty.HasUserCbafStatusBeenChanged); }
            // Only this assembly or a subclass can set the flag, so outside callers cannot mark
            // the status as user-changed.
            protected internal set { SetProperty<bool>(UltrawidebandAdapterManagerProperty.HasUserCbafStatusBeenChanged, value); }
        }

        /// <summary>
        /// Preassociated Devices Property
        /// </summary>
        [ReplicationProperty(UltrawidebandAdapterManagerProperty.RememberPreAssociatedDevices, IsPersistant = true)]
        [System.ComponentModel.DefaultValue(false)]
        public bool RememberPreAssociatedDevices
        {
            get { return GetProperty<bool>(UltrawidebandAdapterManagerProperty.RememberPreAssociatedDevices); }
            set { SetProperty<bool>(UltrawidebandAdapterManagerProperty.RememberPreAssociatedDevices, value); }
        }

        /// <summary>
        /// Disable Drive Detection Property
        /// </summary>
        [ReplicationProperty(UltrawidebandAdapterManagerProperty.DisableDriveDetection, IsPersistant = true)]
        [System.ComponentModel.DefaultValue(true)]
        public bool DisableDriveDetection
        {
            get { return GetProperty<bool>(UltrawidebandAdapterManagerProperty.DisableDriveDetection); }
            // DefaultValue(true) here differs from RememberPreAssociatedDevices, which is false.
            // The attribute only records the default and assigns nothing by itself.
            set { SetProperty<bool>(UltrawidebandAdapterManagerProperty.DisableDriveDetection, value); }
        }

        /// <summary>
        /// Limit Connected Monitor Devices to One
        /// </summary>
        [ReplicationProperty(UltrawidebandAdapterManagerProperty.LimitConnectedMonitorDevicesToOne, IsPersistant = true)]
        [System.ComponentModel.DefaultValue(true)]
        public bool LimitConnectedMonitorDevicesToOne
        {
            get { return GetProperty<bool>(UltrawidebandAdapterManagerProperty.LimitConnectedMonitorDevicesToOne); }
            set { SetProperty<bool>(UltrawidebandAdapterManagerProperty.LimitConnectedMonitorDevicesToOne, value); }
        }

        /// <summary>
        /// Limit Connected Dock Devices to One
        /// </summary>
        [ReplicationProperty(UltrawidebandAdapterManagerProperty.LimitConnectedDockDevicesToOne, IsPersistant = true)]
        [System.ComponentModel.DefaultValue(true)]
        public bool LimitConnectedDockDevicesToOne
        {
            get { return GetProperty<bool>(UltrawidebandAdapterManagerProperty.LimitConnectedDockDevicesToOne); }
            set { SetProperty<bool>(UltrawidebandAdapterManagerProperty.LimitConnectedDockDevicesToOne, value); }
        }

        /// <summary>
        /// First Quick Link Request Property
        /// </summary>
        [ReplicationProperty(UltrawidebandAdapterManagerProperty.FirstQuickLinkRequest, IsPersistant = true)]
        [System.ComponentModel.DefaultValue(true)]
        public bool FirstQuickLinkRequest
        {
            get { return GetProperty<bool>(UltrawidebandAdapterManagerProperty.FirstQuickLinkRequest); }
            set { SetProperty<bool>(UltrawidebandAdapterManagerProperty.FirstQuickLinkRequest, value); }
        }

        /// <summary>
        /// The constructor is internal, so only this assembly creates managers. Each new instance
        /// overwrites UltrawidebandAPI.Manager, so the most recently constructed one is the one
        /// registered.
        /// </summary>
        internal UltrawidebandAdapterManager()
        {
            UltrawidebandAPI.Manager = this;
        }

        /// <summary>
        /// Disposes the Ultrawideband Adapter Manager object
        /// </summary>
        /// <param name="isDisposing">If the object is actually disposing</param>
        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                // The static reference is cleared only on explicit disposal. The finalization path
                // leaves it as it is.
                UltrawidebandAPI.Manager = null;
            }
            // Base disposal runs on both paths, after the static reference has been cleared.
            base.Dispose(isDisposing);
        }

        /// <summary>
        /// Call this method when an association process is complete (Success)
        /// </summary>
        /// <param name="associationId">The association ID.</param>
        /// <param name="success">Was the association successful?</param>
        [ReplicationMethod(UltrawidebandAdapterManagerMethods.AssociationComplete)]
        public virtual AssociationError AssociationComplete(Guid associationId, bool success)
        {
            // The two overloads share a name, so each needs its own method identifier. This one
            // maps to AssociationComplete and sends the id and the flag in that order.
            return base.Invoke<AssociationError>(UltrawidebandAdapterManagerMethods.AssociationComplete, associationId, success);
        }

        /// <summary>
        /// Call this method when an association process is complete (Success with Pin Code)
        /// </summary>
        /// <param name="associationId">The association ID.</param>
        /// <param name="pinCode">The pin code</param>
        /// <param name="success">Was the association successful?</param>
        [ReplicationMethod(UltrawidebandAdapterManagerMethods.AssociationCompleteString)]
        public virtual AssociationError AssociationComplete(Guid associationId, string pinCode, bool success)
        {
            // Maps to AssociationCompleteString. The pin code is sent between the id and the flag,
            // matching the parameter order.
            return base.Invoke<AssociationError>(UltrawidebandAdapterManagerMethods.AssociationCompleteString, associationId, pinCode, success);
        }

        /// <summary>
        /// Resend the pending association events for devices that are performing associations, especially if the Wusb Configuration Application was restarted.
        /// </summary>
        [ReplicationMethod(UltrawidebandAdapterManagerMethods.ResendPendingAssociationEvents)]
        public virtual void ResendPendingAssociationEvents()
        {
            // Nothing is returned, so the call gives no sign of how many events were resent.
            base.Invoke(UltrawidebandAdapterManagerMethods.ResendPendingAssociationEvents);
        }
    }
}
