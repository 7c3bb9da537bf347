/*
 * Shows and edits the cable-association policy, and switches whether Wireless USB adapters with a
 * beaconing radio accept new wireless associations. LoadSettings copies the manager's CbafStatus
 * into the three radio buttons, and the shared CheckedChanged handler writes the user's choice
 * back. The toggle button calls ActionSetConnectable with the opposite of the current discovery
 * state, then UpdateControls refreshes the button and a countdown label. While discovery is
 * active, the 250 ms timer keeps calling UpdateControls. _updatingControls is raised while code
 * sets controls, so the event handlers ignore changes the control makes itself.
 */
using System;
using System.Windows.Forms;

using Valdano.Controls;
using Valdano.Utility.WindowsAPI;
using Valdano.Utility.Log;
using Valdano.Replication;
using Valdano.Wireless.API;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Wireless.Core;
using Valdano.Utility.Helpers;

namespace Valdano.WusbLite
{
    public partial class ConnectionOptionsUserControl : UserControl
    {
        /// <summary>
        /// Set while controls are changed by code; CheckedChanged and Click handlers return early
        /// while it is true, so loading settings never writes them back.
        /// </summary>
        private bool _updatingControls;
        /// <summary>
        /// True once the countdown clock has been started for the current connectable window;
        /// cleared by the timer tick when discovery ends, so the next window restarts the clock.
        /// </summary>
        private bool _initiatedConnectable;
        /// <summary>
        /// Measures how long the adapters have been connectable; UpdateControls subtracts its
        /// elapsed seconds from 180 to get the countdown.
        /// </summary>
        private AccurateTimer _connectableTimeStarted = new AccurateTimer();

        public ConnectionOptionsUserControl()
        {
            // Placeholder texts set by the designer are replaced below with localized strings, so
            // they must come after InitializeComponent.
            InitializeComponent();

            lbNumericCompareTip.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_NewDevices_Label_NumericCompare_Tip);
            gbNumericCompare.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_NewDevices_GroupBox_NumericCompare);

            lbNewAssocInfo.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_NewDevices_Label_AssocInfo);

            gbConnRules.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Options_GroupBox_ConnectionRules);
            rbAutoCbafVerbal.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Options_RadioButton_AutoNotify);
            rbCbafManual.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Options_RadioButton_ManualPrompt);
            rbCbafIgnore.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Options_RadioButton_Ignore);
            lbCbafInfo.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Options_ConnectionRules_Tip);


            lbWirelessAssocState.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Connections_Label_WirelessAssociations_NotAllowed);
            // The button needs an image for each of its four states; Hot is the image used while
            // the pointer is over it.
            btWirelessAssoc.SetStateImage(TwoStateButton.TwoStateButtonState.On, CompactWusbImagesHelper.GetImage(CompactWusbImages.OnIcon));
            btWirelessAssoc.SetStateImage(TwoStateButton.TwoStateButtonState.Off, CompactWusbImagesHelper.GetImage(CompactWusbImages.OffIcon));
            btWirelessAssoc.SetStateImage(TwoStateButton.TwoStateButtonState.Hot, CompactWusbImagesHelper.GetImage(CompactWusbImages.OnOffIcon));
            btWirelessAssoc.SetStateImage(TwoStateButton.TwoStateButtonState.Disabled, CompactWusbImagesHelper.GetImage(CompactWusbImages.OffOnDisabledIcon));
            // Overrides the designer's ScaleSize of 1 to draw the state images slightly smaller.
            btWirelessAssoc.ScaleSize = 0.85f;
        }

        /// <summary>
        /// True if at least one Wireless USB adapter has an Ultrawideband parent radio that is
        /// enabled and beaconing. It is false when there are no adapters or when every check
        /// throws.
        /// </summary>
        private bool AvailableForNumericCompare
        {
            get
            {
                bool result = false;
                WirelessUsbAdapterProtocol adapter = null;
                UltrawidebandRadio radio = null;
                try
                {
                    foreach (AdapterProtocol p in WiCenterAPI.HardwareManager.AdapterProtocols.SafeList)
                    {
                        if (p is WirelessUsbAdapterProtocol)
                        {
                            // Each adapter is checked inside its own try, so one failing adapter
                            // is logged and the loop goes on to the next.
                            try
                            {
                                adapter = p as WirelessUsbAdapterProtocol;
                                if (adapter != null)
                                {
                                    radio = adapter.ParentRadio as UltrawidebandRadio;
                                    if ((radio != null) && radio.RadioEnabled && (radio.BeaconState == BeaconState.Beaconing))
                                    {
                                        result = true; 
                                        break;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Logging.Add(e);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logging.Add(e);
                }
                return result;
            }
        }

        /// <summary>
        /// True if any Wireless USB adapter has the NewConnections flag set in its
        /// ConnectibilityStatus, meaning it is accepting new associations. Errors from a single
        /// adapter are skipped without logging.
        /// </summary>
        private bool IsDiscoveryActive
        {
            get
            {
                bool result = false;
                WirelessUsbAdapterProtocol adapter = null;
                try
                {
                    foreach (AdapterProtocol p in WiCenterAPI.HardwareManager.AdapterProtocols.SafeList)
                    {
                        if (p is WirelessUsbAdapterProtocol)
                        {
                            try
                            {
                                adapter = p as WirelessUsbAdapterProtocol;
                                if ((adapter != null) && FlagsEnumHelper<Connectibility>.IsSet(adapter.ConnectibilityStatus, Connectibility.NewConnections))
                                {
                                    result = true;
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logging.Add(e);
                }
                return result;
            }
        }

        /// <summary>
        /// Setting Checked raises CheckedChanged, so the flag stops the handler from writing the
        /// same status back to the manager. If the status matches none of the three values, no
        /// button is checked.
        /// </summary>
        public void LoadSettings()
        {
            _updatingControls = true;
            try
            {
                if (WiCenterAPI.ApplicationRegistered)
                {
                    rbAutoCbafVerbal.Checked = UltrawidebandAPI.Manager.CbafStatus == CbafAssociationStatus.Automatic;
                    rbCbafManual.Checked = UltrawidebandAPI.Manager.CbafStatus == CbafAssociationStatus.Manual;
                    rbCbafIgnore.Checked = UltrawidebandAPI.Manager.CbafStatus == CbafAssociationStatus.Ignore;
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
            finally
            {
                _updatingControls = false;
            }
        }

        /// <summary>
        /// Applies the setting only to adapters whose radio is enabled and beaconing; others are
        /// left as they are. Errors on a single adapter are logged and the loop continues.
        /// </summary>
        private void ActionSetConnectable(bool connectable)
        {
            if (!WiCenterAPI.ApplicationRegistered)
            {
                return;
            }

            UltrawidebandRadio radio = null;
            WirelessUsbAdapterProtocol adapter = null;
            try
            {
                foreach (AdapterProtocol p in WiCenterAPI.HardwareManager.AdapterProtocols.SafeList)
                {
                    if (p is WirelessUsbAdapterProtocol)
                    {
                        try
                        {
                            adapter = p as WirelessUsbAdapterProtocol;
                            radio = adapter.ParentRadio as UltrawidebandRadio;
                            if ((radio != null) && radio.RadioEnabled && (radio.BeaconState == BeaconState.Beaconing))
                            {
                                adapter.SetConnectable(connectable);
                            }
                        }
                        catch (Exception e)
                        {
                            Logging.Add(e);
                        }
                    }
                }

                // Only turning the adapters on starts the clock here. UpdateControls then finds
                // _initiatedConnectable already true and keeps this start time, and it starts the
                // refresh timer.
                if (connectable)
                {
                    _initiatedConnectable = true;
                    _connectableTimeStarted.StartTimer();
                    UpdateControls();
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Queries the adapters first, outside the flag, and then applies the results. The toggle
        /// is enabled only when a radio is beaconing. It shows On, and a countdown, whenever
        /// discovery is active, even if discovery was started outside this control.
        /// </summary>
        public void UpdateControls()
        {
            bool numericCompareAvailable = false;
            bool connectableInitiatedByUs = false;
            bool applicationRegistered = false;
            TimeSpan connectableElapsedTime;
            // Used only when discovery is active; otherwise the label shows the not-allowed text
            // and ignores this value.
            int timeRemaining = 180; // 3 Minute connectible duration

            try
            {
                if (WiCenterAPI.ApplicationRegistered)
                {
                    applicationRegistered = true;
                    if (AvailableForNumericCompare)
                    {
                        numericCompareAvailable = true;
                        connectableInitiatedByUs = IsDiscoveryActive;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }

            try
            {
                _updatingControls = true;

                btWirelessAssoc.Enabled = numericCompareAvailable;
                btWirelessAssoc.On = connectableInitiatedByUs;
                if (connectableInitiatedByUs)
                {
                    // Discovery found active without a recorded start, for example when it was
                    // started elsewhere, begins the countdown from now.
                    if (!_initiatedConnectable)
                    {
                        _connectableTimeStarted.StartTimer();
                        _initiatedConnectable = true;
                    }

                    connectableElapsedTime = _connectableTimeStarted.TimeElapsed;
                    // The cast truncates the elapsed seconds: 45.7 s elapsed gives 180 - 45 = 135.
                    // 200 s gives -20, which is clamped to 0 below.
                    timeRemaining = 180 - (int)connectableElapsedTime.TotalSeconds; // 3 Minute connectible duration
                    if (timeRemaining < 0)
                    {
                        timeRemaining = 0;
                    }

                    if (!tmWirelessAssoc.Enabled)
                    {
                        tmWirelessAssoc.Start();
                    }
                }

                // The Allowed string is a format string that receives the remaining seconds as
                // argument {0}.
                lbWirelessAssocState.Text = connectableInitiatedByUs ? string.Format(CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Connections_Label_WirelessAssociations_Allowed), timeRemaining) : CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Connections_Label_WirelessAssociations_NotAllowed);
                // The cable-rule buttons are only usable while the application is registered with
                // the API.
                rbCbafIgnore.Enabled = applicationRegistered;
                rbCbafManual.Enabled = applicationRegistered;
                rbAutoCbafVerbal.Enabled = applicationRegistered;
            }
            finally
            {
                _updatingControls = false;
            }
        }

        /// <summary>
        /// Shared by all three cable-rule buttons. CheckedChanged fires both on the button being
        /// unchecked and on the one being checked. The cb.Checked test makes only the newly checked
        /// button write the status, so one switch gives one write.
        /// </summary>
        private void rbCbafCheckbox_CheckedChanged(object sender, EventArgs e)
        {
            if (_updatingControls)
            {
                return;
            }
            RadioButton cb = sender as RadioButton;
            try
            {
                if (cb.Checked && WiCenterAPI.ApplicationRegistered)
                {
                    if (rbAutoCbafVerbal.Checked)
                    {
                        UltrawidebandAPI.Manager.CbafStatus = CbafAssociationStatus.Automatic;
                    }
                    if (rbCbafManual.Checked)
                    {
                        UltrawidebandAPI.Manager.CbafStatus = CbafAssociationStatus.Manual;
                    }
                    if (rbCbafIgnore.Checked)
                    {
                        UltrawidebandAPI.Manager.CbafStatus = CbafAssociationStatus.Ignore;
                    }
                }
            }
            catch (Exception err)
            {
                Logging.Add(err);
            }
        }

        /// <summary>
        /// Disabling the button and calling DoEvents lets the disabled state paint before the
        /// adapter calls, which may be slow. The button is enabled again only by a later
        /// UpdateControls call, for example from the timer tick.
        /// </summary>
        private void btWirelessAssoc_Click(object sender, EventArgs e)
        {
            if (_updatingControls)
            {
                return;
            }

            try
            {
                btWirelessAssoc.Enabled = false;
                Application.DoEvents();

                // Toggles the state: if any adapter is accepting new connections, all beaconing
                // adapters are switched off, and otherwise they are switched on.
                ActionSetConnectable(!IsDiscoveryActive);
            }
            catch (Exception ext)
            {
                Logging.Add(ext);
            }
        }

        /// <summary>
        /// The timer is stopped first so that UpdateControls does not find it running, and a slow
        /// refresh cannot overlap with the next tick.
        /// </summary>
        private void tmWirelessAssoc_Tick(object sender, EventArgs e)
        {
            try
            {
                tmWirelessAssoc.Stop();
                UpdateControls();
            }
            catch (Exception ext)
            {
                Logging.Add(ext);
            }
            finally
            {
                // Keep pseudo therad alive if connectible is still active
                if (!IsDiscoveryActive)
                {
                    // Discovery has ended, so the next connectable window will start a fresh
                    // 180-second countdown. The timer stays stopped until UpdateControls starts it
                    // again.
                    _initiatedConnectable = false;
                }
                else
                {
                    // Restarting in finally keeps refreshes going even if UpdateControls threw.
                    tmWirelessAssoc.Start();
                }
            }
        }

        private void cbMonitorLimit_CheckedChanged(object sender, EventArgs e)
        {
            if (_updatingControls || !WiCenterAPI.ApplicationRegistered)
            {
                return;
            }
        }

        private void cbDockLimit_CheckedChanged(object sender, EventArgs e)
        {
            if (_updatingControls || !WiCenterAPI.ApplicationRegistered)
            {
                return;
            }
        }

        /// <summary>
        /// The timer was created with the components container, so disposing components also
        /// disposes it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            if (disposing)
            {
                _connectableTimeStarted = null;
            }

            base.Dispose(disposing);
        }
    }
}
