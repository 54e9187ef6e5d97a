using System.Drawing;

namespace EliteG19s
{
    /// <summary>Asks for a password (shown masked) under a prompt, with the app's logo; OK or Cancel.</summary>
    public class PasswordForm : Form
    {
        private readonly Label promptLabel = new() { Left = 60, Top = 15, Width = 360, Height = 40 };
        private readonly TextBox passwordBox = new() { Left = 60, Top = 60, Width = 360, UseSystemPasswordChar = true };

        public PasswordForm(SharpDXManager dxManager)
        {
            Text = EliteG19sOptions.AppName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            ClientSize = new Size(440, 135);
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 234, Top = 95, Width = 90 };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 330, Top = 95, Width = 90 };
            var logo = new PictureBox { Left = 15, Top = 15, Width = 32, Height = 32, SizeMode = PictureBoxSizeMode.Zoom, Image = dxManager?.GetTransformedLogo() };
            Controls.AddRange([logo, promptLabel, passwordBox, ok, cancel]);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public string Prompt { get => promptLabel.Text; set => promptLabel.Text = value; }

        public string PasswordPlain => passwordBox.Text;
    }
}
