using EliteG19s.Memories;
using EliteG19s.Windows.Controls;

namespace EliteG19s.Windows.Pages
{
    partial class ApiKeysSettingsPageControl
    {
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.infoApiKeysHelp = new InfoControl();
            this.lstCommanderApiKeys = new ReorderableListControl<CommanderApiListItem, Memory>();
            this.lblAPIKeysPageTitle = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // infoApiKeysHelp
            // 
            this.infoApiKeysHelp.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.infoApiKeysHelp.BackColor = System.Drawing.Color.Transparent;
            this.infoApiKeysHelp.Location = new System.Drawing.Point(568, 12);
            this.infoApiKeysHelp.Name = "infoApiKeysHelp";
            this.infoApiKeysHelp.Size = new System.Drawing.Size(24, 24);
            this.infoApiKeysHelp.TabIndex = 1;
            this.infoApiKeysHelp.Text = "Enter optional API keys here for services that require authentication. Leave keys blank for services you do not use.";
            // 
            // lstCommanderApiKeys
            //
            this.lstCommanderApiKeys.BackColor = System.Drawing.Color.Transparent;
            this.lstCommanderApiKeys.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lstCommanderApiKeys.Location = new System.Drawing.Point(0, 62);
            this.lstCommanderApiKeys.Name = "lstCommanderApiKeys";
            this.lstCommanderApiKeys.Size = new System.Drawing.Size(593, 319);
            this.lstCommanderApiKeys.TabIndex = 2;
            // 
            // lblAPIKeysPageTitle
            // 
            this.lblAPIKeysPageTitle.AutoSize = true;
            this.lblAPIKeysPageTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.lblAPIKeysPageTitle.ForeColor = System.Drawing.Color.FromArgb(255, 176, 0);
            this.lblAPIKeysPageTitle.Location = new System.Drawing.Point(12, 12);
            this.lblAPIKeysPageTitle.Name = "lblAPIKeysPageTitle";
            this.lblAPIKeysPageTitle.Size = new System.Drawing.Size(219, 24);
            this.lblAPIKeysPageTitle.TabIndex = 0;
            this.lblAPIKeysPageTitle.Text = "Link with EDSM / Inara";
            // 
            // ApiKeysSettingsPageControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.infoApiKeysHelp);
            this.Controls.Add(this.lstCommanderApiKeys);
            this.Controls.Add(this.lblAPIKeysPageTitle);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.Name = "ApiKeysSettingsPageControl";
            this.Size = new System.Drawing.Size(593, 381);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label lblAPIKeysPageTitle;
        private ReorderableListControl<CommanderApiListItem, Memory> lstCommanderApiKeys;
        private InfoControl infoApiKeysHelp;
    }
}
