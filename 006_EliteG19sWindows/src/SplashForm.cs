using System;
using System.Drawing;
using System.Windows.Forms;

namespace EliteG19s.Windows
{
    /// <summary>
    /// Shown while ScreenManager starts its services; each stage reports through UpdateStatus.
    /// </summary>
    internal sealed class SplashForm : Form, ISplashScreen
    {
        private readonly Label lblStatus = new() { Dock = DockStyle.Bottom, Height = 32, TextAlign = ContentAlignment.MiddleCenter, Text = "Starting..." };

        public SplashForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            ClientSize = new Size(480, 260);
            BackColor = Color.FromArgb(10, 8, 9);
            ForeColor = Color.FromArgb(255, 127, 0);
            Font = new Font("Microsoft Sans Serif", 11F);
            Text = EliteG19sOptions.AppName;
            Controls.Add(new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = Properties.Resources.appicon_640 });
            Controls.Add(new Label { Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.MiddleCenter, Text = $"{EliteG19sOptions.AppName} {AppVersion.CurrentText}", Font = new Font("Microsoft Sans Serif", 14F, FontStyle.Bold), ForeColor = Color.FromArgb(255, 176, 0) });
            Controls.Add(lblStatus);
        }

        /// <summary>
        /// Startup runs on the thread that owns this form and blocks its message loop, so the label
        /// is repainted at once; calls from other threads are queued to the form.
        /// </summary>
        public void UpdateStatus(string message)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(() => UpdateStatus(message))); }
                catch (InvalidOperationException) { }
                return;
            }
            lblStatus.Text = message;
            lblStatus.Refresh();
        }
    }
}
