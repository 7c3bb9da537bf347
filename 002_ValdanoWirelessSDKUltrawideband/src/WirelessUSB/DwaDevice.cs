using System;

using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.Core;

namespace Valdano.Wireless.SDK.Ultrawideband.WirelessUSB
{
    /// <summary>
    /// Managed wrapper for URC driver's IOCTLs and associated helper structs.
    /// </summary>
    internal sealed class DwaDevice : WirelessUSBPAL
    {
        /// <summary>
        /// The Physical Device Object's Path, assigned to the adapter overload during Device enumeration to be used
        /// during association with the unmanaged DwaDevice.
        /// THIS IS NOT USED WHEN USING THE PNP GUID OPEN METHOD - IT'S THE DEVICE OPENED!!!
        /// </summary>
        private string _pdoPath;

        private ushort _vid;
        private ushort _pid;
        private ushort _rev;

        /// <summary>
        /// The device path itself comes from SetDevicePath in OpenDwaDevice, not from this
        /// constructor.
        /// </summary>
        public DwaDevice()
        {
        }

        /// <summary>
        /// Closes the Handle
        /// </summary>
        /// <param name="isDisposing"></param>
        protected override void Dispose( bool isDisposing )
        {
            if ( isDisposing )
            {
                // Only the path reference is dropped here, and only on an explicit dispose. Handle
                // cleanup is left to the base class.
                _pdoPath = null;
            }

            base.Dispose( isDisposing );
        }

        public override string RegistryDevicePath
        {
            get
            {
                return UrcHelper.DwaRegistryString;
            }
        }

        #region Public Methods

        /// <summary>
        /// VID/PID/REV are parsed and the path is set before Open, so Open works on this adapter's
        /// path. They stay zero if the path matches neither VID/PID nor VEN/DEV.
        /// </summary>
        public void OpenDwaDevice( Adapter dwaAdapter, PhysicalDeviceType deviceType )
        {
            if ( dwaAdapter == null )
            {
                throw new ArgumentNullException( "dwaAdapter" );
            }

            UrcHelper.ParseVidPid( dwaAdapter.AdapterDevicePath, out _vid, out _pid, out _rev );

            // Open must follow this call, since it acts on the path set here.
            SetDevicePath( dwaAdapter.AdapterDevicePath );

            //Attempt to get a handle to the device
            Open( 0, false );

            //If successful then initialize eventing
            if ( this.IsOpen == true )
            {
                Logging.Add( string.Format( "DwaDevice.OpenDwaDevice: Dwa Device has been opened: {0}", dwaAdapter.AdapterDevicePath ) );
                // PalDeviceType is set only when the handle opened. On failure it keeps its
                // previous value and nothing is thrown.
                this.PalDeviceType = deviceType;
            }
        }

        /// <summary>
        /// Returns the first connected device whose PDO string matches, ignoring case. Devices
        /// whose PDO query fails are skipped. When this returns false, usbDeviceAddress is left
        /// unchanged.
        /// </summary>
        public bool GetUsbDeviceAddress( string devicePdo, ref uint usbDeviceAddress )
        {
            WUSBHOSTPAL_QUERYDEVICEINFORMATIONDATA_RESULT[] _devideInfo = null;
            string pdoString = null;

            if ( QueryConnectedDevices( out _devideInfo ) && _devideInfo != null )
            {
                for ( int index = 0; index < _devideInfo.Length; index++ )
                {
                    if ( QueryPdo( _devideInfo[ index ].DeviceAddress, ref pdoString ) )
                    {
                        if ( string.Equals( devicePdo, pdoString, StringComparison.OrdinalIgnoreCase ) )
                        {
                            usbDeviceAddress = _devideInfo[ index ].DeviceAddress;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        #endregion

        #region Public Properties

        public string PdoPath
        {
            get { return _pdoPath; }
            set { _pdoPath = value; }
        }

        #endregion
    }
}
