using System;
using SharpDX;
using SharpDX.DirectWrite;
using Device2D = SharpDX.Direct2D1.Device;
using Factory2D = SharpDX.Direct2D1.Factory;
using RenderTarget2D = SharpDX.Direct2D1.RenderTarget;
using RenderTargetProperties2D = SharpDX.Direct2D1.RenderTargetProperties;

namespace EliteG19s.GPS;

/// <summary>
/// Draws the galaxy map's optional measurement overlays: a navigation grid of
/// round world-meter spacing anchored on the map center, and a round scale bar with label.
/// Draws into the display's <see cref="SharpDX.Direct2D1.RenderTarget"/> and keeps
/// its lines within the viewport bounds.
/// </summary>
internal static class GpsMapOverlayRenderer
{
    internal static void RenderGrid(Display display, GpsPathViewport viewport)
    {
        // With no render target, or a disposed one, nothing is drawn.
        if (display?.RenderTarget == null || display.RenderTarget.IsDisposed)
        {
            return;
        }

        // Each render method measures on its own, so the grid and the scale bar are computed from
        // the same viewport independently.
        GpsMapOverlayLayout layout = GpsMapOverlayLayout.Measure(viewport);
        if (!layout.HasGrid)
        {
            return;
        }

        RectangleF bounds = layout.Bounds;
        Vector2 center = viewport.Center;
        float spacing = layout.GridSpacingPixels;

        SharpDX.Direct2D1.Brush gridBrush = display.GetBrush(EliteBrush.DarkOrange);

        // Anchor lines on the map center; lines falling outside the bounding
        // rectangle are skipped.
        int minX = (int)Math.Floor((bounds.Left - center.X) / spacing);
        // Floor and Ceiling can overshoot by one step. For example, with Left 0, center 100 and
        // spacing 50, minX is -2 and the line lands exactly on 0. The check below drops any line
        // outside.
        int maxX = (int)Math.Ceiling((bounds.Right - center.X) / spacing);
        for (int grid = minX; grid <= maxX; grid++)
        {
            float x = center.X + grid * spacing;
            // The comparisons are inclusive, so lines that fall exactly on an edge are drawn.
            if (x < bounds.Left || x > bounds.Right)
            {
                continue;
            }

            display.RenderTarget.DrawLine(
                new Vector2(x, bounds.Top),
                new Vector2(x, bounds.Bottom),
                gridBrush,
                1f);
        }

        int minY = (int)Math.Floor((bounds.Top - center.Y) / spacing);
        int maxY = (int)Math.Ceiling((bounds.Bottom - center.Y) / spacing);
        for (int grid = minY; grid <= maxY; grid++)
        {
            float y = center.Y + grid * spacing;
            if (y < bounds.Top || y > bounds.Bottom)
            {
                continue;
            }

            display.RenderTarget.DrawLine(
                new Vector2(bounds.Left, y),
                new Vector2(bounds.Right, y),
                gridBrush,
                1f);
        }
    }

    internal static void RenderScaleHint(Display display, GpsPathViewport viewport)
    {
        if (display?.RenderTarget == null || display.RenderTarget.IsDisposed)
        {
            return;
        }

        GpsMapOverlayLayout layout = GpsMapOverlayLayout.Measure(viewport);
        if (!layout.HasScaleHint)
        {
            return;
        }

        RenderTarget2D renderTarget = display.RenderTarget;
        RectangleF bounds = layout.Bounds;
        RectangleF barBounds = layout.ScaleBarBounds;

        // The brush is created per call at 55% opacity and disposed straight after the fill. The
        // outline is drawn afterwards so it sits on top.
        using (SharpDX.Direct2D1.SolidColorBrush fillBrush = display.CreateBrush(EliteColors.Orange, 0.55f))
        {
            renderTarget.FillRectangle(barBounds, fillBrush);
        }

        renderTarget.DrawRectangle(barBounds, display.GetBrush(EliteBrush.DarkOrange));

        // The unbounded layout box keeps the label on one line, so its metrics give the true
        // width.
        using (DisplayText label = display.CreateText(
                   EliteFont.Orbitron,
                   FontSize.ExtraSmall,
                   layout.ScaleLabel,
                   float.MaxValue,
                   float.MaxValue,
                   TextAlignment.Leading))
        {
            // Prefer the right of the bar; fall back leftwards when it would leave the
            // viewport, then centre the label vertically on the bar.
            float labelLeft = barBounds.Right + 5f;
            if (labelLeft + label.Metrics.Width > bounds.Right)
            {
                // The fallback may overlap the bar. If the label is wider than the panel, it is
                // pinned to the left edge.
                labelLeft = Math.Max(bounds.Left, bounds.Right - label.Metrics.Width);
            }

            // Centres on the bar. For example, a label 11.5 px tall on a 3.5 px bar starts 4 px
            // above the bar's top.
            float labelTop = barBounds.Top - (label.Metrics.Height - barBounds.Height) / 2f;
            // The Max is applied last, so when the label is taller than the panel its top edge
            // stays inside.
            labelTop = Math.Max(bounds.Top, Math.Min(labelTop, bounds.Bottom - label.Metrics.Height));

            label.Draw(new Vector2(labelLeft, labelTop), display.GetBrush(EliteBrush.Yellow), SharpDX.Direct2D1.DrawTextOptions.None);
        }
    }
}
