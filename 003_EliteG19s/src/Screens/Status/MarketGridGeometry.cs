using System;
using System.Collections.Generic;
using SharpDX;

namespace EliteG19s.Screens.Status;

/// <summary>
/// Grid of commodity cards inside the market panel: as many columns and rows as fit the card
/// area (up to 4 x 3), filled row by row.
/// </summary>
internal readonly struct MarketGridGeometry
{
    private const float MinimumCardWidth = 180f;
    private const float MinimumCardHeight = 64f;
    private const float Gap = 4f;

    internal MarketGridGeometry(RectangleF panelBounds, RectangleF cardArea)
    {
        PanelBounds = panelBounds;
        CardArea = cardArea;
    }

    internal RectangleF PanelBounds { get; }

    internal RectangleF CardArea { get; }

    internal int Columns => Math.Max(1, Math.Min(4, (int)((CardArea.Width + Gap) / (MinimumCardWidth + Gap))));

    internal int Rows => Math.Max(1, Math.Min(3, (int)((CardArea.Height + Gap) / (MinimumCardHeight + Gap))));

    internal IReadOnlyList<RectangleF> GetCardBounds(int count)
    {
        var cards = new List<RectangleF>();
        if (CardArea.Width <= 0 || CardArea.Height <= 0)
        {
            return cards;
        }

        int columns = Columns, rows = Rows;
        float width = (CardArea.Width - (columns - 1) * Gap) / columns;
        float height = (CardArea.Height - (rows - 1) * Gap) / rows;
        for (int i = 0; i < Math.Min(count, columns * rows); i++)
        {
            cards.Add(new RectangleF(CardArea.Left + i % columns * (width + Gap), CardArea.Top + i / columns * (height + Gap), width, height));
        }
        return cards;
    }
}
