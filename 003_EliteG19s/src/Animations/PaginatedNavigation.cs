/*
 * Holds the dot style and dot geometry and moves between pages for a paged panel. TryMove steps
 * through the available pages with wrap-around. GetDots lays one dot per page in a centred row
 * near the panel bottom, each with a hit region wider than the painted dot. TryHit rebuilds the
 * dots from the same bounds and page list, so hit testing always agrees with the layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EliteG19s.Utilities;
using SharpDX;

namespace EliteG19s.Animations;

internal sealed class PaginatedNavigationStyle
{
    internal PaginatedNavigationStyle(
        Vector4 selectedDotColor,
        Vector4 availableDotColor,
        float dotRadius,
        float dotGap,
        float navigationBottomPadding,
        float dotHitVerticalPadding,
        float contentPadding,
        float contentTopOffset)
    {
        SelectedDotColor = selectedDotColor;
        AvailableDotColor = availableDotColor;
        DotRadius = dotRadius;
        DotGap = dotGap;
        NavigationBottomPadding = navigationBottomPadding;
        DotHitVerticalPadding = dotHitVerticalPadding;
        ContentPadding = contentPadding;
        ContentTopOffset = contentTopOffset;
    }

    internal Vector4 SelectedDotColor { get; }
    internal Vector4 AvailableDotColor { get; }
    internal float DotRadius { get; }
    internal float DotGap { get; }
    internal float NavigationBottomPadding { get; }
    internal float DotHitVerticalPadding { get; }
    internal float ContentPadding { get; }
    internal float ContentTopOffset { get; }
}

internal sealed class PaginatedNavigationDot
{
    internal PaginatedNavigationDot(RectangleF hitRegion, Vector2 center, float radius)
    {
        HitRegion = hitRegion;
        Center = center;
        Radius = radius;
    }

    internal RectangleF HitRegion { get; }
    internal Vector2 Center { get; }
    internal float Radius { get; }
}

internal sealed class PaginatedNavigation<TPage> : IPaginatedNavigation<TPage>
    where TPage : struct
{
    private readonly PaginatedNavigationStyle style;

    internal PaginatedNavigation(PaginatedNavigationStyle style)
    {
        this.style = style ?? throw new ArgumentNullException(nameof(style));
    }

    /// <summary>
    /// Only the sign of direction counts. If the selected page is missing or not in the list,
    /// forward picks the first page and backward the last.
    /// </summary>
    public bool TryMove(
        TPage? selectedPage,
        IReadOnlyList<TPage> availablePages,
        int direction,
        out TPage nextPage)
    {
        nextPage = default;

        if (availablePages == null || availablePages.Count == 0 || direction == 0)
            return false;

        int selectedIndex = -1;
        if (selectedPage is TPage selected)
        {
            IEqualityComparer<TPage> comparer =
                EqualityComparer<TPage>.Default;
            for (int i = 0; i < availablePages.Count; i++)
            {
                if (comparer.Equals(availablePages[i], selected))
                {
                    selectedIndex = i;
                    break;
                }
            }
        }

        if (selectedIndex < 0)
            selectedIndex = direction > 0 ? -1 : 0;

        int step = direction > 0 ? 1 : -1;
        // C# % keeps the dividend's sign, so -1 % 4 is -1 and needs the correction below to become
        // 3.
        int destinationIndex = (selectedIndex + step) % availablePages.Count;
        if (destinationIndex < 0)
            destinationIndex += availablePages.Count;

        nextPage = availablePages[destinationIndex];
        return true;
    }

    /// <summary>
    /// Example: three pages, radius 3, gap 4 make a group 3*6 + 2*4 = 26 wide; in a panel from 0 to
    /// 100 it starts at 37, giving centres 40, 50 and 60. Hit regions are 35–45, 45–55 and 55–65,
    /// so neighbours touch without overlapping.
    /// </summary>
    public IReadOnlyList<PaginatedNavigationDot> GetDots(
        RectangleF panelBounds,
        IReadOnlyList<TPage> availablePages)
    {
        var dots = new List<PaginatedNavigationDot>();
        if (!HasUsableBounds(panelBounds) || availablePages == null || availablePages.Count == 0)
            return dots;

        float diameter = 2f * style.DotRadius;
        float groupWidth = availablePages.Count * diameter +
                           Math.Max(0, availablePages.Count - 1) * style.DotGap;
        // A group wider than the panel starts at the left edge and can run past the right edge;
        // the hit regions below are still clamped to the panel.
        float centerX = panelBounds.Left + Math.Max(0f, (panelBounds.Width - groupWidth) / 2f);
        float centerY = panelBounds.Bottom - style.NavigationBottomPadding - style.DotRadius;

        // Keep the hit region a little larger than the painted dot without
        // reaching into the neighbouring dot's reliable click area.
        float horizontalHalfPadding = (diameter + style.DotGap) / 2f;
        float verticalHalfPadding = style.DotRadius + style.DotHitVerticalPadding;

        for (int i = 0; i < availablePages.Count; i++)
        {
            // centerX holds the left edge of the current dot, so its centre is one radius further
            // right.
            float dotCenterX = centerX + style.DotRadius;
            float left = Math.Max(panelBounds.Left, dotCenterX - horizontalHalfPadding);
            float top = Math.Max(panelBounds.Top, centerY - verticalHalfPadding);
            float right = Math.Min(panelBounds.Right, dotCenterX + horizontalHalfPadding);
            float bottom = Math.Min(panelBounds.Bottom, centerY + verticalHalfPadding);

            dots.Add(new PaginatedNavigationDot(
                new RectangleF(left, top, Math.Max(0f, right - left), Math.Max(0f, bottom - top)),
                new Vector2(dotCenterX, centerY),
                style.DotRadius));
            centerX += diameter + style.DotGap;
        }

        return dots;
    }

    public bool TryHit(
        RectangleF panelBounds,
        IReadOnlyList<TPage> availablePages,
        float x,
        float y,
        out TPage page)
    {
        page = default;
        // Points outside the panel, or non-finite coordinates, are rejected before any dots are
        // built.
        if (!Contains(panelBounds, x, y)) return false;

        IReadOnlyList<PaginatedNavigationDot> dots = GetDots(panelBounds, availablePages);
        for (int i = 0; i < dots.Count; i++)
        {
            if (!Contains(dots[i].HitRegion, x, y)) continue;
            // There is one dot per page in list order, so dot index i is page i. On a shared edge,
            // the earlier dot wins.
            page = availablePages[i];
            return true;
        }

        return false;
    }

    /// <summary>
    /// Rejects empty, NaN or infinite rectangles, so no dot layout is built from unusable geometry.
    /// </summary>
    private static bool HasUsableBounds(RectangleF bounds)
    {
        return bounds.Width > 0f &&
               bounds.Height > 0f &&
               FiniteValueHelper.IsFinite(bounds.Left) &&
               FiniteValueHelper.IsFinite(bounds.Top) &&
               FiniteValueHelper.IsFinite(bounds.Width) &&
               FiniteValueHelper.IsFinite(bounds.Height) &&
               FiniteValueHelper.IsFinite(bounds.Right) &&
               FiniteValueHelper.IsFinite(bounds.Bottom);
    }

    /// <summary>
    /// Edges count as inside, which is why a point on the boundary between two dots hits both.
    /// </summary>
    private static bool Contains(RectangleF bounds, float x, float y)
    {
        return HasUsableBounds(bounds) &&
               FiniteValueHelper.IsFinite(x) &&
               FiniteValueHelper.IsFinite(y) &&
               x >= bounds.Left &&
               x <= bounds.Right &&
               y >= bounds.Top &&
               y <= bounds.Bottom;
    }
}
