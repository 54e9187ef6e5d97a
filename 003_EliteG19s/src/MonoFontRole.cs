/*
 * Names three font roles: compact, prose and numeric text.
 */
using System.Drawing.Text;
 using SD = System.Drawing;
using SDI = System.Drawing.Imaging;

namespace EliteG19s
{
    enum MonoFontRole
    {
        Compact,
        Prose,
        Numeric
    }
}
