/*
 * Builds a fixed-size dialog in code: a logo, a prompt label and one text box above OK and Cancel,
 * with Enter and Escape mapped to those buttons through AcceptButton and CancelButton. The caller
 * sets Title, Prompt and Code before showing it and reads Code after an OK result; both buttons
 * are exposed so their text and position can be changed.
 */
using System.Drawing;

namespace EliteG19s
{
    /// <summary>Asks for a code or key (sign-in confirmation code, EDSM or Inara API key) under a prompt; OK or Cancel.</summary>
    public class CompanionConfirmationCodeForm : Form
    {
        private readonly Label promptLabel = new() { Left = 60, Top = 15, Width = 390, Height = 40 };
        private readonly TextBox codeBox = new() { Left = 60, Top = 60, Width = 390 };

        public CompanionConfirmationCodeForm(ScreenManager screenManager)
        {
            Title = EliteG19sOptions.AppName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            // Cancel's right edge at 360 + 90 = 450 leaves a 20-pixel margin in the 470-wide
            // client area.
            ClientSize = new Size(470, 135);
            BtnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 264, Top = 95, Width = 90 };
            BtnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 360, Top = 95, Width = 90 };
            // A null screen manager or DX manager leaves the picture box empty.
            var logo = new PictureBox { Left = 15, Top = 15, Width = 32, Height = 32, SizeMode = PictureBoxSizeMode.Zoom, Image = screenManager?.DXManager?.GetTransformedLogo() };
            Controls.AddRange([logo, promptLabel, codeBox, BtnOk, BtnCancel]);
            AcceptButton = BtnOk;
            CancelButton = BtnCancel;
            // A wider Cancel button (moved left by the caller) pushes OK to its left.
            BtnCancel.LocationChanged += (_, _) => BtnOk.Left = Math.Min(BtnOk.Left, BtnCancel.Left - BtnOk.Width - 6);
        }

        public Button BtnOk { get; }
        public Button BtnCancel { get; }

        public string Title { get => Text; set => Text = value; }
        public string Prompt { get => promptLabel.Text; set => promptLabel.Text = value; }
        /// <summary>
        /// Null is stored as an empty string.
        /// </summary>
        public string Code { get => codeBox.Text; set => codeBox.Text = value ?? string.Empty; }
    }
}
