/*
 * Collects a PIN for one wireless USB pin association and shows how that association ends.
 * InitializeAssociation binds the control to an association identifier. AddArguments then accepts
 * stage updates only for that identifier, storing the PIN length limits, device name, stage and
 * error before UpdateControl redraws. The accept and refuse buttons pass the PIN, or a refusal, to
 * UltrawidebandAPI.Manager.AssociationComplete on a thread-pool thread while the UI shows
 * progress. Once success, error or refusal is reached, _lockForm blocks further updates and
 * tmClose disposes the control after its 5000 ms interval.
 */
using Valdano.Utility;
using Valdano.Utility.Log;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.Classes.WirelessUsb;
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Valdano.WusbLite.WindowsSkin
{
    public class PinAssociationControl : UserControl
    {
        // User interface
        private IContainer components;

        // Custom Controls
        private Valdano.Controls.CustomVistaButton cmdAcceptAndConnect;
        private System.Windows.Forms.Label lbAssocStatus;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label lbDevTip;
        private Valdano.Controls.CustomVistaButton cmdDoNotConnect;
        private Valdano.Controls.CustomLabel lbDeviceName;
        /// <summary>
        /// Set only when a WaitingForPin update arrives; an empty or null name from the update is
        /// replaced by the default remote name string.
        /// </summary>
        private string _deviceName = string.Empty;
        private System.Windows.Forms.TextBox tbPin;
        private Timer tmClose;

        // State
        private bool _lockForm;
        /// <summary>
        /// Hint text put into tbPin; UpdatePinCharacterCount treats it as no input, and the click
        /// and key handlers clear it.
        /// </summary>
        private string _defaultHelpPin = string.Empty;
        /// <summary>
        /// Both lengths stay 0 until a WaitingForPin update supplies them.
        /// </summary>
        private int _minPinLength;
        private int _maxPinLength;
        private PinAssociationStage _state;
        private bool _errorOccured;
        private AssociationError _error;
        /// <summary>
        /// Guid.Empty until InitializeAssociation stores the identifier that AddArguments compares
        /// against.
        /// </summary>
        private Guid _associationGuid = Guid.Empty;

        public PinAssociationControl() : base()
        {
            InitializeComponent();

            // Runs after InitializeComponent because it writes into the controls created there.
            InitializeStrings();
        }

        #region Event Handlers


        protected override void OnLoad(EventArgs e)
        {
            // Puts keyboard focus in the PIN box so the user can type at once.
            ActiveControl = tbPin;

            base.OnLoad(e);
        }

        private void InitializeStrings()
        {
            Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.PinAssociationDialog_Title);
            lbAssocStatus.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.PinAssociationDialog_Label_Status_WaitingForPin);
            lbDevTip.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_NumericCompare_Label_Header);
            this.cmdAcceptAndConnect.MainText = CompactWusbStringsHelper.GetString(CompactWusbStrings.PinAssociationDialog_Button_Accept_MainText);
            this.cmdDoNotConnect.MainText = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_NumericCompare_Button_No_MainText);
            this.cmdDoNotConnect.SecondaryText = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_NumericCompare_Button_No_SecondaryText);
            this.cmdAcceptAndConnect.MainImage = CompactWusbImagesHelper.GetImage(CompactWusbImages.GreenCheck);
            this.cmdDoNotConnect.MainImage = CompactWusbImagesHelper.GetImage(CompactWusbImages.RedX);
            this.cmdAcceptAndConnect.CheckboxChecked = false;

            _defaultHelpPin = CompactWusbStringsHelper.GetString(CompactWusbStrings.PinAssociationDialog_Textbox_Pin_UserHint);
            // Replaces the designer text "1234" with the hint. The progress bar then marks stages:
            // 25 waiting, 75 negotiating, 100 success, 0 error.
            tbPin.Text = _defaultHelpPin;
            this.progressBar1.Value = 25;
        }

        /// <summary>
        /// Used to track the ID and initialization event arguments of a particular pin association stream.
        /// </summary>
        /// <param name="args"></param>
        public void InitializeAssociation(WirelessUsbPinAssociationEventArgs args)
        {
            // Stored before AddArguments so that call's identifier check passes for this first
            // update.
            _associationGuid = args.AssociationIdentifier;
            AddArguments(args);
        }

        /// <summary>
        /// Displays pin exchange UI
        /// </summary>
        /// <param name="args">All the data necessary to retrieve a pin code</param>
        public void AddArguments(WirelessUsbPinAssociationEventArgs args)
        {
            // Ignore requests if they don't match our AssociationGuid
            if (args == null || _associationGuid != args.AssociationIdentifier) return;

            // Kill 'created' events because we're no longer displayed in 'created' state.
            if (_lockForm) return;

            // Get the updated state
            if (args.AssociationStage == PinAssociationStage.WaitingForPin)
            {
                // Limits and name are refreshed only at WaitingForPin; updates at other stages
                // keep the values seen earlier.
                _minPinLength = args.MinimumPINLength;
                _maxPinLength = args.MaximumPINLength;
                _deviceName = args.AssociatingDeviceName;

                if (string.IsNullOrEmpty(_deviceName))
                {
                    _deviceName = CompactWusbStringsHelper.GetString(CompactWusbStrings.Application_WirelessUsb_Default_Remote_Name);
                }
            }

            // Stage and error are copied from every accepted update, whatever its stage.
            _state = args.AssociationStage;
            _error = args.Error;
            _errorOccured = args.ErrorOccured;

            UpdateControl();
        }

        private void UpdateControl()
        {
            // An error takes priority over the stage, so an update that carries an error always
            // ends the dialog through HandleAssociationError.
            if (_errorOccured)
            {
                string consoleMsg = string.Empty;

                // PinNotEntered shows the PIN-mismatch status and AssociationTimedOut shows the
                // timeout status; any other error shows the generic status.
                if (_error == AssociationError.PinNotEntered)
                {
                    consoleMsg = CompactWusbStringsHelper.GetString(CompactWusbStrings.PinAssociationDialog_Label_Status_Error_PinMismatch);
                }
                else if (_error == AssociationError.AssociationTimedOut)
                {
                    consoleMsg = CompactWusbStringsHelper.GetString(CompactWusbStrings.PinAssociationDialog_Label_Status_Error_Timeout);
                }
                else
                {
                    consoleMsg = CompactWusbStringsHelper.GetString(CompactWusbStrings.PinAssociationDialog_Label_Status_Error_Generic);
                }

                HandleAssociationError(consoleMsg);
            }
            else
            {
                if (_state == PinAssociationStage.WaitingForPin)
                {
                    // Update our display
                    this.lbDeviceName.Text = _deviceName;
                    // Keeps typing from going past the maximum length.
                    this.tbPin.MaxLength = _maxPinLength;

                    // With min 4 and max 4, the static text gets 4. With min 2 and max 4, the
                    // dynamic text gets 2 and 4.
                    if (_maxPinLength == _minPinLength)
                    {
                        this.cmdAcceptAndConnect.SecondaryText = CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.PinAssociationDialog_Button_Accept_SecondaryText_StaticPinLen, _minPinLength);
                    }
                    else
                    {
                        this.cmdAcceptAndConnect.SecondaryText = CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.PinAssociationDialog_Button_Accept_SecondaryText_DynamicPinLen, _minPinLength, _maxPinLength);
                    }
                }
                else if (_state == PinAssociationStage.Complete)
                {
                    HandleAssociationSuccess();
                }

                // Runs for every non-error update, including after success, so the accept button's
                // enabled state follows the current limits.
                UpdatePinCharacterCount();
            }
        }

        private void HandleAssociationSuccess()
        {
            // Locking comes first so that updates arriving after this are ignored. DoEvents lets
            // the green status paint before the close timer starts.
            _lockForm = true;

            lbAssocStatus.ForeColor = System.Drawing.Color.Green;
            lbAssocStatus.Text = CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.PinAssociationDialog_Label_Status_Success, _deviceName);
            this.cmdDoNotConnect.Visible = false;
            this.cmdAcceptAndConnect.Visible = false;
            tbPin.Enabled = false;
            this.progressBar1.Value = 100;
            Application.DoEvents();
            tmClose.Start();
        }

        private void HandleAssociationError(string errorMsg)
        {
            // Same sequence as success, but with red text and the progress bar reset to 0.
            _lockForm = true;

            lbAssocStatus.Text = errorMsg;
            lbAssocStatus.ForeColor = System.Drawing.Color.Red;
            this.cmdDoNotConnect.Visible = false;
            this.cmdAcceptAndConnect.Visible = false;
            tbPin.Enabled = false;
            this.progressBar1.Value = 0;
            Application.DoEvents();
            tmClose.Start();
        }

        private void UpdatePinCharacterCount()
        {
            string sPin = null;
            int n = 0;
            bool bEnabled = false;

            try
            {
                sPin = tbPin.Text;
                // The hint is compared ignoring case and counts as no input, so the button stays
                // disabled. With min 2 and max 4, "123" gives n = 3 and enables it; "12345" gives
                // 5 and does not.
                if (!String.Equals(sPin, _defaultHelpPin, StringComparison.OrdinalIgnoreCase))
                {
                    n = String.IsNullOrEmpty(sPin) ? 0 : sPin.Length;
                    bEnabled = (n >= _minPinLength && n <= _maxPinLength);
                }

                cmdAcceptAndConnect.Enabled = bEnabled;
            }
            catch (Exception e)
            {
                // A failure here is only logged, and the button keeps its previous enabled state.
                Logging.Add(e);
            }
        }
        #endregion

        #region UI Helper Methods

        private void tmClose_Tick(object sender, EventArgs e)
        {
            // Stopping before disposing keeps the tick from firing again.
            tmClose.Stop();
            this.Dispose();
        }

        /// <summary>
        /// The PIN is read before the box is disabled. _lockForm is not set, so a later Complete or
        /// error update from AddArguments still decides the final display.
        /// </summary>
        private void cmdAcceptAndConnect_Click(object sender, EventArgs e)
        {
            AssociationError result = AssociationError.Unknown;
            string pinCode = string.Empty;

            pinCode = tbPin.Text;

            this.cmdDoNotConnect.Visible = false;
            this.cmdAcceptAndConnect.Visible = false;
            tbPin.Enabled = false;
            lbAssocStatus.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.PinAssociationDialog_Label_Status_Negotiating);
            this.progressBar1.Value = 75;
            Application.DoEvents();

            // AssociationComplete runs off the UI thread so the dialog stays responsive;
            // exceptions are logged inside the worker. The value in result is not read by this
            // method.
            System.Threading.ThreadPool.QueueUserWorkItem((param0) =>
            {
                try
                {
                    result = UltrawidebandAPI.Manager.AssociationComplete(_associationGuid, pinCode, true);
                }
                catch (Exception ex)
                {
                    result = AssociationError.Unknown;

                    Logging.Add(ex);
                }
            });

            return;
        }

        private void cmdDoNotConnect_Click(object sender, EventArgs e)
        {
            // Locks at once, so any update arriving during the refusal is ignored.
            _lockForm = true;
            this.cmdDoNotConnect.Visible = false;
            this.cmdAcceptAndConnect.Visible = false;
            tbPin.Enabled = false;
            lbAssocStatus.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.PinAssociationDialog_Label_Status_Cancelling);
            Application.DoEvents();

            System.Threading.ThreadPool.QueueUserWorkItem((param0) =>
                {
                    try
                    {
                        // A null PIN and false are passed for the refusal. The close timer below
                        // starts without waiting for this call to finish.
                        UltrawidebandAPI.Manager.AssociationComplete(_associationGuid, null, false);
                    }
                    catch (Exception ex)
                    {
                        Logging.Add(ex);
                    }
                }
                );

            Application.DoEvents();

            tmClose.Start();
        }

        private void tbPin_TextChanged(object sender, EventArgs e)
        {
            UpdatePinCharacterCount();
        }

        private void tbPin_Click(object sender, EventArgs e)
        {
            // Clears the hint on the first click so the user types into an empty box.
            if (tbPin.Text == _defaultHelpPin)
            {
                tbPin.Text = string.Empty;
            }
        }

        private void tbPin_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter submits only while the button is enabled, which means the length is within the
            // limits.
            if (e.KeyCode == Keys.Return && cmdAcceptAndConnect.Enabled)
            {
                this.cmdAcceptAndConnect_Click(null, EventArgs.Empty);
            }
        }

        private void tbPin_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            // Clears the hint before the first key is processed, so the typed character does not
            // get appended to the hint.
            if (tbPin.Text == _defaultHelpPin)
            {
                tbPin.Text = string.Empty;
            }
        }
        #endregion

        #region Disposal
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Resets the identifier and drops the strings when disposing through code.
                _associationGuid = Guid.Empty; _defaultHelpPin = null; _deviceName = null;
            }

            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
        #endregion

        #region Designer
        /// <summary>
        /// Lays out the controls. Bracketed placeholder texts are overwritten by InitializeStrings,
        /// and tmClose is given its 5000 ms close delay.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.cmdAcceptAndConnect = new Valdano.Controls.CustomVistaButton();
            this.lbAssocStatus = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.lbDevTip = new System.Windows.Forms.Label();
            this.cmdDoNotConnect = new Valdano.Controls.CustomVistaButton();
            this.lbDeviceName = new Valdano.Controls.CustomLabel();
            this.tbPin = new System.Windows.Forms.TextBox();
            this.tmClose = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // cmdAcceptAndConnect
            // 
            this.cmdAcceptAndConnect.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmdAcceptAndConnect.BackColor = System.Drawing.Color.White;
            this.cmdAcceptAndConnect.CheckboxChecked = false;
            this.cmdAcceptAndConnect.Location = new System.Drawing.Point(11, 185);
            this.cmdAcceptAndConnect.MainImage = null;
            this.cmdAcceptAndConnect.MainText = "[I have input the PIN.]";
            this.cmdAcceptAndConnect.Name = "cmdAcceptAndConnect";
            this.cmdAcceptAndConnect.SecondaryText = "[This PIN matches the one located on the device, and is expected to be between 2 a" +
                "nd 4 characters.]";
            this.cmdAcceptAndConnect.SecondaryTextChecked = null;
            this.cmdAcceptAndConnect.Size = new System.Drawing.Size(277, 82);
            this.cmdAcceptAndConnect.TabIndex = 116;
            this.cmdAcceptAndConnect.UseCheckBox = false;
            this.cmdAcceptAndConnect.UseVisualStyleBackColor = false;
            this.cmdAcceptAndConnect.Click += new System.EventHandler(this.cmdAcceptAndConnect_Click);
            // 
            // lbAssocStatus
            // 
            this.lbAssocStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lbAssocStatus.Location = new System.Drawing.Point(11, 132);
            this.lbAssocStatus.Name = "lbAssocStatus";
            this.lbAssocStatus.Size = new System.Drawing.Size(277, 50);
            this.lbAssocStatus.TabIndex = 125;
            this.lbAssocStatus.Text = "[Association status]";
            this.lbAssocStatus.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar1.Location = new System.Drawing.Point(14, 109);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(277, 20);
            this.progressBar1.TabIndex = 124;
            // 
            // lbDevTip
            // 
            this.lbDevTip.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lbDevTip.Location = new System.Drawing.Point(14, 30);
            this.lbDevTip.Name = "lbDevTip";
            this.lbDevTip.Size = new System.Drawing.Size(274, 17);
            this.lbDevTip.TabIndex = 123;
            this.lbDevTip.Text = "[wants to form an association with your computer.]";
            this.lbDevTip.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // cmdDoNotConnect
            // 
            this.cmdDoNotConnect.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmdDoNotConnect.BackColor = System.Drawing.Color.White;
            this.cmdDoNotConnect.CheckboxChecked = false;
            this.cmdDoNotConnect.Location = new System.Drawing.Point(12, 273);
            this.cmdDoNotConnect.MainImage = null;
            this.cmdDoNotConnect.MainText = "[No do NOT associate with this device]";
            this.cmdDoNotConnect.Name = "cmdDoNotConnect";
            this.cmdDoNotConnect.SecondaryText = "[This prevents this device from connecting to my computer wirelessly in the future" +
                "]";
            this.cmdDoNotConnect.SecondaryTextChecked = null;
            this.cmdDoNotConnect.Size = new System.Drawing.Size(277, 70);
            this.cmdDoNotConnect.TabIndex = 115;
            this.cmdDoNotConnect.UseCheckBox = false;
            this.cmdDoNotConnect.UseVisualStyleBackColor = false;
            this.cmdDoNotConnect.Click += new System.EventHandler(this.cmdDoNotConnect_Click);
            // 
            // lbDeviceName
            // 
            this.lbDeviceName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lbDeviceName.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbDeviceName.Location = new System.Drawing.Point(8, 4);
            this.lbDeviceName.Name = "lbDeviceName";
            this.lbDeviceName.Size = new System.Drawing.Size(280, 30);
            this.lbDeviceName.TabIndex = 122;
            this.lbDeviceName.Text = "[DEVICE NAME]";
            this.lbDeviceName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // tbPin
            // 
            this.tbPin.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbPin.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbPin.Location = new System.Drawing.Point(17, 68);
            this.tbPin.Name = "tbPin";
            this.tbPin.Size = new System.Drawing.Size(271, 26);
            this.tbPin.TabIndex = 126;
            this.tbPin.Text = "1234";
            this.tbPin.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.tbPin.TextChanged += new System.EventHandler(this.tbPin_TextChanged);
            this.tbPin.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this.tbPin_PreviewKeyDown);
            this.tbPin.Click += new System.EventHandler(this.tbPin_Click);
            this.tbPin.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbPin_KeyDown);
            // 
            // tmClose
            // 
            this.tmClose.Interval = 5000;
            this.tmClose.Tick += new System.EventHandler(this.tmClose_Tick);
            // 
            // PinAssociationControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.White;
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Controls.Add(this.tbPin);
            this.Controls.Add(this.cmdAcceptAndConnect);
            this.Controls.Add(this.lbAssocStatus);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.lbDevTip);
            this.Controls.Add(this.cmdDoNotConnect);
            this.Controls.Add(this.lbDeviceName);
            this.Name = "PinAssociationControl";
            this.Size = new System.Drawing.Size(298, 346);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
