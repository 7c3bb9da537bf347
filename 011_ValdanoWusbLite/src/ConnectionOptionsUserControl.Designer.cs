using System.Windows.Forms;

namespace Valdano.WusbLite
{
    partial class ConnectionOptionsUserControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private Label lbNewAssocInfo;
        private GroupBox gbNumericCompare;
        private Controls.TwoStateButton btWirelessAssoc;
        private Label lbWirelessAssocState;
        private Label lbNumericCompareTip;
        private GroupBox gbConnRules;
        private RadioButton rbCbafIgnore;
        private RadioButton rbCbafManual;
        private RadioButton rbAutoCbafVerbal;
        private Label lbCbafInfo;
        private System.Windows.Forms.Timer tmWirelessAssoc;


        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lbNewAssocInfo = new Label();
            this.gbNumericCompare = new GroupBox();
            this.btWirelessAssoc = new Controls.TwoStateButton();
            this.lbWirelessAssocState = new Label();
            this.lbNumericCompareTip = new Label();
            this.gbConnRules = new GroupBox();
            this.rbCbafIgnore = new RadioButton();
            this.rbCbafManual = new RadioButton();
            this.rbAutoCbafVerbal = new RadioButton();
            this.lbCbafInfo = new Label();
            this.tmWirelessAssoc = new System.Windows.Forms.Timer(this.components);
            this.gbNumericCompare.SuspendLayout();
            this.gbConnRules.SuspendLayout();
            this.SuspendLayout();
            // 
            // lbNewAssocInfo
            // 
            this.lbNewAssocInfo.Location = new System.Drawing.Point(21, 235);
            this.lbNewAssocInfo.Name = "lbNewAssocInfo";
            this.lbNewAssocInfo.Size = new System.Drawing.Size(323, 136);
            this.lbNewAssocInfo.TabIndex = 134;
            this.lbNewAssocInfo.Text = "[To connect a device for the first time, you must form an association ensuring secure communications.]";
            // 
            // gbNumericCompare
            // 
            this.gbNumericCompare.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right));
            this.gbNumericCompare.Controls.Add(this.btWirelessAssoc);
            this.gbNumericCompare.Controls.Add(this.lbWirelessAssocState);
            this.gbNumericCompare.Controls.Add(this.lbNumericCompareTip);
            this.gbNumericCompare.Location = new System.Drawing.Point(15, 133);
            this.gbNumericCompare.Name = "gbNumericCompare";
            this.gbNumericCompare.Size = new System.Drawing.Size(341, 99);
            this.gbNumericCompare.TabIndex = 133;
            this.gbNumericCompare.TabStop = false;
            this.gbNumericCompare.Text = "[Wireless Association Rules]";
            // 
            // btWirelessAssoc
            // 
            this.btWirelessAssoc.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btWirelessAssoc.BackColor = System.Drawing.Color.Transparent;
            this.btWirelessAssoc.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.btWirelessAssoc.Cursor = System.Windows.Forms.Cursors.Arrow;
            this.btWirelessAssoc.Location = new System.Drawing.Point(11, 51);
            this.btWirelessAssoc.Name = "btWirelessAssoc";
            this.btWirelessAssoc.On = false;
            this.btWirelessAssoc.ScaleSize = 1F;
            this.btWirelessAssoc.Size = new System.Drawing.Size(45, 22);
            this.btWirelessAssoc.TabIndex = 66;
            this.btWirelessAssoc.UseVisualStyleBackColor = false;
            this.btWirelessAssoc.Click += new System.EventHandler(btWirelessAssoc_Click);
            // 
            // lbWirelessAssocState
            // 
            this.lbWirelessAssocState.Location = new System.Drawing.Point(62, 55);
            this.lbWirelessAssocState.Name = "lbWirelessAssocState";
            this.lbWirelessAssocState.Size = new System.Drawing.Size(275, 35);
            this.lbWirelessAssocState.TabIndex = 30;
            this.lbWirelessAssocState.Text = "[Wireless associations are not allowed.]";
            // 
            // lbNumericCompareTip
            // 
            this.lbNumericCompareTip.Location = new System.Drawing.Point(6, 25);
            this.lbNumericCompareTip.Name = "lbNumericCompareTip";
            this.lbNumericCompareTip.Size = new System.Drawing.Size(295, 33);
            this.lbNumericCompareTip.TabIndex = 26;
            this.lbNumericCompareTip.Text = "[For devices capable of wireless associations:]";
            // 
            // gbConnRules
            // 
            this.gbConnRules.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right));
            this.gbConnRules.Controls.Add(this.rbCbafIgnore);
            this.gbConnRules.Controls.Add(this.rbCbafManual);
            this.gbConnRules.Controls.Add(this.rbAutoCbafVerbal);
            this.gbConnRules.Controls.Add(this.lbCbafInfo);
            this.gbConnRules.Location = new System.Drawing.Point(15, 6);
            this.gbConnRules.Name = "gbConnRules";
            this.gbConnRules.Size = new System.Drawing.Size(341, 121);
            this.gbConnRules.TabIndex = 132;
            this.gbConnRules.TabStop = false;
            this.gbConnRules.Text = "[Cable Association Rules]";
            // 
            // rbCbafIgnore
            // 
            this.rbCbafIgnore.AutoSize = true;
            this.rbCbafIgnore.Location = new System.Drawing.Point(22, 95);
            this.rbCbafIgnore.Name = "rbCbafIgnore";
            this.rbCbafIgnore.Size = new System.Drawing.Size(151, 17);
            this.rbCbafIgnore.TabIndex = 36;
            this.rbCbafIgnore.Text = "[Never allow associations.]";
            this.rbCbafIgnore.UseVisualStyleBackColor = true;
            this.rbCbafIgnore.CheckedChanged += new System.EventHandler(rbCbafCheckbox_CheckedChanged);
            // 
            // rbCbafManual
            // 
            this.rbCbafManual.AutoSize = true;
            this.rbCbafManual.Location = new System.Drawing.Point(22, 72);
            this.rbCbafManual.Name = "rbCbafManual";
            this.rbCbafManual.Size = new System.Drawing.Size(142, 17);
            this.rbCbafManual.TabIndex = 35;
            this.rbCbafManual.Text = "[Require my permission,] ";
            this.rbCbafManual.UseVisualStyleBackColor = true;
            this.rbCbafManual.CheckedChanged += new System.EventHandler(rbCbafCheckbox_CheckedChanged);
            // 
            // rbAutoCbafVerbal
            // 
            this.rbAutoCbafVerbal.AutoSize = true;
            this.rbAutoCbafVerbal.Location = new System.Drawing.Point(22, 49);
            this.rbAutoCbafVerbal.Name = "rbAutoCbafVerbal";
            this.rbAutoCbafVerbal.Size = new System.Drawing.Size(155, 17);
            this.rbAutoCbafVerbal.TabIndex = 34;
            this.rbAutoCbafVerbal.Text = "[Always allow associations,]";
            this.rbAutoCbafVerbal.UseVisualStyleBackColor = true;
            this.rbAutoCbafVerbal.CheckedChanged += new System.EventHandler(rbCbafCheckbox_CheckedChanged);
            // 
            // lbCbafInfo
            // 
            this.lbCbafInfo.Location = new System.Drawing.Point(6, 22);
            this.lbCbafInfo.Name = "lbCbafInfo";
            this.lbCbafInfo.Size = new System.Drawing.Size(295, 22);
            this.lbCbafInfo.TabIndex = 33;
            this.lbCbafInfo.Text = "[For associations created using a USB cable,]";
            // 
            // tmWirelessAssoc
            // 
            this.tmWirelessAssoc.Interval = 250;
            this.tmWirelessAssoc.Tick += new System.EventHandler(tmWirelessAssoc_Tick);
            // 
            // ConnectionOptionsUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.lbNewAssocInfo);
            this.Controls.Add(this.gbNumericCompare);
            this.Controls.Add(this.gbConnRules);
            this.Name = "ConnectionOptionsUserControl";
            this.Size = new System.Drawing.Size(372, 379);
            this.gbNumericCompare.ResumeLayout(false);
            this.gbConnRules.ResumeLayout(false);
            this.gbConnRules.PerformLayout();
            this.ResumeLayout(false);

        }
    }

    #endregion
}
