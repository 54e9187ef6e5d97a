namespace EliteG19s.Windows.Pages
{
    partial class FinishSettingsPageControl
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblFinishPageTitle;
        private System.Windows.Forms.Label lblFinishDesc;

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
            this.lblFinishPageTitle = new System.Windows.Forms.Label();
            this.lblFinishDesc = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblFinishPageTitle
            // 
            this.lblFinishPageTitle.AutoSize = true;
            this.lblFinishPageTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.lblFinishPageTitle.ForeColor = System.Drawing.Color.FromArgb(255, 176, 0);
            this.lblFinishPageTitle.Location = new System.Drawing.Point(12, 12);
            this.lblFinishPageTitle.Name = "lblFinishPageTitle";
            this.lblFinishPageTitle.Size = new System.Drawing.Size(73, 24);
            this.lblFinishPageTitle.TabIndex = 0;
            this.lblFinishPageTitle.Text = "All set!";
            // 
            // lblFinishDesc
            // 
            this.lblFinishDesc.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.lblFinishDesc.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblFinishDesc.Location = new System.Drawing.Point(12, 44);
            this.lblFinishDesc.Name = "lblFinishDesc";
            this.lblFinishDesc.Size = new System.Drawing.Size(560, 48);
            this.lblFinishDesc.TabIndex = 1;
            this.lblFinishDesc.Text = "You're ready to go. Click Finish to save these settings and start the application." +
                "";
            // 
            // FinishSettingsPageControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lblFinishPageTitle);
            this.Controls.Add(this.lblFinishDesc);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.Name = "FinishSettingsPageControl";
            this.Size = new System.Drawing.Size(593, 381);
            this.BackColor = System.Drawing.Color.Transparent;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
