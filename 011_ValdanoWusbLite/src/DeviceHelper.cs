/*
 * Connects, disconnects and changes connection security for Wireless USB remote radios from the
 * UI. When the manager limits connected docks or monitors to one, GetDisconnectDevices finds the
 * other device of the same kind that is connected or connecting. PerformQuickLink disconnects
 * those devices after asking the target to connect, and SwitchConnectionSecurity downgrades one of
 * them before toggling security. Parent, set by the caller, owns the warning dialog. Exceptions
 * are logged and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.Core;
using Valdano.WusbLite.WindowsSkin;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;

namespace Valdano.WusbLite
{
    public static class DeviceHelper
    {
        /// <summary>
        /// Owner window for the dock-disconnect warning dialog shown by SwitchConnectionSecurity.
        /// </summary>
        private static IWin32Window fParent;
        public static IWin32Window Parent
        {
            get
            {
                return fParent;
            }
            set
            {
                fParent = value;
            }
        }
        
        /// <summary>
        /// Acts as a toggle: disconnects a connected device and tries to connect anything else. The
        /// attempt may be refused by ConnectDevice.
        /// </summary>
        public static void SwitchConnectionState(WirelessUsbRemoteRadio remoteDevice)
        {
            try
            {
                WirelessProtocolConnectionState state = remoteDevice.ConnectionState;
                // ConnectedInterferenceCheck and Connected both count as connected. Any other state, including
                // Connecting, leads to a connect attempt.
                if (state == WirelessProtocolConnectionState.ConnectedInterferenceCheck ||
                    state == WirelessProtocolConnectionState.Connected)
                {
                    DisconnectDevice(remoteDevice);
                }
                else
                {
                    ConnectDevice(remoteDevice);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Returns PerformQuickLink's result for an eligible device. Any other device, or a thrown
        /// exception, gives false.
        /// </summary>
        public static bool ConnectDevice(WirelessUsbRemoteRadio remoteDevice)
        {
            bool success = false;
            try
            {
                // Only devices the host asks to connect (ConnectToMe) still in the Disconnected (connectable)
                // state can be connected here. Anything else is logged and returns false.
                if (remoteDevice.ConnectionModel == WirelessUsbConnectionModel.ConnectToMe &&
                    remoteDevice.ConnectionState == WirelessProtocolConnectionState.Disconnected)
                {
                    success = PerformQuickLink(remoteDevice);
                }
                else
                {
                    Logging.Add(string.Format("DeviceHelper.ConnectDevice: {0} is not connectable", remoteDevice.Name),
                        MessageLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return success;
        }

        /// <summary>
        /// Only connected, non-default devices are disconnected. Default devices and devices in any
        /// other state are left as they are, without logging.
        /// </summary>
        public static void DisconnectDevice(WirelessUsbRemoteRadio remoteDevice)
        {
            try
            {
                WirelessProtocolConnectionState state = remoteDevice.ConnectionState;
                if (state == WirelessProtocolConnectionState.ConnectedInterferenceCheck ||
                    state == WirelessProtocolConnectionState.Connected)
                {
                    if (remoteDevice.IsDefault == false)
                    {
                        remoteDevice.Disconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Toggles remote security between Manual and Automatic. A device that is Automatic and
        /// Connected is disconnected first. The first conflicting dock or monitor is shown in a
        /// warning dialog when the DockDisconnectWarning setting is on. The change runs only if the
        /// dialog returns Yes, or if no dialog was shown.
        /// </summary>
        public static void SwitchConnectionSecurity(WirelessUsbRemoteRadio remoteDevice, bool disconnectDevice)
        {
            List<WirelessUsbRemoteRadio> list = null;
            WirelessUsbRemoteRadio discRemoteDevice = null;
            // Starts as Yes so the change proceeds whenever the dialog is skipped.
            DialogResult dr = DialogResult.Yes;

            try
            {
                if (remoteDevice.ConnectionSecurity == RemoteConnectionSecurityStatus.Automatic &&
                    remoteDevice.ConnectionState == WirelessProtocolConnectionState.Connected)
                {
                    remoteDevice.Disconnect();
                }

                list = GetDisconnectDevices(remoteDevice);
                if (list != null && list.Count > 0)
                {
                    // Only the first conflicting device is shown and downgraded.
                    discRemoteDevice = list[0];
                }


                if (discRemoteDevice != null && Properties.Settings.Default.DockDisconnectWarning)
                {
                    WarningDialog wd = new WarningDialog();
                    using (wd)
                    {
                        wd.InitializeControl(remoteDevice, discRemoteDevice);
                        dr = wd.ShowDialog(fParent);
                    }
                }

                // The change runs on a pool thread, so this method returns before it completes and
                // callers cannot observe its outcome.
                if (dr == DialogResult.Yes)
                {
                    //HACK: Sometimes, the wusb will freeze when trying to upgrade. So, don't
                    //block waiting for it to complete.
                    ThreadPool.QueueUserWorkItem(new WaitCallback((param0) =>
                    {
                        try
                        {
                            //Always downgrade the docking device because you can not have two
                            //secure devices at the same time. This may be silly, because if the
                            //remote device is secure, then we should be in a quick link state.
                            if (discRemoteDevice != null)
                            {
                                // The conflicting device is set to Manual and disconnected before
                                // the target's security is changed.
                                discRemoteDevice.ConnectionSecurity = RemoteConnectionSecurityStatus.Manual;
                                discRemoteDevice.Disconnect();
                            }

                            // Manual becomes Automatic; Automatic or any other status becomes
                            // Manual.
                            if (remoteDevice.ConnectionSecurity == RemoteConnectionSecurityStatus.Manual)
                            {
                                remoteDevice.ConnectionSecurity = RemoteConnectionSecurityStatus.Automatic;
                            }
                            else
                            {
                                remoteDevice.ConnectionSecurity = RemoteConnectionSecurityStatus.Manual;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logging.Add(ex);
                        }
                    }));
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            return;
        }

        /// <summary>
        /// Returns the other devices of the same kind (both docks or both monitors) that are
        /// Connected, ConnectedInterferenceCheck or Connecting. It does so only when the manager
        /// limits that kind to one connection; otherwise the list is empty. The result is never
        /// null.
        /// </summary>
        private static List<WirelessUsbRemoteRadio> GetDisconnectDevices(WirelessUsbRemoteRadio remoteDevice)
        {
            List<WirelessUsbRemoteRadio> remoteDeviceList = 
                new List<WirelessUsbRemoteRadio>();
            try
            {
                ValdanoWusbDeviceType df = remoteDevice.ValdanoDeviceType;

                if ((UltrawidebandHelper.IsDock(df) && UltrawidebandAPI.Manager.LimitConnectedDockDevicesToOne == true) ||
                    (UltrawidebandHelper.IsMonitor(df) && UltrawidebandAPI.Manager.LimitConnectedMonitorDevicesToOne == true))
                {
                    foreach (WirelessUsbRemoteRadio dev in 
                        UltrawidebandAPI.Manager.WirelessProtocols.SafeList)
                    {
                        if (dev != remoteDevice)
                        {
                            WirelessProtocolConnectionState state = dev.ConnectionState;
                            if (state == WirelessProtocolConnectionState.ConnectedInterferenceCheck ||
                                state == WirelessProtocolConnectionState.Connected ||
                                state == WirelessProtocolConnectionState.Connecting)
                            {
                                //Have to test the device family first because the Valdano monitor changes 
                                //its device family to Docking.
                                if ((UltrawidebandHelper.IsDock(df) && UltrawidebandHelper.IsDock(dev.ValdanoDeviceType)) ||  
                                    (UltrawidebandHelper.IsMonitor(df) && UltrawidebandHelper.IsMonitor(dev.ValdanoDeviceType)))
                                {
                                    remoteDeviceList.Add(dev);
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
            return remoteDeviceList;
        }

        /// <summary>
        /// False when any listed device is Connecting; true otherwise, and also true if enumeration
        /// throws before finding one.
        /// </summary>
        public static bool CanPerformQuickLink()
        {
            bool canPerformQuickLink = true;
            try
            {
                foreach (WirelessUsbRemoteRadio dev in 
                    UltrawidebandAPI.Manager.WirelessProtocols.SafeList)
                {
                    if (dev.ConnectionState == WirelessProtocolConnectionState.Connecting)
                    {
                        canPerformQuickLink = false;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            return canPerformQuickLink;
        }

        /// <summary>
        /// Performs a quick link to a remote device.
        /// </summary>
        /// <remarks>When performing a quick link to a docking 
        /// device, it will downgrade all other docking devices.</remarks>
        /// <param name="remoteDevice"></param>
        /// <returns></returns>
        public static bool PerformQuickLink(WirelessUsbRemoteRadio remoteDevice)
        {
            List<WirelessUsbRemoteRadio> list = new List<WirelessUsbRemoteRadio>();
            bool connected = false;
            bool quickLink = false;

            try
            {
                // A link is refused while another device is mid-connect, which also keeps the wait
                // loop below from running on an already busy link.
                if (CanPerformQuickLink() == false)
                {
                    Logging.Add(string.Format("DeviceHelper.PerformQuickLink: Cannot perform quick link at this time."),
                        MessageLevel.Warning);
                    return false;
                }

                // Conflicting devices are gathered before ConnectToMe, so the target's own state
                // change does not affect the list.
                list = GetDisconnectDevices(remoteDevice);
                if (list != null && list.Count > 0)
                {
                    quickLink = true;
                }

                // The target is asked to connect first, and only then are the conflicting devices
                // removed.
                connected = remoteDevice.ConnectToMe();
                if (quickLink == true)
                {
                    foreach (WirelessUsbRemoteRadio dev in list)
                    {
                        //Need to wait until the docking have finished connecting before killing it. If the
                        //device is still connecting, removing it causing Quick Link to fail.
                        AccurateTimer t = new AccurateTimer();
                        // Polls every 50 ms for at most 7000 ms per device; DoEvents lets queued
                        // window messages run during the wait.
                        while(dev.ConnectionState == WirelessProtocolConnectionState.Connecting)
                        {
                            const int WAIT_TIMEOUT = 7000;
                            if (t.HasTimerElapsed(WAIT_TIMEOUT))
                            {
                                break;
                            }
                            System.Threading.Thread.Sleep(50);
                            System.Windows.Forms.Application.DoEvents();
                            Logging.Add("DeviceHelper.PerformQuickLink: Device is connecting, waiting...", MessageLevel.Debug);
                        }

                        // The device is disconnected even if the wait timed out while it was still
                        // connecting.
                        dev.Disconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            // Reflects only ConnectToMe's result; the disconnects above do not affect it.
            return connected;
        }
    }
}
