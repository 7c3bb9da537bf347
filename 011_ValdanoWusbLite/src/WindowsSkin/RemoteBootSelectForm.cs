/*
 * Builds a dialog that lists the remote radios under one adapter protocol and sends each selected
 * one the request to boot its admin image. The caller constructs the form and must then call
 * SetAdapter, which titles the form and fills the list; before that call the list holds nothing.
 * Each item keeps its radio in Tag, and a selection enables the boot button. Close or Escape ends
 * the dialog with Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Valdano.Wireless.API;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Wireless.Core;
using Valdano.Utility.Log;

namespace Valdano.WusbLite.WindowsSkin
{
    /// <summary>
    /// Lists the remote devices of one host adapter that can boot into their admin image, and
    /// asks the selected ones to do so, as the device menu's Wireless Admin Select does for a
    /// single device.
    /// </summary>
    public class RemoteBootSelectForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private ListView lvDevices;
        private ColumnHeader chName;
        private ColumnHeader chAddress;
        private Button btBootSelect;
        private Button btClose;

        private WirelessUsbAdapterProtocol _adapter;

        public RemoteBootSelectForm()
        {
            InitializeComponent();

            DialogFormHelper.AddActiveDialog(this);
        }

        /// <summary>
        /// adapter must not be null. The list holds the devices known to the service whose parent
        /// protocol is this adapter and that report IsValdanoBootSelectable.
        /// </summary>
        public void SetAdapter(WirelessUsbAdapterProtocol adapter)
        {
            _adapter = adapter;

            Text = string.Format("Wireless Admin Select: {0}", _adapter.SystemDescription);

            FillDeviceList();
        }

        private void FillDeviceList()
        {
            // BeginUpdate holds back redrawing while items are added; the finally makes sure
            // EndUpdate runs even when reading the protocols throws, or the list would stay
            // frozen.
            lvDevices.BeginUpdate();
            try
            {
                lvDevices.Items.Clear();

                // When the application is not registered with the service, the list is left empty.
                if (WiCenterAPI.ApplicationRegistered)
                {
                    // Protocols that are not remote radios, hang under another adapter protocol,
                    // or are not boot selectable are skipped.
                    foreach (WirelessProtocol protocol in UltrawidebandAPI.Manager.WirelessProtocols.SafeList)
                    {
                        WirelessUsbRemoteRadio remoteDevice = protocol as WirelessUsbRemoteRadio;

                        if (remoteDevice != null && remoteDevice.ParentAdapterProtocol == _adapter && remoteDevice.IsValdanoBootSelectable)
                        {
                            ListViewItem item = new ListViewItem(remoteDevice.Name);
                            item.SubItems.Add(Convert.ToString(remoteDevice.DeviceAddress));
                            // The Tag is what the boot button reads back, so it must hold the
                            // radio itself.
                            item.Tag = remoteDevice;
                            lvDevices.Items.Add(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is logged, and the items added so far stay listed.
                Logging.Add(ex);
            }
            finally
            {
                lvDevices.EndUpdate();
            }

            // Clearing the items drops the selection, so the button state is worked out again
            // here.
            EnableDisableControls();
        }

        private void EnableDisableControls()
        {
            btBootSelect.Enabled = lvDevices.SelectedItems.Count > 0;
        }

        private void lvDevices_SelectedIndexChanged(object sender, EventArgs e)
        {
            EnableDisableControls();
        }

        private void btBootSelect_Click(object sender, EventArgs e)
        {
            // Each radio has its own try, so one that throws is logged and the rest are still
            // asked to boot.
            foreach (ListViewItem item in lvDevices.SelectedItems)
            {
                try
                {
                    (item.Tag as WirelessUsbRemoteRadio).AttemptWirelessBootSelectToAdmin();
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _adapter = null;
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.lvDevices = new System.Windows.Forms.ListView();
            this.chName = new System.Windows.Forms.ColumnHeader();
            this.chAddress = new System.Windows.Forms.ColumnHeader();
            this.btBootSelect = new System.Windows.Forms.Button();
            this.btClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lvDevices
            // 
            this.lvDevices.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lvDevices.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.chName,
            this.chAddress});
            this.lvDevices.FullRowSelect = true;
            this.lvDevices.HideSelection = false;
            this.lvDevices.Location = new System.Drawing.Point(12, 12);
            this.lvDevices.Name = "lvDevices";
            this.lvDevices.Size = new System.Drawing.Size(360, 180);
            this.lvDevices.TabIndex = 0;
            this.lvDevices.UseCompatibleStateImageBehavior = false;
            this.lvDevices.View = System.Windows.Forms.View.Details;
            this.lvDevices.SelectedIndexChanged += new System.EventHandler(this.lvDevices_SelectedIndexChanged);
            // 
            // chName
            // 
            this.chName.Text = "Name";
            this.chName.Width = 200;
            // 
            // chAddress
            // 
            this.chAddress.Text = "Address";
            this.chAddress.Width = 150;
            // 
            // btBootSelect
            // 
            this.btBootSelect.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btBootSelect.Location = new System.Drawing.Point(166, 202);
            this.btBootSelect.Name = "btBootSelect";
            this.btBootSelect.Size = new System.Drawing.Size(125, 23);
            this.btBootSelect.TabIndex = 1;
            this.btBootSelect.Text = "Boot Admin Image";
            this.btBootSelect.UseVisualStyleBackColor = true;
            this.btBootSelect.Click += new System.EventHandler(this.btBootSelect_Click);
            // 
            // btClose
            // 
            this.btClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btClose.Location = new System.Drawing.Point(297, 202);
            this.btClose.Name = "btClose";
            this.btClose.Size = new System.Drawing.Size(75, 23);
            this.btClose.TabIndex = 2;
            this.btClose.Text = "Close";
            this.btClose.UseVisualStyleBackColor = true;
            // 
            // RemoteBootSelectForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btClose;
            this.ClientSize = new System.Drawing.Size(384, 237);
            this.Controls.Add(this.btClose);
            this.Controls.Add(this.btBootSelect);
            this.Controls.Add(this.lvDevices);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "RemoteBootSelectForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Wireless Admin Select";
            this.ResumeLayout(false);

        }

        #endregion
    }
}
