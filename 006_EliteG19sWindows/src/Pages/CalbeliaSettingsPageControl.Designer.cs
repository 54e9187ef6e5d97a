using System.Windows.Forms;

namespace EliteG19s.Windows.Pages
{
    internal partial class CalbeliaSettingsPageControl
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
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            lblCalbeliaPageTitle = new Label();
            infoCalbeliaHelp = new Controls.InfoControl();
            tblCalbelia = new TableLayoutPanel();
            cmbLogiSeparateWindow = new ComboBox();
            lblLogiSeparateWindow = new Label();
            lblCalbeliaPlayEffects = new Label();
            chkCalbeliaPlayEffects = new EliteCheckBox();
            lblCalbeliaUseDirectUSB = new Label();
            chkCalbeliaUseDirectUSB = new EliteCheckBox();
            lblCalbeliaAmbilight = new Label();
            chkCalbeliaAmbilight = new EliteCheckBox();
            tblCalbelia.SuspendLayout();
            SuspendLayout();

            // lblCalbeliaPageTitle
            lblCalbeliaPageTitle.AutoSize = true;
            lblCalbeliaPageTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            lblCalbeliaPageTitle.ForeColor = System.Drawing.Color.FromArgb(255, 176, 0);
            lblCalbeliaPageTitle.Location = new System.Drawing.Point(12, 12);
            lblCalbeliaPageTitle.Margin = new Padding(3, 0, 3, 8);
            lblCalbeliaPageTitle.Name = "lblCalbeliaPageTitle";
            lblCalbeliaPageTitle.Size = new System.Drawing.Size(170, 24);
            lblCalbeliaPageTitle.TabIndex = 0;
            lblCalbeliaPageTitle.Text = "Calbelia Settings";

            // infoCalbeliaHelp
            infoCalbeliaHelp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            infoCalbeliaHelp.Location = new System.Drawing.Point(568, 12);
            infoCalbeliaHelp.Name = "infoCalbeliaHelp";
            infoCalbeliaHelp.Size = new System.Drawing.Size(24, 24);
            infoCalbeliaHelp.TabIndex = 1;
            infoCalbeliaHelp.Text = "Configure Calbelia G19s settings here. You can choose to show a separate window, play keyboard effects, connect directly to the device, and use the app color as backlight.";

            // tblCalbelia
            tblCalbelia.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            tblCalbelia.ColumnCount = 2;
            tblCalbelia.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
            tblCalbelia.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            tblCalbelia.Controls.Add(cmbLogiSeparateWindow, 1, 0);
            tblCalbelia.Controls.Add(lblLogiSeparateWindow, 0, 0);
            tblCalbelia.Controls.Add(lblCalbeliaPlayEffects, 0, 1);
            tblCalbelia.Controls.Add(chkCalbeliaPlayEffects, 1, 1);
            tblCalbelia.Controls.Add(lblCalbeliaUseDirectUSB, 0, 2);
            tblCalbelia.Controls.Add(chkCalbeliaUseDirectUSB, 1, 2);
            tblCalbelia.Controls.Add(lblCalbeliaAmbilight, 0, 3);
            tblCalbelia.Controls.Add(chkCalbeliaAmbilight, 1, 3);
            tblCalbelia.Location = new System.Drawing.Point(12, 48);
            tblCalbelia.Name = "tblCalbelia";
            tblCalbelia.RowCount = 6;
            tblCalbelia.RowStyles.Add(new RowStyle());
            tblCalbelia.RowStyles.Add(new RowStyle());
            tblCalbelia.RowStyles.Add(new RowStyle());
            tblCalbelia.RowStyles.Add(new RowStyle());
            tblCalbelia.RowStyles.Add(new RowStyle());
            tblCalbelia.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tblCalbelia.Size = new System.Drawing.Size(570, 300);
            tblCalbelia.TabIndex = 0;

            // cmbLogiSeparateWindow
            cmbLogiSeparateWindow.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            cmbLogiSeparateWindow.Dock = DockStyle.Fill;
            cmbLogiSeparateWindow.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbLogiSeparateWindow.FlatStyle = FlatStyle.Flat;
            cmbLogiSeparateWindow.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            cmbLogiSeparateWindow.FormattingEnabled = true;
            cmbLogiSeparateWindow.Items.AddRange(new object[] { "Auto", "Always", "Never" });
            cmbLogiSeparateWindow.Location = new System.Drawing.Point(345, 3);
            cmbLogiSeparateWindow.Name = "cmbLogiSeparateWindow";
            cmbLogiSeparateWindow.Size = new System.Drawing.Size(222, 28);
            cmbLogiSeparateWindow.TabIndex = 1;

            // lblLogiSeparateWindow
            lblLogiSeparateWindow.AutoSize = true;
            lblLogiSeparateWindow.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            lblLogiSeparateWindow.Location = new System.Drawing.Point(3, 8);
            lblLogiSeparateWindow.Margin = new Padding(3, 8, 3, 8);
            lblLogiSeparateWindow.Name = "lblLogiSeparateWindow";
            lblLogiSeparateWindow.Size = new System.Drawing.Size(185, 20);
            lblLogiSeparateWindow.TabIndex = 0;
            lblLogiSeparateWindow.Text = "Show a separate window";

            // lblCalbeliaPlayEffects
            lblCalbeliaPlayEffects.AutoSize = true;
            lblCalbeliaPlayEffects.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            lblCalbeliaPlayEffects.Location = new System.Drawing.Point(3, 44);
            lblCalbeliaPlayEffects.Margin = new Padding(3, 8, 3, 8);
            lblCalbeliaPlayEffects.Name = "lblCalbeliaPlayEffects";
            lblCalbeliaPlayEffects.Size = new System.Drawing.Size(160, 20);
            lblCalbeliaPlayEffects.TabIndex = 2;
            lblCalbeliaPlayEffects.Text = "Play keyboard effects";

            // chkCalbeliaPlayEffects
            chkCalbeliaPlayEffects.Anchor = AnchorStyles.Left;
            chkCalbeliaPlayEffects.AutoSize = true;
            chkCalbeliaPlayEffects.BackColor = System.Drawing.Color.Transparent;
            chkCalbeliaPlayEffects.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            chkCalbeliaPlayEffects.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            chkCalbeliaPlayEffects.Location = new System.Drawing.Point(345, 44);
            chkCalbeliaPlayEffects.Name = "chkCalbeliaPlayEffects";
            chkCalbeliaPlayEffects.Size = new System.Drawing.Size(19, 19);
            chkCalbeliaPlayEffects.TabIndex = 3;

            // lblCalbeliaUseDirectUSB
            lblCalbeliaUseDirectUSB.AutoSize = true;
            lblCalbeliaUseDirectUSB.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            lblCalbeliaUseDirectUSB.Location = new System.Drawing.Point(3, 80);
            lblCalbeliaUseDirectUSB.Margin = new Padding(3, 8, 3, 8);
            lblCalbeliaUseDirectUSB.Name = "lblCalbeliaUseDirectUSB";
            lblCalbeliaUseDirectUSB.Size = new System.Drawing.Size(248, 20);
            lblCalbeliaUseDirectUSB.TabIndex = 4;
            lblCalbeliaUseDirectUSB.Text = "Connect directly to Calbelia G19s";

            // chkCalbeliaUseDirectUSB
            chkCalbeliaUseDirectUSB.Anchor = AnchorStyles.Left;
            chkCalbeliaUseDirectUSB.AutoSize = true;
            chkCalbeliaUseDirectUSB.BackColor = System.Drawing.Color.Transparent;
            chkCalbeliaUseDirectUSB.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            chkCalbeliaUseDirectUSB.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            chkCalbeliaUseDirectUSB.Location = new System.Drawing.Point(345, 80);
            chkCalbeliaUseDirectUSB.Name = "chkCalbeliaUseDirectUSB";
            chkCalbeliaUseDirectUSB.Size = new System.Drawing.Size(19, 19);
            chkCalbeliaUseDirectUSB.TabIndex = 5;

            // lblCalbeliaAmbilight
            lblCalbeliaAmbilight.AutoSize = true;
            lblCalbeliaAmbilight.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            lblCalbeliaAmbilight.Location = new System.Drawing.Point(3, 116);
            lblCalbeliaAmbilight.Margin = new Padding(3, 8, 3, 8);
            lblCalbeliaAmbilight.Name = "lblCalbeliaAmbilight";
            lblCalbeliaAmbilight.Size = new System.Drawing.Size(195, 20);
            lblCalbeliaAmbilight.TabIndex = 6;
            lblCalbeliaAmbilight.Text = "Use app color as backlight";

            // chkCalbeliaAmbilight
            chkCalbeliaAmbilight.Anchor = AnchorStyles.Left;
            chkCalbeliaAmbilight.AutoSize = true;
            chkCalbeliaAmbilight.BackColor = System.Drawing.Color.Transparent;
            chkCalbeliaAmbilight.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            chkCalbeliaAmbilight.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            chkCalbeliaAmbilight.Location = new System.Drawing.Point(345, 116);
            chkCalbeliaAmbilight.Name = "chkCalbeliaAmbilight";
            chkCalbeliaAmbilight.Size = new System.Drawing.Size(19, 19);
            chkCalbeliaAmbilight.TabIndex = 7;

            // CalbeliaSettingsPageControl
            this.BackColor = System.Drawing.Color.Transparent;
            AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(lblCalbeliaPageTitle);
            Controls.Add(infoCalbeliaHelp);
            Controls.Add(tblCalbelia);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.Name = "CalbeliaSettingsPageControl";
            this.Size = new System.Drawing.Size(593, 381);
            tblCalbelia.ResumeLayout(false);
            tblCalbelia.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
        private System.Windows.Forms.Label lblCalbeliaPageTitle;
        private Controls.InfoControl infoCalbeliaHelp;
        private System.Windows.Forms.TableLayoutPanel tblCalbelia;
        private System.Windows.Forms.ComboBox cmbLogiSeparateWindow;
        private System.Windows.Forms.Label lblLogiSeparateWindow;
        private System.Windows.Forms.Label lblCalbeliaPlayEffects;
        private EliteCheckBox chkCalbeliaPlayEffects;
        private System.Windows.Forms.Label lblCalbeliaUseDirectUSB;
        private EliteCheckBox chkCalbeliaUseDirectUSB;
        private System.Windows.Forms.Label lblCalbeliaAmbilight;
        private EliteCheckBox chkCalbeliaAmbilight;
    }
}
