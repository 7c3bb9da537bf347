/*
 * Shows a fixed-size dialog that explains that the app goes to the notification area when
 * minimized, and a key for its tray icons. The constructor builds the controls and loads the "show
 * again" checkbox from settings. It then loads a screenshot chosen by Windows version plus the
 * status icons, applies localized strings, and registers the dialog with DialogFormHelper. On
 * closing, a changed checkbox is written back to settings and saved through the owning MainForm.
 * Dispose releases the image lease and icons acquired while loading.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Valdano.Utility.Log;
using Valdano.Utility.ResourceManagement;
using Valdano.WusbLite.Properties;

namespace Valdano.WusbLite.WindowsSkin
{
    public class MinimizeNotifyDialog : Form
    {
        /// <summary>
        /// Screenshot lease chosen in InitializeImages. It is kept for the dialog's lifetime
        /// because pnMinimizeImg's background comes from it, and it is released in Dispose.
        /// </summary>
        private ImageLease _notifyImgLease;

        private ManagedIcon _disabledIcon;
        /// <summary>
        /// Icons are held as fields so Dispose can release them; the panels show bitmaps made from
        /// them with ToBitmap.
        /// </summary>
        private ManagedIcon _enabledIcon;
        private ManagedIcon _airplaneIcon;

        #region Constructors/Destructors

        public MinimizeNotifyDialog()
        {
            // InitializeComponent must run first because the next three steps set properties on
            // the controls it creates.
            InitializeComponent();
            InitializeSettings();
            InitializeImages();
            InitializeStrings();

            DialogFormHelper.AddActiveDialog(this);
        }

        #endregion Constructors/Destructors

        #region Event Handlers

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Writes and saves only when the checkbox differs from the stored value, so closing
            // without toggling it saves nothing. When the value has changed, the dialog must have
            // a MainForm owner for the save call.
            if (cbshowWarning.Checked != Settings.Default.ShowMinimizeDialog)
            {
                Settings.Default.ShowMinimizeDialog = cbshowWarning.Checked;
                (Owner as MainForm).SaveSettings();
            }

            // The base call raises the FormClosing event for any other subscribers after the
            // setting is handled.
            base.OnFormClosing(e);
        }

        #endregion Event Handlers

        #region Private Methods

        private void InitializeSettings()
        {
            cbshowWarning.Checked = Settings.Default.ShowMinimizeDialog;
        }

        private void InitializeStrings()
        {
            Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_Minimize_Notify_Title);
            lbMainTip.Text = CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.Dialog_Minimize_Notify_Label_MainTip, CompactWusbStrings.Application_Name);
            cbshowWarning.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_Minimize_Notify_Checkbox);
            gbIconKey.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_Minimize_Notify_Groupbox);
            lbIconEnabled.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_Minimize_Notify_Label_Key_Present);
            lbAirplaneMode.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_Minimize_Notify_Label_Key_AirplaneMode);
            btOK.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Application_Button_OK);
        }

        /// <summary>
        /// Any failure here is logged and the dialog still opens, just missing the images that were
        /// not set. Fields assigned before the failure are still released in Dispose.
        /// </summary>
        private void InitializeImages()
        {
            try
            {
                bool isVista;
                bool isWin7;
                // Choice by NT version: 6.0 gives the Vista image, and 6.1 or any other 6.x minor
                // gives the Win7 image. Any other major version, such as 5.1 or 10.0, falls
                // through to the XP image.
                GetWindowsVersion(out isVista, out isWin7);
                if (isWin7)
                    _notifyImgLease = CompactWusbImagesHelper.GetImage(CompactWusbImages.MinimizeToTrayWin7);
                else if (isVista)
                    _notifyImgLease = CompactWusbImagesHelper.GetImage(CompactWusbImages.MinimizeToTrayVista);
                else
                    _notifyImgLease = CompactWusbImagesHelper.GetImage(CompactWusbImages.MinimizeToTrayXP);

                _enabledIcon = CompactWusbImagesHelper.GetIcon(CompactWusbImages.WusbEnabledIcon);
                _disabledIcon = CompactWusbImagesHelper.GetIcon(CompactWusbImages.WusbDisabledIcon);
                _airplaneIcon = CompactWusbImagesHelper.GetIcon(CompactWusbImages.WusbAirplaneModeEnabledIcon);

                _notifyImgLease.SetBackgroundImageProperty(pnMinimizeImg);
                pnIconAirplane.BackgroundImage = _airplaneIcon.Icon.ToBitmap();
                pnIconEnabled.BackgroundImage = _enabledIcon.Icon.ToBitmap();
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Both flags start false and at most one is set, only for Win32NT with major version 6. If
        /// reading the version throws, the error is logged and both stay false, which selects the
        /// XP image.
        /// </summary>
        private void GetWindowsVersion(out bool isVista, out bool isWin7)
        {
            isVista = false;
            isWin7 = false;
            try
            {
                OperatingSystem osInfo = Environment.OSVersion;
                Version osVersion = osInfo.Version;
                switch (osInfo.Platform)
                {
                    case PlatformID.Win32NT:
                        {
                            switch (osVersion.Major)
                            {
                                case 6:
                                    if (osVersion.Minor == 0)
                                        isVista = true;
                                    else
                                        isWin7 = true;
                                    break;
                                default:
                                    break;
                            }
                        }break;
                }
                
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private void btOK_Click(object sender, EventArgs e)
        {
            // Close goes through OnFormClosing, so OK and the title-bar close button both save a
            // changed checkbox in the same way.
            Close();
        }

        #endregion Private Methods

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.cbshowWarning = new System.Windows.Forms.CheckBox();
            this.pnMinimizeImg = new System.Windows.Forms.Panel();
            this.panel2 = new System.Windows.Forms.Panel();
            this.lbMainTip = new System.Windows.Forms.Label();
            this.pnIconEnabled = new System.Windows.Forms.Panel();
            this.pnIconAirplane = new System.Windows.Forms.Panel();
            this.lbIconEnabled = new System.Windows.Forms.Label();
            this.gbIconKey = new System.Windows.Forms.GroupBox();
            this.lbAirplaneMode = new System.Windows.Forms.Label();
            this.btOK = new System.Windows.Forms.Button();
            this.panel2.SuspendLayout();
            this.gbIconKey.SuspendLayout();
            this.SuspendLayout();
            // 
            // cbshowWarning
            // 
            this.cbshowWarning.AutoSize = true;
            this.cbshowWarning.Location = new System.Drawing.Point(52, 236);
            this.cbshowWarning.Name = "cbshowWarning";
            this.cbshowWarning.Size = new System.Drawing.Size(180, 17);
            this.cbshowWarning.TabIndex = 1;
            this.cbshowWarning.Text = "[Show this warning in the future.]";
            this.cbshowWarning.UseVisualStyleBackColor = true;
            // 
            // pnMinimizeImg
            // 
            this.pnMinimizeImg.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.pnMinimizeImg.Location = new System.Drawing.Point(69, 4);
            this.pnMinimizeImg.Name = "pnMinimizeImg";
            this.pnMinimizeImg.Size = new System.Drawing.Size(137, 73);
            this.pnMinimizeImg.TabIndex = 3;
            // 
            // panel2
            // 
            this.panel2.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel2.Controls.Add(this.pnMinimizeImg);
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(291, 86);
            this.panel2.TabIndex = 4;
            // 
            // lbMainTip
            // 
            this.lbMainTip.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lbMainTip.Location = new System.Drawing.Point(18, 93);
            this.lbMainTip.Name = "lbMainTip";
            this.lbMainTip.Size = new System.Drawing.Size(260, 66);
            this.lbMainTip.TabIndex = 4;
            this.lbMainTip.Text = "[When minimized Wireless Usb Manager will be sent to the notification area.]";
            this.lbMainTip.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // pnIconEnabled
            // 
            this.pnIconEnabled.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.pnIconEnabled.Location = new System.Drawing.Point(15, 19);
            this.pnIconEnabled.Name = "pnIconEnabled";
            this.pnIconEnabled.Size = new System.Drawing.Size(16, 16);
            this.pnIconEnabled.TabIndex = 0;
            // 
            // pnIconAirplane
            // 
            this.pnIconAirplane.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.pnIconAirplane.Location = new System.Drawing.Point(15, 44);
            this.pnIconAirplane.Name = "pnIconAirplane";
            this.pnIconAirplane.Size = new System.Drawing.Size(16, 16);
            this.pnIconAirplane.TabIndex = 2;
            // 
            // lbIconEnabled
            // 
            this.lbIconEnabled.AutoSize = true;
            this.lbIconEnabled.Location = new System.Drawing.Point(37, 19);
            this.lbIconEnabled.Name = "lbIconEnabled";
            this.lbIconEnabled.Size = new System.Drawing.Size(112, 13);
            this.lbIconEnabled.TabIndex = 3;
            this.lbIconEnabled.Text = "[Host radio is present.]";
            // 
            // gbIconKey
            // 
            this.gbIconKey.Controls.Add(this.lbAirplaneMode);
            this.gbIconKey.Controls.Add(this.lbIconEnabled);
            this.gbIconKey.Controls.Add(this.pnIconAirplane);
            this.gbIconKey.Controls.Add(this.pnIconEnabled);
            this.gbIconKey.Location = new System.Drawing.Point(12, 156);
            this.gbIconKey.Name = "gbIconKey";
            this.gbIconKey.Size = new System.Drawing.Size(266, 68);
            this.gbIconKey.TabIndex = 0;
            this.gbIconKey.TabStop = false;
            this.gbIconKey.Text = "[Notification icon key]";
            // 
            // lbAirplaneMode
            // 
            this.lbAirplaneMode.AutoSize = true;
            this.lbAirplaneMode.Location = new System.Drawing.Point(37, 44);
            this.lbAirplaneMode.Name = "lbAirplaneMode";
            this.lbAirplaneMode.Size = new System.Drawing.Size(134, 13);
            this.lbAirplaneMode.TabIndex = 5;
            this.lbAirplaneMode.Text = "[Airplane mode is enabled.]";
            // 
            // btOK
            // 
            this.btOK.Location = new System.Drawing.Point(86, 259);
            this.btOK.Name = "btOK";
            this.btOK.Size = new System.Drawing.Size(108, 23);
            this.btOK.TabIndex = 5;
            this.btOK.Text = "[OK]";
            this.btOK.UseVisualStyleBackColor = true;
            this.btOK.Click += new System.EventHandler(this.btOK_Click);
            // 
            // MinimizeNotifyDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(290, 288);
            this.Controls.Add(this.btOK);
            this.Controls.Add(this.lbMainTip);
            this.Controls.Add(this.cbshowWarning);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.gbIconKey);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MinimizeNotifyDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "MinimizeNotifyDialog";
            this.panel2.ResumeLayout(false);
            this.gbIconKey.ResumeLayout(false);
            this.gbIconKey.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion Windows Form Designer generated code

        #region Disposable

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) {
                components.Dispose();
            }
            // Each managed field is disposed and then set to null, so a second Dispose call skips
            // objects that are already released.
            if (disposing)
            {
                if(_notifyImgLease!=null)
                    _notifyImgLease.Dispose();
                _notifyImgLease = null;

                if (_disabledIcon != null)
                    _disabledIcon.Dispose();
                _disabledIcon = null;

                if (_enabledIcon != null)
                    _enabledIcon.Dispose();
                _enabledIcon = null;

                if (_airplaneIcon != null)
                    _airplaneIcon.Dispose();
                _airplaneIcon = null;
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components;

        #endregion Disposable

        private CheckBox cbshowWarning;
        private Panel pnMinimizeImg;
        private Panel panel2;
        private Label lbMainTip;
        private Panel pnIconEnabled;
        private Panel pnIconAirplane;
        private Label lbIconEnabled;
        private GroupBox gbIconKey;
        private Label lbAirplaneMode;
        private Button btOK;
    }
}
