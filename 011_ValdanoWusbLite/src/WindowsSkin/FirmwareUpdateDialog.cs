/*
 * A Windows Forms dialog that lets the user pick an .alf firmware image, has it checked against
 * the device behind an IFirmwareUpdate, and then runs the flash while showing status and progress.
 * After construction, callers must call InitializeDialog. It stores the interface, subscribes to
 * its property updates when it is a ReplicationBase, fills in the current firmware details, and
 * asks the device to get ready if it cannot flash yet. Choosing a file goes through
 * InitializeNewFirmwareInfo, which replaces the flash wrapper, verifies the image and records the
 * outcome in the flag fields. UpdateState turns those flags and the live interface properties into
 * message text, colours, progress and button enablement. It runs after initialization, after each
 * file selection and on each property-update event. Closing is refused while a flash is running,
 * but the request is remembered and carried out once the flash completes.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Utility.Log;
using Valdano.Wireless.API.Ultrawideband.Classes;
using Valdano.Replication;
using System.IO;
using Valdano.Wireless.Core;
using System.Drawing;

namespace Valdano.WusbLite.WindowsSkin
{
    /// <summary>
    /// Represents a firmware update dialog box where a firmware 
    /// image may be selected and a firmware update performed.
    /// </summary>
    public class FirmwareUpdateDialog : Form
    {
        /// <summary>
        /// Given to the file picker as its default extension; the picker's filter is written out
        /// separately in btSelectImg_Click.
        /// </summary>
        private static readonly string ExtensionName = @"*.alf";

        /// <summary>
        /// Static, so it is shared by every instance for the life of the process. It stays null
        /// until the user first confirms a file, and until then the picker opens on the desktop.
        /// </summary>
        private static string LastDirectoryPath = null;

        /// <summary>
        /// Returned by FlashDevice for each newly selected image and replaced on every selection.
        /// Its property-update events are what set the completion and error flags.
        /// </summary>
        private FirmwareFlashWrapper _flashWrapper = null;

        /// <summary>
        /// Set by InitializeDialog and cleared in Dispose; the other methods read it and expect
        /// InitializeDialog to have run first.
        /// </summary>
        private IFirmwareUpdate _firmwareUpdateInterface = null;

        /// <summary>
        /// Path of the image currently selected; reset on each call to InitializeNewFirmwareInfo,
        /// to null when the picker was cancelled.
        /// </summary>
        private String _firmwarePath = null;

        /// <summary>
        /// Set by btStart_Click and cleared by the wrapper handler on completion or failure. While
        /// it is true, OnClosing cancels every close attempt.
        /// </summary>
        private bool _flashStarted = false;
        /// <summary>
        /// Set only by the wrapper handler; reset when a new image is chosen. This flag and
        /// _flashError both turn the Start button into a Close button.
        /// </summary>
        private bool _flashCompleted = false;
        private bool _flashError = false;

        /// <summary>
        /// Records a close attempt that was refused during a flash; UpdateState calls Close once
        /// _flashCompleted becomes true.
        /// </summary>
        private bool _userRequestedClose = false;

        /// <summary>
        /// True once the firmware image has been verified.
        /// </summary>
        private bool _flashVerified = false;

        /// <summary>
        /// True once the flash interface has been initialized.
        /// </summary>
        private bool _flashInterfacePrepared = false;

        /// <summary>
        /// True once the firmware image has been verified and is valid.
        /// </summary>
        private bool _firmwareValid = false;

        /// <summary>
        /// Lease on the header icon, held so that Dispose can release it.
        /// </summary>
        private Utility.ResourceManagement.ImageLease _img;

        /// <summary>
        /// Initializes a new instance of the <see cref="FirmwareUpdateDialog"/> class.
        /// </summary>
        public FirmwareUpdateDialog()
        {
            // The designer controls must exist before InitializeDialog writes localised text,
            // images and state into them.
            InitializeComponent();

            // Register dialog to be closed if user exits program
            DialogFormHelper.AddActiveDialog(this);
        }

        /// <summary>
        /// Setup the images needed for this dialog.
        /// </summary>
        private void InitializeImages()
        {
            // The lease is kept in _img rather than dropped, so that Dispose can release it.
            _img = CompactWusbImagesHelper.GetImage(CompactWusbImages.WusbSettingsIcon);
            _img.SetBackgroundImageProperty(pnImage);
        }

        /// <summary>
        /// Initializes the static strings.
        /// </summary>
        private void InitializeStaticStrings()
        {
            // Localised text here replaces the bracketed placeholder text set in
            // InitializeComponent.
            lbFileNameTitle.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Label_File);
            lbNewDateTitle.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Label_Date);
            lbNewVersionTitle.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Label_Version);
            lbOldDateTitle.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Label_Date);
            lbOldVersionTitle.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Label_Version);
            btSelectImg.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Button_SelectFile);
            lbProductName.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Label_Product);
            Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Title);
            lbHeader.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Title);
            btStart.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Button_Start);
            gbCurrentFirm.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Groupbox_CurrentFirmware);
            gbNewFirm.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Groupbox_NewFirmware);
        }

        /// <summary>
        /// Initializes the dynamic strings.
        /// </summary>
        private void InitializeDynamicStrings()
        {
            // These defaults remain when the interface is null or a getter throws, so the fields
            // are blanked rather than left holding stale values.
            String curVersion = String.Empty;
            String deviceDescName = String.Empty;
            String productString = String.Empty;

            // DateTime.MinValue has year 1, so a failed read never passes the year check below.
            DateTime firmwareDate = DateTime.MinValue;

            try
            {
                if (_firmwareUpdateInterface != null)
                {
                    curVersion = _firmwareUpdateInterface.FirmwareVersion;
                    deviceDescName = _firmwareUpdateInterface.DeviceDescriptionName;
                    productString = _firmwareUpdateInterface.FirmwareProductString;
                    firmwareDate = _firmwareUpdateInterface.FirmwareDate;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            tbOldFirmwareVersion.Text = curVersion;
            tbProductName.Text = productString;
            lbHostAdapter.Text = deviceDescName;

            // Only years 2008 through 2099 are shown. Any other date, including MinValue left by a
            // failed read, leaves tbOldDate as it was, which is empty on the first call.
            if (firmwareDate.Year >= 2008 && firmwareDate.Year < 2100)
            {
                tbOldDate.Text = firmwareDate.ToShortDateString();  
            }
            
        }

        /// <summary>
        /// Initializes the dialog with the specified firmware update interface.
        /// </summary>
        /// <param name="firmwareUpdateInterface">The firmware update interface.</param>
        public void InitializeDialog(IFirmwareUpdate firmwareUpdateInterface)
        {
            // This check sits outside the try, so a null reaches the caller as an exception
            // instead of only being logged.
            if (firmwareUpdateInterface == null)
                throw new ArgumentNullException(@"firmwareUpdateInterface");

            try
            {
                // Assigned before the calls below because InitializeNewFirmwareInfo ends in
                // UpdateState, which reads this field.
                _firmwareUpdateInterface = firmwareUpdateInterface;

                // Register notification for host interface property updates
                if (_firmwareUpdateInterface is ReplicationBase)
                    (_firmwareUpdateInterface as ReplicationBase).OnCachedPropertyUpdate +=
                        _adapterProtocol_OnCachedPropertyUpdate;

                // Order matters: static labels first, then a reset of the new-image section with a
                // null path, then the current firmware details, then the header image.
                InitializeStaticStrings();

                // Gets the initial empty firmware info
                InitializeNewFirmwareInfo(null);

                // Gets the current firmware info
                InitializeDynamicStrings();

                InitializeImages();

                // If the device cannot be flashed yet, prepare the interface for flashing
                if (!_firmwareUpdateInterface.CanFlashFirmware)
                {
                    // The spinner stays visible until UpdateState sees IsPresent and
                    // CanFlashFirmware both true. It learns of that through the property-update
                    // events subscribed above.
                    _flashInterfacePrepared = false;
                    circProgAnim1.Visible = true;
                    circProgAnim1.Enabled = true;
                    _firmwareUpdateInterface.FlashPrepareDevice();
                }
                else
                {
                    _flashInterfacePrepared = true;
                }

                // Shows the first status, for example the preparing message while the device is
                // not ready yet.
                UpdateState();
            }
            catch (Exception exc)
            {
                Logging.Add(exc);
            }
            
        }

        /// <summary>
        /// Initializes the new firmware information.
        /// </summary>
        /// <param name="firmwarePath">The firmware path.</param>
        private void InitializeNewFirmwareInfo(String firmwarePath)
        {
            try
            {
                // Every flow flag is reset first, so a new selection throws away earlier
                // verification, error and completion state.
                _firmwarePath = firmwarePath;
                _flashError = false;
                _flashCompleted = false;
                _flashStarted = false;
                _flashVerified = false;
                _firmwareValid = false;

                // Cleared here and filled again only when the new image verifies as valid.
                tbNewFirmwareDate.Text = String.Empty;
                tbNewFirmwareVersion.Text = String.Empty;

                if (!String.IsNullOrEmpty(firmwarePath))
                {
                    
                    btSelectImg.Text = Path.GetFileName(firmwarePath);
                    // Both buttons stay locked while verification runs; UpdateState at the end of
                    // this method enables them again from the flags.
                    btSelectImg.Enabled = false;

                    // Start stays disabled until verification sets _firmwareValid and UpdateState
                    // allows it.
                    btStart.Enabled = false;

                    lbStateMSg.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Label_State_VerifyFirmware);

                    // Lets the form repaint the verifying message before the blocking verification
                    // below.
                    Application.DoEvents();

                    #region Release and reconnect the firmware flash wrapper, this will start the verification process.

                    if (_flashWrapper != null)
                    {
                        // The handler is detached before ending the old process, so any events
                        // raised while it ends no longer reach this dialog.
                        _flashWrapper.OnCachedPropertyUpdate -= _flashWrapper_OnCachedPropertyUpdate;

                        // End any previous flash proccess on a button
                        _flashWrapper.EndFlashProccess();
                    }

                    // Release flash wrapper resources
                    _flashWrapper = null;

                    // Attempt to start a flash processwith the new selected firmware image
                    _flashWrapper = _firmwareUpdateInterface.FlashDevice(_firmwarePath);

                    // Register wrapper event update handler
                    if (_flashWrapper != null)
                    {
                        _flashWrapper.OnCachedPropertyUpdate += _flashWrapper_OnCachedPropertyUpdate;

                        FirmwareVerifyResult verifyResult = _flashWrapper.VerifyFirmware();

                        // Verify result codes greater than or equal to 11 are (valid) successful result codes
                        if (verifyResult >= FirmwareVerifyResult.ValidNewer)
                        {
                            // Only valid images fill in the new date and version and set
                            // _firmwareValid, which Start's enablement requires.
                            tbNewFirmwareDate.Text = _flashWrapper.FirmwareDate.ToShortDateString();
                            tbNewFirmwareVersion.Text = _flashWrapper.FirmwareVersion;                            
                            _firmwareValid = true;
                        }

                        // Set whether or not the image is valid, so that UpdateState reads
                        // FirmwareResult to choose between the valid and invalid messages.
                        _flashVerified = true;
                    }

                    #endregion
                }
                else
                {
                    // A cancelled picker or an empty path puts the button back to its localised
                    // prompt and leaves Start disabled.
                    btSelectImg.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Button_SelectFile);
                }

                UpdateState();

            }
            catch (Exception exc)
            {
                Logging.Add(exc);
            }

        }

        /// <summary>
        /// Updates the state of the dialog.
        /// </summary>
        private void UpdateState()
        {
            // Can the firmware for this device be updated?
            bool canFlashDevice = false;

            // Drives lbNote's visibility at the end. It becomes true for the weak-signal warning
            // or while a flash is in progress.
            bool flashActivity = false;

            // Non-null only when the interface is a remote radio; it enables the wireless-specific
            // messages and the signal check.
            WirelessUsbRemoteRadio wusbPeer = _firmwareUpdateInterface as WirelessUsbRemoteRadio;

            bool interfacePrepared = false;

            // Are we waking up the WUSB interface from zero connections?
            bool interfacePrepairing = false;

            try
            {
                // The current firmware fields are read again on every state update, not just at
                // start.
                InitializeDynamicStrings();

                // Reflects IsPresent only. It is different from the _flashInterfacePrepared field,
                // which records that preparation has finished.
                interfacePrepared = _firmwareUpdateInterface.IsPresent;

                canFlashDevice = _firmwareUpdateInterface.CanFlashFirmware;


                if(interfacePrepared)
                {
                    // Hide WUSB wakeup progress
                    if (canFlashDevice && !_flashInterfacePrepared)
                    {
                        // Runs once. After this, the preparing message can no longer appear,
                        // because interfacePrepairing needs this field to be false.
                        _flashInterfacePrepared = true;
                        circProgAnim1.Visible = false;
                        circProgAnim1.Enabled = false;
                    }
                }
                

                // True only while preparation has not been seen to finish and the device still
                // cannot flash. If the reads above throw, it stays false.
                interfacePrepairing = !_flashInterfacePrepared && !canFlashDevice;
            }
            catch (Exception exc)
            {
                Logging.Add(exc);
            }

            try
            {
            #region Update Status and Progress

                // Messages follow a fixed priority: completed, error, preparing, device present,
                // and finally host missing. For example, when _flashError and interfacePrepairing
                // are both true, the error message is shown.
                if (_flashCompleted)
                {
                    // For a remote radio, the success wording depends on whether the peer is still
                    // connected. Other interfaces choose between restart and replug.
                    if (wusbPeer != null && wusbPeer.ConnectionState == WirelessProtocolConnectionState.Connected)
                    {
                        lbStateMSg.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Label_State_FirmwareUpdateSuccess_CyclePower);
                    }
                    else if (wusbPeer != null)
                    {
                        lbStateMSg.Text = "Firmware update has been completed successfully. Your device will reconnect in a moment with the upgraded firmware.";
                    }
                    else if (_firmwareUpdateInterface.FirmwareUpdateRequiresComputerRestart)
                    {
                        lbStateMSg.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Label_State_FirmwareUpdateSuccess_Restart);

                    }
                    else
                    {
                        lbStateMSg.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Label_State_FirmwareUpdateSuccess_Replug);
                    }

                    // On success the bar is forced full, whatever progress was last reported.
                    progBarStatus.Value = progBarStatus.Maximum;

                    lbStateMSg.ForeColor = Color.Green;
                    btStart.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Application_Button_Close);

                }
                else if (_flashError)
                {
                    lbStateMSg.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Label_State_Error_Generic);
                    lbStateMSg.ForeColor = Color.Red;

                    btStart.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Application_Button_Close);
                }
                else if (interfacePrepairing)
                {
                    lbStateMSg.Text = CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.FirmwareDialog_Label_State_PreparingDevice, _firmwareUpdateInterface.DeviceDescriptionName);
                    lbStateMSg.ForeColor = Color.Black;
                }

                // Is the workstation and this device connected?
                else if (interfacePrepared)
                {

                    // If the flash has not yet started, check the image verification result
                    if (!_flashStarted)
                    {

                        // Show the Firmware Verification result status message
                        if (_flashVerified)
                        {
                            // _flashVerified is set only after a non-null wrapper was stored, so
                            // _flashWrapper can be read here.
                            if (_flashWrapper.FirmwareResult == FirmwareVerifyResult.InvalidFirmwareNotFound)
                            {
                                lbStateMSg.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Label_State_InvalidFirmware_FirmwareNotFound);
                                lbStateMSg.ForeColor = Color.Red;
                            }
                            else if (_flashWrapper.FirmwareResult == FirmwareVerifyResult.InvalidHardwareDoesNotMatch)
                            {
                                lbStateMSg.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Label_State_InvalidFirmware_IncompatibleHardware);
                                lbStateMSg.ForeColor = Color.Red;
                            }
                            else if (_flashWrapper.FirmwareResult == FirmwareVerifyResult.ValidNewer)
                            {
                                lbStateMSg.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Label_State_ValidFirmware_Newer);
                                lbStateMSg.ForeColor = Color.Green;
                            }
                            else if (_flashWrapper.FirmwareResult == FirmwareVerifyResult.ValidOlder)
                            {
                                lbStateMSg.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Label_State_ValidFirmware_Older);
                                lbStateMSg.ForeColor = Color.Goldenrod;
                            }
                            else if (_flashWrapper.FirmwareResult == FirmwareVerifyResult.ValidSameVersion)
                            {
                                lbStateMSg.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Label_State_ValidFirmware_Same);
                                lbStateMSg.ForeColor = Color.Goldenrod;
                            }
                            else
                            {
                                lbStateMSg.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Label_State_InvalidFirmware_Generic);
                                lbStateMSg.ForeColor = Color.Red;
                            }

                            // The warning appears before the flash starts, for a remote radio
                            // whose signal is below Level5. It uses flashActivity to make lbNote
                            // visible even though nothing is flashing yet.
                            if (wusbPeer != null && wusbPeer.Signal < SignalStrength.Level5)
                            {
                                lbNote.Text = "Your device has a weak connection. For the best results, move your device closer before continuing.";
                                lbNote.ForeColor = Color.Black;
                                flashActivity = true;
                            }

                        }
                        else
                        {
                            // Reached before any image is chosen, after a cancelled pick, or when
                            // FlashDevice returned no wrapper.
                            lbStateMSg.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Label_State_SelectFirmware);
                            lbStateMSg.ForeColor = Color.Black;

                        }
                    }
                    // Update status messages and progress bar during flash process
                    else if (_flashStarted)
                    {
                        // Reads the wrapper's latest progress each time an update event arrives.
                        int progress = (int)_flashWrapper.Progress;
                        if (_flashWrapper.Event == FirmwareFlashEvent.VerifyInProgress)
                        {
                            lbStateMSg.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Label_State_CompareFirmware);
                        }
                        else if (_flashWrapper.Event == FirmwareFlashEvent.ProgramInProgress)
                        {
                            lbStateMSg.Text = CompactWusbStringsHelper.GetStringFormatted(
                                CompactWusbStrings.FirmwareDialog_Label_State_TransferFirmware,
                                _firmwareUpdateInterface.DeviceDescriptionName);
                        }
                        else if (_flashWrapper.Event == FirmwareFlashEvent.EraseInProgress)
                        {
                            lbStateMSg.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Label_State_EraseFirmware);
                        }
                        // Events other than the three above keep the previous message text, but it
                        // still turns goldenrod.
                        lbStateMSg.ForeColor = Color.Goldenrod;

                        // Clamped to the bar's range, the designer default 0–100. A progress of
                        // 120 shows as 100, and -5 shows as 0.
                        if (progress < progBarStatus.Minimum)
                        {
                            progBarStatus.Value = progBarStatus.Minimum;
                        }
                        else if (progress > progBarStatus.Maximum)
                        {
                            progBarStatus.Value = progBarStatus.Maximum;
                        }
                        else
                        {
                            progBarStatus.Value = progress;
                        }

                        // WUSB-specific notes (do not remove power during firmware update)
                        if (wusbPeer != null)
                        {
                            lbNote.Text = "Do not remove power to your device during this process.";
                        }
                        else
                        {
                            lbNote.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.FirmwareDialog_Label_Note);
                        }   
                        lbNote.ForeColor = Color.Black;
                        flashActivity = true;
                    }
                }
                else
                {
                    // lbHostAdapter.Text holds the device description that
                    // InitializeDynamicStrings wrote at the start of this call.
                    lbStateMSg.Text = CompactWusbStringsHelper.GetStringFormatted(
                        CompactWusbStrings.FirmwareDialog_Label_State_HostNotPresent, 
                        lbHostAdapter.Text);
                    lbStateMSg.ForeColor = Color.Red;
                }
                #endregion

                #region Button Logic
                // Do not allow user to click on the start button during a firmware update,
                // or during a proccess of erasing firmware 
                // (erase firmware is only done after we already verified firmware version and its ok)

                if (_flashCompleted || _flashError)
                {
                    // Once the flash has completed or failed, Start acts as Close, so it must stay
                    // clickable.
                    btStart.Enabled = true;
                }
                else
                {
                    // For example, a present and flashable device with a valid image that has not
                    // started enables Start. An invalid image or a running flash keeps it
                    // disabled.
                    btStart.Enabled = (interfacePrepared && canFlashDevice && _firmwareValid && !_flashStarted);
                }

                // Locked during a flash and after a successful one. After a failure the flags
                // allow choosing another image.
                btSelectImg.Enabled = (interfacePrepared && canFlashDevice && !_flashStarted && !_flashCompleted);
                #endregion

                #region Visibility Logic

                // lbNote is hidden in every state that did not set flashActivity above.
                lbNote.Visible = flashActivity;

                #endregion


            }
            catch (Exception exc)
            {
                Logging.Add(exc);
            }


            // Close dialog if flash completed and the user requested to close
            if (_flashCompleted && _userRequestedClose)
                Close();

        }

        /// <summary>
        /// Tells the interface to end the flash session when the window closes. A failure is logged
        /// so that base.OnClosed still runs.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                // End Flash proccess
                if (_firmwareUpdateInterface != null)
                    _firmwareUpdateInterface.FlashEnd();
            }
            catch (Exception exc)
            {
                Logging.Add(exc);
            }

            base.OnClosed(e);
        }

        #region Close Dialog / Cancel On E.X.I.T
        /// <summary>
        /// Only _flashStarted blocks closing. Completion and error both clear it, so the dialog can
        /// be closed after either.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Do not allow user to cancel operation and exit dialog during an ongoing flash process
            if (_flashStarted)
            {
                e.Cancel = true;
                _userRequestedClose = true;
            }

            base.OnClosing(e);
        }
        #endregion

        #region Control Events

        /// <summary>
        /// The same button either starts the flash or, after completion or error, closes the
        /// dialog.
        /// </summary>
        private void btStart_Click(object sender, EventArgs e)
        {
            try
            {
                // Start progress or close button on dialog

                if (_flashCompleted || _flashError)
                {
                    Close();
                }
                else
                {
                    // FirmwareResult is checked again here, so only an image that verified as
                    // valid can start a flash.
                    if (!_flashStarted && _flashWrapper.FirmwareResult >= FirmwareVerifyResult.ValidNewer)
                    {
                        // Set before StartFlashProccess, so that events raised during the call
                        // show progress and a close attempt is refused.
                        _flashStarted = true;

                        _flashError = false;
                        btStart.Enabled = false;
                        btSelectImg.Enabled = false;
                        progBarStatus.Value = 0;
                        // Lets the disabled buttons and the reset progress bar repaint before the
                        // flash starts.
                        Application.DoEvents();
                        _flashWrapper.StartFlashProccess();
                    }
                }

            }
            catch (Exception exc) { Logging.Add(exc); }
        }

        private void btSelectImg_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();

            String firmwarePath = null;
            // Filter file picker dialog to only see firmware images
            openFileDialog.DefaultExt = ExtensionName;
            // Restricts the picker to .alf files, matching ExtensionName.
            openFileDialog.Filter = @"Alf Files (*.alf)|*.alf";

            openFileDialog.Multiselect = false;

            // Initialize open file dialog to last directory that the user selected,
            // if this is the first time, the initial directory is the desktop
            if (String.IsNullOrEmpty(LastDirectoryPath))
            {
                openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }
            else
            {
                openFileDialog.InitialDirectory = LastDirectoryPath;
            }

            // If the user selected a file, record last directory and file path
            // else last directory and path remain unchanged
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                // Remembered only when the user confirms a file, so a cancel keeps the previous
                // starting folder.
                LastDirectoryPath = Path.GetDirectoryName(openFileDialog.FileName);
                firmwarePath = openFileDialog.FileName;
            }

            // If user selected a file, initialize new firmware info
            InitializeNewFirmwareInfo(firmwarePath);
        }

        #endregion

        /// <summary>
        /// Only changes to the Event property update the flags. Every update, including progress,
        /// leads to a full UpdateState.
        /// </summary>
        private void _flashWrapper_OnCachedPropertyUpdate(Object sender, PropertyUpdateEventArgs e)
        {
            try
            {
                if (e.PropertyIdentifier is FirmwareFlashWrapper.FirmwareFlashWrapperProperty)
                {
                    FirmwareFlashWrapper.FirmwareFlashWrapperProperty propId = (FirmwareFlashWrapper.FirmwareFlashWrapperProperty)e.PropertyIdentifier;

                    if (propId == FirmwareFlashWrapper.FirmwareFlashWrapperProperty.Event)
                    {
                        FirmwareFlashEvent flashEvent = (FirmwareFlashEvent)e.PropertyValue;

                        if (flashEvent == FirmwareFlashEvent.FirmwareFlashFailed ||
                            flashEvent == FirmwareFlashEvent.Error)
                        {
                            // Clearing _flashStarted as well lets the user close the dialog after
                            // a failure.
                            _flashError = true;
                            _flashCompleted = false;
                            _flashStarted = false;
                        }
                        else if (flashEvent == FirmwareFlashEvent.FirmwareFlashCompleted)
                        {
                            // Clearing _flashStarted here lets a close that was deferred during
                            // the flash go ahead inside UpdateState.
                            _flashCompleted = true;
                            _flashStarted = false;
                        }
                    }
                }

                UpdateState();
            }
            catch (Exception exc)
            {
                Logging.Add(exc);
            }


        }

        /// <summary>
        /// Any cached property change on the device interface refreshes the whole dialog. This is
        /// how the preparing spinner gets hidden once the device can flash.
        /// </summary>
        private void _adapterProtocol_OnCachedPropertyUpdate(Object sender, PropertyUpdateEventArgs e)
        {
            try
            {
                UpdateState();
            }
            catch (Exception exc)
            {
                Logging.Add(exc);
            }
        }

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the
        /// <see cref="T:System.Windows.Forms.Control"/> is reclaimed by garbage collection.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            // Detaches both event handlers before dropping the references, so that neither object
            // can call back into a disposed form. It also ends any open flash process and releases
            // the image lease.
            if (disposing == true)
            {
                if (_flashWrapper != null)
                {
                    _flashWrapper.OnCachedPropertyUpdate -= _flashWrapper_OnCachedPropertyUpdate;

                    // End any previous flash proccess on a button
                    _flashWrapper.EndFlashProccess();

                    // Release flash wrapper resources
                    _flashWrapper = null;
                }

                if (_firmwareUpdateInterface != null)
                {

                    if (_firmwareUpdateInterface is ReplicationBase)
                        (_firmwareUpdateInterface as ReplicationBase).OnCachedPropertyUpdate -=
                            _adapterProtocol_OnCachedPropertyUpdate;

                    // Release firmware interface resources
                    _firmwareUpdateInterface = null;

                }

                // The lease is released once and the field is cleared, so a second Dispose call
                // does nothing with it.
                if (_img != null)
                    _img.Dispose();

                _img = null;


            }

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.gbCurrentFirm = new System.Windows.Forms.GroupBox();
            this.tbProductName = new System.Windows.Forms.TextBox();
            this.lbProductName = new System.Windows.Forms.Label();
            this.tbOldDate = new System.Windows.Forms.TextBox();
            this.tbOldFirmwareVersion = new System.Windows.Forms.TextBox();
            this.lbOldDateTitle = new System.Windows.Forms.Label();
            this.lbOldVersionTitle = new System.Windows.Forms.Label();
            this.circProgAnim1 = new Valdano.Controls.CircleProgressAnimControl();
            this.btSelectImg = new System.Windows.Forms.Button();
            this.btStart = new System.Windows.Forms.Button();
            this.gbNewFirm = new System.Windows.Forms.GroupBox();
            this.tbNewFirmwareDate = new System.Windows.Forms.TextBox();
            this.tbNewFirmwareVersion = new System.Windows.Forms.TextBox();
            this.lbFileNameTitle = new System.Windows.Forms.Label();
            this.lbNewDateTitle = new System.Windows.Forms.Label();
            this.lbNewVersionTitle = new System.Windows.Forms.Label();
            this.progBarStatus = new System.Windows.Forms.ProgressBar();
            this.lbStateMSg = new System.Windows.Forms.Label();
            this.lbNote = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.lbHostAdapter = new System.Windows.Forms.Label();
            this.lbHeader = new System.Windows.Forms.Label();
            this.pnImage = new System.Windows.Forms.Panel();
            this.panel2 = new System.Windows.Forms.Panel();
            this.gbCurrentFirm.SuspendLayout();
            this.gbNewFirm.SuspendLayout();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbCurrentFirm
            // 
            this.gbCurrentFirm.Controls.Add(this.tbProductName);
            this.gbCurrentFirm.Controls.Add(this.lbProductName);
            this.gbCurrentFirm.Controls.Add(this.tbOldDate);
            this.gbCurrentFirm.Controls.Add(this.tbOldFirmwareVersion);
            this.gbCurrentFirm.Controls.Add(this.lbOldDateTitle);
            this.gbCurrentFirm.Controls.Add(this.lbOldVersionTitle);
            this.gbCurrentFirm.Location = new System.Drawing.Point(12, 77);
            this.gbCurrentFirm.Name = "gbCurrentFirm";
            this.gbCurrentFirm.Size = new System.Drawing.Size(335, 98);
            this.gbCurrentFirm.TabIndex = 0;
            this.gbCurrentFirm.TabStop = false;
            this.gbCurrentFirm.Text = "[Current Firmware Information]";
            // 
            // tbProductName
            // 
            this.tbProductName.Location = new System.Drawing.Point(100, 25);
            this.tbProductName.Name = "tbProductName";
            this.tbProductName.ReadOnly = true;
            this.tbProductName.Size = new System.Drawing.Size(229, 20);
            this.tbProductName.TabIndex = 7;
            this.tbProductName.TabStop = false;
            // 
            // lbProductName
            // 
            this.lbProductName.Location = new System.Drawing.Point(18, 25);
            this.lbProductName.Name = "lbProductName";
            this.lbProductName.Size = new System.Drawing.Size(73, 18);
            this.lbProductName.TabIndex = 6;
            this.lbProductName.Text = "[Product:]";
            // 
            // tbOldDate
            // 
            this.tbOldDate.Location = new System.Drawing.Point(100, 71);
            this.tbOldDate.Name = "tbOldDate";
            this.tbOldDate.ReadOnly = true;
            this.tbOldDate.Size = new System.Drawing.Size(229, 20);
            this.tbOldDate.TabIndex = 5;
            this.tbOldDate.TabStop = false;
            // 
            // tbOldFirmwareVersion
            // 
            this.tbOldFirmwareVersion.Location = new System.Drawing.Point(100, 48);
            this.tbOldFirmwareVersion.Name = "tbOldFirmwareVersion";
            this.tbOldFirmwareVersion.ReadOnly = true;
            this.tbOldFirmwareVersion.Size = new System.Drawing.Size(229, 20);
            this.tbOldFirmwareVersion.TabIndex = 4;
            this.tbOldFirmwareVersion.TabStop = false;
            // 
            // lbOldDateTitle
            // 
            this.lbOldDateTitle.Location = new System.Drawing.Point(18, 71);
            this.lbOldDateTitle.Name = "lbOldDateTitle";
            this.lbOldDateTitle.Size = new System.Drawing.Size(73, 18);
            this.lbOldDateTitle.TabIndex = 1;
            this.lbOldDateTitle.Text = "[Date:]";
            // 
            // lbOldVersionTitle
            // 
            this.lbOldVersionTitle.Location = new System.Drawing.Point(18, 48);
            this.lbOldVersionTitle.Name = "lbOldVersionTitle";
            this.lbOldVersionTitle.Size = new System.Drawing.Size(73, 18);
            this.lbOldVersionTitle.TabIndex = 0;
            this.lbOldVersionTitle.Text = "[Version:]";
            // 
            // circProgAnim1
            // 
            this.circProgAnim1.Enabled = false;
            this.circProgAnim1.Location = new System.Drawing.Point(4, 15);
            this.circProgAnim1.Name = "circProgAnim1";
            this.circProgAnim1.Size = new System.Drawing.Size(16, 16);
            this.circProgAnim1.TabIndex = 6;
            this.circProgAnim1.Visible = false;
            // 
            // btSelectImg
            // 
            this.btSelectImg.Location = new System.Drawing.Point(100, 67);
            this.btSelectImg.Name = "btSelectImg";
            this.btSelectImg.Size = new System.Drawing.Size(229, 23);
            this.btSelectImg.TabIndex = 1;
            this.btSelectImg.Text = "[Select New Firmware Image]";
            this.btSelectImg.UseVisualStyleBackColor = true;
            this.btSelectImg.Click += new System.EventHandler(this.btSelectImg_Click);
            // 
            // btStart
            // 
            this.btStart.Location = new System.Drawing.Point(136, 426);
            this.btStart.Name = "btStart";
            this.btStart.Size = new System.Drawing.Size(75, 23);
            this.btStart.TabIndex = 2;
            this.btStart.Text = "[Start]";
            this.btStart.UseVisualStyleBackColor = true;
            this.btStart.Click += new System.EventHandler(this.btStart_Click);
            // 
            // gbNewFirm
            // 
            this.gbNewFirm.Controls.Add(this.tbNewFirmwareDate);
            this.gbNewFirm.Controls.Add(this.tbNewFirmwareVersion);
            this.gbNewFirm.Controls.Add(this.lbFileNameTitle);
            this.gbNewFirm.Controls.Add(this.lbNewDateTitle);
            this.gbNewFirm.Controls.Add(this.lbNewVersionTitle);
            this.gbNewFirm.Controls.Add(this.btSelectImg);
            this.gbNewFirm.Location = new System.Drawing.Point(12, 181);
            this.gbNewFirm.Name = "gbNewFirm";
            this.gbNewFirm.Size = new System.Drawing.Size(335, 104);
            this.gbNewFirm.TabIndex = 3;
            this.gbNewFirm.TabStop = false;
            this.gbNewFirm.Text = "[New Firmware]";
            // 
            // tbNewFirmwareDate
            // 
            this.tbNewFirmwareDate.Location = new System.Drawing.Point(100, 44);
            this.tbNewFirmwareDate.Name = "tbNewFirmwareDate";
            this.tbNewFirmwareDate.ReadOnly = true;
            this.tbNewFirmwareDate.Size = new System.Drawing.Size(229, 20);
            this.tbNewFirmwareDate.TabIndex = 9;
            this.tbNewFirmwareDate.TabStop = false;
            // 
            // tbNewFirmwareVersion
            // 
            this.tbNewFirmwareVersion.Location = new System.Drawing.Point(100, 18);
            this.tbNewFirmwareVersion.Name = "tbNewFirmwareVersion";
            this.tbNewFirmwareVersion.ReadOnly = true;
            this.tbNewFirmwareVersion.Size = new System.Drawing.Size(229, 20);
            this.tbNewFirmwareVersion.TabIndex = 5;
            this.tbNewFirmwareVersion.TabStop = false;
            // 
            // lbFileNameTitle
            // 
            this.lbFileNameTitle.Location = new System.Drawing.Point(18, 71);
            this.lbFileNameTitle.Name = "lbFileNameTitle";
            this.lbFileNameTitle.Size = new System.Drawing.Size(73, 18);
            this.lbFileNameTitle.TabIndex = 8;
            this.lbFileNameTitle.Text = "[File Name:]";
            // 
            // lbNewDateTitle
            // 
            this.lbNewDateTitle.Location = new System.Drawing.Point(18, 44);
            this.lbNewDateTitle.Name = "lbNewDateTitle";
            this.lbNewDateTitle.Size = new System.Drawing.Size(73, 18);
            this.lbNewDateTitle.TabIndex = 5;
            this.lbNewDateTitle.Text = "[Date:]";
            // 
            // lbNewVersionTitle
            // 
            this.lbNewVersionTitle.Location = new System.Drawing.Point(18, 21);
            this.lbNewVersionTitle.Name = "lbNewVersionTitle";
            this.lbNewVersionTitle.Size = new System.Drawing.Size(73, 18);
            this.lbNewVersionTitle.TabIndex = 4;
            this.lbNewVersionTitle.Text = "[Version:]";
            // 
            // progBarStatus
            // 
            this.progBarStatus.Location = new System.Drawing.Point(14, 59);
            this.progBarStatus.Name = "progBarStatus";
            this.progBarStatus.Size = new System.Drawing.Size(299, 23);
            this.progBarStatus.TabIndex = 4;
            // 
            // lbStateMSg
            // 
            this.lbStateMSg.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbStateMSg.ForeColor = System.Drawing.Color.Black;
            this.lbStateMSg.Location = new System.Drawing.Point(14, 4);
            this.lbStateMSg.Name = "lbStateMSg";
            this.lbStateMSg.Size = new System.Drawing.Size(299, 52);
            this.lbStateMSg.TabIndex = 5;
            this.lbStateMSg.Text = "[Select the updated firmware image and then press Start.]";
            this.lbStateMSg.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lbNote
            // 
            this.lbNote.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbNote.Location = new System.Drawing.Point(14, 87);
            this.lbNote.Name = "lbNote";
            this.lbNote.Size = new System.Drawing.Size(299, 30);
            this.lbNote.TabIndex = 6;
            this.lbNote.Text = "[Do not remove power to your system during this proccess.]";
            this.lbNote.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.White;
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.lbHostAdapter);
            this.panel1.Controls.Add(this.lbHeader);
            this.panel1.Controls.Add(this.pnImage);
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(359, 68);
            this.panel1.TabIndex = 7;
            // 
            // lbHostAdapter
            // 
            this.lbHostAdapter.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbHostAdapter.ForeColor = System.Drawing.Color.DimGray;
            this.lbHostAdapter.Location = new System.Drawing.Point(83, 38);
            this.lbHostAdapter.Name = "lbHostAdapter";
            this.lbHostAdapter.Size = new System.Drawing.Size(262, 21);
            this.lbHostAdapter.TabIndex = 2;
            this.lbHostAdapter.Text = "[Valdano Host Adapter]";
            // 
            // lbHeader
            // 
            this.lbHeader.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbHeader.Location = new System.Drawing.Point(67, 9);
            this.lbHeader.Name = "lbHeader";
            this.lbHeader.Size = new System.Drawing.Size(278, 22);
            this.lbHeader.TabIndex = 1;
            this.lbHeader.Text = "[Firmware Updater]";
            // 
            // pnImage
            // 
            this.pnImage.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.pnImage.Location = new System.Drawing.Point(9, 9);
            this.pnImage.Name = "pnImage";
            this.pnImage.Size = new System.Drawing.Size(52, 50);
            this.pnImage.TabIndex = 0;
            // 
            // panel2
            // 
            this.panel2.BackColor = System.Drawing.Color.White;
            this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panel2.Controls.Add(this.circProgAnim1);
            this.panel2.Controls.Add(this.lbStateMSg);
            this.panel2.Controls.Add(this.lbNote);
            this.panel2.Controls.Add(this.progBarStatus);
            this.panel2.Location = new System.Drawing.Point(12, 292);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(335, 128);
            this.panel2.TabIndex = 8;
            // 
            // FirmwareUpdateDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(359, 453);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.btStart);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.gbNewFirm);
            this.Controls.Add(this.gbCurrentFirm);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FirmwareUpdateDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Firmware Updater";
            this.gbCurrentFirm.ResumeLayout(false);
            this.gbCurrentFirm.PerformLayout();
            this.gbNewFirm.ResumeLayout(false);
            this.gbNewFirm.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        #region Auto Generated Variables

        private System.ComponentModel.IContainer components;
        private GroupBox gbCurrentFirm;
        private Label lbOldDateTitle;
        private Label lbOldVersionTitle;
        private Button btSelectImg;
        private Button btStart;
        private GroupBox gbNewFirm;
        /// <summary>
        /// Uses the designer's default range, so the clamping in UpdateState works between 0 and
        /// 100.
        /// </summary>
        private ProgressBar progBarStatus;
        /// <summary>
        /// Main status line; UpdateState sets its text and colour for each state.
        /// </summary>
        private Label lbStateMSg;
        private Label lbFileNameTitle;
        private Label lbNewDateTitle;
        private Label lbNewVersionTitle;
        /// <summary>
        /// Shown only when UpdateState sets flashActivity.
        /// </summary>
        private Label lbNote;
        private Panel panel1;
        private Label lbHostAdapter;
        private Label lbHeader;
        private Panel pnImage;
        private Panel panel2;
        private TextBox tbOldFirmwareVersion;
        private TextBox tbNewFirmwareVersion;
        private TextBox tbOldDate;
        private TextBox tbNewFirmwareDate;
        private TextBox tbProductName;
        private Label lbProductName;
        /// <summary>
        /// Spinner shown while the device is being prepared for flashing. It is hidden once
        /// UpdateState sees preparation finish.
        /// </summary>
        private Valdano.Controls.CircleProgressAnimControl circProgAnim1;
        #endregion
    }
}
