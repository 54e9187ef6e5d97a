/*
 * Tests whether a pointer position falls on a drawn orrery body, and picks the nearest body that
 * it hits. OrreryBodyHitRegion holds a body's name, its projected screen position, its two depths
 * and its drawn radius. FindFrontmostBodyIndex runs IsRenderedBodyHit over a list of regions and
 * keeps the hit with the smallest camera-space depth. GetHitRadius gives each body a hit square
 * with a half-width of at least 5 pixels. GetTooltipBounds reuses that square, shifted by an
 * origin, so the tooltip area matches the clickable area.
 */
using System;
using System.Collections.Generic;
using SharpDX;
using SharpDX.Direct2D1;
using EliteG19s.Utilities;

namespace EliteG19s.Orreries;

/// <summary>
/// Immutable inputs for frontmost-body hit testing. RenderedPosition is the
/// same projected position used by the draw loop: screen X/Y plus camera-space
/// depth and normalized perspective depth.
/// </summary>
internal readonly struct OrreryBodyHitRegion
{
    internal OrreryBodyHitRegion(
        string name,
        (Vector2 ScreenPosition, float Depth, float NormalizedDepth) renderedPosition,
        float renderedRadius)
    {
        // Regions built from raw values have no draw body; the OrreryDrawBody constructor chains
        // through here and then sets Body itself.
        Body = null;
        // Blank or whitespace names become null and other names are trimmed, so "  Ab " is stored
        // as "Ab".
        Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        RenderedPosition = renderedPosition;
        RenderedRadius = renderedRadius;
    }

    /// <summary>Region of a drawn body from its last render; the projected depth band's middle serves as both depths.</summary>
    internal OrreryBodyHitRegion(OrreryDrawBody body)
        : this(body?.Body?.Name,
               body == null ? default : (body.RenderedPosition.ScreenPoint, (body.RenderedPosition.min + body.RenderedPosition.max) / 2f,
                   (body.RenderedPosition.min + body.RenderedPosition.max) / 2f),
               body?.RenderedRadius ?? 0f)
    {
        Body = body;
    }

    internal OrreryDrawBody Body { get; }
    internal string Name { get; }
    internal (Vector2 ScreenPosition, float Depth, float NormalizedDepth) RenderedPosition { get; }
    internal float RenderedRadius { get; }
}

internal static class OrreryBodyHitTesting
{
    /// <summary>
    /// The test is a square, not a circle, and its edges are strict, so a point exactly on the edge
    /// misses. For a centre of (100, 50) and a radius of 3, the hit radius is 5 and x must lie
    /// strictly between 95 and 105. Bodies with a camera depth of zero or less, or a normalized
    /// depth of 1 or more, never hit.
    /// </summary>
    internal static bool IsRenderedBodyHit(
        float x,
        float y,
        (Vector2 ScreenPosition, float Depth, float NormalizedDepth) renderedPosition,
        float renderedRadius)
    {
        float hitRadius = GetHitRadius(renderedRadius);
        return x > renderedPosition.ScreenPosition.X - hitRadius &&
               x < renderedPosition.ScreenPosition.X + hitRadius &&
               y > renderedPosition.ScreenPosition.Y - hitRadius &&
               y < renderedPosition.ScreenPosition.Y + hitRadius &&
               renderedPosition.Depth > 0f &&
               renderedPosition.NormalizedDepth < 1f;
    }

    /// <summary>
    /// Returns -1 for a null or empty list or when no region is hit; otherwise returns the index
    /// into the caller's list.
    /// </summary>
    internal static int FindFrontmostBodyIndex(
        float x,
        float y,
        IReadOnlyList<OrreryBodyHitRegion> regions)
    {
        if (regions == null || regions.Count == 0)
        {
            return -1;
        }

        int selectedIndex = -1;
        float selectedDepth = float.PositiveInfinity;
        for (int i = 0; i < regions.Count; i++)
        {
            OrreryBodyHitRegion region = regions[i];
            if (!IsRenderedBodyHit(x, y, region.RenderedPosition, region.RenderedRadius))
            {
                continue;
            }

            // The comparison is strict, so when two hits share a depth the one earlier in the list
            // wins.
            if (selectedIndex < 0 ||
                region.RenderedPosition.Depth < selectedDepth)
            {
                selectedIndex = i;
                selectedDepth = region.RenderedPosition.Depth;
            }
        }

        return selectedIndex;
    }

    internal static string GetTooltipText(OrreryDrawBody body)
    {
        return GetTooltipText(body?.Body);
    }

    /// <summary>
    /// Returns the trimmed name, or null when the body or its name is missing or blank.
    /// </summary>
    internal static string GetTooltipText(OrreryBody body)
    {
        string name = body?.Name;
        return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
    }

    /// <summary>
    /// The box is 2 × hitRadius on each side and centred on the body; origin moves it from render
    /// coordinates into the caller's coordinates.
    /// </summary>
    internal static RectangleF GetTooltipBounds(OrreryBodyHitRegion region, Vector2 origin)
    {
        float hitRadius = GetHitRadius(region.RenderedRadius);
        return new RectangleF(
            origin.X + region.RenderedPosition.ScreenPosition.X - hitRadius,
            origin.Y + region.RenderedPosition.ScreenPosition.Y - hitRadius,
            hitRadius * 2f,
            hitRadius * 2f);
    }

    /// <summary>
    /// The 5-pixel floor keeps tiny or zero-radius bodies clickable; larger bodies use their drawn
    /// radius.
    /// </summary>
    internal static float GetHitRadius(float renderedRadius)
    {
        return Math.Max(5f, renderedRadius);
    }
}
