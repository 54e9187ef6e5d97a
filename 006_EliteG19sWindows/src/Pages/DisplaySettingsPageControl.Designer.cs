using System.Windows.Forms;
using EliteG19s.Windows.Controls;

namespace EliteG19s.Windows.Pages
{
    internal partial class DisplaySettingsPageControl
    {
        private System.ComponentModel.IContainer? components = null;
        private Label lblDisplayPageTitle;
        private InfoControl infoDisplayHelp;
        private TableLayoutPanel tblDisplay;
        private Label lblInitialScreen;
        private ComboBox cmbInitialScreen;
        private Label lblSaveWindowsOnExit;
        private EliteCheckBox chkSaveWindowsOnExit;
        private Label lblDisplayMessages;
        private ComboBox cmbDisplayMessages;
        private Label lblDisplayEveryFrame;
        private NumericUpDown numDisplayEveryFrame;
        private Label lblUseUniqueWindowTitle;
        private EliteCheckBox chkUseUniqueWindowTitle;
        private Label lblStartWithMenuOpen;
        private EliteCheckBox chkStartWithMenuOpen;
        private Label lblShowMediaControls;
        private EliteCheckBox chkShowMediaControls;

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
            this.lblDisplayPageTitle = new Label();
            this.infoDisplayHelp = new InfoControl();
            this.tblDisplay = new TableLayoutPanel();
            this.lblInitialScreen = new Label();
            this.cmbInitialScreen = new ComboBox();
            this.lblSaveWindowsOnExit = new Label();
            this.chkSaveWindowsOnExit = new EliteCheckBox();
            this.lblDisplayMessages = new Label();
            this.cmbDisplayMessages = new ComboBox();
            this.lblDisplayEveryFrame = new Label();
            this.numDisplayEveryFrame = new NumericUpDown();
            this.lblUseUniqueWindowTitle = new Label();
            this.chkUseUniqueWindowTitle = new EliteCheckBox();
            this.lblStartWithMenuOpen = new Label();
            this.chkStartWithMenuOpen = new EliteCheckBox();
            this.lblShowMediaControls = new Label();
            this.chkShowMediaControls = new EliteCheckBox();
            this.tblDisplay.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numDisplayEveryFrame)).BeginInit();
            this.SuspendLayout();
            // 
            // lblDisplayPageTitle
            // 
            this.lblDisplayPageTitle.AutoSize = true;
            this.lblDisplayPageTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.lblDisplayPageTitle.ForeColor = System.Drawing.Color.FromArgb(255, 176, 0);
            this.lblDisplayPageTitle.Location = new System.Drawing.Point(12, 12);
            this.lblDisplayPageTitle.Margin = new Padding(3, 0, 3, 8);
            this.lblDisplayPageTitle.Name = "lblDisplayPageTitle";
            this.lblDisplayPageTitle.Size = new System.Drawing.Size(157, 24);
            this.lblDisplayPageTitle.TabIndex = 0;
            this.lblDisplayPageTitle.Text = "Display Settings";
            // 
            // infoDisplayHelp
            // 
            this.infoDisplayHelp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.infoDisplayHelp.Location = new System.Drawing.Point(568, 12);
            this.infoDisplayHelp.Name = "infoDisplayHelp";
            this.infoDisplayHelp.Size = new System.Drawing.Size(24, 24);
            this.infoDisplayHelp.TabIndex = 1;
            this.infoDisplayHelp.Text = "Configure display settings, including initial screen, window behavior, and audio visualization options here.";
            // 
            // tblDisplay
            // 
            this.tblDisplay.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.tblDisplay.ColumnCount = 2;
            this.tblDisplay.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
            this.tblDisplay.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            this.tblDisplay.Controls.Add(this.lblInitialScreen, 0, 0);
            this.tblDisplay.Controls.Add(this.cmbInitialScreen, 1, 0);
            this.tblDisplay.Controls.Add(this.lblSaveWindowsOnExit, 0, 1);
            this.tblDisplay.Controls.Add(this.chkSaveWindowsOnExit, 1, 1);
            this.tblDisplay.Controls.Add(this.lblDisplayMessages, 0, 2);
            this.tblDisplay.Controls.Add(this.cmbDisplayMessages, 1, 2);
            this.tblDisplay.Controls.Add(this.lblDisplayEveryFrame, 0, 3);
            this.tblDisplay.Controls.Add(this.numDisplayEveryFrame, 1, 3);
            this.tblDisplay.Controls.Add(this.lblUseUniqueWindowTitle, 0, 4);
            this.tblDisplay.Controls.Add(this.chkUseUniqueWindowTitle, 1, 4);
            this.tblDisplay.Controls.Add(this.lblStartWithMenuOpen, 0, 5);
            this.tblDisplay.Controls.Add(this.chkStartWithMenuOpen, 1, 5);
            this.tblDisplay.Controls.Add(this.lblShowMediaControls, 0, 6);
            this.tblDisplay.Controls.Add(this.chkShowMediaControls, 1, 6);
            this.tblDisplay.Location = new System.Drawing.Point(12, 48);
            this.tblDisplay.Name = "tblDisplay";
            this.tblDisplay.RowCount = 9;
            this.tblDisplay.RowStyles.Add(new RowStyle());
            this.tblDisplay.RowStyles.Add(new RowStyle());
            this.tblDisplay.RowStyles.Add(new RowStyle());
            this.tblDisplay.RowStyles.Add(new RowStyle());
            this.tblDisplay.RowStyles.Add(new RowStyle());
            this.tblDisplay.RowStyles.Add(new RowStyle());
            this.tblDisplay.RowStyles.Add(new RowStyle());
            this.tblDisplay.RowStyles.Add(new RowStyle());
            this.tblDisplay.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tblDisplay.Size = new System.Drawing.Size(570, 300);
            this.tblDisplay.TabIndex = 2;

            // Row 0: Initial screen
            this.lblInitialScreen.AutoSize = true;
            this.lblInitialScreen.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblInitialScreen.Location = new System.Drawing.Point(3, 8);
            this.lblInitialScreen.Margin = new Padding(3, 8, 3, 8);
            this.lblInitialScreen.Name = "lblInitialScreen";
            this.lblInitialScreen.Size = new System.Drawing.Size(98, 20);
            this.lblInitialScreen.TabIndex = 0;
            this.lblInitialScreen.Text = "Initial screen";

            this.cmbInitialScreen.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.cmbInitialScreen.Dock = DockStyle.Fill;
            this.cmbInitialScreen.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbInitialScreen.FlatStyle = FlatStyle.Flat;
            this.cmbInitialScreen.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.cmbInitialScreen.FormattingEnabled = true;
            this.cmbInitialScreen.Items.AddRange(new object[] { "Status", "Orrery", "News", "AudioVisualization", "Camera" });
            this.cmbInitialScreen.Location = new System.Drawing.Point(345, 3);
            this.cmbInitialScreen.Name = "cmbInitialScreen";
            this.cmbInitialScreen.Size = new System.Drawing.Size(222, 28);
            this.cmbInitialScreen.TabIndex = 1;

            // Row 1: Save windows on exit
            this.lblSaveWindowsOnExit.AutoSize = true;
            this.lblSaveWindowsOnExit.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblSaveWindowsOnExit.Location = new System.Drawing.Point(3, 44);
            this.lblSaveWindowsOnExit.Margin = new Padding(3, 8, 3, 8);
            this.lblSaveWindowsOnExit.Name = "lblSaveWindowsOnExit";
            this.lblSaveWindowsOnExit.Size = new System.Drawing.Size(159, 20);
            this.lblSaveWindowsOnExit.TabIndex = 2;
            this.lblSaveWindowsOnExit.Text = "Save windows on exit";

            this.chkSaveWindowsOnExit.Anchor = AnchorStyles.Left;
            this.chkSaveWindowsOnExit.AutoSize = true;
            this.chkSaveWindowsOnExit.BackColor = System.Drawing.Color.Transparent;
            this.chkSaveWindowsOnExit.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkSaveWindowsOnExit.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkSaveWindowsOnExit.Location = new System.Drawing.Point(345, 44);
            this.chkSaveWindowsOnExit.Name = "chkSaveWindowsOnExit";
            this.chkSaveWindowsOnExit.Size = new System.Drawing.Size(19, 19);
            this.chkSaveWindowsOnExit.TabIndex = 3;

            // Row 2: Display messages
            this.lblDisplayMessages.AutoSize = true;
            this.lblDisplayMessages.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblDisplayMessages.Location = new System.Drawing.Point(3, 80);
            this.lblDisplayMessages.Margin = new Padding(3, 8, 3, 8);
            this.lblDisplayMessages.Name = "lblDisplayMessages";
            this.lblDisplayMessages.Size = new System.Drawing.Size(278, 20);
            this.lblDisplayMessages.TabIndex = 4;
            this.lblDisplayMessages.Text = "Which window to display messages on";

            this.cmbDisplayMessages.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.cmbDisplayMessages.Dock = DockStyle.Fill;
            this.cmbDisplayMessages.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbDisplayMessages.FlatStyle = FlatStyle.Flat;
            this.cmbDisplayMessages.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.cmbDisplayMessages.FormattingEnabled = true;
            this.cmbDisplayMessages.Items.AddRange(new object[] { "all", "primary", "secondary" });
            this.cmbDisplayMessages.Location = new System.Drawing.Point(345, 75);
            this.cmbDisplayMessages.Name = "cmbDisplayMessages";
            this.cmbDisplayMessages.Size = new System.Drawing.Size(222, 28);
            this.cmbDisplayMessages.TabIndex = 5;

            // Row 3: Update window every Nth frame
            this.lblDisplayEveryFrame.AutoSize = true;
            this.lblDisplayEveryFrame.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblDisplayEveryFrame.Location = new System.Drawing.Point(3, 116);
            this.lblDisplayEveryFrame.Margin = new Padding(3, 8, 3, 8);
            this.lblDisplayEveryFrame.Name = "lblDisplayEveryFrame";
            this.lblDisplayEveryFrame.Size = new System.Drawing.Size(233, 20);
            this.lblDisplayEveryFrame.TabIndex = 6;
            this.lblDisplayEveryFrame.Text = "Update window every Nth frame";

            this.numDisplayEveryFrame.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.numDisplayEveryFrame.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.numDisplayEveryFrame.BorderStyle = BorderStyle.FixedSingle;
            this.numDisplayEveryFrame.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.numDisplayEveryFrame.Location = new System.Drawing.Point(345, 113);
            this.numDisplayEveryFrame.Maximum = new decimal(new int[] { 1000, 0, 0, 0 });
            this.numDisplayEveryFrame.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numDisplayEveryFrame.Name = "numDisplayEveryFrame";
            this.numDisplayEveryFrame.Size = new System.Drawing.Size(222, 26);
            this.numDisplayEveryFrame.TabIndex = 7;
            this.numDisplayEveryFrame.Value = new decimal(new int[] { 1, 0, 0, 0 });

            // Row 4: Use unique window title
            this.lblUseUniqueWindowTitle.AutoSize = true;
            this.lblUseUniqueWindowTitle.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblUseUniqueWindowTitle.Location = new System.Drawing.Point(3, 152);
            this.lblUseUniqueWindowTitle.Margin = new Padding(3, 8, 3, 8);
            this.lblUseUniqueWindowTitle.Name = "lblUseUniqueWindowTitle";
            this.lblUseUniqueWindowTitle.Size = new System.Drawing.Size(175, 20);
            this.lblUseUniqueWindowTitle.TabIndex = 8;
            this.lblUseUniqueWindowTitle.Text = "Use unique window title";

            this.chkUseUniqueWindowTitle.Anchor = AnchorStyles.Left;
            this.chkUseUniqueWindowTitle.AutoSize = true;
            this.chkUseUniqueWindowTitle.BackColor = System.Drawing.Color.Transparent;
            this.chkUseUniqueWindowTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkUseUniqueWindowTitle.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkUseUniqueWindowTitle.Location = new System.Drawing.Point(345, 152);
            this.chkUseUniqueWindowTitle.Name = "chkUseUniqueWindowTitle";
            this.chkUseUniqueWindowTitle.Size = new System.Drawing.Size(19, 19);
            this.chkUseUniqueWindowTitle.TabIndex = 9;

            // Row 5: Start with menu open
            this.lblStartWithMenuOpen.AutoSize = true;
            this.lblStartWithMenuOpen.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblStartWithMenuOpen.Location = new System.Drawing.Point(3, 188);
            this.lblStartWithMenuOpen.Margin = new Padding(3, 8, 3, 8);
            this.lblStartWithMenuOpen.Name = "lblStartWithMenuOpen";
            this.lblStartWithMenuOpen.Size = new System.Drawing.Size(160, 20);
            this.lblStartWithMenuOpen.TabIndex = 10;
            this.lblStartWithMenuOpen.Text = "Start with menu open";

            this.chkStartWithMenuOpen.Anchor = AnchorStyles.Left;
            this.chkStartWithMenuOpen.AutoSize = true;
            this.chkStartWithMenuOpen.BackColor = System.Drawing.Color.Transparent;
            this.chkStartWithMenuOpen.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkStartWithMenuOpen.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkStartWithMenuOpen.Location = new System.Drawing.Point(345, 188);
            this.chkStartWithMenuOpen.Name = "chkStartWithMenuOpen";
            this.chkStartWithMenuOpen.Size = new System.Drawing.Size(19, 19);
            this.chkStartWithMenuOpen.TabIndex = 11;

            // Row 6: Show media controls
            this.lblShowMediaControls.AutoSize = true;
            this.lblShowMediaControls.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblShowMediaControls.Location = new System.Drawing.Point(3, 224);
            this.lblShowMediaControls.Margin = new Padding(3, 8, 3, 8);
            this.lblShowMediaControls.Name = "lblShowMediaControls";
            this.lblShowMediaControls.Size = new System.Drawing.Size(294, 20);
            this.lblShowMediaControls.TabIndex = 12;
            this.lblShowMediaControls.Text = "Show media controls on visualizations";

            this.chkShowMediaControls.Anchor = AnchorStyles.Left;
            this.chkShowMediaControls.AutoSize = true;
            this.chkShowMediaControls.BackColor = System.Drawing.Color.Transparent;
            this.chkShowMediaControls.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkShowMediaControls.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkShowMediaControls.Location = new System.Drawing.Point(345, 224);
            this.chkShowMediaControls.Name = "chkShowMediaControls";
            this.chkShowMediaControls.Size = new System.Drawing.Size(19, 19);
            this.chkShowMediaControls.TabIndex = 13;

            // 
            // DisplaySettingsPageControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.lblDisplayPageTitle);
            this.Controls.Add(this.infoDisplayHelp);
            this.Controls.Add(this.tblDisplay);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.Name = "DisplaySettingsPageControl";
            this.Size = new System.Drawing.Size(593, 381);
            this.tblDisplay.ResumeLayout(false);
            this.tblDisplay.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numDisplayEveryFrame)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
