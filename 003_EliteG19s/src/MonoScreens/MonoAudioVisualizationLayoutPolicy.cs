/*
 * Lays out an audio bar visualizer: the canvas is the whole display minus a 4-unit strip at the
 * bottom, divided into 32 equal slots. Each slot holds one bar followed by a gap of 30% of the
 * slot width. Bars stand on the canvas bottom and grow upward by their given height.
 */
using SharpDX;
using System;
using System.Linq;

namespace EliteG19s.MonoScreens
{
    internal static class MonoAudioVisualizationLayoutPolicy
    {
        internal static readonly int BarCount = 32;
        internal const float BottomMargin = 4f;
        internal const float BarSpacingRatio = 0.3f;

        /// <summary>
        /// The width and the reduced height are clamped at zero, so a display shorter than the
        /// bottom margin gets a zero-height canvas.
        /// </summary>
        internal static RectangleF GetCanvasBounds(float displayWidth, float displayHeight)
        {
            return new RectangleF(
                0f,
                0f,
                Math.Max(0f, displayWidth),
                Math.Max(0f, displayHeight - BottomMargin));
        }

        internal static MonoAudioVisualizationLayout Measure(float displayWidth, float displayHeight)
        {
            return Measure(GetCanvasBounds(displayWidth, displayHeight));
        }

        internal static MonoAudioVisualizationLayout Measure(RectangleF canvasBounds)
        {
            // A 160-wide canvas gives slots 5 wide, with 1.5 of spacing and bars 3.5 wide. The 32
            // slots fill the width exactly, so leftMargin comes out as the canvas Left, give or
            // take float rounding.
            float slotWidth = canvasBounds.Width / BarCount;
            float barSpacing = BarSpacingRatio * slotWidth;
            float barWidth = slotWidth - barSpacing;
            float leftMargin = canvasBounds.Left + (canvasBounds.Width - (BarCount * slotWidth)) / 2f;

            return new MonoAudioVisualizationLayout(canvasBounds, leftMargin, barWidth, barSpacing);
        }
    }

    internal readonly struct MonoAudioVisualizationLayout
    {
        internal MonoAudioVisualizationLayout(
            RectangleF canvasBounds,
            float leftMargin,
            float barWidth,
            float barSpacing)
        {
            CanvasBounds = canvasBounds;
            LeftMargin = leftMargin;
            BarWidth = barWidth;
            BarSpacing = barSpacing;
        }

        internal RectangleF CanvasBounds { get; }
        internal float LeftMargin { get; }
        internal float BarWidth { get; }
        internal float BarSpacing { get; }

        /// <summary>
        /// Bar i starts at LeftMargin + i slots, and its top sits barHeight above the canvas
        /// bottom. With the numbers above, bar 2 starts at x 10, and a height of 20 on a 60-tall
        /// canvas gives a top of 40. An index outside 0 to 31 throws.
        /// </summary>
        internal RectangleF GetBarBounds(int barIndex, float barHeight)
        {
            if (barIndex < 0 || barIndex >= MonoAudioVisualizationLayoutPolicy.BarCount)
            {
                throw new ArgumentOutOfRangeException(nameof(barIndex));
            }

            return new RectangleF(
                LeftMargin + barIndex * (BarWidth + BarSpacing),
                CanvasBounds.Top + CanvasBounds.Height - barHeight,
                BarWidth,
                barHeight);
        }
    }
}
