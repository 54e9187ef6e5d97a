namespace EliteG19s.Windows.Pages
{
    partial class SpotifyPlaylistsSettingsPageControl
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
            this.lstSpotifyPlaylists = new EliteG19s.Windows.Controls.ReorderableListControl<EliteG19s.Windows.Controls.SpotifyPlaylistListItem, EliteG19s.Spotify.SpotifyPlaylist>();
            this.lblSpotifyPlaylistsPageTitle = new System.Windows.Forms.Label();
            this.infoSpotifyHelp = new EliteG19s.Windows.Controls.InfoControl();
            this.SuspendLayout();
            // 
            // lstSpotifyPlaylists
            // 
            this.lstSpotifyPlaylists.BackColor = System.Drawing.Color.Transparent;
            this.lstSpotifyPlaylists.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Bottom;
            this.lstSpotifyPlaylists.Location = new System.Drawing.Point(0, 62);
            this.lstSpotifyPlaylists.Name = "lstSpotifyPlaylists";
            this.lstSpotifyPlaylists.Size = new System.Drawing.Size(593, 319);
            this.lstSpotifyPlaylists.TabIndex = 1;
            // 
            // lblSpotifyPlaylistsPageTitle
            // 
            this.lblSpotifyPlaylistsPageTitle.AutoSize = true;
            this.lblSpotifyPlaylistsPageTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.lblSpotifyPlaylistsPageTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(176)))), ((int)(((byte)(0)))));
            this.lblSpotifyPlaylistsPageTitle.Location = new System.Drawing.Point(12, 12);
            this.lblSpotifyPlaylistsPageTitle.Name = "lblSpotifyPlaylistsPageTitle";
            this.lblSpotifyPlaylistsPageTitle.Size = new System.Drawing.Size(152, 24);
            this.lblSpotifyPlaylistsPageTitle.TabIndex = 0;
            this.lblSpotifyPlaylistsPageTitle.Text = "Spotify Playlists";
            // 
            // infoSpotifyHelp
            // 
            this.infoSpotifyHelp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.infoSpotifyHelp.BackColor = System.Drawing.Color.Transparent;
            this.infoSpotifyHelp.Location = new System.Drawing.Point(568, 12);
            this.infoSpotifyHelp.Name = "infoSpotifyHelp";
            this.infoSpotifyHelp.Size = new System.Drawing.Size(24, 24);
            this.infoSpotifyHelp.TabIndex = 2;
            this.infoSpotifyHelp.Text = "Manage Spotify playlists and playback options here. Add or remove playlists, then select Spotify from the app when you want background listening.";
            // 
            // SpotifyPlaylistsSettingsPageControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.lstSpotifyPlaylists);
            this.Controls.Add(this.lblSpotifyPlaylistsPageTitle);
            this.Controls.Add(this.infoSpotifyHelp);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.Name = "SpotifyPlaylistsSettingsPageControl";
            this.Size = new System.Drawing.Size(593, 381);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private EliteG19s.Windows.Controls.ReorderableListControl<EliteG19s.Windows.Controls.SpotifyPlaylistListItem, EliteG19s.Spotify.SpotifyPlaylist> lstSpotifyPlaylists;
        private System.Windows.Forms.Label lblSpotifyPlaylistsPageTitle;
        private EliteG19s.Windows.Controls.InfoControl infoSpotifyHelp;

        #endregion
    }
}
