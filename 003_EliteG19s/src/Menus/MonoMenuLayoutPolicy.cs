namespace EliteG19s.Menus
{
    using System;

    /// <summary>
    /// Keeps monochrome menu rows in the established list-style geometry.
    /// </summary>
    internal static class MonoMenuLayoutPolicy
    {
        internal const float TextMaxHeight = 14f;

        /// <summary>
        /// The established spacing and row cadence for list menus.
        /// </summary>
        internal const float NormalRowHeight = 14f;
        internal const float RowSpacing = 5f;

        /// <summary>
        /// Calculates row count using one-line rows plus one spacer.
        /// </summary>
        internal static int RowsPerScreen(int displayHeight)
        {
            float cellHeight = NormalRowHeight + RowSpacing;
            // One RowSpacing is added because the last row needs no spacer after it. Example:
            // height 240 gives (240+5)/19 = 12.9, which is 12 rows. The result is never below 1.
            return Math.Max(1, (int)Math.Floor((displayHeight + RowSpacing) / cellHeight));
        }

        /// <summary>
        /// Colour menu buttons scale with the display height up to a fixed maximum.
        /// </summary>
        internal static float ColorButtonHeight(int displayHeight)
        {
            // Example: height 240 gives 24. The cap of 60 applies from height 600 upwards.
            return Math.Min(60f, displayHeight / 10f);
        }
    }
}
