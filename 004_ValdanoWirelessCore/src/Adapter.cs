/*
 * Wraps a wireless hardware device as a replicated object whose state is read and written through
 * GetProperty and SetProperty under AdapterProperties keys, and whose hardware actions run through
 * Invoke under Methods keys. SetAdapterProperties copies a SystemDevice's path, interface,
 * instance data, presence, enabled state, bus type, description and manufacturer onto those
 * properties. AdapterManager reads the result: HandleStartManagement starts protocols only on
 * adapters whose Availability is PresentEnabled, and CancelRemoteDeviceSearch walks each adapter's
 * Protocols. Connect hands a connection request to the adapter's protocols.
 */
using System;
using Valdano.Replication;
using Valdano.Utility.WindowsAPI;
using Valdano.Wireless.Core.Interfaces;

namespace Valdano.Wireless.Core
{
  /// <summary>
  /// Represents a hardware adapter (wireless device) in the radio system. Adapter is the base
  /// class for which all wireless device adapters inherit from.
  /// </summary>
  [ReplicationClientItem]
  [ReplicationItem("58E542F7-56B8-4da5-9618-84BE91F687C6")]
  public class Adapter : ReplicationBase
  {
    /// <summary>
    /// Keys for the replicated properties below; each property passes its own member both to its
    /// ReplicationProperty attribute and to GetProperty and SetProperty.
    /// </summary>
    [ReplicationIdentifier("3B26A6A6-DBD4-47ee-A5EB-D0599138221E")]
    public enum AdapterProperties
    {
      ParentManager,
      Radios,
      Protocols,
      IsPresent,
      Availability,
      PhysicalAdapterType,
      AdapterDevicePath,
      AdapterDescription,
      DeviceInterface,
      DeviceInstanceId,
      DeviceInstanceHandle,
      Manufacturer
    }

    /// <summary>
    /// Keys that EnableHardware and DisableHardware pass both to their ReplicationMethod attribute
    /// and to Invoke.
    /// </summary>
    [ReplicationIdentifier("03A680A8-9CA2-4a55-8F13-8BD5B66A77D7")]
    public enum Methods
    {
      EnableHardware,
      DisableHardware
    }

    private bool _alreadyDisposed;

    /// <summary>
    /// The flag is set only when isDisposing is true, so a repeated managed dispose returns before
    /// reaching base.Dispose again, while a call with isDisposing false leaves it unset and later
    /// calls still run.
    /// </summary>
    protected override void Dispose(bool isDisposing)
    {
      if (_alreadyDisposed) return;
      if (isDisposing)
      {
        _alreadyDisposed = true;
      }
      base.Dispose(isDisposing);
    }

    /// <summary>
    /// Throws ArgumentNullException on a null device before any property is changed.
    /// </summary>
    internal void SetAdapterProperties(SystemDevice systemDevice)
    {
      if (systemDevice == null) throw new ArgumentNullException("systemDevice");
      AdapterDevicePath = systemDevice.DevicePath;
      DeviceInterface = systemDevice.DeviceInterfaceGuid;
      DeviceInstanceHandle = systemDevice.DeviceInstance;
      DeviceInstanceId = systemDevice.DeviceInstanceId;
      // Presence and enabled state collapse into one Availability value: present and enabled gives
      // PresentEnabled, present with any other enabled state gives PresentDisabled, and not
      // present gives NotPresent with IsPresent false.
      if (systemDevice.DeviceAvailibility == HardwarePresent.Present)
      {
        IsPresent = true;
        if (systemDevice.DeviceEnabled == HardwareEnabled.Enabled)
        {
          Availability = AdapterAvailability.PresentEnabled;
        }
        else
        {
          Availability = AdapterAvailability.PresentDisabled;
        }
      }
      else
      {
        IsPresent = false;
        Availability = AdapterAvailability.NotPresent;
      }
      // Only the Pci, Usb and CF bus types have a mapping; any other SystemDeviceType sets
      // AdapterType to Unknown.
      switch (systemDevice.DeviceType)
      {
        case SystemDeviceType.Pci:
          {
            AdapterType = PhysicalAdapterType.Pci;
            break;
          }
        case SystemDeviceType.Usb:
          {
            AdapterType = PhysicalAdapterType.Usb;
            break;
          }
        case SystemDeviceType.CF:
          {
            AdapterType = PhysicalAdapterType.CompactFlash;
            break;
          }
        default:
          AdapterType = PhysicalAdapterType.Unknown;
          break;
      }
      AdapterDescription = systemDevice.DeviceDescription;
      Manufacturer = systemDevice.Manufacturer;
    }

    /// <summary>
    /// Marked IsPersistant like the device path, description, manufacturer and protocol list, while
    /// presence, availability, type, interface and instance data are not.
    /// </summary>
    [ReplicationProperty(AdapterProperties.ParentManager, IsPersistant = true)]
    public virtual AdapterManager ParentManager
    {
      get { return GetProperty<AdapterManager>(AdapterProperties.ParentManager); }
      protected internal set { SetProperty(AdapterProperties.ParentManager, value); }
    }

    [ReplicationProperty(AdapterProperties.Radios)]
    public ReplicatedList<AdapterRadio> Radios
    {
      get { return GetProperty<ReplicatedList<AdapterRadio>>(AdapterProperties.Radios); }
    }

    [ReplicationProperty(AdapterProperties.Protocols, IsPersistant = true)]
    public ReplicatedList<AdapterProtocol> Protocols
    {
      get { return GetProperty<ReplicatedList<AdapterProtocol>>(AdapterProperties.Protocols); }
    }

    [ReplicationProperty(AdapterProperties.IsPresent)]
    public virtual bool IsPresent
    {
      get { return GetProperty<bool>(AdapterProperties.IsPresent); }
      protected internal set { SetProperty(AdapterProperties.IsPresent, value); }
    }

    [ReplicationProperty(AdapterProperties.Availability)]
    public virtual AdapterAvailability Availability
    {
      get { return GetProperty<AdapterAvailability>(AdapterProperties.Availability); }
      protected internal set{SetProperty(AdapterProperties.Availability, value);}
    }

    [ReplicationProperty(AdapterProperties.PhysicalAdapterType)]
    public virtual PhysicalAdapterType AdapterType
    {
      get { return GetProperty<PhysicalAdapterType>(AdapterProperties.PhysicalAdapterType); }
      protected internal set { SetProperty(AdapterProperties.PhysicalAdapterType, value); }
    }

    [ReplicationProperty(AdapterProperties.AdapterDevicePath, IsPersistant = true)]
    public virtual string AdapterDevicePath
    {
      get { return GetProperty<string>(AdapterProperties.AdapterDevicePath); }
      protected internal set { SetProperty(AdapterProperties.AdapterDevicePath, value); }
    }

    [ReplicationProperty(AdapterProperties.AdapterDescription, IsPersistant = true)]
    public virtual string AdapterDescription
    {
      get { return GetProperty<string>(AdapterProperties.AdapterDescription); }
      protected internal set { SetProperty(AdapterProperties.AdapterDescription, value); }
    }

    [ReplicationProperty(AdapterProperties.DeviceInterface)]
    public virtual Guid DeviceInterface
    {
      get { return GetProperty<Guid>(AdapterProperties.DeviceInterface); }
      protected internal set { SetProperty(AdapterProperties.DeviceInterface, value); }
    }

    [ReplicationProperty(AdapterProperties.DeviceInstanceId)]
    public string DeviceInstanceId
    {
      get { return GetProperty<string>(AdapterProperties.DeviceInstanceId); }
      protected internal set { SetProperty(AdapterProperties.DeviceInstanceId, value); }
    }

    [ReplicationProperty(AdapterProperties.DeviceInstanceHandle)]
    public UInt32 DeviceInstanceHandle
    {
      get { return GetProperty<UInt32>(AdapterProperties.DeviceInstanceHandle); }
      protected internal set { SetProperty(AdapterProperties.DeviceInstanceHandle, value); }
    }

    [ReplicationProperty(AdapterProperties.Manufacturer, IsPersistant = true)]
    public string Manufacturer
    {
      get { return GetProperty<String>(AdapterProperties.Manufacturer); }
      protected internal set { SetProperty(AdapterProperties.Manufacturer, value); }
    }

    /// <summary>
    /// Both hardware calls return whatever result code Invoke produces for their Methods key and do
    /// no local work.
    /// </summary>
    [ReplicationMethod(Methods.EnableHardware)]
    public virtual WiCenterResultCode EnableHardware()
    {
      return Invoke<WiCenterResultCode>(Methods.EnableHardware);
    }

    [ReplicationMethod(Methods.DisableHardware)]
    public virtual WiCenterResultCode DisableHardware()
    {
      return Invoke<WiCenterResultCode>(Methods.DisableHardware);
    }

    /// <summary>
    /// Rejects any protocol that does not implement IConnectable with ArgumentException before any
    /// adapter protocol is consulted.
    /// </summary>
    public virtual ConnectionResult Connect(WirelessProtocol wirelessProtocol)
    {
      if (!(wirelessProtocol is IConnectable))
        throw new ArgumentException("wirelessProtocol must have the interface IConnectable.");

      // The loop returns during its first pass, so the result comes from the first protocol in the
      // SafeList; the following line returns Failed only when the adapter has no protocols.
      foreach (var protocol in Protocols.SafeList)
        return protocol.Connect(wirelessProtocol);
      return ConnectionResult.Failed;
    }
  }
}
