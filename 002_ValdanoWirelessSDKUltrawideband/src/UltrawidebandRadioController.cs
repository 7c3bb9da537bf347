/*
 * Drives an ultrawideband radio controller device by turning each public operation into a driver
 * IOCTL sent through the inherited SendCommand, reporting success as a bool and logging progress;
 * some methods also catch and log exceptions. Replies that arrive later come in through the
 * OnMonitorEvent override, which signals wait handles or queues vendor confirmations; the
 * pass-through and firmware-query methods block on these for up to five seconds. Pass-through
 * traffic runs OpenPassthroughMode, then paired PassthroughWrite and PassthroughRead calls, then
 * ClosePassthroughMode, which raises ForceRestartEvent when PopulateFirmwareInfo has flagged a
 * restart. Separate flash IOCTLs start an update, write segments and finish it. Dispose closes the
 * wait handles and nulls the shared queue and strings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.SDK.Ultrawideband.Flash;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;
using Valdano.Wireless.Core;



namespace Valdano.Wireless.SDK.Ultrawideband
{
    /// <summary>
    /// A monomorphic hardware abstraction layer for Ultrawideband hardware.
    /// </summary>
    internal sealed class UltrawidebandRadioController : SimpleHardware, IFlashable
    {

        #region private Member Variables

        /// <summary>
        /// Set by OnMonitorEvent when a firmware-version event arrives. QueryFirmwareInformation
        /// resets it before sending its query and then polls it, so only an event that comes after
        /// the reset ends the wait.
        /// </summary>
        private ManualResetEvent _firmwareMsgRecievedEvent = new ManualResetEvent(false);

        /// <summary>
        /// Holds the latest firmware-version payload, which OnMonitorEvent stores before it sets
        /// the event above. QueryFirmwareInformation copies it out once that event is seen.
        /// </summary>
        private URC_EventFirmwareVersion_t _firmwareInstanceReq = new URC_EventFirmwareVersion_t();

        private bool _useRawMode = false;

        /// <summary>
        /// Set by OnMonitorEvent for every pass-through state event. OpenPassthroughMode and
        /// ClosePassthroughMode reset it before each mode command and then wait up to 5000 ms for
        /// it.
        /// </summary>
        private ManualResetEvent _passThroughWait = new ManualResetEvent(false);
        /// <summary>
        /// Queue of vendor confirmations, oldest first. OnMonitorEvent appends to it on the event
        /// path and PassthroughRead takes from the front. Every access locks the list itself.
        /// Dispose sets it to null, which is why the open, close and event paths check for null
        /// before locking.
        /// </summary>
        private List<DC_Ret_Cfm> _vendorEvents = new List<DC_Ret_Cfm>();

        /// <summary>
        /// Becomes true only when the device confirms entry into pass-through within the timeout,
        /// and false only on a confirmed exit. Open and Close both test it, so neither sends a
        /// redundant mode command.
        /// </summary>
        private bool _passThroughEnabled = false;
        /// <summary>
        /// Cleared and then set again by PopulateFirmwareInfo, and read by ClosePassthroughMode to
        /// decide whether to raise ForceRestartEvent after leaving pass-through.
        /// </summary>
        private bool _requiresRestart = false;
        /// <summary>
        /// These two builders are passed by ref into FlashTest.ExtractFirmwareInfo, so that call
        /// may replace them. Dispose sets them to null, after which VersionString and ProductString
        /// return null.
        /// </summary>
        private StringBuilder _versionString = new StringBuilder();
        private StringBuilder _productString = new StringBuilder();
        /// <summary>
        /// Both dates stay DateTime.MinValue until ExtractFirmwareInfo writes them through its ref
        /// parameters.
        /// </summary>
        private DateTime _calibrationDate = DateTime.MinValue;
        private DateTime _firmwareDate = DateTime.MinValue;
        /// <summary>
        /// Filled by ref during PopulateFirmwareInfo and exposed unchanged through FirmwareHeader
        /// and FirmwareFactoryData.
        /// </summary>
        private firmware_image_header_t _firmwareHeader = new firmware_image_header_t();
        private factory_data_t _firmwareFactoryData = new factory_data_t();
        /// <summary>
        /// Holds the bool that ExtractFirmwareInfo returns. It stays false if that call throws.
        /// </summary>
        private bool _firmwareInfoPopulated = false;
        /// <summary>
        /// Stays NOT_SET until the firmware extraction writes a value.
        /// </summary>
        private T_E_BOOT_ROM_TYPE _romType = T_E_BOOT_ROM_TYPE.NOT_SET;
        /// <summary>
        /// Vendor and product IDs written by the firmware extraction. _pid is compared with 0x5708
        /// when the restart flags are decided.
        /// </summary>
        private UInt16 _vid = 0;
        private UInt16 _pid = 0;
        private bool _useNewImp = true;
        /// <summary>
        /// Both flags are set only inside PopulateFirmwareInfo and are read through the
        /// FirmwareUpdateRequires properties.
        /// </summary>
        private bool _requiresPowerCycle = false;
        private bool _requiresComputerRestart = false;
        private bool _isFlashable = false;

        #endregion


        #region IFlashable Members

        /// <summary>
        /// Always false for this device type, whatever firmware details have been read.
        /// </summary>
        public bool RequiresBootSelect
        {
            get { return false; }
        }


        /// <summary>
        /// Raised synchronously on the caller's thread by ClosePassthroughMode, after a confirmed
        /// exit and only when _requiresRestart is set. Dispose drops every subscriber.
        /// </summary>
        public event EventHandler ForceRestartEvent;


        /// <summary>
        /// Only code inside the same assembly can change this, through the internal setter.
        /// </summary>
        public bool IsFlashable
        {
            get
            {
                return _isFlashable;
            }

            internal set
            {
                _isFlashable = value;
            }
        }

        public bool FirmwareInfoPopulated
        {
            get { return _firmwareInfoPopulated; }
        }


        public firmware_image_header_t FirmwareHeader
        {
            get
            {
                return _firmwareHeader;
            }
        }


        public factory_data_t FirmwareFactoryData
        {
            get
            {
                return _firmwareFactoryData;
            }
        }



        /// <summary>
        /// Returns null once Dispose has cleared the builder. The internal setter swaps in a new
        /// builder rather than editing the old one.
        /// </summary>
        public string VersionString
        {
            get
            {
                if (_versionString != null)
                {
                    return _versionString.ToString();
                }
                else
                    return null;
            }

            internal set
            {
                _versionString = new StringBuilder(value);
            }
        }

        /// <summary>
        /// Returns null after Dispose, like VersionString. It holds whatever product text the
        /// firmware extraction wrote.
        /// </summary>
        public string ProductString
        {
            get
            {
                if (_productString != null)
                {
                    return _productString.ToString();
                }
                else
                    return null;
            }
        }

        public bool useNewIMP
        {
            get { return _useNewImp; }
            set { _useNewImp = value; }
        }

        public bool useRawMode
        {
            get { return _useRawMode; }
            set { _useRawMode = value; }
        }


        /// <summary>
        /// Always true for this device.
        /// </summary>
        public bool PauseRequiredAfterFlashCompleted
        {
            get
            {
                return true;
            }
        }

        public bool PassThroughEnabled
        {
            get
            {
                return _passThroughEnabled;
            }
        }

        /// <summary>
        /// True once PopulateFirmwareInfo has run past the extraction call without an exception.
        /// </summary>
        public bool FirmwareUpdateRequiresPowerCycle
        {
            get
            {
                return _requiresPowerCycle;
            }
        }

        /// <summary>
        /// True only after PopulateFirmwareInfo has matched "5708" in the product string or 0x5708
        /// as the PID. Nothing in this class clears it again.
        /// </summary>
        public bool FirmwareUpdateRequiresComputerRestart
        {
            get
            {
                return _requiresComputerRestart;
            }
        }

        public T_E_BOOT_ROM_TYPE RomType
        {
            get
            {
                return _romType;
            }
        }

        public DateTime FirmwareDate
        {
            get
            {
                return _firmwareDate;
            }
        }

        /// <summary>
        /// Takes no action for this device when a firmware update finishes.
        /// </summary>
        public void OnFirmwareUpdateComplete(bool wasSuccessful)
        {

        }

        /// <summary>
        /// Takes no action for this device before a firmware update starts.
        /// </summary>
        public void OnBeforeFirmwareUpdateStart()
        {

        }



        /// <summary>
        /// Fills the header, factory data, strings, dates, IDs and ROM type by ref through
        /// FlashTest.ExtractFirmwareInfo, then sets the restart flags. For example, a PID of 0x5708
        /// sets all three flags, while PID 0x1234 with product text "ABC" sets only the power-cycle
        /// and restart flags. These flags are set whenever the extraction returns, even when it
        /// reports false. An exception skips them, and it is logged.
        /// </summary>
        public void PopulateFirmwareInfo()
        {
            try
            {
                // Cleared first, so that an exception in the extraction leaves
                // ClosePassthroughMode without a restart request.
                _requiresRestart = false;
                _firmwareInfoPopulated = FlashTest.ExtractFirmwareInfo(this, ref _firmwareFactoryData, ref _firmwareHeader, ref _versionString, ref _productString, ref _calibrationDate, ref _firmwareDate, ref _vid, ref _pid, ref _romType);

                // Either test alone is enough. For example, product text "X5708" with PID 0 still
                // marks the device as needing a computer restart.
                if( _productString.ToString().Contains("5708") || _pid == 0x5708)
                {
                    _requiresComputerRestart = true;

                }

                _requiresPowerCycle = true;
                _requiresRestart = true;
            }
            catch (Exception except)
            {
                Logging.Add(except);
            }
        }

        /// <summary>
        /// Returns the resulting pass-through state. If it is already on, no command is sent and
        /// true comes back at once. A failed send, a 5000 ms timeout or an exception leaves the
        /// flag false and returns false.
        /// </summary>
        public bool OpenPassthroughMode()
        {
            try
            {
                if (!_passThroughEnabled)
                {
                    URC_PassThroughMode_t mode = new URC_PassThroughMode_t();
                    mode.Mode = URC_PassThroughMode_t.PassThroughMode.URC_PASS_THROUGH_MODE_ENABLED;

                    // Empties the reply queue before entering, so PassthroughRead sees only
                    // confirmations produced during this session.
                    if (_vendorEvents != null)
                    {
                        lock (_vendorEvents)
                        {
                            _vendorEvents.Clear();
                        }
                    }

                    // Reset before the send, so a state event signalled by an earlier transition
                    // cannot satisfy the wait below.
                    _passThroughWait.Reset();
                    if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_SET_PASS_THROUGH_MODE, mode) == WUSBErrorCode.Success)
                    {
                        // Any pass-through state event within 5 seconds counts, because
                        // OnMonitorEvent sets the handle without looking at the reported state.
                        // The true argument exits the synchronization context during the wait.
                        if (_passThroughWait.WaitOne(5000, true))
                            _passThroughEnabled = true;
                    }
                }
            }
            catch (Exception except)
            {
                Logging.Add(except);
            }

            return _passThroughEnabled;
        }

        /// <summary>
        /// Returns true when pass-through ends up off, and that includes the case where it was
        /// never on and no command is sent. A failed send or a timeout keeps the flag true, so the
        /// method returns false.
        /// </summary>
        public bool ClosePassthroughMode()
        {
            URC_PassThroughMode_t mode = new URC_PassThroughMode_t();

            try
            {
                if (_passThroughEnabled)
                {

                    mode.Mode = URC_PassThroughMode_t.PassThroughMode.URC_PASS_THROUGH_MODE_DISABLED;


                    _passThroughWait.Reset();
                    if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_SET_PASS_THROUGH_MODE, mode) == WUSBErrorCode.Success)
                    {
                        if (_passThroughWait.WaitOne(5000, true))
                        {
                            _passThroughEnabled = false;
                            // The restart notification goes out only after the device has
                            // confirmed the exit and PopulateFirmwareInfo has set
                            // _requiresRestart.
                            if (_requiresRestart)
                            {
                                if (ForceRestartEvent != null)
                                    ForceRestartEvent(this, EventArgs.Empty);
                            }
                        }
                    }


                    // The queue is emptied after every exit attempt, whether or not it succeeded,
                    // so unread replies from this session are discarded.
                    if (_vendorEvents != null)
                    {
                        lock (_vendorEvents)
                        {
                            _vendorEvents.Clear();
                        }
                    }
                }
            }
            catch (Exception except)
            {
                Logging.Add(except);
            }

            return !_passThroughEnabled;

        }


        /// <summary>
        /// Sends the first length bytes of data as one vendor-specific command. The reply is not
        /// returned here: OnMonitorEvent queues it and PassthroughRead collects it. For example,
        /// length 64 sends a 64-byte copy with CommandLength set to 64. A negative length, or one
        /// larger than data.Length, throws inside the try; the exception is logged and false is
        /// returned.
        /// </summary>
        public bool PassthroughWrite(byte[] data, int length)
        {
            byte[] sendData = null;

            // A null buffer or more than 512 bytes returns false before anything is allocated or
            // sent. PassthroughRead accepts replies up to the same 512-byte limit.
            if (length > 512 || data == null)
            {
                return false;
            }

            try
            {
                // Copying makes the command carry exactly length bytes even when the caller's
                // array is longer.
                sendData = new byte[length];
                Array.Copy(data, sendData, length);

                T_S_VENDOR_SPECIFIC_COMMAND command = new T_S_VENDOR_SPECIFIC_COMMAND();


                command.bCommandType = UrcVendorSpecificCommandReturnType.URC_CMD_TYPE_VENDOR_VALDANO_RET;
                command.wCommand = UrcVendorSpecificCommand.URC_COMMAND_GENERAL_RET;
                command.bCommandContext = 0x37;
                command.CommandLength = (UInt16)length;
                command.Data = sendData;


                if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_SEND_VENDOR_SPECIFIC_CMD, command) != WUSBErrorCode.Success)
                {
                    Logging.Add("FlashDriverWrite: IOCTL_URC_SEND_VENDOR_SPECIFIC_CMD Failed",
                                    MessageLevel.Error);

                    return false;
                }

                return true;
            }
            catch (Exception except)
            {
                Logging.Add(except);
            }

            return false;
        }

        /// <summary>
        /// Polls the reply queue for up to 5000 ms and dequeues one confirmation per pass. A reply
        /// longer than 512 bytes or longer than length is logged and dropped, and polling goes on.
        /// For example, with length 64 and queued replies of 600 and 32 bytes, the first is
        /// discarded and the second copies 32 bytes into data[0..31] and returns true. The caller's
        /// array must hold at least length bytes; bytes beyond the reply are left untouched.
        /// </summary>
        public bool PassthroughRead(ref byte[] data, int length)
        {
            bool responseRecieved = false;
            DC_Ret_Cfm evt = new DC_Ret_Cfm();
            AccurateTimer passThroughRead = new AccurateTimer();
            bool reRequest = false;

            passThroughRead.StartTimer();

            do
            {
                // The lockTaken flag makes the finally block release the monitor only if Enter
                // actually acquired it.
                bool lockTaken = false;
                try
                {

                    Monitor.Enter(_vendorEvents, ref lockTaken);

                    // Note this is a hack, this should be part of a PC -> URC packet handling
                    // mechanism to ensure we are getting the correct packets.
                    if (_vendorEvents.Count > 0)
                    {
                        evt = _vendorEvents[0];
                        _vendorEvents.RemoveAt(0);
                        // Marks that this pass dequeued an event. The flag is cleared at the
                        // bottom of the loop, so a later pass validates only a freshly dequeued
                        // event and never the previous one.
                        reRequest = true;
                    }
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(_vendorEvents);
                }

                if (reRequest == true)
                {
                    if (evt.u32RetDataLength > 512)
                    {
                        Logging.Add(String.Format("Vendor specific command had an invalid length: {0}", evt.u32RetDataLength),
                                        MessageLevel.Error);
                    }
                    else if (evt.u32RetDataLength > (uint)length)
                    {
                        Logging.Add(String.Format("Vendor specific command had an invalid length: {0}", evt.u32RetDataLength),
                                    MessageLevel.Error);
                    }
                    else
                    {
                        responseRecieved = true;
                        // Copies exactly u32RetDataLength bytes, which can be fewer than length.
                        // The return value says that a reply arrived, not how long it was.
                        Array.Copy(evt.RET_cfm_data, 0, data, 0, evt.u32RetDataLength);
                        break;

                    }
                }

                // Gives up the rest of the time slice when another thread is ready, so the loop
                // keeps polling without a fixed delay.
                Thread.Sleep(0);
                reRequest = false;
            }
            while (!passThroughRead.HasTimerElapsed(5000));

            return responseRecieved;
        }

        #endregion


        #region overridden SimpleHardware methods

        /// <summary>
        /// Supplies the URC-specific argument type that OnMonitorEvent casts incoming events back
        /// to.
        /// </summary>
        protected override MonitorEventArgs CreateMonitorEventArgs()
        {
            return new UrcMonitorEventArgs();
        }

        /// <summary>
        /// WaitForBufferedEventsToEmpty is called before the base handler, so the base open
        /// handling runs only after that call returns.
        /// </summary>
        protected override void OnOpenedEvent()
        {
            WaitForBufferedEventsToEmpty();

            base.OnOpenedEvent();
        }

        /// <summary>
        /// Routes each event by type. A pass-through state event sets the pass-through wait. A
        /// vendor event with the vendor return type and the general-return command is queued for
        /// PassthroughRead. A firmware-version event is stored and its waiter signalled. Any other
        /// event type goes to the base class. Vendor events with any other type or command are
        /// dropped without reaching the base. Arguments of another type give a null cast, and the
        /// resulting exception is caught and logged.
        /// </summary>
        protected override void OnMonitorEvent(MonitorEventArgs monitorEventArgs)
        {
            UrcMonitorEventArgs urcMonitorEventArgs = monitorEventArgs as UrcMonitorEventArgs;

            try
            {
                #region Pass Through State change

                if (urcMonitorEventArgs.ArgsHeader.EventType == UrcMonitorEventCode.URC_EVENT_TYPE_PASS_THROUGH_STATE)
                {

                    // The null check guards against Dispose having already cleared the handle.
                    if (_passThroughWait != null)
                    {
                        _passThroughWait.Set();
                    }
                }

                #endregion

                #region Vendor Specific Events

                else if (urcMonitorEventArgs.ArgsHeader.EventType == UrcMonitorEventCode.URC_EVENT_TYPE_VENDOR_SPECIFIC)
                {
                    UrcVendorSpecificEventHeader command = urcMonitorEventArgs.VendorSpecificResult.VendorSpecificEventHeader;

                    // First process vendor specific commands that are general ret
                    if (command.bCommandType == UrcVendorSpecificCommandReturnType.URC_CMD_TYPE_VENDOR_VALDANO_RET)
                    {
                        UrcVendorSpecificEventHeader header = urcMonitorEventArgs.VendorSpecificResult.VendorSpecificEventHeader;

                        if (header.wCommand == UrcVendorSpecificCommand.URC_COMMAND_GENERAL_RET)
                        {
                            // Appends under the same lock that PassthroughRead and the open and
                            // close paths use, so queue order matches arrival order.
                            if (_vendorEvents != null)
                            {
                                lock (_vendorEvents)
                                {
                                    _vendorEvents.Add(urcMonitorEventArgs.VendorSpecificResult.Confirmation);
                                }
                            }
                        }
                    }
                }
                #endregion

                #region FW Version

                else if (urcMonitorEventArgs.ArgsHeader.EventType == UrcMonitorEventCode.URC_EVENT_TYPE_FIRMWARE_VERSION)
                {
                    // The payload is stored before Set, so a waiter that wakes up reads this
                    // event's data and not older data.
                    _firmwareInstanceReq = urcMonitorEventArgs.FirmwareVersion;

                    if (_firmwareMsgRecievedEvent != null)
                    {
                        _firmwareMsgRecievedEvent.Set();
                    }
                }

                #endregion

                else
                {
                    base.OnMonitorEvent(monitorEventArgs);
                }
            }
            catch (Exception Exc)
            {
                Logging.Add(Exc);
            }
        }

        /// <summary>
        /// Releases managed resources only when isDisposing is true, and then always passes on to
        /// base.Dispose. Pass-through or firmware queries made after this find their handles or
        /// queue null.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                // Disable the user event notifications
                ForceRestartEvent = null;

                // Close events
                if (_passThroughWait != null)
                    _passThroughWait.Close();

                // Nulling the handle after Close lets OnMonitorEvent's null check skip events that
                // arrive later.
                _passThroughWait = null;


                if (_firmwareMsgRecievedEvent != null)
                    _firmwareMsgRecievedEvent.Close();

                _firmwareMsgRecievedEvent = null;

                if (_vendorEvents != null)
                {
                    lock (_vendorEvents)
                    {
                        _vendorEvents.Clear();
                    }

                    // The queue is emptied under its own lock before the reference is dropped, so
                    // an append already in progress completes first.
                    _vendorEvents = null;
                }

                _productString = null;
                _versionString = null;
            }

            base.Dispose(isDisposing);
        }

        /// <summary>
        /// Resolves the device name for the controller device class and stores it in the inherited
        /// _devicePath. A failed lookup also overwrites _devicePath, with null, and returns false.
        /// </summary>
        public override bool SetDevicePath(string devicePath)
        {
            bool returnObject = false;

            if ((_devicePath = SetupApi.GetDeviceNameFromPath(UltrawidebandAdapterManagerServer.UwbUrcDeviceClass, devicePath)) != null)
            {
                returnObject = true;
            }

            return returnObject;
        }


        /// <summary>
        /// Turns on detect-and-avoid for the given band, waits 250 ms, then turns it off, and reads
        /// the result from the disable command's response. That response is read as 128 UInt16
        /// values, 256 bytes in BitConverter's platform byte order, and each is logged.
        /// spikesDetected ends as the largest, so values 0, 3, 7, 2 give 7. If either command
        /// fails, FAILED is logged and false is returned.
        /// </summary>
        public bool PerformDetectAndAvoidAnalysis(uint bandId, out int spikesDetected)
        {
            URC_DAA_Command_t mode = new URC_DAA_Command_t();
            URC_DAA_Command_Output_t response = new URC_DAA_Command_Output_t();
            // Set to zero first, so a failure or exception leaves it at 0 or at the largest value
            // read before the exception.
            spikesDetected = 0;

            try
            {
                mode.Band = bandId;
                mode.Mode = URC_DAA_Command_t.DaaCommandEnum.URC_DAA_MODE_ACTIVE;

                if (SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_SET_DAA_MODE, mode, ref response) == WUSBErrorCode.Success)
                {
                    // These 250 ms between enabling and disabling are the only measurement window.
                    // The second command reuses response, which replaces whatever the first call
                    // returned.
                    Thread.Sleep(250);

                    mode.Mode = URC_DAA_Command_t.DaaCommandEnum.URC_DAA_MODE_DISABLED;
                    if (SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_SET_DAA_MODE, mode, ref response) == WUSBErrorCode.Success)
                    {
                        Valdano.Utility.Log.Logging.Add("BAND: " + bandId, MessageLevel.All);

                        for (int slot = 0; slot < 128; slot++)
                        {
                            // Slot n reads bytes 2n and 2n+1, so slot 127 reads bytes 254 and 255.
                            // A Data array shorter than 256 bytes makes this throw, and the catch
                            // returns false.
                            UInt16 stuff = BitConverter.ToUInt16(response.Data, slot * 2);
                            Valdano.Utility.Log.Logging.Add(string.Format("{0} : {1}", slot, stuff), MessageLevel.All);
                            spikesDetected = Math.Max(stuff, spikesDetected);
                        }
                        return true;
                    }
                }

                Valdano.Utility.Log.Logging.Add("PerformDetectAndAvoidAnalysis: FAILED", MessageLevel.Fatal);

            }
            catch (Exception except)
            {
                Logging.Add(except);
            }

            return false;
        }


        /// <summary>
        /// Sends one segment as a fixed WriteFlashInformation header followed by the raw bytes. For
        /// example, a 1024-byte segment at offset 4096 gives a buffer of SizeOf+1024 bytes whose
        /// header records Length 1024 and Offset 4096. A null segment throws, and false is returned
        /// after logging.
        /// </summary>
        public bool WriteFirmwareSegment(byte[] firmwareSegBytes, int segmentOffset)
        {

            WriteFlashInformation writeInfo = new WriteFlashInformation();

            byte[] outBuffer = null;
            bool returnCode = false;

            try
            {

                outBuffer = new byte[(int)WriteFlashInformation.SizeOf + firmwareSegBytes.Length];

                // Length is cast to 16 bits, so a segment larger than 65535 bytes records a
                // wrapped length; 70000 bytes would record 4464, while the whole payload is still
                // appended.
                writeInfo.Length = (UInt16)firmwareSegBytes.Length;
                writeInfo.Offset = (UInt32)segmentOffset;

                // The header is marshalled to bytes and placed at offset 0, and the segment goes
                // directly after it at offset SizeOf.
                Buffer.BlockCopy(MarshalHelper.StructureToByteArray(writeInfo), 0, outBuffer, 0, (int)WriteFlashInformation.SizeOf);
                Buffer.BlockCopy(firmwareSegBytes, 0, outBuffer, (int)WriteFlashInformation.SizeOf, firmwareSegBytes.Length);




                if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_WRITE_FLASH_UPDATE, outBuffer) == WUSBErrorCode.Success)
                {
                    returnCode = true;
                }
                else
                {
                    Logging.Add("WriteFirmwareUpdate: Failed.",
                                    MessageLevel.Error);
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }

            return returnCode;
        }

        /// <summary>
        /// Sends the finish-flash IOCTL with no payload. The result reflects only that command's
        /// status.
        /// </summary>
        public bool EndFirmwareUpdate(bool writeSuccess)
        {
            bool succeeded = false;

            try
            {
                Logging.Add("EndFirmwareUpdate",
                                MessageLevel.All);

                if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_FINISH_FLASH_UPDATE, null) == WUSBErrorCode.Success)
                {
                    succeeded = true;
                }
                else
                {
                    Logging.Add("EndFirmwareUpdate: Failed.",
                                    MessageLevel.Error);


                }

            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
            return succeeded;
        }


        /// <summary>
        /// Reads the flash information structure from the driver and logs its chip, boot-select and
        /// version fields. On failure or exception, flashInfo stays a freshly constructed default
        /// and false is returned.
        /// </summary>
        public bool QueryFlashInfo(out QueryFlashInformation flashInfo)
        {
            bool succeeded = false;

            int size = Marshal.SizeOf(typeof(QueryFlashInformation));
            flashInfo = new QueryFlashInformation();

            try
            {
                Logging.Add("QueryFlashInfo",
                                MessageLevel.All);

                if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_GET_FLASH_INFORMATION, ref flashInfo) == WUSBErrorCode.Success)
                {
                    succeeded = true;

                    Logging.Add(String.Format("chip_id            : {0}", flashInfo.chip_id), MessageLevel.All);
                    Logging.Add(String.Format("BootSelect         : {0}", flashInfo.BootSelect), MessageLevel.All);

                    Logging.Add(String.Format("AlVersion.Major    : {0}", flashInfo.AlVersion.Major), MessageLevel.All);
                    Logging.Add(String.Format("AlVersion.Minor    : {0}", flashInfo.AlVersion.Minor), MessageLevel.All);
                    Logging.Add(String.Format("flashInfo.Revision : {0}", flashInfo.AlVersion.Revision), MessageLevel.All);
                    Logging.Add(String.Format("AlVersion.String   : {0}", flashInfo.AlVersion.String), MessageLevel.All);
                }
                else
                {
                    Logging.Add("QueryFlashInfo: Failed.",
                                   MessageLevel.Error);
                }
            }
            catch (Exception e)
            {

                Logging.Add(e);

            }

            return succeeded;
        }


        /// <summary>
        /// Sends the start-flash IOCTL with no payload and reports only whether the driver accepted
        /// it.
        /// </summary>
        public bool BeginFirmwareUpdate()
        {
            bool succeeded = false;
            try
            {
                Logging.Add("BeginFirmwareUpdate",
                                MessageLevel.All);

                if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_START_FLASH_UPDATE, null) == WUSBErrorCode.Success)
                {
                    succeeded = true;
                }
                else
                {
                    Logging.Add("BeginFirmwareUpdate: Failed.",
                                    MessageLevel.Error);

                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }

            return succeeded;
        }


        /// <summary>
        /// The out value is set to Unknown before the query, so it is defined even on failure.
        /// There is no try block here, so a throwing SendCommand propagates to the caller. Mains is
        /// logged but not returned.
        /// </summary>
        public bool QueryRegion(out WiMediaRegionCodes regionCode)
        {
            URC_GetRegionCode_t regionCodeOut = new URC_GetRegionCode_t();

            Logging.Add("URC.QueryRegion: Starting...",
                            MessageLevel.All);

            regionCode = WiMediaRegionCodes.Unknown;

            if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_GET_REGION_CODE, ref regionCodeOut) == WUSBErrorCode.Success)
            {
                Logging.Add("URC.QueryRegion: Completed",
                                MessageLevel.All);

                Logging.Add(String.Format("RegionCode  : {0}", regionCodeOut.RegionCode),
                                MessageLevel.All);
                Logging.Add(String.Format("Mains       : {0}", regionCodeOut.Mains),
                                MessageLevel.All);

                regionCode = regionCodeOut.RegionCode;
                return true;
            }
            else
            {
                Logging.Add("URC.QueryRegion: FAILED",
                                MessageLevel.Fatal);
            }

            return false;
        }

        /// <summary>
        /// Mains is always sent as 0, and only the region code comes from the caller.
        /// </summary>
        public bool SetRegion(WiMediaRegionCodes regionCode)
        {
            URC_SetRegionCode_t regionCodeToSet = new URC_SetRegionCode_t();
            regionCodeToSet.RegionCode = regionCode;
            regionCodeToSet.Mains = 0;

            Logging.Add("URC.SetRegion: Starting...",
                            MessageLevel.All);
            Logging.Add(String.Format("RegionCode  : {0}", regionCode),
                            MessageLevel.All);
            Logging.Add(String.Format("Mains       : {0}", 0),
                            MessageLevel.All);

            if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_SET_REGION_CODE, regionCodeToSet) == WUSBErrorCode.Success)
            {
                Logging.Add("URC.SetRegion: Completed",
                                MessageLevel.All);
                return true;
            }
            else
            {
                Logging.Add("URC.SetRegion: FAILED",
                                MessageLevel.Fatal);
            }

            return false;
        }

        /// <summary>
        /// Shared by SetDeviceAddress and SetMacAddress. Each of them fills only one field and sets
        /// the matching flag in Flags. The device address is logged in hex with at least two
        /// digits.
        /// </summary>
        public bool SetUrcAddress(URC_ADDRESSINFORMATION inVar)
        {
            Logging.Add(String.Format("Waiting to set URC Address Information: MacAddress: {0} - Device Address: 0x{1:X2}", inVar.MacAddress, inVar.DeviceAddress),
                            MessageLevel.All);

            if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_SET_ADDRESS, inVar) == WUSBErrorCode.Success)
            {
                Logging.Add(String.Format("Successfully set URC Address Information: MacAddress: {0} - Device Address: 0x{1:X2}", inVar.MacAddress, inVar.DeviceAddress),
                                 MessageLevel.All);
                return true;
            }
            else
            {
                Logging.Add("Waiting to set URC Address Information... FAILED",
                                MessageLevel.Fatal);
            }

            return false;
        }

        /// <summary>
        /// Only DeviceAddress and its flag are set. MacAddress stays at its default in the
        /// structure sent.
        /// </summary>
        public bool SetDeviceAddress(UInt32 deviceAddress)
        {
            URC_ADDRESSINFORMATION outVar = new URC_ADDRESSINFORMATION();

            outVar.DeviceAddress = deviceAddress;
            outVar.Flags = AddressInfo.DEVICE_ADDRESS;

            return SetUrcAddress(outVar);
        }

        public bool SetMacAddress(MacAddress mymac)
        {
            URC_ADDRESSINFORMATION outVar = new URC_ADDRESSINFORMATION();

            outVar.MacAddress = mymac;
            outVar.Flags = AddressInfo.MAC_ADDRESS;

            return SetUrcAddress(outVar);
        }

        /// <summary>
        /// Passes the DEVICE_ADDRESS flag, converted to UInt32, as the query input. devAddr is
        /// changed only on success; both addresses are logged.
        /// </summary>
        public bool GetDeviceAddress(ref UInt32 devAddr)
        {
            URC_ADDRESSINFORMATION inVar = new URC_ADDRESSINFORMATION();
            Logging.Add("Waiting to retrieve URC Address...",
                            MessageLevel.All);

            if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_QUERY_ADDRESS, Convert.ToUInt32(AddressInfo.DEVICE_ADDRESS), ref inVar) == WUSBErrorCode.Success)
            {
                Logging.Add(String.Format("Mac Address  : {0}", inVar.MacAddress),
                                MessageLevel.All);
                Logging.Add(String.Format("DeviceAddress: {0}", inVar.DeviceAddress),
                                MessageLevel.All);

                devAddr = inVar.DeviceAddress;

                return true;
            }
            else
            {
                Logging.Add("Waiting to retrieve URC Address... FAILED",
                                MessageLevel.Fatal);
            }

            return false;
        }

        /// <summary>
        /// Uses the FROM_DEVICE flag as the query input, unlike GetDeviceAddress. mac is left
        /// unchanged on failure.
        /// </summary>
        public bool GetMacAddress(ref MacAddress mac)
        {
            URC_ADDRESSINFORMATION inVar = new URC_ADDRESSINFORMATION();

            Logging.Add("Waiting to retrieve URC Address...",
                            MessageLevel.All);

            if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_QUERY_ADDRESS, Convert.ToUInt32(AddressInfo.FROM_DEVICE), ref inVar) == WUSBErrorCode.Success)
            {
                mac = inVar.MacAddress;
                Logging.Add(String.Format("Mac Address  : {0}", inVar.MacAddress),
                                MessageLevel.All);
                Logging.Add(String.Format("DeviceAddress: {0}", inVar.DeviceAddress),
                                MessageLevel.All);
                return true;
            }
            else
            {
                Logging.Add("Waiting to retrieve URC Address... FAILED",
                                MessageLevel.Fatal);
            }

            return false;
        }

        /// <summary>
        /// Converts the channel enum to its number through UltrawidebandHelper and sends a
        /// channel-change command with a countdown fixed at 3. This differs from SetChannel, which
        /// uses a different IOCTL, sends no countdown and does not catch exceptions.
        /// </summary>
        public bool ChangeChannel(UwbPhyChannels channel)
        {
            URC_ChannelChange_t inVar = new URC_ChannelChange_t();

            try
            {
                inVar.Channel = UltrawidebandHelper.GetChannelNumber(channel);
                inVar.CountDown = 0x03;

                Logging.Add(String.Format("ChangeChannel: {0}", channel),
                                MessageLevel.All);

                if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_CHANNEL_CHANGE, inVar) == WUSBErrorCode.Success)
                {
                    Logging.Add("URC Channel Change Completed",
                                    MessageLevel.All);

                    return true;
                }
                else
                {
                    Logging.Add("Waiting to Change URC Channel... FAILED",
                                    MessageLevel.Fatal);
                }

            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
            return false;
        }

        /// <summary>
        /// Sends only the converted channel number. A helper or driver exception propagates because
        /// there is no try block.
        /// </summary>
        public bool SetChannel(UwbPhyChannels channel)
        {
            URC_CHANNELINFORMATION outVar = new URC_CHANNELINFORMATION();

            outVar.Channel = UltrawidebandHelper.GetChannelNumber(channel);

            Logging.Add(String.Format("Waiting to set URC Channel: {0} ...", channel),
                            MessageLevel.All);

            if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_SET_CHANNEL, outVar) == WUSBErrorCode.Success)
            {
                Logging.Add("URC Channel set Completed",
                                MessageLevel.All);

                return true;
            }
            else
            {
                Logging.Add("Waiting to set URC Channel... FAILED",
                                MessageLevel.Fatal);
            }

            return false;
        }

        /// <summary>
        /// Maps the raw channel number back to the enum through GetChannelValue. The raw number is
        /// what gets logged. channel is unchanged on failure.
        /// </summary>
        public bool GetChannel(ref UwbPhyChannels channel)
        {
            URC_CHANNELINFORMATION inVar = new URC_CHANNELINFORMATION();

            Logging.Add("Waiting to get URC Channel...",
                            MessageLevel.All);

            if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_QUERY_CHANNEL, ref inVar) == WUSBErrorCode.Success)
            {
                channel = UltrawidebandHelper.GetChannelValue(inVar.Channel);

                Logging.Add(string.Format("URC Channel: {0}", inVar.Channel),
                                MessageLevel.All);

                return true;
            }
            else
            {
                Logging.Add("Waiting to get URC Channel... FAILED",
                                MessageLevel.Fatal);
            }
            return false;
        }


        public bool SetBeaconMode(BeaconMode bEnabled)
        {
            URC_SETBEACONMODE urcVar = new URC_SETBEACONMODE();

            urcVar.Mode = bEnabled;

            Logging.Add(string.Format("Waiting to set URC BeaconMode: {0}...", bEnabled),
                            MessageLevel.All);

            if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_SET_BEACON_MODE, urcVar) == WUSBErrorCode.Success)
            {
                Logging.Add("Waiting to set URC BeaconMode... Completed",
                                MessageLevel.All);
                return true;
            }
            else
            {
                Logging.Add("Waiting to set URC BeaconMode... FAILED",
                                MessageLevel.Fatal);
            }

            return false;
        }

        /// <summary>
        /// Maps true to BeaconMode.Enabled and false to BeaconMode.Disabled, then uses the enum
        /// overload.
        /// </summary>
        public bool SetBeaconMode(bool bEnabled)
        {
            return SetBeaconMode((bEnabled ? BeaconMode.Enabled : BeaconMode.Disabled));
        }

        /// <summary>
        /// Uses the same IOCTL and structure as GetBeaconState but returns the Mode field. Reading
        /// both mode and state therefore takes two driver round trips.
        /// </summary>
        public bool GetBeaconMode(ref BeaconMode beaconMode)
        {
            URC_QUERYBEACONMODE queryBmVar = new URC_QUERYBEACONMODE();

            Logging.Add("Waiting to get URC BeaconMode...",
                            MessageLevel.All);

            if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_QUERY_BEACON_MODE, ref queryBmVar) == WUSBErrorCode.Success)
            {
                beaconMode = queryBmVar.Mode;
                Logging.Add(string.Format("URC BeaconMode: {0}... Completed", queryBmVar.Mode),
                                MessageLevel.All);
                return true;

            }
            else
            {
                Logging.Add("Waiting to get URC BeaconMode... FAILED",
                                MessageLevel.Fatal);
            }

            return false;
        }

        /// <summary>
        /// Returns the State field of the beacon query. beaconState is unchanged on failure.
        /// </summary>
        public bool GetBeaconState(ref BeaconState beaconState)
        {
            URC_QUERYBEACONMODE queryBmVar = new URC_QUERYBEACONMODE();

            Logging.Add("Waiting to get URC BeaconState...",
                            MessageLevel.All);


            if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_QUERY_BEACON_MODE, ref queryBmVar) == WUSBErrorCode.Success)
            {
                beaconState = queryBmVar.State;
                Logging.Add(string.Format("URC BeaconState: {0}", queryBmVar.State),
                                MessageLevel.All);

                return true;
            }
            else
            {
                Logging.Add("Waiting to get URC BeaconState... FAILED",
                                MessageLevel.Fatal);
            }

            return false;
        }


        /// <summary>
        /// Checks IsOpen before sending. A closed device logs a fatal message and returns false
        /// without contacting the driver.
        /// </summary>
        public bool SetUrcNotificationFilter(bool bEnableMask, URC_SetNotificationMask_t.UrcNotificationMask mask)
        {
            URC_SetNotificationMask_t notificationMask = new URC_SetNotificationMask_t();

            notificationMask.MaskEnabled = bEnableMask;
            notificationMask.NotificationMask = mask;

            if (IsOpen == true)
            {
                Logging.Add("SetUrcNotificationFilter: Starting...",
                                MessageLevel.All);

                if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_SET_NOTIFICATION_MASK, notificationMask) == WUSBErrorCode.Success)
                {
                    Logging.Add("SetUrcNotificationFilter: Completed",
                                    MessageLevel.All);
                    return true;
                }
                else
                {
                    Logging.Add("SetUrcNotificationFilter: FAILED",
                                    MessageLevel.Fatal);
                }
            }
            else
            {
                Logging.Add("SetUrcNotificationFilter: Driver not open!",
                                MessageLevel.Fatal);
            }

            return false;
        }



        /// <summary>
        /// Only the enable flag comes from the caller. The specifier is fixed at 0x113, the
        /// attributes at 0, and address filtering is not ignored. Like the notification filter,
        /// nothing is sent if the device is closed.
        /// </summary>
        public bool SetUrcASIEFilter(bool bEnableMask)
        {
            URC_SetASIENotificationMask notificationMask = new URC_SetASIENotificationMask();

            notificationMask.FilterEnabled = bEnableMask;
            notificationMask.IgnoreAddress = false;
            notificationMask.ASIESpecifier = 0x113;
            notificationMask.FilterAttributes = 0x0;


            if (IsOpen == true)
            {
                Logging.Add("SetUrcASIEFilter: Starting...",
                                MessageLevel.All);

                if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_SET_ASIE_NOTIFICATION_MASK, notificationMask) == WUSBErrorCode.Success)
                {
                    Logging.Add("SetUrcASIEFilter: Completed",
                                    MessageLevel.All);
                    return true;
                }
                else
                {
                    Logging.Add("SetUrcASIEFilter: FAILED",
                                    MessageLevel.Fatal);
                }
            }
            else
            {
                Logging.Add("SetUrcASIEFilter: Driver not open!",
                                MessageLevel.Fatal);
            }

            return false;
        }



        /// <summary>
        /// Tries up to five times and sleeps 500 ms after each failed send, including the last.
        /// Five failures therefore cost 2500 ms of sleep plus the send times. If the device is
        /// found closed, it stops at once without sleeping and returns false.
        /// </summary>
        public bool SetScanState(UwbPhyChannels channel, ScanningState state)
        {
            URC_SCANSTATE scanState = new URC_SCANSTATE();

            scanState.ScanState = state;
            scanState.Channel = UltrawidebandHelper.GetChannelNumber(channel);

            // Set scan state until we succeed:
            for (int i = 0; i < 5; i++)
            {
                Logging.Add(string.Format("Waiting to set URC ScanState: {0}:{1}...", channel, state),
                                MessageLevel.All);

                if (IsOpen == true)
                {
                    if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_SET_SCAN_STATE, scanState) == WUSBErrorCode.Success)
                    {
                        Logging.Add("Waiting to set URC ScanState... Completed",
                                        MessageLevel.All);
                        return true;
                    }
                    else
                    {
                        Logging.Add("Waiting to set URC ScanState... FAILED",
                                        MessageLevel.Fatal);
                    }
                }
                else
                {
                    Logging.Add("SetScanState: Driver not open!",
                                    MessageLevel.Fatal);
                    break;
                }
                Thread.Sleep(500);
            }

            return false;
        }

        /// <summary>
        /// Only the ScanState field goes back to the caller. The channel in the reply is ignored.
        /// </summary>
        public bool GetScanState(ref ScanningState scanState)
        {
            URC_SCANSTATE scanStateOut = new URC_SCANSTATE();

            Logging.Add("Waiting to get URC Scan State...",
                            MessageLevel.All);

            if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_QUERY_SCAN_STATE, ref scanStateOut) == WUSBErrorCode.Success)
            {
                scanState = scanStateOut.ScanState;

                Logging.Add(string.Format("URC ScanState: {0}", scanStateOut.ScanState),
                                MessageLevel.All);
                return true;
            }
            else
            {
                Logging.Add("Waiting to get URC ScanState... FAILED",
                                MessageLevel.Fatal);
            }

            return false;
        }


        /// <summary>
        /// Sends a firmware-version query for the given instance and waits up to 5000 ms for the
        /// event that OnMonitorEvent signals. On success it copies the stored payload into
        /// firmwareResult. On timeout, send failure or exception it returns false and leaves
        /// firmwareResult unchanged.
        /// </summary>
        public bool QueryFirmwareInformation(QueryFirmwareInstanceId firmwareType, ref URC_EventFirmwareVersion_t firmwareResult)
        {
            URC_QueryFirmwareVersion_t QueryFirmware = new URC_QueryFirmwareVersion_t();
            bool succeeded = false;
            AccurateTimer firmwareTimer = new AccurateTimer();

            try
            {

                Logging.Add("Waiting to get Query firmware information...",
                                MessageLevel.All);

                QueryFirmware.Instance = firmwareType;

                // Reset before the send, so an event left from an earlier query cannot be taken as
                // this reply.
                _firmwareMsgRecievedEvent.Reset();

                if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_QUERY_FIRMWARE_VERSION, QueryFirmware) == WUSBErrorCode.Success)
                {

                    Logging.Add("Waiting to Query firmware information. Completed",
                                    MessageLevel.All);

                    Logging.Add("Waiting for firmware event from driver...",
                                    MessageLevel.All);


                    firmwareTimer.StartTimer();
                    while (!firmwareTimer.HasTimerElapsed(5000))
                    {
                        // The wait runs in 10 ms slices so that AccurateTimer decides the timeout.
                        // That is about 500 slices at most.
                        if (_firmwareMsgRecievedEvent.WaitOne(10, false))
                        {
                            firmwareResult = _firmwareInstanceReq;
                            succeeded = true;
                            break;
                        }
                    }

                    if (!succeeded)
                    {
                        Logging.Add("Timed out while waiting on firmware event from driver.",
                                    MessageLevel.Error);
                    }
                    else
                    {
                        Logging.Add("Firmware event was receieved.",
                                    MessageLevel.All);
                    }


                }
                else
                {
                    Logging.Add("Waiting to Query firmware information... FAILED",
                                   MessageLevel.Fatal);
                }


            }
            catch (Exception e)
            {

                Logging.Add(e);

            }

            return succeeded;
        }


        /// <summary>
        /// outVar is passed by ref, so the caller's structure goes to the driver and is overwritten
        /// on success. Its device, bus, ID, version and capability fields are all logged.
        /// </summary>
        public bool GetInformation(ref URC_INFORMATION outVar)
        {
            Logging.Add("Waiting to get URC QueryInformation...",
                            MessageLevel.All);

            if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_QUERY_URC_INFORMATION, ref outVar) == WUSBErrorCode.Success)
            {

                Logging.Add("Waiting to get URC QueryInformation... Completed",
                                MessageLevel.All);

                Logging.Add(string.Format("URC Device Type   : {0}", outVar.DeviceType),
                                MessageLevel.All);
                Logging.Add(string.Format("URC  BUS Type     : {0}", outVar.BusType),
                                MessageLevel.All);
                Logging.Add(string.Format("URC VendorID      : {0}", outVar.VendorID),
                                MessageLevel.All);
                Logging.Add(string.Format("URC DeviceID      : {0}", outVar.DeviceID),
                                MessageLevel.All);
                Logging.Add(string.Format("URC Major Version : {0}", outVar.MajorVersion),
                                MessageLevel.All);
                Logging.Add(string.Format("URC Minor Version : {0}", outVar.MinorVersion),
                                MessageLevel.All);
                Logging.Add(string.Format("URC MAC Caps      : {0}", outVar.MACCapabilities),
                                MessageLevel.All);
                Logging.Add(string.Format("URC PHY Caps      : {0}", outVar.PHYCapabilities),
                                MessageLevel.All);
                return true;
            }
            else
            {
                Logging.Add("Waiting to get URC QueryInformation... FAILED",
                                MessageLevel.Fatal);
            }
            return false;
        }


        /// <summary>
        /// Same retry pattern as SetScanState: five attempts, 500 ms apart, stopping early when the
        /// device is closed. Failed attempts are logged at All level here, not as fatal.
        /// </summary>
        public bool SetRadioMode(RadioMode mode)
        {
            URC_RADIOMODE urcVar = new URC_RADIOMODE();
            urcVar.Mode = mode;

            // Set radio mode until we succeed
            for (int i = 0; i < 5; i++)
            {
                Logging.Add(string.Format("Waiting to set URC RadioMode: {0}...", mode),
                                MessageLevel.All);

                if (IsOpen == true)
                {
                    if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_SET_RADIO_MODE, urcVar) == WUSBErrorCode.Success)
                    {
                        Logging.Add("Waiting to set URC RadioMode... Completed",
                                        MessageLevel.All);
                        return true;
                    }
                    else
                    {
                        Logging.Add("Waiting to set URC RadioMode... Failed.. Trying again",
                                        MessageLevel.All);
                    }
                }
                else
                {
                    Logging.Add("SetRadioMode: Device is not open!",
                                    MessageLevel.Error);
                    break;
                }
                Thread.Sleep(500);
            }

            return false;
        }

        /// <summary>
        /// radioMode is written only when the query succeeds.
        /// </summary>
        public bool GetRadioMode(ref RadioMode radioMode)
        {
            URC_RADIOMODE getRadioMode = new URC_RADIOMODE();

            Logging.Add("Waiting to get URC RadioMode...",
                            MessageLevel.All);

            if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_QUERY_RADIO_MODE, ref getRadioMode) == WUSBErrorCode.Success)
            {
                radioMode = getRadioMode.Mode;

                Logging.Add(string.Format("URC RadioMode: {0}", getRadioMode.Mode),
                                MessageLevel.All);
                return true;
            }
            else
            {
                Logging.Add("Waiting to get URC RadioMode... FAILED",
                                MessageLevel.Fatal);
            }
            return false;
        }

        /// <summary>
        /// Sends the PAL identifier and the MAS limit together in one structure, after logging
        /// both.
        /// </summary>
        public bool SetBandwithParameters(uint PalId, uint MaxMas)
        {
            URC_SETBANDWIDTHPARAMETERS urcVar = new URC_SETBANDWIDTHPARAMETERS();

            urcVar.PALIdentifier = PalId;
            urcVar.MaximumNumberMAS = MaxMas;

            Logging.Add("Waiting to set URC Bandwidth Parameters...",
                            MessageLevel.All);

            Logging.Add(string.Format("PALIdentifier   : {0}", PalId),
                            MessageLevel.All);
            Logging.Add(string.Format("MaximumNumberMAS: {0}", MaxMas),
                            MessageLevel.All);

            if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_SET_BANDWIDTH_PARAMETERS, urcVar) == WUSBErrorCode.Success)
            {

                Logging.Add("Waiting to set URC Bandwidth Parameters... Completed",
                                MessageLevel.All);
                return true;
            }
            else
            {
                Logging.Add("Waiting to set URC Bandwidth Parameters... FAILED",
                                MessageLevel.Fatal);
            }
            return false;
        }

        /// <summary>
        /// PalId is sent as the input and the driver fills outVar. There is no try block, so
        /// exceptions propagate.
        /// </summary>
        public bool GetBandwidthParameters(uint PalId, ref URC_QUERYBANDWIDTHPARAMETERS outVar)
        {
            Logging.Add("Waiting to get URC Bandwidth Parameters...",
                            MessageLevel.All);

            if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_QUERY_BANDWIDTH_PARAMETERS, PalId, ref outVar) == WUSBErrorCode.Success)
            {

                Logging.Add("Waiting to get URC Bandwidth Parameters... Completed",
                                MessageLevel.All);
                return true;
            }
            else
            {
                Logging.Add("Waiting to get URC Bandwidth Parameters... FAILED",
                                MessageLevel.Fatal);
            }
            return false;
        }

        /// <summary>
        /// Always returns a list and never null. It is empty when the device is closed, the query
        /// fails or an exception occurs before the first copy. The first NumberPALs entries of the
        /// returned identifier array are copied in order. If that count exceeds the array, the
        /// exception is logged and the list keeps the entries copied so far.
        /// </summary>
        public List<uint> GetPalIdentifiers()
        {
            WUSBErrorCode returnCode = WUSBErrorCode.NotOpen;
            List<uint> identifiers = new List<uint>();

            URC_QUERYREGISTEREDPALS outVar = new URC_QUERYREGISTEREDPALS();

            Logging.Add("Waiting to get Number of Pals...",
                            MessageLevel.All);

            try
            {
                if (IsOpen == true)
                {
                    returnCode = base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_QUERY_REGISTERED_PALS, ref outVar);

                    if (returnCode == WUSBErrorCode.Success)
                    {

                        Logging.Add("Waiting to get Number of Pals... Completed",
                                        MessageLevel.All);
                        Logging.Add(string.Format("Pal registration count: {0}", outVar.NumberPALs),
                                        MessageLevel.All);

                        for (int PALIndex = 0; PALIndex < outVar.NumberPALs; PALIndex++)
                        {
                            Logging.Add(string.Format("Registered PalId: {0}", outVar.PALIdentifierList[PALIndex]),
                                            MessageLevel.All);

                            identifiers.Add(outVar.PALIdentifierList[PALIndex]);
                        }

                    }
                    else
                    {
                        Logging.Add("Waiting to get Number of Pals... FAILED",
                                        MessageLevel.Error);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }

            return identifiers;
        }

        /// <summary>
        /// Initalize is called first, so the caller's structure is reset even when the query then
        /// fails.
        /// </summary>
        public bool QueryPalInformation(uint PalId, ref URC_PALINFORMATION palInfo)
        {
            palInfo.Initalize();

            Logging.Add("Waiting to get URC Pal Information...",
                            MessageLevel.All);

            if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_QUERY_PAL_INFORMATION, PalId, ref palInfo) == WUSBErrorCode.Success)
            {
                Logging.Add("Waiting to get URC Pal Information... Completed",
                                MessageLevel.All);
                return true;
            }
            else
            {
                Logging.Add("Waiting to get URC Pal Information... FAILED",
                                 MessageLevel.Fatal);
            }
            return false;
        }


        /// <summary>
        /// Sends a single zero byte as the payload of the detach IOCTL.
        /// </summary>
        public bool DetachDFU()
        {
            byte[] buffer = new byte[1];

            Logging.Add(string.Format("Waiting to IOCTL_URC_DFU_DETACH..."),
                            MessageLevel.All);

            if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_DFU_DETACH, buffer) == WUSBErrorCode.Success)
            {
                Logging.Add("Waiting to IOCTL_URC_DFU_DETACH ... Completed",
                                MessageLevel.All);

                return true;
            }
            else
            {
                Logging.Add("Waiting to IOCTL_URC_DFU_DETACH ... FAILED",
                                MessageLevel.Fatal);
            }

            return false;
        }

        /// <summary>
        /// The power byte is passed straight to the driver as the payload, with no range check
        /// here.
        /// </summary>
        public bool SetPower(byte level)
        {
            Logging.Add(string.Format("Waiting to set Power Level..."),
                            MessageLevel.All);
            if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_SET_TX_POWER, level) == WUSBErrorCode.Success)
            {
                Logging.Add("Waiting to set Power Level ... Completed",
                                MessageLevel.All);

                return true;
            }
            else
            {
                Logging.Add("Waiting to set Power Level ... FAILED",
                                MessageLevel.Fatal);
            }

            return false;
        }

        /// <summary>
        /// versionInfo goes to the driver by ref and is filled on success. Only the outcome is
        /// logged, not the contents.
        /// </summary>
        public bool QueryFirmwareVersion(ref URC_FIRMWARE_REVISION_INFO versionInfo)
        {
            Logging.Add("Waiting to get URC Firmware Version Information...",
                            MessageLevel.All);

            if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_GET_FIRMWARE_REVISION, ref versionInfo) == WUSBErrorCode.Success)
            {
                Logging.Add("Waiting to get URC Firmware Version Information... Completed",
                                MessageLevel.All);

                return true;
            }
            else
            {
                Logging.Add("Waiting to get URC Firmware Version Information... FAILED",
                                MessageLevel.Fatal);
            }
            return false;
        }

        /// <summary>
        /// Reads the scan packet counters and reports bad frames as total minus good. For example,
        /// 1000 total and 950 good gives 50 bad. On failure or exception it logs FAILED and leaves
        /// both outputs unchanged.
        /// </summary>
        public bool QueryFramesRecieved(ref uint goodFramesRx, ref uint badFramesRx)
        {
            URC_ScanPacketEvents_t scanEvent = new URC_ScanPacketEvents_t();

            try
            {
                Logging.Add("UltrawidebandRadioController.QueryFramesRecieved: Starting...",
                                MessageLevel.All);

                if (base.SendCommand(UltrawidebandRadioControllerIoctls.IOCTL_URC_QUERY_SCAN_PACKET_EVENTS, ref scanEvent) == WUSBErrorCode.Success)
                {
                    Logging.Add("UltrawidebandRadioController.QueryFramesRecieved: Success. Waiting on event...",
                                    MessageLevel.All);


                    goodFramesRx = scanEvent.GoodFramesRecieved;
                    // Unsigned subtraction, so if good ever exceeds total the result wraps in the
                    // default unchecked context: 10 total and 12 good would give 4294967294.
                    badFramesRx = (uint)scanEvent.TotalFramesRecieved - (uint)scanEvent.GoodFramesRecieved;
                    return true;
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
            Logging.Add("UltrawidebandRadioController.QueryFramesRecieved: FAILED!",
                            MessageLevel.Error);

            return false;
        }



        #endregion
    }
}
