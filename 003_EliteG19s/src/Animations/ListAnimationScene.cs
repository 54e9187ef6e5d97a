/*
 * Lays out and draws a table of rows. Each row has an icon glyph, a label ending in a colon, and
 * either a value text or a strip of small value icons followed by a count text. RecreateRows
 * builds all per-row resources whenever the panel width changes. It measures the widest label to
 * fix a shared value column (offset and width) and the tallest content to fix one uniform row
 * height. RenderScene first records the content origin, which rebuilds the tooltip hit targets and
 * icon positions, then draws rows downward. Each rebuild swaps in a new tooltip array through
 * Volatile.Write, so HandleMouseMove always reads one complete list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using EliteG19s.Fonts;
using EliteG19s.Screens;
using EliteG19s.Utilities;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;

namespace EliteG19s.Animations;

internal class ListAnimationScene : AnimationScene, ILayoutBoundsAware, IContentOriginAware
{
    /// <summary>
    /// One entry per presentation row, in the same order, so index i here matches
    /// presentation.Rows[i]; RecreateRows replaces the whole list.
    /// </summary>
    private readonly List<ListAnimationRowResources> rows = new();
    private readonly ListAnimationPresentation presentation;
    private RectangleF panelBounds;
    /// <summary>
    /// Distance from the content's left edge to the value column; every row uses it, so all values
    /// start at the same x.
    /// </summary>
    private float valueOffset;
    private float valueWidth;
    private float rowHeight;
    private Vector2 contentOrigin;
    /// <summary>
    /// Stays false until the first origin arrives; until then RebuildValueTooltipTargets publishes
    /// no targets.
    /// </summary>
    private bool hasContentOrigin;
    private IReadOnlyList<TooltipTarget> valueTooltipTargets = Array.Empty<TooltipTarget>();

    protected ListAnimationScene(Display display, ListAnimationPresentation presentation, float initialWidth = 1f)
        : base(display)
    {
        this.presentation = presentation ??
                            throw new ArgumentNullException(nameof(presentation));
        Duration = long.MaxValue;
        // A height of 0 means no bottom limit in RenderScene, and the width is kept at 1 or more
        // so value fitting never gets a non-positive panel width.
        panelBounds = new RectangleF(0f, 0f, Math.Max(1f, initialWidth), 0f);
        RecreateRows(panelBounds.Width);
    }

    internal IReadOnlyList<ListAnimationRow> PresentationRows => presentation.Rows;
    internal float ValueOffset => valueOffset;
    internal float ValueWidth => valueWidth;
    internal float RowHeight => rowHeight;
    internal RectangleF PanelBounds => panelBounds;

    internal virtual void SetPanelBounds(RectangleF bounds)
    {
        // A 0.001 tolerance keeps tiny float differences from rebuilding all text resources. Only
        // the width feeds valueWidth and text fitting, so a height-only change just stores the
        // bounds. The second condition covers an earlier build that produced no rows, such as one
        // made while Display was null.
        bool widthChanged = Math.Abs(panelBounds.Width - bounds.Width) > 0.001f;
        panelBounds = bounds;
        if (widthChanged || (rows.Count == 0 && presentation.Rows.Count > 0)) RecreateRows(Math.Max(1f, bounds.Width));
    }

    void ILayoutBoundsAware.SetLayoutBounds(RectangleF bounds)
    {
        SetPanelBounds(bounds);
    }

    internal virtual void SetContentOrigin(Vector2 origin)
    {
        // RenderScene calls this on every frame, so an unchanged origin returns early instead of
        // rebuilding the targets each time.
        if (hasContentOrigin && contentOrigin.X == origin.X && contentOrigin.Y == origin.Y) return;
        contentOrigin = origin;
        hasContentOrigin = true;
        RebuildValueTooltipTargets();
    }

    void IContentOriginAware.SetContentOrigin(Vector2 origin)
    {
        SetContentOrigin(origin);
    }

    internal IReadOnlyList<TooltipTarget> ValueTooltipTargets => Volatile.Read(ref valueTooltipTargets);

    /// <summary>
    /// The first target whose hit bounds contain the point is shown and the move counts as handled;
    /// if none match, the presenter is cleared for this scene and false is returned.
    /// </summary>
    public override bool HandleMouseMove(System.Drawing.Point location)
    {
        var targets = Volatile.Read(ref valueTooltipTargets);
        for (int i = 0; i < targets.Count; i++)
        {
            TooltipTarget target = targets[i];
            if (!target.HitBounds.Contains(location.X, location.Y)) continue;
            Display?.TooltipPresenter.SetTarget(target);
            return true;
        }

        Display?.TooltipPresenter.Clear(this);
        return false;
    }

    /// <summary>
    /// Rows are stacked from the top gap at a fixed rowHeight pitch. A row is drawn only while its
    /// top is above the bottom limit, so the last drawn row can extend past it. The origin is
    /// returned unchanged.
    /// </summary>
    protected override Vector2 RenderScene(Vector2 origin, long ticksInScene)
    {
        // This must run before drawing, because it also places the value icons that Draw reads
        // from valueIconBounds.
        SetContentOrigin(origin);
        float y = origin.Y + presentation.Style.TopGap;
        float bottom = panelBounds.Height > 0f
            ? panelBounds.Bottom - presentation.Style.BottomPadding
            : float.MaxValue;
        for (int i = 0; i < rows.Count; i++)
        {
            if (y >= bottom) break;
            rows[i].Draw(origin.X, y, rowHeight, presentation.Style);
            y += rowHeight;
        }

        return origin;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Display?.TooltipPresenter.Clear(this);
            Volatile.Write(ref valueTooltipTargets, Array.Empty<TooltipTarget>());
            DisposeRows();
            panelBounds = default;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Gives the y at which a text must be drawn so its first baseline lands on the anchor's
    /// baseline. Example: anchorY 10, anchorBaseline 14, textBaseline 11 gives 13.
    /// </summary>
    internal static float AlignBaseline(float anchorY, float anchorBaseline, float textBaseline)
    {
        return anchorY + anchorBaseline - textBaseline;
    }

    /// <summary>
    /// Negative sizes count as zero, and content taller than the row is pinned to rowTop instead of
    /// moving above it. Example: rowTop 20, rowHeight 30, content 18 gives 20 + 12/2 = 26.
    /// </summary>
    internal static float GetCenteredContentY(float rowTop, float rowHeight, float contentHeight)
    {
        float safeRowHeight = Math.Max(0f, rowHeight);
        float safeContentHeight = Math.Max(0f, contentHeight);
        return rowTop + Math.Max(0f, safeRowHeight - safeContentHeight) / 2f;
    }

    internal static float GetFirstLineBaseline(DisplayText? text)
    {
        // Without a layout, the whole text height stands in for the baseline, and a null text
        // gives 0.
        if (text?.Layout == null) return text?.Metrics.Height ?? 0f;
        LineMetrics[] lines = text.Layout.GetLineMetrics();
        return lines == null || lines.Length == 0 ? text.Metrics.Height : lines[0].Baseline;
    }

    /// <summary>
    /// Adds the fixed left spacing, the widest label and the label-to-value gap. Example: padding
    /// 4, start 2, icon gap 20, label 60, value gap 8 gives 94.
    /// </summary>
    internal static float CalculateValueOffset(ListAnimationStyle style, float maximumLabelWidth)
    {
        return style.ContentPadding +
               style.LabelStartOffset +
               style.IconTextGap +
               Math.Max(0f, maximumLabelWidth) +
               style.LabelValueGap;
    }

    internal static float CalculateValueWidth(
        ListAnimationStyle style,
        float panelWidth,
        float calculatedValueOffset)
    {
        // Takes what is left of the panel after the offset and the right padding, never less than
        // MinimumValueWidth. Example: panel 200, padding 4, offset 94 gives 102; a panel of 90
        // goes negative and falls back to the minimum.
        return Math.Max(
            style.MinimumValueWidth,
            panelWidth - style.ContentPadding - calculatedValueOffset);
    }

    /// <summary>
    /// Works in two passes. The first creates icon and label texts to find the widest label and the
    /// tallest content. The second creates the value text and icon fit, which need the valueWidth
    /// derived from the first pass. Until the lists are cleared at the end, createdIcons and
    /// createdLabels keep every created text, so the finally block disposes them if building stops
    /// early. After a complete build they are emptied and the rows own the texts.
    /// </summary>
    private void RecreateRows(float width)
    {
        DisposeRows();
        // Old targets point at disposed rows, so they are dropped before any early return; with no
        // Display the scene keeps zero rows.
        Volatile.Write(ref valueTooltipTargets, Array.Empty<TooltipTarget>());
        Display?.TooltipPresenter.Clear(this);
        if (Display == null) return;

        float maximumLabelWidth = 0f, maximumRowHeight = 0f;
        var createdLabels = new List<DisplayText?>(presentation.Rows.Count);
        var createdIcons = new List<DisplayText?>(presentation.Rows.Count);
        try
        {
            for (int i = 0; i < presentation.Rows.Count; i++)
            {
                ListAnimationRow row = presentation.Rows[i];
                DisplayText? icon = Display.CreateText(
                    EliteFont.FontAwesome,
                    presentation.Style.IconFontSize,
                    row.Icon.AsString(),
                    float.MaxValue,
                    float.MaxValue);
                DisplayText? label = Display.CreateText(
                    EliteFont.Sintony,
                    presentation.Style.LabelFontSize,
                    FormatLabel(row.Label),
                    float.MaxValue,
                    float.MaxValue);
                createdIcons.Add(icon);
                createdLabels.Add(label);
                // A missing label counts as width 0, so it does not widen the value offset.
                maximumLabelWidth = Math.Max(maximumLabelWidth, label?.Metrics.Width ?? 0f);
                maximumRowHeight = Math.Max(
                    maximumRowHeight,
                    Math.Max(icon?.Metrics.Height ?? 0f, label?.Metrics.Height ?? 0f));
            }

            // Both values must be set here, because CreateFittedValueText and the icon fit in the
            // loop below read valueWidth.
            valueOffset = CalculateValueOffset(presentation.Style, maximumLabelWidth);
            valueWidth = CalculateValueWidth(presentation.Style, width, valueOffset);

            for (int i = 0; i < presentation.Rows.Count; i++)
            {
                ListAnimationRow row = presentation.Rows[i];
                var valueIconResources = new List<IconBitmap>(row.ValueIcons.Count);
                // Icon mode needs at least one value icon, and every fetched bitmap must exist and
                // not be disposed; otherwise the row falls back to its plain value text.
                bool useValueIcons = row.ValueIcons.Count > 0;
                for (int iconIndex = 0; iconIndex < row.ValueIcons.Count; iconIndex++)
                {
                    IconBitmap valueIcon = Display.Icons[row.ValueIcons[iconIndex]]
                        .GetBitmap(IconSize.Tiny, IconColor.Orange);
                    valueIconResources.Add(valueIcon);
                    useValueIcons &= valueIcon.Bitmap is { IsDisposed: false };
                }

                // The plain value text is built even in icon mode and is used if no icon count
                // fits; valueTooltipText comes from comparing the original and fitted strings.
                DisplayText? value = CreateFittedValueText(row.Value, out string valueTooltipText);
                DisplayText? valueIconText = null;
                IReadOnlyList<IconBitmap> fittedValueIcons = Array.Empty<IconBitmap>();
                IReadOnlyList<string> fittedValueIconTooltips = Array.Empty<string>();
                bool hasFittedValueIcons = false;
                if (useValueIcons)
                {
                    // Finds the largest number of leading icons that, with the count text for the
                    // icons left over, fits within valueWidth.
                    int visibleCount = FindFittingValueIconCount(
                        valueIconResources.Select(valueIcon => valueIcon.Size.Width).ToArray(),
                        valueWidth,
                        row.ValueIconRemainingCount,
                        remainingCount => GetValueIconTextWidth(row, remainingCount));
                    // -1 means not even the count text alone fits, so the row keeps plain-value
                    // mode.
                    if (visibleCount >= 0)
                    {
                        // Hidden icons are added to the row's own remaining count. Example: base 3
                        // with 5 icons and 2 visible gives 6, shown as "+6" when no format is set.
                        int remainingCount = row.ValueIconRemainingCount +
                                             valueIconResources.Count - visibleCount;
                        valueIconText = CreateValueIconText(row, remainingCount);
                        fittedValueIcons = valueIconResources.Take(visibleCount).ToArray();
                        fittedValueIconTooltips = row.ValueIconTooltips.Take(visibleCount).ToArray();
                        hasFittedValueIcons = true;
                    }
                }

                rows.Add(new ListAnimationRowResources(
                    Display,
                    createdIcons[i],
                    createdLabels[i],
                    value,
                    valueIconText,
                    fittedValueIcons,
                    fittedValueIconTooltips,
                    hasFittedValueIcons,
                    valueTooltipText,
                    valueOffset,
                    row.ValueBrush));

                // In icon mode the value height is the taller of the count text and the tallest
                // visible icon. Draw recomputes the same value for centring.
                float valueContentHeight = hasFittedValueIcons
                    ? Math.Max(
                        valueIconText?.Metrics.Height ?? 0f,
                        fittedValueIcons.Count == 0
                            ? 0f
                            : fittedValueIcons.Max(icon => icon.Size.Height))
                    : value?.Metrics.Height ?? 0f;
                maximumRowHeight = Math.Max(maximumRowHeight, valueContentHeight);
            }

            // Every row gets the tallest content plus RowGap, but at least MinimumRowHeight.
            // Example: tallest 18, gap 4, minimum 20 gives 22.
            rowHeight = Math.Max(
                presentation.Style.MinimumRowHeight,
                maximumRowHeight + presentation.Style.RowGap);
            // Places icons and hit targets for the new rows; this publishes an empty list if no
            // origin has been set yet.
            RebuildValueTooltipTargets();
            createdIcons.Clear();
            createdLabels.Clear();
        }
        finally
        {
            for (int i = 0; i < createdIcons.Count; i++) createdIcons[i]?.Dispose();
            for (int i = 0; i < createdLabels.Count; i++) createdLabels[i]?.Dispose();
        }
    }

    /// <summary>
    /// Uses the same top gap and row pitch as RenderScene, so each target lines up with its drawn
    /// row. SetValueIconBounds must run before AddValueTooltipTargets, because icon hit regions are
    /// derived from those bounds.
    /// </summary>
    private void RebuildValueTooltipTargets()
    {
        if (!hasContentOrigin || rows.Count == 0 || valueWidth <= 0f)
        {
            Volatile.Write(ref valueTooltipTargets, Array.Empty<TooltipTarget>());
            return;
        }

        var targets = new List<TooltipTarget>();
        float y = contentOrigin.Y + presentation.Style.TopGap;
        float valueLeft = contentOrigin.X + valueOffset, valueRight = valueLeft + valueWidth;
        for (int i = 0; i < rows.Count; i++)
        {
            rows[i].SetValueIconBounds(valueLeft, y, rowHeight);
            rows[i].AddValueTooltipTargets(targets, this, valueLeft, valueRight, y, rowHeight);
            y += rowHeight;
        }

        Volatile.Write(ref valueTooltipTargets, targets.ToArray());
    }

    /// <summary>
    /// Tries every count from all icons down to zero and returns the first whose icons plus count
    /// text fit; invalid input returns -1. Example: widths 16, 16, 16, valueWidth 40, count text 12
    /// wide. Three icons take 52, two take 34 + 2 + 12 = 48, and one takes 16 + 2 + 12 = 30, so the
    /// result is 1.
    /// </summary>
    internal static int FindFittingValueIconCount(
        IReadOnlyList<float> iconWidths,
        float valueWidth,
        int baseRemainingCount,
        Func<int, float> remainingTextWidth)
    {
        if (iconWidths == null || remainingTextWidth == null || float.IsNaN(valueWidth) ||
            float.IsInfinity(valueWidth) || valueWidth < 0f) return -1;

        int safeBaseRemainingCount = Math.Max(0, baseRemainingCount);
        for (int visibleCount = iconWidths.Count; visibleCount >= 0; visibleCount--)
        {
            int remainingCount = safeBaseRemainingCount +
                                 iconWidths.Count - visibleCount;
            float width = CalculateValueIconWidth(
                iconWidths,
                visibleCount,
                remainingTextWidth(remainingCount));
            if (width <= valueWidth) return visibleCount;
        }

        return -1;
    }

    /// <summary>
    /// Puts ValueIconGap only between neighbouring icons, and before the text only when icons
    /// precede it. An out-of-range count is clamped to the list size.
    /// </summary>
    private static float CalculateValueIconWidth(
        IReadOnlyList<float> iconWidths,
        int visibleIconCount,
        float textWidth)
    {
        int safeVisibleIconCount = Math.Min(
            Math.Max(0, visibleIconCount),
            iconWidths?.Count ?? 0);
        float width = 0f;
        for (int i = 0; i < safeVisibleIconCount; i++)
        {
            if (i > 0) width += ListAnimationRowResources.ValueIconGap;
            width += iconWidths![i];
        }

        // A count text with no width, such as the empty string for nothing hidden, adds neither a
        // gap nor width.
        if (textWidth > 0f)
        {
            if (safeVisibleIconCount > 0) width += ListAnimationRowResources.ValueIconGap;
            width += textWidth;
        }

        return width;
    }

    /// <summary>
    /// Builds a temporary text only to measure it; the using statement disposes it right away.
    /// </summary>
    private float GetValueIconTextWidth(ListAnimationRow row, int remainingCount)
    {
        using DisplayText? text = CreateValueIconText(row, remainingCount);
        return text?.Metrics.Width ?? 0f;
    }

    private DisplayText? CreateValueIconText(ListAnimationRow row, int remainingCount)
    {
        return CreateFittedValueText(FormatValueIconText(row, remainingCount), out _);
    }

    /// <summary>
    /// Returns empty when nothing is hidden. If exactly the row's own remaining count is hidden and
    /// the row supplies ValueIconText, that text is used. Otherwise RemainingFormat is applied with
    /// the invariant culture, or "+N" when it is blank; for example, 4 gives "+4".
    /// </summary>
    private static string FormatValueIconText(ListAnimationRow row, int remainingCount)
    {
        if (remainingCount <= 0) return string.Empty;
        if (remainingCount == row.ValueIconRemainingCount && !string.IsNullOrWhiteSpace(row.ValueIconText))
            return row.ValueIconText!;
        return string.IsNullOrWhiteSpace(row.ValueIconRemainingFormat)
            ? $"+{remainingCount}"
            : string.Format(CultureInfo.InvariantCulture, row.ValueIconRemainingFormat!, remainingCount);
    }

    private DisplayText? CreateFittedValueText(string value, out string tooltipText)
    {
        // Fitting reads valueWidth, so this must run after RecreateRows has set it for the current
        // width.
        string fitted = DisplayTextFitting.FitToWidth(
            Display,
            EliteFont.Sintony,
            presentation.Style.ValueFontSize,
            value,
            valueWidth);
        tooltipText = DisplayTextFitting.GetTooltipTextIfTruncated(value, fitted);
        return Display.CreateTextNoWrap(
            EliteFont.Sintony,
            presentation.Style.ValueFontSize,
            fitted,
            float.MaxValue,
            float.MaxValue);
    }

    private void DisposeRows()
    {
        for (int i = 0; i < rows.Count; i++) rows[i]?.Dispose();
        rows.Clear();
    }

    private static string FormatLabel(string label)
    {
        // Blank labels stay empty instead of becoming a lone colon.
        return string.IsNullOrWhiteSpace(label) ? string.Empty : $"{label}:";
    }

    /// <summary>
    /// Holds one row's prepared texts, its visible value icons and their tooltips. Dispose releases
    /// only the four DisplayText objects, not the icon bitmaps. Baselines are read once at
    /// construction; icon positions are set later by SetValueIconBounds.
    /// </summary>
    private sealed class ListAnimationRowResources : IDisposable
    {
        private readonly Display display;
        private readonly DisplayText? icon, label, value, valueIconText;
        private readonly IReadOnlyList<IconBitmap> valueIcons;
        private readonly IReadOnlyList<string> valueIconTooltips;
        private readonly bool useValueIcons;
        private readonly string? valueTooltipText;
        private readonly float valueOffset;
        private readonly EliteBrush valueBrush;
        private readonly float labelBaseline, valueBaseline, valueIconBaseline;
        /// <summary>
        /// The same gap is used to measure the fit in CalculateValueIconWidth and to place icons
        /// here, so an icon count that fits also draws within the column.
        /// </summary>
        internal const float ValueIconGap = 2f;
        /// <summary>
        /// Empty until SetValueIconBounds runs; Draw indexes it per icon, so it must be filled
        /// before the first draw in icon mode.
        /// </summary>
        private IReadOnlyList<RectangleF> valueIconBounds = Array.Empty<RectangleF>();

        internal ListAnimationRowResources(
            Display display,
            DisplayText? icon,
            DisplayText? label,
            DisplayText? value,
            DisplayText? valueIconText,
            IReadOnlyList<IconBitmap> valueIcons,
            IReadOnlyList<string> valueIconTooltips,
            bool useValueIcons,
            string? valueTooltipText,
            float valueOffset,
            EliteBrush valueBrush)
        {
            this.display = display; this.icon = icon; this.label = label;
            this.value = value; this.valueIconText = valueIconText;
            this.valueIcons = valueIcons ?? Array.Empty<IconBitmap>();
            this.valueIconTooltips = valueIconTooltips ?? Array.Empty<string>();
            this.useValueIcons = useValueIcons; this.valueTooltipText = valueTooltipText;
            this.valueOffset = valueOffset; this.valueBrush = valueBrush;
            labelBaseline = GetFirstLineBaseline(label);
            valueBaseline = GetFirstLineBaseline(value);
            valueIconBaseline = GetFirstLineBaseline(valueIconText);
        }

        /// <summary>
        /// Lays icons left to right from the value column, each centred vertically on its own
        /// height. Example: valueX 100 with 16-wide icons gives left edges 100 and 118.
        /// </summary>
        internal void SetValueIconBounds(float valueX, float rowTop, float rowHeight)
        {
            if (!useValueIcons || valueIcons.Count == 0)
            {
                valueIconBounds = Array.Empty<RectangleF>();
                return;
            }

            var bounds = new RectangleF[valueIcons.Count];
            float x = valueX;
            for (int i = 0; i < valueIcons.Count; i++)
            {
                IconBitmap icon = valueIcons[i];
                bounds[i] = new RectangleF(
                    x,
                    GetCenteredContentY(rowTop, rowHeight, icon.Size.Height),
                    icon.Size.Width,
                    icon.Size.Height);
                x += icon.Size.Width + ValueIconGap;
            }

            valueIconBounds = bounds;
        }

        internal void AddValueTooltipTargets(
            ICollection<TooltipTarget> targets,
            object owner,
            float valueLeft,
            float valueRight,
            float rowTop,
            float rowHeight)
        {
            if (targets == null) return;
            // Each icon with a tooltip gets a full-row-height hit strip that ends at the midpoints
            // to its neighbours. The first strip extends left to valueLeft and the last right to
            // valueRight, so the whole column responds.
            if (useValueIcons && valueIconBounds.Count > 0)
            {
                for (int i = 0; i < valueIconBounds.Count; i++)
                {
                    // Icons with no tooltip text, or beyond the tooltip list, get no target.
                    if (i >= valueIconTooltips.Count || string.IsNullOrWhiteSpace(valueIconTooltips[i]))
                        continue;
                    RectangleF bounds = valueIconBounds[i];
                    float hitLeft = i == 0
                        ? valueLeft
                        : (valueIconBounds[i - 1].Right + bounds.Left) / 2f;
                    float hitRight = i == valueIconBounds.Count - 1
                        ? valueRight
                        : (bounds.Right + valueIconBounds[i + 1].Left) / 2f;
                    hitLeft = Math.Max(valueLeft, hitLeft);
                    hitRight = Math.Min(valueRight, hitRight);
                    // If clamping to the column leaves no width, the icon's own bounds are used as
                    // the hit region.
                    if (hitRight <= hitLeft)
                    {
                        hitLeft = bounds.Left;
                        hitRight = bounds.Right;
                    }

                    targets.Add(new TooltipTarget(
                        owner,
                        valueIconTooltips[i],
                        new RectangleF(hitLeft, rowTop, Math.Max(0f, hitRight - hitLeft), Math.Max(0f, rowHeight)),
                        bounds,
                        TooltipPlacement.Below));
                }
                return;
            }

            // Plain value text gets a target only when it carries tooltip text; its hit region
            // covers the whole value column across the row.
            if (useValueIcons || value == null || string.IsNullOrWhiteSpace(valueTooltipText)) return;
            float contentHeight = Math.Max(
                value.Metrics.Height,
                Math.Max(icon?.Metrics.Height ?? 0f, label?.Metrics.Height ?? 0f));
            float contentY = GetCenteredContentY(rowTop, rowHeight, contentHeight);
            // Uses the same centring and baseline alignment as Draw, so the visible bounds sit
            // over the drawn value.
            float valueY = AlignBaseline(contentY, labelBaseline, valueBaseline);
            var visibleBounds = new RectangleF(
                valueLeft,
                valueY,
                Math.Max(1f, value.Metrics.Width),
                Math.Max(1f, value.Metrics.Height));
            targets.Add(new TooltipTarget(
                owner,
                valueTooltipText!,
                new RectangleF(valueLeft, rowTop, Math.Max(1f, valueRight - valueLeft), Math.Max(1f, rowHeight)),
                visibleBounds,
                TooltipPlacement.Auto));
        }

        /// <summary>
        /// The row icon is centred on its own height, and the label sits at the top of the centred
        /// content block. Value text, or the count text in icon mode, is moved so its baseline
        /// matches the label's.
        /// </summary>
        internal void Draw(float x, float y, float height, ListAnimationStyle style)
        {
            float valueHeight = useValueIcons
                ? Math.Max(
                    valueIconText?.Metrics.Height ?? 0f,
                    valueIcons.Count == 0
                        ? 0f
                        : valueIcons.Max(valueIcon => valueIcon.Size.Height))
                : value?.Metrics.Height ?? 0f;
            float contentHeight = Math.Max(
                valueHeight,
                Math.Max(icon?.Metrics.Height ?? 0f, label?.Metrics.Height ?? 0f));
            float contentY = GetCenteredContentY(y, height, contentHeight);
            float iconY = GetCenteredContentY(y, height, icon?.Metrics.Height ?? 0f);
            icon?.Draw(
                new Vector2(x + style.ContentPadding, iconY),
                display.GetBrush(style.IconBrush));
            label?.Draw(
                new Vector2(x + style.ContentPadding + style.LabelStartOffset, contentY),
                display.GetBrush(style.LabelBrush));
            if (useValueIcons)
            {
                for (int i = 0; i < valueIcons.Count; i++)
                {
                    IconBitmap icon = valueIcons[i];
                    // valueIconBounds is filled by SetValueIconBounds with one entry per icon, so
                    // each index here has a rectangle.
                    display.DrawBitmap(
                        icon.Bitmap!,
                        valueIconBounds[i],
                        1f,
                        BitmapInterpolationMode.Linear);
                }
                // The count text follows the last icon after one gap; with no icons it starts at
                // the value column.
                float iconTextX = valueIconBounds.Count == 0
                    ? x + valueOffset
                    : valueIconBounds[^1].Right + ValueIconGap;
                float iconTextY = AlignBaseline(contentY, labelBaseline, valueIconBaseline);
                valueIconText?.Draw(new Vector2(iconTextX, iconTextY), display.GetBrush(valueBrush));
                return;
            }

            float valueY = AlignBaseline(contentY, labelBaseline, valueBaseline);
            value?.Draw(new Vector2(x + valueOffset, valueY), display.GetBrush(valueBrush));
        }

        public void Dispose()
        {
            icon?.Dispose(); label?.Dispose();
            value?.Dispose(); valueIconText?.Dispose();
        }
    }
}
