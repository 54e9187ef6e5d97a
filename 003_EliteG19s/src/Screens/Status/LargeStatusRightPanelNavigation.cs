/*
 * Configures the right panel's page-dot navigation with fixed colours and spacing, and wraps one
 * shared PaginatedNavigation adapter so callers receive a nullable page instead of try-pattern
 * results. All three helpers pass the same style-bound adapter the panel bounds and available
 * pages.
 */
using System.Collections.Generic;
using EliteG19s.Animations;
using SharpDX;

namespace EliteG19s.Screens.Status
{
    internal static class LargeStatusRightPanelNavigation
    {
        internal const float DotRadius = 2.5f;
        internal const float DotGap = 7f;
        internal const float NavigationBottomPadding = 7f;
        internal const float DotHitVerticalPadding = 5f;
        internal const float NavigationHitClearance = 18f;
        internal const float ContentPadding = 8f;

        internal static PaginatedNavigationStyle Style { get; } = new PaginatedNavigationStyle(
            EliteColors.Yellow,
            EliteColors.DarkOrange,
            DotRadius,
            DotGap,
            NavigationBottomPadding,
            DotHitVerticalPadding,
            ContentPadding,
            1f);

        internal static IPaginatedNavigation<RightPanelPage> Adapter { get; } =
            new PaginatedNavigation<RightPanelPage>(Style);

        /// <summary>
        /// Returns null whenever the adapter reports no move; direction is passed through
        /// unchanged.
        /// </summary>
        internal static RightPanelPage? Move(
            RightPanelPage? selectedPage,
            IReadOnlyList<RightPanelPage> availablePages,
            int direction)
        {
            return Adapter.TryMove(selectedPage, availablePages, direction, out RightPanelPage nextPage)
                ? nextPage
                : null;
        }

        /// <summary>
        /// Copies each dot's hit region into a new list, keeping the adapter's dot order.
        /// </summary>
        internal static IReadOnlyList<RectangleF> GetDotHitRegions(
            RectangleF panelBounds,
            IReadOnlyList<RightPanelPage> availablePages)
        {
            var regions = new List<RectangleF>();
            var dots = Adapter.GetDots(panelBounds, availablePages);
            for (int index = 0; index < dots.Count; index++)
            {
                regions.Add(dots[index].HitRegion);
            }

            return regions;
        }

        /// <summary>
        /// Returns null when the point lies outside every dot's hit region.
        /// </summary>
        internal static RightPanelPage? HitTestDot(
            RectangleF panelBounds,
            IReadOnlyList<RightPanelPage> availablePages,
            float x,
            float y)
        {
            return Adapter.TryHit(panelBounds, availablePages, x, y, out RightPanelPage page)
                ? page
                : null;
        }
    }
}
