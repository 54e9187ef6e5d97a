/*
 * Splits a mono canvas into one-unit left and right border strips with the content between them,
 * clamping so that a canvas narrower than both borders yields zero content width.
 */
using System;
using SharpDX;

namespace EliteG19s.MonoScreens;

internal static class MonoRssLayoutPolicy
{
    internal static RectangleF GetContentBounds(float canvasWidth, float canvasHeight)
    {
        return GetFrameGeometry(canvasWidth, canvasHeight).ContentBounds;
    }

    internal static MonoRssFrameGeometry GetFrameGeometry(
        float canvasWidth,
        float canvasHeight)
    {
        float width = System.Math.Max(0f, canvasWidth);
        float height = System.Math.Max(0f, canvasHeight);
        // On a 160-wide canvas the content spans x 1 to 159, which is 158 wide; a canvas less than
        // 1 wide gives each border the whole width.
        float sideWidth = System.Math.Min(1f, width);
        float leftX = 0f;

        RectangleF content = new RectangleF(
            sideWidth,
            0f,
            System.Math.Max(0f, width - (2f * sideWidth)),
            height);
        RectangleF leftBorder = new RectangleF(
            leftX,
            0f,
            sideWidth,
            height);
        RectangleF rightBorder = new RectangleF(
            System.Math.Max(0f, width - sideWidth),
            0f,
            sideWidth,
            height);
        return new MonoRssFrameGeometry(content, leftBorder, rightBorder);
    }

    internal const float HorizontalMargin = 1f;
}

/// <summary>
/// Value-equal bundle of the three rectangles returned by GetFrameGeometry.
/// </summary>
internal readonly record struct MonoRssFrameGeometry(
    RectangleF ContentBounds,
    RectangleF LeftBorder,
    RectangleF RightBorder);
