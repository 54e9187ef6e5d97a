using EliteG19s.Windows.PageBinders;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using EliteG19s.Memories;

namespace EliteG19s.Windows.Pages
{
    internal class WelcomeSettingsPageControl : System.Windows.Forms.UserControl, ISettingsWizardPageBinder
    {
        private System.ComponentModel.IContainer components = null;

        #region Controls

        private System.Windows.Forms.Label lblWelcomePageTitle;
        private System.Windows.Forms.Label lblWelcomeDesc;
        private System.Windows.Forms.LinkLabel lnkManual;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="WelcomeSettingsPageControl"/> class.
        /// </summary>
        public WelcomeSettingsPageControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets the manual link label.
        /// </summary>
        public LinkLabel ManualLinkLabel => lnkManual;

        /// <inheritdoc />
        public void ApplyToOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
        }

        /// <inheritdoc />
        public void LoadFromOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
        }

        private void lnkManual_Click(object sender, EventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://apps.brilerix.example/docs/EliteG19s-Manual.html") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WelcomeSettingsPageControl));
            this.lblWelcomePageTitle = new System.Windows.Forms.Label();
            this.lblWelcomeDesc = new System.Windows.Forms.Label();
            this.lnkManual = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // lblWelcomePageTitle
            // 
            this.lblWelcomePageTitle.AutoSize = true;
            this.lblWelcomePageTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.lblWelcomePageTitle.ForeColor = System.Drawing.Color.FromArgb(255, 176, 0);
            this.lblWelcomePageTitle.Location = new System.Drawing.Point(12, 12);
            this.lblWelcomePageTitle.Name = "lblWelcomePageTitle";
            this.lblWelcomePageTitle.Size = new System.Drawing.Size(98, 24);
            this.lblWelcomePageTitle.TabIndex = 0;
            this.lblWelcomePageTitle.Text = "Welcome";
            // 
            // lblWelcomeDesc
            // 
            this.lblWelcomeDesc.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.lblWelcomeDesc.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblWelcomeDesc.Location = new System.Drawing.Point(12, 44);
            this.lblWelcomeDesc.Name = "lblWelcomeDesc";
            this.lblWelcomeDesc.Size = new System.Drawing.Size(570, 280);
            this.lblWelcomeDesc.TabIndex = 1;
            this.lblWelcomeDesc.Text = ((string)(resources.GetObject("lblWelcomeDesc.Text")));
            // 
            // lnkManual
            // 
            this.lnkManual.ActiveLinkColor = System.Drawing.Color.FromArgb(255, 176, 0);
            this.lnkManual.AutoSize = true;
            this.lnkManual.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.lnkManual.LinkColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lnkManual.Location = new System.Drawing.Point(12, 331);
            this.lnkManual.Name = "lnkManual";
            this.lnkManual.Size = new System.Drawing.Size(87, 17);
            this.lnkManual.TabIndex = 2;
            this.lnkManual.TabStop = true;
            this.lnkManual.Text = "View Manual";
            this.lnkManual.Click += new System.EventHandler(this.lnkManual_Click);
            // 
            // WelcomeSettingsPageControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.lblWelcomePageTitle);
            this.Controls.Add(this.lblWelcomeDesc);
            this.Controls.Add(this.lnkManual);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.Name = "WelcomeSettingsPageControl";
            this.Size = new System.Drawing.Size(593, 429);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
