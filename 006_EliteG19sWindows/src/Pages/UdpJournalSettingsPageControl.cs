/*
 * Settings-wizard page that shows the UDP journal options as a checkbox, an address combo box, a
 * port spinner and an auto-configure checkbox, and copies them between those controls and
 * EliteG19sOptions.UdpJournal. LoadFromOptions fills the controls from the options, and
 * ApplyToOptions writes them back, creating UdpJournal if it is null; neither reads the memories
 * dictionary. Both methods trace and swallow any exception, so a failure partway through keeps the
 * steps already done and skips the rest. The constructor must run InitializeComponent before the
 * exposed control properties return anything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EliteG19s.Memories;
using EliteG19s.Options;
using EliteG19s.Windows.Controls;
using EliteG19s.Windows.PageBinders;

namespace EliteG19s.Windows.Pages
{
    internal class UdpJournalSettingsPageControl : UserControl, ISettingsWizardPageBinder
    {
        private IContainer components;
        private Label lblUDPJournalPageTitle;
        private InfoControl infoUDPJournalHelp;
        private TableLayoutPanel tblUDPJournal;
        private EliteCheckBox chkAutoConfigureElite;
        private Label lblAutoConfigureElite;
        private ComboBox cmbUdpAddress;
        private Label lblUdpEnabled;
        private EliteCheckBox chkUdpEnabled;
        private Label lblUdpAddress;
        private Label lblUdpPort;
        private NumericUpDown numUdpPort;

        public UdpJournalSettingsPageControl()
        {
            InitializeComponent();
        }

        public InfoControl HelpControl => infoUDPJournalHelp;

        public EliteCheckBox UdpEnabledCheckBox => chkUdpEnabled;

        public NumericUpDown UdpPortControl => numUdpPort;

        public ComboBox UdpAddressComboBox => cmbUdpAddress;

        public EliteCheckBox AutoConfigureEliteCheckBox => chkAutoConfigureElite;

        public void LoadFromOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            try
            {
                UdpEnabledCheckBox.Checked = options.UdpJournal?.IsEnabled ?? false;
                // The port defaults to 31000 when there is no UdpJournal section. The spinner
                // accepts 0 to 65535, so a stored port outside that range makes the Value setter
                // throw, and the address and auto-configure steps below are then skipped.
                UdpPortControl.Value = Convert.ToDecimal(options.UdpJournal?.ListenPort ?? 31000);
                string udpAddress = options.UdpJournal?.ListenAddress ?? string.Empty;
                // A blank stored address leaves the combo box selection as it is.
                if (!string.IsNullOrWhiteSpace(udpAddress))
                {
                    // An address that is not one of the two preset items is appended first, so
                    // that it can be selected.
                    if (UdpAddressComboBox.Items.Contains(udpAddress))
                    {
                        UdpAddressComboBox.SelectedItem = udpAddress;
                    }
                    else
                    {
                        UdpAddressComboBox.Items.Add(udpAddress);
                        UdpAddressComboBox.SelectedItem = udpAddress;
                    }
                }
                // Unlike the enabled flag, which defaults to false, this flag defaults to true
                // when the section is missing.
                AutoConfigureEliteCheckBox.Checked = options.UdpJournal?.AutoConfigureElite ?? true;
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
        }

        public void ApplyToOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            try
            {
                options.UdpJournal ??= new UdpJournalOptions();
                options.UdpJournal.IsEnabled = UdpEnabledCheckBox.Checked;
                // The spinner's maximum is 65535, so the decimal always fits in an int.
                options.UdpJournal.ListenPort = Convert.ToInt32(UdpPortControl.Value);
                // A picked list item wins; otherwise the text typed into the combo box is stored,
                // and that text may be empty.
                if (UdpAddressComboBox.SelectedItem != null)
                {
                    options.UdpJournal.ListenAddress = UdpAddressComboBox.SelectedItem.ToString();
                }
                else
                {
                    options.UdpJournal.ListenAddress = UdpAddressComboBox.Text;
                }

                options.UdpJournal.AutoConfigureElite = AutoConfigureEliteCheckBox.Checked;
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            lblUDPJournalPageTitle = new Label();
            infoUDPJournalHelp = new InfoControl();
            tblUDPJournal = new TableLayoutPanel();
            chkAutoConfigureElite = new EliteCheckBox();
            lblAutoConfigureElite = new Label();
            cmbUdpAddress = new ComboBox();
            lblUdpEnabled = new Label();
            chkUdpEnabled = new EliteCheckBox();
            lblUdpAddress = new Label();
            lblUdpPort = new Label();
            numUdpPort = new NumericUpDown();
            tblUDPJournal.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)numUdpPort).BeginInit();
            SuspendLayout();
            // 
            // lblUDPJournalPageTitle
            // 
            lblUDPJournalPageTitle.AutoSize = true;
            lblUDPJournalPageTitle.Font = new Font("Microsoft Sans Serif", 14F, FontStyle.Bold, GraphicsUnit.Point);
            lblUDPJournalPageTitle.ForeColor = Color.FromArgb(255, 176, 0);
            lblUDPJournalPageTitle.Location = new Point(12, 12);
            lblUDPJournalPageTitle.Margin = new Padding(3, 0, 3, 8);
            lblUDPJournalPageTitle.Name = "lblUDPJournalPageTitle";
            lblUDPJournalPageTitle.Size = new Size(206, 24);
            lblUDPJournalPageTitle.TabIndex = 0;
            lblUDPJournalPageTitle.Text = "UDP Journal Settings";
            // 
            // infoUDPJournalHelp
            // 
            infoUDPJournalHelp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            infoUDPJournalHelp.BackColor = Color.Transparent;
            infoUDPJournalHelp.HelpUrl = "https://docs.example/EliteG19s-Manual.html#UDPJournal";
            infoUDPJournalHelp.Location = new Point(568, 12);
            infoUDPJournalHelp.Name = "infoUDPJournalHelp";
            infoUDPJournalHelp.Size = new Size(24, 24);
            infoUDPJournalHelp.TabIndex = 1;
            infoUDPJournalHelp.Text = "Configure the UDP Journal settings here. Enable or disable the UDP Journal, set the address and port to listen on, and choose whether to automatically configure Elite for UDP.";
            // 
            // tblUDPJournal
            // 
            tblUDPJournal.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            tblUDPJournal.ColumnCount = 2;
            tblUDPJournal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
            tblUDPJournal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            tblUDPJournal.Controls.Add(chkAutoConfigureElite, 1, 4);
            tblUDPJournal.Controls.Add(lblAutoConfigureElite, 0, 4);
            tblUDPJournal.Controls.Add(cmbUdpAddress, 1, 2);
            tblUDPJournal.Controls.Add(lblUdpEnabled, 0, 1);
            tblUDPJournal.Controls.Add(chkUdpEnabled, 1, 1);
            tblUDPJournal.Controls.Add(lblUdpAddress, 0, 2);
            tblUDPJournal.Controls.Add(lblUdpPort, 0, 3);
            tblUDPJournal.Controls.Add(numUdpPort, 1, 3);
            tblUDPJournal.Location = new Point(12, 48);
            tblUDPJournal.Name = "tblUDPJournal";
            tblUDPJournal.RowCount = 6;
            tblUDPJournal.RowStyles.Add(new RowStyle());
            tblUDPJournal.RowStyles.Add(new RowStyle());
            tblUDPJournal.RowStyles.Add(new RowStyle());
            tblUDPJournal.RowStyles.Add(new RowStyle());
            tblUDPJournal.RowStyles.Add(new RowStyle());
            tblUDPJournal.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tblUDPJournal.Size = new Size(570, 300);
            tblUDPJournal.TabIndex = 2;
            // 
            // chkAutoConfigureElite
            // 
            chkAutoConfigureElite.Anchor = AnchorStyles.Left;
            chkAutoConfigureElite.AutoSize = true;
            chkAutoConfigureElite.BackColor = Color.Transparent;
            chkAutoConfigureElite.Font = new Font("Microsoft Sans Serif", 12F);
            chkAutoConfigureElite.ForeColor = Color.FromArgb(255, 127, 0);
            chkAutoConfigureElite.Location = new Point(345, 116);
            chkAutoConfigureElite.Name = "chkAutoConfigureElite";
            chkAutoConfigureElite.Size = new Size(19, 19);
            chkAutoConfigureElite.TabIndex = 7;
            // 
            // lblAutoConfigureElite
            // 
            lblAutoConfigureElite.AutoSize = true;
            lblAutoConfigureElite.ForeColor = Color.FromArgb(255, 127, 0);
            lblAutoConfigureElite.Location = new Point(3, 116);
            lblAutoConfigureElite.Margin = new Padding(3, 8, 3, 8);
            lblAutoConfigureElite.Name = "lblAutoConfigureElite";
            lblAutoConfigureElite.Size = new Size(269, 20);
            lblAutoConfigureElite.TabIndex = 6;
            lblAutoConfigureElite.Text = "Automatically configure Elite for UDP";
            // 
            // cmbUdpAddress
            // 
            cmbUdpAddress.BackColor = Color.FromArgb(29, 16, 14);
            cmbUdpAddress.Dock = DockStyle.Fill;
            cmbUdpAddress.FlatStyle = FlatStyle.Flat;
            cmbUdpAddress.ForeColor = Color.FromArgb(255, 127, 0);
            cmbUdpAddress.FormattingEnabled = true;
            cmbUdpAddress.Items.AddRange(new object[] { "127.0.0.1", "255.255.255.255" });
            cmbUdpAddress.Location = new Point(345, 39);
            cmbUdpAddress.Name = "cmbUdpAddress";
            cmbUdpAddress.Size = new Size(222, 28);
            cmbUdpAddress.TabIndex = 3;
            // 
            // lblUdpEnabled
            // 
            lblUdpEnabled.AutoSize = true;
            lblUdpEnabled.ForeColor = Color.FromArgb(255, 127, 0);
            lblUdpEnabled.Location = new Point(3, 8);
            lblUdpEnabled.Margin = new Padding(3, 8, 3, 8);
            lblUdpEnabled.Name = "lblUdpEnabled";
            lblUdpEnabled.Size = new Size(68, 20);
            lblUdpEnabled.TabIndex = 0;
            lblUdpEnabled.Text = "Enabled";
            // 
            // chkUdpEnabled
            // 
            chkUdpEnabled.Anchor = AnchorStyles.Left;
            chkUdpEnabled.AutoSize = true;
            chkUdpEnabled.BackColor = Color.Transparent;
            chkUdpEnabled.Font = new Font("Microsoft Sans Serif", 12F);
            chkUdpEnabled.ForeColor = Color.FromArgb(255, 127, 0);
            chkUdpEnabled.Location = new Point(345, 8);
            chkUdpEnabled.Name = "chkUdpEnabled";
            chkUdpEnabled.Size = new Size(19, 19);
            chkUdpEnabled.TabIndex = 1;
            // 
            // lblUdpAddress
            // 
            lblUdpAddress.AutoSize = true;
            lblUdpAddress.ForeColor = Color.FromArgb(255, 127, 0);
            lblUdpAddress.Location = new Point(3, 44);
            lblUdpAddress.Margin = new Padding(3, 8, 3, 8);
            lblUdpAddress.Name = "lblUdpAddress";
            lblUdpAddress.Size = new Size(154, 20);
            lblUdpAddress.TabIndex = 2;
            lblUdpAddress.Text = "UDP Address to use";
            // 
            // lblUdpPort
            // 
            lblUdpPort.AutoSize = true;
            lblUdpPort.ForeColor = Color.FromArgb(255, 127, 0);
            lblUdpPort.Location = new Point(3, 80);
            lblUdpPort.Margin = new Padding(3, 8, 3, 8);
            lblUdpPort.Name = "lblUdpPort";
            lblUdpPort.Size = new Size(124, 20);
            lblUdpPort.TabIndex = 4;
            lblUdpPort.Text = "UDP Port to use";
            // 
            // numUdpPort
            // 
            numUdpPort.Anchor = AnchorStyles.Left;
            numUdpPort.BackColor = Color.FromArgb(29, 16, 14);
            numUdpPort.BorderStyle = BorderStyle.FixedSingle;
            numUdpPort.ForeColor = Color.FromArgb(255, 127, 0);
            numUdpPort.Location = new Point(345, 77);
            numUdpPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            numUdpPort.Name = "numUdpPort";
            numUdpPort.Size = new Size(120, 26);
            numUdpPort.TabIndex = 5;
            // 
            // UdpJournalSettingsPageControl
            // 
            AutoScaleDimensions = new SizeF(9F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.Transparent;
            Controls.Add(lblUDPJournalPageTitle);
            Controls.Add(infoUDPJournalHelp);
            Controls.Add(tblUDPJournal);
            Font = new Font("Microsoft Sans Serif", 12F);
            Name = "UdpJournalSettingsPageControl";
            Size = new Size(593, 381);
            tblUDPJournal.ResumeLayout(false);
            tblUDPJournal.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)numUdpPort).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
