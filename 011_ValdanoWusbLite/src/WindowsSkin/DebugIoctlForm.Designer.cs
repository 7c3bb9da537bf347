using System.Windows.Forms;

namespace Valdano.WusbLite.WindowsSkin
{
    partial class DebugIoctlForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private GroupBox groupBox1;
        private Label label2;
        private TextBox tbIoctlValue;
        private Label label1;
        private RadioButton rbUrcDriver;
        private RadioButton rbHwaDriver;
        private Button btSendIoctl;
        private Label label3;
        private TextBox tbInData;
        private RichTextBox richTextBox1;

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.btSendIoctl = new System.Windows.Forms.Button();
            this.rbHwaDriver = new System.Windows.Forms.RadioButton();
            this.rbUrcDriver = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.tbIoctlValue = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.tbInData = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.tbInData);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.tbIoctlValue);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.rbUrcDriver);
            this.groupBox1.Controls.Add(this.rbHwaDriver);
            this.groupBox1.Controls.Add(this.btSendIoctl);
            this.groupBox1.Location = new System.Drawing.Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(514, 155);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "[Adapter Name]";
            // 
            // btSendIoctl
            // 
            this.btSendIoctl.Location = new System.Drawing.Point(164, 124);
            this.btSendIoctl.Name = "btSendIoctl";
            this.btSendIoctl.Size = new System.Drawing.Size(75, 23);
            this.btSendIoctl.TabIndex = 0;
            this.btSendIoctl.Text = "Send IOCTL";
            this.btSendIoctl.UseVisualStyleBackColor = true;
            this.btSendIoctl.Click += new System.EventHandler(this.btSendIoctl_Click);
            // 
            // rbHwaDriver
            // 
            this.rbHwaDriver.AutoSize = true;
            this.rbHwaDriver.Location = new System.Drawing.Point(164, 26);
            this.rbHwaDriver.Name = "rbHwaDriver";
            this.rbHwaDriver.Size = new System.Drawing.Size(122, 17);
            this.rbHwaDriver.TabIndex = 1;
            this.rbHwaDriver.TabStop = true;
            this.rbHwaDriver.Text = "WHCI / HWA Driver";
            this.rbHwaDriver.UseVisualStyleBackColor = true;
            // 
            // rbUrcDriver
            // 
            this.rbUrcDriver.AutoSize = true;
            this.rbUrcDriver.Location = new System.Drawing.Point(164, 49);
            this.rbUrcDriver.Name = "rbUrcDriver";
            this.rbUrcDriver.Size = new System.Drawing.Size(79, 17);
            this.rbUrcDriver.TabIndex = 2;
            this.rbUrcDriver.TabStop = true;
            this.rbUrcDriver.Text = "URC Driver";
            this.rbUrcDriver.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(90, 75);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(68, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "IOCTL Value";
            // 
            // tbIoctlValue
            // 
            this.tbIoctlValue.Location = new System.Drawing.Point(164, 72);
            this.tbIoctlValue.Name = "tbIoctlValue";
            this.tbIoctlValue.Size = new System.Drawing.Size(79, 20);
            this.tbIoctlValue.TabIndex = 4;
            this.tbIoctlValue.Text = "0x00000000";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(25, 28);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(133, 38);
            this.label2.TabIndex = 5;
            this.label2.Text = "What driver do you want to send the IOCTL to?";
            // 
            // tbInData
            // 
            this.tbInData.Location = new System.Drawing.Point(164, 98);
            this.tbInData.Name = "tbInData";
            this.tbInData.Size = new System.Drawing.Size(344, 20);
            this.tbInData.TabIndex = 6;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(108, 101);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(50, 13);
            this.label3.TabIndex = 7;
            this.label3.Text = "[IN] Data";
            // 
            // richTextBox1
            // 
            this.richTextBox1.Location = new System.Drawing.Point(-1, 173);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.Size = new System.Drawing.Size(538, 120);
            this.richTextBox1.TabIndex = 0;
            this.richTextBox1.Text = "";
            // 
            // DebugIoctlForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(538, 292);
            this.Controls.Add(this.richTextBox1);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DebugIoctlForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Debug Ioctl Form";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
