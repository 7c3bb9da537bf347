using System.Drawing;
using System.Windows.Forms;
using Valdano.Controls;

namespace Valdano.WusbLite
{
  partial class MainForm
  {
    private System.ComponentModel.IContainer components;
    private TabControl tabControl1;
    private TabPage tabDevices;
    private TabPage tabRadios;
    private DeviceListView lvDevices;
    private GroupBox gbFriendlyName;
    private TextBox tbFriendlyName;
    private CheckBox cbShowNotIcon;
    private Button btRestoreWusbDefaultOptions;
    private ListView lvRadios;
    private ColumnHeader chHardwareName;
    private ColumnHeader chHardwareType;
    private GroupBox gbDeviceProperties;
    private Label lbDeviceStatusText;
    private Label lbManufacturerText;
    private Label lbDeviceStatusTitle;
    private Label lbManufacturerTitle;
    private NotifyIcon niMinimizeIcon;
    private CustomContextMenu cmsDevice;
    private ToolStripSeparator toolStripSeparator6;
    private ToolStripMenuItem removeToolStripMenuItem;
    private CustomContextMenu cmsNotifyMenu;
    private ToolStripMenuItem airplaneModeSwitchToolStripMenuItem;
    private ToolStripSeparator toolStripSeparator3;
    private ToolStripMenuItem shutdownToolStripMenuItem;
    private ComboBox cbChannelOptions;
    private Label lbCurrentChannelText;
    private Label lbCurrentChannelTitle;
    private Label lbChannelReqTitle;
    private Button btSaveRadioProperties;
    private GroupBox gbNotifications;
    private CheckBox cbShowDiscNots;
    private CheckBox cbShowConnNots;
    private TwoStateButton pnAirplaneMode;
    private Label lbAirplaneMode;
    private ToolStripSeparator toolStripSeparator4;
    private GroupBox gbAirplaneMode;
    private GroupBox gbNotificationArea;
    private CheckBox cbShowMinimizeWarning;
    private LinkLabel llNewDevicesTab;
    private ToolStripMenuItem toolStripMenuItem1;
    private ToolStripMenuItem viewToolStripMenuItem;
    private ToolStripMenuItem largeIconsToolStripMenuItem;
    private ToolStripMenuItem detailsToolStripMenuItem;
    private ToolStripMenuItem tileToolStripMenuItem;
    private ToolStripMenuItem sortByToolStripMenuItem;
    private ToolStripMenuItem nameToolStripMenuItem;
    private ToolStripMenuItem lastConnectedToolStripMenuItem;
    private ColumnHeader columnHeader1;
    private ColumnHeader columnHeader2;
    private ColumnHeader columnHeader3;
    private ColumnHeader columnHeader4;
    private ToolStripSeparator toolStripSeparator7;
    private ToolStripMenuItem ascendingToolStripMenuItem;
    private ToolStripSeparator toolStripSeparator2;
    private Panel pnDevices1;
    private Panel pnDevices2;
    private Panel pnAlive;
    private ToolStripSeparator toolStripSeparator1;
    private ToolStripMenuItem allowAutoConnectionToolStripMenuItem;
    private ToolStripMenuItem renameToolStripMenuItem;
    private ToolStripMenuItem isDefaultToolStripMenuItem;
    private ToolStripMenuItem disconnectToolStripMenuItem;
    private CheckBox cbNotConnectReq;
    private ToolStripMenuItem deviceDetailsToolStripMenuItem;
    private ToolStripMenuItem firmwareToolStripMenuItem;
    private CustomContextMenu cmsHostAdapter;
    private ToolStripMenuItem performanceMonitorToolStripMenuItem;
    private ToolStripMenuItem firmwareDetailsToolStripMenuItem;
    private CustomSplitButton btAdvancedOptions;
    private ToolStripMenuItem performanceMonitorToolStripMenuItem1;
    private ToolStripSeparator toolStripSeparatorOptional;
    private TableLayoutPanel tableLayoutPanel1;
    private Timer tmWirelessAssoc;
    private ToolStripMenuItem remoteBootSelectToolStripMenuItem;
    private ConnectionOptionsUserControl connectionOptionsUserControl1;

    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.tabControl1 = new TabControl();
      this.tabDevices = new TabPage();
      this.pnDevices1 = new Panel();
      this.lvDevices = new DeviceListView();
      this.columnHeader1 = new ColumnHeader();
      this.columnHeader2 = new ColumnHeader();
      this.columnHeader3 = new ColumnHeader();
      this.columnHeader4 = new ColumnHeader();
      this.cmsDevice = new CustomContextMenu(this.components);
      this.viewToolStripMenuItem = new ToolStripMenuItem();
      this.largeIconsToolStripMenuItem = new ToolStripMenuItem();
      this.detailsToolStripMenuItem = new ToolStripMenuItem();
      this.tileToolStripMenuItem = new ToolStripMenuItem();
      this.sortByToolStripMenuItem = new ToolStripMenuItem();
      this.nameToolStripMenuItem = new ToolStripMenuItem();
      this.lastConnectedToolStripMenuItem = new ToolStripMenuItem();
      this.toolStripSeparator7 = new ToolStripSeparator();
      this.ascendingToolStripMenuItem = new ToolStripMenuItem();
      this.toolStripSeparator2 = new ToolStripSeparator();
      this.toolStripSeparator6 = new ToolStripSeparator();
      this.disconnectToolStripMenuItem = new ToolStripMenuItem();
      this.removeToolStripMenuItem = new ToolStripMenuItem();
      this.renameToolStripMenuItem = new ToolStripMenuItem();
      this.isDefaultToolStripMenuItem = new ToolStripMenuItem();
      this.toolStripSeparator1 = new ToolStripSeparator();
      this.allowAutoConnectionToolStripMenuItem = new ToolStripMenuItem();
      this.toolStripSeparatorOptional = new ToolStripSeparator();
      this.deviceDetailsToolStripMenuItem = new ToolStripMenuItem();
      this.firmwareToolStripMenuItem = new ToolStripMenuItem();
      this.performanceMonitorToolStripMenuItem1 = new ToolStripMenuItem();
      this.remoteBootSelectToolStripMenuItem = new ToolStripMenuItem();
      this.llNewDevicesTab = new LinkLabel();
      this.pnDevices2 = new Panel();
      this.gbNotificationArea = new GroupBox();
      this.cbShowMinimizeWarning = new CheckBox();
      this.cbShowNotIcon = new CheckBox();
      this.gbNotifications = new GroupBox();
      this.cbNotConnectReq = new CheckBox();
      this.cbShowDiscNots = new CheckBox();
      this.cbShowConnNots = new CheckBox();
      this.btRestoreWusbDefaultOptions = new Button();
      this.gbFriendlyName = new GroupBox();
      this.tbFriendlyName = new TextBox();
      this.tabRadios = new TabPage();
      this.gbAirplaneMode = new GroupBox();
      this.pnAirplaneMode = new TwoStateButton();
      this.lbAirplaneMode = new Label();
      this.gbDeviceProperties = new GroupBox();
      this.tableLayoutPanel1 = new TableLayoutPanel();
      this.lbDeviceStatusText = new Label();
      this.cbChannelOptions = new ComboBox();
      this.lbCurrentChannelText = new Label();
      this.lbManufacturerText = new Label();
      this.lbDeviceStatusTitle = new Label();
      this.lbChannelReqTitle = new Label();
      this.lbCurrentChannelTitle = new Label();
      this.lbManufacturerTitle = new Label();
      this.btAdvancedOptions = new CustomSplitButton();
      this.cmsHostAdapter = new CustomContextMenu(this.components);
      this.performanceMonitorToolStripMenuItem = new ToolStripMenuItem();
      this.firmwareDetailsToolStripMenuItem = new ToolStripMenuItem();
      this.btSaveRadioProperties = new Button();
      this.lvRadios = new ListView();
      this.chHardwareName = new ColumnHeader();
      this.chHardwareType = new ColumnHeader();
      this.niMinimizeIcon = new NotifyIcon(this.components);
      this.cmsNotifyMenu = new CustomContextMenu(this.components);
      this.airplaneModeSwitchToolStripMenuItem = new ToolStripMenuItem();
      this.toolStripSeparator4 = new ToolStripSeparator();
      this.toolStripMenuItem1 = new ToolStripMenuItem();
      this.toolStripSeparator3 = new ToolStripSeparator();
      this.shutdownToolStripMenuItem = new ToolStripMenuItem();
      this.pnAlive = new Panel();
      this.tmWirelessAssoc = new Timer(this.components);
      this.connectionOptionsUserControl1 = new ConnectionOptionsUserControl();
      this.tabControl1.SuspendLayout();
      this.tabDevices.SuspendLayout();
      this.pnDevices1.SuspendLayout();
      this.cmsDevice.SuspendLayout();
      this.gbNotificationArea.SuspendLayout();
      this.gbNotifications.SuspendLayout();
      this.gbFriendlyName.SuspendLayout();
      this.tabRadios.SuspendLayout();
      this.gbAirplaneMode.SuspendLayout();
      this.gbDeviceProperties.SuspendLayout();
      this.tableLayoutPanel1.SuspendLayout();
      this.cmsHostAdapter.SuspendLayout();
      this.cmsNotifyMenu.SuspendLayout();
      this.SuspendLayout();
      // 
      // tabControl1
      // 
      this.tabControl1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      this.tabControl1.Controls.Add(this.tabDevices);
      this.tabControl1.Controls.Add(this.tabRadios);
      this.tabControl1.Location = new Point(5, 12);
      this.tabControl1.Name = "tabControl1";
      this.tabControl1.SelectedIndex = 0;
      this.tabControl1.Size = new Size(380, 405);
      this.tabControl1.TabIndex = 10;
      this.tabControl1.KeyDown += new KeyEventHandler(this.tabControl1_KeyDown);
      // 
      // tabDevices
      // 
      this.tabDevices.Controls.Add(this.pnDevices1);
      this.tabDevices.Controls.Add(this.pnDevices2);
      this.tabDevices.Location = new Point(4, 22);
      this.tabDevices.Name = "tabDevices";
      this.tabDevices.Padding = new Padding(3);
      this.tabDevices.Size = new Size(372, 379);
      this.tabDevices.TabIndex = 0;
      this.tabDevices.Text = "[Known Devices]";
      this.tabDevices.UseVisualStyleBackColor = true;
      // 
      // pnDevices1
      // 
      this.pnDevices1.Controls.Add(this.lvDevices);
      this.pnDevices1.Controls.Add(this.llNewDevicesTab);
      this.pnDevices1.Dock = DockStyle.Fill;
      this.pnDevices1.Location = new Point(3, 3);
      this.pnDevices1.Name = "pnDevices1";
      this.pnDevices1.Size = new Size(366, 373);
      this.pnDevices1.TabIndex = 23;
      // 
      // lvDevices
      // 
      this.lvDevices.Columns.AddRange(new ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4});
      this.lvDevices.ContextMenuStrip = this.cmsDevice;
      this.lvDevices.Dock = DockStyle.Fill;
      this.lvDevices.FullRowSelect = true;
      this.lvDevices.HideSelection = false;
      this.lvDevices.Location = new Point(0, 0);
      this.lvDevices.MultiSelect = false;
      this.lvDevices.Name = "lvDevices";
      this.lvDevices.OwnerDraw = true;
      this.lvDevices.Size = new Size(366, 355);
      this.lvDevices.TabIndex = 21;
      this.lvDevices.TileSize = new Size(321, 75);
      this.lvDevices.UseCompatibleStateImageBehavior = false;
      this.lvDevices.View = View.Tile;
      // 
      // columnHeader1
      // 
      this.columnHeader1.Text = "[Name]";
      this.columnHeader1.Width = 140;
      // 
      // columnHeader2
      // 
      this.columnHeader2.Text = "[Device Type]";
      this.columnHeader2.Width = 100;
      // 
      // columnHeader3
      // 
      this.columnHeader3.Text = "[Connected]";
      this.columnHeader3.Width = 90;
      // 
      // columnHeader4
      // 
      this.columnHeader4.Text = "[Last Connected]";
      this.columnHeader4.Width = 120;
      // 
      // cmsDevice
      // 
      this.cmsDevice.Items.AddRange(new ToolStripItem[] {
            this.viewToolStripMenuItem,
            this.sortByToolStripMenuItem,
            this.toolStripSeparator6,
            this.disconnectToolStripMenuItem,
            this.removeToolStripMenuItem,
            this.renameToolStripMenuItem,
            this.isDefaultToolStripMenuItem,
            this.toolStripSeparator1,
            this.allowAutoConnectionToolStripMenuItem,
            this.toolStripSeparatorOptional,
            this.deviceDetailsToolStripMenuItem,
            this.firmwareToolStripMenuItem,
            this.performanceMonitorToolStripMenuItem1,
            this.remoteBootSelectToolStripMenuItem});
      this.cmsDevice.Name = "cmsDevice";
      this.cmsDevice.Size = new Size(207, 264);
      this.cmsDevice.Opening += new System.ComponentModel.CancelEventHandler(this.cmsDevice_Opening);
      // 
      // viewToolStripMenuItem
      // 
      this.viewToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.largeIconsToolStripMenuItem,
            this.detailsToolStripMenuItem,
            this.tileToolStripMenuItem});
      this.viewToolStripMenuItem.Name = "viewToolStripMenuItem";
      this.viewToolStripMenuItem.Size = new Size(206, 22);
      this.viewToolStripMenuItem.Text = "[View]";
      // 
      // largeIconsToolStripMenuItem
      // 
      this.largeIconsToolStripMenuItem.Name = "largeIconsToolStripMenuItem";
      this.largeIconsToolStripMenuItem.Size = new Size(142, 22);
      this.largeIconsToolStripMenuItem.Text = "[Large Icons]";
      this.largeIconsToolStripMenuItem.Click += new System.EventHandler(this.largeIconsToolStripMenuItem_Click);
      // 
      // detailsToolStripMenuItem
      // 
      this.detailsToolStripMenuItem.Name = "detailsToolStripMenuItem";
      this.detailsToolStripMenuItem.Size = new Size(142, 22);
      this.detailsToolStripMenuItem.Text = "[Details]";
      this.detailsToolStripMenuItem.Click += new System.EventHandler(this.detailsToolStripMenuItem_Click);
      // 
      // tileToolStripMenuItem
      // 
      this.tileToolStripMenuItem.Name = "tileToolStripMenuItem";
      this.tileToolStripMenuItem.Size = new Size(142, 22);
      this.tileToolStripMenuItem.Text = "[Tiles]";
      this.tileToolStripMenuItem.Click += new System.EventHandler(this.tileToolStripMenuItem_Click);
      // 
      // sortByToolStripMenuItem
      // 
      this.sortByToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.nameToolStripMenuItem,
            this.lastConnectedToolStripMenuItem,
            this.toolStripSeparator7,
            this.ascendingToolStripMenuItem});
      this.sortByToolStripMenuItem.Name = "sortByToolStripMenuItem";
      this.sortByToolStripMenuItem.Size = new Size(206, 22);
      this.sortByToolStripMenuItem.Text = "[Sort By]";
      // 
      // nameToolStripMenuItem
      // 
      this.nameToolStripMenuItem.Name = "nameToolStripMenuItem";
      this.nameToolStripMenuItem.Size = new Size(164, 22);
      this.nameToolStripMenuItem.Text = "[Name]";
      this.nameToolStripMenuItem.Click += new System.EventHandler(this.nameToolStripMenuItem_Click);
      // 
      // lastConnectedToolStripMenuItem
      // 
      this.lastConnectedToolStripMenuItem.Name = "lastConnectedToolStripMenuItem";
      this.lastConnectedToolStripMenuItem.Size = new Size(164, 22);
      this.lastConnectedToolStripMenuItem.Text = "[Last Connected]";
      this.lastConnectedToolStripMenuItem.Click += new System.EventHandler(this.lastConnectedToolStripMenuItem_Click);
      // 
      // toolStripSeparator7
      // 
      this.toolStripSeparator7.Name = "toolStripSeparator7";
      this.toolStripSeparator7.Size = new Size(161, 6);
      // 
      // ascendingToolStripMenuItem
      // 
      this.ascendingToolStripMenuItem.Name = "ascendingToolStripMenuItem";
      this.ascendingToolStripMenuItem.Size = new Size(164, 22);
      this.ascendingToolStripMenuItem.Text = "[Ascending]";
      this.ascendingToolStripMenuItem.Click += new System.EventHandler(this.ascendingToolStripMenuItem_Click);
      // 
      // toolStripSeparator2
      // 
      this.toolStripSeparator2.Name = "toolStripSeparator2";
      this.toolStripSeparator2.Size = new Size(143, 6);
      // 
      // toolStripSeparator6
      // 
      this.toolStripSeparator6.Name = "toolStripSeparator6";
      this.toolStripSeparator6.Size = new Size(203, 6);
      // 
      // disconnectToolStripMenuItem
      // 
      this.disconnectToolStripMenuItem.Name = "disconnectToolStripMenuItem";
      this.disconnectToolStripMenuItem.Size = new Size(206, 22);
      this.disconnectToolStripMenuItem.Text = "[Disconnect]";
      this.disconnectToolStripMenuItem.Click += new System.EventHandler(this.disconnectToolStripMenuItem_Click);
      // 
      // removeToolStripMenuItem
      // 
      this.removeToolStripMenuItem.Name = "removeToolStripMenuItem";
      this.removeToolStripMenuItem.Size = new Size(206, 22);
      this.removeToolStripMenuItem.Text = "[Remove]";
      this.removeToolStripMenuItem.Click += new System.EventHandler(this.removeToolStripMenuItem_Click);
      // 
      // renameToolStripMenuItem
      // 
      this.renameToolStripMenuItem.Name = "renameToolStripMenuItem";
      this.renameToolStripMenuItem.Size = new Size(206, 22);
      this.renameToolStripMenuItem.Text = "[Rename]";
      this.renameToolStripMenuItem.Click += new System.EventHandler(this.renameToolStripMenuItem_Click);
      // 
      // isDefaultToolStripMenuItem
      // 
      this.isDefaultToolStripMenuItem.Name = "isDefaultToolStripMenuItem";
      this.isDefaultToolStripMenuItem.Size = new Size(206, 22);
      this.isDefaultToolStripMenuItem.Text = "[Set as default]";
      this.isDefaultToolStripMenuItem.Click += new System.EventHandler(this.isDefaultToolStripMenuItem_Click);
      // 
      // toolStripSeparator1
      // 
      this.toolStripSeparator1.Name = "toolStripSeparator1";
      this.toolStripSeparator1.Size = new Size(203, 6);
      // 
      // allowAutoConnectionToolStripMenuItem
      // 
      this.allowAutoConnectionToolStripMenuItem.Name = "allowAutoConnectionToolStripMenuItem";
      this.allowAutoConnectionToolStripMenuItem.Size = new Size(206, 22);
      this.allowAutoConnectionToolStripMenuItem.Text = "[Allow Auto Connection]";
      this.allowAutoConnectionToolStripMenuItem.Click += new System.EventHandler(this.allowAutoConnectionToolStripMenuItem_Click);
      // 
      // toolStripSeparatorOptional
      // 
      this.toolStripSeparatorOptional.Name = "toolStripSeparatorOptional";
      this.toolStripSeparatorOptional.Size = new Size(203, 6);
      // 
      // deviceDetailsToolStripMenuItem
      // 
      this.deviceDetailsToolStripMenuItem.Name = "deviceDetailsToolStripMenuItem";
      this.deviceDetailsToolStripMenuItem.Size = new Size(206, 22);
      this.deviceDetailsToolStripMenuItem.Text = "[Device details...]";
      this.deviceDetailsToolStripMenuItem.Click += new System.EventHandler(this.deviceDetailsToolStripMenuItem_Click);
      // 
      // firmwareToolStripMenuItem
      // 
      this.firmwareToolStripMenuItem.Name = "firmwareToolStripMenuItem";
      this.firmwareToolStripMenuItem.Size = new Size(206, 22);
      this.firmwareToolStripMenuItem.Text = "[Firmware...]";
      this.firmwareToolStripMenuItem.Click += new System.EventHandler(this.firmwareToolStripMenuItem_Click);
      // 
      // performanceMonitorToolStripMenuItem1
      // 
      this.performanceMonitorToolStripMenuItem1.Name = "performanceMonitorToolStripMenuItem1";
      this.performanceMonitorToolStripMenuItem1.Size = new Size(206, 22);
      this.performanceMonitorToolStripMenuItem1.Text = "[Performance monitor...]";
      this.performanceMonitorToolStripMenuItem1.Click += new System.EventHandler(this.performanceMonitorToolStripMenuItem1_Click);
      // 
      // remoteBootSelectToolStripMenuItem
      // 
      this.remoteBootSelectToolStripMenuItem.Name = "remoteBootSelectToolStripMenuItem";
      this.remoteBootSelectToolStripMenuItem.Size = new Size(206, 22);
      this.remoteBootSelectToolStripMenuItem.Text = "[Remote Boot Select]";
      this.remoteBootSelectToolStripMenuItem.Visible = false;
      this.remoteBootSelectToolStripMenuItem.Click += new System.EventHandler(this.remoteBootSelectToolStripMenuItem_Click);
      // 
      // llNewDevicesTab
      // 
      this.llNewDevicesTab.Dock = DockStyle.Bottom;
      this.llNewDevicesTab.Font = new Font("Arial", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
      this.llNewDevicesTab.Location = new Point(0, 355);
      this.llNewDevicesTab.Name = "llNewDevicesTab";
      this.llNewDevicesTab.Size = new Size(366, 18);
      this.llNewDevicesTab.TabIndex = 22;
      this.llNewDevicesTab.TabStop = true;
      this.llNewDevicesTab.Text = "[About Wireless USB Manager]";
      this.llNewDevicesTab.TextAlign = ContentAlignment.MiddleCenter;
      this.llNewDevicesTab.LinkClicked += new LinkLabelLinkClickedEventHandler(this.llNewDevicesTab_LinkClicked);
      // 
      // pnDevices2
      // 
      this.pnDevices2.Dock = DockStyle.Fill;
      this.pnDevices2.Location = new Point(3, 3);
      this.pnDevices2.Name = "pnDevices2";
      this.pnDevices2.Size = new Size(366, 373);
      this.pnDevices2.TabIndex = 24;
      // 
      // connectionOptionsUserControl1
      // 
      this.connectionOptionsUserControl1.Location = new Point(0, 0);
      this.connectionOptionsUserControl1.Dock = DockStyle.Fill;
      this.connectionOptionsUserControl1.Size = new Size(372, 379);
      // 
      // gbNotificationArea
      // 
      this.gbNotificationArea.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.gbNotificationArea.Controls.Add(this.cbShowMinimizeWarning);
      this.gbNotificationArea.Controls.Add(this.cbShowNotIcon);
      this.gbNotificationArea.Location = new Point(15, 176);
      this.gbNotificationArea.Name = "gbNotificationArea";
      this.gbNotificationArea.Size = new Size(341, 79);
      this.gbNotificationArea.TabIndex = 40;
      this.gbNotificationArea.TabStop = false;
      this.gbNotificationArea.Text = "[Notification area]";
      // 
      // cbShowMinimizeWarning
      // 
      this.cbShowMinimizeWarning.CheckAlign = ContentAlignment.TopLeft;
      this.cbShowMinimizeWarning.Location = new Point(22, 46);
      this.cbShowMinimizeWarning.Name = "cbShowMinimizeWarning";
      this.cbShowMinimizeWarning.Size = new Size(279, 31);
      this.cbShowMinimizeWarning.TabIndex = 42;
      this.cbShowMinimizeWarning.Text = "[Show the warning dialog before minimizing]";
      this.cbShowMinimizeWarning.TextAlign = ContentAlignment.TopLeft;
      this.cbShowMinimizeWarning.UseVisualStyleBackColor = true;
      this.cbShowMinimizeWarning.CheckedChanged += new System.EventHandler(this.cbShowMinimizeWarning_CheckedChanged);
      // 
      // cbShowNotIcon
      // 
      this.cbShowNotIcon.CheckAlign = ContentAlignment.TopLeft;
      this.cbShowNotIcon.Checked = true;
      this.cbShowNotIcon.CheckState = CheckState.Checked;
      this.cbShowNotIcon.Cursor = Cursors.Default;
      this.cbShowNotIcon.Location = new Point(22, 17);
      this.cbShowNotIcon.Name = "cbShowNotIcon";
      this.cbShowNotIcon.Size = new Size(279, 31);
      this.cbShowNotIcon.TabIndex = 41;
      this.cbShowNotIcon.Text = "[Show the Wireless USB icon in the notification area or else]";
      this.cbShowNotIcon.TextAlign = ContentAlignment.TopLeft;
      this.cbShowNotIcon.UseVisualStyleBackColor = true;
      this.cbShowNotIcon.CheckedChanged += new System.EventHandler(this.cbShowNotIcon_CheckedChanged);
      // 
      // gbNotifications
      // 
      this.gbNotifications.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.gbNotifications.Controls.Add(this.cbNotConnectReq);
      this.gbNotifications.Controls.Add(this.cbShowDiscNots);
      this.gbNotifications.Controls.Add(this.cbShowConnNots);
      this.gbNotifications.Location = new Point(15, 59);
      this.gbNotifications.Name = "gbNotifications";
      this.gbNotifications.Size = new Size(341, 111);
      this.gbNotifications.TabIndex = 37;
      this.gbNotifications.TabStop = false;
      this.gbNotifications.Text = "[Notifications]";
      // 
      // cbNotConnectReq
      // 
      this.cbNotConnectReq.CheckAlign = ContentAlignment.TopLeft;
      this.cbNotConnectReq.Location = new Point(22, 75);
      this.cbNotConnectReq.Name = "cbNotConnectReq";
      this.cbNotConnectReq.Size = new Size(279, 31);
      this.cbNotConnectReq.TabIndex = 40;
      this.cbNotConnectReq.Text = "[Display connection request notifications]";
      this.cbNotConnectReq.TextAlign = ContentAlignment.TopLeft;
      this.cbNotConnectReq.UseVisualStyleBackColor = true;
      this.cbNotConnectReq.CheckedChanged += new System.EventHandler(this.cbShowNots_CheckedChanged);
      // 
      // cbShowDiscNots
      // 
      this.cbShowDiscNots.CheckAlign = ContentAlignment.TopLeft;
      this.cbShowDiscNots.Location = new Point(22, 46);
      this.cbShowDiscNots.Name = "cbShowDiscNots";
      this.cbShowDiscNots.Size = new Size(279, 31);
      this.cbShowDiscNots.TabIndex = 39;
      this.cbShowDiscNots.Text = "[Display disconnection notifications]";
      this.cbShowDiscNots.TextAlign = ContentAlignment.TopLeft;
      this.cbShowDiscNots.UseVisualStyleBackColor = true;
      this.cbShowDiscNots.CheckedChanged += new System.EventHandler(this.cbShowNots_CheckedChanged);
      // 
      // cbShowConnNots
      // 
      this.cbShowConnNots.CheckAlign = ContentAlignment.TopLeft;
      this.cbShowConnNots.Location = new Point(22, 17);
      this.cbShowConnNots.Name = "cbShowConnNots";
      this.cbShowConnNots.Size = new Size(279, 31);
      this.cbShowConnNots.TabIndex = 38;
      this.cbShowConnNots.Text = "[Display connection notifications]";
      this.cbShowConnNots.TextAlign = ContentAlignment.TopLeft;
      this.cbShowConnNots.UseVisualStyleBackColor = true;
      this.cbShowConnNots.CheckedChanged += new System.EventHandler(this.cbShowNots_CheckedChanged);
      // 
      // btRestoreWusbDefaultOptions
      // 
      this.btRestoreWusbDefaultOptions.Location = new Point(15, 259);
      this.btRestoreWusbDefaultOptions.Name = "btRestoreWusbDefaultOptions";
      this.btRestoreWusbDefaultOptions.Size = new Size(113, 23);
      this.btRestoreWusbDefaultOptions.TabIndex = 43;
      this.btRestoreWusbDefaultOptions.Text = "[Restore Defaults]";
      this.btRestoreWusbDefaultOptions.UseVisualStyleBackColor = true;
      this.btRestoreWusbDefaultOptions.Click += new System.EventHandler(this.btRestoreWusbDefaultOptions_Click);
      // 
      // gbFriendlyName
      // 
      this.gbFriendlyName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.gbFriendlyName.Controls.Add(this.tbFriendlyName);
      this.gbFriendlyName.Location = new Point(15, 6);
      this.gbFriendlyName.Name = "gbFriendlyName";
      this.gbFriendlyName.Size = new Size(341, 47);
      this.gbFriendlyName.TabIndex = 30;
      this.gbFriendlyName.TabStop = false;
      this.gbFriendlyName.Text = "[Friendly Name]";
      // 
      // tbFriendlyName
      // 
      this.tbFriendlyName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.tbFriendlyName.Location = new Point(6, 19);
      this.tbFriendlyName.MaxLength = 32;
      this.tbFriendlyName.Name = "tbFriendlyName";
      this.tbFriendlyName.Size = new Size(329, 20);
      this.tbFriendlyName.TabIndex = 31;
      this.tbFriendlyName.TextChanged += new System.EventHandler(this.tbFriendlyName_TextChanged);
      // 
      // tabRadios
      // 
      this.tabRadios.Controls.Add(this.gbAirplaneMode);
      this.tabRadios.Controls.Add(this.gbDeviceProperties);
      this.tabRadios.Controls.Add(this.lvRadios);
      this.tabRadios.Location = new Point(4, 22);
      this.tabRadios.Name = "tabRadios";
      this.tabRadios.Size = new Size(372, 379);
      this.tabRadios.TabIndex = 2;
      this.tabRadios.Text = "[Radios]";
      this.tabRadios.UseVisualStyleBackColor = true;
      // 
      // gbAirplaneMode
      // 
      this.gbAirplaneMode.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      this.gbAirplaneMode.Controls.Add(this.pnAirplaneMode);
      this.gbAirplaneMode.Controls.Add(this.lbAirplaneMode);
      this.gbAirplaneMode.Location = new Point(15, 298);
      this.gbAirplaneMode.Name = "gbAirplaneMode";
      this.gbAirplaneMode.Size = new Size(341, 59);
      this.gbAirplaneMode.TabIndex = 64;
      this.gbAirplaneMode.TabStop = false;
      this.gbAirplaneMode.Text = "[Airplane Mode]";
      // 
      // pnAirplaneMode
      // 
      this.pnAirplaneMode.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
      this.pnAirplaneMode.BackColor = Color.Transparent;
      this.pnAirplaneMode.BackgroundImageLayout = ImageLayout.Zoom;
      this.pnAirplaneMode.Cursor = Cursors.Arrow;
      this.pnAirplaneMode.Location = new Point(11, 23);
      this.pnAirplaneMode.Name = "pnAirplaneMode";
      this.pnAirplaneMode.On = false;
      this.pnAirplaneMode.ScaleSize = 1F;
      this.pnAirplaneMode.Size = new Size(45, 22);
      this.pnAirplaneMode.TabIndex = 65;
      this.pnAirplaneMode.UseVisualStyleBackColor = false;
      this.pnAirplaneMode.Click += new System.EventHandler(this.pnAirplaneMode_Click);
      // 
      // lbAirplaneMode
      // 
      this.lbAirplaneMode.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      this.lbAirplaneMode.Location = new Point(62, 23);
      this.lbAirplaneMode.Name = "lbAirplaneMode";
      this.lbAirplaneMode.Size = new Size(273, 22);
      this.lbAirplaneMode.TabIndex = 66;
      this.lbAirplaneMode.Text = "[Airplane mode is off]";
      this.lbAirplaneMode.TextAlign = ContentAlignment.MiddleLeft;
      // 
      // gbDeviceProperties
      // 
      this.gbDeviceProperties.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      this.gbDeviceProperties.Controls.Add(this.tableLayoutPanel1);
      this.gbDeviceProperties.Controls.Add(this.btAdvancedOptions);
      this.gbDeviceProperties.Controls.Add(this.btSaveRadioProperties);
      this.gbDeviceProperties.Location = new Point(15, 87);
      this.gbDeviceProperties.Name = "gbDeviceProperties";
      this.gbDeviceProperties.Size = new Size(341, 205);
      this.gbDeviceProperties.TabIndex = 51;
      this.gbDeviceProperties.TabStop = false;
      this.gbDeviceProperties.Text = "[Host Radio Properties]";
      // 
      // tableLayoutPanel1
      // 
      this.tableLayoutPanel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      this.tableLayoutPanel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
      this.tableLayoutPanel1.ColumnCount = 2;
      this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
      this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
      this.tableLayoutPanel1.Controls.Add(this.lbDeviceStatusText, 1, 3);
      this.tableLayoutPanel1.Controls.Add(this.cbChannelOptions, 1, 2);
      this.tableLayoutPanel1.Controls.Add(this.lbCurrentChannelText, 1, 1);
      this.tableLayoutPanel1.Controls.Add(this.lbManufacturerText, 1, 0);
      this.tableLayoutPanel1.Controls.Add(this.lbDeviceStatusTitle, 0, 3);
      this.tableLayoutPanel1.Controls.Add(this.lbChannelReqTitle, 0, 2);
      this.tableLayoutPanel1.Controls.Add(this.lbCurrentChannelTitle, 0, 1);
      this.tableLayoutPanel1.Controls.Add(this.lbManufacturerTitle, 0, 0);
      this.tableLayoutPanel1.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
      this.tableLayoutPanel1.Location = new Point(11, 19);
      this.tableLayoutPanel1.Name = "tableLayoutPanel1";
      this.tableLayoutPanel1.RowCount = 4;
      this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
      this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
      this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
      this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
      this.tableLayoutPanel1.Size = new Size(324, 151);
      this.tableLayoutPanel1.TabIndex = 71;
      // 
      // lbDeviceStatusText
      // 
      this.lbDeviceStatusText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.lbDeviceStatusText.AutoSize = true;
      this.lbDeviceStatusText.Location = new Point(107, 82);
      this.lbDeviceStatusText.Margin = new Padding(3, 5, 3, 5);
      this.lbDeviceStatusText.Name = "lbDeviceStatusText";
      this.lbDeviceStatusText.Size = new Size(214, 13);
      this.lbDeviceStatusText.TabIndex = 55;
      this.lbDeviceStatusText.Text = "[The device is working properly.]";
      // 
      // cbChannelOptions
      // 
      this.cbChannelOptions.DropDownStyle = ComboBoxStyle.DropDownList;
      this.cbChannelOptions.FormattingEnabled = true;
      this.cbChannelOptions.Location = new Point(107, 51);
      this.cbChannelOptions.Margin = new Padding(3, 5, 3, 5);
      this.cbChannelOptions.Name = "cbChannelOptions";
      this.cbChannelOptions.Size = new Size(180, 21);
      this.cbChannelOptions.TabIndex = 57;
      this.cbChannelOptions.SelectedValueChanged += new System.EventHandler(this.cbChannelOptions_SelectedValueChanged);
      this.cbChannelOptions.DropDown += new System.EventHandler(this.cbChannelOptions_DropDown);
      // 
      // lbCurrentChannelText
      // 
      this.lbCurrentChannelText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.lbCurrentChannelText.AutoSize = true;
      this.lbCurrentChannelText.Location = new Point(107, 28);
      this.lbCurrentChannelText.Margin = new Padding(3, 5, 3, 5);
      this.lbCurrentChannelText.Name = "lbCurrentChannelText";
      this.lbCurrentChannelText.Size = new Size(214, 13);
      this.lbCurrentChannelText.TabIndex = 61;
      this.lbCurrentChannelText.Text = "[10]";
      // 
      // lbManufacturerText
      // 
      this.lbManufacturerText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.lbManufacturerText.AutoSize = true;
      this.lbManufacturerText.Location = new Point(107, 5);
      this.lbManufacturerText.Margin = new Padding(3, 5, 3, 5);
      this.lbManufacturerText.Name = "lbManufacturerText";
      this.lbManufacturerText.Size = new Size(214, 13);
      this.lbManufacturerText.TabIndex = 53;
      this.lbManufacturerText.Text = "[Valdano Wireless USB Host Adapter]";
      // 
      // lbDeviceStatusTitle
      // 
      this.lbDeviceStatusTitle.AutoSize = true;
      this.lbDeviceStatusTitle.Location = new Point(3, 82);
      this.lbDeviceStatusTitle.Margin = new Padding(3, 5, 3, 5);
      this.lbDeviceStatusTitle.Name = "lbDeviceStatusTitle";
      this.lbDeviceStatusTitle.Size = new Size(83, 13);
      this.lbDeviceStatusTitle.TabIndex = 54;
      this.lbDeviceStatusTitle.Text = "[Device Status:]";
      // 
      // lbChannelReqTitle
      // 
      this.lbChannelReqTitle.AutoSize = true;
      this.lbChannelReqTitle.Location = new Point(3, 54);
      this.lbChannelReqTitle.Margin = new Padding(3, 8, 3, 5);
      this.lbChannelReqTitle.Name = "lbChannelReqTitle";
      this.lbChannelReqTitle.Size = new Size(98, 13);
      this.lbChannelReqTitle.TabIndex = 56;
      this.lbChannelReqTitle.Text = "[Channel Request:]";
      // 
      // lbCurrentChannelTitle
      // 
      this.lbCurrentChannelTitle.AutoSize = true;
      this.lbCurrentChannelTitle.Location = new Point(3, 28);
      this.lbCurrentChannelTitle.Margin = new Padding(3, 5, 3, 5);
      this.lbCurrentChannelTitle.Name = "lbCurrentChannelTitle";
      this.lbCurrentChannelTitle.Size = new Size(92, 13);
      this.lbCurrentChannelTitle.TabIndex = 54;
      this.lbCurrentChannelTitle.Text = "[Current Channel:]";
      // 
      // lbManufacturerTitle
      // 
      this.lbManufacturerTitle.AutoSize = true;
      this.lbManufacturerTitle.Location = new Point(3, 5);
      this.lbManufacturerTitle.Margin = new Padding(3, 5, 3, 5);
      this.lbManufacturerTitle.Name = "lbManufacturerTitle";
      this.lbManufacturerTitle.Size = new Size(79, 13);
      this.lbManufacturerTitle.TabIndex = 52;
      this.lbManufacturerTitle.Text = "[Manufacturer:]";
      // 
      // btAdvancedOptions
      // 
      this.btAdvancedOptions.AlwaysOpenMenu = true;
      this.btAdvancedOptions.AutoSize = true;
      this.btAdvancedOptions.ContextMenuStrip = this.cmsHostAdapter;
      this.btAdvancedOptions.Location = new Point(11, 176);
      this.btAdvancedOptions.Name = "btAdvancedOptions";
      this.btAdvancedOptions.Size = new Size(138, 23);
      this.btAdvancedOptions.TabIndex = 68;
      this.btAdvancedOptions.Text = "[Advanced options..]";
      this.btAdvancedOptions.UseVisualStyleBackColor = true;
      // 
      // cmsHostAdapter
      // 
      this.cmsHostAdapter.Items.AddRange(new ToolStripItem[] {
            this.performanceMonitorToolStripMenuItem,
            this.firmwareDetailsToolStripMenuItem});
      this.cmsHostAdapter.Name = "cmsNotifyMenu";
      this.cmsHostAdapter.Size = new Size(206, 48);
      // 
      // performanceMonitorToolStripMenuItem
      // 
      this.performanceMonitorToolStripMenuItem.Name = "performanceMonitorToolStripMenuItem";
      this.performanceMonitorToolStripMenuItem.Size = new Size(205, 22);
      this.performanceMonitorToolStripMenuItem.Text = "[Performance monitor...]";
      this.performanceMonitorToolStripMenuItem.Click += new System.EventHandler(this.performanceMonitorToolStripMenuItem_Click);
      // 
      // firmwareDetailsToolStripMenuItem
      // 
      this.firmwareDetailsToolStripMenuItem.Name = "firmwareDetailsToolStripMenuItem";
      this.firmwareDetailsToolStripMenuItem.Size = new Size(205, 22);
      this.firmwareDetailsToolStripMenuItem.Text = "[Firmware details...]";
      this.firmwareDetailsToolStripMenuItem.Click += new System.EventHandler(this.firmwareDetailsToolStripMenuItem_Click);
      // 
      // btSaveRadioProperties
      // 
      this.btSaveRadioProperties.Location = new Point(211, 176);
      this.btSaveRadioProperties.Name = "btSaveRadioProperties";
      this.btSaveRadioProperties.Size = new Size(87, 23);
      this.btSaveRadioProperties.TabIndex = 63;
      this.btSaveRadioProperties.Text = "[Apply]";
      this.btSaveRadioProperties.UseVisualStyleBackColor = true;
      this.btSaveRadioProperties.Click += new System.EventHandler(this.btSaveRadioProperties_Click);
      // 
      // lvRadios
      // 
      this.lvRadios.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      this.lvRadios.Columns.AddRange(new ColumnHeader[] {
            this.chHardwareName,
            this.chHardwareType});
      this.lvRadios.FullRowSelect = true;
      this.lvRadios.HideSelection = false;
      this.lvRadios.Location = new Point(20, 11);
      this.lvRadios.MultiSelect = false;
      this.lvRadios.Name = "lvRadios";
      this.lvRadios.Size = new Size(336, 70);
      this.lvRadios.TabIndex = 50;
      this.lvRadios.UseCompatibleStateImageBehavior = false;
      this.lvRadios.View = View.Details;
      this.lvRadios.SelectedIndexChanged += new System.EventHandler(this.lvRadios_SelectedIndexChanged);
      this.lvRadios.KeyUp += new KeyEventHandler(this.lvRadios_KeyUp);
      // 
      // chHardwareName
      // 
      this.chHardwareName.Text = "[Name]";
      this.chHardwareName.Width = 197;
      // 
      // chHardwareType
      // 
      this.chHardwareType.Text = "[Type]";
      this.chHardwareType.Width = 84;
      // 
      // niMinimizeIcon
      // 
      this.niMinimizeIcon.ContextMenuStrip = this.cmsNotifyMenu;
      this.niMinimizeIcon.Text = "[WiCenter Jr.]";
      this.niMinimizeIcon.MouseDoubleClick += new MouseEventHandler(this.niMinimizeIcon_MouseDoubleClick);
      // 
      // cmsNotifyMenu
      // 
      this.cmsNotifyMenu.Items.AddRange(new ToolStripItem[] {
            this.airplaneModeSwitchToolStripMenuItem,
            this.toolStripSeparator4,
            this.toolStripMenuItem1,
            this.toolStripSeparator3,
            this.shutdownToolStripMenuItem});
      this.cmsNotifyMenu.Name = "cmsNotifyMenu";
      this.cmsNotifyMenu.Size = new Size(266, 82);
      this.cmsNotifyMenu.Opening += new System.ComponentModel.CancelEventHandler(this.cmsNotifyMenu_Opening);
      // 
      // airplaneModeSwitchToolStripMenuItem
      // 
      this.airplaneModeSwitchToolStripMenuItem.Name = "airplaneModeSwitchToolStripMenuItem";
      this.airplaneModeSwitchToolStripMenuItem.Size = new Size(265, 22);
      this.airplaneModeSwitchToolStripMenuItem.Text = "[Airplane mode disabled]";
      this.airplaneModeSwitchToolStripMenuItem.Click += new System.EventHandler(this.airplaneModeSwitchToolStripMenuItem_Click);
      // 
      // toolStripSeparator4
      // 
      this.toolStripSeparator4.Name = "toolStripSeparator4";
      this.toolStripSeparator4.Size = new Size(262, 6);
      // 
      // toolStripMenuItem1
      // 
      this.toolStripMenuItem1.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
      this.toolStripMenuItem1.Name = "toolStripMenuItem1";
      this.toolStripMenuItem1.Size = new Size(265, 22);
      this.toolStripMenuItem1.Text = "[Open Wireless Usb Manager]";
      this.toolStripMenuItem1.Click += new System.EventHandler(this.toolStripMenuItem1_Click_1);
      // 
      // toolStripSeparator3
      // 
      this.toolStripSeparator3.Name = "toolStripSeparator3";
      this.toolStripSeparator3.Size = new Size(262, 6);
      // 
      // shutdownToolStripMenuItem
      // 
      this.shutdownToolStripMenuItem.Name = "shutdownToolStripMenuItem";
      this.shutdownToolStripMenuItem.Size = new Size(265, 22);
      this.shutdownToolStripMenuItem.Text = "[Shutdown]";
      this.shutdownToolStripMenuItem.Click += new System.EventHandler(this.shutdownToolStripMenuItem_Click);
      // 
      // pnAlive
      // 
      this.pnAlive.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.pnAlive.BackColor = Color.Transparent;
      this.pnAlive.Location = new Point(0, 0);
      this.pnAlive.Name = "pnAlive";
      this.pnAlive.Size = new Size(393, 11);
      this.pnAlive.TabIndex = 11;
      this.pnAlive.Visible = false;
      // 
      // tmWirelessAssoc
      // 
      this.tmWirelessAssoc.Interval = 250;
      // 
      // MainForm
      // 
      this.AutoScaleDimensions = new SizeF(96F, 96F);
      this.AutoScaleMode = AutoScaleMode.Dpi;
      this.ClientSize = new Size(388, 425);
      this.Controls.Add(this.tabControl1);
      this.Controls.Add(this.pnAlive);
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.MinimumSize = new Size(396, 459);
      this.Name = "MainForm";
      this.Text = "[Wireless USB Devices]";
      this.tabControl1.ResumeLayout(false);
      this.tabDevices.ResumeLayout(false);
      this.pnDevices1.ResumeLayout(false);
      this.cmsDevice.ResumeLayout(false);
      this.gbNotificationArea.ResumeLayout(false);
      this.gbNotifications.ResumeLayout(false);
      this.gbFriendlyName.ResumeLayout(false);
      this.gbFriendlyName.PerformLayout();
      this.tabRadios.ResumeLayout(false);
      this.gbAirplaneMode.ResumeLayout(false);
      this.gbDeviceProperties.ResumeLayout(false);
      this.gbDeviceProperties.PerformLayout();
      this.tableLayoutPanel1.ResumeLayout(false);
      this.tableLayoutPanel1.PerformLayout();
      this.cmsHostAdapter.ResumeLayout(false);
      this.cmsNotifyMenu.ResumeLayout(false);
      this.ResumeLayout(false);
    }
  }
}
