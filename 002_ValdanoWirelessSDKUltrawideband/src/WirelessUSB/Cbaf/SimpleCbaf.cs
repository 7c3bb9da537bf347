/*
 * Sends device-control commands to one association device, opened from an adapter's path, to run a
 * cable association exchange and record what the device reports. Open opens the handle and checks
 * whether the device supports the extended command set, whose commands carry an association index.
 * That check decides which command variant every later call sends. StartAssociation reads each
 * association's requests, answers host-information requests, and reads device information into
 * _deviceInfoList, keyed by association index. After that, SendAssociationSuccess or
 * SendAssociationFailure answers every recorded entry, and the parent-device overload also sets
 * up, authenticates and links the remote radio.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using Valdano.Utility;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.Core;

namespace Valdano.Wireless.SDK.Ultrawideband.WirelessUSB.Cbaf {


    /// <summary>
    /// Defines the ioctl interface to a single CBAF device.
    /// </summary>
    internal sealed class SimpleCbaf : SimpleHardware {

        /// <summary>
        /// These are single-association command codes. Each has an _EX counterpart below that
        /// carries an association index, and the _EX code is sent instead whenever
        /// _supportsExtendedIoctlSet is true.
        /// </summary>
        private static readonly int IOCTL_GET_ASSOCIATION_INFORMATION = 0x222414;

        private static readonly int IOCTL_SET_ASSOCIATION_RESPONSE = 0x222418;

        private static readonly int IOCTL_GET_ASSOCIATION_REQUEST = 0x22241C;

        private static readonly int IOCTL_SET_ASSOCIATION_SUCCESS = 0x222420;

        private static readonly int IOCTL_SET_ASSOCIATION_FAILURE = 0x222424;

        /// <summary>
        /// Built with the Windows CTL_CODE layout from device type, function number, buffered
        /// transfer method and any-access rights, unlike the other codes, which are given as
        /// literal values.
        /// </summary>
        private static readonly int IOCTL_CBAF_DFU_DETACH = Kernel32.CTL_CODE(Kernel32.FILE_DEVICE_UNKNOWN,
                                                                              0x90A,
                                                                              Kernel32.METHOD_BUFFERED,
                                                                              Kernel32.FILE_ANY_ACCESS);

        /// <summary>
        /// Gets the association information selected by the Index parameter.
        /// </summary>
        private static readonly int IOCTL_GET_ASSOCIATION_INFORMATION_EX = 0x222454;

        /// <summary>
        /// Allows Index parameter for the selection of the host information.
        /// </summary>
        private static readonly int IOCTL_SET_ASSOCIATION_RESPONSE_EX = 0x222458;

        /// <summary>
        /// Allows Index parameter for the selection of the association request.
        /// </summary>
        private static readonly int IOCTL_GET_ASSOCIATION_REQUEST_EX = 0x22245C;

        /// <summary>
        /// Allows Index parameter for the selection of the association success.
        /// </summary>
        private static readonly int IOCTL_SET_ASSOCIATION_SUCCESS_EX = 0x222460;

        /// <summary>
        /// Allows Index parameter for the selection of the association failure.
        /// </summary>
        private static readonly int IOCTL_SET_ASSOCIATION_FAILURE_EX = 0x222464;

        /// <summary>
        /// Output buffer receives the number of associations.
        /// </summary>
        private static readonly int IOCTL_GET_NUMBER_OF_ASSOCIATIONS = 0x22246C;

        /// <summary>
        /// StartAssociation compares each association's request count with this value only to log a
        /// warning; every request in the reported count is still processed.
        /// </summary>
        private const int ExpectedNumberOfAssociationRequests = 2;

        /// <summary>
        /// Set by a successful StartAssociation and cleared by a fresh Open. The single-entry
        /// SendAssociationSuccess refuses to send while it is false.
        /// </summary>
        private bool _associationStarted;
        /// <summary>
        /// Adapter whose device path is opened; set by the public constructor and nulled on
        /// dispose.
        /// </summary>
        private Adapter _cbafAdapter;
        /// <summary>
        /// Device information read by GetAssociationRequest, keyed by association index (the
        /// association's position, not the request's position). It is cleared at the start of each
        /// StartAssociation and set to null on dispose, which is why members test it for null.
        /// </summary>
        private Dictionary<ushort, CbafDeviceAssociationInfo> _deviceInfoList = new Dictionary<ushort, CbafDeviceAssociationInfo>();
        private WirelessUsbRemoteRadioServer _remoteDevice;
        /// <summary>
        /// True only once IOCTL_GET_NUMBER_OF_ASSOCIATIONS has succeeded after an open; it selects
        /// the _EX command variants throughout.
        /// </summary>
        private bool _supportsExtendedIoctlSet;
        /// <summary>
        /// Association count reported by that query. The extended path of GetAssociationInformation
        /// asks for indexes 0 up to this count minus one.
        /// </summary>
        private int _numberOfAssociations = 0;
        private bool _alreadyDisposed = false;
        #region SimpleCbaf
        /// <summary>
        /// Private SimpleCbaf constructor to prevent call when need for an instance
        /// </summary>
        private SimpleCbaf() {
        }


        /// <summary>
        /// Only records the adapter and its device path; nothing is sent to the device until Open
        /// succeeds.
        /// </summary>
        public SimpleCbaf(Adapter adapter) {
            _cbafAdapter = adapter;
            SetDevicePath(_cbafAdapter.AdapterDevicePath);
        }

        #endregion

        public WirelessUsbRemoteRadioServer RemoteDevice {
            get { return _remoteDevice; }
            // Assigning the same device twice does nothing. A new device is linked and marked
            // Associated before the old one is unlinked. The old device drops to NotConnected only
            // if it is still Associated.
            set {
                if (_remoteDevice != value) {
                    if (value != null) {
                        value.CbafDevice = this;
                        value.SetConnectionState(WirelessProtocolConnectionState.Associated);
                    }

                    if (_remoteDevice != null) {
                        _remoteDevice.CbafDevice = null;
                        if (_remoteDevice.ConnectionState == WirelessProtocolConnectionState.Associated) {
                            _remoteDevice.SetConnectionState(WirelessProtocolConnectionState.NotConnected);
                        }
                    }

                    _remoteDevice = value;
                }
            }
        }

        public Adapter CbafAdapter {
            get { return _cbafAdapter; }
        }

        public bool AssociationCompleted {
            get {
                // Starts true, so a null or empty list counts as completed. A single entry with
                // AssociationCompleted false makes the result false.
                bool retVal = true;
                if (_deviceInfoList != null) {
                    foreach (CbafDeviceAssociationInfo info in _deviceInfoList.Values) {
                        if (!info.AssociationCompleted) {
                            retVal = false;
                            break;
                        }
                    }
                }

                return retVal;
            }
        }

        public List<CbafDeviceAssociationInfo> DeviceInfoList {
            get {
                // Returns a new list copied from the dictionary values, so adding or removing
                // items in the result does not change the stored entries. The list is empty once
                // the dictionary has been disposed.
                List<CbafDeviceAssociationInfo> retVal = new List<CbafDeviceAssociationInfo>();
                if (_deviceInfoList != null) {
                    retVal = new List<CbafDeviceAssociationInfo>(_deviceInfoList.Values);
                }

                return retVal;
            }
        }

        public bool AssociationStarted {
            get { return _associationStarted; }
        }

        public string DeviceFriendlyName {
            get {
                // Reads only the first value in dictionary enumeration order, and gives an empty
                // string when there are no entries.
                string retVal = String.Empty;
                if (_deviceInfoList != null && _deviceInfoList.Count > 0) {
                    foreach (CbafDeviceAssociationInfo info in _deviceInfoList.Values) {
                        retVal = info.DeviceFriendlyName;
                        break;
                    }
                }

                return retVal;
            }
            // Writes the same name to every entry, which is how StartAssociation applies the
            // unique name to all associations at once.
            set {
                if (_deviceInfoList != null) {
                    foreach (CbafDeviceAssociationInfo info in _deviceInfoList.Values) {
                        info.DeviceFriendlyName = value;
                    }
                }
            }
        }

        /// <summary>
        /// Disposes and drops every entry, then clears the adapter and unlinks the remote device.
        /// Base disposal runs on every call, whether or not isDisposing is set.
        /// </summary>
        protected override void Dispose(bool isDisposing) {
            if (!_alreadyDisposed) {
                if (isDisposing) {
                    if (_deviceInfoList != null) {
                        foreach (CbafDeviceAssociationInfo info in _deviceInfoList.Values) {
                            info.Dispose();
                        }

                        _deviceInfoList.Clear();
                        _deviceInfoList = null;
                    }

                    _cbafAdapter = null;
                    // Goes through the property setter rather than the field, so the unlinking and
                    // state change in the setter run.
                    RemoteDevice = null;
                }
            }

            base.Dispose(isDisposing);
        }

        /// <summary>
        /// Supplies the event-arguments type the base class uses for monitor events from this
        /// device.
        /// </summary>
        protected override MonitorEventArgs CreateMonitorEventArgs() {
            return new SimpleCbafEventArgs();
        }

        #region Public APIs
        /// <summary>
        /// Sends the detach command with a fixed 32-bit value, and only while the handle is open; a
        /// zero result from SendCommand means success. Any exception is logged and swallowed, so
        /// callers get no failure signal.
        /// </summary>
        public void ForceDFUDetach() {
            try {
                Logging.Add("SimpleCbaf.ForceDFUDetach: IOCTL_CBAF_DFU_DETACH Starting...", MessageLevel.Debug);
                if (IsOpen) {
                    int dataBuffer = 0x0F00FF00;
                    if (SendCommand(IOCTL_CBAF_DFU_DETACH, dataBuffer) == 0) {
                        Logging.Add("SimpleCbaf.ForceDFUDetach: Detach Success.", MessageLevel.Debug);
                    }
                    else {
                        Logging.Add("SimpleCbaf.ForceDFUDetach: Detach FAILED!", MessageLevel.Alert);
                    }
                } else {
                    Logging.Add("SimpleCbaf.ForceDFUDetach: Device is not open", MessageLevel.Alert);
                }
            } catch (Exception e) {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Returns true only when this call opened the handle; an already open device, or a failed
        /// open, returns false.
        /// </summary>
        public bool Open() {
            // Check if CBAF device already exists
            if (!IsOpen) {
                Open(0, false);
                if (IsOpen) {
                    // Reset on every fresh open, so StartAssociation must succeed again before the
                    // single-entry SendAssociationSuccess will send. The command-set check that
                    // follows must come after the open, because it is itself a command sent on the
                    // handle.
                    _associationStarted = false;

                    // cbaf_battery: Determine if certain functionality is supported
                    DetermineIfCbafSupportsExtendedIoctlSet();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        ///  use IOCTL_GET_NUMBER_OF_ASSOCIATIONS
        /// </summary>
        private void DetermineIfCbafSupportsExtendedIoctlSet() {
            // The count command doubles as the capability check. If it fails, the flag and the
            // count keep their current values. For example, a reply with Count 2 sets the flag and
            // makes GetAssociationInformation query indexes 0 and 1.
            CBAF_GET_NUMBER_OF_ASSOCIATIONS buffer = new CBAF_GET_NUMBER_OF_ASSOCIATIONS();
            Logging.Add("Waiting to send IOCTL_GET_NUMBER_OF_ASSOCIATIONS...", MessageLevel.Debug);
            if (SendCommand(IOCTL_GET_NUMBER_OF_ASSOCIATIONS, ref buffer ) != 0) {
                Logging.Add("IOCTL_GET_NUMBER_OF_ASSOCIATIONS: Failed", MessageLevel.Alert);
                return;
            }

            Logging.Add("Waiting to send IOCTL_GET_NUMBER_OF_ASSOCIATIONS completed.", MessageLevel.Debug);
            _supportsExtendedIoctlSet = true;
            _numberOfAssociations = buffer.Count;
            Logging.Add(String.Format("Cbaf device contains {0} associations.", _numberOfAssociations), MessageLevel.Debug);
        }

        /// <summary>
        /// Clears the recorded entries, reads the association information, then walks each
        /// association's requests in array order. The first non-Success result stops all further
        /// work and is returned. Only full success marks the association as started.
        /// </summary>
        public AssociationError StartAssociation() {
            List<CBAF_ASSOCIATION_INFORMATION> associationInfoList = new List<CBAF_ASSOCIATION_INFORMATION>();
            AssociationError retVal = AssociationError.Unknown;
            // Counts associations, not requests, so every request of the second association uses
            // index 1.
            ushort index = 0;
            // Cleared even if the read below fails, so a failed start leaves no entries from an
            // earlier attempt.
            _deviceInfoList.Clear();
            retVal = GetAssociationInformation(ref associationInfoList);
            if (retVal == AssociationError.Success) {
                foreach (CBAF_ASSOCIATION_INFORMATION e in associationInfoList) {
                    if (e.NumAssociationRequests != ExpectedNumberOfAssociationRequests) {
                        Logging.Add(String.Format("Unusual number of CBAF Association Requests: {0}", e.NumAssociationRequests), MessageLevel.Warning);
                    }

                    for (int i = 0; i < e.NumAssociationRequests; i++) {
                        WUSB_CBAF_AssociationRequest_t associationRequest = e.RequestArray[i];
                        if (associationRequest.IsRequestValid) {

                            // A host-information request is answered by sending this host's
                            // identity. A WUSB association request reads the device's information
                            // and adds an entry under the current index. Other subtypes are only
                            // logged and leave retVal unchanged.
                            switch (associationRequest.AssociationSubTypeID) {
                                case AssociationSubTypeId.WUSB_ASSOCIATION_ATTRIBUTE_ASSOCIATION_SUB_TYPE_ID_RETRIEVE_HOST_INFO:
                                    retVal = SendHostInfo(index);
                                    break;

                                case AssociationSubTypeId.WUSB_ASSOCIATION_ATTRIBUTE_ASSOCIATION_SUB_TYPE_ID_ASSOCIATE_WUSB:
                                    // The friendly-name length is the size the request reports
                                    // beyond the fixed device-information part. For example, a
                                    // reported size 20 bytes larger than MinimumSize gives a name
                                    // length of 20.
                                    int friendlyNameLength = (int)(associationRequest.AssociationTypeInfoSize - CBAF_DEVICE_INFORMATION.MinimumSize);
                                    retVal = GetAssociationRequest(index, friendlyNameLength);
                                    break;

                                default:
                                    Logging.Add(String.Format("SimpleCbaf.StartAssociation: Unhandled CBAF Association Subtype: {0}", associationRequest.AssociationSubTypeID.ToString()), MessageLevel.Warning);
                                    break;
                            }
                        } else {
                            Logging.Add("SimpleCbaf.StartAssociation: WUSB_CBAF_AssociationRequest_t does not appear to be valid", MessageLevel.Alert);
                            // An invalid request counts as a command failure, just like a failed
                            // command.
                            retVal = AssociationError.CommandFailed;
                        }

                        // Any non-Success result, including an invalid request, ends this
                        // association's requests and, below, the associations after it.
                        if (retVal != AssociationError.Success) {
                            break;
                        }
                    }

                    index++;
                    if (retVal != AssociationError.Success) {
                        break;
                    }
                }

                if (retVal == AssociationError.Success) {
                    // The current name, taken from the first entry, is made unique by the manager
                    // together with the CDID of the entry at key 0. The result is then written to
                    // every entry through the DeviceFriendlyName setter.
                    DeviceFriendlyName = UltrawidebandSDK.Manager.EnsureUniqueDeviceName(DeviceFriendlyName, _deviceInfoList[0].Cdid);
                    _associationStarted = true;
                }
            } else {
                Logging.Add(String.Format("SimpleCbaf.StartAssociation: Failed to Get Cbaf Association Information: {0}", retVal), MessageLevel.Warning);
            }

            return retVal;
        }

        /// <summary>
        /// Builds one failure record from failureResult and sends it for every recorded entry,
        /// marking an entry completed when its command succeeds. Each entry's result overwrites
        /// retVal, so the return reflects only the last entry. With no entries, nothing is sent and
        /// Success is returned.
        /// </summary>
        public AssociationError SendAssociationFailure(AssociationStatusResult failureResult) {
            AssociationError retVal = AssociationError.Success;

            CBAF_CC_DATA_FORMAT_FAILURE associationFailureResponse = new CBAF_CC_DATA_FORMAT_FAILURE(failureResult);
            if (IsOpen) {
                foreach (KeyValuePair<ushort, CbafDeviceAssociationInfo> info in _deviceInfoList) {
                    // The extended form wraps the failure record with the entry's association
                    // index; the single form sends the bare record.
                    if (_supportsExtendedIoctlSet) {
                        CBAF_SET_ASSOCIATION_FAILURE associationFailure = new CBAF_SET_ASSOCIATION_FAILURE();
                        associationFailure.Index = info.Key;
                        associationFailure.Data = associationFailureResponse;

                        if (SendCommand(IOCTL_SET_ASSOCIATION_FAILURE_EX, associationFailure) != 0) {
                            Logging.Add("IOCTL_SET_ASSOCIATION_FAILURE_EX: Failed", MessageLevel.Alert);
                            retVal = AssociationError.CommandFailed;
                        } else {
                            Logging.Add("Waiting to send IOCTL_SET_ASSOCIATION_FAILURE_EX completed.", MessageLevel.Debug);
                            retVal = AssociationError.Success;
                        }
                    } else {
                        Logging.Add("Waiting to send IOCTL_SET_ASSOCIATION_FAILURE...", MessageLevel.Debug);
                        if (SendCommand(IOCTL_SET_ASSOCIATION_FAILURE, associationFailureResponse) != 0) {
                            Logging.Add("IOCTL_SET_ASSOCIATION_FAILURE: Failed", MessageLevel.Alert);
                            retVal = AssociationError.CommandFailed;
                        } else {
                            Logging.Add("Waiting to send IOCTL_SET_ASSOCIATION_FAILURE completed.", MessageLevel.Debug);
                            retVal = AssociationError.Success;
                        }
                    }

                    if (retVal == AssociationError.Success) {
                        info.Value.AssociationCompleted = true;
                    }
                }
            } else {
                Logging.Add("SimpleCbaf.SendAssociationFailure: Device was not open.", MessageLevel.Alert);
                retVal = AssociationError.DeviceNotOpen;
            }

            return retVal;
        }

        /// <summary>
        /// Looks up an entry's association index by reference equality. It returns 0 when the entry
        /// is absent or the list is null, which is the same value as the first association.
        /// </summary>
        private ushort GetAssociationIndex(CbafDeviceAssociationInfo deviceInfo) {
            ushort retVal = 0;
            if (_deviceInfoList != null) {
                foreach (KeyValuePair<ushort, CbafDeviceAssociationInfo> info in _deviceInfoList) {
                    if (info.Value == deviceInfo) {
                        retVal = info.Key;
                        break;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Needs an open device and a started association. Gives the entry a CDID if it has none,
        /// always generates a new connection key, and sends both with the standard band groups and
        /// the host CHID.
        /// </summary>
        public AssociationError SendAssociationSuccess(CbafDeviceAssociationInfo deviceInfo) {
            AssociationError retval = AssociationError.Unknown;

            CBAF_CC_DATA_FORMAT_SUCCESS associationResponse = new CBAF_CC_DATA_FORMAT_SUCCESS();
            byte[] key = new byte[WusbRadioId.SizeOf];
            byte[] cdid = null;

            if (IsOpen && _associationStarted) {
                // Draws random CDIDs until it finds one the manager does not already know; an
                // entry that already has a CDID keeps it.
                while (deviceInfo.Cdid.IsEmpty) {
                    cdid = new byte[WusbRadioId.SizeOf];
                    RandomNumberGenerator.Create().GetBytes(cdid);
                    if (UltrawidebandSDK.Manager.FindWirelessDevice(new WusbRadioId(cdid)) == null) {
                        deviceInfo.Cdid.Bytes = cdid;
                    }
                }

                // A fresh key from the cryptographic generator is stored on the entry before
                // sending, so the entry holds the same key the device is given.
                RandomNumberGenerator.Create().GetBytes(key);
                deviceInfo.ConnectionKey.Bytes = key;

                associationResponse = new CBAF_CC_DATA_FORMAT_SUCCESS(UwbBandGroups.StandardSet, deviceInfo.Cdid, deviceInfo.ConnectionKey,
                                                                      UltrawidebandSDK.Manager.MasterCHID);

                // cbaf_battery: Use either the extended set command is supported by the software. Use original verion if
                //    not
                if (_supportsExtendedIoctlSet) {
                    CBAF_SET_ASSOCIATION_SUCCESS associationSuccess = new CBAF_SET_ASSOCIATION_SUCCESS();
                    // The extended form needs the entry's association index, found by reference
                    // lookup in _deviceInfoList.
                    associationSuccess.Index = GetAssociationIndex(deviceInfo);
                    associationSuccess.Data = associationResponse;

                    Logging.Add("Waiting to send IOCTL_SET_ASSOCIATION_SUCCESS_EX...", MessageLevel.Debug);
                    if (SendCommand(IOCTL_SET_ASSOCIATION_SUCCESS_EX, associationSuccess) != 0) {
                        Logging.Add("IOCTL_SET_ASSOCIATION_SUCCESS_EX: Failed", MessageLevel.Alert);
                        retval = AssociationError.CommandFailed;
                    } else {
                        Logging.Add("Waiting to send IOCTL_SET_ASSOCIATION_SUCCESS_EX completed.", MessageLevel.Debug);
                        Logging.Add(String.Format("IOCTL_SET_ASSOCIATION_SUCCESS_EX: ", associationSuccess.Data.ConnectionContext), MessageLevel.Debug);
                        retval = AssociationError.Success;
                    }
                } else {
                    Logging.Add("Waiting to send IOCTL_SET_ASSOCIATION_SUCCESS...", MessageLevel.Debug);
                    if (SendCommand(IOCTL_SET_ASSOCIATION_SUCCESS, associationResponse) != 0) {
                        Logging.Add("IOCTL_SET_ASSOCIATION_SUCCESS: Failed", MessageLevel.Alert);
                        retval = AssociationError.CommandFailed;
                    } else {
                        Logging.Add("Waiting to send IOCTL_SET_ASSOCIATION_SUCCESS completed.", MessageLevel.Debug);
                        retval = AssociationError.Success;
                    }
                }
            } else {
                // Also returned when the device is open but StartAssociation has not succeeded.
                retval = AssociationError.DeviceNotOpen;
            }

            return retval;
        }

        /// <summary>
        /// Completes association for every entry in key order, then sets up the remote radio. The
        /// first failing entry stops the loop and its result is returned. With no entries, the
        /// result stays CommandFailed and nothing else happens. If no parentDevice is passed, the
        /// first entry whose CDID the manager already knows supplies it.
        /// </summary>
        public AssociationError SendAssociationSuccess(WirelessUsbRemoteRadioServer parentDevice) {
            AssociationError retVal = AssociationError.CommandFailed;
            WirelessUsbRemoteRadioServer childDevice = null;
            WirelessUsbConnectionContext connectionContext = new WirelessUsbConnectionContext();
            bool parentIsAssociated = false;
            bool childrenCleardForAssociation = false;

            if (_deviceInfoList != null) {
                foreach (KeyValuePair<ushort, CbafDeviceAssociationInfo> info in _deviceInfoList) {
                    retVal = info.Value.SendAssociationSuccess();
                    if (retVal != AssociationError.Success) {
                        break;
                    }

                    if (parentDevice == null) {
                        parentDevice = UltrawidebandSDK.Manager.FindWirelessDevice(info.Value.Cdid);
                    }
                }

                if (retVal == AssociationError.Success) {
                    // If no known device matched, the manager finds or creates one for the first
                    // entry's CDID, and that device becomes the parent.
                    if (parentDevice == null) {
                        foreach (KeyValuePair<ushort, CbafDeviceAssociationInfo> info in _deviceInfoList) {
                            Logging.Add(String.Format("SimpleCbaf.SendAssociationSuccess: Creating New Device: {0}", info.Value.Cdid), MessageLevel.Debug);
                            parentDevice = UltrawidebandSDK.Manager.FindOrCreateWirelessDevice(info.Value.Cdid);
                            break;
                        }
                    }

                    // Each entry yields a connection context made of its CDID, the host CHID and
                    // its key. An entry whose CDID resolves to the parent itself sets the parent's
                    // names, cable connection type, language and band groups, and supplies the
                    // context used to authenticate. Any other entry becomes a compound child, and
                    // the parent's own context is used.
                    foreach (KeyValuePair<ushort, CbafDeviceAssociationInfo> info in _deviceInfoList) {
                        WirelessUsbConnectionContext childContext = new WirelessUsbConnectionContext();
                        childContext.CDID = info.Value.Cdid;
                        childContext.CHID = UltrawidebandSDK.Manager.MasterCHID;
                        childContext.CK = info.Value.ConnectionKey;

                        childDevice = UltrawidebandSDK.Manager.FindWirelessDevice(childContext.CDID);
                        // The && short-circuits, so a child the manager does not know (null) goes
                        // to the compound branch without being dereferenced.
                        if ((parentDevice == childDevice) && (childDevice.ConnectionContext.CDID == childContext.CDID)) {
                            if (String.IsNullOrEmpty(parentDevice.Name)) {
                                parentDevice.Name = info.Value.DeviceFriendlyName;
                            }

                            parentDevice.FriendlyName = info.Value.DeviceFriendlyName;
                            parentDevice.WirelessUsbConnection = WirelessUsbConnectionType.Cable;
                            parentDevice.LanguageId = info.Value.LanguageId;
                            parentDevice.SupportedBandGroups = info.Value.BandGroups;
                            connectionContext = childContext;
                            parentIsAssociated = true;
                        } else {
                            // The parent's compound children are cleared once, before the first
                            // child is added, so children from an earlier association do not
                            // remain.
                            if (!childrenCleardForAssociation) {
                                childrenCleardForAssociation = true;
                                parentDevice.ClearCompoundAssociations();
                            }

                            connectionContext = parentDevice.ConnectionContext;
                            parentIsAssociated = true;
                            parentDevice.AddCompoundChild(childContext, MacAddress.Empty);
                        }
                    }

                    if (parentIsAssociated) {
                        // Authentication, registration with the manager, linking as RemoteDevice
                        // and the Associated state happen in that order. The setter marks a newly
                        // linked device Associated, and the explicit call covers a parent that was
                        // already linked.
                        parentDevice.Authenticate(AssociationMethod.Cable, connectionContext, MacAddress.Empty);
                        UltrawidebandSDK.Manager.HandleWirelessRadioCreation(parentDevice, null);
                        RemoteDevice = parentDevice;
                        parentDevice.SetConnectionState(WirelessProtocolConnectionState.Associated);
                    } else {
                        Logging.Add("SimpleCbaf.SendAssociationSuccess: Parent didn't get associated???", MessageLevel.Alert);
                    }
                }
            }

            return retVal;
        }

        #region Private APIs
        /// <summary>
        /// Answers a host-information request with the host CHID, the host friendly name and the
        /// current culture's LCID as a 16-bit language id. The extended form wraps these with the
        /// association index; either form is turned into bytes and sent.
        /// </summary>
        private AssociationError SendHostInfo(ushort associationIndex) {
            AssociationError retVal = AssociationError.CommandFailed;

            if (IsOpen) {
                CBAF_HOST_INFORMATION associationHostInformation = new CBAF_HOST_INFORMATION(UltrawidebandSDK.Manager.MasterCHID,
                                                                                              UltrawidebandSDK.Manager.MasterFriendlyName,
                                                                                              Convert.ToUInt16(CultureInfo.CurrentCulture.LCID));
                byte[] outputBuffer = null;


                if (_supportsExtendedIoctlSet) {
                    CBAF_SET_ASSOCIATION_RESPONSE associationResponse = new CBAF_SET_ASSOCIATION_RESPONSE();
                    associationResponse.Index = associationIndex;
                    associationResponse.Data = associationHostInformation;

                    outputBuffer = associationResponse.Bytes;

                    Logging.Add(String.Format("Waiting to send IOCTL_SET_ASSOCIATION_RESPONSE_EX: {0} bytes", outputBuffer.Length), MessageLevel.Debug);
                    if (SendCommand(IOCTL_SET_ASSOCIATION_RESPONSE_EX, outputBuffer) != 0) {
                        retVal = AssociationError.CommandFailed;
                        Logging.Add("IOCTL_SET_ASSOCIATION_RESPONSE_EX: Failed", MessageLevel.Alert);
                    } else {
                        Logging.Add("Waiting to send IOCTL_SET_ASSOCIATION_RESPONSE_EX completed.", MessageLevel.Debug);
                        retVal = AssociationError.Success;
                    }
                } else {
                    outputBuffer = associationHostInformation.Bytes;

                    Logging.Add(String.Format("Waiting to send IOCTL_SET_ASSOCIATION_RESPONSE: {0} bytes", outputBuffer.Length), MessageLevel.Debug);
                    if (SendCommand(IOCTL_SET_ASSOCIATION_RESPONSE, outputBuffer) != 0) {
                        retVal = AssociationError.CommandFailed;
                        Logging.Add("IOCTL_SET_ASSOCIATION_RESPONSE: Failed", MessageLevel.Alert);
                    } else {
                        Logging.Add("Waiting to send IOCTL_SET_ASSOCIATION_RESPONSE completed.", MessageLevel.Debug);
                        retVal = AssociationError.Success;
                    }
                }
            } else {
                Logging.Add("SimpleCbaf.SendHostInfo: Device was not open.", MessageLevel.Alert);
                retVal = AssociationError.DeviceNotOpen;
            }

            return retVal;
        }

        /// <summary>
        /// Reads one device-information record into unmanaged memory. On success, it adds the
        /// record to _deviceInfoList under associationIndex.
        /// </summary>
        private AssociationError GetAssociationRequest(ushort associationIndex, int friendlyNameLength) {
            AssociationError retVal = AssociationError.Unknown;

            if (IsOpen) {
                UInt32 bytesRead = 0;
                UInt32 bufferSize = 0;
                IntPtr inputBuffer = IntPtr.Zero;
                CBAF_DEVICE_INFORMATION deviceInformation = new CBAF_DEVICE_INFORMATION();

                try {
                    // The buffer is sized for the full structure, but the device is asked for at
                    // most the minimum size plus the expected name length, clamped between 0 and
                    // that allocation. The sum is done in long, so it cannot overflow before the
                    // clamp. For example, with an allocation of 100 and a MinimumSize of 40, a
                    // name length of 20 asks for 60 bytes, 80 asks for 100, and -50 asks for 0.
                    int allocatedSize = Marshal.SizeOf(typeof(CBAF_DEVICE_INFORMATION));
                    inputBuffer = Marshal.AllocHGlobal(allocatedSize);
                    long requestedSize = (long)CBAF_DEVICE_INFORMATION.MinimumSize + friendlyNameLength;
                    bufferSize = (uint)Math.Max(0L, Math.Min((long)allocatedSize, requestedSize));
                    Logging.Add(String.Format("SimpleCbaf.GetAssociationRequest: Expected name length: {0}", friendlyNameLength), MessageLevel.Debug);

                    if (_supportsExtendedIoctlSet) {
                        CBAF_GET_ASSOCIATION_REQUEST requestParameter = new CBAF_GET_ASSOCIATION_REQUEST();
                        requestParameter.Index = associationIndex;
                        Logging.Add("Waiting to send IOCTL_GET_ASSOCIATION_REQUEST_EX...", MessageLevel.Debug);
                        if (SendCommand(IOCTL_GET_ASSOCIATION_REQUEST_EX, requestParameter, inputBuffer, bufferSize, 
                                        out bytesRead) == 0) {
                            retVal = AssociationError.Success;
                            Logging.Add("Waiting to send IOCTL_GET_ASSOCIATION_REQUEST_EX completed.", MessageLevel.Debug);
                        } else {
                            Logging.Add("IOCTL_GET_ASSOCIATION_REQUEST_EX: Failed", MessageLevel.Alert);
                            retVal = AssociationError.CommandFailed;
                        }
                    } else {
                        Logging.Add("Waiting to send IOCTL_GET_ASSOCIATION_REQUEST...", MessageLevel.Debug);
                        if (SendCommand(IOCTL_GET_ASSOCIATION_REQUEST, inputBuffer, bufferSize, out bytesRead) == 0) {
                            retVal = AssociationError.Success;
                            Logging.Add("Waiting to send IOCTL_GET_ASSOCIATION_REQUEST completed.", MessageLevel.Debug);
                        } else {
                            Logging.Add("IOCTL_GET_ASSOCIATION_REQUEST: Failed", MessageLevel.Alert);
                            retVal = AssociationError.CommandFailed;
                        }
                    }


                    // If everything was successful, copy friendly name
                    if (retVal == AssociationError.Success) {
                        CbafDeviceAssociationInfo info = null;
                        string deviceFriendlyName = String.Empty;
                        // A name length that differs from the expected one is only logged, and the
                        // record is still used. An empty name falls back to the default remote
                        // name.
                        deviceInformation = (CBAF_DEVICE_INFORMATION)Marshal.PtrToStructure(inputBuffer,
                                                                                            typeof(CBAF_DEVICE_INFORMATION));
                        if (deviceInformation.DeviceFriendlyName.NameLength != friendlyNameLength) {
                            Logging.Add(String.Format("SimpleCbaf.GetAssociationRequest: Expected and Recieved friendly name sizes do not match. Recieved: {0}", deviceInformation.DeviceFriendlyName.NameLength), MessageLevel.Alert);
                        }

                        deviceFriendlyName = deviceInformation.DeviceFriendlyName.FriendlyName;
                        if (String.IsNullOrEmpty(deviceFriendlyName)) {
                            deviceFriendlyName = UltrawidebandAdapterManagerServer.DefaultUsbRemoteName;
                        }

                        info = new CbafDeviceAssociationInfo(this, deviceInformation.CDID.CID, deviceFriendlyName,
                                                             deviceInformation.BandGroups.BandGroups,
                                                             deviceInformation.LangID.LangID);
                        // Dictionary.Add throws on an index that is already present, and the catch
                        // below turns that into CommandFailed.
                        _deviceInfoList.Add(associationIndex, info);
                    }
                } catch (Exception e) {
                    Logging.Add(e);
                    retVal = AssociationError.CommandFailed;
                } finally {
                    // The buffer is freed on every path, including failures and exceptions.
                    if (Kernel32.IsHandleValid(inputBuffer)) {
                        Marshal.FreeHGlobal(inputBuffer);
                    }

                    inputBuffer = IntPtr.Zero;
                }
            } else {
                Logging.Add("SimpleCbaf.GetAssociationRequest: Device was not open", MessageLevel.Alert);
                retVal = AssociationError.DeviceNotOpen;
            }

            return retVal;
        }

        /// <summary>
        /// Appends one record per association to associationInfoList. The extended form queries
        /// indexes 0 up to _numberOfAssociations minus one and stops at the first failure, keeping
        /// the records already added. With a count of 0, nothing is sent and the result stays
        /// Unknown, which StartAssociation treats as a failure. The single form sends one query.
        /// </summary>
        private AssociationError GetAssociationInformation(ref List<CBAF_ASSOCIATION_INFORMATION> associationInfoList) {

            AssociationError retVal = AssociationError.Unknown;
            // One record variable is reused for every query in the loop and passed by ref to
            // receive each reply.
            CBAF_ASSOCIATION_INFORMATION associationRequest = new CBAF_ASSOCIATION_INFORMATION();

            if (IsOpen) {
                Logging.Add("Waiting to send IOCTL_GET_ASSOCIATION_INFORMATION...", MessageLevel.Debug);
                if (_supportsExtendedIoctlSet) {
                    CBAF_GET_ASSOCIATION_INFORMATION requestParameter = new CBAF_GET_ASSOCIATION_INFORMATION();

                    for (int i = 0; i < _numberOfAssociations; i++) {
                        requestParameter.Index = (ushort)i;
                        if (SendCommand(IOCTL_GET_ASSOCIATION_INFORMATION_EX, requestParameter, ref associationRequest) == 0) {
                            retVal = AssociationError.Success;
                            associationInfoList.Add(associationRequest);
                        } else {
                            retVal = AssociationError.CommandFailed;
                            break;
                        }
                    }
                } else {
                    if (SendCommand(IOCTL_GET_ASSOCIATION_INFORMATION, ref associationRequest) == 0) {
                        Logging.Add("Waiting to send IOCTL_GET_ASSOCIATION_INFORMATION completed.", MessageLevel.Debug);
                        associationInfoList.Add(associationRequest);
                        retVal = AssociationError.Success;
                    } else {
                        Logging.Add("IOCTL_GET_ASSOCIATION_INFORMATION: Failed", MessageLevel.Alert);
                        retVal = AssociationError.CommandFailed;
                    }
                }
            } else {
                Logging.Add("SimpleCbaf.GetAssociationInformation: Device was not open.", MessageLevel.Debug);
                retVal = AssociationError.DeviceNotOpen;
            }

            return retVal;
        }
        #endregion // Private APIs
        #endregion
    }
}
