/*
 * Asks the user to confirm an action that connects one wireless USB radio while disconnecting
 * another, and records whether to warn again. The constructor builds the controls and registers
 * the form with DialogFormHelper. The caller then calls InitializeControl to fill in the localized
 * texts and the icon, and to set the checkbox from the DockDisconnectWarning setting. Yes saves a
 * changed checkbox value and returns Yes, while No returns No without saving.
 */
#region

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.WusbLite.Properties;
using Valdano.Utility.Log;

#endregion

namespace Valdano.WusbLite.WindowsSkin
{
    public class WarningDialog : Form
    {
        private IContainer components;
        private Button btYES;
        private Button btNO;
        private CheckBox cbWarnMe;
        private Label lbMainTxt;
        private Label lbAreYouSure;
        private Panel pnImg;

        public WarningDialog()
        {
            InitializeComponent();
            DialogFormHelper.AddActiveDialog(this);
        }

        public void InitializeControl(WirelessUsbRemoteRadio connecting, WirelessUsbRemoteRadio disconnecting)
        {
            try
            {
                string dockOrMonitor;

                // The connecting radio's device type picks the monitor or dock word that goes into
                // the main text.
                if (UltrawidebandHelper.IsMonitor(connecting.ValdanoDeviceType))
                {
                    dockOrMonitor = CompactWusbStringsHelper.GetString(CompactWusbStrings.WarningDialog_Monitor);
                }
                else
                {
                    dockOrMonitor = CompactWusbStringsHelper.GetString(CompactWusbStrings.WarningDialog_Dock);
                }

                Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.WarningDialog_Title);
                lbMainTxt.Text = CompactWusbStringsHelper.GetStringFormatted(
                    CompactWusbStrings.WarningDialog_MainText, dockOrMonitor,
                    connecting.Name, disconnecting.Name);
                lbAreYouSure.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.WarningDialog_SecondaryText);
                cbWarnMe.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.WarningDialog_WarnMe);
                btYES.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.WarningDialog_YesButton);
                btNO.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.WarningDialog_NoButton);

                pnImg.BackgroundImage = SystemIcons.Question.ToBitmap();

                // The checkbox starts from the stored preference, so leaving it untouched and
                // pressing Yes writes nothing.
                cbWarnMe.Checked = Settings.Default.DockDisconnectWarning;
            }
            catch (Exception e)
            {
                // Any failure, such as a null radio, is only logged, and the dialog keeps its
                // placeholder or partly filled texts.
                Logging.Add(e);
            }
        }

        private void btNO_Click(object sender, EventArgs e)
        {
            // The button's own Cancel result is applied before this handler runs, so clicking No
            // or pressing Escape ends with No.
            DialogResult = DialogResult.No;
        }

        private void btYES_Click(object sender, EventArgs e)
        {
            // Only a changed value is saved, and only on Yes, so unchecking and then pressing No
            // keeps the old preference.
            if (Settings.Default.DockDisconnectWarning != cbWarnMe.Checked)
            {
                Settings.Default.DockDisconnectWarning = cbWarnMe.Checked;
                Settings.Default.Save();
            }
            DialogResult = DialogResult.Yes;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Enter triggers Yes through AcceptButton, and the bracketed texts are placeholders that
        /// InitializeControl replaces.
        /// </summary>
        private void InitializeComponent()
        {
            btYES = new Button();
            btNO = new Button();
            cbWarnMe = new CheckBox();
            lbMainTxt = new Label();
            lbAreYouSure = new Label();
            pnImg = new Panel();
            SuspendLayout();
            // 
            // btYES
            // 
            btYES.Location = new Point(244, 117);
            btYES.Name = "btYES";
            btYES.Size = new Size(85, 23);
            btYES.TabIndex = 0;
            btYES.Text = "[YES]";
            btYES.UseVisualStyleBackColor = true;
            btYES.Click += btYES_Click;
            // 
            // btNO
            // 
            btNO.DialogResult = DialogResult.Cancel;
            btNO.Location = new Point(153, 117);
            btNO.Name = "btNO";
            btNO.Size = new Size(85, 23);
            btNO.TabIndex = 1;
            btNO.Text = "[NO]";
            btNO.UseVisualStyleBackColor = true;
            btNO.Click += btNO_Click;
            // 
            // cbWarnMe
            // 
            cbWarnMe.AutoSize = true;
            cbWarnMe.Location = new Point(12, 123);
            cbWarnMe.Name = "cbWarnMe";
            cbWarnMe.Size = new Size(123, 17);
            cbWarnMe.TabIndex = 2;
            cbWarnMe.Text = "[Warn me next time.]";
            cbWarnMe.UseVisualStyleBackColor = true;
            // 
            // lbMainTxt
            // 
            lbMainTxt.Location = new Point(72, 12);
            lbMainTxt.Name = "lbMainTxt";
            lbMainTxt.Size = new Size(257, 59);
            lbMainTxt.TabIndex = 3;
            lbMainTxt.Text = "label1";
            // 
            // lbAreYouSure
            // 
            lbAreYouSure.Location = new Point(153, 85);
            lbAreYouSure.Name = "lbAreYouSure";
            lbAreYouSure.Size = new Size(176, 23);
            lbAreYouSure.TabIndex = 4;
            lbAreYouSure.Text = "label2";
            lbAreYouSure.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // pnImg
            // 
            pnImg.BackgroundImageLayout = ImageLayout.Stretch;
            pnImg.Location = new Point(12, 12);
            pnImg.Name = "pnImg";
            pnImg.Size = new Size(32, 32);
            pnImg.TabIndex = 5;
            // 
            // WarningDialog
            // 
            AcceptButton = btYES;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            CancelButton = btNO;
            ClientSize = new Size(342, 150);
            Controls.Add(pnImg);
            Controls.Add(lbAreYouSure);
            Controls.Add(lbMainTxt);
            Controls.Add(cbWarnMe);
            Controls.Add(btNO);
            Controls.Add(btYES);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "WarningDialog";
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Hide;
            StartPosition = FormStartPosition.CenterParent;
            Text = "[Warning: This will disconnect your device.]";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
