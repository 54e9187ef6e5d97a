using EliteG19s.Windows.PageBinders;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using EliteG19s.Memories;

namespace EliteG19s.Windows.Pages
{
    internal class WebhooksSettingsPageControl : System.Windows.Forms.UserControl, ISettingsWizardPageBinder
    {
        private System.ComponentModel.IContainer components = null;

        #region Controls

        private System.Windows.Forms.Label lblWebhooksPageTitle;
        private Controls.InfoControl infoWebhooksHelp;
        private System.Windows.Forms.TableLayoutPanel tblWebhooks;
        private System.Windows.Forms.Label lblWebhooksEnabled;
        private EliteCheckBox chkWebhooksEnabled;
        private System.Windows.Forms.Label lblWebhookPort;
        private System.Windows.Forms.NumericUpDown numWebhookPort;
        private System.Windows.Forms.Label lblWebAppSection;
        private System.Windows.Forms.Label lblWebAppEnabled;
        private EliteCheckBox chkWebAppEnabled;
        private System.Windows.Forms.Label lblWebAppPort;
        private System.Windows.Forms.NumericUpDown numWebAppPort;
        private System.Windows.Forms.Label lblWebAppAnimationLevel;
        private System.Windows.Forms.ComboBox cmbWebAppAnimationLevel;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="WebhooksSettingsPageControl"/> class.
        /// </summary>
        public WebhooksSettingsPageControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets the Enable Webhooks checkbox.
        /// </summary>
        public EliteCheckBox WebhooksEnabledCheckBox => chkWebhooksEnabled;

        /// <summary>
        /// Gets the webhook port control.
        /// </summary>
        public NumericUpDown WebhookPortControl => numWebhookPort;

        /// <summary>
        /// Gets the Enable Web App checkbox.
        /// </summary>
        public EliteCheckBox WebAppEnabledCheckBox => chkWebAppEnabled;

        /// <summary>
        /// Gets the web app port control.
        /// </summary>
        public NumericUpDown WebAppPortControl => numWebAppPort;

        /// <summary>
        /// Gets the animation level combo box.
        /// </summary>
        public ComboBox WebAppAnimationLevelCombo => cmbWebAppAnimationLevel;

        /// <summary>
        /// Gets the help info control for this page.
        /// </summary>
        public Controls.InfoControl HelpControl => infoWebhooksHelp;

        /// <inheritdoc />
        public void LoadFromOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            try
            {
                if (options.Webhooks == null)
                    options.Webhooks = new Options.WebhookOptions();

                WebhooksEnabledCheckBox.Checked = options.Webhooks.IsEnabled;

                int webhookPort = options.Webhooks.Port;
                if (webhookPort < 1 || webhookPort > 65535)
                    webhookPort = 32123;
                WebhookPortControl.Value = Math.Min(Math.Max(webhookPort, 1), 65535);

                if (options.Webserver == null)
                    options.Webserver = new Options.WebserverOptions();

                WebAppEnabledCheckBox.Checked = options.Webserver.IsEnabled;

                int webAppPort = options.Webserver.Port;
                if (webAppPort < 1 || webAppPort > 65535)
                    webAppPort = 9119;
                WebAppPortControl.Value = Math.Min(Math.Max(webAppPort, 1), 65535);

                string animLevel = options.ArxAnimationLevel ?? "full";
                int index = WebAppAnimationLevelCombo.Items.IndexOf(animLevel);
                WebAppAnimationLevelCombo.SelectedIndex = index >= 0 ? index : 0;
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
        }

        /// <inheritdoc />
        public void ApplyToOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            try
            {
                if (options.Webhooks == null)
                    options.Webhooks = new Options.WebhookOptions();

                options.Webhooks.IsEnabled = WebhooksEnabledCheckBox.Checked;
                options.Webhooks.Port = Convert.ToInt32(WebhookPortControl.Value);

                if (options.Webserver == null)
                    options.Webserver = new Options.WebserverOptions();

                options.Webserver.IsEnabled = WebAppEnabledCheckBox.Checked;
                options.Webserver.Port = Convert.ToInt32(WebAppPortControl.Value);
                options.ArxAnimationLevel = (WebAppAnimationLevelCombo.SelectedItem as string) ?? "full";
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WebhooksSettingsPageControl));
            this.lblWebhooksPageTitle = new System.Windows.Forms.Label();
            this.infoWebhooksHelp = new Controls.InfoControl();
            this.tblWebhooks = new System.Windows.Forms.TableLayoutPanel();
            this.lblWebhooksEnabled = new System.Windows.Forms.Label();
            this.chkWebhooksEnabled = new EliteCheckBox();
            this.lblWebhookPort = new System.Windows.Forms.Label();
            this.numWebhookPort = new System.Windows.Forms.NumericUpDown();
            this.lblWebAppSection = new System.Windows.Forms.Label();
            this.lblWebAppEnabled = new System.Windows.Forms.Label();
            this.chkWebAppEnabled = new EliteCheckBox();
            this.lblWebAppPort = new System.Windows.Forms.Label();
            this.numWebAppPort = new System.Windows.Forms.NumericUpDown();
            this.lblWebAppAnimationLevel = new System.Windows.Forms.Label();
            this.cmbWebAppAnimationLevel = new System.Windows.Forms.ComboBox();
            this.tblWebhooks.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numWebhookPort)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numWebAppPort)).BeginInit();
            this.SuspendLayout();
            // 
            // lblWebhooksPageTitle
            // 
            this.lblWebhooksPageTitle.AutoSize = true;
            this.lblWebhooksPageTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.lblWebhooksPageTitle.ForeColor = System.Drawing.Color.FromArgb(255, 176, 0);
            this.lblWebhooksPageTitle.Location = new System.Drawing.Point(12, 12);
            this.lblWebhooksPageTitle.Margin = new System.Windows.Forms.Padding(3, 0, 3, 8);
            this.lblWebhooksPageTitle.Name = "lblWebhooksPageTitle";
            this.lblWebhooksPageTitle.Size = new System.Drawing.Size(302, 24);
            this.lblWebhooksPageTitle.TabIndex = 0;
            this.lblWebhooksPageTitle.Text = "Webhooks && Web App Settings";
            // 
            // infoWebhooksHelp
            // 
            this.infoWebhooksHelp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.infoWebhooksHelp.BackColor = System.Drawing.Color.Transparent;
            this.infoWebhooksHelp.HelpUrl = "https://apps.brilerix.example/docs/EliteG19s-Manual.html#Webhooks";
            this.infoWebhooksHelp.Location = new System.Drawing.Point(568, 12);
            this.infoWebhooksHelp.Name = "infoWebhooksHelp";
            this.infoWebhooksHelp.Size = new System.Drawing.Size(24, 24);
            this.infoWebhooksHelp.TabIndex = 1;
            this.infoWebhooksHelp.Text = ((string)(resources.GetObject("infoWebhooksHelp.Text")));
            //
            // tblWebhooks
            // 
            this.tblWebhooks.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tblWebhooks.ColumnCount = 2;
            this.tblWebhooks.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 60F));
            this.tblWebhooks.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 40F));
            this.tblWebhooks.Controls.Add(this.lblWebhooksEnabled, 0, 0);
            this.tblWebhooks.Controls.Add(this.chkWebhooksEnabled, 1, 0);
            this.tblWebhooks.Controls.Add(this.lblWebhookPort, 0, 1);
            this.tblWebhooks.Controls.Add(this.numWebhookPort, 1, 1);
            this.tblWebhooks.Controls.Add(this.lblWebAppSection, 0, 2);
            this.tblWebhooks.Controls.Add(this.lblWebAppEnabled, 0, 3);
            this.tblWebhooks.Controls.Add(this.chkWebAppEnabled, 1, 3);
            this.tblWebhooks.Controls.Add(this.lblWebAppPort, 0, 4);
            this.tblWebhooks.Controls.Add(this.numWebAppPort, 1, 4);
            this.tblWebhooks.Controls.Add(this.lblWebAppAnimationLevel, 0, 5);
            this.tblWebhooks.Controls.Add(this.cmbWebAppAnimationLevel, 1, 5);
            this.tblWebhooks.Location = new System.Drawing.Point(12, 48);
            this.tblWebhooks.Name = "tblWebhooks";
            this.tblWebhooks.RowCount = 7;
            this.tblWebhooks.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblWebhooks.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblWebhooks.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblWebhooks.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblWebhooks.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblWebhooks.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblWebhooks.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tblWebhooks.Size = new System.Drawing.Size(570, 320);
            this.tblWebhooks.TabIndex = 2;
            // 
            // lblWebhooksEnabled
            // 
            this.lblWebhooksEnabled.AutoSize = true;
            this.lblWebhooksEnabled.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblWebhooksEnabled.Location = new System.Drawing.Point(3, 8);
            this.lblWebhooksEnabled.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblWebhooksEnabled.Name = "lblWebhooksEnabled";
            this.lblWebhooksEnabled.Size = new System.Drawing.Size(139, 20);
            this.lblWebhooksEnabled.TabIndex = 0;
            this.lblWebhooksEnabled.Text = "Enable Webhooks";
            // 
            // chkWebhooksEnabled
            // 
            this.chkWebhooksEnabled.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Left));
            this.chkWebhooksEnabled.AutoSize = true;
            this.chkWebhooksEnabled.BackColor = System.Drawing.Color.Transparent;
            this.chkWebhooksEnabled.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkWebhooksEnabled.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkWebhooksEnabled.Location = new System.Drawing.Point(345, 8);
            this.chkWebhooksEnabled.Name = "chkWebhooksEnabled";
            this.chkWebhooksEnabled.Size = new System.Drawing.Size(19, 19);
            this.chkWebhooksEnabled.TabIndex = 1;
            // 
            // lblWebhookPort
            // 
            this.lblWebhookPort.AutoSize = true;
            this.lblWebhookPort.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblWebhookPort.Location = new System.Drawing.Point(3, 44);
            this.lblWebhookPort.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblWebhookPort.Name = "lblWebhookPort";
            this.lblWebhookPort.Size = new System.Drawing.Size(42, 20);
            this.lblWebhookPort.TabIndex = 1;
            this.lblWebhookPort.Text = "Port:";
            // 
            // numWebhookPort
            // 
            this.numWebhookPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numWebhookPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.numWebhookPort.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Left));
            this.numWebhookPort.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.numWebhookPort.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.numWebhookPort.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.numWebhookPort.Location = new System.Drawing.Point(345, 41);
            this.numWebhookPort.Name = "numWebhookPort";
            this.numWebhookPort.Size = new System.Drawing.Size(120, 26);
            this.numWebhookPort.TabIndex = 2;
            this.numWebhookPort.Value = new decimal(new int[] { 32123, 0, 0, 0 });
            // 
            // lblWebAppSection
            // 
            this.lblWebAppSection.AutoSize = true;
            this.tblWebhooks.SetColumnSpan(this.lblWebAppSection, 2);
            this.lblWebAppSection.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Bold);
            this.lblWebAppSection.ForeColor = System.Drawing.Color.FromArgb(255, 176, 0);
            this.lblWebAppSection.Location = new System.Drawing.Point(3, 86);
            this.lblWebAppSection.Margin = new System.Windows.Forms.Padding(3, 14, 3, 6);
            this.lblWebAppSection.Name = "lblWebAppSection";
            this.lblWebAppSection.Size = new System.Drawing.Size(75, 18);
            this.lblWebAppSection.TabIndex = 5;
            this.lblWebAppSection.Text = "Web App";
            // 
            // lblWebAppEnabled
            // 
            this.lblWebAppEnabled.AutoSize = true;
            this.lblWebAppEnabled.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblWebAppEnabled.Location = new System.Drawing.Point(3, 118);
            this.lblWebAppEnabled.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblWebAppEnabled.Name = "lblWebAppEnabled";
            this.lblWebAppEnabled.Size = new System.Drawing.Size(179, 20);
            this.lblWebAppEnabled.TabIndex = 6;
            this.lblWebAppEnabled.Text = "Enable Web App Server";
            // 
            // chkWebAppEnabled
            // 
            this.chkWebAppEnabled.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Left));
            this.chkWebAppEnabled.AutoSize = true;
            this.chkWebAppEnabled.BackColor = System.Drawing.Color.Transparent;
            this.chkWebAppEnabled.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkWebAppEnabled.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkWebAppEnabled.Location = new System.Drawing.Point(345, 118);
            this.chkWebAppEnabled.Name = "chkWebAppEnabled";
            this.chkWebAppEnabled.Size = new System.Drawing.Size(19, 19);
            this.chkWebAppEnabled.TabIndex = 7;
            // 
            // lblWebAppPort
            // 
            this.lblWebAppPort.AutoSize = true;
            this.lblWebAppPort.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblWebAppPort.Location = new System.Drawing.Point(3, 154);
            this.lblWebAppPort.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblWebAppPort.Name = "lblWebAppPort";
            this.lblWebAppPort.Size = new System.Drawing.Size(42, 20);
            this.lblWebAppPort.TabIndex = 8;
            this.lblWebAppPort.Text = "Port:";
            // 
            // numWebAppPort
            // 
            this.numWebAppPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numWebAppPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.numWebAppPort.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Left));
            this.numWebAppPort.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.numWebAppPort.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.numWebAppPort.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.numWebAppPort.Location = new System.Drawing.Point(345, 151);
            this.numWebAppPort.Name = "numWebAppPort";
            this.numWebAppPort.Size = new System.Drawing.Size(120, 26);
            this.numWebAppPort.TabIndex = 9;
            this.numWebAppPort.Value = new decimal(new int[] { 9119, 0, 0, 0 });
            // 
            // lblWebAppAnimationLevel
            // 
            this.lblWebAppAnimationLevel.AutoSize = true;
            this.lblWebAppAnimationLevel.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblWebAppAnimationLevel.Location = new System.Drawing.Point(3, 190);
            this.lblWebAppAnimationLevel.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblWebAppAnimationLevel.Name = "lblWebAppAnimationLevel";
            this.lblWebAppAnimationLevel.Size = new System.Drawing.Size(125, 20);
            this.lblWebAppAnimationLevel.TabIndex = 10;
            this.lblWebAppAnimationLevel.Text = "Animation Level:";
            // 
            // cmbWebAppAnimationLevel
            // 
            this.cmbWebAppAnimationLevel.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Left));
            this.cmbWebAppAnimationLevel.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.cmbWebAppAnimationLevel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbWebAppAnimationLevel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cmbWebAppAnimationLevel.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.cmbWebAppAnimationLevel.FormattingEnabled = true;
            this.cmbWebAppAnimationLevel.Items.AddRange(new object[] {
            "full",
            "semi",
            "none"});
            this.cmbWebAppAnimationLevel.Location = new System.Drawing.Point(345, 188);
            this.cmbWebAppAnimationLevel.Name = "cmbWebAppAnimationLevel";
            this.cmbWebAppAnimationLevel.Size = new System.Drawing.Size(120, 28);
            this.cmbWebAppAnimationLevel.TabIndex = 11;
            // 
            // WebhooksSettingsPageControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.lblWebhooksPageTitle);
            this.Controls.Add(this.infoWebhooksHelp);
            this.Controls.Add(this.tblWebhooks);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.Name = "WebhooksSettingsPageControl";
            this.Size = new System.Drawing.Size(593, 381);
            this.tblWebhooks.ResumeLayout(false);
            this.tblWebhooks.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numWebhookPort)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numWebAppPort)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
