namespace EliteG19s.Windows.Pages {
    internal partial class ShipAiSettingsPageControl {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblShipAIPageTitle;
        private EliteG19s.Windows.Controls.InfoControl infoShipAIHelp;
        private System.Windows.Forms.TableLayoutPanel tblShipAI;
        private System.Windows.Forms.Label lblShipAIEnabled;
        private EliteCheckBox chkShipAIEnabled;
        private System.Windows.Forms.Label lblShipAIVoice;
        private System.Windows.Forms.ComboBox cmbShipAIVoice;
        private System.Windows.Forms.Label lblShipAIRate;
        private System.Windows.Forms.NumericUpDown numShipAIRate;
        private System.Windows.Forms.Label lblShipAIPitch;
        private System.Windows.Forms.NumericUpDown numShipAIPitch;
        private System.Windows.Forms.Label lblProvideMarketInfo;
        private EliteCheckBox chkProvideMarketInfo;
        private System.Windows.Forms.Label lblProvideNavRouteAnalysis;
        private EliteCheckBox chkProvideNavRouteAnalysis;

        protected override void Dispose(bool disposing) {
            if(disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.lblShipAIPageTitle = new System.Windows.Forms.Label();
            this.infoShipAIHelp = new EliteG19s.Windows.Controls.InfoControl();
            this.tblShipAI = new System.Windows.Forms.TableLayoutPanel();
            this.lblShipAIEnabled = new System.Windows.Forms.Label();
            this.chkShipAIEnabled = new EliteCheckBox();
            this.lblShipAIVoice = new System.Windows.Forms.Label();
            this.cmbShipAIVoice = new System.Windows.Forms.ComboBox();
            this.lblShipAIRate = new System.Windows.Forms.Label();
            this.numShipAIRate = new System.Windows.Forms.NumericUpDown();
            this.lblShipAIPitch = new System.Windows.Forms.Label();
            this.numShipAIPitch = new System.Windows.Forms.NumericUpDown();
            this.lblProvideMarketInfo = new System.Windows.Forms.Label();
            this.chkProvideMarketInfo = new EliteCheckBox();
            this.lblProvideNavRouteAnalysis = new System.Windows.Forms.Label();
            this.chkProvideNavRouteAnalysis = new EliteCheckBox();
            this.tblShipAI.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numShipAIRate)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numShipAIPitch)).BeginInit();
            this.SuspendLayout();
            //
            // lblShipAIPageTitle
            //
            this.lblShipAIPageTitle.AutoSize = true;
            this.lblShipAIPageTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.lblShipAIPageTitle.ForeColor = System.Drawing.Color.FromArgb(255, 176, 0);
            this.lblShipAIPageTitle.Location = new System.Drawing.Point(12, 12);
            this.lblShipAIPageTitle.Margin = new System.Windows.Forms.Padding(3, 0, 3, 4);
            this.lblShipAIPageTitle.Name = "lblShipAIPageTitle";
            this.lblShipAIPageTitle.Size = new System.Drawing.Size(157, 24);
            this.lblShipAIPageTitle.TabIndex = 0;
            this.lblShipAIPageTitle.Text = "Ship AI Settings";
            //
            // infoShipAIHelp
            //
            this.infoShipAIHelp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.infoShipAIHelp.BackColor = System.Drawing.Color.Transparent;
            this.infoShipAIHelp.Location = new System.Drawing.Point(568, 12);
            this.infoShipAIHelp.Name = "infoShipAIHelp";
            this.infoShipAIHelp.Size = new System.Drawing.Size(24, 24);
            this.infoShipAIHelp.TabIndex = 1;
            this.infoShipAIHelp.Text = "Manage ship AI settings here. Enable or disable the ship AI, select a voice, and adjust speech rate and pitch. You can also choose whether to provide market info and navigation route advice.";
            //
            // tblShipAI
            //
            this.tblShipAI.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.tblShipAI.ColumnCount = 2;
            this.tblShipAI.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 60F));
            this.tblShipAI.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 40F));
            this.tblShipAI.Controls.Add(this.lblShipAIEnabled, 0, 0);
            this.tblShipAI.Controls.Add(this.chkShipAIEnabled, 1, 0);
            this.tblShipAI.Controls.Add(this.lblShipAIVoice, 0, 1);
            this.tblShipAI.Controls.Add(this.cmbShipAIVoice, 1, 1);
            this.tblShipAI.Controls.Add(this.lblShipAIRate, 0, 2);
            this.tblShipAI.Controls.Add(this.numShipAIRate, 1, 2);
            this.tblShipAI.Controls.Add(this.lblShipAIPitch, 0, 3);
            this.tblShipAI.Controls.Add(this.numShipAIPitch, 1, 3);
            this.tblShipAI.Controls.Add(this.lblProvideMarketInfo, 0, 4);
            this.tblShipAI.Controls.Add(this.chkProvideMarketInfo, 1, 4);
            this.tblShipAI.Controls.Add(this.lblProvideNavRouteAnalysis, 0, 5);
            this.tblShipAI.Controls.Add(this.chkProvideNavRouteAnalysis, 1, 5);
            this.tblShipAI.Location = new System.Drawing.Point(12, 48);
            this.tblShipAI.Name = "tblShipAI";
            this.tblShipAI.RowCount = 9;
            this.tblShipAI.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblShipAI.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblShipAI.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblShipAI.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblShipAI.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblShipAI.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblShipAI.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblShipAI.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblShipAI.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tblShipAI.Size = new System.Drawing.Size(570, 260);
            this.tblShipAI.TabIndex = 2;
            //
            // lblShipAIEnabled
            //
            this.lblShipAIEnabled.AutoSize = true;
            this.lblShipAIEnabled.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblShipAIEnabled.Location = new System.Drawing.Point(3, 8);
            this.lblShipAIEnabled.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblShipAIEnabled.Name = "lblShipAIEnabled";
            this.lblShipAIEnabled.Size = new System.Drawing.Size(68, 20);
            this.lblShipAIEnabled.TabIndex = 0;
            this.lblShipAIEnabled.Text = "Enabled";
            //
            // chkShipAIEnabled
            //
            this.chkShipAIEnabled.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkShipAIEnabled.AutoSize = true;
            this.chkShipAIEnabled.BackColor = System.Drawing.Color.Transparent;
            this.chkShipAIEnabled.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkShipAIEnabled.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkShipAIEnabled.Location = new System.Drawing.Point(345, 8);
            this.chkShipAIEnabled.Name = "chkShipAIEnabled";
            this.chkShipAIEnabled.Size = new System.Drawing.Size(19, 19);
            this.chkShipAIEnabled.TabIndex = 1;
            //
            // lblShipAIVoice
            //
            this.lblShipAIVoice.AutoSize = true;
            this.lblShipAIVoice.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblShipAIVoice.Location = new System.Drawing.Point(3, 44);
            this.lblShipAIVoice.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblShipAIVoice.Name = "lblShipAIVoice";
            this.lblShipAIVoice.Size = new System.Drawing.Size(49, 20);
            this.lblShipAIVoice.TabIndex = 2;
            this.lblShipAIVoice.Text = "Voice";
            //
            // cmbShipAIVoice
            //
            this.cmbShipAIVoice.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.cmbShipAIVoice.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cmbShipAIVoice.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbShipAIVoice.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cmbShipAIVoice.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.cmbShipAIVoice.FormattingEnabled = true;
            this.cmbShipAIVoice.Location = new System.Drawing.Point(345, 39);
            this.cmbShipAIVoice.Name = "cmbShipAIVoice";
            this.cmbShipAIVoice.Size = new System.Drawing.Size(222, 28);
            this.cmbShipAIVoice.TabIndex = 3;
            //
            // lblShipAIRate
            //
            this.lblShipAIRate.AutoSize = true;
            this.lblShipAIRate.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblShipAIRate.Location = new System.Drawing.Point(3, 80);
            this.lblShipAIRate.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblShipAIRate.Name = "lblShipAIRate";
            this.lblShipAIRate.Size = new System.Drawing.Size(44, 20);
            this.lblShipAIRate.TabIndex = 4;
            this.lblShipAIRate.Text = "Rate";
            //
            // numShipAIRate
            //
            this.numShipAIRate.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.numShipAIRate.DecimalPlaces = 2;
            this.numShipAIRate.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.numShipAIRate.Increment = new decimal(new int[] { 1, 0, 0, 131072 });
            this.numShipAIRate.Location = new System.Drawing.Point(345, 75);
            this.numShipAIRate.Maximum = new decimal(new int[] { 2, 0, 0, 0 });
            this.numShipAIRate.Minimum = new decimal(new int[] { 2, 0, 0, -2147483648 });
            this.numShipAIRate.Name = "numShipAIRate";
            this.numShipAIRate.Size = new System.Drawing.Size(120, 26);
            this.numShipAIRate.TabIndex = 5;
            //
            // lblShipAIPitch
            //
            this.lblShipAIPitch.AutoSize = true;
            this.lblShipAIPitch.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblShipAIPitch.Location = new System.Drawing.Point(3, 116);
            this.lblShipAIPitch.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblShipAIPitch.Name = "lblShipAIPitch";
            this.lblShipAIPitch.Size = new System.Drawing.Size(44, 20);
            this.lblShipAIPitch.TabIndex = 6;
            this.lblShipAIPitch.Text = "Pitch";
            //
            // numShipAIPitch
            //
            this.numShipAIPitch.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.numShipAIPitch.DecimalPlaces = 2;
            this.numShipAIPitch.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.numShipAIPitch.Increment = new decimal(new int[] { 1, 0, 0, 131072 });
            this.numShipAIPitch.Location = new System.Drawing.Point(345, 111);
            this.numShipAIPitch.Maximum = new decimal(new int[] { 2, 0, 0, 0 });
            this.numShipAIPitch.Minimum = new decimal(new int[] { 2, 0, 0, -2147483648 });
            this.numShipAIPitch.Name = "numShipAIPitch";
            this.numShipAIPitch.Size = new System.Drawing.Size(120, 26);
            this.numShipAIPitch.TabIndex = 7;
            //
            // lblProvideMarketInfo
            //
            this.lblProvideMarketInfo.AutoSize = true;
            this.lblProvideMarketInfo.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblProvideMarketInfo.Location = new System.Drawing.Point(3, 152);
            this.lblProvideMarketInfo.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblProvideMarketInfo.Name = "lblProvideMarketInfo";
            this.lblProvideMarketInfo.Size = new System.Drawing.Size(144, 20);
            this.lblProvideMarketInfo.TabIndex = 8;
            this.lblProvideMarketInfo.Text = "Provide market info";
            //
            // chkProvideMarketInfo
            //
            this.chkProvideMarketInfo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkProvideMarketInfo.AutoSize = true;
            this.chkProvideMarketInfo.BackColor = System.Drawing.Color.Transparent;
            this.chkProvideMarketInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkProvideMarketInfo.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkProvideMarketInfo.Location = new System.Drawing.Point(345, 152);
            this.chkProvideMarketInfo.Name = "chkProvideMarketInfo";
            this.chkProvideMarketInfo.Size = new System.Drawing.Size(19, 19);
            this.chkProvideMarketInfo.TabIndex = 9;
            //
            // lblProvideNavRouteAnalysis
            //
            this.lblProvideNavRouteAnalysis.AutoSize = true;
            this.lblProvideNavRouteAnalysis.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblProvideNavRouteAnalysis.Location = new System.Drawing.Point(3, 188);
            this.lblProvideNavRouteAnalysis.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblProvideNavRouteAnalysis.Name = "lblProvideNavRouteAnalysis";
            this.lblProvideNavRouteAnalysis.Size = new System.Drawing.Size(181, 20);
            this.lblProvideNavRouteAnalysis.TabIndex = 9;
            this.lblProvideNavRouteAnalysis.Text = "Provide route fuel advice";
            //
            // chkProvideNavRouteAnalysis
            //
            this.chkProvideNavRouteAnalysis.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkProvideNavRouteAnalysis.AutoSize = true;
            this.chkProvideNavRouteAnalysis.BackColor = System.Drawing.Color.Transparent;
            this.chkProvideNavRouteAnalysis.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkProvideNavRouteAnalysis.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkProvideNavRouteAnalysis.Location = new System.Drawing.Point(345, 188);
            this.chkProvideNavRouteAnalysis.Name = "chkProvideNavRouteAnalysis";
            this.chkProvideNavRouteAnalysis.Size = new System.Drawing.Size(19, 19);
            this.chkProvideNavRouteAnalysis.TabIndex = 10;
            //
            // ShipAiSettingsPageControl
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.lblShipAIPageTitle);
            this.Controls.Add(this.infoShipAIHelp);
            this.Controls.Add(this.tblShipAI);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.Name = "ShipAiSettingsPageControl";
            this.Size = new System.Drawing.Size(593, 381);
            this.tblShipAI.ResumeLayout(false);
            this.tblShipAI.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numShipAIRate)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numShipAIPitch)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
