/*
 * Represents one USB device as a replicated object. Every public property reads and writes its
 * value through GetProperty and SetProperty, keyed by an enum member, and every public method only
 * passes an identifier to Invoke instead of doing work locally. Device state uses the nested
 * UsbDevicePropertyEnum keys, while the IPerformanceMeasure members use
 * IPerformanceMeasureProperty and IPerformanceMeasureMethod keys. Setters are protected internal,
 * so code outside this assembly can read the state but only this assembly or subclasses can change
 * it. Drives links the device to its UsbDriveInfo entries, and AttachedDevices holds further
 * UsbDevice objects, so devices can nest.
 */
using System.ComponentModel;
using Valdano.Replication;
using Valdano.Wireless.Core;

namespace Valdano.Wireless.API.Ultrawideband.WirelessUSB
{
	/// <summary>
	/// Gets its property store and Invoke from ReplicationBase, and implements IPerformanceMeasure
	/// through the performance properties and methods further down.
	/// </summary>
	[ReplicationItem( "E3E895F2-CF4A-480b-8D8C-3C1A2F1B13AD" )]
	[ReplicationClientItem]
	public class UsbDevice : ReplicationBase, IPerformanceMeasure
	{
		#region Constructors
		/// <summary>
		/// The constructor is internal and empty, so only code in this assembly can create devices.
		/// Every property returns whatever the store yields for an unset key until a setter runs.
		/// </summary>
		internal UsbDevice()
		{
		}
		#endregion
		#region Basic property accessors
		/// <summary>
		/// DefaultValue attributes here and below are System.ComponentModel metadata and assign
		/// nothing themselves, so a getter's result before the first SetProperty depends on the
		/// store, not on the attribute.
		/// </summary>
		[ReplicationProperty( UsbDevicePropertyEnum.IsReady )]
		[DefaultValue( false )]
		public bool IsReady
		{
			get { return GetProperty<bool>( UsbDevicePropertyEnum.IsReady ); }
			protected internal set { SetProperty( UsbDevicePropertyEnum.IsReady, value ); }
		}
		/// <summary>
		/// NumberOfDrives is stored separately from Drives, and no code in this class keeps the two
		/// in step, so whoever sets one must update the other.
		/// </summary>
		[ReplicationProperty( UsbDevicePropertyEnum.NumberOfDrives )]
		public uint NumberOfDrives
		{
			get { return GetProperty<uint>( UsbDevicePropertyEnum.NumberOfDrives ); }
			protected internal set { SetProperty( UsbDevicePropertyEnum.NumberOfDrives, value ); }
		}
		/// <summary>
		/// Drives has only a getter, so callers work with the list the store returns and cannot
		/// replace it through this property. Each entry is a UsbDriveInfo whose Parent can point
		/// back to a device.
		/// </summary>
		[ReplicationProperty( UsbDevicePropertyEnum.Drives )]
		public ReplicatedList<UsbDriveInfo> Drives
		{
			get { return GetProperty<ReplicatedList<UsbDriveInfo>>( UsbDevicePropertyEnum.Drives ); }
		}
		[ReplicationProperty( UsbDevicePropertyEnum.Name, IsPersistant = true )]
		public string Name
		{
			get { return GetProperty<string>( UsbDevicePropertyEnum.Name ); }
			protected internal set { SetProperty( UsbDevicePropertyEnum.Name, value ); }
		}
		[ReplicationProperty( UsbDevicePropertyEnum.IsStorageDevice )]
		[DefaultValue( false )]
		public bool IsStorageDevice
		{
			get { return GetProperty<bool>( UsbDevicePropertyEnum.IsStorageDevice ); }
			protected internal set { SetProperty( UsbDevicePropertyEnum.IsStorageDevice, value ); }
		}
		[ReplicationProperty( UsbDevicePropertyEnum.DeviceType, IsPersistant = true )]
		[DefaultValue( UsbDeviceType.Invalid )]
		public UsbDeviceType DeviceType
		{
			get { return GetProperty<UsbDeviceType>( UsbDevicePropertyEnum.DeviceType ); }
			protected internal set { SetProperty( UsbDevicePropertyEnum.DeviceType, value ); }
		}
		[DefaultValue( false )]
		[ReplicationProperty( UsbDevicePropertyEnum.IsHub, IsPersistant = true )]
		public bool IsHub
		{
			get { return GetProperty<bool>( UsbDevicePropertyEnum.IsHub ); }
			protected internal set { SetProperty( UsbDevicePropertyEnum.IsHub, value ); }
		}
		[ReplicationProperty( UsbDevicePropertyEnum.PdoPath )]
		public string PdoPath
		{
			get { return GetProperty<string>( UsbDevicePropertyEnum.PdoPath ); }
			protected internal set { SetProperty( UsbDevicePropertyEnum.PdoPath, value ); }
		}
		[ReplicationProperty( UsbDevicePropertyEnum.Description, IsPersistant = true )]
		public string Description
		{
			get { return GetProperty<string>( UsbDevicePropertyEnum.Description ); }
			protected internal set { SetProperty( UsbDevicePropertyEnum.Description, value ); }
		}
		/// <summary>
		/// AttachedDevices likewise has no setter and holds further UsbDevice objects, each with
		/// its own AttachedDevices. Code walking it recursively should expect more than one level.
		/// </summary>
		[ReplicationProperty( UsbDevicePropertyEnum.AttachedDevices )]
		public ReplicatedList<UsbDevice> AttachedDevices
		{
			get { return GetProperty<ReplicatedList<UsbDevice>>( UsbDevicePropertyEnum.AttachedDevices ); }
		}
		[ReplicationProperty( UsbDevicePropertyEnum.IsDeviceDescriptorValid, IsPersistant = true )]
		[DefaultValue( false )]
		public bool IsDeviceDescriptorValid
		{
			get { return GetProperty<bool>( UsbDevicePropertyEnum.IsDeviceDescriptorValid ); }
			protected internal set { SetProperty( UsbDevicePropertyEnum.IsDeviceDescriptorValid, value ); }
		}
		[ReplicationProperty( UsbDevicePropertyEnum.DeviceDescriptor, IsPersistant = true )]
		public UsbDeviceDescriptor DeviceDescriptor
		{
			get { return GetProperty<UsbDeviceDescriptor>( UsbDevicePropertyEnum.DeviceDescriptor ); }
			protected internal set { SetProperty( UsbDevicePropertyEnum.DeviceDescriptor, value ); }
		}
		[DefaultValue( 0 )]
		[ReplicationProperty( UsbDevicePropertyEnum.UsbDeviceAddress )]
		public uint UsbDeviceAddress
		{
			get { return GetProperty<uint>( UsbDevicePropertyEnum.UsbDeviceAddress ); }
			protected internal set { SetProperty( UsbDevicePropertyEnum.UsbDeviceAddress, value ); }
		}
		[ReplicationProperty( UsbDevicePropertyEnum.PnPDeviceAddress )]
		[DefaultValue( 0 )]
		public uint PnPDeviceAddress
		{
			get { return GetProperty<uint>( UsbDevicePropertyEnum.PnPDeviceAddress ); }
			protected internal set { SetProperty( UsbDevicePropertyEnum.PnPDeviceAddress, value ); }
		}
		[ReplicationProperty( UsbDevicePropertyEnum.FamilyType, IsPersistant = true )]
		[DefaultValue( DeviceFamily.Invalid )]
		public DeviceFamily FamilyType
		{
			get { return GetProperty<DeviceFamily>( UsbDevicePropertyEnum.FamilyType ); }
			protected internal set { SetProperty( UsbDevicePropertyEnum.FamilyType, value ); }
		}
		[ReplicationProperty( UsbDevicePropertyEnum.SafelyRemoveAllowed )]
		[DefaultValue( false )]
		public bool SafelyRemoveAllowed
		{
			get { return GetProperty<bool>( UsbDevicePropertyEnum.SafelyRemoveAllowed ); }
			protected internal set { SetProperty( UsbDevicePropertyEnum.SafelyRemoveAllowed, value ); }
		}
		[ReplicationProperty( UsbDevicePropertyEnum.SafeToRemove )]
		[DefaultValue( false )]
		public bool SafeToRemove
		{
			get { return GetProperty<bool>( UsbDevicePropertyEnum.SafeToRemove ); }
			protected internal set { SetProperty( UsbDevicePropertyEnum.SafeToRemove, value ); }
		}
		[ReplicationProperty( UsbDevicePropertyEnum.ErrorState )]
		public UsbErrorState ErrorState
		{
			get { return GetProperty<UsbErrorState>( UsbDevicePropertyEnum.ErrorState ); }
			protected internal set { SetProperty( UsbDevicePropertyEnum.ErrorState, value ); }
		}
		[ReplicationProperty( UsbDevicePropertyEnum.EnumerationInProgress )]
		public bool EnumerationInProgress
		{
			get { return GetProperty<bool>( UsbDevicePropertyEnum.EnumerationInProgress ); }
			protected internal set { SetProperty( UsbDevicePropertyEnum.EnumerationInProgress, value ); }
		}
		/// <summary>
		/// The members from here to PerformanceUniqueString implement IPerformanceMeasure and are
		/// keyed by IPerformanceMeasureProperty rather than UsbDevicePropertyEnum.
		/// </summary>
		[ReplicationProperty( IPerformanceMeasureProperty.DeviceBandwidthDetails )]
		public DEVICE_BANDWIDTH_STATISTICS DeviceBandwidthDetails
		{
			get { return GetProperty<DEVICE_BANDWIDTH_STATISTICS>( IPerformanceMeasureProperty.DeviceBandwidthDetails ); }
			protected internal set { SetProperty( IPerformanceMeasureProperty.DeviceBandwidthDetails, value ); }
		}
		[ReplicationProperty( IPerformanceMeasureProperty.PerformanceMonitoringEnabled )]
		public bool PerformanceMonitoringEnabled
		{
			get { return GetProperty<bool>( IPerformanceMeasureProperty.PerformanceMonitoringEnabled ); }
			protected internal set { SetProperty( IPerformanceMeasureProperty.PerformanceMonitoringEnabled, value ); }
		}
		[ReplicationProperty( IPerformanceMeasureProperty.PerformanceDescription )]
		public string PerformanceDescription
		{
			get { return GetProperty<string>( IPerformanceMeasureProperty.PerformanceDescription ); }
			protected internal set { SetProperty( IPerformanceMeasureProperty.PerformanceDescription, value ); }
		}
		/// <summary>
		/// PerformanceParent links this object to another IPerformanceMeasure. The
		/// IsPerformanceParent flag next to it is stored on its own and is not derived from this
		/// reference.
		/// </summary>
		[ReplicationProperty( IPerformanceMeasureProperty.PerformanceParent )]
		public IPerformanceMeasure PerformanceParent
		{
			get { return GetProperty<IPerformanceMeasure>( IPerformanceMeasureProperty.PerformanceParent ); }
			protected internal set { SetProperty( IPerformanceMeasureProperty.PerformanceParent, value ); }
		}
		[ReplicationProperty( IPerformanceMeasureProperty.IsPerformanceParent )]
		public bool IsPerformanceParent
		{
			get { return GetProperty<bool>( IPerformanceMeasureProperty.IsPerformanceParent ); }
			protected internal set { SetProperty( IPerformanceMeasureProperty.IsPerformanceParent, value ); }
		}
		[ReplicationProperty( IPerformanceMeasureProperty.IsPerformanceActive )]
		public bool IsPerformanceActive
		{
			get { return GetProperty<bool>( IPerformanceMeasureProperty.IsPerformanceActive ); }
			protected internal set { SetProperty( IPerformanceMeasureProperty.IsPerformanceActive, value ); }
		}
		/// <summary>
		/// This is the only property here that sets IsPersistant = false explicitly. The other
		/// performance properties leave the flag out, while several device properties above set it
		/// to true.
		/// </summary>
		[ReplicationProperty( IPerformanceMeasureProperty.PerformanceUniqueString, IsPersistant = false )]
		public string PerformanceUniqueString
		{
			get { return GetProperty<string>( IPerformanceMeasureProperty.PerformanceUniqueString ); }
			protected internal set { SetProperty( IPerformanceMeasureProperty.PerformanceUniqueString, value ); }
		}
		#endregion
		#region Methods
		/// <summary>
		/// Each method body only calls Invoke with its identifier, so the actual work happens
		/// wherever ReplicationBase routes the call. Subclasses can override these virtual methods
		/// to change that.
		/// </summary>
		[ReplicationMethod( UsbDeviceMethods.SafelyRemove )]
		public virtual void SafelyRemove()
		{
			Invoke( UsbDeviceMethods.SafelyRemove );
		}
		[ReplicationMethod( IPerformanceMeasureMethod.ClearDeviceBandwidthStatistics )]
		public virtual void ClearDeviceBandwidthStatistics()
		{
			Invoke( IPerformanceMeasureMethod.ClearDeviceBandwidthStatistics );
		}
		/// <summary>
		/// Begin and End are separate invocations with no local check that they come in pairs.
		/// PerformanceMonitoringEnabled and IsPerformanceActive are the stored state a caller can
		/// read between them.
		/// </summary>
		[ReplicationMethod( IPerformanceMeasureMethod.BeginPerformanceMonitor )]
		public virtual void BeginPerformanceMonitor()
		{
			Invoke( IPerformanceMeasureMethod.BeginPerformanceMonitor );
		}
		[ReplicationMethod( IPerformanceMeasureMethod.EndPerformanceMonitor )]
		public virtual void EndPerformanceMonitor()
		{
			Invoke( IPerformanceMeasureMethod.EndPerformanceMonitor );
		}
		#endregion

		#region Property Identifiers
		/// <summary>
		/// Each member's integer is what the ReplicationProperty attributes pass, and GetProperty
		/// and SetProperty key on it. Two members with the same value would therefore share one
		/// stored value, so new members need fresh numbers.
		/// </summary>
		[ReplicationIdentifier( "B1A81458-1472-4236-800E-6CDA8CA496A3" )]
		public enum UsbDevicePropertyEnum : int
		{
			IsReady = 0,
			NumberOfDrives = 1,
			ActiveDrives = 2,
			Drives = 3,
			Name = 4,
			IsStorageDevice = 5,
			DeviceType = 6,
			IsHub = 7,
			PdoPath = 8,
			Description = 9,
			AttachedDevices = 10,
			IsDeviceDescriptorValid = 11,
			DeviceDescriptor = 12,
			UsbDeviceAddress = 13,
			FamilyType = 14,
			SafelyRemoveAllowed = 15,
			SafeToRemove = 16,
			ErrorState = 17,
			EnumerationInProgress = 18,
			PnPDeviceAddress = 19,
			DriverKey = 20,
			PerformanceUniqueStr = 21
		}
		#endregion
		#region Method Identifiers
		/// <summary>
		/// SafelyRemove is the only method identifier here; the other three methods use
		/// IPerformanceMeasureMethod values.
		/// </summary>
		[ReplicationIdentifier( "A2C73476-5F1D-4aff-8C00-AB909FFCB691" )]
		public enum UsbDeviceMethods : int
		{
			SafelyRemove = 0,
		}
		#endregion
	}
}
