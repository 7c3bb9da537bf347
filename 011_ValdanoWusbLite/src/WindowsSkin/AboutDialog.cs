/*
 * Shows an About dialog with the product version and a sortable three-column list (name, version,
 * CPU) of loaded assemblies, installed driver files and firmware entries, all gathered once while
 * the constructor runs. Version data comes from the registry, from assembly metadata and from file
 * version resources. Each reader catches and logs its own exceptions, so one failing source leaves
 * the rest of the list in place. While the dialog exists it is registered as an application-wide
 * message filter, and that filter shows the hidden Details link whenever Control is held. Clicking
 * the link writes a plain-text report to a temp file and opens it in Notepad. SimpleComparer
 * orders rows by the text of one column.
 */
using Valdano.Utility.Log;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Valdano.WusbLite.WindowsSkin
{
    public class AboutDialog : Form, IMessageFilter
    {
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Chains to the private constructor, so every control and list row already exists before
        /// the icon is set.
        /// </summary>
        public AboutDialog(System.Drawing.Icon icon)
            : this()
        {
            Icon = icon;
        }

        /// <summary>
        /// Seven file names, looked up under the system folder's drivers directory. Only those that
        /// exist become list rows.
        /// </summary>
        readonly string[] Drivers = new string[]{
                                            "ALURCU.sys",
                                            "ALURCP.sys",
                                            "ALCBAF.sys",
                                            "ALDWA.sys",
                                            "ALHWA.sys",
                                            "ALWHCI.sys",
                                            "DfuUWB.sys",
                                            };
        readonly string UninstallRegPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{224444F5-A49B-41C7-AF93-085508FDBE4C}";
        readonly string VersionPath = @"SOFTWARE\Valdano\BelvoNex";
        readonly string VersionKeyName = "SetupVersion";
        /// <summary>
        /// Two keys, each of which may hold a FirmwarePath value. Each key adds at most one row.
        /// </summary>
        readonly string[] FirmwareRegPaths = new string[]{
                                                             @"SYSTEM\CurrentControlSet\Services\al_dfu\Parameters\AL5300", 
                                                             @"SYSTEM\CurrentControlSet\Services\al_dfu\Parameters\AL6301", 
                                                         
                                                         };


        private AboutDialog()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // Must run after InitializeComponent, because it writes into the controls created
            // there and replaces their designer placeholder text.
            InitializeStrings();

            //We don't want multliple AboutDialogs so register Escape key = close
            DialogFormHelper.AddActiveDialog(this);

            //Cant really unilize the Windows Form message filter mechanism for this so go with the global mechanism
            Application.AddMessageFilter(this);
        }

        private void InitializeStrings()
        {
            // The title is a format string filled with the localized application name.
            this.Text = CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.Dialog_About_Title, new object[] { CompactWusbStrings.Application_Name });
            lbAppInfo.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Application_Name);
            lbCopyright.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_About_Copyright);

            //
            //ListView 1
            //
            columnHeader1.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_About_ListView_Collum_Name);
            columnHeader2.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_About_ListView_Collum_Version);
            columnHeader3.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Dialog_About_ListView_Collum_CPU);

            //
            //link label
            //
            linkLabel1.Text = CompactWusbStringsHelper.GetString(CompactWusbStrings.Tab_Devices_DeviceMenu_Details);
            // Hidden by default. PreFilterMessage makes it visible only while Control is held.
            linkLabel1.Visible = false;

            // Fills the whole list during construction, so the list is a snapshot and never
            // refreshes while the dialog is open.
            InitializeVersionInfo();
        }

        private void InitializeVersionInfo()
        {
            try
            {
                //Application version (normally this is the minimum version of all applications, including WusbHostLite)
                lbVersion.Text = GetApplicationVersion();

                //Add all referenced assemblies to the list
                foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Covers only the assemblies already loaded into the current AppDomain at this
                    // moment. An exception on any one assembly skips every assembly after it, but
                    // the driver and firmware rows below are still added.
                    System.Reflection.AssemblyName name = asm.GetName();
                    ListViewItem lvi = new ListViewItem(name.Name);
                    lvi.SubItems.Add(name.Version.ToString());
                    // ProcessorArchitecture is the enum name, for example MSIL or X86.
                    lvi.SubItems.Add(name.ProcessorArchitecture.ToString());

                    listView1.Items.Add(lvi);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            InitializeDriverVersionInfo();
            InitializeFirmwareVersionInfo();

            //sort it
            listView1.ListViewItemSorter = new SimpleComparer(0, true);
            // The initial order is by the name column, ascending.
            listView1.Sort();
        }

        private string GetApplicationVersion()
        {
            string retVal = string.Empty;
            RegistryKey rk = null;

            try
            {
                //try to read version from the registry, that should agree with our InnoScript installer
                rk = Registry.LocalMachine.OpenSubKey(VersionPath, RegistryKeyPermissionCheck.ReadSubTree);
                if (rk != null)
                {
                    retVal = rk.GetValue(VersionKeyName) as string;
                    rk.Close(); rk = null;
                }

                //not supporting a standalone service, so check the collective application version
                if (string.IsNullOrEmpty(retVal))
                {
                    System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                    System.Reflection.AssemblyName name = asm.GetName();
                    retVal = name.Version.ToString();
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            return retVal;
        }

        /// <summary>
        /// Each firmware row shows only the file name, with empty version and CPU cells. An
        /// exception stops every later key and also the host firmware rows.
        /// </summary>
        private void InitializeFirmwareVersionInfo()
        {
            string fwPath = string.Empty;
            RegistryKey rk = null;
            string[] seperators;
            string name = null;
            ListViewItem lvi = new ListViewItem();

            try
            {
                //info from registry
                foreach (string key in FirmwareRegPaths)
                {
                    fwPath = string.Empty;
                    rk = Registry.LocalMachine.OpenSubKey(key, RegistryKeyPermissionCheck.ReadSubTree);
                    if (rk != null)
                    {
                        fwPath = rk.GetValue("FirmwarePath") as string;
                        rk.Close(); rk = null;
                    }

                    //only have a filename, so all we need now is just the action
                    if (!string.IsNullOrEmpty(fwPath))
                    {
                        // Split always returns at least one element for a non-empty string, so the
                        // last element is the file name. For example "C:\fw\image.bin" gives
                        // "image.bin", and a trailing backslash gives an empty name.
                        seperators = fwPath.Split(new char[] { '\\' });
                        if (seperators != null && seperators.Length > 0)
                        {
                            name = seperators[(seperators.Length - 1)];
                            lvi = new ListViewItem(name);
                            lvi.SubItems.Add(string.Empty);
                            lvi.SubItems.Add(string.Empty);

                            listView1.Items.Add(lvi);
                        }
                    }

                }
                //host info
                if (Wireless.API.WiCenterAPI.ApplicationRegistered)
                {
                    // Reads host firmware only when the application is registered. It adds one row
                    // per adapter that is present, enabled and reports a non-empty version.
                    foreach (Wireless.API.Ultrawideband.WirelessUSB.WirelessUsbAdapterProtocol wap in Wireless.API.Ultrawideband.UltrawidebandAPI.Manager.AdapterProtocols.SafeList)
                    {
                        if (wap.IsPresent && wap.InitializationState == Wireless.Core.AdapterProtocolInitializationState.Enabled)
                        {
                            string version = wap.FirmwareVersion;
                            if (!string.IsNullOrEmpty(version))
                            {
                                lvi = new ListViewItem("Valdano Host Firmware");
                                lvi.SubItems.Add(version);
                                lvi.SubItems.Add(string.Empty);

                                listView1.Items.Add(lvi);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private void InitializeDriverVersionInfo()
        {
            string path = string.Empty;

            try
            {
                // The full path is the system folder, then \drivers\, then the file name. Missing
                // files are skipped silently.
                path = Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\drivers\";
                foreach (string fileName in Drivers)
                {
                    string filePath = path + fileName;
                    if (File.Exists(filePath))
                    {
                        FileInfo fi = new FileInfo(filePath);
                        FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(filePath);
                        if (fi != null && fvi != null)
                        {
                            ListViewItem lvi = new ListViewItem(fi.Name);
                            // ProductVersion is the string from the file's version resource, so it
                            // may differ from the numeric file version.
                            lvi.SubItems.Add(fvi.ProductVersion);
                            lvi.SubItems.Add(string.Empty);

                            listView1.Items.Add(lvi);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// One sort direction is shared by all columns. After an ascending sort on the name column,
        /// a first click on the version column sorts it descending.
        /// </summary>
        private void listView1_ColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e)
        {
            //Reverse the current sort direction for this column.
            if (listView1.Sorting == SortOrder.Ascending)
            {
                listView1.Sorting = SortOrder.Descending;
            }
            else
            {
                listView1.Sorting = SortOrder.Ascending;
            }

            // Set the ListViewItemSorter property to a new ListViewItemComparer
            // object. Setting this property immediately sorts the
            // ListView using the ListViewItemComparer object.
            listView1.ListViewItemSorter = new SimpleComparer(e.Column, listView1.Sorting == SortOrder.Ascending);
            listView1.Sort();
        }

        private void linkLabel1_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
        {
            WriteDriverDetails();
        }

        private void WriteDriverDetails()
        {
            string filePath = null;

            try
            {
                // GetTempFileName creates an empty file with a unique name. File.Create then opens
                // that same file for writing.
                filePath = Path.GetTempFileName();
                using (FileStream fs = File.Create(filePath))
                {
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        // The report order is fixed: the application version line, one line per
                        // driver, the two display-software versions, then the vendor line.
                        sw.WriteLine(string.Format(@"WusbLite: {0}", GetApplicationVersion()));
                        WriteDriverVersions(sw);
                        WriteDisplayLinkVersion(sw);
                        WriteVendorDetails(sw);
                        sw.Close();
                    }
                    fs.Close();
                }

                // Runs only after both streams are closed, so the editor sees the flushed content.
                Process.Start("notepad.exe", filePath);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private void WriteVendorDetails(StreamWriter sw)
        {
            // This key path is only read, never written.
            string path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\A566A49A9DF759C428E79E49176F9D86\InstallProperties";
            RegistryKey rk = null;
            string s = null;

            try
            {
                rk = Registry.LocalMachine.OpenSubKey(path, RegistryKeyPermissionCheck.ReadSubTree);
                if (rk != null)
                {
                    s = rk.GetValue("DisplayVersion") as string;
                    // The line is written only when the key opens. If the key opens but has no
                    // string value, the line ends after the colon.
                    sw.WriteLine(string.Format(@"{0}: {1}", "dynadock Utility_II", s));
                    rk.Close();
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private void WriteDisplayLinkVersion(StreamWriter sw)
        {
            string path = @"SOFTWARE\DisplayLink\Core";
            string path2 = @"SOFTWARE\DisplayLink\Products\DisplayLink Graphics";
            RegistryKey rk = null;
            RegistryKey rk2 = null;
            // This default stays only when the key cannot be opened. An existing key without a
            // string Version value gives null, which formats as an empty field.
            string s = "Not Installed";
            string s2 = "Not Installed";

            try
            {
                rk = Registry.LocalMachine.OpenSubKey(path, RegistryKeyPermissionCheck.ReadSubTree);
                rk2 = Registry.LocalMachine.OpenSubKey(path2, RegistryKeyPermissionCheck.ReadSubTree);
                if (rk != null)
                {
                    s = rk.GetValue("Version") as string;
                    rk.Close();
                }

                if (rk2 != null)
                {
                    s2 = rk2.GetValue("Version") as string;
                    rk2.Close();
                }

                sw.WriteLine(string.Format(@"DisplayLink Core    : {0}", s));
                sw.WriteLine(string.Format(@"DisplayLink Graphics: {0}", s2));
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private void WriteDriverVersions(StreamWriter sw)
        {
            string path = string.Empty;
            // The first seven names match the Drivers field. The rest appear only in the text
            // report, never in the list.
            string[] driverList = new string[]{
                                            "ALURCU.sys",
                                            "ALURCP.sys",
                                            "ALCBAF.sys",
                                            "ALDWA.sys",
                                            "ALHWA.sys",
                                            "ALWHCI.sys",
                                            "DfuUWB.sys",
                                            "ax88772.sys",
                                            "DisplayLinkUsbPort.sys",
                                            "DisplayLinkUsbPort64.sys",
                                            "cm106.sys",
                                            "cm10664.sys",
                                            };

            try
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\drivers\";
                foreach (string fileName in driverList)
                {
                    string filePath = path + fileName;
                    FileInfo fi = null;
                    FileVersionInfo fvi = null;

                    if (File.Exists(filePath))
                    {
                        fi = new FileInfo(filePath);
                        fvi = FileVersionInfo.GetVersionInfo(filePath);
                    }

                    // Both objects are set only when the file exists. Every name therefore
                    // produces exactly one line, either with its version or "Not found".
                    if (fi != null && fvi != null)
                    {
                        sw.WriteLine(string.Format(@"{0}: {1}", fi.Name, fvi.ProductVersion));
                    }
                    else
                    {
                        sw.WriteLine(string.Format(@"{0}: Not found", fileName));
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here stops the remaining driver lines, but the caller still writes
                // the later sections and opens the file.
                Logging.Add(ex);
            }
        }

        //For display link hotkey to show details button
        public bool PreFilterMessage(ref Message m)
        {
            // Reacts to every key down and key up that the application pumps through its message
            // loop, not only those aimed at this dialog.
            if (m.Msg == DialogFormHelper.WM_KEYDOWN ||
                m.Msg == DialogFormHelper.WM_KEYUP)
            {
                try
                {
                    // The Control flag comes from ModifierKeys, the current modifier state.
                    // Pressing or releasing Control therefore shows or hides the link.
                    KeyEventArgs e = new KeyEventArgs(((Keys)(int)m.WParam) | ModifierKeys);
                    linkLabel1.Visible = e.Control;
                }
                catch (Exception)
                {
                }
            }
            // Returning false never swallows a message, so normal keyboard handling continues
            // everywhere.
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            // If disposing equals true, dispose all managed
            // and unmanaged resources.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            // Balances the AddMessageFilter call in the constructor. Without it the application
            // would keep calling this form's filter, and keep the form referenced, after it is
            // disposed.
            Application.RemoveMessageFilter(this);
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lbCopyright = new System.Windows.Forms.Label();
            this.lbAppInfo = new System.Windows.Forms.Label();
            this.lbVersion = new System.Windows.Forms.Label();
            this.listView1 = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.panel1 = new System.Windows.Forms.Panel();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // lbCopyright
            // 
            this.lbCopyright.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lbCopyright.Location = new System.Drawing.Point(39, 21);
            this.lbCopyright.Name = "lbCopyright";
            this.lbCopyright.Size = new System.Drawing.Size(213, 30);
            this.lbCopyright.TabIndex = 4;
            this.lbCopyright.Text = "Valdano Copyright 2009";
            this.lbCopyright.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // lbAppInfo
            // 
            this.lbAppInfo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lbAppInfo.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbAppInfo.Location = new System.Drawing.Point(0, 0);
            this.lbAppInfo.Name = "lbAppInfo";
            this.lbAppInfo.Size = new System.Drawing.Size(289, 20);
            this.lbAppInfo.TabIndex = 3;
            this.lbAppInfo.Text = "Compact Wireless USB";
            this.lbAppInfo.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lbVersion
            // 
            this.lbVersion.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lbVersion.ForeColor = System.Drawing.SystemColors.GrayText;
            this.lbVersion.Location = new System.Drawing.Point(0, 52);
            this.lbVersion.Name = "lbVersion";
            this.lbVersion.Size = new System.Drawing.Size(290, 13);
            this.lbVersion.TabIndex = 6;
            this.lbVersion.Text = "v1.0.1.2";
            this.lbVersion.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // listView1
            // 
            this.listView1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3});
            this.listView1.Location = new System.Drawing.Point(0, 68);
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size(293, 173);
            this.listView1.TabIndex = 7;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            this.listView1.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.listView1_ColumnClick);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Name";
            this.columnHeader1.Width = 149;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Version";
            this.columnHeader2.Width = 68;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "CPU";
            this.columnHeader3.Width = 46;
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.BackColor = System.Drawing.Color.White;
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.linkLabel1);
            this.panel1.Controls.Add(this.lbAppInfo);
            this.panel1.Controls.Add(this.lbCopyright);
            this.panel1.Controls.Add(this.lbVersion);
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(293, 68);
            this.panel1.TabIndex = 8;
            // 
            // linkLabel1
            // 
            this.linkLabel1.AutoSize = true;
            this.linkLabel1.Location = new System.Drawing.Point(233, 51);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new System.Drawing.Size(39, 13);
            this.linkLabel1.TabIndex = 7;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "Details";
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // AboutDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(292, 241);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.listView1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "[Wireless Usb Manager About]";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Label lbCopyright;
        private System.Windows.Forms.Label lbAppInfo;
        private System.Windows.Forms.Label lbVersion;
        /// <summary>
        /// Has three columns. Every row added in this class carries exactly three cells, so
        /// SimpleComparer can index columns 0 to 2.
        /// </summary>
        private System.Windows.Forms.ListView listView1;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.LinkLabel linkLabel1;
        #endregion
    }

    /// <summary>
    /// Sorts values
    /// </summary>
    public class SimpleComparer : IComparer
    {
        /// <summary>
        /// The cell index that is compared. The default constructor leaves it at 0.
        /// </summary>
        private int _column;
        /// <summary>
        /// The default constructor leaves this false, so it sorts descending by the first column.
        /// </summary>
        private bool _ascending;

        /// <summary>
        /// Default ctor
        /// </summary>
        public SimpleComparer()
        {
        }

        /// <summary>
        /// Assign column to sort
        /// </summary>
        /// <param name="column"></param>
        public SimpleComparer(int column, bool ascending)
        {
            _column = column;
            _ascending = ascending;
        }
        /// <summary>
        /// Compare method
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public int Compare(object x, object y)
        {
            // Assumes both arguments are ListViewItem instances that have a cell at _column.
            int index = -1;

            ListViewItem lviX = x as ListViewItem;
            ListViewItem lviY = y as ListViewItem;

            if (_ascending)
            {
                // string.Compare is culture-sensitive. For example "ALCBAF.sys" sorts before
                // "ALDWA.sys", and empty cells sort first.
                index = string.Compare(lviX.SubItems[_column].Text, lviY.SubItems[_column].Text);
            }
            else
            {
                // Swapping the arguments reverses the order without negating the result.
                index = string.Compare(lviY.SubItems[_column].Text, lviX.SubItems[_column].Text);
            }

            return index;
        }
    }
}
