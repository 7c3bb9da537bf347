/*
 * Turns raw radio-controller data into SDK values and reads per-device overrides from the
 * registry. A 16-byte channel bitmap becomes a flags value of PHY channels, and single channels
 * map to band flags. Region identifiers and comma-separated scan order strings are converted the
 * same way. The beacon parsers share one layout: a fixed beacon-parameters block at offset 0, then
 * a run of information elements, each a header followed by bLength payload bytes. They differ only
 * in which elements they decode. The registry getters all go through
 * RetrieveBestMatchingHardwareObject, which needs the VID/PID/REV values that ParseVidPid extracts
 * from a device path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valdano.Utility;
using Valdano.Utility.WindowsAPI;
using Valdano.Utility.Log;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using Valdano.Wireless.Core;
using Valdano.Wireless.API.Ultrawideband;

namespace Valdano.Wireless.SDK.Ultrawideband
{
    /// <summary>
    /// Utility class to take care of common calculations and operartions between the interop layer and the UWBA.
    /// </summary>
    internal static class UrcHelper
    {
        #region String Constants

        /// <summary>
        /// Key paths under HKEY_LOCAL_MACHINE, passed as regPath to the registry getters below;
        /// DwaDevice returns DwaRegistryString from its RegistryDevicePath property.
        /// </summary>
        public static readonly string UrcRegistryString = @"SOFTWARE\Valdano\Certificates\Drivers\URC";
        public static readonly string HwaRegistryString = @"SOFTWARE\Valdano\Certificates\Drivers\URC";
        public static readonly string DwaRegistryString = @"SOFTWARE\Valdano\Certificates\Drivers\DWA";
        /// <summary>
        /// These are value names looked up inside the matched hardware subkey, not the values
        /// themselves; the type stored in the registry decides which getter can read each one.
        /// </summary>
        public static readonly string WorkAroundFlags1 = "Workarounds";
        public static readonly string WorkAroundFlags2 = "Workarounds2";
        public static readonly string WorkAroundFlags3 = "Workarounds3";
        public static readonly string WorkAroundFlags4 = "Workarounds4";
        /// <summary>
        /// Read by IsPrePairingCheckEnabled, which only accepts a string value such as "True" or
        /// "false".
        /// </summary>
        public static readonly string PalPrepairedInfoValueName = "PrePairedCheck";
        public static readonly string UrcFirmwareUpdateVersion = "UpdateVersion";
        public static readonly string PhyRateOverride = "PhyRate";
        public static readonly string PowerLevel = "PowerLevel";
        public static readonly string BandwidthFlag = "Bandwidth";
        public static readonly string MaxPacketSizeOverride = "MaxPacketSizeOverride";
        public static readonly string ScanOrderFlag = "ScanOrder";

        #endregion

        /// <summary>
        /// Each of the 128 bits stands for one channel, read most significant bit first within each
        /// byte. Bit position chan maps to the enum name Channel_{chan+1}. For example, byte 1 =
        /// 0x80 is chan 8, which gives Channel_9, and byte 0 = 0x01 is chan 7, which gives
        /// Channel_8.
        /// </summary>
        public static void LoadSupportedChannelMap( Byte[] channelMap, out UwbPhyChannels supportedChannels )
        {
            // The length check runs before supportedChannels is assigned, so bad input produces an
            // exception rather than an empty result.
            if (channelMap == null || channelMap.Length != 16)
            {
                throw new ArgumentException("channelMap must be non-null and 16 bytes.");
            }

            // The out parameter must be assigned on every path, so the result starts with no
            // channels set and bits are OR-ed in.
            supportedChannels = 0;

            try
            {
                //convert bit-map array to bool array
                for (Int32 chan = 0; chan < (8 * 16); chan++)
                {
                    //loop through each bit, start at bit 0
                    Int32 bitmask = (Byte)((Byte)(1 << (7 - (chan % 8))));
                    // The mask is 1 << (7 - chan % 8), so chan 0 tests 0x80 and chan 7 tests 0x01
                    // of the same byte.
                    if ((channelMap[chan / 8] & bitmask) > 0)
                    {
                        // Bit positions are zero-based, but the enum names are one-based.
                        int chanId = chan + 1;
                        try
                        {
                            // Enum.Parse throws for a name the enum does not define. The inner
                            // catch logs that one bit and keeps scanning, so one unknown channel
                            // does not drop the rest.
                            supportedChannels |= (UwbPhyChannels)Enum.Parse( typeof( UwbPhyChannels ), string.Format("Channel_{0}", chanId.ToString()));
                        }
                        catch ( Exception ex )
                        {
                            Logging.Add( ex );
                        }
                    }
                }                
            }
            catch ( Exception ex )
            {
                // Any channels already OR-ed in before a failure stay in the result.
                Logging.Add( ex );
            }
        }

        /// <summary>
        /// Switches on one exact value, so an unlisted channel or a combined flags value returns 0.
        /// Channels 9–12, 25–28 and 49–52 each map to three bands. Channels 13–15, 29–31 and 53–55
        /// map to a single band each. Channels 72–74, 88–90 and 112–114 map to pairs of bands.
        /// </summary>
        public static UwbBands GetUwbBands( UwbPhyChannels phyChannel )
        {
            UwbBands retVal = 0;
            switch ( phyChannel )
            {
                case UwbPhyChannels.Channel_9:
                case UwbPhyChannels.Channel_10:
                case UwbPhyChannels.Channel_11:
                case UwbPhyChannels.Channel_12:
                    retVal = UwbBands.Band1 | UwbBands.Band2 | UwbBands.Band3;
                    break;

                case UwbPhyChannels.Channel_13:
                    retVal = UwbBands.Band1;
                    break;
                case UwbPhyChannels.Channel_14:
                    retVal = UwbBands.Band2;
                    break;
                case UwbPhyChannels.Channel_15:
                    retVal = UwbBands.Band3;
                    break;

                case UwbPhyChannels.Channel_25:
                case UwbPhyChannels.Channel_26:
                case UwbPhyChannels.Channel_27:
                case UwbPhyChannels.Channel_28:
                    retVal = UwbBands.Band7 | UwbBands.Band8 | UwbBands.Band9;
                    break;

                case UwbPhyChannels.Channel_29:
                    retVal = UwbBands.Band7;
                    break;
                case UwbPhyChannels.Channel_30:
                    retVal = UwbBands.Band8;
                    break;
                case UwbPhyChannels.Channel_31:
                    retVal = UwbBands.Band9;
                    break;

                case UwbPhyChannels.Channel_49:
                case UwbPhyChannels.Channel_50:
                case UwbPhyChannels.Channel_51:
                case UwbPhyChannels.Channel_52:
                    retVal = UwbBands.Band9 | UwbBands.Band10 | UwbBands.Band11;
                    break;

                case UwbPhyChannels.Channel_53:
                    retVal = UwbBands.Band9;
                    break;
                case UwbPhyChannels.Channel_54:
                    retVal = UwbBands.Band10;
                    break;
                case UwbPhyChannels.Channel_55:
                    retVal = UwbBands.Band11;
                    break;

                case UwbPhyChannels.Channel_72:
                    retVal = UwbBands.Band1 | UwbBands.Band2;
                    break;
                case UwbPhyChannels.Channel_73:
                    retVal = UwbBands.Band1 | UwbBands.Band3;
                    break;
                case UwbPhyChannels.Channel_74:
                    retVal = UwbBands.Band2 | UwbBands.Band3;
                    break;

                case UwbPhyChannels.Channel_88:
                    retVal = UwbBands.Band7 | UwbBands.Band8;
                    break;
                case UwbPhyChannels.Channel_89:
                    retVal = UwbBands.Band7 | UwbBands.Band9;
                    break;
                case UwbPhyChannels.Channel_90:
                    retVal = UwbBands.Band8 | UwbBands.Band9;
                    break;

                case UwbPhyChannels.Channel_112:
                    retVal = UwbBands.Band9 | UwbBands.Band10;
                    break;
                case UwbPhyChannels.Channel_113:
                    retVal = UwbBands.Band9 | UwbBands.Band11;
                    break;
                case UwbPhyChannels.Channel_114:
                    retVal = UwbBands.Band10 | UwbBands.Band11;
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Both Korea identifiers collapse into one WiMedia code, and every other region becomes
        /// Unknown.
        /// </summary>
        public static WiMediaRegionCodes RegionToRegion( RegionIdentifier region )
        {
            WiMediaRegionCodes retVal = WiMediaRegionCodes.Unknown;

            switch ( region )
            {
                case RegionIdentifier.Europe:
                    retVal = WiMediaRegionCodes.Europe;
                    break;
                case RegionIdentifier.Japan:
                    retVal = WiMediaRegionCodes.Japan;
                    break;
                case RegionIdentifier.Korea:
                case RegionIdentifier.Korea_5GHz:
                    retVal = WiMediaRegionCodes.Korea;
                    break;
                case RegionIdentifier.Russia:
                    retVal = WiMediaRegionCodes.Russia;
                    break;
                default:
                    retVal = WiMediaRegionCodes.Unknown;
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Keeps the input order and any duplicates. For example, "Channel_9,Channel_13" gives
        /// [Channel_9, Channel_13]. Entries that Enum.Parse rejects are logged and skipped, and a
        /// null or empty string gives an empty list.
        /// </summary>
        public static List<UwbPhyChannels> ParseScanOrder( string scanOrder )
        {
            List<UwbPhyChannels> retVal = new List<UwbPhyChannels>();

            if ( !string.IsNullOrEmpty( scanOrder ) )
            {
                foreach ( string chan in scanOrder.Split( ',' ) )
                {
                    try
                    {
                        retVal.Add( (UwbPhyChannels)Enum.Parse( typeof( UwbPhyChannels ), chan ) );
                    }
                    catch
                    {
                        Logging.Add( string.Format( "Malformed ScanOrder value {0}", chan ), MessageLevel.Warning );
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns true when latestInfo is newer than dongleInfo. Major goes in the high 16 bits
        /// and Minor in the low 16, so the pair compares as one number, and Build only breaks a
        /// tie. For example, dongle 1.2.5 and latest 1.2.7 both pack to 0x00010002; then 7 &gt; 5,
        /// so the result is true. Revision is never compared.
        /// </summary>
        public static bool VersionCompare( Version dongleInfo, Version latestInfo )
        {
            bool retVal = false;

            UInt32 latest = (UInt32)latestInfo.Major << 16 | (UInt32)latestInfo.Minor;
            UInt32 current = (UInt32)dongleInfo.Major << 16 | (UInt32)dongleInfo.Minor;

            if ( latest > current )
            {
                retVal = true;
            }
            else if ( ( latest == current ) && ( latestInfo.Build > dongleInfo.Build ) )
            {
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Returns a notification only when the beacon carries an application-specific element with
        /// the matching vendor value. Otherwise it returns null. A later matching element replaces
        /// the object built from an earlier one. The friendly name is gathered separately and
        /// attached at the end, because the identification element may come before or after the
        /// vendor element.
        /// </summary>
        public static ValdanoBeaconRecievedNotification ParseValdanoASIEData( ref URC_SCANRESULT_EVENT_HEADER scanResult )
        {
            WIMEDIA_IE_HEADER ieHeader = new WIMEDIA_IE_HEADER();
            MAC_BeaconParameters_t bcnParams = new MAC_BeaconParameters_t();
            int offset = 0;
            WimediaAsieHeader asieHeader = new WimediaAsieHeader();
            ValdanoBeaconRecievedNotification retVal = null;
            string friendlyName = null;
            int ieDataOffset = 0;

            try
            {
                // Beacons shorter than the fixed parameter block yield null without walking any
                // elements.
                if ( ( scanResult.beaconInfo != null ) && ( scanResult.BeaconInfoLength >= MAC_BeaconParameters_t.SizeOf ) )
                {
                    MarshalHelper.ByteArrayToObject( scanResult.beaconInfo, 0, ref bcnParams );
                    offset = MAC_BeaconParameters_t.SizeOf;

                    //loop through IEs in the payload
                    while ( offset < scanResult.BeaconInfoLength )
                    {
                        // In this parser, offset moves past the header right away, so the step at
                        // the end of the loop adds only bLength. IsHostDrp keeps offset at the
                        // header and adds both sizes at once.
                        ieHeader = new WIMEDIA_IE_HEADER( scanResult.beaconInfo, offset );
                        //move offset past the IE header.
                        offset += WIMEDIA_IE_HEADER.SizeOf;

                        if ( ieHeader.bElementID == WIMEDIA_IE_HEADER.WiMediaElementId.WIMEDIA_IE_APPLICATION_SPECIFIC_IE )
                        {
                            // The vendor value is the first two payload bytes, read by
                            // BitConverter in the platform's byte order.
                            ushort vendor = BitConverter.ToUInt16( scanResult.beaconInfo, offset );
                            if ( vendor == 275 )
                            {
                                retVal = new ValdanoBeaconRecievedNotification();
                                retVal.DeviceAddress = bcnParams.DeviceIdentifier;
                                retVal.WimediaDevAddr = scanResult.DeviceAddress;

                                //loop through ASIEs within the Application Specific IE, skip vendor specifier
                                for ( int asieOffset = WimediaAsieVendorSpecifier.SizeOf; asieOffset < ieHeader.bLength; asieOffset += ( asieHeader.ASIE_Length + WimediaAsieHeader.SizeOf ) )
                                {
                                    // asieOffset is relative to the payload start and begins past
                                    // the vendor specifier. asieHeader lives outside the loop so
                                    // the for-increment can use the header just parsed. For
                                    // example, an ASIE with ASIE_Length 4 moves the next one
                                    // forward by 4 plus WimediaAsieHeader.SizeOf.
                                    asieHeader = new WimediaAsieHeader( scanResult.beaconInfo, offset + asieOffset );
                                    // Stops the sub-element walk when an ASIE's declared length
                                    // would run past the end of the beacon array.
                                    if ( ( offset + asieOffset + asieHeader.ASIE_Length ) > scanResult.beaconInfo.Length )
                                    {
                                        break;
                                    }

                                    // ieDataOffset points at the ASIE body, just after its header;
                                    // most of the cases below read from there.
                                    ieDataOffset = offset + asieOffset + WimediaAsieHeader.SizeOf;

                                    switch ( (ValdanoAsieTypes)asieHeader.ASIE_ID )
                                    {
                                        case ValdanoAsieTypes.VALDANO_ASIE_WUSB_DEVICE_VERSION_ID:
                                            // The firmware version is the 16-bit value at body
                                            // bytes 4–5, stored as a decimal string.
                                            UInt16 firmwareVersion = BitConverter.ToUInt16( scanResult.beaconInfo, ieDataOffset + 4 );
                                            retVal.FirmwareVersion = string.Format( "{0}", firmwareVersion );
                                            break;

                                        case ValdanoAsieTypes.VALDANO_ASIE_WUSB_DEVICE_INFORMATION_ID:
                                            // Copies exactly WusbRadioId.SizeOf bytes from the
                                            // start of the body.
                                            byte[] radioId = new byte[ WusbRadioId.SizeOf ];
                                            Buffer.BlockCopy( scanResult.beaconInfo, ieDataOffset, radioId, 0, radioId.Length );
                                            retVal.CDID = new WusbRadioId( radioId );
                                            break;

                                        case ValdanoAsieTypes.VALDANO_ASIE_WUSB_CAPABILITIES_IE_ID:
                                            // Unlike the other cases, the capabilities struct is
                                            // built from the ASIE start, including its header, not
                                            // from ieDataOffset.
                                            ASIECapabilities_IE capabilities = new ASIECapabilities_IE( scanResult.beaconInfo, offset + asieOffset );
                                            retVal.LongPinSupport = capabilities.SupportsLongPinAssociation;
                                            retVal.HostConnectSupport = capabilities.SupportsHostConnect;
                                            retVal.AutoAssociateSupport = capabilities.SupportsAutoAssociation;
                                            retVal.IsBootSelectable = capabilities.SupportsRemoteBootSelect;
                                            break;

                                        case ValdanoAsieTypes.VALDANO_ASIE_WUSB_DEVICE_TYPE_ID:
                                            // The device type is the first 16-bit value of the
                                            // body, cast straight to the enum with no range check.
                                            retVal.DeviceType = (Valdano.Wireless.API.Ultrawideband.WirelessUSB.ValdanoWusbDeviceType)BitConverter.ToUInt16( scanResult.beaconInfo, ieDataOffset );
                                            break;

                                        case ValdanoAsieTypes.VALDANO_ASIE_MULTIPLE_RADIO_ID:
                                            // Inside a for loop, continue still runs the
                                            // increment, so a body shorter than 6 bytes is skipped
                                            // and the walk moves to the next ASIE.
                                            if ( asieHeader.ASIE_Length < 6 )
                                                continue;

                                            // The linked radio address is a 6-byte MAC address
                                            // taken from the start of the body.
                                            byte[] linkedDevAddr = new byte[ 6 ];
                                            Buffer.BlockCopy( scanResult.beaconInfo, ieDataOffset, linkedDevAddr, 0, 6 );
                                            retVal.LinkedRadioAddress = new MacAddress( linkedDevAddr );
                                            break;
                                        // The host-connect ASIE shares the default path, so it is
                                        // logged as unknown and not decoded.
                                        case ValdanoAsieTypes.VALDANO_ASIE_WUSB_HOST_CONNECT_CONNECT_IE_ID:
                                        default:
                                            Logging.Add( string.Format( "ParseValdanoASIEData: {0} unknown ASIE Type.", asieHeader.ASIE_ID ), MessageLevel.Warning );
                                            break;
                                    } //endswitch
                                }
                            } // endif vendor
                        }
                        else if ( ieHeader.bElementID == WIMEDIA_IE_HEADER.WiMediaElementId.WIMEDIA_IE_IDENTIFICATION )
                        {
                            Wimedia_Identification_IE ident = new Wimedia_Identification_IE();
                            // offset already points past the header here, so the identification
                            // struct is read from the payload. bLength tells ParseIdentDataList
                            // how much to parse.
                            MarshalHelper.ByteArrayToObject<Wimedia_Identification_IE>( scanResult.beaconInfo, offset, ref ident );
                            
                            // The break leaves only this inner loop. Within one element the first
                            // NameString wins, but a later identification element overwrites
                            // friendlyName.
                            foreach ( WiMedia_DeviceIdentification devInfo in ident.ParseIdentDataList( ieHeader.bLength ) )
                            {
                                if ( devInfo.DeviceInfoType == WiMedia_DeviceIdentification.DeviceInfoTypeEnum.NameString )
                                {
                                    friendlyName = devInfo.Name;
                                    break;
                                }
                            }
                        }

                        //move offset to the next element.
                        offset += ieHeader.bLength;
                    }
                    
                    // A name found without a matching vendor element is dropped, because there is
                    // no object to carry it.
                    if ( retVal != null )
                    {
                        retVal.FriendlyName = friendlyName;
                    }
                }
            }
            catch ( Exception ex )
            {
                // If reading fails mid-walk, such as a BitConverter read past the array end, the
                // partly filled object is still returned, with FriendlyName unset.
                Logging.Add( ex );
            }

            return retVal;
        }

        /// <summary>
        /// Reads only the fixed parameter block. When it returns false, macAddress keeps whatever
        /// the caller passed in.
        /// </summary>
        public static bool ParseBeaconMacAddress( ref URC_SCANRESULT_EVENT_HEADER scanResult, ref MacAddress macAddress)
        {
            bool retVal = false;
            MAC_BeaconParameters_t bcnParams = new MAC_BeaconParameters_t();

            try
            {
                if ((scanResult.beaconInfo != null) && (scanResult.BeaconInfoLength >= MAC_BeaconParameters_t.SizeOf))
                {
                    MarshalHelper.ByteArrayToObject(scanResult.beaconInfo, 0, ref bcnParams);
                    macAddress = bcnParams.DeviceIdentifier;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            return retVal;
        }

        /// <summary>
        /// Returns true when any DRP element in the beacon has its owner flag set. masAllocated
        /// accumulates, per allocation, the count of set zone bits times the count of set MAS bits.
        /// For example, ZoneBitmap 0x0003 (2 zones) and MASBitmap 0x00F0 (4 slots) add 8.
        /// masAllocated is a byte, so totals wrap modulo 256.
        /// </summary>
        public static bool IsHostDrp( ref URC_SCANRESULT_EVENT_HEADER scanResult, ref byte masAllocated )
        {
            bool retVal = false;
            WIMEDIA_IE_HEADER ieHeader = new WIMEDIA_IE_HEADER();
            MAC_BeaconParameters_t bcnParams = new MAC_BeaconParameters_t();
            int offset = 0;
            WIMEDIA_DRP_IE drpIe = new WIMEDIA_DRP_IE();

            try
            {
                // Reset before any check, so every false return reports 0 slots.
                masAllocated = 0;

                if ( ( scanResult.beaconInfo != null ) && ( scanResult.BeaconInfoLength >= MAC_BeaconParameters_t.SizeOf ) )
                {
                    MarshalHelper.ByteArrayToObject( scanResult.beaconInfo, offset, ref bcnParams );
                    offset = MAC_BeaconParameters_t.SizeOf;

                    //loop through IEs in the payload
                    while ( offset < scanResult.BeaconInfoLength )
                    {
                        // offset stays at the header start, so both the DRP read below and the
                        // loop's final step count the header.
                        ieHeader = new WIMEDIA_IE_HEADER( scanResult.beaconInfo, offset );

                        if ( ieHeader.bElementID == WIMEDIA_IE_HEADER.WiMediaElementId.WIMEDIA_IE_DISTRIBUTED_RESERVATION_PROTOCOL )
                        {
                            // The DRP struct is read from the element start, header included.
                            MarshalHelper.ByteArrayToObject( scanResult.beaconInfo, offset, ref drpIe );

                            if ( drpIe.IsOwner )
                            {
                                retVal = true;

                                for ( int index = 0; index < drpIe.NumberOfDrpAllocations; index++ )
                                {
                                    // Stops when NumberOfDrpAllocations claims more entries than
                                    // the read array holds.
                                    if ( index > ( drpIe.DrpAllocations.Length - 1 ) )
                                    {
                                        break;
                                    }

                                    // An allocation with an empty zone or MAS bitmap contributes
                                    // nothing, since the product would be 0 anyway.
                                    if ( ( drpIe.DrpAllocations[ index ].ZoneBitmap > 0 ) && ( drpIe.DrpAllocations[ index ].MASBitmap > 0 ) )
                                    {
                                        byte slots = 0;
                                        byte zones = 0;
                                        ushort mask = 1;
                                        // Counts set bits across all 16 positions of both bitmaps
                                        // in one pass, shifting a single mask.
                                        for ( int bit = 0; bit < 16; bit++ )
                                        {
                                            if ( ( drpIe.DrpAllocations[ index ].ZoneBitmap & mask ) > 0 )
                                            {
                                                zones++;
                                            }

                                            if ( ( drpIe.DrpAllocations[ index ].MASBitmap & mask ) > 0 )
                                            {
                                                slots++;
                                            }
                                            mask = (ushort)( mask << 1 );
                                        }
                                        masAllocated += (byte)( slots * zones );
                                    }
                                }

                                // Logs the running total after each owned DRP element, so with
                                // several such elements the later lines include the earlier
                                // counts.
                                Logging.Add( string.Format( "UrcHelper.IsHostDrp: {0} has {1} MAS Allocated.", bcnParams.DeviceIdentifier, masAllocated ) );
                            }
                        }

                        //move offset to the next element.
                        offset += ieHeader.bLength + WIMEDIA_IE_HEADER.SizeOf;
                    }
                }
            }
            catch ( Exception ex )
            {
                Logging.Add( ex );
            }

            return retVal;
        }

        /// <summary>
        /// Walks the same element layout as IsHostDrp, stepping by Marshal.SizeOf of the header
        /// plus bLength. There is no try/catch here, so a failed read propagates to the caller.
        /// </summary>
        public static uint GetBeaconDevAddr( ref URC_SCANRESULT_EVENT_HEADER scanResult )
        {
            WIMEDIA_IE_HEADER ieHeader = new WIMEDIA_IE_HEADER();
            MAC_BeaconParameters_t bcnParams = new MAC_BeaconParameters_t();
            int offset = 0;
            WIMEDIA_DRP_IE drpIe = new WIMEDIA_DRP_IE();

            if ( ( scanResult.beaconInfo != null ) && ( scanResult.BeaconInfoLength > MAC_BeaconParameters_t.SizeOf ) )
            {
                MarshalHelper.ByteArrayToObject( scanResult.beaconInfo, offset, ref bcnParams );
                offset = Marshal.SizeOf( typeof( MAC_BeaconParameters_t ) );

                //loop through IEs in the payload
                while ( offset < scanResult.BeaconInfoLength )
                {
                    MarshalHelper.ByteArrayToObject( scanResult.beaconInfo, offset, ref ieHeader );

                    if ( ieHeader.bElementID == WIMEDIA_IE_HEADER.WiMediaElementId.WIMEDIA_IE_BEACON_PERIOD_OCCUPANCY )
                    {
                    }
                    else if ( ieHeader.bElementID == WIMEDIA_IE_HEADER.WiMediaElementId.WIMEDIA_IE_DISTRIBUTED_RESERVATION_PROTOCOL )
                    {
                        MarshalHelper.ByteArrayToObject( scanResult.beaconInfo, offset, ref drpIe );
                    }

                    //move offset to the next element.
                    offset += ( ieHeader.bLength + Marshal.SizeOf( typeof( WIMEDIA_IE_HEADER ) ) );
                }
            }

            return 0;
        }

        /// <summary>
        /// Only a registry string that bool.TryParse accepts can enable the check. A DWORD, a
        /// missing value or unparsable text all give false.
        /// </summary>
        public static bool IsPrePairingCheckEnabled( string regPath, ushort VID, ushort PID, ushort REV )
        {
            object prePairingCheck = null;
            bool preferredChecks = false;

            prePairingCheck = RetrieveBestMatchingHardwareObject( regPath, VID, PID, REV, PalPrepairedInfoValueName );

            if ( prePairingCheck != null
                && prePairingCheck is string )
            {
                bool.TryParse( prePairingCheck as string, out preferredChecks );
            }

            return preferredChecks;
        }

        /// <summary>
        /// Registry DWORDs come back as Int32, whose bits are taken as they are (0x80000000 reads
        /// back as -2147483648). Any other type, or a missing value, yields defaultvalue.
        /// </summary>
        public static UInt32 GetUIntValueFromRegistry( string regPath, ushort VID, ushort PID, ushort REV, string valueName, UInt32 defaultvalue )
        {
            object value = UrcHelper.RetrieveBestMatchingHardwareObject( regPath, VID, PID, REV, valueName );
            UInt32 retValue = defaultvalue;
            if ( value != null )
            {
                if ( value is UInt32 || value is Int32 )
                {
                    // A boxed Int32 has to be unboxed as Int32 before converting, because unboxing
                    // straight to UInt32 would throw.
                    retValue = value is Int32 ? (UInt32)(Int32)value : (UInt32)value;
                }
            }

            return retValue;
        }

        /// <summary>
        /// The path is lowercased so both patterns match either case. vid_/pid_ is tried first,
        /// then ven_/dev_. The leading greedy .* makes the last occurrence in the path win. For
        /// example, "...vid_1234&amp;pid_5678..." gives VID 0x1234 and PID 0x5678. REV is always
        /// left 0. An empty or over-long hex group makes Convert.ToUInt16 throw, and the exception
        /// is logged.
        /// </summary>
        public static void ParseVidPid( string devicePath, out ushort VID, out ushort PID, out ushort REV )
        {
            VID = 0;
            PID = 0;
            REV = 0;
            try
            {
                //parse the VID and PID from the adapter path
                if ( devicePath != null )
                {
                    devicePath = devicePath.ToLower();
                    Match regmatch = Regex.Match( devicePath, @".*vid_([a-f0-9]*)&pid_([a-f0-9]*).*$" );
                    if ( regmatch.Success )
                    {
                        VID = Convert.ToUInt16( regmatch.Groups[ 1 ].Value, 16 );
                        PID = Convert.ToUInt16( regmatch.Groups[ 2 ].Value, 16 );
                    }
                    else // adapter supports older standard
                    {
                        regmatch = Regex.Match( devicePath, @".*ven_([a-f0-9]*)&dev_([a-f0-9]*).*$" );
                        if ( regmatch.Success )
                        {
                            VID = Convert.ToUInt16( regmatch.Groups[ 1 ].Value, 16 );
                            PID = Convert.ToUInt16( regmatch.Groups[ 2 ].Value, 16 );
                        }
                    }
                }
            }
            catch ( Exception ex )
            {
                Logging.Add( ex );
            }
        }

        /// <summary>
        /// Builds candidate subkey names from most to least specific: VID/PID/REV, then VID/PID,
        /// then VID alone, each in VID_ and VEN_ form, then two all-zero catch-alls. For example,
        /// VID 0x1234, PID 0x0001 and REV 0x0100 give "VID_1234&amp;PID_0001&amp;REV0100" first.
        /// The REV candidates have no underscore before the digits. Returns null when nothing
        /// matches.
        /// </summary>
        public static object RetrieveBestMatchingHardwareObject( string regPath, ushort VID, ushort PID, ushort REV, string valueName )
        {
            object retValue = null;
            RegistryKey rootKey = null;
            try
            {
                // The root key is opened read-only; a missing key leaves the result null.
                rootKey = Registry.LocalMachine.OpenSubKey( regPath, false );
                if ( rootKey != null )
                {
                    string[] subkey = rootKey.GetSubKeyNames();

                    //ven_%04x&dev_%04x&rev_%04x
                    //try to exactly reference the device with its PID,VID and REV
                    string[] possibleSubKeys = new string[] {
                        string.Format("VID_{0:X4}&PID_{1:X4}&REV{2:X4}",VID,PID,REV),
                        string.Format("VEN_{0:X4}&DEV_{1:X4}&REV{2:X4}",VID,PID,REV),
                        string.Format("VID_{0:X4}&PID_{1:X4}",VID,PID),
                        string.Format("VEN_{0:X4}&DEV_{1:X4}",VID,PID),
                        string.Format("VID_{0:X4}",VID),
                        string.Format("VEN_{0:X4}",VID),
                        @"VID_0000&PID_0000",
                        @"VEN_0000&DEV_0000"
                    };

                    // The outer loop sets priority. A candidate subkey that exists but lacks
                    // valueName falls through to the next, less specific candidate.
                    foreach ( string currentSubKeyId in possibleSubKeys )
                    {
                        foreach ( string key in subkey )
                        {
                            // Subkey names are compared without regard to case, so "vid_1234" on
                            // disk still matches "VID_1234".
                            if ( key.ToLower() == currentSubKeyId.ToLower() )
                            {
                                RegistryKey hardwareSubKey = null;
                                try
                                {
                                    hardwareSubKey = rootKey.OpenSubKey( currentSubKeyId );
                                    if ( hardwareSubKey != null )
                                    {
                                        object value = hardwareSubKey.GetValue( valueName );
                                        if ( value != null )
                                        {
                                            retValue = value;
                                        }
                                    }
                                }
                                catch ( Exception ex )
                                {
                                    // A failure on one subkey is logged, and the search goes on
                                    // with the remaining candidates.
                                    Logging.Add( ex );
                                }
                                finally
                                {
                                    if ( hardwareSubKey != null )
                                    {
                                        hardwareSubKey.Close();
                                    }
                                    hardwareSubKey = null;
                                }
                            }
                            // Both loops stop at the first non-null value, so a more specific
                            // match always beats a broader one.
                            if ( retValue != null )
                            {
                                break;
                            }
                        }
                        if ( retValue != null )
                        {
                            break;
                        }
                    }
                }
            }
            catch ( Exception exception )
            {
                // Failures while opening or listing the root key are logged as critical, and the
                // method returns null.
                Logging.Add( "Exception thrown while reading Certificate's from registry: " + exception.Message, MessageLevel.Critical );
            }
            finally
            {
                if ( rootKey != null )
                {
                    rootKey.Close();
                }
                rootKey = null;
            }

            return retValue;
        }
    }
}
