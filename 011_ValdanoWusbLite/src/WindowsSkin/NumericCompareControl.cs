/*
 * A WinForms user control that shows a numeric-compare PIN as digit images and lets the user
 * accept or refuse a wireless USB association. AddArguments must be called before the control is
 * shown: it stores the arguments, subscribes to the manager's AssociationEvent and fills the
 * labels and digit images. Refusing hides the buttons, queues AssociationComplete(false) on the
 * thread pool and starts the close timer at once. Accepting queues AssociationComplete(true) after
 * a short progress animation and leaves the outcome to Manager_AssociationEvent, which shows
 * success or error and starts the same timer. The timer's tick disposes the control, which
 * unsubscribes, releases the four image leases and clears _args.
 */
#region References
using System;
using System.Drawing;
using System.Management;
using System.Threading;
using System.Windows.Forms;
using Valdano.Controls;
using Valdano.Utility.Log;
using Valdano.Utility.ResourceManagement;
using Valdano.Wireless.API;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.Classes.WirelessUsb;
#endregion References

namespace Valdano.WusbLite.WindowsSkin
{
	public class NumericCompareControl : UserControl
	{
		#region Variables
		/// <summary>
		/// Set only by AddArguments and cleared by Dispose. Its AssociationIdentifier filters
		/// incoming events, and its pin code and digit count drive the digit display.
		/// </summary>
		private WirelessUsbNumericCompareAssociationEventArgs _args;

		/// <summary>
		/// All four leases are filled even when fewer digits are visible, and each one is released
		/// in Dispose.
		/// </summary>
		private ImageLease _imgThousands;
		private ImageLease _imgHundreds;
		private ImageLease _imgTens;
		private ImageLease _imgOnes;
	
		/// <summary>
		/// Once true, Manager_AssociationEvent ignores every further event for this association, so
		/// the first result shown (success, error or cancelling) stays on screen until the close
		/// timer fires.
		/// </summary>
		bool _lockForm;
		#endregion Variables

		#region Constants
		/// <summary>
		/// Y coordinate that LoadDigitImages gives every repositioned digit box, replacing the
		/// designer's 40.
		/// </summary>
		private const int NumericComapareDigitHeight = 44;
		#endregion Constants

        #region Windows Form Designer Code
        private System.ComponentModel.IContainer components;
	    private PictureBox pbHundredsDigit;
	    private PictureBox pbThousandsDigit;
	    private PictureBox pbOnesDigit;
	    private PictureBox pbTensDigit;
	    private Label lblPINNumber;
	    private CustomVistaButton cmdAcceptAndConnect;
	    private CustomVistaButton cmdDoNotConnect;
	    private CustomLabel lbDeviceName;
	    private Label lbDevTip;
	    private ProgressBar progressBar1;
        private Label lbAssocStatus;
	    private System.Windows.Forms.Timer tmClose;
	    #endregion Windows Form Designer Code
		
		#region NumericComparePinControl
        public NumericCompareControl()
        {
            InitializeComponent();
        }
		#endregion NumericComparePinControl
		
		#region AddArguments
		/// <summary>
		/// Adds the arguments object used to populate the controls on the numeric compare pin control
		/// and to complete the association.  Should be called before display the control to the user,
		/// or it will fail
		/// </summary>
		/// <param name="args">The association arguments to use with this instance of the control</param>
		public void AddArguments(WirelessUsbNumericCompareAssociationEventArgs args)
		{
			//Save args so we can complete the association later
			_args = args;
			// The subscription is made before the controls are filled, so passing null args still
			// subscribes and then throws in InitializeFormControls.
			UltrawidebandAPI.Manager.AssociationEvent += Manager_AssociationEvent;

			InitializeFormControls();
		}
		
		#endregion AddArguments

		#region InitializeFormControls

		private void InitializeFormControls()
		{
			
			if (_args == null)
			{
				throw new Exception("Form args have not been set yet");
			}

			//Set all visible strings
			LoadStrings();
			//Load digit images
			LoadDigitImages();
		}

		private void LoadStrings()
		{
			Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_NumericCompare_Text);


			// Set the device name
			if (_args.AssociatingDeviceName != null && _args.AssociatingDeviceName != string.Empty)
			{
                lbDeviceName.Text = _args.AssociatingDeviceName;
			}
			else
			{
			    lbDeviceName.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Application_WirelessUsb_Default_Remote_Name);
			}

			//Set all visible strings
			lblPINNumber.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_NumericCompare_Label_Pin);
			// Progress values track the stage: 25 while waiting for the host, 50 to 80 after
			// Accept is pressed, 100 on success and 0 on error.
			lbAssocStatus.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_NumericCompare_AssociationStatus_PendingHost);
			cmdAcceptAndConnect.MainText = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_NumericCompare_Button_Yes_MainText);
			cmdAcceptAndConnect.SecondaryText = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_NumericCompare_Button_Yes_SecondaryText_Auto);
			cmdDoNotConnect.MainText = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_NumericCompare_Button_No_MainText);
			cmdDoNotConnect.SecondaryText = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_NumericCompare_Button_No_SecondaryText);
			lbDevTip.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_NumericCompare_Label_Header);
			cmdAcceptAndConnect.MainImage = CompactWusbImagesHelper.GetImage(CompactWusbImages.GreenCheck);
			cmdDoNotConnect.MainImage = CompactWusbImagesHelper.GetImage(CompactWusbImages.RedX);
			cmdAcceptAndConnect.CheckboxChecked = false;
			//Initialize Progress bar
			progressBar1.Value = 25;
		}

		private void LoadDigitImages()
		{
			try
			{
				// int.Parse throws on a null or non-numeric pin, and the catch below then only
				// logs, leaving the digit boxes without images. Example: "0427" parses to 427,
				// giving thousands 427/1000%10 = 0, hundreds 4, tens 2 and ones 7, so a leading
				// zero is still drawn.
				int pin = int.Parse(_args.AssociationPinCode);

			    _imgThousands = ImageHandler.GetImageLease(GetDigitImage((pin/1000) % 10));
                _imgHundreds = ImageHandler.GetImageLease(GetDigitImage((pin/100) % 10));
                _imgTens = ImageHandler.GetImageLease(GetDigitImage((pin/10) % 10));
                _imgOnes = ImageHandler.GetImageLease(GetDigitImage(pin % 10));

                _imgTens.SetBackgroundImageProperty(pbTensDigit);
                _imgOnes.SetBackgroundImageProperty(pbOnesDigit);
                _imgHundreds.SetBackgroundImageProperty(pbHundredsDigit);
                _imgThousands.SetBackgroundImageProperty(pbThousandsDigit);

				// Visibility follows NumberOfDisplayDigits: 3 hides only the thousands box, any
				// value above 4 shows all four, and 0 or less hides them all.
				pbThousandsDigit.Visible = (_args.NumberOfDisplayDigits > 3) ? true : false;
				pbHundredsDigit.Visible = (_args.NumberOfDisplayDigits > 2) ? true : false;
				pbTensDigit.Visible = (_args.NumberOfDisplayDigits > 1) ? true : false;
				pbOnesDigit.Visible = (_args.NumberOfDisplayDigits > 0) ? true : false;

	            //DPI scaling...
                if (_args.NumberOfDisplayDigits > 3)
                {
                    // The boxes are shifted so the visible group stays centred: four digits start
                    // at x=83, three at 93 and two at 115, about 32 pixels apart. With one digit,
                    // the ones box keeps its designer position.
                    pbThousandsDigit.Location = new Point(83, NumericComapareDigitHeight);
                    pbHundredsDigit.Location = new Point(114, NumericComapareDigitHeight);
                    pbTensDigit.Location = new Point(146, NumericComapareDigitHeight);
                    pbOnesDigit.Location = new Point(178, NumericComapareDigitHeight);
                }
                else if (_args.NumberOfDisplayDigits > 2)
                {
                    pbHundredsDigit.Location = new Point(93, NumericComapareDigitHeight);
                    pbTensDigit.Location = new Point(125, NumericComapareDigitHeight);
                    pbOnesDigit.Location = new Point(157, NumericComapareDigitHeight);
                }
                else if (_args.NumberOfDisplayDigits > 1)
                {
                    pbTensDigit.Location = new Point(115, NumericComapareDigitHeight);
                    pbOnesDigit.Location = new Point(147, NumericComapareDigitHeight);
                }
			}
			catch(Exception e)
			{
				Logging.Add(e);
			}
		}

		#endregion InitializeFormControls

		#region GetDigitImage
		/// <summary>
		/// Returns the correct digit resource image for the passed-in number
		/// </summary>
		/// <param name="number">The digit to find the number for</param>
		/// <returns>The digit according to the passed in number</returns>
		private CompactWusbImages GetDigitImage(int number)
		{
			// Callers pass a value % 10, which is 0 to 9 for a non-negative pin, but a negative
			// pin gives a negative remainder (-5 % 10 = -5), which maps to NotFound.
			switch (number)
			{
				case 0:
					return CompactWusbImages.NumericCompare_Digit0;
				case 1:
					return CompactWusbImages.NumericCompare_Digit1;
				case 2:
					return CompactWusbImages.NumericCompare_Digit2;
				case 3:
					return CompactWusbImages.NumericCompare_Digit3;
				case 4:
					return CompactWusbImages.NumericCompare_Digit4;
				case 5:
					return CompactWusbImages.NumericCompare_Digit5;
				case 6:
					return CompactWusbImages.NumericCompare_Digit6;
				case 7:
					return CompactWusbImages.NumericCompare_Digit7;
				case 8:
					return CompactWusbImages.NumericCompare_Digit8;
				case 9:
					return CompactWusbImages.NumericCompare_Digit9;
				default:
					return CompactWusbImages.NotFound;
			}
		}
		#endregion GetDigitImage

		#region Handle success and errors
		/// <summary>
		/// Called when association has successfully completed
		/// </summary>
		private void HandleAssociationSuccess()
		{
			// Unlike the error path, success also hides the PIN label. DoEvents repaints the final
			// state before the five-second close timer starts.
			_lockForm = true;
			lbAssocStatus.ForeColor = Color.Green;
			lbAssocStatus.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_NumericCompare_AssociationStatus_Success);
			lblPINNumber.Visible = false;
			cmdDoNotConnect.Visible = false;
			cmdAcceptAndConnect.Visible = false;
			progressBar1.Value = 100;
			Application.DoEvents();
			//Wait a few seconds then close
			tmClose.Start();
		}

		/// <summary>
		/// Called when association was unsuccessful
		/// </summary>
		/// <param name="errorMsg">The error message to show to the user.</param>
		private void HandleAssociationError(string errorMsg)
		{
			// The PIN label stays visible here, so the user can still see the code the failed
			// attempt was based on.
			_lockForm = true;
			lbAssocStatus.Text = errorMsg;
			lbAssocStatus.ForeColor = Color.Red;
			cmdDoNotConnect.Visible = false;
			cmdAcceptAndConnect.Visible = false;
			progressBar1.Value = 0;
			Application.DoEvents();
			//Wait a few seconds then close
			tmClose.Start();
		}

		#endregion Handle success and errors

		#region ThreadStuff

		/// <summary>
		/// Updates the progress bar on the correct thread
		/// </summary>
		/// <param name="obj"></param>
		private void UpdateProgress(object obj)
		{
			// Called from the thread-pool work item. Invoke blocks that thread until the UI thread
			// has re-entered this method, where InvokeRequired is false and the bar is set. Any
			// error from the cast or the assignment is logged instead of ending the worker.
			if (InvokeRequired)
			{
				Invoke(new WaitCallback(UpdateProgress), new[] { obj });
			}
			else
			{
				try
				{
					progressBar1.Value = (int)obj;
				}
				catch (Exception e)
				{
					Logging.Add(e);
				}
			}
		}

		#endregion ThreadStuff

		#region Button Clicks

		private void cmdAcceptAndConnect_Click(object sender, EventArgs e)
		{
			//Save this as a locally scoped value so that we don't accidentally pull the args out
			//from underneath ourselves while this thread is running
			Guid associationGuid = _args.AssociationIdentifier;
		   
			// _lockForm stays false on this path, so the result still has to arrive through
			// Manager_AssociationEvent to update the status and close the control.
			cmdDoNotConnect.Visible = false;
			cmdAcceptAndConnect.Visible = false;

			lbAssocStatus.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_NumericCompare_AssociationStatus_PendingDevice);
			progressBar1.Value = 50;
			Application.DoEvents();

			//Create a thread so that we don't lock up the form
			var t = new WaitCallback(delegate
			{
				try
				{
					//Let the progress bar progress for a moment
					for (int i = 0; i < 4; i++)
					{
						// The loop sleeps four times for one second each and sets the bar to 50,
						// 60, 70 and 80, so AssociationComplete is called about four seconds after
						// the click.
						Thread.Sleep(1000);
						UpdateProgress(50 + i * 10);
					}

					// Passing true accepts the PIN. A failure inside this call is only logged, and
					// the form then waits for whatever event the manager raises.
					UltrawidebandAPI.Manager.AssociationComplete(associationGuid, true);
				}
				catch (Exception ex)
				{
					Logging.Add(ex);
				}
			});
			ThreadPool.QueueUserWorkItem(t);
			 
			Application.DoEvents();
		}

		private void cmdDoNotConnect_Click(object sender, EventArgs e)
		{
			//Save this as a locally scoped value so that we don't accidentally pull the args out
			//from underneath ourselves while this thread is running
			Guid associationGuid = _args.AssociationIdentifier;
		
			// Locking before the call is queued means any event that follows for this association,
			// including a refused or failed result, is ignored, and the "Cancelling" status stays
			// until the timer closes the control.
			_lockForm = true;

			//Hide the buttons
			cmdDoNotConnect.Visible = false;
			cmdAcceptAndConnect.Visible = false;

			lbAssocStatus.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_NumericCompare_AssociationStatus_Cancelling);
			Application.DoEvents();

			//Create a thread so that we don't lock up the form
			var t = new WaitCallback(delegate
			{
				try
				{
					// Passing false declines the association that the captured identifier names.
					UltrawidebandAPI.Manager.AssociationComplete(associationGuid, false);
				}
				catch (Exception ex)
				{
					Logging.Add(ex);
				}
			});
			ThreadPool.QueueUserWorkItem(t);
			Application.DoEvents();

			//Wait a few seconds then close
			tmClose.Start();
		}

		#endregion Button Clicks

		#region tmClose_Tick
		/// <summary>
		/// Method is hooked up to the close timer, and is called when the timer ticks.  Stops the timer
		/// and disposes the control.
		/// </summary>
		/// <param name="sender">The sender object</param>
		/// <param name="e">The EventArgs for the timer, not currently used</param>
		private void tmClose_Tick(object sender, EventArgs e)
		{
			// The timer is stopped before Dispose so it cannot tick again. Dispose also releases
			// the components container that owns the timer.
			tmClose.Stop();
			Dispose();
		}

		#endregion tmClose_Tick

		#region EventHandlers
		/// <summary>
		/// The checks run in a fixed order: wrong event type, another association's identifier,
		/// then a locked form. Only an event that passes all three can change the display.
		/// </summary>
		void Manager_AssociationEvent(object sender, UltrawidebandAssociationEventArgs e)
		{
			//Make sure that it's numeric compare event
			if (!(e is WirelessUsbNumericCompareAssociationEventArgs))
			    return;

			//Is this an event we care about?
            if (e.AssociationIdentifier != _args.AssociationIdentifier)
                return;

			//Toss out a few events
			if (_lockForm)
			{
				return;
			}

			// Errors are mapped to timed-out, refused or a generic failure message. Without an
			// error, only the Complete stage triggers success, and every other stage is ignored.
			var nce = e as WirelessUsbNumericCompareAssociationEventArgs;
			     
			if (e.ErrorOccured)
			{
				if (e.Error == AssociationError.UnresponsiveRemote)
				{
					HandleAssociationError(CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_NumericCompare_AssociationStatus_TimedOut));
				}
				else if (e.Error == AssociationError.AssociationRefused)
				{
					HandleAssociationError(CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_NumericCompare_AssociationStatus_Refused));
				}
				else
				{
					HandleAssociationError(CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_NumericCompare_AssociationStatus_Failed));
				}
				
				//Regardless of error type, just return
				return;
			}

			//When numeric compare has completed, the stage will be "Complete"
			if (nce.AssociationStage == NumericCompareAssociationStage.Complete)
			{
				//Association did not error but has finished
				HandleAssociationSuccess();
			}
		}
		#endregion EventHandlers

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            if (disposing)
            {
				// The handler is removed only when the application is registered and the manager
				// exists. Otherwise the subscription made in AddArguments is left in place.
				if (WiCenterAPI.ApplicationRegistered && UltrawidebandAPI.Manager != null)
        	    {
					UltrawidebandAPI.Manager.AssociationEvent -= Manager_AssociationEvent;
				}
				if (_imgHundreds != null)
				{
                    _imgHundreds.Dispose();
				}
				_imgHundreds = null;

                if (_imgOnes != null)
                {
                    _imgOnes.Dispose();
                }
				_imgOnes = null;

                if (_imgTens != null)
                {
                    _imgTens.Dispose();
                }
				_imgTens = null;

                if (_imgThousands != null)
                {
                    _imgThousands.Dispose();
                }
				_imgThousands = null;
				
				// After this, any path that reads _args, such as a button click or a late event
				// that gets past the checks, would throw a null reference.
				_args = null;
			}
            base.Dispose(disposing);
        }

		#region Designer

	    /// <summary>
	    /// Designer layout for a 300×348 control with DPI auto-scaling. The close timer's 5000 ms
	    /// interval is the delay between showing a result and disposing the control.
	    /// </summary>
	    private void InitializeComponent()
	    {
            this.components = new System.ComponentModel.Container();
            this.pbHundredsDigit = new System.Windows.Forms.PictureBox();
            this.pbThousandsDigit = new System.Windows.Forms.PictureBox();
            this.pbOnesDigit = new System.Windows.Forms.PictureBox();
            this.pbTensDigit = new System.Windows.Forms.PictureBox();
            this.lblPINNumber = new System.Windows.Forms.Label();
            this.lbDevTip = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.lbAssocStatus = new System.Windows.Forms.Label();
            this.tmClose = new System.Windows.Forms.Timer(this.components);
            this.cmdDoNotConnect = new Valdano.Controls.CustomVistaButton();
            this.cmdAcceptAndConnect = new Valdano.Controls.CustomVistaButton();
            this.lbDeviceName = new Valdano.Controls.CustomLabel();
            ((System.ComponentModel.ISupportInitialize)(this.pbHundredsDigit)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbThousandsDigit)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbOnesDigit)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbTensDigit)).BeginInit();
            this.SuspendLayout();
            // 
            // pbHundredsDigit
            // 
            this.pbHundredsDigit.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.pbHundredsDigit.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.pbHundredsDigit.Location = new System.Drawing.Point(114, 40);
            this.pbHundredsDigit.Name = "pbHundredsDigit";
            this.pbHundredsDigit.Size = new System.Drawing.Size(29, 42);
            this.pbHundredsDigit.TabIndex = 106;
            this.pbHundredsDigit.TabStop = false;
            // 
            // pbThousandsDigit
            // 
            this.pbThousandsDigit.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.pbThousandsDigit.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.pbThousandsDigit.Location = new System.Drawing.Point(83, 40);
            this.pbThousandsDigit.Name = "pbThousandsDigit";
            this.pbThousandsDigit.Size = new System.Drawing.Size(29, 42);
            this.pbThousandsDigit.TabIndex = 105;
            this.pbThousandsDigit.TabStop = false;
            // 
            // pbOnesDigit
            // 
            this.pbOnesDigit.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.pbOnesDigit.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.pbOnesDigit.Location = new System.Drawing.Point(177, 40);
            this.pbOnesDigit.Name = "pbOnesDigit";
            this.pbOnesDigit.Size = new System.Drawing.Size(29, 42);
            this.pbOnesDigit.TabIndex = 104;
            this.pbOnesDigit.TabStop = false;
            // 
            // pbTensDigit
            // 
            this.pbTensDigit.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.pbTensDigit.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.pbTensDigit.Location = new System.Drawing.Point(145, 40);
            this.pbTensDigit.Name = "pbTensDigit";
            this.pbTensDigit.Size = new System.Drawing.Size(29, 42);
            this.pbTensDigit.TabIndex = 103;
            this.pbTensDigit.TabStop = false;
            // 
            // lblPINNumber
            // 
            this.lblPINNumber.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.lblPINNumber.Location = new System.Drawing.Point(16, 89);
            this.lblPINNumber.Name = "lblPINNumber";
            this.lblPINNumber.Size = new System.Drawing.Size(277, 32);
            this.lblPINNumber.TabIndex = 101;
            this.lblPINNumber.Text = "[PIN number]";
            this.lblPINNumber.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lbDevTip
            // 
            this.lbDevTip.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lbDevTip.Location = new System.Drawing.Point(16, 26);
            this.lbDevTip.Name = "lbDevTip";
            this.lbDevTip.Size = new System.Drawing.Size(274, 17);
            this.lbDevTip.TabIndex = 111;
            this.lbDevTip.Text = "[wants to form an association with your computer.]";
            this.lbDevTip.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar1.Location = new System.Drawing.Point(16, 124);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(277, 20);
            this.progressBar1.TabIndex = 113;
            // 
            // lbAssocStatus
            // 
            this.lbAssocStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lbAssocStatus.Location = new System.Drawing.Point(13, 147);
            this.lbAssocStatus.Name = "lbAssocStatus";
            this.lbAssocStatus.Size = new System.Drawing.Size(277, 86);
            this.lbAssocStatus.TabIndex = 114;
            this.lbAssocStatus.Text = "[Association status]";
            this.lbAssocStatus.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // tmClose
            // 
            this.tmClose.Interval = 5000;
            this.tmClose.Tick += new System.EventHandler(this.tmClose_Tick);
            // 
            // cmdDoNotConnect
            // 
            this.cmdDoNotConnect.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmdDoNotConnect.BackColor = System.Drawing.Color.White;
            this.cmdDoNotConnect.CheckboxChecked = false;
            this.cmdDoNotConnect.Location = new System.Drawing.Point(14, 269);
            this.cmdDoNotConnect.MainImage = null;
            this.cmdDoNotConnect.MainText = "[No do NOT associate with this device]";
            this.cmdDoNotConnect.Name = "cmdDoNotConnect";
            this.cmdDoNotConnect.SecondaryText = "[This prevents this device from connecting to my computer wirelessly in the futur" +
    "e]";
            this.cmdDoNotConnect.SecondaryTextChecked = null;
            this.cmdDoNotConnect.Size = new System.Drawing.Size(277, 70);
            this.cmdDoNotConnect.TabIndex = 99;
            this.cmdDoNotConnect.UseCheckBox = false;
            this.cmdDoNotConnect.UseVisualStyleBackColor = false;
            this.cmdDoNotConnect.Click += new System.EventHandler(this.cmdDoNotConnect_Click);
            // 
            // cmdAcceptAndConnect
            // 
            this.cmdAcceptAndConnect.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmdAcceptAndConnect.BackColor = System.Drawing.Color.White;
            this.cmdAcceptAndConnect.CheckboxChecked = false;
            this.cmdAcceptAndConnect.Location = new System.Drawing.Point(13, 181);
            this.cmdAcceptAndConnect.MainImage = null;
            this.cmdAcceptAndConnect.MainText = "[Yes this PIN matches my device]";
            this.cmdAcceptAndConnect.Name = "cmdAcceptAndConnect";
            this.cmdAcceptAndConnect.SecondaryText = "[This allows this device to connect wirelessly to my computer in the future]";
            this.cmdAcceptAndConnect.SecondaryTextChecked = null;
            this.cmdAcceptAndConnect.Size = new System.Drawing.Size(277, 82);
            this.cmdAcceptAndConnect.TabIndex = 100;
            this.cmdAcceptAndConnect.UseCheckBox = false;
            this.cmdAcceptAndConnect.UseVisualStyleBackColor = false;
            this.cmdAcceptAndConnect.Click += new System.EventHandler(this.cmdAcceptAndConnect_Click);
            // 
            // lbDeviceName
            // 
            this.lbDeviceName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lbDeviceName.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbDeviceName.Location = new System.Drawing.Point(10, 0);
            this.lbDeviceName.Name = "lbDeviceName";
            this.lbDeviceName.Size = new System.Drawing.Size(280, 30);
            this.lbDeviceName.TabIndex = 110;
            this.lbDeviceName.Text = "[DEVICE NAME]";
            this.lbDeviceName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // NumericCompareControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.White;
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Controls.Add(this.cmdAcceptAndConnect);
            this.Controls.Add(this.pbOnesDigit);
            this.Controls.Add(this.pbThousandsDigit);
            this.Controls.Add(this.pbTensDigit);
            this.Controls.Add(this.lblPINNumber);
            this.Controls.Add(this.pbHundredsDigit);
            this.Controls.Add(this.lbAssocStatus);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.lbDevTip);
            this.Controls.Add(this.cmdDoNotConnect);
            this.Controls.Add(this.lbDeviceName);
            this.MinimumSize = new System.Drawing.Size(300, 348);
            this.Name = "NumericCompareControl";
            this.Size = new System.Drawing.Size(300, 348);
            ((System.ComponentModel.ISupportInitialize)(this.pbHundredsDigit)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbThousandsDigit)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbOnesDigit)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbTensDigit)).EndInit();
            this.ResumeLayout(false);
	    }
		#endregion Designer
    }
}
