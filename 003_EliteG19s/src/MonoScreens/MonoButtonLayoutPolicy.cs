/*
 * Fixed horizontal geometry for four buttons across a 160-unit-wide mono screen: the pixel center
 * of each button, and a seven-column grid whose 35-wide even columns hold the buttons and whose
 * 7-wide odd columns space them apart.
 */
namespace EliteG19s.MonoScreens
{
    internal static class MonoButtonLayoutPolicy
    {
        internal const int LogicalWidth = 160;
        internal const int GlyphTop = 40;
        internal const int GlyphWidth = 5;
        internal const int GlyphHeight = 3;

        private static readonly int[] ButtonCenters = { 17, 59, 101, 143 };
        internal static readonly int[] ControlColumnWidths = { 35, 7, 35, 7, 35, 7, 34 };

        internal static int GetButtonCenter(int buttonIndex)
        {
            return ButtonCenters[buttonIndex];
        }

        internal static int GetControlColumn(int buttonIndex)
        {
            // Button 1 maps to column 2, which spans 42 to 77 and so is centered at the 59 listed
            // for that button.
            return buttonIndex * 2;
        }
    }
}
