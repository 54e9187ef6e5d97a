namespace EliteG19s.Windows.Pages
{
    partial class SpotifySettingsPageControl
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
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
            this.lblSpotifyPageTitle = new System.Windows.Forms.Label();
            this.infoSpotifyHelp2 = new EliteG19s.Windows.Controls.InfoControl();
            this.tblSpotify = new System.Windows.Forms.TableLayoutPanel();
            this.chkSpotifyLoginOnStartup = new EliteCheckBox();
            this.chkUseExternalSpotifyApp = new EliteCheckBox();
            this.label5 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.chkSpotifyEnabled = new EliteCheckBox();
            this.label2 = new System.Windows.Forms.Label();
            this.chkSpotifyRetrievePlaylists = new EliteCheckBox();
            this.lblUseInternalPlayer = new System.Windows.Forms.Label();
            this.tblSpotify.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblSpotifyPageTitle
            // 
            this.lblSpotifyPageTitle.AutoSize = true;
            this.lblSpotifyPageTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.lblSpotifyPageTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(176)))), ((int)(((byte)(0)))));
            this.lblSpotifyPageTitle.Location = new System.Drawing.Point(12, 12);
            this.lblSpotifyPageTitle.Margin = new System.Windows.Forms.Padding(3, 0, 3, 8);
            this.lblSpotifyPageTitle.Name = "lblSpotifyPageTitle";
            this.lblSpotifyPageTitle.Size = new System.Drawing.Size(72, 24);
            this.lblSpotifyPageTitle.TabIndex = 0;
            this.lblSpotifyPageTitle.Text = "Spotify";
            // 
            // infoSpotifyHelp2
            // 
            this.infoSpotifyHelp2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.infoSpotifyHelp2.BackColor = System.Drawing.Color.Transparent;
            this.infoSpotifyHelp2.Location = new System.Drawing.Point(568, 12);
            this.infoSpotifyHelp2.Name = "infoSpotifyHelp2";
            this.infoSpotifyHelp2.Size = new System.Drawing.Size(24, 24);
            this.infoSpotifyHelp2.TabIndex = 1;
            this.infoSpotifyHelp2.Text = "Manage Spotify settings here. Enable or disable Spotify, choose whether to log in on start-up, and select whether to use the internal player or the external Spotify app.";
            // 
            // tblSpotify
            // 
            this.tblSpotify.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.tblSpotify.ColumnCount = 2;
            this.tblSpotify.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 60F));
            this.tblSpotify.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 40F));
            this.tblSpotify.Controls.Add(this.chkSpotifyLoginOnStartup, 1, 3);
            this.tblSpotify.Controls.Add(this.chkUseExternalSpotifyApp, 1, 2);
            this.tblSpotify.Controls.Add(this.label5, 0, 3);
            this.tblSpotify.Controls.Add(this.label3, 0, 2);
            this.tblSpotify.Controls.Add(this.chkSpotifyEnabled, 1, 1);
            this.tblSpotify.Controls.Add(this.label2, 0, 1);
            this.tblSpotify.Controls.Add(this.chkSpotifyRetrievePlaylists, 1, 4);
            this.tblSpotify.Controls.Add(this.lblUseInternalPlayer, 0, 4);
            this.tblSpotify.Location = new System.Drawing.Point(12, 48);
            this.tblSpotify.Name = "tblSpotify";
            this.tblSpotify.RowCount = 10;
            this.tblSpotify.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblSpotify.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblSpotify.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblSpotify.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblSpotify.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblSpotify.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblSpotify.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblSpotify.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblSpotify.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblSpotify.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tblSpotify.Size = new System.Drawing.Size(580, 347);
            this.tblSpotify.TabIndex = 0;
            // 
            // chkSpotifyEnabled
            // 
            this.chkSpotifyEnabled.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkSpotifyEnabled.AutoSize = true;
            this.chkSpotifyEnabled.BackColor = System.Drawing.Color.Transparent;
            this.chkSpotifyEnabled.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkSpotifyEnabled.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(127)))), ((int)(((byte)(0)))));
            this.chkSpotifyEnabled.Location = new System.Drawing.Point(351, 8);
            this.chkSpotifyEnabled.Name = "chkSpotifyEnabled";
            this.chkSpotifyEnabled.Size = new System.Drawing.Size(19, 19);
            this.chkSpotifyEnabled.TabIndex = 2;
            // 
            // chkUseExternalSpotifyApp
            // 
            this.chkUseExternalSpotifyApp.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkUseExternalSpotifyApp.AutoSize = true;
            this.chkUseExternalSpotifyApp.BackColor = System.Drawing.Color.Transparent;
            this.chkUseExternalSpotifyApp.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkUseExternalSpotifyApp.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(127)))), ((int)(((byte)(0)))));
            this.chkUseExternalSpotifyApp.Location = new System.Drawing.Point(351, 44);
            this.chkUseExternalSpotifyApp.Name = "chkUseExternalSpotifyApp";
            this.chkUseExternalSpotifyApp.Size = new System.Drawing.Size(19, 19);
            this.chkUseExternalSpotifyApp.TabIndex = 20;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(127)))), ((int)(((byte)(0)))));
            this.label5.Location = new System.Drawing.Point(3, 80);
            this.label5.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(133, 20);
            this.label5.TabIndex = 5;
            this.label5.Text = "Log in on start-up";
            // 
            // chkSpotifyLoginOnStartup
            // 
            this.chkSpotifyLoginOnStartup.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkSpotifyLoginOnStartup.AutoSize = true;
            this.chkSpotifyLoginOnStartup.BackColor = System.Drawing.Color.Transparent;
            this.chkSpotifyLoginOnStartup.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkSpotifyLoginOnStartup.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(127)))), ((int)(((byte)(0)))));
            this.chkSpotifyLoginOnStartup.Location = new System.Drawing.Point(351, 80);
            this.chkSpotifyLoginOnStartup.Name = "chkSpotifyLoginOnStartup";
            this.chkSpotifyLoginOnStartup.Size = new System.Drawing.Size(19, 19);
            this.chkSpotifyLoginOnStartup.TabIndex = 6;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(127)))), ((int)(((byte)(0)))));
            this.label3.Location = new System.Drawing.Point(3, 44);
            this.label3.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(219, 20);
            this.label3.TabIndex = 3;
            this.label3.Text = "Use Spotify App to play music";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(127)))), ((int)(((byte)(0)))));
            this.label2.Location = new System.Drawing.Point(3, 8);
            this.label2.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(68, 20);
            this.label2.TabIndex = 1;
            this.label2.Text = "Enabled";
            // 
            // chkSpotifyRetrievePlaylists
            // 
            this.chkSpotifyRetrievePlaylists.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkSpotifyRetrievePlaylists.AutoSize = true;
            this.chkSpotifyRetrievePlaylists.BackColor = System.Drawing.Color.Transparent;
            this.chkSpotifyRetrievePlaylists.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkSpotifyRetrievePlaylists.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(127)))), ((int)(((byte)(0)))));
            this.chkSpotifyRetrievePlaylists.Location = new System.Drawing.Point(351, 116);
            this.chkSpotifyRetrievePlaylists.Name = "chkSpotifyRetrievePlaylists";
            this.chkSpotifyRetrievePlaylists.Size = new System.Drawing.Size(19, 19);
            this.chkSpotifyRetrievePlaylists.TabIndex = 8;
            // 
            // lblUseInternalPlayer
            // 
            this.lblUseInternalPlayer.AutoSize = true;
            this.lblUseInternalPlayer.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(127)))), ((int)(((byte)(0)))));
            this.lblUseInternalPlayer.Location = new System.Drawing.Point(3, 116);
            this.lblUseInternalPlayer.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblUseInternalPlayer.Name = "lblUseInternalPlayer";
            this.lblUseInternalPlayer.Size = new System.Drawing.Size(226, 20);
            this.lblUseInternalPlayer.TabIndex = 7;
            this.lblUseInternalPlayer.Text = "Retrieve your personal playlists";
            // 
            // SpotifySettingsPageControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.lblSpotifyPageTitle);
            this.Controls.Add(this.infoSpotifyHelp2);
            this.Controls.Add(this.tblSpotify);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.Name = "SpotifySettingsPageControl";
            this.Size = new System.Drawing.Size(593, 381);
            this.tblSpotify.ResumeLayout(false);
            this.tblSpotify.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }


        #endregion

        private System.Windows.Forms.Label lblSpotifyPageTitle;
        private EliteG19s.Windows.Controls.InfoControl infoSpotifyHelp2;
        private System.Windows.Forms.TableLayoutPanel tblSpotify;
        private EliteCheckBox chkSpotifyLoginOnStartup;
        private EliteCheckBox chkUseExternalSpotifyApp;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label3;
        private EliteCheckBox chkSpotifyEnabled;
        private System.Windows.Forms.Label label2;
        private EliteCheckBox chkSpotifyRetrievePlaylists;
        private System.Windows.Forms.Label lblUseInternalPlayer;
    }
}
