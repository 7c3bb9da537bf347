namespace Valdano.WusbLite
{
    partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_connectedDevices != null)
                {
                    lock (_connectedDevices)
                    {
                        _connectedDevices.Clear();
                        _connectedDevices = null;
                    }
                }
                if (_errorImg != null)
                {
                    _errorImg.Dispose();
                }
                _errorImg = null;
                _watchDevice = null;
            }
            if (disposing && (components != null))
            {
                components.Dispose();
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.cmsDevice = new Valdano.Controls.CustomContextMenu(this.components);
            this.disconnectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.isDefaultToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.renameToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.niMinimizeIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.cmsNotifyMenu = new Valdano.Controls.CustomContextMenu(this.components);
            this.informationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.shutdownToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tmWirelessAssoc = new System.Windows.Forms.Timer(this.components);
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.tsbHost = new System.Windows.Forms.ToolStripSplitButton();
            this.channelXToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.deviceDetailsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.lvDevices = new DeviceListView();
            this.cmsDevice.SuspendLayout();
            this.cmsNotifyMenu.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // cmsDevice
            // 
            this.cmsDevice.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(212)))), ((int)(((byte)(220)))), ((int)(((byte)(227)))));
            this.cmsDevice.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.disconnectToolStripMenuItem,
            this.toolStripSeparator1,
            this.isDefaultToolStripMenuItem,
            this.renameToolStripMenuItem});
            this.cmsDevice.Name = "cmsDevice";
            this.cmsDevice.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.cmsDevice.Size = new System.Drawing.Size(153, 76);
            this.cmsDevice.Opening += new System.ComponentModel.CancelEventHandler(this.cmsDevice_Opening);
            // 
            // disconnectToolStripMenuItem
            // 
            this.disconnectToolStripMenuItem.Name = "disconnectToolStripMenuItem";
            this.disconnectToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.disconnectToolStripMenuItem.Text = "[Disconnect]";
            this.disconnectToolStripMenuItem.Click += new System.EventHandler(this.disconnectToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(149, 6);
            // 
            // isDefaultToolStripMenuItem
            // 
            this.isDefaultToolStripMenuItem.Name = "isDefaultToolStripMenuItem";
            this.isDefaultToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.isDefaultToolStripMenuItem.Text = "[Set as default]";
            this.isDefaultToolStripMenuItem.Click += new System.EventHandler(this.isDefaultToolStripMenuItem_Click);
            // 
            // renameToolStripMenuItem
            // 
            this.renameToolStripMenuItem.Name = "renameToolStripMenuItem";
            this.renameToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.renameToolStripMenuItem.Text = "[Rename]";
            this.renameToolStripMenuItem.Click += new System.EventHandler(this.renameToolStripMenuItem_Click);
            // 
            // niMinimizeIcon
            // 
            this.niMinimizeIcon.ContextMenuStrip = this.cmsNotifyMenu;
            this.niMinimizeIcon.Text = "[WiCenter Jr.]";
            this.niMinimizeIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.niMinimizeIcon_MouseClick);
            this.niMinimizeIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.niMinimizeIcon_MouseDoubleClick);
            // 
            // cmsNotifyMenu
            // 
            this.cmsNotifyMenu.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(212)))), ((int)(((byte)(220)))), ((int)(((byte)(227)))));
            this.cmsNotifyMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.informationToolStripMenuItem,
            this.toolStripSeparator3,
            this.shutdownToolStripMenuItem});
            this.cmsNotifyMenu.Name = "cmsNotifyMenu";
            this.cmsNotifyMenu.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.cmsNotifyMenu.Size = new System.Drawing.Size(155, 54);
            this.cmsNotifyMenu.Opening += new System.ComponentModel.CancelEventHandler(this.cmsNotifyMenu_Opening);
            // 
            // informationToolStripMenuItem
            // 
            this.informationToolStripMenuItem.Name = "informationToolStripMenuItem";
            this.informationToolStripMenuItem.Size = new System.Drawing.Size(154, 22);
            this.informationToolStripMenuItem.Text = "[Information...]";
            this.informationToolStripMenuItem.Click += new System.EventHandler(this.informationToolStripMenuItem_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(151, 6);
            // 
            // shutdownToolStripMenuItem
            // 
            this.shutdownToolStripMenuItem.Name = "shutdownToolStripMenuItem";
            this.shutdownToolStripMenuItem.Size = new System.Drawing.Size(154, 22);
            this.shutdownToolStripMenuItem.Text = "[Shutdown]";
            this.shutdownToolStripMenuItem.Click += new System.EventHandler(this.shutdownToolStripMenuItem_Click);
            // 
            // tmWirelessAssoc
            // 
            this.tmWirelessAssoc.Interval = 250;
            // 
            // statusStrip1
            // 
            this.statusStrip1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(205)))), ((int)(((byte)(215)))));
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsbHost});
            this.statusStrip1.Location = new System.Drawing.Point(0, 348);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(390, 22);
            this.statusStrip1.SizingGrip = false;
            this.statusStrip1.TabIndex = 22;
            this.statusStrip1.Text = "statusStrip1";
            this.statusStrip1.Visible = false;
            // 
            // tsbHost
            // 
            this.tsbHost.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tsbHost.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.channelXToolStripMenuItem,
            this.toolStripSeparator2,
            this.deviceDetailsToolStripMenuItem});
            this.tsbHost.Image = ((System.Drawing.Image)(resources.GetObject("tsbHost.Image")));
            this.tsbHost.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsbHost.Name = "tsbHost";
            this.tsbHost.Size = new System.Drawing.Size(113, 20);
            this.tsbHost.Text = "Host Not Present";
            this.tsbHost.DropDownOpening += new System.EventHandler(this.tsbHost_DropDownOpening);
            // 
            // channelXToolStripMenuItem
            // 
            this.channelXToolStripMenuItem.Name = "channelXToolStripMenuItem";
            this.channelXToolStripMenuItem.Size = new System.Drawing.Size(147, 22);
            this.channelXToolStripMenuItem.Text = "Channel: X";
            this.channelXToolStripMenuItem.DropDownOpening += new System.EventHandler(this.channelXToolStripMenuItem_DropDownOpening);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(144, 6);
            // 
            // deviceDetailsToolStripMenuItem
            // 
            this.deviceDetailsToolStripMenuItem.Name = "deviceDetailsToolStripMenuItem";
            this.deviceDetailsToolStripMenuItem.Size = new System.Drawing.Size(147, 22);
            this.deviceDetailsToolStripMenuItem.Text = "Device Details";
            this.deviceDetailsToolStripMenuItem.Click += new System.EventHandler(this.deviceDetailsToolStripMenuItem_Click);
            // 
            // lvDevices
            // 
            this.lvDevices.AutoScroll = true;
            this.lvDevices.AutoScrollMinSize = new System.Drawing.Size(448, 99);
            this.lvDevices.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(205)))), ((int)(((byte)(215)))));
            this.lvDevices.ContextMenuStrip = this.cmsDevice;
            this.lvDevices.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvDevices.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.lvDevices.Location = new System.Drawing.Point(0, 0);
            this.lvDevices.Name = "lvDevices";
            this.lvDevices.Padding = new System.Windows.Forms.Padding(0, 5, 0, 0);
            this.lvDevices.Size = new System.Drawing.Size(448, 370);
            this.lvDevices.TabIndex = 21;
            this.lvDevices.TabStop = true;
            this.lvDevices.WrapContents = false;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(448, 370);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.lvDevices);
            this.MinimumSize = new System.Drawing.Size(460, 426);
            this.Name = "MainForm";
            this.Text = "[Wireless USB Devices]";
            this.cmsDevice.ResumeLayout(false);
            this.cmsNotifyMenu.ResumeLayout(false);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private DeviceListView lvDevices;
        private System.Windows.Forms.NotifyIcon niMinimizeIcon;
        private Valdano.Controls.CustomContextMenu cmsDevice;
        private Valdano.Controls.CustomContextMenu cmsNotifyMenu;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripMenuItem shutdownToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem renameToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem isDefaultToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem disconnectToolStripMenuItem;
        private System.Windows.Forms.Timer tmWirelessAssoc;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem informationToolStripMenuItem;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripSplitButton tsbHost;
        private System.Windows.Forms.ToolStripMenuItem channelXToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem deviceDetailsToolStripMenuItem;
    }
}
