/*
 * Describes one drive of a USB device as a replicated object whose properties live in
 * ReplicationBase's store, keyed by UsbDriveInfoProperty, with UpdateDriveInfo passed through
 * Invoke. On top of that it adds local behavior. TryOpenDrive hands the drive string to
 * Process.Start on a thread-pool thread once the drive is initialized and has a disk. ToString
 * builds a display label from the volume label, drive string, type name and disk presence.
 */
using System;
using Valdano.Utility.Log;
using System.Threading;
using Valdano.Replication;
using System.Diagnostics;

namespace Valdano.Wireless.API.Ultrawideband.WirelessUSB
{
	[ReplicationItem( "70C3FCAB-4DFB-4cb8-AC6E-627218A98C49" )]
	[ReplicationClientItem]
	public class UsbDriveInfo : ReplicationBase, IDisposable
	{
		#region Basic property accessors
		/// <summary>
		/// Parent can be null, in which case GetDeviceTypeName falls back to the generic name.
		/// </summary>
		[ReplicationProperty( UsbDriveInfoProperty.Parent )]
		public UsbDevice Parent
		{
			get { return GetProperty<UsbDevice>( UsbDriveInfoProperty.Parent ); }
			protected internal set { SetProperty( UsbDriveInfoProperty.Parent, value ); }
		}
		[ReplicationProperty( UsbDriveInfoProperty.ShouldBeReadingVolumeInfo )]
		public bool ShouldBeReadingVolumeInfo
		{
			get { return GetProperty<bool>( UsbDriveInfoProperty.ShouldBeReadingVolumeInfo ); }
			protected internal set { SetProperty( UsbDriveInfoProperty.ShouldBeReadingVolumeInfo, value ); }
		}
		[ReplicationProperty( UsbDriveInfoProperty.IsDiskPresent )]
		public bool IsDiskPresent
		{
			get { return GetProperty<bool>( UsbDriveInfoProperty.IsDiskPresent ); }
			protected internal set { SetProperty( UsbDriveInfoProperty.IsDiskPresent, value ); }
		}
		[ReplicationProperty( UsbDriveInfoProperty.IsInitialized )]
		public bool IsInitialized
		{
			get { return GetProperty<bool>( UsbDriveInfoProperty.IsInitialized ); }
			protected internal set { SetProperty( UsbDriveInfoProperty.IsInitialized, value ); }
		}
		[ReplicationProperty( UsbDriveInfoProperty.VolumeLabel )]
		public string VolumeLabel
		{
			get { return GetProperty<string>( UsbDriveInfoProperty.VolumeLabel ); }
			protected internal set { SetProperty( UsbDriveInfoProperty.VolumeLabel, value ); }
		}
		[ReplicationProperty( UsbDriveInfoProperty.DriveString )]
		public string DriveString
		{
			get { return GetProperty<string>( UsbDriveInfoProperty.DriveString ); }
			protected internal set { SetProperty( UsbDriveInfoProperty.DriveString, value ); }
		}
		[ReplicationProperty( UsbDriveInfoProperty.RootPath )]
		public string RootPath
		{
			get { return GetProperty<string>( UsbDriveInfoProperty.RootPath ); }
			protected internal set { SetProperty( UsbDriveInfoProperty.RootPath, value ); }
		}
		[ReplicationProperty( UsbDriveInfoProperty.DriveType )]
		public UsbDeviceType DriveType
		{
			get { return GetProperty<UsbDeviceType>( UsbDriveInfoProperty.DriveType ); }
			protected internal set { SetProperty( UsbDriveInfoProperty.DriveType, value ); }
		}
		#endregion
		#region Methods
		/// <summary>
		/// Returns whatever bool Invoke produces; nothing in this class reads or acts on the
		/// result.
		/// </summary>
		[ReplicationMethod( UsbDriveInfoMethod.UpdateDriveInfo )]
		public virtual bool UpdateDriveInfo()
		{
			return Invoke<bool>( UsbDriveInfoMethod.UpdateDriveInfo );
		}
		#endregion
		#region Code-20130314
		/// <summary>
		/// All three checks must pass; otherwise nothing happens and no error is raised.
		/// DriveString is passed as the work item's state, so the callback opens the value read at
		/// queue time even if the property changes before it runs.
		/// </summary>
		public void TryOpenDrive()
		{
			if( IsInitialized == true && IsDiskPresent == true && String.IsNullOrEmpty( DriveString ) == false )
			{
				ThreadPool.QueueUserWorkItem( OpenDriveWaitCallback, DriveString );
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread. Any exception from Process.Start is caught and discarded,
		/// since an unhandled exception on a pool thread would end the process. The finally block
		/// logs the stop message on both paths.
		/// </summary>
		private void OpenDriveWaitCallback( object state )
		{
			try
			{
				try
				{
					Logging.Add( "UsbDriveInfo.OpenDriveWaitCallback: Starting..." );
					string driveString = (string)state;
					Process.Start( driveString );
				}
				catch( Exception )
				{
				}
			}
			finally
			{
				Logging.Add( "UsbDriveInfo.OpenDriveWaitCallback: Stopping..." );
			}
		}

		/// <summary>
		/// Both helper strings are built first, even when they go unused. Example with DriveString
		/// "E:", DriveType CD_DVD_Drive, a Parent set and no disk: uninitialized gives "CD/DVD
		/// Drive (E:)[Initializing]", initialized with label "DATA" gives "DATA (E:)[No disk
		/// present]", and initialized with no label gives "CD/DVD Drive (E:)[No disk present]".
		/// Only floppy and CD/DVD types ever get the presence suffix.
		/// </summary>
		public override string ToString()
		{
			string presentString = GetPresentString();
			string deviceTypeName = GetDeviceTypeName();
			if( IsInitialized == false )
				return string.Format( "{0} ({1}){2}", deviceTypeName, DriveString, "[Initializing]" );
			if( String.IsNullOrEmpty( VolumeLabel ) == false )
			{
				if( DriveType == UsbDeviceType.Floppy_Drive || DriveType == UsbDeviceType.CD_DVD_Drive )
					return string.Format( "{0} ({1}){2}", VolumeLabel, DriveString, presentString );
				return string.Format( "{0} ({1})", VolumeLabel, DriveString );
			}
			if( DriveType == UsbDeviceType.Floppy_Drive || DriveType == UsbDeviceType.CD_DVD_Drive )
				return string.Format( "{0} ({1}){2}", deviceTypeName, DriveString, presentString );
			return string.Format( "{0} ({1})", deviceTypeName, DriveString );
		}

		private string GetPresentString()
		{
			if( IsDiskPresent == true )
				return "[Disk present]";
			return "[No disk present]";
		}

		/// <summary>
		/// Starts from "Mass Storage" and keeps it when Parent is null or DriveType matches none of
		/// the four cases. For example, a FlashDrive with no Parent yields "Mass Storage", not
		/// "Removable Disk".
		/// </summary>
		private string GetDeviceTypeName()
		{
			var result = "Mass Storage";
			if( Parent != null )
			{
				switch( DriveType )
				{
				case UsbDeviceType.Floppy_Drive:
					result = "Floppy Disk";
					break;
				case UsbDeviceType.CD_DVD_Drive:
					result = "CD/DVD Drive";
					break;
				case UsbDeviceType.FlashDrive:
					result = "Removable Disk";
					break;
				case UsbDeviceType.MassStorage_Generic:
					result = "Local Disk";
					break;
				default:
					break;
				}
			}
			return result;
		}
		#endregion

		#region Method Identifiers
		[ReplicationIdentifier( "54A680A3-8525-42a9-A64B-AEF588B0D45A" )]
		public enum UsbDriveInfoMethod : int
		{
			UpdateDriveInfo = 0,
		}
		#endregion

		#region Property Identifiers
		/// <summary>
		/// These values key the stored properties the same way as in UsbDevice, so each must stay
		/// unique or two properties would share one stored value.
		/// </summary>
		[ReplicationIdentifier( "BD8BEE03-BC96-47c7-99C6-D893A1EBA918" )]
		public enum UsbDriveInfoProperty : int
		{
			Parent = 0,
			ShouldBeReadingVolumeInfo = 1,
			IsDiskPresent = 2,
			IsInitialized = 3,
			VolumeLabel = 4,
			DriveString = 5,
			RootPath = 6,
			DriveType = 7,
		}
		#endregion
	}
}
