namespace EliteG19s.Windows.Pages
{
    using System.ComponentModel;
    using System.Windows.Forms;
    using EliteG19s.Windows.Controls;

    internal partial class AudioFoldersSettingsPageControl
    {
        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.panelMusicFolder = new System.Windows.Forms.Panel();
            this.lblMusicFolder = new System.Windows.Forms.Label();
            this.txtMusicFolder = new System.Windows.Forms.TextBox();
            this.btnBrowseMusicFolder = new System.Windows.Forms.Button();
            this.panelAudiobookFolder = new System.Windows.Forms.Panel();
            this.lblAudiobookFolder = new System.Windows.Forms.Label();
            this.txtAudiobookFolder = new System.Windows.Forms.TextBox();
            this.btnBrowseAudiobookFolder = new System.Windows.Forms.Button();
            this.lblAudioFoldersPageTitle = new System.Windows.Forms.Label();
            this.infoAudioFoldersHelp = new EliteG19s.Windows.Controls.InfoControl();
            this.panelMusicFolder.SuspendLayout();
            this.panelAudiobookFolder.SuspendLayout();
            this.SuspendLayout();

            // panelMusicFolder
            this.panelMusicFolder.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.panelMusicFolder.Controls.Add(this.txtMusicFolder);
            this.panelMusicFolder.Controls.Add(this.btnBrowseMusicFolder);
            this.panelMusicFolder.Location = new System.Drawing.Point(15, 88);
            this.panelMusicFolder.Name = "panelMusicFolder";
            this.panelMusicFolder.Size = new System.Drawing.Size(564, 29);
            this.panelMusicFolder.TabIndex = 3;

            // txtMusicFolder
            this.txtMusicFolder.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.txtMusicFolder.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(29)))), ((int)(((byte)(16)))), ((int)(((byte)(14)))));
            this.txtMusicFolder.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtMusicFolder.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(127)))), ((int)(((byte)(0)))));
            this.txtMusicFolder.Location = new System.Drawing.Point(0, 3);
            this.txtMusicFolder.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.txtMusicFolder.Name = "txtMusicFolder";
            this.txtMusicFolder.Size = new System.Drawing.Size(433, 26);
            this.txtMusicFolder.TabIndex = 0;

            // btnBrowseMusicFolder
            this.btnBrowseMusicFolder.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right))) ;
            this.btnBrowseMusicFolder.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(29)))), ((int)(((byte)(16)))), ((int)(((byte)(14)))));
            this.btnBrowseMusicFolder.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnBrowseMusicFolder.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(127)))), ((int)(((byte)(0)))));
            this.btnBrowseMusicFolder.Location = new System.Drawing.Point(439, 1);
            this.btnBrowseMusicFolder.Name = "btnBrowseMusicFolder";
            this.btnBrowseMusicFolder.Size = new System.Drawing.Size(122, 28);
            this.btnBrowseMusicFolder.TabIndex = 1;
            this.btnBrowseMusicFolder.Text = "Browse";
            this.btnBrowseMusicFolder.UseVisualStyleBackColor = false;
            this.btnBrowseMusicFolder.Click += new System.EventHandler(this.btnBrowseMusicFolder_Click);

            // lblMusicFolder
            this.lblMusicFolder.AutoSize = true;
            this.lblMusicFolder.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(127)))), ((int)(((byte)(0)))));
            this.lblMusicFolder.Location = new System.Drawing.Point(12, 60);
            this.lblMusicFolder.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblMusicFolder.Name = "lblMusicFolder";
            this.lblMusicFolder.Size = new System.Drawing.Size(94, 20);
            this.lblMusicFolder.TabIndex = 2;
            this.lblMusicFolder.Text = "Music folder";

            // panelAudiobookFolder
            this.panelAudiobookFolder.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.panelAudiobookFolder.Controls.Add(this.txtAudiobookFolder);
            this.panelAudiobookFolder.Controls.Add(this.btnBrowseAudiobookFolder);
            this.panelAudiobookFolder.Location = new System.Drawing.Point(15, 164);
            this.panelAudiobookFolder.Name = "panelAudiobookFolder";
            this.panelAudiobookFolder.Size = new System.Drawing.Size(564, 29);
            this.panelAudiobookFolder.TabIndex = 5;

            // txtAudiobookFolder
            this.txtAudiobookFolder.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.txtAudiobookFolder.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(29)))), ((int)(((byte)(16)))), ((int)(((byte)(14)))));
            this.txtAudiobookFolder.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtAudiobookFolder.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(127)))), ((int)(((byte)(0)))));
            this.txtAudiobookFolder.Location = new System.Drawing.Point(0, 3);
            this.txtAudiobookFolder.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.txtAudiobookFolder.Name = "txtAudiobookFolder";
            this.txtAudiobookFolder.Size = new System.Drawing.Size(433, 26);
            this.txtAudiobookFolder.TabIndex = 0;

            // btnBrowseAudiobookFolder
            this.btnBrowseAudiobookFolder.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right))) ;
            this.btnBrowseAudiobookFolder.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(29)))), ((int)(((byte)(16)))), ((int)(((byte)(14)))));
            this.btnBrowseAudiobookFolder.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnBrowseAudiobookFolder.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(127)))), ((int)(((byte)(0)))));
            this.btnBrowseAudiobookFolder.Location = new System.Drawing.Point(439, 0);
            this.btnBrowseAudiobookFolder.Name = "btnBrowseAudiobookFolder";
            this.btnBrowseAudiobookFolder.Size = new System.Drawing.Size(122, 28);
            this.btnBrowseAudiobookFolder.TabIndex = 1;
            this.btnBrowseAudiobookFolder.Text = "Browse";
            this.btnBrowseAudiobookFolder.UseVisualStyleBackColor = false;
            this.btnBrowseAudiobookFolder.Click += new System.EventHandler(this.btnBrowseAudiobookFolder_Click);

            // lblAudiobookFolder
            this.lblAudiobookFolder.AutoSize = true;
            this.lblAudiobookFolder.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(127)))), ((int)(((byte)(0)))));
            this.lblAudiobookFolder.Location = new System.Drawing.Point(12, 136);
            this.lblAudiobookFolder.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblAudiobookFolder.Name = "lblAudiobookFolder";
            this.lblAudiobookFolder.Size = new System.Drawing.Size(129, 20);
            this.lblAudiobookFolder.TabIndex = 4;
            this.lblAudiobookFolder.Text = "Audiobook folder";

            // lblAudioFoldersPageTitle
            this.lblAudioFoldersPageTitle.AutoSize = true;
            this.lblAudioFoldersPageTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblAudioFoldersPageTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(176)))), ((int)(((byte)(0)))));
            this.lblAudioFoldersPageTitle.Location = new System.Drawing.Point(12, 12);
            this.lblAudioFoldersPageTitle.Name = "lblAudioFoldersPageTitle";
            this.lblAudioFoldersPageTitle.Size = new System.Drawing.Size(225, 24);
            this.lblAudioFoldersPageTitle.TabIndex = 0;
            this.lblAudioFoldersPageTitle.Text = "Audio && Media Folders";

            // infoAudioFoldersHelp
            this.infoAudioFoldersHelp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right))) ;
            this.infoAudioFoldersHelp.BackColor = System.Drawing.Color.Transparent;
            this.infoAudioFoldersHelp.Location = new System.Drawing.Point(568, 12);
            this.infoAudioFoldersHelp.Name = "infoAudioFoldersHelp";
            this.infoAudioFoldersHelp.Size = new System.Drawing.Size(24, 24);
            this.infoAudioFoldersHelp.TabIndex = 1;
            this.infoAudioFoldersHelp.Text = "Configure folders for music and audiobooks here. Set default music and audiobook locations so the app can discover your audio library automatically.";

            // AudioFoldersSettingsPageControl
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.panelMusicFolder);
            this.Controls.Add(this.lblMusicFolder);
            this.Controls.Add(this.panelAudiobookFolder);
            this.Controls.Add(this.lblAudiobookFolder);
            this.Controls.Add(this.lblAudioFoldersPageTitle);
            this.Controls.Add(this.infoAudioFoldersHelp);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Name = "AudioFoldersSettingsPageControl";
            this.Size = new System.Drawing.Size(593, 382);
            this.panelMusicFolder.ResumeLayout(false);
            this.panelMusicFolder.PerformLayout();
            this.panelAudiobookFolder.ResumeLayout(false);
            this.panelAudiobookFolder.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        // Controls
        private Panel panelMusicFolder;
        private TextBox txtMusicFolder;
        private Button btnBrowseMusicFolder;
        private Label lblMusicFolder;
        private Panel panelAudiobookFolder;
        private TextBox txtAudiobookFolder;
        private Button btnBrowseAudiobookFolder;
        private Label lblAudiobookFolder;
        private Label lblAudioFoldersPageTitle;
        private EliteG19s.Windows.Controls.InfoControl infoAudioFoldersHelp;
    }
}
