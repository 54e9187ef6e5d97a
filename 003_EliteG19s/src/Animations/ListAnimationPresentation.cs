/*
 * Holds immutable data that describes a list display. A row holds an icon, a label and a value,
 * with optional value icons. A style holds font sizes, spacings and brushes, and a presentation
 * pairs the rows with a style. Rows and presentations copy incoming sequences into arrays and
 * replace null strings and lists with empty ones. As a result, later changes to a caller's
 * collections are not seen, and readers need no null checks. Presentations can be built only
 * through Create.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using EliteG19s.Fonts;

namespace EliteG19s.Animations
{
    internal sealed class ListAnimationRow
    {
        /// <summary>
        /// Every optional argument is normalized: null text becomes an empty string, null lists
        /// become empty arrays, and a negative remaining count is raised to 0 (for example, -3
        /// becomes 0).
        /// </summary>
        internal ListAnimationRow(FontAwesome icon, string label, string value, EliteBrush valueBrush = EliteBrush.White, IReadOnlyList<IconType> valueIcons = null, string valueIconText = null, IReadOnlyList<string> valueIconTooltips = null, int valueIconRemainingCount = 0, string valueIconRemainingFormat = null)
        {
            Icon = icon;
            Label = label ?? string.Empty;
            Value = value ?? string.Empty;
            ValueBrush = valueBrush;
            ValueIcons = valueIcons?.ToArray() ?? Array.Empty<IconType>();
            ValueIconText = valueIconText ?? string.Empty;
            ValueIconTooltips = valueIconTooltips?.ToArray() ?? Array.Empty<string>();
            ValueIconRemainingCount = Math.Max(0, valueIconRemainingCount);
            ValueIconRemainingFormat = valueIconRemainingFormat ?? string.Empty;
        }

        internal FontAwesome Icon { get; }

        internal string Label { get; }

        internal string Value { get; }

        internal EliteBrush ValueBrush { get; }

        internal IReadOnlyList<IconType> ValueIcons { get; }

        internal string ValueIconText { get; }

        internal IReadOnlyList<string> ValueIconTooltips { get; }

        internal int ValueIconRemainingCount { get; }

        internal string ValueIconRemainingFormat { get; }
    }

    internal sealed class ListAnimationStyle
    {
        /// <summary>
        /// Plain value holder. Only TopGap, BottomPadding and the two brushes have defaults: 0, 0,
        /// Yellow for icons and White for labels. Sizes and gaps are stored as given, with no range
        /// checks.
        /// </summary>
        internal ListAnimationStyle(
            FontSize iconFontSize,
            FontSize labelFontSize,
            FontSize valueFontSize,
            float contentPadding,
            float labelStartOffset,
            float iconTextGap,
            float labelValueGap,
            float minimumValueWidth,
            float minimumRowHeight,
            float rowGap,
            float topGap = 0.0f,
            float bottomPadding = 0.0f,
            EliteBrush iconBrush = EliteBrush.Yellow,
            EliteBrush labelBrush = EliteBrush.White)
        {
            IconFontSize = iconFontSize;
            LabelFontSize = labelFontSize;
            ValueFontSize = valueFontSize;
            ContentPadding = contentPadding;
            LabelStartOffset = labelStartOffset;
            IconTextGap = iconTextGap;
            LabelValueGap = labelValueGap;
            MinimumValueWidth = minimumValueWidth;
            MinimumRowHeight = minimumRowHeight;
            RowGap = rowGap;
            TopGap = topGap;
            BottomPadding = bottomPadding;
            IconBrush = iconBrush;
            LabelBrush = labelBrush;
        }

        internal FontSize IconFontSize { get; }

        internal FontSize LabelFontSize { get; }

        internal FontSize ValueFontSize { get; }

        internal float ContentPadding { get; }

        internal float LabelStartOffset { get; }

        internal float IconTextGap { get; }

        internal float LabelValueGap { get; }

        internal float MinimumValueWidth { get; }

        internal float MinimumRowHeight { get; }

        internal float RowGap { get; }

        internal float TopGap { get; }

        internal float BottomPadding { get; }

        internal EliteBrush IconBrush { get; }

        internal EliteBrush LabelBrush { get; }
    }

    internal sealed class ListAnimationPresentation
    {
        /// <summary>
        /// A null style throws ArgumentNullException, while null rows become an empty list.
        /// </summary>
        private ListAnimationPresentation(IReadOnlyList<ListAnimationRow> rows, ListAnimationStyle style)
        {
            Rows = rows ?? Array.Empty<ListAnimationRow>();
            Style = style ?? throw new ArgumentNullException(nameof(style));
        }

        internal IReadOnlyList<ListAnimationRow> Rows { get; }

        internal ListAnimationStyle Style { get; }

        /// <summary>
        /// Rows are copied into a fresh array, so the presentation keeps a snapshot of them; null
        /// rows give an empty array.
        /// </summary>
        internal static ListAnimationPresentation Create(IEnumerable<ListAnimationRow> rows, ListAnimationStyle style)
        {
            return new ListAnimationPresentation(rows?.ToArray() ?? Enumerable.Empty<ListAnimationRow>().ToArray(), style);
        }
    }
}
