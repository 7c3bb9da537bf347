/*
 * Turns the raw bytes of one URC event into a header plus a private copy of the event's bytes. A
 * caller uses Parse to take one event from a larger buffer at a given offset. The typed properties
 * then unmarshal that copy as whatever struct the header's type calls for.
 */
using System;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;

namespace Valdano.Wireless.SDK.Ultrawideband
{
    /// <summary>
    /// One URC event. The header tells the event type, and the typed properties read the event
    /// bytes as the struct of that type; bytes the event does not have read as zero.
    /// </summary>
    internal class UrcMonitorEventArgs : MonitorEventArgs
    {
        private byte[] _eventBytes = null;
        public URC_MONITOR_EVENT_HEADER ArgsHeader = new URC_MONITOR_EVENT_HEADER();

        public UrcMonitorEventArgs()
            : base()
        {
        }

        /// <summary>
        /// Takes the header at offset and the EventDataSize bytes after it. Returns 0 when the
        /// buffer does not hold the whole event.
        /// </summary>
        internal override int Parse(byte[] messageData, int offset)
        {
            // A null buffer yields 0, the same as a buffer too short for the event.
            if (messageData == null)
            {
                return 0;
            }

            try
            {
                if ((messageData.Length - offset) >= URC_MONITOR_EVENT_HEADER.SizeOf)
                {
                    MarshalHelper.ByteArrayToObject(messageData, offset, ref ArgsHeader);
                    // The sum is computed as a long so that a large EventDataSize cannot overflow
                    // it. For example, with an 8-byte header and EventDataSize 12, the event needs
                    // 20 bytes; if only 16 remain after offset, nothing is copied and Parse
                    // returns 0.
                    long eventLength = (long)URC_MONITOR_EVENT_HEADER.SizeOf + ArgsHeader.EventDataSize;
                    if ((messageData.Length - offset) >= eventLength)
                    {
                        _eventBytes = new byte[eventLength];
                        Buffer.BlockCopy(messageData, offset, _eventBytes, 0, _eventBytes.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            // On success the return value is the event's total length, which tells the caller how
            // far to move past this event.
            return _eventBytes == null ? 0 : _eventBytes.Length;
        }

        /// <summary>
        /// Reads from the start of the copied event, header included, so each typed struct is laid
        /// out from the header's first byte. Before a successful Parse, this returns the default
        /// value of T. Each property call unmarshals again, so a caller reading several fields
        /// should keep one copy.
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

        public URC_ADDRESS_CHANGE_EVENT_HEADER AddressChange
        {
            get { return Read<URC_ADDRESS_CHANGE_EVENT_HEADER>(); }
        }

        public URC_PALREGISTRATION_EVENT_HEADER PalRegistration
        {
            get { return Read<URC_PALREGISTRATION_EVENT_HEADER>(); }
        }

        public URC_BEACONREQUESTSTATE_EVENT_HEADER BeaconRequest
        {
            get { return Read<URC_BEACONREQUESTSTATE_EVENT_HEADER>(); }
        }

        public URC_BEACONSTATE_EVENT_HEADER BeaconState
        {
            get { return Read<URC_BEACONSTATE_EVENT_HEADER>(); }
        }

        public URC_SCANSTATUS_EVENT_HEADER ScanStatus
        {
            get { return Read<URC_SCANSTATUS_EVENT_HEADER>(); }
        }

        public URC_SCANRESULT_EVENT_HEADER ScanResult
        {
            get { return Read<URC_SCANRESULT_EVENT_HEADER>(); }
        }

        public URC_MASCHANGED_EVENT_HEADER MasChangedResult
        {
            get { return Read<URC_MASCHANGED_EVENT_HEADER>(); }
        }

        public URC_EventChangeChannel_t ChannelChange
        {
            get { return Read<URC_EventChangeChannel_t>(); }
        }

        public URC_IEDATA_EVENT_HEADER IeData
        {
            get { return Read<URC_IEDATA_EVENT_HEADER>(); }
        }

        public T_S_VENDOR_SPECIFIC_EVENT VendorSpecificResult
        {
            get { return Read<T_S_VENDOR_SPECIFIC_EVENT>(); }
        }

        public URC_EventFirmwareVersion_t FirmwareVersion
        {
            get { return Read<URC_EventFirmwareVersion_t>(); }
        }
    }
}
