/*
 * Implements quick link for Wireless USB remote radios. Before connecting to a dock or monitor,
 * GetDisconnectDevices collects the other devices of the same kind that are connected, partially
 * connected or virtual-connected, but only when the manager limits that kind to one connection.
 * PerformQuickLink then calls ConnectToMe on the target and disconnects each collected device,
 * first waiting up to 7 seconds while it is still VirtualConnected. CanPerformQuickLink reports
 * false while any device in the manager's list is VirtualConnected. All three methods read
 * UltrawidebandAPI.Manager's shared device list, log and swallow exceptions, and return whatever
 * result they had reached.
 */
using System;
using System.Collections.Generic;
using Valdano.Utility.Log;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.Core;
using Valdano.Utility.WindowsAPI;
using System.Windows.Forms;

namespace Valdano.WusbLite
{
    public static class DeviceHelper
    {
        /// <summary>
        /// Return all devices that could be disconnected after we connect to 
        /// the remote device
        /// </summary>
        /// <param name="remoteDevice"></param>
        /// <returns></returns>
        private static List<WirelessUsbRemoteRadio> GetDisconnectDevices(WirelessUsbRemoteRadio remoteDevice)
        {
            // Created up front so an error yields an empty list rather than null.
            List<WirelessUsbRemoteRadio> disconnectedDevices = new List<WirelessUsbRemoteRadio>();
            ValdanoWusbDeviceType deviceType;
            try
            {
                // A null remoteDevice throws here; the catch logs it and the empty list is
                // returned.
                deviceType = remoteDevice.ValdanoDeviceType;
                //only dock or monitors need to be checked
                if ((UltrawidebandHelper.IsDock(deviceType) && UltrawidebandAPI.Manager.LimitConnectedDockDevicesToOne) ||
                    (UltrawidebandHelper.IsMonitor(deviceType) && UltrawidebandAPI.Manager.LimitConnectedMonitorDevicesToOne))
                {
                    foreach (WirelessUsbRemoteRadio wusbDevice in UltrawidebandAPI.Manager.WirelessProtocols.SafeList)
                    {
                        // Reference comparison, so the target itself is never collected.
                        if (wusbDevice != remoteDevice)
                        {
                            // Both IsDock and IsMonitor must match the target's, so a dock target
                            // gathers only other docks and a monitor target only other monitors.
                            if (UltrawidebandHelper.IsDock(wusbDevice.ValdanoDeviceType) == UltrawidebandHelper.IsDock(deviceType))
                            {
                                if (UltrawidebandHelper.IsMonitor(wusbDevice.ValdanoDeviceType) == UltrawidebandHelper.IsMonitor(deviceType))
                                {
                                    //ok so we have a device of the same kind and it is connected
                                    if (wusbDevice.ConnectionState == WirelessProtocolConnectionState.Connected
                                        || wusbDevice.ConnectionState == WirelessProtocolConnectionState.Partial
                                        || wusbDevice.ConnectionState == WirelessProtocolConnectionState.VirtualConnected)
                                    {
                                        //we have a device connected add it to the list to be checked
                                        //after we connect to the remote device
                                        disconnectedDevices.Add(wusbDevice);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return disconnectedDevices;
        }

        public static bool CanPerformQuickLink()
        {
            bool canQuickLink = true;

            try
            {
                // A single VirtualConnected device blocks quick link; an empty list, or an
                // exception while reading it, leaves the result true.
                foreach (WirelessUsbRemoteRadio wusbDevice in UltrawidebandAPI.Manager.WirelessProtocols.SafeList)
                {
                    if (wusbDevice.ConnectionState == WirelessProtocolConnectionState.VirtualConnected)
                    {
                        canQuickLink = false;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            return canQuickLink;
        }

        /// <summary>
        /// This automatically disconnects any devices that must not
        /// be connected after connecting to the desired device
        /// </summary>
        /// <param name="remoteDevice"></param>
        /// <returns></returns>
        public static bool PerformQuickLink(IWin32Window parent, WirelessUsbRemoteRadio remoteDevice)
        {
            List<WirelessUsbRemoteRadio> oldDevices = new List<WirelessUsbRemoteRadio>();
            bool connectStatus = false;
            bool shouldDisconnect = false;

            try
            {
                // Collected before connecting, so the list reflects which devices were connected
                // before the target was.
                oldDevices = GetDisconnectDevices(remoteDevice);
                if (oldDevices != null && oldDevices.Count > 0)
                {
                    shouldDisconnect = true;
                }
                
                // This result is returned whatever happens to the disconnects that follow.
                connectStatus = remoteDevice.ConnectToMe();

                if (shouldDisconnect)
                {
                    AccurateTimer timer;
                    foreach (WirelessUsbRemoteRadio wusbDevice in oldDevices)
                    {
                        // A fresh timer per device gives each one its own 7000 ms budget.
                        timer = new AccurateTimer();
                        // Polls every 50 ms, so a device stuck in VirtualConnected takes about 140
                        // passes before the timeout; DoEvents keeps the window's messages pumping
                        // while it waits.
                        while (wusbDevice.ConnectionState == WirelessProtocolConnectionState.VirtualConnected)
                        {
                            if (timer.HasTimerElapsed(7000))
                            {
                                break;
                            }
                            System.Threading.Thread.Sleep(50);
                            Application.DoEvents();
                            Logging.Add("DeviceHelper.PerformQuickLink: Device is connecting, waiting...", MessageLevel.Debug);
                        }
                        // Called after the wait whether the device left VirtualConnected or the
                        // timer ran out.
                        wusbDevice.Disconnect();
                    }
                }
                
            }
            catch (Exception ex)
            {
                // An exception partway through skips the remaining disconnects, though
                // connectStatus may already be true.
                Logging.Add(ex);
            }
            return connectStatus;
        }
    }
}
