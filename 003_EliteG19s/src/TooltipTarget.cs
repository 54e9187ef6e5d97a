/*
 * Holds one tooltip's owner, trimmed text, hit and anchor rectangles and preferred placement, so a
 * caller can check with Matches whether an existing target already describes a candidate tooltip.
 */
namespace EliteG19s
{
    internal sealed class TooltipTarget
    {
        /// <summary>
        /// Reuses the hit rectangle as the anchor rectangle.
        /// </summary>
        internal TooltipTarget(object owner, string text, SharpDX.RectangleF hitBounds, TooltipPlacement preferredPlacement = TooltipPlacement.Auto)
            : this(owner, text, hitBounds, hitBounds, preferredPlacement)
        {
        }

        internal TooltipTarget(object owner, string text, SharpDX.RectangleF hitBounds, SharpDX.RectangleF anchorBounds, TooltipPlacement preferredPlacement = TooltipPlacement.Auto)
        {
            // A null owner throws, while null text becomes an empty string.
            Owner = owner ?? throw new System.ArgumentNullException(nameof(owner));
            Text = text?.Trim() ?? string.Empty;
            HitBounds = hitBounds;
            AnchorBounds = anchorBounds;
            PreferredPlacement = preferredPlacement;
        }

        internal object Owner { get; }
        internal string Text { get; }
        internal SharpDX.RectangleF HitBounds { get; private set; }
        internal SharpDX.RectangleF AnchorBounds { get; private set; }
        internal TooltipPlacement PreferredPlacement { get; }

        /// <summary>
        /// Only the geometry can change after construction; owner, text and placement stay fixed.
        /// </summary>
        internal void UpdateGeometry(SharpDX.RectangleF hitBounds, SharpDX.RectangleF anchorBounds)
        {
            HitBounds = hitBounds;
            AnchorBounds = anchorBounds;
        }

        internal bool Matches(object owner, string text, SharpDX.RectangleF hitBounds, SharpDX.RectangleF anchorBounds, TooltipPlacement preferredPlacement)
        {
            // Owner is compared by reference, and the candidate text is trimmed like the stored
            // text, so " Fuel " matches "Fuel".
            return Owner == owner &&
                   string.Equals(Text, text?.Trim() ?? string.Empty, System.StringComparison.Ordinal) &&
                   HitBounds.Equals(hitBounds) &&
                   AnchorBounds.Equals(anchorBounds) &&
                   PreferredPlacement == preferredPlacement;
        }
    }
}
