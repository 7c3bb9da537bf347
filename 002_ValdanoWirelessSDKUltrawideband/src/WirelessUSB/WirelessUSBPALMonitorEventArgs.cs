/*
 * Holds the raw bytes of one PAL monitor event and turns them into one of six event structs on
 * request. Every typed property goes through Read, which marshals the stored bytes into a new
 * struct each time it is called.
 */
using Valdano.Utility.WindowsAPI;
using Valdano.Wireless.API.Ultrawideband;

namespace Valdano.Wireless.SDK.Ultrawideband.WirelessUSB
{
    /// <summary>
    /// One event of a Wireless USB host PAL or DWA. The header's EventType is a
    /// WusbPalMonitorEventCode; the typed properties read the event as the struct of that code.
    /// </summary>
    internal class WirelessUSBPALMonitorEventArgs : UltrawidebandPalMonitorEventArgs
    {
        public WirelessUSBPALMonitorEventArgs(PhysicalDeviceType parentDevType)
            : base(parentDevType)
        {
        }

        /// <summary>
        /// With no event bytes the result is the all-default struct, so fields such as
        /// DeviceAddress read as zero instead of throwing. Read checks no event type, so the caller
        /// has to pick the property that matches the header's EventType.
        /// </summary>
        private T Read<T>() where T : struct
        {
            T value = new T();
            if (_eventBytes != null)
            {
                MarshalHelper.ByteArrayToObject(_eventBytes, ref value);
            }
            return value;
        }

        /// <summary>
        /// Each property returns a new value copy, so changing its fields leaves the stored event
        /// bytes as they were.
        /// </summary>
        public WUSBHostPALEventDeviceInformationRequestEvent_t DeviceInformationRequest
        {
            get { return Read<WUSBHostPALEventDeviceInformationRequestEvent_t>(); }
        }

        public WUSBHostPALEventNumericAssociationRequestEvent_t NumericAssociationRequest
        {
            get { return Read<WUSBHostPALEventNumericAssociationRequestEvent_t>(); }
        }

        public WUSBHostPALEventNumericAssociationResultEvent_t NumericAssociationResult
        {
            get { return Read<WUSBHostPALEventNumericAssociationResultEvent_t>(); }
        }

        public WUSBHostPALEventDeviceConnectionStatusEvent_t DeviceConnStatus
        {
            get { return Read<WUSBHostPALEventDeviceConnectionStatusEvent_t>(); }
        }

        public WUSBHostPALEventNumericAssociationPINRequestEvent_t PinRequest
        {
            get { return Read<WUSBHostPALEventNumericAssociationPINRequestEvent_t>(); }
        }

        public WUSBHostPALEventNumericAssociationPINResultEvent_t PinResult
        {
            get { return Read<WUSBHostPALEventNumericAssociationPINResultEvent_t>(); }
        }
    }
}
