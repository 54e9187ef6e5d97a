using EliteG19s.Windows.Controls;
using System.ComponentModel;

namespace EliteG19s.Windows.Pages
{
    partial class GeneralSettingsPageControl
    {
        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.lblPageTitle = new System.Windows.Forms.Label();
            this.infoGeneralHelp = new EliteG19s.Windows.Controls.InfoControl();
            this.tblGeneral = new System.Windows.Forms.TableLayoutPanel();
            this.lblQuitOnExit = new System.Windows.Forms.Label();
            this.chkQuitOnExit = new EliteCheckBox();
            this.lblUseDiscordRichPresence = new System.Windows.Forms.Label();
            this.chkUseDiscordRichPresence = new EliteCheckBox();
            this.lblEnableLogging = new System.Windows.Forms.Label();
            this.chkEnableLogging = new EliteCheckBox();
            this.lblVerboseLogging = new System.Windows.Forms.Label();
            this.chkVerboseLogging = new EliteCheckBox();
            this.lblParticipateInBetas = new System.Windows.Forms.Label();
            this.chkParticipateInBetas = new EliteCheckBox();
            this.lblFocusOnGameStart = new System.Windows.Forms.Label();
            this.chkFocusOnGameStart = new EliteCheckBox();
            this.lblTemperatureUnit = new System.Windows.Forms.Label();
            this.cmbTemperatureUnit = new System.Windows.Forms.ComboBox();
            this.tblGeneral.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblPageTitle
            // 
            this.lblPageTitle.AutoSize = true;
            this.lblPageTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.lblPageTitle.ForeColor = System.Drawing.Color.FromArgb(255, 176, 0);
            this.lblPageTitle.Location = new System.Drawing.Point(12, 12);
            this.lblPageTitle.Margin = new System.Windows.Forms.Padding(3, 0, 3, 8);
            this.lblPageTitle.Name = "lblPageTitle";
            this.lblPageTitle.Size = new System.Drawing.Size(164, 24);
            this.lblPageTitle.TabIndex = 0;
            this.lblPageTitle.Text = "General Settings";
            // 
            // infoGeneralHelp
            // 
            this.infoGeneralHelp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.infoGeneralHelp.Location = new System.Drawing.Point(568, 12);
            this.infoGeneralHelp.Name = "infoGeneralHelp";
            this.infoGeneralHelp.Size = new System.Drawing.Size(24, 24);
            this.infoGeneralHelp.TabIndex = 1;
            this.infoGeneralHelp.Text = "Configure general application settings here, including logging, Discord Rich Presence, and temperature units.";
            // 
            // tblGeneral
            // 
            this.tblGeneral.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tblGeneral.ColumnCount = 2;
            this.tblGeneral.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 60F));
            this.tblGeneral.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 40F));
            this.tblGeneral.Controls.Add(this.lblQuitOnExit, 0, 0);
            this.tblGeneral.Controls.Add(this.chkQuitOnExit, 1, 0);
            this.tblGeneral.Controls.Add(this.lblUseDiscordRichPresence, 0, 1);
            this.tblGeneral.Controls.Add(this.chkUseDiscordRichPresence, 1, 1);
            this.tblGeneral.Controls.Add(this.lblEnableLogging, 0, 2);
            this.tblGeneral.Controls.Add(this.chkEnableLogging, 1, 2);
            this.tblGeneral.Controls.Add(this.lblVerboseLogging, 0, 3);
            this.tblGeneral.Controls.Add(this.chkVerboseLogging, 1, 3);
            this.tblGeneral.Controls.Add(this.lblParticipateInBetas, 0, 4);
            this.tblGeneral.Controls.Add(this.chkParticipateInBetas, 1, 4);
            this.tblGeneral.Controls.Add(this.lblFocusOnGameStart, 0, 5);
            this.tblGeneral.Controls.Add(this.chkFocusOnGameStart, 1, 5);
            this.tblGeneral.Controls.Add(this.lblTemperatureUnit, 0, 6);
            this.tblGeneral.Controls.Add(this.cmbTemperatureUnit, 1, 6);
            this.tblGeneral.Location = new System.Drawing.Point(12, 48);
            this.tblGeneral.Name = "tblGeneral";
            this.tblGeneral.RowCount = 8;
            this.tblGeneral.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblGeneral.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblGeneral.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblGeneral.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblGeneral.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblGeneral.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblGeneral.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblGeneral.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tblGeneral.Size = new System.Drawing.Size(570, 347);
            this.tblGeneral.TabIndex = 2;
            //
            // lblQuitOnExit
            //
            this.lblQuitOnExit.AutoSize = true;
            this.lblQuitOnExit.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblQuitOnExit.Location = new System.Drawing.Point(3, 8);
            this.lblQuitOnExit.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblQuitOnExit.Name = "lblQuitOnExit";
            this.lblQuitOnExit.Size = new System.Drawing.Size(182, 20);
            this.lblQuitOnExit.TabIndex = 0;
            this.lblQuitOnExit.Text = "Quit app when Elite exits";
            //
            // chkQuitOnExit
            //
            this.chkQuitOnExit.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkQuitOnExit.AutoSize = true;
            this.chkQuitOnExit.BackColor = System.Drawing.Color.Transparent;
            this.chkQuitOnExit.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkQuitOnExit.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkQuitOnExit.Location = new System.Drawing.Point(345, 8);
            this.chkQuitOnExit.Name = "chkQuitOnExit";
            this.chkQuitOnExit.Size = new System.Drawing.Size(19, 19);
            this.chkQuitOnExit.TabIndex = 1;
            //
            // lblUseDiscordRichPresence
            //
            this.lblUseDiscordRichPresence.AutoSize = true;
            this.lblUseDiscordRichPresence.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblUseDiscordRichPresence.Location = new System.Drawing.Point(3, 44);
            this.lblUseDiscordRichPresence.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblUseDiscordRichPresence.Name = "lblUseDiscordRichPresence";
            this.lblUseDiscordRichPresence.Size = new System.Drawing.Size(203, 20);
            this.lblUseDiscordRichPresence.TabIndex = 2;
            this.lblUseDiscordRichPresence.Text = "Use Discord Rich Presence";
            //
            // chkUseDiscordRichPresence
            //
            this.chkUseDiscordRichPresence.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkUseDiscordRichPresence.AutoSize = true;
            this.chkUseDiscordRichPresence.BackColor = System.Drawing.Color.Transparent;
            this.chkUseDiscordRichPresence.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkUseDiscordRichPresence.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkUseDiscordRichPresence.Location = new System.Drawing.Point(345, 44);
            this.chkUseDiscordRichPresence.Name = "chkUseDiscordRichPresence";
            this.chkUseDiscordRichPresence.Size = new System.Drawing.Size(19, 19);
            this.chkUseDiscordRichPresence.TabIndex = 3;
            //
            // lblEnableLogging
            //
            this.lblEnableLogging.AutoSize = true;
            this.lblEnableLogging.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblEnableLogging.Location = new System.Drawing.Point(3, 80);
            this.lblEnableLogging.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblEnableLogging.Name = "lblEnableLogging";
            this.lblEnableLogging.Size = new System.Drawing.Size(178, 20);
            this.lblEnableLogging.TabIndex = 4;
            this.lblEnableLogging.Text = "Enable logging to log.txt";
            //
            // chkEnableLogging
            //
            this.chkEnableLogging.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkEnableLogging.AutoSize = true;
            this.chkEnableLogging.BackColor = System.Drawing.Color.Transparent;
            this.chkEnableLogging.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkEnableLogging.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkEnableLogging.Location = new System.Drawing.Point(345, 80);
            this.chkEnableLogging.Name = "chkEnableLogging";
            this.chkEnableLogging.Size = new System.Drawing.Size(19, 19);
            this.chkEnableLogging.TabIndex = 5;
            //
            // lblVerboseLogging
            //
            this.lblVerboseLogging.AutoSize = true;
            this.lblVerboseLogging.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblVerboseLogging.Location = new System.Drawing.Point(3, 116);
            this.lblVerboseLogging.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblVerboseLogging.Name = "lblVerboseLogging";
            this.lblVerboseLogging.Size = new System.Drawing.Size(326, 20);
            this.lblVerboseLogging.TabIndex = 6;
            this.lblVerboseLogging.Text = "Enable more verbose logging (for debugging)";
            //
            // chkVerboseLogging
            //
            this.chkVerboseLogging.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkVerboseLogging.AutoSize = true;
            this.chkVerboseLogging.BackColor = System.Drawing.Color.Transparent;
            this.chkVerboseLogging.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkVerboseLogging.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkVerboseLogging.Location = new System.Drawing.Point(345, 116);
            this.chkVerboseLogging.Name = "chkVerboseLogging";
            this.chkVerboseLogging.Size = new System.Drawing.Size(19, 19);
            this.chkVerboseLogging.TabIndex = 7;
            //
            // lblParticipateInBetas
            //
            this.lblParticipateInBetas.AutoSize = true;
            this.lblParticipateInBetas.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblParticipateInBetas.Location = new System.Drawing.Point(3, 152);
            this.lblParticipateInBetas.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblParticipateInBetas.Name = "lblParticipateInBetas";
            this.lblParticipateInBetas.Size = new System.Drawing.Size(198, 20);
            this.lblParticipateInBetas.TabIndex = 8;
            this.lblParticipateInBetas.Text = "Participate in beta updates";
            //
            // chkParticipateInBetas
            //
            this.chkParticipateInBetas.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkParticipateInBetas.AutoSize = true;
            this.chkParticipateInBetas.BackColor = System.Drawing.Color.Transparent;
            this.chkParticipateInBetas.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkParticipateInBetas.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkParticipateInBetas.Location = new System.Drawing.Point(345, 152);
            this.chkParticipateInBetas.Name = "chkParticipateInBetas";
            this.chkParticipateInBetas.Size = new System.Drawing.Size(19, 19);
            this.chkParticipateInBetas.TabIndex = 9;
            //
            // lblFocusOnGameStart
            //
            this.lblFocusOnGameStart.AutoSize = true;
            this.lblFocusOnGameStart.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblFocusOnGameStart.Location = new System.Drawing.Point(3, 188);
            this.lblFocusOnGameStart.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblFocusOnGameStart.Name = "lblFocusOnGameStart";
            this.lblFocusOnGameStart.Size = new System.Drawing.Size(149, 20);
            this.lblFocusOnGameStart.TabIndex = 10;
            this.lblFocusOnGameStart.Text = "Focus Elite on Start";
            //
            // chkFocusOnGameStart
            //
            this.chkFocusOnGameStart.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkFocusOnGameStart.AutoSize = true;
            this.chkFocusOnGameStart.BackColor = System.Drawing.Color.Transparent;
            this.chkFocusOnGameStart.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkFocusOnGameStart.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkFocusOnGameStart.Location = new System.Drawing.Point(345, 188);
            this.chkFocusOnGameStart.Name = "chkFocusOnGameStart";
            this.chkFocusOnGameStart.Size = new System.Drawing.Size(19, 19);
            this.chkFocusOnGameStart.TabIndex = 11;
            //
            // lblTemperatureUnit
            //
            this.lblTemperatureUnit.AutoSize = true;
            this.lblTemperatureUnit.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblTemperatureUnit.Location = new System.Drawing.Point(3, 224);
            this.lblTemperatureUnit.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblTemperatureUnit.Name = "lblTemperatureUnit";
            this.lblTemperatureUnit.Size = new System.Drawing.Size(130, 20);
            this.lblTemperatureUnit.TabIndex = 12;
            this.lblTemperatureUnit.Text = "Temperature unit";
            //
            // cmbTemperatureUnit
            //
            this.cmbTemperatureUnit.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.cmbTemperatureUnit.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cmbTemperatureUnit.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbTemperatureUnit.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cmbTemperatureUnit.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.cmbTemperatureUnit.FormattingEnabled = true;
            this.cmbTemperatureUnit.Items.AddRange(new object[] { "Celsius", "Fahrenheit" });
            this.cmbTemperatureUnit.Location = new System.Drawing.Point(345, 219);
            this.cmbTemperatureUnit.Name = "cmbTemperatureUnit";
            this.cmbTemperatureUnit.Size = new System.Drawing.Size(222, 28);
            this.cmbTemperatureUnit.TabIndex = 13;
            // 
            // GeneralSettingsPageControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.lblPageTitle);
            this.Controls.Add(this.infoGeneralHelp);
            this.Controls.Add(this.tblGeneral);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.Name = "GeneralSettingsPageControl";
            this.Size = new System.Drawing.Size(593, 381);
            this.tblGeneral.ResumeLayout(false);
            this.tblGeneral.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label lblPageTitle;
        private InfoControl infoGeneralHelp;
        private System.Windows.Forms.TableLayoutPanel tblGeneral;
        private System.Windows.Forms.Label lblQuitOnExit;
        private EliteCheckBox chkQuitOnExit;
        private System.Windows.Forms.Label lblUseDiscordRichPresence;
        private EliteCheckBox chkUseDiscordRichPresence;
        private System.Windows.Forms.Label lblEnableLogging;
        private EliteCheckBox chkEnableLogging;
        private System.Windows.Forms.Label lblVerboseLogging;
        private EliteCheckBox chkVerboseLogging;
        private System.Windows.Forms.Label lblParticipateInBetas;
        private EliteCheckBox chkParticipateInBetas;
        private System.Windows.Forms.Label lblFocusOnGameStart;
        private EliteCheckBox chkFocusOnGameStart;
        private System.Windows.Forms.Label lblTemperatureUnit;
        private System.Windows.Forms.ComboBox cmbTemperatureUnit;
    }
}
