/*
 * A debug dialog that sends a raw IOCTL code, with optional hex input bytes, either to a Wireless
 * USB adapter (the HWA driver option) or to the adapter's parent radio (the URC driver option),
 * and logs the result in the text box. SetAdapter must be called before sending. It subscribes to
 * the adapter's OnCachedPropertyUpdate event so the controls track the adapter's initialization
 * state, and Dispose removes that subscription.
 */
using System;
using System.Windows.Forms;

using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.Core;
using Valdano.Replication;
using Valdano.Utility.Helpers;


namespace Valdano.WusbLite.WindowsSkin
{
    public partial class DebugIoctlForm : Form
    {
        private WirelessUsbAdapterProtocol _adapter;
        private UltrawidebandRadio _radio;


        public DebugIoctlForm()
        {
            InitializeComponent();

            DialogFormHelper.AddActiveDialog(this);
        }

        public void SetAdapter(WirelessUsbAdapterProtocol adapter)
        {
            _adapter = adapter;
            // The radio is null if the parent is not an UltrawidebandRadio; the URC option then
            // fails inside the send handler's try.
            _radio = adapter.ParentRadio as UltrawidebandRadio;
            _adapter.OnCachedPropertyUpdate += new EventHandler<PropertyUpdateEventArgs>(_adapter_OnCachedPropertyUpdate);

            groupBox1.Text = _adapter.SystemDescription;

            rbHwaDriver.Checked = true;

            EnableDisableControls();
        }

        /// <summary>
        /// Enables sending only if the IOCTL text parses as hexadecimal and the input data is empty
        /// or valid hex. The group box is enabled only while the adapter is in the Enabled
        /// initialization state.
        /// </summary>
        private void EnableDisableControls()
        {
            bool enable = false;
            try
            {
                if (!String.IsNullOrEmpty(tbIoctlValue.Text))
                {
                    // Used only as a check: a non-hex or out-of-range value throws and leaves
                    // enable false. Base 16 also accepts a leading "0x", so the default
                    // "0x00000000" passes.
                    Convert.ToInt32(tbIoctlValue.Text, 16);
                    if (String.IsNullOrEmpty(tbInData.Text))
                    {
                        enable = true;
                    }
                    else
                    {
                        if (HexHelper.CheckIfHexString(tbInData.Text))
                        {
                            enable = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            groupBox1.Enabled = (_adapter != null) && (_adapter.InitializationState == AdapterProtocolInitializationState.Enabled);
            btSendIoctl.Enabled = enable;
        }

        private void UpdateText(String text)
        {
            richTextBox1.AppendText(text);
            richTextBox1.AppendText(Environment.NewLine);
            // Selecting the last character and scrolling to the caret keeps the newest output in
            // view.
            richTextBox1.Select(richTextBox1.Text.Length - 1, 1);
            richTextBox1.ScrollToCaret();
        }

        private void btSendIoctl_Click(object sender, EventArgs e)
        {
            byte[] inData = null;
            int ioctl = 0;
            byte[] outData = null;
            
            try
            {
                // Values from 0x80000000 to 0xFFFFFFFF parse as negative ints, because base-16
                // conversion keeps the bit pattern.
                ioctl = Convert.ToInt32(tbIoctlValue.Text, 16);
                if (!String.IsNullOrEmpty(tbInData.Text))
                {
                    inData = HexHelper.HexStringToByteArray(tbInData.Text);
                }
                // {0} formats the code in decimal, so an input of "0x10" is logged as 16.
                UpdateText(String.Format("Executing IOCTL '{0}' with in data: ({1})", ioctl, tbInData.Text));
                if (rbHwaDriver.Checked)
                {
                    outData = _adapter.SendIoctl(ioctl, inData);
                }
                else if (rbUrcDriver.Checked)
                {
                    outData = _radio.SendIoctl(ioctl, inData);
                }
                // A null result, including the case where neither driver is selected, is reported
                // as 0 bytes.
                if (outData != null)
                {
                    UpdateText(String.Format("IOCTL Completed. {0} bytes returned.", outData.Length));
                    UpdateText(HexHelper.ByteArrayToHexString(outData));
                }
                else
                {
                    UpdateText("IOCTL Completed. 0 bytes returned.");
                }
            }
            catch (Exception ex)
            {
                UpdateText("ERROR: " + ex.Message);
            }
            // Together with the newline that UpdateText adds, this leaves a blank line between
            // runs.
            UpdateText(Environment.NewLine);
        }

        private void _adapter_OnCachedPropertyUpdate(object sender, PropertyUpdateEventArgs e)
        {
            EnableDisableControls();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_adapter != null)
                {
                    // A new delegate for the same target and method compares equal, so this
                    // removes the handler added in SetAdapter.
                    _adapter.OnCachedPropertyUpdate -= new EventHandler<PropertyUpdateEventArgs>(_adapter_OnCachedPropertyUpdate);
                }
                _adapter = null;
                _radio = null;
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
