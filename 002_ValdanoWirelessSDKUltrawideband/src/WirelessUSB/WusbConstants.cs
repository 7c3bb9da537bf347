using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Valdano.Utility.Log;
using Valdano.Wireless.API.Ultrawideband;

namespace Valdano.Wireless.SDK.Ultrawideband.WirelessUSB
{
    /// <summary>
    /// Wireless USB rules that do not depend on a device, and the pairings an earlier (Karen)
    /// installation left behind.
    /// </summary>
    internal static class WusbConstants
    {
        /// <summary>
        /// Addresses with bit 7 set are the ones a host gives devices that are not authenticated
        /// yet.
        /// </summary>
        private const uint UnauthenticatedAddressFlag = 0x80;

        /// <summary>
        /// Where the Karen installation kept its host CHID ("CHID") and, under one subkey per
        /// device CDID, each device's connection key ("CK"), all as braced GUID text.
        /// </summary>
        private static readonly string KarenSettingsKey = @"SOFTWARE\Valdano\Karen\Wireless USB";
        private static readonly string KarenChidValue = "CHID";
        private static readonly string KarenCkValue = "CK";

        /// <summary>
        /// True for an address the host gave an authenticated device: not zero and bit 7 clear.
        /// </summary>
        public static bool IsAuthenticatedAddress(uint usbDeviceAddress)
        {
            return usbDeviceAddress != 0 && (usbDeviceAddress & UnauthenticatedAddressFlag) == 0;
        }

        /// <summary>
        /// Reads the Karen host CHID and the connection contexts of its devices. Returns false when
        /// there are no Karen settings or they hold no CHID; devices whose CDID or key cannot be
        /// read are left out.
        /// </summary>
        public static bool GetKarenWirelessUsbSettings(out WusbRadioId chid, out List<WirelessUsbConnectionContext> contexts)
        {
            chid = WusbRadioId.Empty;
            contexts = new List<WirelessUsbConnectionContext>();

            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(KarenSettingsKey, false))
                {
                    if (rk == null)
                    {
                        return false;
                    }

                    string chidStr = rk.GetValue(KarenChidValue) as string;
                    if (string.IsNullOrEmpty(chidStr))
                    {
                        return false;
                    }
                    chid = new WusbRadioId(new Guid(chidStr));

                    foreach (string cdidStr in rk.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey deviceRk = rk.OpenSubKey(cdidStr, false))
                            {
                                string ckStr = deviceRk == null ? null : deviceRk.GetValue(KarenCkValue) as string;
                                if (!string.IsNullOrEmpty(ckStr))
                                {
                                    WirelessUsbConnectionContext cc = new WirelessUsbConnectionContext();
                                    cc.CHID = chid;
                                    cc.CDID = new WusbRadioId(new Guid(cdidStr));
                                    cc.CK = new WusbRadioId(new Guid(ckStr));
                                    contexts.Add(cc);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logging.Add(ex);
                        }
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            chid = WusbRadioId.Empty;
            return false;
        }
    }
}
