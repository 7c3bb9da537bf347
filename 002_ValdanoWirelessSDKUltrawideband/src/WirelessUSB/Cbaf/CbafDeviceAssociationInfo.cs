using System;
using Valdano.Wireless.API.Ultrawideband;

namespace Valdano.Wireless.SDK.Ultrawideband.WirelessUSB.Cbaf
{
    /// <summary>
    /// One Wireless USB association a cable device asked for: the device's CDID, name, band groups
    /// and language, and the connection key the host gives it. Cdid and ConnectionKey are fields
    /// so SimpleCbaf can fill their bytes in place.
    /// </summary>
    internal class CbafDeviceAssociationInfo : IDisposable
    {
        public WusbRadioId Cdid;
        public WusbRadioId ConnectionKey;

        private SimpleCbaf _cbaf;
        private string _deviceFriendlyName;
        private UwbBandGroups _bandGroups;
        private uint _languageId;
        private bool _associationCompleted;

        public CbafDeviceAssociationInfo(SimpleCbaf cbaf, WusbRadioId cdid, string deviceFriendlyName, UwbBandGroups bandGroups, ushort languageId)
        {
            _cbaf = cbaf;
            Cdid = cdid;
            _deviceFriendlyName = deviceFriendlyName;
            _bandGroups = bandGroups;
            _languageId = languageId;
        }

        public bool AssociationCompleted
        {
            get { return _associationCompleted; }
            set { _associationCompleted = value; }
        }

        public string DeviceFriendlyName
        {
            get { return _deviceFriendlyName; }
            set { _deviceFriendlyName = value; }
        }

        public UwbBandGroups BandGroups
        {
            get { return _bandGroups; }
        }

        public uint LanguageId
        {
            get { return _languageId; }
        }

        /// <summary>
        /// Gives the device its connection context through the cable; the association counts as
        /// completed once the device took it.
        /// </summary>
        public AssociationError SendAssociationSuccess()
        {
            if (_cbaf == null)
            {
                return AssociationError.DeviceNotOpen;
            }

            AssociationError result = _cbaf.SendAssociationSuccess(this);
            if (result == AssociationError.Success)
            {
                _associationCompleted = true;
            }
            return result;
        }

        public void Dispose()
        {
            _cbaf = null;
            Cdid = WusbRadioId.Empty;
            ConnectionKey = WusbRadioId.Empty;
        }
    }
}
