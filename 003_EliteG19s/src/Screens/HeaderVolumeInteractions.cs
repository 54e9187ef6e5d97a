/*
 * Geometry helpers for the header volume control: decide whether the decrease and increase buttons
 * are shown, place them on either side of the volume rectangle, merge all three into cluster
 * bounds and map a header point to an action. A rectangle with no positive width and height stands
 * for a hidden button: it never matches a point and never widens the cluster.
 */
using SharpDX;
using System;

namespace EliteG19s.Screens
{
    internal static class HeaderVolumeInteractions
    {
        internal const float AdjustButtonGap = 0f;

        const float AdjustButtonHorizontalPadding = 6f;
        const float AdjustButtonTop = 2f;
        const float AdjustButtonBottomPadding = 2f;

        /// <summary>
        /// The adjust buttons appear only on large displays wider than 320.
        /// </summary>
        internal static bool ShouldShowAdjustButtons(bool isLargeDisplay, float displayWidth)
        {
            return isLargeDisplay && displayWidth > 320f;
        }

        /// <summary>
        /// Example: with a 24-high header and an 8-wide glyph, each button is 20 by 20 at y = 2.
        /// Increase starts at volumeRect.Right and decrease ends at volumeRect.Left, since the gap
        /// is 0. An empty rectangle comes back when there is no glyph or the header is 4 or less
        /// high.
        /// </summary>
        internal static RectangleF CreateAdjustButtonRect(RectangleF volumeRect, float headerHeight, float glyphWidth, bool isIncrease)
        {
            if (glyphWidth <= 0f || headerHeight <= (AdjustButtonTop + AdjustButtonBottomPadding))
            {
                return RectangleF.Empty;
            }

            float buttonWidth = glyphWidth + (AdjustButtonHorizontalPadding * 2f);
            float buttonHeight = headerHeight - AdjustButtonTop - AdjustButtonBottomPadding;
            float x = isIncrease
                ? volumeRect.Right + AdjustButtonGap
                : volumeRect.Left - AdjustButtonGap - buttonWidth;

            return new RectangleF(x, AdjustButtonTop, buttonWidth, buttonHeight);
        }

        internal static RectangleF CreateClusterRect(RectangleF volumeRect, RectangleF decreaseRect, RectangleF increaseRect)
        {
            float left = volumeRect.Left;
            float top = volumeRect.Top;
            float right = volumeRect.Right;
            float bottom = volumeRect.Bottom;

            ExpandBounds(decreaseRect, ref left, ref top, ref right, ref bottom);
            ExpandBounds(increaseRect, ref left, ref top, ref right, ref bottom);

            return new RectangleF(left, top, Math.Max(0f, right - left), Math.Max(0f, bottom - top));
        }

        /// <summary>
        /// Points outside the header band are ignored. The buttons are tested before the volume
        /// rectangle, so a button wins wherever they overlap.
        /// </summary>
        internal static HeaderVolumeAction HitTest(
            RectangleF volumeRect,
            RectangleF decreaseRect,
            RectangleF increaseRect,
            float headerHeight,
            float x,
            float y)
        {
            if (y < 0f || y >= headerHeight)
            {
                return HeaderVolumeAction.None;
            }

            if (Contains(decreaseRect, x, y))
            {
                return HeaderVolumeAction.DecreaseMediaVolume;
            }

            if (Contains(increaseRect, x, y))
            {
                return HeaderVolumeAction.IncreaseMediaVolume;
            }

            if (Contains(volumeRect, x, y))
            {
                return HeaderVolumeAction.OpenMenu;
            }

            return HeaderVolumeAction.None;
        }

        internal static bool Contains(RectangleF rect, float x, float y)
        {
            // Right and bottom edges are excluded. With a zero gap, x equal to volumeRect.Right
            // therefore hits only the increase button.
            return HasArea(rect)
                   && x >= rect.Left
                   && x < rect.Right
                   && y >= rect.Top
                   && y < rect.Bottom;
        }

        private static bool HasArea(RectangleF rect)
        {
            return rect.Width > 0f && rect.Height > 0f;
        }

        private static void ExpandBounds(RectangleF rect, ref float left, ref float top, ref float right, ref float bottom)
        {
            if (!HasArea(rect))
            {
                return;
            }

            left = Math.Min(left, rect.Left);
            top = Math.Min(top, rect.Top);
            right = Math.Max(right, rect.Right);
            bottom = Math.Max(bottom, rect.Bottom);
        }
    }
}
