/*
 * A Windows Forms window that backs up user records, and optionally fingerprint and faceprint
 * templates, from a networked clock into a folder, and restores them to a clock. Each of the two
 * action handlers first parses the address and port and connects through zkemkeeper on a worker
 * thread. It then checks IsTFTMachine(1) and hands the device to a TftClock, whose progress events
 * are echoed to the output box. A TemplateWriter or TemplateReader works on the folder in the
 * Location box. Both action buttons are disabled while a connection is attempted and re-enabled at
 * the end of each handler, and the last address and port typed are kept in application settings
 * across runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TemplateBackup
{
    public class MainForm : Form
    {
        private IContainer components;
        private Label label1;
        private TextBox LocationTextBox;
        private Button BrowseButton;
        private CheckBox FingerprintCheckBox;
        private CheckBox FaceprintCheckBox;
        private Label label2;
        private Label label3;
        private Button BackupButton;
        private Button RestoreButton;
        private Label label5;
        private TextBox IPAddressTextBox;
        private Label label6;
        private TextBox IPPortTextBox;
        private Label label4;
        private Label ConnectionLabel;
        private CheckBox ClearUsersCheckBox;
        private TextBox OutputTextBox;
        private Label label7;
        private Button ClearOutputButton;

        public MainForm()
        {
            // Must run before the handlers below are attached, because they read controls that
            // InitializeComponent creates.
            InitializeComponent();

            Load += MainForm_Load;
            FormClosing += MainForm_FormClosing;
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Stores the raw text without validation, so an invalid address or port is reloaded as
            // typed on the next start.
            Properties.Settings.Default.MostRecentIPAddress = IPAddressTextBox.Text;
            Properties.Settings.Default.MostRecentIPPort= IPPortTextBox.Text;
            Properties.Settings.Default.Save();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // The folder is reset to this path under the common application data folder on every
            // load and is not saved with the other settings.
            LocationTextBox.Text = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Contoso Clockworks\TemplateBackup");
            IPAddressTextBox.Text = Properties.Settings.Default.MostRecentIPAddress;
            IPPortTextBox.Text = Properties.Settings.Default.MostRecentIPPort;
            SetConnectStatus(false);
        }

        private async void BackupButton_Click(object sender, EventArgs e)
        {
            // Null both when the address or port text is rejected and when the connection fails,
            // so the log then shows "Connection failed." as well.
            var keeper = await GetConnectedKeeperAsync();

            if (keeper != null) {
                SetConnectStatus(true);

                // A device that fails this check is never read; the handler goes straight to
                // disconnecting.
                if (keeper.IsTFTMachine(1)) {
                    // Any exception from reading the clock or writing the files is reduced to its
                    // message, and the disconnect below still runs.
                    try {
                        var options   = GetBackupOptions();
                        var tftClock  = CreateTftClock(keeper);
                        var users     = await tftClock.ReadUsersAsync(options);

                        WriteLine("");
                        WriteLine("Read Users: " + users.Count);
                        if (options.BackupFingerprints)
                            WriteLine("Read Fingerprints: " + users.SelectMany(u => u.Fingerprints).Count());
                        if (options.BackupFaceprints)
                            WriteLine("Read Faceprints: "    + users.Count(u => u.Faceprint.HasData));
                        WriteLine("Saving information.");

                        // The writer is disposed before "Information saved." is logged.
                        using (var writer = TemplateWriter.CreateFileWriter(LocationTextBox.Text, options)) {
                            await writer.WriteAsync(users);
                        }
                        WriteLine("Information saved.");
                    }
                    catch (Exception exception) {
                        WriteLine(exception.Message);
                    }
                }
                else {
                    WriteLine("Only TFT clocks are supported.");
                }
                WriteLine("Disconnecting.");
                keeper.Disconnect();
                SetConnectStatus(false);

                WriteLine("Backup finished.");
            }
            else WriteLine("Connection failed.");

            // Runs on both the success and failure paths. Buttons left disabled by
            // GetConnectedKeeperAsync are only restored here.
            BackupButton.Enabled = true;
            RestoreButton.Enabled = true;
        }

        /// <summary>
        /// A fresh TftClock is built for each operation, so these log handlers are attached once
        /// per instance and do not pile up across clicks.
        /// </summary>
        TftClock CreateTftClock(zkemkeeper.IZKEM keeper)
        {
            var tftClock = new TftClock(keeper);

            tftClock.ReadingUsers      += (s, e) => { WriteLine("Reading users."); };
            tftClock.ReadingFingerprints += (s, e) => { WriteLine("Reading fingerprints."); };
            tftClock.ReadingFaceprints   += (s, e) => { WriteLine("Reading faceprints."); };
            tftClock.WritingUsers      += (s, e) => { WriteLine("Restoring users."); };
            tftClock.WritingFingerprints += (s, e) => { WriteLine("Restoring fingerprints."); };
            tftClock.WritingFaceprints   += (s, e) => { WriteLine("Restoring faceprints."); };
            tftClock.ClearingUsers     += (s, e) => { WriteLine("Clearing users."); };

            return tftClock;
        }

        /// <summary>
        /// When called off the control's thread, it re-enters itself synchronously on the UI thread
        /// through Invoke. There InvokeRequired is false, so the text is appended.
        /// </summary>
        private void Write(string text)
        {
            if (OutputTextBox.InvokeRequired) {
                WriteTextCallback call = Write;
                OutputTextBox.Invoke(call, text);
            }
            else {
                OutputTextBox.AppendText(text);
            }
        }

        private void WriteLine(string text)
        {
            Write(text + Environment.NewLine);
        }

        /// <summary>
        /// Connect_Net blocks, so the CZKEM object is created and connected on a task-pool thread
        /// to keep the UI responsive. A failed connect yields null rather than an exception.
        /// </summary>
        static async Task<zkemkeeper.CZKEM> ConnectAsync(IPAddress address, int port)
        {
            return await Task.Factory.StartNew(() => {
                var keeper = new zkemkeeper.CZKEM();
                if (keeper.Connect_Net(address.ToString(), port))
                    return keeper;
                else
                    return null;
            });
        }

        /// <summary>
        /// The same checkboxes drive both backup and restore; the clear-users box only reaches
        /// RestoreOptions.
        /// </summary>
        private BackupOptions GetBackupOptions()
        {
            return new BackupOptions {
                BackupFaceprints     = FaceprintCheckBox.Checked,
                BackupFingerprints   = FingerprintCheckBox.Checked
            };
        }

        private RestoreOptions GetRestoreOptions()
        {
            return new RestoreOptions {
                ClearUsers           = ClearUsersCheckBox.Checked,
                RestoreFingerprints  = FingerprintCheckBox.Checked,
                RestoreFaceprints    = FaceprintCheckBox.Checked
            };
        }

        /// <summary>
        /// Writes one log line for the first check that fails and returns false. Port is zeroed
        /// first because an out parameter must be assigned before the early return on a bad
        /// address.
        /// </summary>
        private bool TryGetAddressAndPort(out IPAddress address, out int port)
        {
            port = 0;

            if (!IPAddress.TryParse(IPAddressTextBox.Text, out address)) {
                WriteLine("Invalid IP address.");
                return false;
            }

            if (!int.TryParse(IPPortTextBox.Text, out port)) {
                WriteLine("Invalid IP port.");
                return false;
            }

            // int.TryParse accepts values such as -1 or 70000, so this bounds check against 0
            // through 65535 is still needed; "70000" parses but is rejected here.
            if ((port < IPEndPoint.MinPort) ||
                (port > IPEndPoint.MaxPort)) {
                WriteLine("IP port is out of range.");
                return false;
            }
            return true;
        }

        private void SetConnectStatus(bool isConnected)
        {
            if (isConnected) {
                ConnectionLabel.Text      = "Connected";
                ConnectionLabel.ForeColor = Color.Green;
            }
            else {
                ConnectionLabel.Text      = "Disconnected";
                ConnectionLabel.ForeColor = Color.Red;
            }
            // Forces an immediate repaint so the new status is visible before the handler
            // continues with the device work.
            ConnectionLabel.Refresh();
        }

        private void BrowseButton_Click(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog()) {
                // Opens at the current location. The text box changes only when the dialog returns
                // OK.
                dialog.SelectedPath     = LocationTextBox.Text;
                dialog.Description      = "Template Backup Storage Folder";
                dialog.RootFolder       = Environment.SpecialFolder.CommonApplicationData;
                dialog.ShowNewFolderButton = true;

                if (dialog.ShowDialog(this) == DialogResult.OK) {
                    LocationTextBox.Text = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Restore reads the whole saved set from the folder first, then writes it to the clock.
        /// The counts are logged only after the device write finishes.
        /// </summary>
        private async void RestoreButton_Click(object sender, EventArgs e)
        {
            var keeper = await GetConnectedKeeperAsync();

            if (keeper != null) {
                SetConnectStatus(true);

                if (keeper.IsTFTMachine(1)) {
                    try {
                        var options  = GetRestoreOptions();
                        var tftClock = CreateTftClock(keeper);
                        IList<User> users;

                        WriteLine("Restoring information.");
                        // The reader is disposed before any device write begins, so a failure
                        // while writing to the clock does not hold the files open.
                        using (var reader = TemplateReader.CreateFileReader(LocationTextBox.Text, options)) {
                            users = await reader.ReadAsync();
                        }

                        // Whether existing users are cleared first is left to TftClock, via
                        // options.ClearUsers.
                        await tftClock.WriteUsersAsync(users, options);

                        WriteLine("Restored Users: " + users.Count);
                        if (options.RestoreFingerprints)
                            WriteLine("Restored Fingerprints: " + users.SelectMany(u => u.Fingerprints).Count());
                        if (options.RestoreFaceprints)
                            WriteLine("Restored Faceprints: "    + users.Count(u => u.Faceprint.HasData));
                    }
                    catch (Exception exception) {
                        WriteLine(exception.Message);
                    }
                }
                else {
                    WriteLine("Only TFT clocks are supported.");
                }
                WriteLine("Disconnecting.");
                keeper.Disconnect();
                SetConnectStatus(false);

                WriteLine("Restoration finished.");
            }
            else WriteLine("Connection failed.");

            BackupButton.Enabled = true;
            RestoreButton.Enabled = true;
        }

        /// <summary>
        /// Returns null without touching the buttons when the input is rejected. Both action
        /// buttons are disabled only when a connection is actually attempted, which blocks a second
        /// click until the handler re-enables them.
        /// </summary>
        private async Task<zkemkeeper.IZKEM> GetConnectedKeeperAsync()
        {
            zkemkeeper.CZKEM keeper = null;

            if (TryGetAddressAndPort(out var address, out int port)) {
                BackupButton.Enabled = false;
                RestoreButton.Enabled = false;

                WriteLine("Connecting.");
                keeper = await ConnectAsync(address, port);
            }
            return keeper;
        }

        private void ClearOutputButton_Click(object sender, EventArgs e)
        {
            // Clears only the log display; settings and the connection state are untouched.
            OutputTextBox.Clear();
        }

        /// <summary>
        /// Matches Write's signature so Write can pass itself to Invoke.
        /// </summary>
        delegate void WriteTextCallback(string text);

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout runs inside SuspendLayout and ResumeLayout. The template options and the action
        /// buttons are anchored to the bottom and the output box to all four sides, so resizing
        /// above the 600 by 450 minimum grows only the log area.
        /// </summary>
        private void InitializeComponent()
        {
            label1               = new Label();
            LocationTextBox      = new TextBox();
            BrowseButton         = new Button();
            FingerprintCheckBox  = new CheckBox();
            FaceprintCheckBox    = new CheckBox();
            label2               = new Label();
            label3               = new Label();
            BackupButton         = new Button();
            RestoreButton        = new Button();
            label5               = new Label();
            IPAddressTextBox     = new TextBox();
            label6               = new Label();
            IPPortTextBox        = new TextBox();
            label4               = new Label();
            ConnectionLabel      = new Label();
            ClearUsersCheckBox   = new CheckBox();
            OutputTextBox        = new TextBox();
            label7               = new Label();
            ClearOutputButton    = new Button();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(22, 9);
            label1.Name = "label1";
            label1.Size = new Size(51, 13);
            label1.TabIndex = 0;
            label1.Text = "Location:";
            // 
            // LocationTextBox
            // 
            LocationTextBox.Anchor                 = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            LocationTextBox.Location               = new Point(76, 6);
            LocationTextBox.Name                   = "LocationTextBox";
            LocationTextBox.Size                   = new Size(462, 20);
            LocationTextBox.TabIndex               = 1;
            // 
            // BrowseButton
            // 
            BrowseButton.Anchor                    = AnchorStyles.Top | AnchorStyles.Right;
            BrowseButton.Location                  = new Point(544, 4);
            BrowseButton.Name                      = "BrowseButton";
            BrowseButton.Size                      = new Size(30, 23);
            BrowseButton.TabIndex                  = 2;
            BrowseButton.Text                      = "...";
            BrowseButton.UseVisualStyleBackColor   = true;
            BrowseButton.Click                    += BrowseButton_Click;
            // 
            // FingerprintCheckBox
            // 
            FingerprintCheckBox.Anchor              = AnchorStyles.Bottom | AnchorStyles.Left;
            FingerprintCheckBox.AutoSize            = true;
            FingerprintCheckBox.Location            = new Point(29, 270);
            FingerprintCheckBox.Name                = "FingerprintCheckBox";
            FingerprintCheckBox.Size                = new Size(80, 17);
            FingerprintCheckBox.TabIndex            = 3;
            FingerprintCheckBox.Text                = "Fingerprints";
            FingerprintCheckBox.UseVisualStyleBackColor = true;
            // 
            // FaceprintCheckBox
            // 
            FaceprintCheckBox.Anchor                = AnchorStyles.Bottom | AnchorStyles.Left;
            FaceprintCheckBox.AutoSize              = true;
            FaceprintCheckBox.Location              = new Point(29, 293);
            FaceprintCheckBox.Name                  = "FaceprintCheckBox";
            FaceprintCheckBox.Size                  = new Size(75, 17);
            FaceprintCheckBox.TabIndex              = 4;
            FaceprintCheckBox.Text                  = "Faceprints";
            FaceprintCheckBox.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            label2.Anchor                          = AnchorStyles.Bottom | AnchorStyles.Left;
            label2.AutoSize                        = true;
            label2.Font                            = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            label2.Location                        = new Point(12, 249);
            label2.Name                            = "label2";
            label2.Size                            = new Size(184, 13);
            label2.TabIndex                        = 5;
            label2.Text                            = "Templates to backup or restore";
            // 
            // label3
            // 
            label3.Anchor                          = AnchorStyles.Bottom | AnchorStyles.Left;
            label3.AutoSize                        = true;
            label3.Location                        = new Point(201, 249);
            label3.Name                            = "label3";
            label3.Size                            = new Size(134, 13);
            label3.TabIndex                        = 6;
            label3.Text                            = "(users are always included)";
            // 
            // BackupButton
            // 
            BackupButton.Anchor                    = AnchorStyles.Bottom | AnchorStyles.Left;
            BackupButton.Font                      = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            BackupButton.Location                  = new Point(12, 340);
            BackupButton.Name                      = "BackupButton";
            BackupButton.Size                      = new Size(268, 72);
            BackupButton.TabIndex                  = 7;
            BackupButton.Text                      = "Backup Templates";
            BackupButton.UseVisualStyleBackColor   = true;
            BackupButton.Click                    += BackupButton_Click;
            // 
            // RestoreButton
            // 
            RestoreButton.Anchor                   = AnchorStyles.Bottom | AnchorStyles.Left;
            RestoreButton.Font                     = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            RestoreButton.Location                 = new Point(288, 340);
            RestoreButton.Name                     = "RestoreButton";
            RestoreButton.Size                     = new Size(283, 72);
            RestoreButton.TabIndex                 = 8;
            RestoreButton.Text                     = "Restore Templates";
            RestoreButton.UseVisualStyleBackColor  = true;
            RestoreButton.Click                   += RestoreButton_Click;
            // 
            // label5
            // 
            label5.AutoSize                        = true;
            label5.Location                        = new Point(12, 42);
            label5.Name                            = "label5";
            label5.Size                            = new Size(61, 13);
            label5.TabIndex                        = 11;
            label5.Text                            = "IP Address:";
            // 
            // IPAddressTextBox
            // 
            IPAddressTextBox.Location              = new Point(76, 39);
            IPAddressTextBox.Name                  = "IPAddressTextBox";
            IPAddressTextBox.Size                  = new Size(100, 20);
            IPAddressTextBox.TabIndex              = 12;
            // 
            // label6
            // 
            label6.AutoSize                        = true;
            label6.Location                        = new Point(31, 68);
            label6.Name                            = "label6";
            label6.Size                            = new Size(42, 13);
            label6.TabIndex                        = 13;
            label6.Text                            = "IP Port:";
            // 
            // IPPortTextBox
            // 
            IPPortTextBox.Location                 = new Point(76, 65);
            IPPortTextBox.Name                     = "IPPortTextBox";
            IPPortTextBox.Size                     = new Size(45, 20);
            IPPortTextBox.TabIndex                 = 14;
            // 
            // label4
            // 
            label4.AutoSize                        = true;
            label4.Location                        = new Point(240, 39);
            label4.Name                            = "label4";
            label4.Size                            = new Size(40, 13);
            label4.TabIndex                        = 15;
            label4.Text                            = "Status:";
            // 
            // ConnectionLabel
            // 
            ConnectionLabel.AutoSize               = true;
            ConnectionLabel.Location               = new Point(285, 39);
            ConnectionLabel.MinimumSize            = new Size(100, 0);
            ConnectionLabel.Name                   = "ConnectionLabel";
            ConnectionLabel.Size                   = new Size(100, 13);
            ConnectionLabel.TabIndex               = 16;
            // 
            // ClearUsersCheckBox
            // 
            ClearUsersCheckBox.Anchor              = AnchorStyles.Bottom | AnchorStyles.Left;
            ClearUsersCheckBox.AutoSize            = true;
            ClearUsersCheckBox.Location            = new Point(29, 316);
            ClearUsersCheckBox.Name                = "ClearUsersCheckBox";
            ClearUsersCheckBox.Size                = new Size(150, 17);
            ClearUsersCheckBox.TabIndex            = 27;
            ClearUsersCheckBox.Text                = "Clear users when restoring";
            ClearUsersCheckBox.UseVisualStyleBackColor = true;
            // 
            // OutputTextBox
            // 
            OutputTextBox.Anchor                   = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            OutputTextBox.Location                 = new Point(15, 118);
            OutputTextBox.Multiline                = true;
            OutputTextBox.Name                     = "OutputTextBox";
            OutputTextBox.ReadOnly                 = true;
            OutputTextBox.ScrollBars               = ScrollBars.Vertical;
            OutputTextBox.Size                     = new Size(556, 118);
            OutputTextBox.TabIndex                 = 28;
            // 
            // label7
            // 
            label7.AutoSize                        = true;
            label7.Font                            = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            label7.Location                        = new Point(12, 102);
            label7.Name                            = "label7";
            label7.Size                            = new Size(45, 13);
            label7.TabIndex                        = 29;
            label7.Text                            = "Output";
            // 
            // ClearOutputButton
            // 
            ClearOutputButton.Anchor               = AnchorStyles.Bottom | AnchorStyles.Right;
            ClearOutputButton.Location             = new Point(496, 239);
            ClearOutputButton.Name                 = "ClearOutputButton";
            ClearOutputButton.Size                 = new Size(75, 23);
            ClearOutputButton.TabIndex             = 30;
            ClearOutputButton.Text                 = "Clear Output";
            ClearOutputButton.UseVisualStyleBackColor = true;
            ClearOutputButton.Click               += ClearOutputButton_Click;
            // 
            // MainForm
            // 
            AutoScaleDimensions                    = new SizeF(6F, 13F);
            AutoScaleMode                          = AutoScaleMode.Font;
            ClientSize                             = new Size(584, 421);
            Controls.Add(ClearOutputButton);
            Controls.Add(label7);
            Controls.Add(OutputTextBox);
            Controls.Add(ClearUsersCheckBox);
            Controls.Add(ConnectionLabel);
            Controls.Add(label4);
            Controls.Add(IPPortTextBox);
            Controls.Add(label6);
            Controls.Add(IPAddressTextBox);
            Controls.Add(label5);
            Controls.Add(RestoreButton);
            Controls.Add(BackupButton);
            Controls.Add(label3);
            Controls.Add(label2);
            Controls.Add(FaceprintCheckBox);
            Controls.Add(FingerprintCheckBox);
            Controls.Add(BrowseButton);
            Controls.Add(LocationTextBox);
            Controls.Add(label1);
            MinimumSize                            = new Size(600, 450);
            Name                                   = "MainForm";
            Text                                   = "Template Backup";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
