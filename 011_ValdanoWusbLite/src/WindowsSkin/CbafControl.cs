using System;
using System.Windows.Forms;
using Valdano.Wireless.API;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.Classes.WirelessUsb;
using Valdano.Controls;
using Valdano.Utility.Log;

namespace Valdano.WusbLite.WindowsSkin
{
	/// <summary>
	/// Class for the Cable-Based Association (CBAF) UI controller.
	/// </summary>
	public class CbafControl : UserControl
	{
		#region Constructor
		public CbafControl()
		{
			InitializeComponent();
		}
		#endregion

		#region Instance Variables
		/// <summary>
		/// Once set by success, error or refusal, all further association events are dropped.
		/// Accepting does not set it, so the completion event can still arrive.
		/// </summary>
		private bool _lockForm = false;
		private WirelessUsbCableBasedAssociationEventArgs _args;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.Label lbDevTip;
		private CustomVistaButton cmdDoNotConnect;
		private CustomVistaButton cmdAcceptAndConnect;
		private Valdano.Controls.CustomLabel lbDeviceName;
		private Timer tmClose;
		private System.Windows.Forms.Timer tmProgUpdate;
		private System.Windows.Forms.Timer tmAssociate;
		private CustomLabel lbAssocStatus;
		#endregion

		#region Public Methods
		/// <summary>
		/// Must run before the control is shown, because InitializeStrings reads _args. _args is
		/// assigned before subscribing, so the handler never sees a null _args.
		/// </summary>
		public void AddArguments(WirelessUsbCableBasedAssociationEventArgs args)
		{
			this._args = args;
			UltrawidebandAPI.Manager.AssociationEvent += new Valdano.Replication.ReplicationEventHandler<UltrawidebandAssociationEventArgs>(Manager_AssociationEvent);
			InitializeControl();
		}
		#endregion

		#region Form Level Method(s)
		/// <summary>
		/// Method for initializing the CBAF controls.
		/// </summary>
		private void InitializeControl()
		{
			InitializeImages();
			InitializeStrings();
		}

		/// <summary>
		/// Method for initializing images.
		/// </summary>
		private void InitializeImages()
		{
			cmdAcceptAndConnect.MainImage = CompactWusbImagesHelper.GetImage(CompactWusbImages.GreenCheck);
			cmdDoNotConnect.MainImage = CompactWusbImagesHelper.GetImage(CompactWusbImages.RedX);
		}

		/// <summary>
		/// Method for initializing text strings.
		/// </summary>
		private void InitializeStrings()
		{
			// Set up generic labels
			if (!string.IsNullOrEmpty(_args.AssociatingDeviceName))
			{
				lbDeviceName.Text = _args.AssociatingDeviceName;
			}
			else
			{
				// Used when the device reports a null or empty name.
				lbDeviceName.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Application_WirelessUsb_Default_Remote_Name);
			}
			this.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_Cbaf_Text);
			lbDevTip.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_Cbaf_Label_Header);
			lbAssocStatus.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_Cbaf_AssociationStatus_PendingHost);
			cmdAcceptAndConnect.MainText = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_Cbaf_Button_Yes_MainText);
			cmdAcceptAndConnect.SecondaryText = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_Cbaf_Button_Yes_SecondaryText_Auto);
			cmdDoNotConnect.MainText = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_Cbaf_Button_No_MainText);
			cmdDoNotConnect.SecondaryText = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_Cbaf_Button_No_SecondaryText);
			cmdAcceptAndConnect.CheckboxChecked = false;
			// Starting value before the user answers.
			progressBar1.Value = 25;
		}

		/// <summary>
		/// Method for handling association errors.
		/// </summary>
		/// <param name="errMsg">Error message</param>
		private void HandleAssociationError(string errMsg)
		{
			// Prevent any further errors or activity on this form
			_lockForm = true;

			// Display error message
			lbAssocStatus.Text = errMsg;
			lbAssocStatus.ForeColor = System.Drawing.Color.Red;

			// Disable buttons
			cmdDoNotConnect.Visible = false;
			cmdAcceptAndConnect.Visible = false;

			// Reset progress bar
			progressBar1.Value = 0;
			// Repaint the final state before the 5000 ms close timer starts.
			Application.DoEvents();

			// Close the control after a delay
			tmClose.Start();
		}

		/// <summary>
		/// Method for handling association success.
		/// </summary>
		private void HandleAssociationSuccess()
		{
			// Prevent any further errors or activity on this form
			_lockForm = true;

			// Display success message
			lbAssocStatus.ForeColor = System.Drawing.Color.Green;
			lbAssocStatus.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_Cbaf_AssociationStatus_Success);

			// Disable buttons
			cmdDoNotConnect.Visible = false;
			cmdAcceptAndConnect.Visible = false;

			// Set progress bar full
			progressBar1.Value = 100;
			Application.DoEvents();

			// Close the control after a delay
			tmClose.Start();
		}
		#endregion

		#region Event Handler(s)
		/// <summary>
		/// Method for handling association events from the UWBi Service.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="e">Event args</param>
		private void Manager_AssociationEvent(object sender, UltrawidebandAssociationEventArgs e)
		{
			// Sanity check args
			if (!(e is WirelessUsbCableBasedAssociationEventArgs))
				return;
			// The manager raises events for every association, so events for any other association
			// identifier are ignored.
			if (e.AssociationIdentifier != this._args.AssociationIdentifier)
				return;

			// Check to see if form is locked from receiving any further events
			if (_lockForm)
				return;

			// Look for errors
			if (e.ErrorOccured)
			{
				// Show error depending on reason
				if (e.Error == AssociationError.ConnectionInterupted)
					HandleAssociationError(CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_Cbaf_AssociationStatus_Interupted));
				else
					HandleAssociationError(CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_Cbaf_AssociationStatus_Failed));
			}
			else
			{
				// The cast cannot fail because of the type check at the top.
				WirelessUsbCableBasedAssociationEventArgs cbafArgs = e as WirelessUsbCableBasedAssociationEventArgs;

				// Handle cases where there is no error in the association event
				if (cbafArgs.AssociationStage == CbafAssociationStage.Complete)
					HandleAssociationSuccess();
				else if (cbafArgs.AssociationStage == CbafAssociationStage.CompleteFailed)
					HandleAssociationError(CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_Cbaf_AssociationStatus_Failed));
			}
		}

		/// <summary>
		/// Method that handles user acceptance of the host connection request.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="e">Event arguments</param>
		private void cmdAcceptAndConnect_Click(object sender, EventArgs e)
		{
			// Disable buttons
			cmdDoNotConnect.Visible = false;
			cmdAcceptAndConnect.Visible = false;

			// Update status text
			lbAssocStatus.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_Cbaf_AssociationStatus_InProgress);

			// Start a series of events that finish the association
			tmAssociate.Start();
			// tmAssociate fires once after 2000 ms. The progress ticks fill that delay before the
			// blocking completion call.
			tmProgUpdate.Start();
		}

		/// <summary>
		/// Method that handles the user portion of the association complete event
		/// for do-not-connect.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="e">Event arguments</param>
		private void cmdDoNotConnect_Click(object sender, EventArgs e)
		{
			// Disable buttons, preventing events on this form
			_lockForm = true;
			cmdDoNotConnect.Visible = false;
			cmdAcceptAndConnect.Visible = false;

			// Set text so we don't frighten the user
			lbAssocStatus.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_Cbaf_AssociationStatus_Cancelling);
			// Repaint the cancelling text before the blocking call. Events dispatched here are
			// ignored because _lockForm is already set.
			Application.DoEvents();

			// Call association complete
			try
			{
				// The refusal result is discarded and failures are only logged. The control closes
				// either way.
				UltrawidebandAPI.Manager.AssociationComplete(_args.AssociationIdentifier, false);
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}

			// Close the form in 5 seconds
			tmClose.Start();
			tmProgUpdate.Start();
		}

		/// <summary>
		/// Method that handles the progress bar action.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="e">Event arguments</param>
		private void tmProgUpdate_Tick(object sender, EventArgs e)
		{
			// Increment the progress
			int val = (progressBar1.Value + 10);
			// Ticks every 500 ms and stops below 80, which tmAssociate_Tick sets; 100 means
			// success. For example, from 25 the bar goes 35, 45, 55, 65 in the 2 s before
			// tmAssociate fires, and without that it stops at 75.
			if (val < 80)
				progressBar1.Value = val;
		}

		/// <summary>
		/// Method that handles the call to UWBi Service to continue with the Association.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="e">Event arguments</param>
		private void tmAssociate_Tick(object sender, EventArgs e)
		{
			AssociationError err = AssociationError.Success;

			// Stop timers so this event doesn't fire again or another method try to finish the progress bar
			tmAssociate.Stop();
			tmProgUpdate.Stop();

			// Set the progress bar
			progressBar1.Value = 80;
			Application.DoEvents();

			// Call association complete
			try
			{
				// None does not mean success. The dialog then waits for a Complete stage through
				// Manager_AssociationEvent.
				err = UltrawidebandAPI.Manager.AssociationComplete(_args.AssociationIdentifier, true);
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
				// Any exception is reported as a failure, the same as a non-None result.
				err = AssociationError.Other;
			}

			// Check the value to see if it's an unexpected one
			if (err != AssociationError.Success)
			{
				HandleAssociationError(CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_Cbaf_AssociationStatus_Failed));
			}
		}

		/// <summary>
		/// Method for closing the dialog.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="e">Event arguments</param>
		private void tmClose_Tick(object sender, EventArgs e)
		{
			tmClose.Stop();
			// Disposing the control also unsubscribes it from association events and disposes the
			// timers through components.
			this.Dispose();
		}
		#endregion

		#region Dispose() Method
		/// <summary>
		/// Method for disposing the context.
		/// </summary>
		/// <param name="disposing">True to dispose</param>
		protected override void Dispose(bool disposing)
		{
			// Clean up any components being used.
			if (disposing && components != null)
			{
				components.Dispose();
			}

			// Special handling when called from Dispose vs. Finalizer
			if (disposing)
			{
				// Unsubscribe from association events
				if (WiCenterAPI.ApplicationRegistered && UltrawidebandAPI.Manager != null)
				{
					// A new delegate with the same target and method compares equal, so this
					// removes the handler added in AddArguments.
					UltrawidebandAPI.Manager.AssociationEvent -= new Valdano.Replication.ReplicationEventHandler<UltrawidebandAssociationEventArgs>(Manager_AssociationEvent);
				}
				_args = null;
			}

			// Call base dispose function
			base.Dispose(disposing);
		}
		#endregion


		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.lbDevTip = new System.Windows.Forms.Label();
			this.tmClose = new System.Windows.Forms.Timer(this.components);
			this.tmProgUpdate = new System.Windows.Forms.Timer(this.components);
			this.tmAssociate = new System.Windows.Forms.Timer(this.components);
			this.lbAssocStatus = new Valdano.Controls.CustomLabel();
			this.cmdDoNotConnect = new Valdano.Controls.CustomVistaButton();
			this.cmdAcceptAndConnect = new Valdano.Controls.CustomVistaButton();
			this.lbDeviceName = new Valdano.Controls.CustomLabel();
			this.SuspendLayout();
			// 
			// progressBar1
			// 
			this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.progressBar1.Location = new System.Drawing.Point(11, 100);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(277, 20);
			this.progressBar1.TabIndex = 124;
			// 
			// lbDevTip
			// 
			this.lbDevTip.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.lbDevTip.Location = new System.Drawing.Point(16, 36);
			this.lbDevTip.Name = "lbDevTip";
			this.lbDevTip.Size = new System.Drawing.Size(274, 17);
			this.lbDevTip.TabIndex = 123;
			this.lbDevTip.Text = "[wants to form an association with your computer.]";
			this.lbDevTip.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// tmClose
			// 
			this.tmClose.Interval = 5000;
			this.tmClose.Tick += new System.EventHandler(this.tmClose_Tick);
			// 
			// tmProgUpdate
			// 
			this.tmProgUpdate.Interval = 500;
			this.tmProgUpdate.Tick += new System.EventHandler(this.tmProgUpdate_Tick);
			// 
			// tmAssociate
			// 
			this.tmAssociate.Interval = 2000;
			this.tmAssociate.Tick += new System.EventHandler(this.tmAssociate_Tick);
			// 
			// lbAssocStatus
			// 
			this.lbAssocStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.lbAssocStatus.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lbAssocStatus.Location = new System.Drawing.Point(10, 123);
			this.lbAssocStatus.Name = "lbAssocStatus";
			this.lbAssocStatus.Size = new System.Drawing.Size(280, 58);
			this.lbAssocStatus.TabIndex = 126;
			this.lbAssocStatus.Text = "[Association status]";
			this.lbAssocStatus.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// cmdDoNotConnect
			// 
			this.cmdDoNotConnect.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.cmdDoNotConnect.BackColor = System.Drawing.Color.White;
			this.cmdDoNotConnect.CheckboxChecked = false;
			this.cmdDoNotConnect.Location = new System.Drawing.Point(14, 274);
			this.cmdDoNotConnect.MainImage = null;
			this.cmdDoNotConnect.MainText = "[No do NOT associate with this device]";
			this.cmdDoNotConnect.Name = "cmdDoNotConnect";
			this.cmdDoNotConnect.SecondaryText = "[This prevents this device from connecting to my computer wirelessly in the futur" +
				"e]";
			this.cmdDoNotConnect.SecondaryTextChecked = null;
			this.cmdDoNotConnect.Size = new System.Drawing.Size(277, 70);
			this.cmdDoNotConnect.TabIndex = 115;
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
			this.cmdAcceptAndConnect.Location = new System.Drawing.Point(13, 184);
			this.cmdAcceptAndConnect.MainImage = null;
			this.cmdAcceptAndConnect.MainText = "[Yes allow this device to connect wirelessly]";
			this.cmdAcceptAndConnect.Name = "cmdAcceptAndConnect";
			this.cmdAcceptAndConnect.SecondaryText = "[This allows this device to connect wirelessly to my computer in the future]";
			this.cmdAcceptAndConnect.SecondaryTextChecked = null;
			this.cmdAcceptAndConnect.Size = new System.Drawing.Size(277, 84);
			this.cmdAcceptAndConnect.TabIndex = 116;
			this.cmdAcceptAndConnect.UseCheckBox = false;
			this.cmdAcceptAndConnect.UseVisualStyleBackColor = false;
			this.cmdAcceptAndConnect.Click += new System.EventHandler(this.cmdAcceptAndConnect_Click);
			// 
			// lbDeviceName
			// 
			this.lbDeviceName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.lbDeviceName.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lbDeviceName.Location = new System.Drawing.Point(10, 5);
			this.lbDeviceName.Name = "lbDeviceName";
			this.lbDeviceName.Size = new System.Drawing.Size(280, 30);
			this.lbDeviceName.TabIndex = 122;
			this.lbDeviceName.Text = "[DEVICE NAME]";
			this.lbDeviceName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// CbafControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.Color.White;
			this.Controls.Add(this.lbAssocStatus);
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.lbDevTip);
			this.Controls.Add(this.cmdDoNotConnect);
			this.Controls.Add(this.cmdAcceptAndConnect);
			this.Controls.Add(this.lbDeviceName);
			this.MinimumSize = new System.Drawing.Size(300, 348);
			this.Name = "CbafControl";
			this.Size = new System.Drawing.Size(300, 348);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
