namespace EliteG19s.Windows.Pages
{
    partial class MusicOptionsSettingsPageControl
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblMusicOptionsPageTitle;
        private Controls.InfoControl infoMusicOptionsHelp;
        private Controls.EliteScrollPanel scrollPanelMusic;
        private System.Windows.Forms.TableLayoutPanel tblMusicOptions;
        private System.Windows.Forms.Label lblPauseMusicOnFSDJump;
        private EliteCheckBox chkPauseMusicOnFSDJump;
        private System.Windows.Forms.Label lblPauseMusicOnSpeech;
        private EliteCheckBox chkPauseMusicOnSpeech;
        private System.Windows.Forms.Label lblPauseMusicOnDocked;
        private EliteCheckBox chkPauseMusicOnTraffic;
        private System.Windows.Forms.Label lblPauseMusicOnTraffic;
        private EliteCheckBox chkPauseMusicOnDocked;
        private System.Windows.Forms.Label lblPauseMusicOnNormalSpace;
        private EliteCheckBox chkPauseMusicOnNormalSpace;
        private System.Windows.Forms.Label lblPauseMusicOnDanger;
        private EliteCheckBox chkPauseMusicOnDanger;
        private System.Windows.Forms.Label lblPauseMusicOnVessel;
        private EliteCheckBox chkPauseMusicOnVessel;
        private System.Windows.Forms.Label lblPauseMusicOnFoot;
        private EliteCheckBox chkPauseMusicOnFoot;
        private System.Windows.Forms.Label lblShowSongTicker;
        private EliteCheckBox chkShowSongTicker;
        private System.Windows.Forms.Label lblAutoShowVisualization;
        private EliteCheckBox chkAutoShowVisualization;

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
            this.lblMusicOptionsPageTitle = new System.Windows.Forms.Label();
            this.infoMusicOptionsHelp = new Controls.InfoControl();
            this.scrollPanelMusic = new Controls.EliteScrollPanel();
            this.tblMusicOptions = new System.Windows.Forms.TableLayoutPanel();
            this.lblPauseMusicOnFSDJump = new System.Windows.Forms.Label();
            this.chkPauseMusicOnFSDJump = new EliteCheckBox();
            this.lblPauseMusicOnSpeech = new System.Windows.Forms.Label();
            this.chkPauseMusicOnSpeech = new EliteCheckBox();
            this.lblPauseMusicOnTraffic = new System.Windows.Forms.Label();
            this.chkPauseMusicOnTraffic = new EliteCheckBox();
            this.lblPauseMusicOnDocked = new System.Windows.Forms.Label();
            this.chkPauseMusicOnDocked = new EliteCheckBox();
            this.lblPauseMusicOnNormalSpace = new System.Windows.Forms.Label();
            this.chkPauseMusicOnNormalSpace = new EliteCheckBox();
            this.lblPauseMusicOnDanger = new System.Windows.Forms.Label();
            this.chkPauseMusicOnDanger = new EliteCheckBox();
            this.lblPauseMusicOnVessel = new System.Windows.Forms.Label();
            this.chkPauseMusicOnVessel = new EliteCheckBox();
            this.lblPauseMusicOnFoot = new System.Windows.Forms.Label();
            this.chkPauseMusicOnFoot = new EliteCheckBox();
            this.lblShowSongTicker = new System.Windows.Forms.Label();
            this.chkShowSongTicker = new EliteCheckBox();
            this.lblAutoShowVisualization = new System.Windows.Forms.Label();
            this.chkAutoShowVisualization = new EliteCheckBox();
            this.scrollPanelMusic.SuspendLayout();
            this.tblMusicOptions.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblMusicOptionsPageTitle
            // 
            this.lblMusicOptionsPageTitle.AutoSize = true;
            this.lblMusicOptionsPageTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.lblMusicOptionsPageTitle.ForeColor = System.Drawing.Color.FromArgb(255, 176, 0);
            this.lblMusicOptionsPageTitle.Location = new System.Drawing.Point(12, 12);
            this.lblMusicOptionsPageTitle.Margin = new System.Windows.Forms.Padding(3, 0, 3, 8);
            this.lblMusicOptionsPageTitle.Name = "lblMusicOptionsPageTitle";
            this.lblMusicOptionsPageTitle.Size = new System.Drawing.Size(143, 24);
            this.lblMusicOptionsPageTitle.TabIndex = 0;
            this.lblMusicOptionsPageTitle.Text = "Music Options";
            // 
            // infoMusicOptionsHelp
            // 
            this.infoMusicOptionsHelp.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.infoMusicOptionsHelp.BackColor = System.Drawing.Color.Transparent;
            this.infoMusicOptionsHelp.Location = new System.Drawing.Point(568, 12);
            this.infoMusicOptionsHelp.Name = "infoMusicOptionsHelp";
            this.infoMusicOptionsHelp.Size = new System.Drawing.Size(24, 24);
            this.infoMusicOptionsHelp.TabIndex = 1;
            // 
            // scrollPanelMusic
            // 
            this.scrollPanelMusic.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.scrollPanelMusic.AutoScroll = true;
            this.scrollPanelMusic.BackColor = System.Drawing.Color.Transparent;
            this.scrollPanelMusic.Controls.Add(this.tblMusicOptions);
            this.scrollPanelMusic.Location = new System.Drawing.Point(0, 48);
            this.scrollPanelMusic.Name = "scrollPanelMusic";
            this.scrollPanelMusic.Size = new System.Drawing.Size(593, 333);
            this.scrollPanelMusic.TabIndex = 2;
            // 
            // tblMusicOptions
            // 
            this.tblMusicOptions.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.tblMusicOptions.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowOnly;
            this.tblMusicOptions.BackColor = System.Drawing.Color.Transparent;
            this.tblMusicOptions.ColumnCount = 2;
            this.tblMusicOptions.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 60F));
            this.tblMusicOptions.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 40F));
            this.tblMusicOptions.Controls.Add(this.lblPauseMusicOnFSDJump, 0, 0);
            this.tblMusicOptions.Controls.Add(this.chkPauseMusicOnFSDJump, 1, 0);
            this.tblMusicOptions.Controls.Add(this.lblPauseMusicOnSpeech, 0, 1);
            this.tblMusicOptions.Controls.Add(this.chkPauseMusicOnSpeech, 1, 1);
            this.tblMusicOptions.Controls.Add(this.lblPauseMusicOnTraffic, 0, 2);
            this.tblMusicOptions.Controls.Add(this.chkPauseMusicOnTraffic, 1, 2);
            this.tblMusicOptions.Controls.Add(this.lblPauseMusicOnDocked, 0, 3);
            this.tblMusicOptions.Controls.Add(this.chkPauseMusicOnDocked, 1, 3);
            this.tblMusicOptions.Controls.Add(this.lblPauseMusicOnNormalSpace, 0, 4);
            this.tblMusicOptions.Controls.Add(this.chkPauseMusicOnNormalSpace, 1, 4);
            this.tblMusicOptions.Controls.Add(this.lblPauseMusicOnDanger, 0, 5);
            this.tblMusicOptions.Controls.Add(this.chkPauseMusicOnDanger, 1, 5);
            this.tblMusicOptions.Controls.Add(this.lblPauseMusicOnVessel, 0, 6);
            this.tblMusicOptions.Controls.Add(this.chkPauseMusicOnVessel, 1, 6);
            this.tblMusicOptions.Controls.Add(this.lblPauseMusicOnFoot, 0, 7);
            this.tblMusicOptions.Controls.Add(this.chkPauseMusicOnFoot, 1, 7);
            this.tblMusicOptions.Controls.Add(this.lblShowSongTicker, 0, 8);
            this.tblMusicOptions.Controls.Add(this.chkShowSongTicker, 1, 8);
            this.tblMusicOptions.Controls.Add(this.lblAutoShowVisualization, 0, 9);
            this.tblMusicOptions.Controls.Add(this.chkAutoShowVisualization, 1, 9);
            this.tblMusicOptions.Location = new System.Drawing.Point(12, 4);
            this.tblMusicOptions.Margin = new System.Windows.Forms.Padding(0);
            this.tblMusicOptions.Name = "tblMusicOptions";
            this.tblMusicOptions.RowCount = 11;
            this.tblMusicOptions.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblMusicOptions.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblMusicOptions.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblMusicOptions.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblMusicOptions.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblMusicOptions.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblMusicOptions.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblMusicOptions.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblMusicOptions.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblMusicOptions.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tblMusicOptions.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tblMusicOptions.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tblMusicOptions.Size = new System.Drawing.Size(530, 422);
            this.tblMusicOptions.TabIndex = 0;
            // 
            // lblPauseMusicOnFSDJump
            // 
            this.lblPauseMusicOnFSDJump.AutoSize = true;
            this.lblPauseMusicOnFSDJump.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblPauseMusicOnFSDJump.Location = new System.Drawing.Point(3, 8);
            this.lblPauseMusicOnFSDJump.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblPauseMusicOnFSDJump.Name = "lblPauseMusicOnFSDJump";
            this.lblPauseMusicOnFSDJump.Size = new System.Drawing.Size(196, 20);
            this.lblPauseMusicOnFSDJump.TabIndex = 0;
            this.lblPauseMusicOnFSDJump.Text = "Pause music on FSD jump";
            // 
            // chkPauseMusicOnFSDJump
            // 
            this.chkPauseMusicOnFSDJump.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkPauseMusicOnFSDJump.AutoSize = true;
            this.chkPauseMusicOnFSDJump.BackColor = System.Drawing.Color.Transparent;
            this.chkPauseMusicOnFSDJump.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkPauseMusicOnFSDJump.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkPauseMusicOnFSDJump.Location = new System.Drawing.Point(321, 8);
            this.chkPauseMusicOnFSDJump.Name = "chkPauseMusicOnFSDJump";
            this.chkPauseMusicOnFSDJump.Size = new System.Drawing.Size(19, 19);
            this.chkPauseMusicOnFSDJump.TabIndex = 1;
            // 
            // lblPauseMusicOnSpeech
            // 
            this.lblPauseMusicOnSpeech.AutoSize = true;
            this.lblPauseMusicOnSpeech.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblPauseMusicOnSpeech.Location = new System.Drawing.Point(3, 44);
            this.lblPauseMusicOnSpeech.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblPauseMusicOnSpeech.Name = "lblPauseMusicOnSpeech";
            this.lblPauseMusicOnSpeech.Size = new System.Drawing.Size(177, 20);
            this.lblPauseMusicOnSpeech.TabIndex = 2;
            this.lblPauseMusicOnSpeech.Text = "Pause music on speech";
            // 
            // chkPauseMusicOnSpeech
            // 
            this.chkPauseMusicOnSpeech.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkPauseMusicOnSpeech.AutoSize = true;
            this.chkPauseMusicOnSpeech.BackColor = System.Drawing.Color.Transparent;
            this.chkPauseMusicOnSpeech.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkPauseMusicOnSpeech.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkPauseMusicOnSpeech.Location = new System.Drawing.Point(321, 44);
            this.chkPauseMusicOnSpeech.Name = "chkPauseMusicOnSpeech";
            this.chkPauseMusicOnSpeech.Size = new System.Drawing.Size(19, 19);
            this.chkPauseMusicOnSpeech.TabIndex = 3;
            // 
            // lblPauseMusicOnTraffic
            // 
            this.lblPauseMusicOnTraffic.AutoSize = true;
            this.lblPauseMusicOnTraffic.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblPauseMusicOnTraffic.Location = new System.Drawing.Point(3, 80);
            this.lblPauseMusicOnTraffic.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblPauseMusicOnTraffic.Name = "lblPauseMusicOnTraffic";
            this.lblPauseMusicOnTraffic.Size = new System.Drawing.Size(177, 20);
            this.lblPauseMusicOnTraffic.TabIndex = 2;
            this.lblPauseMusicOnTraffic.Text = "Pause music on traffic";
            // 
            // chkPauseMusicOnTraffic
            // 
            this.chkPauseMusicOnTraffic.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkPauseMusicOnTraffic.AutoSize = true;
            this.chkPauseMusicOnTraffic.BackColor = System.Drawing.Color.Transparent;
            this.chkPauseMusicOnTraffic.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkPauseMusicOnTraffic.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkPauseMusicOnTraffic.Location = new System.Drawing.Point(321, 80);
            this.chkPauseMusicOnTraffic.Name = "chkPauseMusicOnTraffic";
            this.chkPauseMusicOnTraffic.Size = new System.Drawing.Size(19, 19);
            this.chkPauseMusicOnTraffic.TabIndex = 3;
            // 
            // lblPauseMusicOnDocked
            // 
            this.lblPauseMusicOnDocked.AutoSize = true;
            this.lblPauseMusicOnDocked.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblPauseMusicOnDocked.Location = new System.Drawing.Point(3, 116);
            this.lblPauseMusicOnDocked.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblPauseMusicOnDocked.Name = "lblPauseMusicOnDocked";
            this.lblPauseMusicOnDocked.Size = new System.Drawing.Size(197, 20);
            this.lblPauseMusicOnDocked.TabIndex = 4;
            this.lblPauseMusicOnDocked.Text = "Pause music when docked";
            // 
            // chkPauseMusicOnDocked
            // 
            this.chkPauseMusicOnDocked.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkPauseMusicOnDocked.AutoSize = true;
            this.chkPauseMusicOnDocked.BackColor = System.Drawing.Color.Transparent;
            this.chkPauseMusicOnDocked.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkPauseMusicOnDocked.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkPauseMusicOnDocked.Location = new System.Drawing.Point(321, 116);
            this.chkPauseMusicOnDocked.Name = "chkPauseMusicOnDocked";
            this.chkPauseMusicOnDocked.Size = new System.Drawing.Size(19, 19);
            this.chkPauseMusicOnDocked.TabIndex = 5;
            // 
            // lblPauseMusicOnNormalSpace
            // 
            this.lblPauseMusicOnNormalSpace.AutoSize = true;
            this.lblPauseMusicOnNormalSpace.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblPauseMusicOnNormalSpace.Location = new System.Drawing.Point(3, 152);
            this.lblPauseMusicOnNormalSpace.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblPauseMusicOnNormalSpace.Name = "lblPauseMusicOnNormalSpace";
            this.lblPauseMusicOnNormalSpace.Size = new System.Drawing.Size(256, 20);
            this.lblPauseMusicOnNormalSpace.TabIndex = 6;
            this.lblPauseMusicOnNormalSpace.Text = "Pause music when in normal space";
            // 
            // chkPauseMusicOnNormalSpace
            // 
            this.chkPauseMusicOnNormalSpace.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkPauseMusicOnNormalSpace.AutoSize = true;
            this.chkPauseMusicOnNormalSpace.BackColor = System.Drawing.Color.Transparent;
            this.chkPauseMusicOnNormalSpace.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkPauseMusicOnNormalSpace.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkPauseMusicOnNormalSpace.Location = new System.Drawing.Point(321, 152);
            this.chkPauseMusicOnNormalSpace.Name = "chkPauseMusicOnNormalSpace";
            this.chkPauseMusicOnNormalSpace.Size = new System.Drawing.Size(19, 19);
            this.chkPauseMusicOnNormalSpace.TabIndex = 7;
            // 
            // lblPauseMusicOnDanger
            // 
            this.lblPauseMusicOnDanger.AutoSize = true;
            this.lblPauseMusicOnDanger.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblPauseMusicOnDanger.Location = new System.Drawing.Point(3, 188);
            this.lblPauseMusicOnDanger.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblPauseMusicOnDanger.Name = "lblPauseMusicOnDanger";
            this.lblPauseMusicOnDanger.Size = new System.Drawing.Size(211, 20);
            this.lblPauseMusicOnDanger.TabIndex = 8;
            this.lblPauseMusicOnDanger.Text = "Pause music when in danger";
            // 
            // chkPauseMusicOnDanger
            // 
            this.chkPauseMusicOnDanger.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkPauseMusicOnDanger.AutoSize = true;
            this.chkPauseMusicOnDanger.BackColor = System.Drawing.Color.Transparent;
            this.chkPauseMusicOnDanger.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkPauseMusicOnDanger.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkPauseMusicOnDanger.Location = new System.Drawing.Point(321, 188);
            this.chkPauseMusicOnDanger.Name = "chkPauseMusicOnDanger";
            this.chkPauseMusicOnDanger.Size = new System.Drawing.Size(19, 19);
            this.chkPauseMusicOnDanger.TabIndex = 9;
            // 
            // lblPauseMusicOnVessel
            // 
            this.lblPauseMusicOnVessel.AutoSize = true;
            this.lblPauseMusicOnVessel.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblPauseMusicOnVessel.Location = new System.Drawing.Point(3, 224);
            this.lblPauseMusicOnVessel.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblPauseMusicOnVessel.Name = "lblPauseMusicOnVessel";
            this.lblPauseMusicOnVessel.Size = new System.Drawing.Size(218, 20);
            this.lblPauseMusicOnVessel.TabIndex = 10;
            this.lblPauseMusicOnVessel.Text = "Pause music when in a vessel";
            // 
            // chkPauseMusicOnVessel
            // 
            this.chkPauseMusicOnVessel.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkPauseMusicOnVessel.AutoSize = true;
            this.chkPauseMusicOnVessel.BackColor = System.Drawing.Color.Transparent;
            this.chkPauseMusicOnVessel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkPauseMusicOnVessel.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkPauseMusicOnVessel.Location = new System.Drawing.Point(321, 224);
            this.chkPauseMusicOnVessel.Name = "chkPauseMusicOnVessel";
            this.chkPauseMusicOnVessel.Size = new System.Drawing.Size(19, 19);
            this.chkPauseMusicOnVessel.TabIndex = 11;
            // 
            // lblPauseMusicOnFoot
            // 
            this.lblPauseMusicOnFoot.AutoSize = true;
            this.lblPauseMusicOnFoot.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblPauseMusicOnFoot.Location = new System.Drawing.Point(3, 260);
            this.lblPauseMusicOnFoot.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblPauseMusicOnFoot.Name = "lblPauseMusicOnFoot";
            this.lblPauseMusicOnFoot.Size = new System.Drawing.Size(195, 20);
            this.lblPauseMusicOnFoot.TabIndex = 12;
            this.lblPauseMusicOnFoot.Text = "Pause music when on foot";
            // 
            // chkPauseMusicOnFoot
            // 
            this.chkPauseMusicOnFoot.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkPauseMusicOnFoot.AutoSize = true;
            this.chkPauseMusicOnFoot.BackColor = System.Drawing.Color.Transparent;
            this.chkPauseMusicOnFoot.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkPauseMusicOnFoot.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkPauseMusicOnFoot.Location = new System.Drawing.Point(321, 260);
            this.chkPauseMusicOnFoot.Name = "chkPauseMusicOnFoot";
            this.chkPauseMusicOnFoot.Size = new System.Drawing.Size(19, 19);
            this.chkPauseMusicOnFoot.TabIndex = 13;
            // 
            // lblShowSongTicker
            // 
            this.lblShowSongTicker.AutoSize = true;
            this.lblShowSongTicker.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblShowSongTicker.Location = new System.Drawing.Point(3, 296);
            this.lblShowSongTicker.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblShowSongTicker.Name = "lblShowSongTicker";
            this.lblShowSongTicker.Size = new System.Drawing.Size(272, 20);
            this.lblShowSongTicker.TabIndex = 14;
            this.lblShowSongTicker.Text = "Show song ticker at bottom of screen";
            // 
            // chkShowSongTicker
            // 
            this.chkShowSongTicker.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkShowSongTicker.AutoSize = true;
            this.chkShowSongTicker.BackColor = System.Drawing.Color.Transparent;
            this.chkShowSongTicker.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkShowSongTicker.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkShowSongTicker.Location = new System.Drawing.Point(321, 296);
            this.chkShowSongTicker.Name = "chkShowSongTicker";
            this.chkShowSongTicker.Size = new System.Drawing.Size(19, 19);
            this.chkShowSongTicker.TabIndex = 15;
            // 
            // lblAutoShowVisualization
            // 
            this.lblAutoShowVisualization.AutoSize = true;
            this.lblAutoShowVisualization.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblAutoShowVisualization.Location = new System.Drawing.Point(3, 332);
            this.lblAutoShowVisualization.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.lblAutoShowVisualization.Name = "lblAutoShowVisualization";
            this.lblAutoShowVisualization.Size = new System.Drawing.Size(280, 40);
            this.lblAutoShowVisualization.TabIndex = 16;
            this.lblAutoShowVisualization.Text = "Show audio visualization when playing music";
            // 
            // chkAutoShowVisualization
            // 
            this.chkAutoShowVisualization.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkAutoShowVisualization.AutoSize = true;
            this.chkAutoShowVisualization.BackColor = System.Drawing.Color.Transparent;
            this.chkAutoShowVisualization.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkAutoShowVisualization.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkAutoShowVisualization.Location = new System.Drawing.Point(321, 342);
            this.chkAutoShowVisualization.Name = "chkAutoShowVisualization";
            this.chkAutoShowVisualization.Size = new System.Drawing.Size(19, 19);
            this.chkAutoShowVisualization.TabIndex = 17;
            // 
            // MusicOptionsSettingsPageControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.lblMusicOptionsPageTitle);
            this.Controls.Add(this.infoMusicOptionsHelp);
            this.Controls.Add(this.scrollPanelMusic);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.Name = "MusicOptionsSettingsPageControl";
            this.Size = new System.Drawing.Size(593, 381);
            this.scrollPanelMusic.ResumeLayout(false);
            this.tblMusicOptions.ResumeLayout(false);
            this.tblMusicOptions.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
