/*
 * Navigation over a list of value-type pages: moving from a selected page by a direction, laying
 * out dots in a panel's bounds, and mapping a point back to a page.
 */
#nullable enable

using System.Collections.Generic;
using SharpDX;

namespace EliteG19s.Animations
{
    internal interface IPaginatedNavigation<TPage>
        where TPage : struct
    {
        /// <summary>
        /// selectedPage is nullable, so a move can start with no page chosen.
        /// </summary>
        bool TryMove(TPage? selectedPage, IReadOnlyList<TPage> availablePages, int direction, out TPage nextPage);

        IReadOnlyList<PaginatedNavigationDot> GetDots(RectangleF panelBounds, IReadOnlyList<TPage> availablePages);

        bool TryHit(RectangleF panelBounds, IReadOnlyList<TPage> availablePages, float x, float y, out TPage page);
    }
}
