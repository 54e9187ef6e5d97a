using System.Drawing;
using System.Windows.Forms;

namespace EliteG19s.Windows
{
    /// <summary>
    /// A flat button in the app's colours.
    /// </summary>
    public class EliteButton : Button
    {
        public EliteButton()
        {
            FlatStyle = FlatStyle.Flat;
            BackColor = Color.FromArgb(29, 16, 14);
            ForeColor = Color.FromArgb(255, 127, 0);
            FlatAppearance.BorderColor = Color.FromArgb(255, 127, 0);
            UseVisualStyleBackColor = false;
        }
    }
}
