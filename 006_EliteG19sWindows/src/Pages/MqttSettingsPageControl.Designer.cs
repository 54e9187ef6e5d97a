namespace EliteG19s.Windows.Pages
{
    partial class MqttSettingsPageControl
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblMQTTPageTitle;
        private EliteG19s.Windows.Controls.InfoControl infoMQTTHelp;
        private System.Windows.Forms.TableLayoutPanel tblMQTT;
        private System.Windows.Forms.TextBox txtMqttPassword;
        private System.Windows.Forms.Label lblMQTTPassword;
        private System.Windows.Forms.TextBox txtMqttTopicBase;
        private System.Windows.Forms.Label lblMQTTTopicBase;
        private System.Windows.Forms.TextBox txtMqttUsername;
        private System.Windows.Forms.Label lblMQTTUsername;
        private System.Windows.Forms.Label lblMqttEnabled;
        private EliteCheckBox chkMqttEnabled;
        private System.Windows.Forms.Label lblMqttBroker;
        private System.Windows.Forms.TextBox txtMqttBroker;
        private System.Windows.Forms.Label lblMqttPort;
        private System.Windows.Forms.NumericUpDown numMqttPort;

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
            this.lblMQTTPageTitle = new System.Windows.Forms.Label();
            this.infoMQTTHelp = new EliteG19s.Windows.Controls.InfoControl();
            this.tblMQTT = new System.Windows.Forms.TableLayoutPanel();
            this.txtMqttPassword = new System.Windows.Forms.TextBox();
            this.lblMQTTPassword = new System.Windows.Forms.Label();
            this.txtMqttTopicBase = new System.Windows.Forms.TextBox();
            this.lblMQTTTopicBase = new System.Windows.Forms.Label();
            this.txtMqttUsername = new System.Windows.Forms.TextBox();
            this.lblMQTTUsername = new System.Windows.Forms.Label();
            this.lblMqttEnabled = new System.Windows.Forms.Label();
            this.chkMqttEnabled = new EliteG19s.Windows.EliteCheckBox();
            this.lblMqttBroker = new System.Windows.Forms.Label();
            this.txtMqttBroker = new System.Windows.Forms.TextBox();
            this.lblMqttPort = new System.Windows.Forms.Label();
            this.numMqttPort = new System.Windows.Forms.NumericUpDown();
            this.tblMQTT.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.numMqttPort).BeginInit();
            this.SuspendLayout();

            // 
            // lblMQTTPageTitle
            // 
            this.lblMQTTPageTitle.AutoSize = true;
            this.lblMQTTPageTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.lblMQTTPageTitle.ForeColor = System.Drawing.Color.FromArgb(255, 176, 0);
            this.lblMQTTPageTitle.Location = new System.Drawing.Point(12, 12);
            this.lblMQTTPageTitle.Name = "lblMQTTPageTitle";
            this.lblMQTTPageTitle.Size = new System.Drawing.Size(149, 24);
            this.lblMQTTPageTitle.TabIndex = 0;
            this.lblMQTTPageTitle.Text = "MQTT Settings";
            this.lblMQTTPageTitle.Margin = new System.Windows.Forms.Padding(3, 0, 3, 8);

            // 
            // infoMQTTHelp
            // 
            this.infoMQTTHelp.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right));
            this.infoMQTTHelp.HelpUrl = "https://apps.example/docs/EliteG19s-Manual.html#MQTT";
            this.infoMQTTHelp.Location = new System.Drawing.Point(568, 12);
            this.infoMQTTHelp.Name = "infoMQTTHelp";
            this.infoMQTTHelp.Size = new System.Drawing.Size(24, 24);
            this.infoMQTTHelp.TabIndex = 1;
            this.infoMQTTHelp.Text = "Configure MQTT settings here. Enable MQTT and provide the broker details to allow the application to publish messages to your MQTT broker.";
            
            // 
            // tblMQTT
            // 
            this.tblMQTT.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right));
            this.tblMQTT.ColumnCount = 2;
            this.tblMQTT.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 60F));
            this.tblMQTT.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 40F));
            this.tblMQTT.Controls.Add(this.txtMqttPassword, 1, 5);
            this.tblMQTT.Controls.Add(this.lblMQTTPassword, 0, 5);
            this.tblMQTT.Controls.Add(this.txtMqttTopicBase, 1, 7);
            this.tblMQTT.Controls.Add(this.lblMQTTTopicBase, 0, 7);
            this.tblMQTT.Controls.Add(this.txtMqttUsername, 1, 4);
            this.tblMQTT.Controls.Add(this.lblMQTTUsername, 0, 4);
            this.tblMQTT.Controls.Add(this.lblMqttEnabled, 0, 1);
            this.tblMQTT.Controls.Add(this.chkMqttEnabled, 1, 1);
            this.tblMQTT.Controls.Add(this.lblMqttBroker, 0, 2);
            this.tblMQTT.Controls.Add(this.txtMqttBroker, 1, 2);
            this.tblMQTT.Controls.Add(this.lblMqttPort, 0, 3);
            this.tblMQTT.Controls.Add(this.numMqttPort, 1, 3);
            this.tblMQTT.Location = new System.Drawing.Point(12, 48);
            this.tblMQTT.Name = "tblMQTT";
            this.tblMQTT.RowCount = 8;
            this.tblMQTT.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblMQTT.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblMQTT.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblMQTT.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblMQTT.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblMQTT.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblMQTT.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblMQTT.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tblMQTT.Size = new System.Drawing.Size(570, 300);
            this.tblMQTT.TabIndex = 2;

            // 
            // txtMqttPassword
            // 
            this.txtMqttPassword.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.txtMqttPassword.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtMqttPassword.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.txtMqttPassword.Location = new System.Drawing.Point(345, 147);
            this.txtMqttPassword.Name = "txtMqttPassword";
            this.txtMqttPassword.Size = new System.Drawing.Size(222, 26);
            this.txtMqttPassword.TabIndex = 6;
            
            // 
            // lblMQTTPassword
            // 
            this.lblMQTTPassword.AutoSize = true;
            this.lblMQTTPassword.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblMQTTPassword.Location = new System.Drawing.Point(3, 152);
            this.lblMQTTPassword.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblMQTTPassword.Name = "lblMQTTPassword";
            this.lblMQTTPassword.Size = new System.Drawing.Size(78, 20);
            this.lblMQTTPassword.TabIndex = 5;
            this.lblMQTTPassword.Text = "Password";
            
            // 
            // txtMqttTopicBase
            // 
            this.txtMqttTopicBase.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.txtMqttTopicBase.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtMqttTopicBase.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.txtMqttTopicBase.Location = new System.Drawing.Point(345, 183);
            this.txtMqttTopicBase.Name = "txtMqttTopicBase";
            this.txtMqttTopicBase.Size = new System.Drawing.Size(222, 26);
            this.txtMqttTopicBase.TabIndex = 8;
            
            // 
            // lblMQTTTopicBase
            // 
            this.lblMQTTTopicBase.AutoSize = true;
            this.lblMQTTTopicBase.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblMQTTTopicBase.Location = new System.Drawing.Point(3, 188);
            this.lblMQTTTopicBase.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblMQTTTopicBase.Name = "lblMQTTTopicBase";
            this.lblMQTTTopicBase.Size = new System.Drawing.Size(88, 20);
            this.lblMQTTTopicBase.TabIndex = 7;
            this.lblMQTTTopicBase.Text = "Topic Base";
            
            // 
            // txtMqttUsername
            // 
            this.txtMqttUsername.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.txtMqttUsername.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtMqttUsername.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.txtMqttUsername.Location = new System.Drawing.Point(345, 111);
            this.txtMqttUsername.Name = "txtMqttUsername";
            this.txtMqttUsername.Size = new System.Drawing.Size(222, 26);
            this.txtMqttUsername.TabIndex = 4;
            
            // 
            // lblMQTTUsername
            // 
            this.lblMQTTUsername.AutoSize = true;
            this.lblMQTTUsername.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblMQTTUsername.Location = new System.Drawing.Point(3, 116);
            this.lblMQTTUsername.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblMQTTUsername.Name = "lblMQTTUsername";
            this.lblMQTTUsername.Size = new System.Drawing.Size(83, 20);
            this.lblMQTTUsername.TabIndex = 3;
            this.lblMQTTUsername.Text = "Username";
            
            // 
            // lblMqttEnabled
            // 
            this.lblMqttEnabled.AutoSize = true;
            this.lblMqttEnabled.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblMqttEnabled.Location = new System.Drawing.Point(3, 8);
            this.lblMqttEnabled.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblMqttEnabled.Name = "lblMqttEnabled";
            this.lblMqttEnabled.Size = new System.Drawing.Size(68, 20);
            this.lblMqttEnabled.TabIndex = 0;
            this.lblMqttEnabled.Text = "Enabled";
            
            // 
            // chkMqttEnabled
            // 
            this.chkMqttEnabled.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkMqttEnabled.AutoSize = true;
            this.chkMqttEnabled.BackColor = System.Drawing.Color.Transparent;
            this.chkMqttEnabled.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkMqttEnabled.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkMqttEnabled.Location = new System.Drawing.Point(345, 8);
            this.chkMqttEnabled.Name = "chkMqttEnabled";
            this.chkMqttEnabled.Size = new System.Drawing.Size(19, 19);
            this.chkMqttEnabled.TabIndex = 1;
            
            // 
            // lblMqttBroker
            // 
            this.lblMqttBroker.AutoSize = true;
            this.lblMqttBroker.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblMqttBroker.Location = new System.Drawing.Point(3, 44);
            this.lblMqttBroker.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblMqttBroker.Name = "lblMqttBroker";
            this.lblMqttBroker.Size = new System.Drawing.Size(56, 20);
            this.lblMqttBroker.TabIndex = 2;
            this.lblMqttBroker.Text = "Broker";
            
            // 
            // txtMqttBroker
            // 
            this.txtMqttBroker.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.txtMqttBroker.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtMqttBroker.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.txtMqttBroker.Location = new System.Drawing.Point(345, 39);
            this.txtMqttBroker.Name = "txtMqttBroker";
            this.txtMqttBroker.Size = new System.Drawing.Size(222, 26);
            this.txtMqttBroker.TabIndex = 2;
            this.txtMqttBroker.Text = "homeassistant.local";
            
            // 
            // lblMqttPort
            // 
            this.lblMqttPort.AutoSize = true;
            this.lblMqttPort.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblMqttPort.Location = new System.Drawing.Point(3, 80);
            this.lblMqttPort.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblMqttPort.Name = "lblMqttPort";
            this.lblMqttPort.Size = new System.Drawing.Size(38, 20);
            this.lblMqttPort.TabIndex = 3;
            this.lblMqttPort.Text = "Port";
            
            // 
            // numMqttPort
            // 
            this.numMqttPort.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.numMqttPort.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.numMqttPort.Location = new System.Drawing.Point(345, 75);
            this.numMqttPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.numMqttPort.Name = "numMqttPort";
            this.numMqttPort.Size = new System.Drawing.Size(120, 26);
            this.numMqttPort.TabIndex = 4;
            this.numMqttPort.Value = new decimal(new int[] { 1883, 0, 0, 0 });

            // 
            // MqttSettingsPageControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.lblMQTTPageTitle);
            this.Controls.Add(this.infoMQTTHelp);
            this.Controls.Add(this.tblMQTT);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.Name = "MqttSettingsPageControl";
            this.Size = new System.Drawing.Size(593, 381);
            this.tblMQTT.ResumeLayout(false);
            this.tblMQTT.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)this.numMqttPort).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
