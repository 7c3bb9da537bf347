/*
 * Wraps Wireless USB host PAL operations as methods that each fill a request structure, send it as
 * an IOCTL through the inherited SendCommand, log progress, and turn the returned WUSBErrorCode
 * into true or false. Setters pass a filled structure in. Queries pass a structure by ref so the
 * call can fill it, and two queries send a request structure and receive a separate result.
 * Pre-pairing support and workaround flags come from registry values keyed by VID, PID and REV
 * under RegistryDevicePath. QueryConnectedDevices chains IOCTLs: it fetches the address list, then
 * queries each address through QueryDeviceInformation. The class declares no instance fields, so
 * every call stands alone apart from base-class state.
 */
using System;
using System.Collections.Generic;
using Valdano.Utility;
using Valdano.Utility.Log;
using Log = Valdano.Utility.Log;
using System.Globalization;
using System.Runtime.InteropServices;

using Valdano.Wireless.Core;
using Valdano.Wireless.API.Ultrawideband;

namespace Valdano.Wireless.SDK.Ultrawideband.WirelessUSB
{
    /// <summary>The Pal class provides a complete implementation of the hardware 
    /// abstraction layer (PAL) for the WUSB protocol.
    /// <para/>It includes the PrePairing protocol, security data handling, as well as
    /// configuration of the device's parameters.
    /// </summary>

    internal class WirelessUSBPAL : UltrawidebandPAL
    {
        /// <summary>
        /// Declared here but not read by any method in this class.
        /// </summary>
        private const int QueryDeviceInformationRetryAttempts = 10;

        #region Ctor/DTor

        /// <summary>
        /// Adds no setup of its own; all initialisation happens in the UltrawidebandPAL base
        /// constructor.
        /// </summary>
        public WirelessUSBPAL()
            : base()
        {
        }
        #endregion

        #region Properties

        /// <summary>
        /// Registry root passed to every UrcHelper lookup in this class, namely
        /// IsPrePairingSupported and the five reads in SetWorkAroundFlags. Because it is virtual, a
        /// subclass can point all of those lookups at another registry location at once.
        /// </summary>
        public virtual string RegistryDevicePath
        {
            get
            {
                return UrcHelper.HwaRegistryString;
            }
        }

        #endregion

        #region PalSpecific functions

        #region Events

        /// <summary>
        /// Overrides the base factory so that monitor events raised by this PAL carry the
        /// WUSB-specific argument type, built with the current PalDeviceType.
        /// </summary>
        protected override MonitorEventArgs CreateMonitorEventArgs()
        {
            return new WirelessUSBPALMonitorEventArgs(PalDeviceType);
        }

        #endregion

        /// <summary>
        /// Forwards straight to the base Dispose; this class holds nothing that needs releasing
        /// itself.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            {
                base.Dispose(isDisposing);
            }
        }

        #region Events

        /// <summary>
        /// Keeps the base behaviour unchanged; no WUSB-specific work runs when the device is
        /// opened.
        /// </summary>
        protected override void OnOpenedEvent()
        {
            base.OnOpenedEvent();
        }

        #endregion

        #region Pal Functions

        /// <summary>
        /// Delegates entirely to the base class, so path validation and its result are decided
        /// there.
        /// </summary>
        public override bool SetDevicePath(string devicePath)
        {
            {
                return base.SetDevicePath(devicePath);
            }
        }

        #endregion

        /// <summary>Send BootSelect PAL Operation to our device.</summary>
        /// <param name="bootImg">BootImage to boot to.</param>
        /// <param name="macAddr">Our Device MacAddress</param>
        /// <returns>True/False status of command.</returns>

        public bool BootSelect(MacAddress macAddr, WUSBHostPALDeviceBootSelect_t.BootSelectImage bootImg)
        {
            // The structure is created before the try block, but every step that can fail,
            // including SendCommand, sits inside it.
            WUSBHostPALDeviceBootSelect_t bootSelect = new WUSBHostPALDeviceBootSelect_t();

            // This is the only method in the class that catches exceptions. Any exception from
            // logging or from SendCommand is logged and turned into a false result. The other
            // methods let exceptions reach their callers.
            try
            {
                bootSelect.BootSelect = bootImg;
                bootSelect.MacAddress = macAddr;
                // Reserved is set to 0 explicitly rather than left to whatever the structure's
                // default holds.
                bootSelect.Reserved = 0;

                Log.Logging.Add("Waiting to send BootSelect Parameters...", MessageLevel.Informational);

                Log.Logging.Add(string.Format("BootSelect : {0}", bootImg), MessageLevel.Debug);
                Log.Logging.Add(string.Format("MacAddress : {0}", macAddr), MessageLevel.Debug);

                // Sends the boot image choice and MAC address in one IOCTL. Only
                // WUSBErrorCode.Success counts as success; any other code falls through to the
                // false return at the end.
                WUSBErrorCode err = SendCommand(WirelessUsbPALIoctls.IOCTL_WUSB_DEVICE_BOOT_SELECT, bootSelect);

                if (err == WUSBErrorCode.Success)
                {
                    Log.Logging.Add("Waiting to send BootSelect Parameters... Completed", MessageLevel.Informational);
                    return true;
                }
                else
                {
                    Log.Logging.Add("Waiting to send BootSelect Parameters... FAILED", MessageLevel.Error);
                }
            }
            catch (System.Exception ex)
            {
                Log.Logging.Add(ex);
            }

            // Reached both when the IOCTL returns a non-success code and after a caught exception.
            return false;
        }

        /// <summary>
        /// Pushes the host CHID to the PAL in a WUSBHOSTPAL_PARAMETERS request. Exceptions from
        /// SendCommand are not caught here.
        /// </summary>
        internal bool SetPalParameters(WusbRadioId CHID)
        {
            // make palParams structure
            WUSBHOSTPAL_PARAMETERS palParams = new WUSBHOSTPAL_PARAMETERS();

            // Size is set from the structure's own SizeOf, so the receiving side can check which
            // layout it was given.
            palParams.Size = (uint)WUSBHOSTPAL_PARAMETERS.SizeOf;
            palParams.CHID = CHID;
            // GroupKey is not taken from the caller; it comes from WusbRadioId.Create() on every
            // call, so two calls can send different group keys for the same CHID.
            palParams.GroupKey = WusbRadioId.Create();

            Log.Logging.Add("Waiting to set PAL Parameters...", MessageLevel.Informational);
            Log.Logging.Add(string.Format("CHID : {0}", CHID), MessageLevel.Debug);

            WUSBErrorCode err = SendCommand(UltrawidebandPALIoctls.IOCTL_PAL_SET_PAL_PARAMETERS, palParams);

            if (err == WUSBErrorCode.Success)
            {
                Log.Logging.Add("Waiting to set PAL Parameters... Completed", MessageLevel.Informational);
                return true;
            }
            else
            {
                Log.Logging.Add("Waiting to set PAL Parameters... FAILED", MessageLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Reads the current PAL parameters into the caller's structure through the by-ref
        /// SendCommand overload. On success palParams holds what the query returned. On failure the
        /// method returns false and the caller should not rely on the structure's contents.
        /// </summary>
        internal bool GetPalParameters(ref WUSBHOSTPAL_PARAMETERS palParams)
        {
            Log.Logging.Add("Waiting to get PAL Parameters...", MessageLevel.Informational);
            // The caller's structure is passed by ref, so any Size or other fields the caller set
            // beforehand go out with the request.
            WUSBErrorCode err = SendCommand<WUSBHOSTPAL_PARAMETERS>(UltrawidebandPALIoctls.IOCTL_PAL_QUERY_PAL_PARAMETERS, ref palParams);
            if (err == WUSBErrorCode.Success)
            {
                Log.Logging.Add("Waiting to get PAL Parameters.. Completed", MessageLevel.Informational);
                Log.Logging.Add(string.Format("CHID   : {0}", palParams.CHID), MessageLevel.Debug);
                return true;
            }
            else
            {
                Log.Logging.Add("Waiting to get PAL Parameters. FAILED", MessageLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Public static byte table exposed for callers; no method in this class reads it.
        /// </summary>
        public static readonly byte[] RandomTestVector = new byte[]
        {
            0x5D, 0xAE, 0xC7, 0x86, 0x79, 0x80, 0xA3, 0x24, 
            0x8C, 0xE3, 0x57, 0x8F, 0xC7, 0x5F, 0x1B, 0x0F,
            0x2D, 0xF8, 0x9D, 0x30, 0x6F, 0xA4, 0x52, 0xCD,
            0xE0, 0x7A, 0x04, 0x8A, 0xDE, 0xD9, 0x26, 0x56, 
        };

        /// <summary>
        /// True only when UrcHelper reports the pre-pairing check enabled for this exact
        /// VID/PID/REV triple under RegistryDevicePath. No IOCTL is sent.
        /// </summary>
        internal bool IsPrePairingSupported(ushort VID, ushort PID, ushort REV)
        {
            return (UrcHelper.IsPrePairingCheckEnabled(RegistryDevicePath, VID, PID, REV) ? true : false);
        }

        /// <summary>
        /// Two-step query. The first IOCTL returns only the entry count. The second IOCTL, sent
        /// only when that count is above zero, returns the entries, which are copied into a new
        /// list. Any failure or a zero count returns an empty list rather than null, so callers see
        /// "nothing pre-paired" and "query failed" the same way; only the log tells them apart.
        /// </summary>
        internal List<WUSB_PREPAIR_CDID_LIST_ENTRY> GetPrepairedList()
        {
            List<WUSB_PREPAIR_CDID_LIST_ENTRY> cdidList = new List<WUSB_PREPAIR_CDID_LIST_ENTRY>();
            WUSB_PREPAIR_CDID_INFORMATION prePairInfo = new WUSB_PREPAIR_CDID_INFORMATION();
            WUSB_PREPAIR_CDID_LIST prePairInfo2 = new WUSB_PREPAIR_CDID_LIST();

            WUSBErrorCode err;

            Log.Logging.Add("WirelessUSBPAL.GetPrepairedList: Starting...", MessageLevel.Informational);

            // Get Prepaired list (array)

            err = SendCommand(WirelessUsbPALIoctls.IOCTL_WUSB_HOST_PAL_QUERY_PREPAIR_CDID_INFORMATION, ref prePairInfo);

            if (err == WUSBErrorCode.Success)
            {
                Log.Logging.Add(string.Format("WirelessUSBPAL.GetPrepairedList: Pre-Paired Entry Count: {0}", prePairInfo.ListCount), MessageLevel.Informational);
                // ListCount is converted with ToUInt32 before the comparison. A count of 0 skips
                // the second IOCTL entirely.
                if (prePairInfo.ListCount.ToUInt32() > 0)
                {
                    // Create List And Get Prepaired Prepaired list supported devices

                    err = SendCommand(WirelessUsbPALIoctls.IOCTL_WUSB_HOST_PAL_QUERY_PREPAIR_CDID_LIST, ref prePairInfo2);

                    if (err == WUSBErrorCode.Success)
                    {
                        // The loop bound comes from the list structure's own listCount, not from
                        // the count in the first reply. If the first reply reported 3 and the list
                        // reply reports 2, two entries are copied.
                        for (int x = 0; x < prePairInfo2.listCount.ToUInt32(); x++)
                        {
                            Log.Logging.Add("WirelessUSBPAL.GetPrepairedList: Prepaired Entry", MessageLevel.Informational);
                            Log.Logging.Add(string.Format("CDID: {0}", prePairInfo2.entries[x].cdid), MessageLevel.Informational);
                            // Each entry is added to the returned list as read from the reply.
                            cdidList.Add(prePairInfo2.entries[x]);
                        }
                    }
                    else
                    {
                        Log.Logging.Add("IOCTL_WUSB_HOST_PAL_QUERY_PREPAIR_CDID_LIST: Failed", MessageLevel.Warning);
                    }
                }
            }
            else
            {
                Log.Logging.Add("IOCTL_WUSB_HOST_PAL_QUERY_PREPAIR_CDID_INFORMATION: Failed", MessageLevel.Warning);
            }

            return cdidList;
        }

        /// <summary>
        /// Sends the clear command with a null payload, because this IOCTL needs no input
        /// structure. It returns true only on WUSBErrorCode.Success.
        /// </summary>
        internal bool ClearPrepairedList()
        {
            WUSBErrorCode err;
            object tmp = null;

            Log.Logging.Add(string.Format("WirelessUSBPAL.ClearPrepairedList: Starting..."), MessageLevel.Informational);
            err = SendCommand(WirelessUsbPALIoctls.IOCTL_WUSB_HOST_PAL_CLEAR_PREPAIR_EERPROM, tmp);

            if (err == WUSBErrorCode.Success)
            {
                Log.Logging.Add(string.Format("WirelessUSBPAL.ClearPrepairedList: Completed."), MessageLevel.Informational);
                return true;
            }
            else
            {
                // The failure path logs at Informational level and returns false.
                Log.Logging.Add(string.Format("WirelessUSBPAL.ClearPrepairedList: FAILED."), MessageLevel.Informational);
                return false;
            }
        }

        /// <summary>
        /// Stores one CDID and CK pair through a single IOCTL. Only the CDID is written to the log;
        /// the CK is not.
        /// </summary>
        internal bool AddPrePairedEntry(WusbRadioId cdid, WusbRadioId ck)
        {
            WUSBErrorCode err;
            WUSB_SET_PREPAIRED_CDID_CK_EERPROM arg = new WUSB_SET_PREPAIRED_CDID_CK_EERPROM();

            arg.cdid = cdid;
            arg.ck = ck;

            Log.Logging.Add(string.Format("WirelessUSBPAL.AddPrePairedEntry: Cdid: {0}", arg.cdid), Log.MessageLevel.Informational);

            err = SendCommand(WirelessUsbPALIoctls.IOCTL_WUSB_HOST_PAL_SET_PREPAIRED_CDID_CK_EERPROM, arg);

            if (err == WUSBErrorCode.Success)
            {
                Log.Logging.Add(string.Format("WirelessUSBPAL.AddPrePairedEntry: Success."), Log.MessageLevel.Informational);
                return true;
            }
            else
            {
                Log.Logging.Add(string.Format("WirelessUSBPAL.AddPrePairedEntry: FAILED"), Log.MessageLevel.Warning);
                return false;
            }
        }

        /// <summary>
        /// Builds the clear request from the CDID alone. Nothing is logged on success; only a
        /// failure is logged, at Error level.
        /// </summary>
        internal bool ClearBandwidthStatistics(WusbRadioId cdid)
        {
            WUSBHostPALBandwidthStatisticsClear_t stats = new WUSBHostPALBandwidthStatisticsClear_t();

            stats.Cdid = cdid;
            if (SendCommand(WirelessUsbPALIoctls.IOCTL_WUSB_HOST_PAL_CLEAR_BANDWIDTH_STATS, stats) == WUSBErrorCode.Success)
            {
                return true;
            }
            else
            {
                Log.Logging.Add("WirelessUSBPAL.ClearBandwidthStatistics: Failed to clear stats", Log.MessageLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// The out parameter is always assigned, even when the IOCTL fails. On failure the caller
        /// gets a structure holding only the Size and Version set here.
        /// </summary>
        internal bool QueryBandwidthStatistics(out WUSBHostPALBandwidthStatisticsRequest_t query)
        {
            query = new WUSBHostPALBandwidthStatisticsRequest_t();

            // Size and Version are filled before sending because the same structure is passed by
            // ref as both request and reply, so the receiver can recognise the layout it must
            // fill.
            query.Size = (UInt32)Marshal.SizeOf(typeof(WUSBHostPALBandwidthStatisticsRequest_t));
            query.Version = WUSBHostPALBandwidthStatisticsRequest_t.PalBandwidthStaticsticsRequestVersion.Version1;

            WUSBErrorCode err;
            err = SendCommand<WUSBHostPALBandwidthStatisticsRequest_t>(WirelessUsbPALIoctls.IOCTL_WUSB_HOST_PAL_GET_BANDWIDTH_STATS, ref query);

            if (err == WUSBErrorCode.Success)
            {
                return true;
            }
            else
            {
                Log.Logging.Add("WirelessUSBPAL.QueryBandwidthStatistics: Failed to get stats", Log.MessageLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Each of the four flag words is read from the registry for this VID/PID/REV and defaults
        /// to 0 when no value is found. All five values go to the device in one IOCTL, and every
        /// value is logged before sending.
        /// </summary>
        internal bool SetWorkAroundFlags(ushort VID, ushort PID, ushort REV, uint defaultMaxPacketSize)
        {
            DEVICE_WORKAROUND_FLAGS work = new DEVICE_WORKAROUND_FLAGS();

            work.WorkaroundFlags = UrcHelper.GetUIntValueFromRegistry(RegistryDevicePath, VID, PID, REV, UrcHelper.WorkAroundFlags1, 0);
            work.WorkaroundFlags2 = UrcHelper.GetUIntValueFromRegistry(RegistryDevicePath, VID, PID, REV, UrcHelper.WorkAroundFlags2, 0);
            work.WorkaroundFlags3 = UrcHelper.GetUIntValueFromRegistry(RegistryDevicePath, VID, PID, REV, UrcHelper.WorkAroundFlags3, 0);
            work.WorkaroundFlags4 = UrcHelper.GetUIntValueFromRegistry(RegistryDevicePath, VID, PID, REV, UrcHelper.WorkAroundFlags4, 0);
            // The registry value is read as uint and cast to ushort, so only the low 16 bits
            // survive. For example, a stored 70000 becomes 4464 (70000 - 65536). When no value is
            // present, defaultMaxPacketSize is used and is truncated the same way.
            work.MaxPacketSizeOverride = (ushort)UrcHelper.GetUIntValueFromRegistry(RegistryDevicePath, VID, PID, REV, UrcHelper.MaxPacketSizeOverride, defaultMaxPacketSize);

            Log.Logging.Add("IOCTL_WUSB_DEVICE_SET_WORKAROUND_FLAGS starting...", MessageLevel.Informational);
            Log.Logging.Add(string.Format("WorkaroundFlags      : {0}", work.WorkaroundFlags), Log.MessageLevel.Informational);
            Log.Logging.Add(string.Format("WorkaroundFlags2     : {0}", work.WorkaroundFlags2), Log.MessageLevel.Informational);
            Log.Logging.Add(string.Format("WorkaroundFlags3     : {0}", work.WorkaroundFlags3), Log.MessageLevel.Informational);
            Log.Logging.Add(string.Format("WorkaroundFlags4     : {0}", work.WorkaroundFlags4), Log.MessageLevel.Informational);
            Log.Logging.Add(string.Format("MaxPacketSizeOverride: {0}", work.MaxPacketSizeOverride), Log.MessageLevel.Informational);

            if (SendCommand(WirelessUsbPALIoctls.IOCTL_WUSB_DEVICE_SET_WORKAROUND_FLAGS, work) == WUSBErrorCode.Success)
            {
                return true;
            }
            else
            {
                Log.Logging.Add("WirelessUSBPAL.SetWorkAroundFlags: Failed to set work around flags", Log.MessageLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Sends a device's connection data. The flag is chosen from performAssociation: true gives
        /// PerformAssociation and false gives PerformAuthentication, so exactly one of the two
        /// flags is ever set.
        /// </summary>
        internal bool SetDeviceInformation(WusbRadioId cdid, uint deviceAddress, bool performAssociation)
        {
            // make Device Data structure
            WUSBHostPALDeviceConnectionData_t deviceData = new WUSBHostPALDeviceConnectionData_t();

            deviceData.CDID = cdid;
            deviceData.DeviceAddress = deviceAddress;
            // CK is left at the default WusbRadioId; this request does not supply a connection
            // key.
            deviceData.CK = default(WusbRadioId);
            deviceData.Flags = (performAssociation ? WUSBHostPALDeviceConnectionData_t.DeviceConnectionDataFlag.PerformAssociation : WUSBHostPALDeviceConnectionData_t.DeviceConnectionDataFlag.PerformAuthentication);

            Log.Logging.Add(string.Format("Waiting to Set Device Information: {0}...", cdid), Log.MessageLevel.Informational);
            WUSBErrorCode err = SendCommand(WirelessUsbPALIoctls.IOCTL_WUSB_HOST_PAL_SET_CONNECTION_DATA, deviceData);

            if (err == WUSBErrorCode.Success)
            {
                Log.Logging.Add("Waiting to Set Device Information... Completed", Log.MessageLevel.Informational);
                return true;
            }
            else
            {
                Log.Logging.Add("Waiting to Set Device Information... FAILED", Log.MessageLevel.Error);
                return false;
            }
        }

        /// <summary>Sets the security data.</summary>
        /// <param name="CDID">The CDID.</param>
        /// <param name="CK">The CK.</param>
        /// <returns>true/false status of setting security data.</returns>
        internal bool SetSecurityData(WusbRadioId CDID, WusbRadioId CK)
        {
            // The CDID and CK are copied into a new structure and sent in one IOCTL. Only the CDID
            // is logged, never the CK.
            WUSBHOSTPAL_SECURITYDATA securityData = new WUSBHOSTPAL_SECURITYDATA(); ;

            // setup securitydata construct
            securityData.CDID = CDID;
            securityData.CK = CK;

            Log.Logging.Add("Waiting to set security data...", Log.MessageLevel.Informational);
            Log.Logging.Add(string.Format("CDID   : {0}", CDID), Log.MessageLevel.Informational);

            WUSBErrorCode err = SendCommand(WirelessUsbPALIoctls.IOCTL_WUSB_HOST_PAL_SET_SECURITY_DATA, securityData);

            if (err == WUSBErrorCode.Success)
            {
                Log.Logging.Add("Waiting to set security data... Completed", Log.MessageLevel.Informational);
                return true;
            }
            else
            {
                Log.Logging.Add("Waiting to set security data... FAILED", Log.MessageLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Calls DeleteSecurityData with WusbRadioId.Empty and deleteAll set to true, so the
        /// empty-CDID guard there lets the request through.
        /// </summary>
        internal bool ClearSecurityData()
        {
            return DeleteSecurityData(WusbRadioId.Empty, true);
        }

        /// <summary>
        /// The request structure carries only the CDID, so deleteAll has no effect on what is sent.
        /// It only decides whether an empty CDID is accepted.
        /// </summary>
        internal bool DeleteSecurityData(WusbRadioId CDID, bool deleteAll)
        {
            WUSBHOSTPAL_DELETESECURITYDATA deleteSecurityData = new WUSBHOSTPAL_DELETESECURITYDATA(CDID);

            // Rejects the call without sending anything when the CDID is WusbRadioId.Empty and
            // deleteAll is false. Any other combination goes on to the IOCTL.
            if ((!deleteAll) && (CDID == WusbRadioId.Empty))
            {
                Log.Logging.Add("WirelssUSBPAL.DeleteSecurityData: CDID was empty and we were't set to delete all data.", Log.MessageLevel.Warning);
                return false;
            }

            Log.Logging.Add("Waiting to delete security data...", Log.MessageLevel.Informational);
            Log.Logging.Add(string.Format("CDID: {0}...", CDID), Log.MessageLevel.Informational);

            WUSBErrorCode err = SendCommand(WirelessUsbPALIoctls.IOCTL_WUSB_HOST_PAL_DELETE_SECURITY_DATA, deleteSecurityData);

            if (err == WUSBErrorCode.Success)
            {
                Log.Logging.Add("Waiting to delete security data. Completed", Log.MessageLevel.Informational);
                return true;
            }
            else
            {
                Log.Logging.Add("Waiting to delete security data.. FAILED", Log.MessageLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Wraps the enum in the request structure through its constructor and sends it. The result
        /// depends only on the IOCTL status.
        /// </summary>
        public bool SetAssociationMode(WUSBHOSTPAL_ASSOCIATIONMODE.AssociationModeEnum associationMode)
        {
            WUSBHOSTPAL_ASSOCIATIONMODE associationModeConstruct = new WUSBHOSTPAL_ASSOCIATIONMODE(associationMode);

            Log.Logging.Add(string.Format("Waiting to set AssociationMode: {0}...", associationMode), Log.MessageLevel.Informational);
            WUSBErrorCode err = SendCommand(WirelessUsbPALIoctls.IOCTL_WUSB_HOST_PAL_SET_ASSOCIATION_MODE, associationModeConstruct);

            if (err == WUSBErrorCode.Success)
            {
                Log.Logging.Add("Waiting to set AssociationMode. Completed", Log.MessageLevel.Informational);
                return true;
            }
            else
            {
                Log.Logging.Add("Waiting to set AssociationMode.. FAILED", Log.MessageLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// associationMode is written only when the query succeeds. On failure the caller's
        /// variable keeps the value it had before the call.
        /// </summary>
        public bool GetAssociationMode(ref WUSBHOSTPAL_ASSOCIATIONMODE.AssociationModeEnum associationMode)
        {
            WUSBHOSTPAL_ASSOCIATIONMODE associationModeConstruct = new WUSBHOSTPAL_ASSOCIATIONMODE();

            Log.Logging.Add("Waiting to get AssociationMode...", Log.MessageLevel.Informational);
            WUSBErrorCode err = SendCommand<WUSBHOSTPAL_ASSOCIATIONMODE>(WirelessUsbPALIoctls.IOCTL_WUSB_HOST_PAL_QUERY_ASSOCIATION_MODE, ref associationModeConstruct);
            if (err == WUSBErrorCode.Success)
            {
                Log.Logging.Add(string.Format("Waiting to get AssociationMode: {0}... Completed", associationModeConstruct.AssociationMode), Log.MessageLevel.Informational);
                associationMode = associationModeConstruct.AssociationMode;
                return true;
            }
            else
            {
                Log.Logging.Add("Waiting to get AssociationMode... FAILED", Log.MessageLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Builds the numeric association request and sends it as a byte array from GetBytes rather
        /// than as the structure itself, so the wire layout is whatever GetBytes produces. The
        /// random number is set up by Initialize with the useTestVector choice.
        /// </summary>
        internal bool SetNumericAssociationRequest(string friendlyname, WUSBHostPALNumericAssociationRequestData_t.NumericAssociationRequestDataStatus status, uint devAddress, bool useTestVector)
        {
            WUSBHostPALNumericAssociationRequestData_t numericAssociationRequestData = new WUSBHostPALNumericAssociationRequestData_t();

            numericAssociationRequestData.HostFriendlyName = friendlyname;
            numericAssociationRequestData.Status = status;
            // LanguageID is the LCID of the calling thread's current culture, so the value sent
            // depends on the caller's locale. For example, en-US gives 1033.
            numericAssociationRequestData.LanguageID = Convert.ToUInt32(CultureInfo.CurrentCulture.LCID);
            numericAssociationRequestData.DeviceAddress = devAddress;
            numericAssociationRequestData.RandomNumber = new WUSB_NumericAssociationRandomNumber_t();
            numericAssociationRequestData.RandomNumber.Initialize(useTestVector);

            Log.Logging.Add("Waiting to set Numeric Association Request...", Log.MessageLevel.Informational);
            Log.Logging.Add(string.Format("HostFriendlyName       : {0}", friendlyname), Log.MessageLevel.Debug);
            // HostFriendlyNameLength is logged after the name is assigned, so it reflects the
            // length the structure derives from friendlyname.
            Log.Logging.Add(string.Format("Name Length            : {0}", numericAssociationRequestData.HostFriendlyNameLength), Log.MessageLevel.Debug);
            Log.Logging.Add(string.Format("Random Number          : {0}", numericAssociationRequestData.RandomNumber.ToString()), Log.MessageLevel.Debug);
            Log.Logging.Add(string.Format("DeviceAddress          : {0}", devAddress), Log.MessageLevel.Debug);
            Log.Logging.Add(string.Format("Status                 : {0}", status), Log.MessageLevel.Debug);

            WUSBErrorCode err = SendCommand(WirelessUsbPALIoctls.IOCTL_WUSB_HOST_PAL_SET_NUMERIC_ASSOCIATION_REQUEST_DATA, numericAssociationRequestData.GetBytes());
            if (err == WUSBErrorCode.Success)
            {
                Log.Logging.Add("Waiting to set Numeric Association Request... Completed", Log.MessageLevel.Informational);
                return true;
            }
            else
            {
                Log.Logging.Add("Waiting to set Numeric Association Request... FAILED", Log.MessageLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Sends the final status for one device address in a single structure; no other fields are
        /// set before sending.
        /// </summary>
        internal bool SetNumericAssociationResult(WUSBHOSTPAL_NUMERICASSOCIATIONRESULTDATA.NumericAssociationResultDataStatus status, uint devAddress)
        {
            WUSBHOSTPAL_NUMERICASSOCIATIONRESULTDATA numericAssociationResultData = new WUSBHOSTPAL_NUMERICASSOCIATIONRESULTDATA();

            numericAssociationResultData.DeviceAddress = devAddress;
            numericAssociationResultData.Status = status;

            Log.Logging.Add("Waiting to set Numeric Association Request...", Log.MessageLevel.Informational);

            WUSBErrorCode err = SendCommand(WirelessUsbPALIoctls.IOCTL_WUSB_HOST_PAL_SET_NUMERIC_ASSOCIATION_RESULT_DATA, numericAssociationResultData);
            if (err == WUSBErrorCode.Success)
            {
                Log.Logging.Add("Waiting to set Numeric Association Request... Completed", Log.MessageLevel.Informational);
                return true;
            }
            else
            {
                Log.Logging.Add("Waiting to set Numeric Association Request... FAILED", Log.MessageLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Maps the success flag to HostNumericAssociationPinSuccess or
        /// HostNumericAssociationPinFailure. The request is then serialised through ToBytes and
        /// sent as a byte array.
        /// </summary>
        internal bool SetPinAssociationResult(string pinCode, uint devAddress, bool success)
        {
            WUSBHostPALNumericAssociationPINRequestData_t numericAssociationResultPinData = new WUSBHostPALNumericAssociationPINRequestData_t();
            byte[] ptrHostCommand = null;

            numericAssociationResultPinData.DeviceAddress = devAddress;
            numericAssociationResultPinData.PinCode = pinCode;
            numericAssociationResultPinData.Status = success ? WUSBHostPALNumericAssociationPINRequestData_t.HostPalStatus.HostNumericAssociationPinSuccess : WUSBHostPALNumericAssociationPINRequestData_t.HostPalStatus.HostNumericAssociationPinFailure;

            // ToBytes is read after all three fields are assigned, so the bytes include the
            // address, PIN and status.
            ptrHostCommand = numericAssociationResultPinData.ToBytes;

            Log.Logging.Add("Waiting to set Pin Association Result...", Log.MessageLevel.Informational);

            WUSBErrorCode err = SendCommand(WirelessUsbPALIoctls.IOCTL_WUSB_HOST_PAL_SET_NUMERIC_ASSOCIATION_PIN_REQUEST_DATA, ptrHostCommand);
            if (err == WUSBErrorCode.Success)
            {
                Log.Logging.Add("Waiting to set Pin Association Result... Completed", Log.MessageLevel.Informational);
                return true;
            }
            else
            {
                Log.Logging.Add("Waiting to set Pin Association Result... FAILED", Log.MessageLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Every read sends an IOCTL; the count is never cached. Both the success and failure paths
        /// return the structure's NumberConnectedDevices field, and only the log records which path
        /// was taken.
        /// </summary>
        private uint NumberOfConnectedDevices
        {
            get
            {
                WUSBHostPALQueryNumberConnectedDevicesData_t numberConnectedDevicesData = new WUSBHostPALQueryNumberConnectedDevicesData_t();

                Log.Logging.Add("Waiting to query number of connected devices...", Log.MessageLevel.Informational);
                WUSBErrorCode err = SendCommand<WUSBHostPALQueryNumberConnectedDevicesData_t>(WirelessUsbPALIoctls.IOCTL_WUSB_HOST_PAL_QUERY_NUMBER_CONNECTED_DEVICES, ref numberConnectedDevicesData);
                if (err == WUSBErrorCode.Success)
                {
                    Log.Logging.Add(string.Format("Waiting to query number of connected devices: {0}... Completed", numberConnectedDevicesData.NumberConnectedDevices), Log.MessageLevel.Informational);
                }
                else
                {
                    Log.Logging.Add("Waiting to query number of connected devices... FAILED", Log.MessageLevel.Error);
                }

                return numberConnectedDevicesData.NumberConnectedDevices;
            }
        }

        /// <summary>
        /// Sends a request holding the device address and receives a separate result structure. pdo
        /// is written only on success; on failure the caller's string is left as it was and false
        /// is returned.
        /// </summary>
        internal bool QueryPdo(uint usbDeviceAddress, ref string pdo)
        {
            WUSBHostPALQueryExtraDeviceInformation_t queryPort = new WUSBHostPALQueryExtraDeviceInformation_t();
            WUSBHostPALQueryExtraDeviceInformationData_t queryResult = new WUSBHostPALQueryExtraDeviceInformationData_t();

            Log.Logging.Add("Waiting to IOCTL_WUSB_HOST_PAL_QUERY_DEVICE_PORT_INFORMATION...", Log.MessageLevel.Informational);
            queryPort.DeviceAddress = usbDeviceAddress;
            if (WUSBErrorCode.Success == SendCommand<WUSBHostPALQueryExtraDeviceInformationData_t>(WirelessUsbPALIoctls.IOCTL_WUSB_HOST_PAL_QUERY_EXTRA_DEVICE_INFORMATION, queryPort, ref queryResult))
            {
                pdo = queryResult.Pdo;
                return true;
            }
            else
            {
                Log.Logging.Add("IOCTL_WUSB_HOST_PAL_QUERY_DEVICE_PORT_INFORMATION FAILED!", Log.MessageLevel.Warning);
            }

            // Reached only after the failure branch, because the success branch has already
            // returned.
            Log.Logging.Add("IOCTL_WUSB_HOST_PAL_QUERY_DEVICE_PORT_INFORMATION completed.", Log.MessageLevel.Informational);
            return false;
        }

        /// <summary>Queries the connected devices.</summary>
        /// <param name="connectedDevices">The connected devices.</param>
        /// <returns>True/False status of command.</returns>
        internal bool QueryConnectedDevices(out WUSBHOSTPAL_QUERYDEVICEINFORMATIONDATA_RESULT[] connectedDevices)
        {
            // connectedDevices is set to null first so that it is null, not a partial array,
            // whenever the list query fails.
            WUSBHostPALQueryConnectedDeviceList_t connectedDeviceList = new WUSBHostPALQueryConnectedDeviceList_t();

            connectedDevices = null;

            Log.Logging.Add("Waiting to query connected device list...", Log.MessageLevel.Informational);
            WUSBErrorCode err = this.SendCommand<WUSBHostPALQueryConnectedDeviceList_t>(WirelessUsbPALIoctls.IOCTL_WUSB_HOST_PAL_QUERY_CONNECTED_DEVICE_LIST, ref connectedDeviceList);
            if (err == WUSBErrorCode.Success)
            {
                Log.Logging.Add(string.Format("Waiting to query connected device list... Completed: {0} device connected", connectedDeviceList.TotalNumberConnectedDevices), Log.MessageLevel.Informational);
                // The array length comes from DevicesAddressListCount. TotalNumberConnectedDevices
                // is only logged, so the two counts can differ without affecting the array size.
                connectedDevices = new WUSBHOSTPAL_QUERYDEVICEINFORMATIONDATA_RESULT[connectedDeviceList.DevicesAddressListCount];

                for (int x = 0; x < connectedDeviceList.DevicesAddressListCount; x++)
                {
                    connectedDevices[x] = new WUSBHOSTPAL_QUERYDEVICEINFORMATIONDATA_RESULT();
                    // Each slot is filled by a separate device-information IOCTL for the address
                    // at the same index. The true returned below depends only on the list query
                    // succeeding.
                    QueryDeviceInformation(connectedDeviceList.DevicesAddressList[x], ref connectedDevices[x]);
                }
                return true;
            }
            else
            {
                Log.Logging.Add("Waiting to query connected device list... FAILED", Log.MessageLevel.Error);
                return false;
            }
        }

        /// <summary>Wusb host connect PAL operation sets up our device and the radios options.</summary>
        /// <param name="macAddress1">MacAddress.</param>
        /// <param name="macAddress2">Other MacAddress.</param>
        /// <returns>True/False status of command.</returns>
        internal bool ConnectToMe(MacAddress macAddress1, MacAddress macAddress2, bool hostConnectEnabled)
        {
            // Sends two MAC addresses in a fixed order, macAddress1 at index 0 and macAddress2 at
            // index 1, together with the enable flag, in one IOCTL.
            WUSBHostPALHostConnect_t hostConnect = new WUSBHostPALHostConnect_t();

            // setup host connect construct
            hostConnect.MacAddresses = new MacAddress[2];
            hostConnect.MacAddresses[0] = macAddress1;
            hostConnect.MacAddresses[1] = macAddress2;
            hostConnect.HostConnectEnabled = hostConnectEnabled;

            Log.Logging.Add(string.Format("WirelessUSBPAL.ConnectToMe: {0} & {1} : {2}", macAddress1, macAddress2, hostConnectEnabled), Log.MessageLevel.Informational);
            WUSBErrorCode err = SendCommand(WirelessUsbPALIoctls.IOCTL_WUSB_HOST_PAL_WUSB_HOST_CONNECT, hostConnect);
            if (err == WUSBErrorCode.Success)
            {
                Log.Logging.Add("WirelessUSBPAL.ConnectToMe: Completed", Log.MessageLevel.Informational);
                return true;
            }
            else
            {
                Log.Logging.Add("WirelessUSBPAL.ConnectToMe: FAILED", Log.MessageLevel.Error);
                return false;
            }
        }

        /// <summary>Sets the disconnect device.</summary>
        /// <param name="devAddress">The dev address.</param>
        /// <returns>true/false status of command.</returns>
        internal bool DisconnectDevice(uint devAddress)
        {
            PAL_DISCONNECTDEVICEDATA disconnectDevice = new PAL_DISCONNECTDEVICEDATA();

            // make Device Data structure
            disconnectDevice.DeviceAddress = devAddress;
            // The disconnect reason is always sent as 0; callers cannot choose another reason.
            disconnectDevice.Reason = 0;

            Log.Logging.Add(string.Format("Waiting to send Disconect Device: {0}...", devAddress), Log.MessageLevel.Informational);
            WUSBErrorCode err = SendCommand(WirelessUsbPALIoctls.IOCTL_WUSB_HOST_PAL_DISCONNECT_DEVICE, disconnectDevice);

            if (err == WUSBErrorCode.Success)
            {
                Log.Logging.Add("Waiting to send Disconect Device... Completed", Log.MessageLevel.Informational);
                return true;
            }
            else
            {
                Log.Logging.Add("Waiting to send Disconect Device... FAILED", Log.MessageLevel.Error);
                return false;
            }
        }

        #region Private Functions

        /// <summary>
        /// Sends a request holding only the device address and fills the caller's result structure
        /// through the overload that takes separate input and output. On success it logs CDID,
        /// address and link quality. A failure is logged only as a warning.
        /// </summary>
        private bool QueryDeviceInformation(uint devAddress, ref WUSBHOSTPAL_QUERYDEVICEINFORMATIONDATA_RESULT result)
        {
            WUSBHOSTPAL_QUERYDEVICEINFORMATIONDATA_REQUEST requestDevieInformation = new WUSBHOSTPAL_QUERYDEVICEINFORMATIONDATA_REQUEST();

            // Make Query Data Structure
            requestDevieInformation.DeviceAddress = devAddress;

            Log.Logging.Add(string.Format("Waiting to query device information: {0}...", devAddress), Log.MessageLevel.Informational);

            WUSBErrorCode err = this.SendCommand<WUSBHOSTPAL_QUERYDEVICEINFORMATIONDATA_RESULT>(WirelessUsbPALIoctls.IOCTL_WUSB_HOST_PAL_QUERY_DEVICE_INFORMATION, requestDevieInformation, ref result);
            if (err == WUSBErrorCode.Success)
            {

                Log.Logging.Add(string.Format("CDID          : {0}", result.CDID), Log.MessageLevel.Informational);
                Log.Logging.Add(string.Format("DeviceAddress : {0}", result.DeviceAddress), Log.MessageLevel.Informational);
                Log.Logging.Add(string.Format("LinkQuality   : {0}", result.LinkQuality), Log.MessageLevel.Informational);
                Log.Logging.Add("Waiting to query device information... Completed", Log.MessageLevel.Informational);
                return true;
            }
            else
            {
                Log.Logging.Add("Waiting to query device information... FAILED", Log.MessageLevel.Warning);
                return false;
            }
        }
        #endregion
    }
    #endregion
}
