/*
 * Computes rectangles on a 160 by 43 logical canvas for a station screen: a margin-inset content
 * area, a header band at its top and one or more equal detail rows below. Every size input is
 * clamped, so non-finite or negative values become zero and nothing extends past the content.
 * MeasureHeader works in two passes. It first measures with no header to bound the station icon
 * and name and fits the name with an ellipsis. It then re-measures the canvas with the resulting
 * header height and places service icons left to right after the name until one no longer fits.
 * All results are immutable layout objects.
 */
using SharpDX;
using EliteG19s.Utilities;
using System.Collections.ObjectModel;
using RectangleF = SharpDX.RectangleF;

namespace EliteG19s.MonoScreens;

internal static class MonoStationLayoutPolicy
{
    /// <summary>
    /// With these constants the content ends at y 40 and is inset by 1 on each side, giving a
    /// 158-wide content area by default.
    /// </summary>
    internal const float LogicalWidth = 160f;
    internal const float LogicalHeight = 43f;
    internal const float HorizontalMargin = 1f;
    internal const float ContentBottom = 40f;
    internal const float DefaultDetailRowHeight = 9f;
    internal const float DefaultHeaderDetailGap = 1f;
    internal const float DefaultStationNameGap = 1f;
    internal const float DefaultServiceIconGap = 1f;
    /// <summary>
    /// Width per character used when no measure function is given or it returns an unusable value.
    /// </summary>
    internal const float DefaultCharacterWidth = 1f;

    /// <summary>
    /// Canvas size is clamped to 0–160 by 0–43, and the content starts at x 1 and ends at y 40, or
    /// at the canvas height if that is smaller. Default inputs give content (1, 0, 158, 40), a
    /// detail top of 1, 39 units free and rows 9 high.
    /// </summary>
    internal static MonoStationCanvasLayout MeasureCanvas(
        float canvasWidth = LogicalWidth,
        float canvasHeight = LogicalHeight,
        float headerHeight = 0f,
        float detailRowHeight = DefaultDetailRowHeight,
        float headerDetailGap = DefaultHeaderDetailGap,
        int detailRowCount = 1,
        float detailRowGap = 0f)
    {
        float safeWidth = NormalizeDimension(canvasWidth, LogicalWidth);
        float safeHeight = NormalizeDimension(canvasHeight, LogicalHeight);
        float contentBottom = Math.Min(safeHeight, ContentBottom);
        float left = safeWidth <= 0f ? 0f : Math.Min(HorizontalMargin, safeWidth);
        // Subtracting both margins with a floor at 0 means a canvas narrower than 2 gets a
        // zero-width content area.
        float width = Math.Max(0f, safeWidth - HorizontalMargin * 2f);

        RectangleF canvas = new(0f, 0f, safeWidth, safeHeight);
        RectangleF content = new(left, 0f, width, contentBottom);
        float safeHeaderHeight = Math.Min(contentBottom, NormalizeExtent(headerHeight));
        float safeGap = NormalizeExtent(headerDetailGap, contentBottom);
        // Header and gap are each clamped to the content height, and their sum is capped at the
        // content bottom, so a tall header leaves zero detail height rather than a negative one.
        float detailTop = Math.Min(content.Bottom, safeHeaderHeight + safeGap);
        float availableDetailHeight = Math.Max(0f, content.Bottom - detailTop);
        // A row count of 0 or less is treated as one row.
        int rowCount = Math.Max(1, detailRowCount);
        // With several rows the gap is capped so the gaps alone never exceed the free height; a
        // single row has no gap.
        float safeRowGap = rowCount > 1
            ? Math.Min(NormalizeExtent(detailRowGap, contentBottom), availableDetailHeight / (rowCount - 1))
            : 0f;
        // Rows share the remaining height equally, and the requested row height can only shrink to
        // that share, never grow. With header 10, gap 1, 3 rows and row gap 2, the detail top is
        // 11 and 29 units are free. Each share is (29 - 4) / 3 ≈ 8.33, so a requested 9 becomes
        // 8.33 and the detail area is 29 high.
        float rowHeight = Math.Max(
            0f,
            (availableDetailHeight - safeRowGap * (rowCount - 1)) / rowCount);
        float safeRowHeight = Math.Min(NormalizeExtent(detailRowHeight, contentBottom), rowHeight);
        float detailHeight = safeRowHeight * rowCount + safeRowGap * (rowCount - 1);

        // HeaderBounds, DetailRowBounds (the first row) and DetailBounds all share the content's
        // left edge and width.
        return new MonoStationCanvasLayout(
            canvas,
            content,
            new RectangleF(content.Left, content.Top, content.Width, safeHeaderHeight),
            new RectangleF(content.Left, detailTop, content.Width, safeRowHeight),
            new RectangleF(content.Left, detailTop, content.Width, detailHeight),
            rowCount,
            safeRowGap);
    }

    /// <summary>
    /// Lays out the station icon, the fitted station name and the service icons in the header, plus
    /// the detail area beneath. The tallest of the icon, the name and any valid service sets the
    /// header height used for the final canvas.
    /// </summary>
    internal static MonoStationHeaderLayout MeasureHeader(
        string? stationName,
        float stationIconWidth,
        float stationIconHeight,
        float stationNameHeight,
        IReadOnlyList<MonoStationServiceMeasure>? services,
        Func<string, float>? measureText = null,
        float canvasWidth = LogicalWidth,
        float canvasHeight = LogicalHeight,
        float detailRowHeight = DefaultDetailRowHeight,
        float headerDetailGap = DefaultHeaderDetailGap,
        float stationNameGap = DefaultStationNameGap,
        float serviceIconGap = DefaultServiceIconGap,
        int detailRowCount = 1,
        float detailRowGap = 0f)
    {
        // Content bounds do not depend on the header or row settings, so this pass only supplies
        // the content rectangle used for clamping.
        MonoStationCanvasLayout zeroHeaderCanvas = MeasureCanvas(
            canvasWidth,
            canvasHeight,
            0f,
            detailRowHeight,
            headerDetailGap,
            1,
            0f);
        // Icon and name sizes are clamped to the content width and height, and non-finite values
        // become 0.
        float stationIconWidthSafe = NormalizeExtent(stationIconWidth, zeroHeaderCanvas.ContentBounds.Width);
        float stationIconHeightSafe = NormalizeExtent(stationIconHeight, zeroHeaderCanvas.ContentBounds.Height);
        float stationNameHeightSafe = NormalizeExtent(stationNameHeight, zeroHeaderCanvas.ContentBounds.Height);
        // The name starts after the station icon and the name gap, capped at the content's right
        // edge so its available width is never negative.
        float stationNameX = Math.Min(
            zeroHeaderCanvas.ContentBounds.Right,
            zeroHeaderCanvas.ContentBounds.Left + stationIconWidthSafe + NormalizeExtent(stationNameGap));
        float maximumStationNameWidth = Math.Max(0f, zeroHeaderCanvas.ContentBounds.Right - stationNameX);
        string originalStationName = NormalizeText(stationName);
        string fittedStationName = FitText(originalStationName, maximumStationNameWidth, measureText);
        // Capped at the available width so the name bounds never pass the content's right edge.
        float fittedStationNameWidth = Math.Min(
            maximumStationNameWidth,
            MeasureText(fittedStationName, measureText));
        // Only services with positive, finite sizes count toward the header height, each capped at
        // the content height. Invalid sizes are ignored here but still stop placement below.
        float maximumServiceHeight = 0f;
        for (int index = 0; services != null && index < services.Count; index++)
        {
            MonoStationServiceMeasure service = services[index];
            if (service.Width > 0f && service.Height > 0f &&
                FiniteValueHelper.IsFinite(service.Width) && FiniteValueHelper.IsFinite(service.Height))
            {
                maximumServiceHeight = Math.Max(
                    maximumServiceHeight,
                    Math.Min(zeroHeaderCanvas.ContentBounds.Height, service.Height));
            }
        }

        // Detail rows move down and shrink as the header grows. Recompute the
        // canvas once with the measured header height and place every layer
        // from that single profile.
        float headerHeight = Math.Max(
            stationIconHeightSafe,
            Math.Max(stationNameHeightSafe, maximumServiceHeight));
        MonoStationCanvasLayout canvas = MeasureCanvas(
            canvasWidth,
            canvasHeight,
            headerHeight,
            detailRowHeight,
            headerDetailGap,
            detailRowCount,
            detailRowGap);
        float safeServiceGap = NormalizeExtent(serviceIconGap);
        // Services start after the fitted name, not after the maximum name width, so a short name
        // leaves more room for icons. When the name fills the row, serviceX is the header's right
        // edge and no service fits.
        float serviceX = Math.Min(
            canvas.HeaderBounds.Right,
            stationNameX + fittedStationNameWidth + safeServiceGap);
        List<MonoStationServicePlacement> placements = new();
        int overflowCount = 0;
        for (int index = 0; services != null && index < services.Count; index++)
        {
            MonoStationServiceMeasure service = services[index];
            // Placement stops at the first service that cannot fit. That service and every one
            // after it count as overflow, even if a later, smaller one would fit. With 5 services
            // where the third fails, 2 are placed and the overflow count is 3.
            bool fits = CanPlaceService(service, serviceX, canvas.HeaderBounds, out float serviceWidth, out float serviceHeight);
            if (!fits)
            {
                overflowCount += services.Count - index;
                break;
            }

            // Each service is centred vertically in the header, so a 7-high icon in a 10-high
            // header gets y = top + 1.5.
            float serviceY = canvas.HeaderBounds.Top +
                             (canvas.HeaderBounds.Height - serviceHeight) / 2f;
            placements.Add(new MonoStationServicePlacement(
                index,
                service.IconType,
                service.Tooltip,
                service.IsMain,
                new RectangleF(serviceX, serviceY, serviceWidth, serviceHeight)));
            serviceX += serviceWidth + safeServiceGap;
        }

        // The name and the icon are also centred in the header, which is at least as tall as each
        // of them.
        float stationNameY = canvas.HeaderBounds.Top + (canvas.HeaderBounds.Height - stationNameHeightSafe) / 2f;
        float stationIconY = canvas.HeaderBounds.Top + (canvas.HeaderBounds.Height - stationIconHeightSafe) / 2f;

        return new MonoStationHeaderLayout(
            canvas,
            originalStationName,
            fittedStationName,
            new RectangleF(canvas.ContentBounds.Left, stationIconY, stationIconWidthSafe, stationIconHeightSafe),
            new RectangleF(stationNameX, stationNameY, fittedStationNameWidth, stationNameHeightSafe),
            new ReadOnlyCollection<MonoStationServicePlacement>(placements),
            overflowCount);
    }

    /// <summary>
    /// Writes the sanitized service size into width and height, with non-finite values becoming 0,
    /// and reports whether the service fits at x. A zero or negative size, or one larger than the
    /// header, never fits. The right edge allows 0.0001 of slack, so an icon ending exactly on the
    /// edge still passes despite float rounding in the running serviceX sum.
    /// </summary>
    private static bool CanPlaceService(
        MonoStationServiceMeasure service,
        float x,
        RectangleF headerBounds,
        out float width,
        out float height)
    {
        width = FiniteValueHelper.IsFinite(service.Width) ? service.Width : 0f;
        height = FiniteValueHelper.IsFinite(service.Height) ? service.Height : 0f;
        if (width <= 0f || height <= 0f)
        {
            return false;
        }

        if (width > headerBounds.Width || height > headerBounds.Height)
        {
            return false;
        }

        // Never shrink a service, and never shift one into the left content
        // boundary. Every placement must fit independently.
        return x >= headerBounds.Left && x + width <= headerBounds.Right + 0.0001f;
    }

    /// <summary>
    /// Same prefix binary search as MonoStationCommodityPolicy.FitText, except the value is not
    /// normalized first; MeasureHeader passes in an already normalized name.
    /// </summary>
    private static string FitText(
        string value,
        float maximumWidth,
        Func<string, float>? measureText)
    {
        if (string.IsNullOrEmpty(value) || maximumWidth <= 0f)
        {
            return string.Empty;
        }

        if (MeasureText(value, measureText) <= maximumWidth)
        {
            return value;
        }

        if (MeasureText("…", measureText) > maximumWidth)
        {
            return string.Empty;
        }

        // Binary search finds the longest prefix that fits.
        int left = 0;
        int right = value.Length;
        string best = "…";
        while (left <= right)
        {
            int middle = left + (right - left) / 2;
            string candidate = middle == value.Length ? value : value[..middle].TrimEnd() + "…";
            if (MeasureText(candidate, measureText) <= maximumWidth)
            {
                best = candidate;
                left = middle + 1;
            }
            else
            {
                right = middle - 1;
            }
        }

        return best;
    }

    /// <summary>
    /// Falls back to character count times DefaultCharacterWidth when no measure is given or it
    /// returns NaN, infinity or a negative value; whitespace-only text measures 0.
    /// </summary>
    private static float MeasureText(string value, Func<string, float>? measureText)
    {
        string normalized = NormalizeText(value);
        if (normalized.Length == 0)
        {
            return 0f;
        }

        float width = measureText == null
            ? normalized.Length * DefaultCharacterWidth
            : measureText(normalized);
        return FiniteValueHelper.IsFinite(width) && width >= 0f
            ? width
            : normalized.Length * DefaultCharacterWidth;
    }

    /// <summary>
    /// Non-finite values become 0 and the rest are clamped to 0–maximum; used for the canvas size,
    /// where the maximum is the logical size.
    /// </summary>
    private static float NormalizeDimension(float value, float maximum)
    {
        if (!FiniteValueHelper.IsFinite(value))
        {
            return 0f;
        }

        return Math.Clamp(value, 0f, maximum);
    }

    /// <summary>
    /// Same clamping as NormalizeDimension but with no upper bound by default, for sizes and gaps
    /// limited only by the caller-supplied maximum.
    /// </summary>
    private static float NormalizeExtent(float value, float maximum = float.MaxValue)
    {
        if (!FiniteValueHelper.IsFinite(value))
        {
            return 0f;
        }

        return Math.Clamp(value, 0f, maximum);
    }

    private static string NormalizeText(string? value)
    {
        return (value ?? string.Empty)
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();
    }
}

/// <summary>
/// Input size and metadata for one service icon. Width and height are stored as given and checked
/// later by MeasureHeader.
/// </summary>
internal readonly struct MonoStationServiceMeasure
{
    internal MonoStationServiceMeasure(
        IconType iconType,
        string? tooltip,
        bool isMain,
        float width,
        float height)
    {
        IconType = iconType;
        Tooltip = tooltip ?? string.Empty;
        IsMain = isMain;
        Width = width;
        Height = height;
    }

    internal IconType IconType { get; }
    internal string Tooltip { get; }
    internal bool IsMain { get; }
    internal float Width { get; }
    internal float Height { get; }
}

/// <summary>
/// A placed service icon. SourceIndex is its position in the input list, which equals its position
/// among the placements because placing stops at the first failure.
/// </summary>
internal readonly struct MonoStationServicePlacement
{
    internal MonoStationServicePlacement(
        int sourceIndex,
        IconType iconType,
        string? tooltip,
        bool isMain,
        RectangleF bounds)
    {
        SourceIndex = sourceIndex;
        IconType = iconType;
        Tooltip = tooltip ?? string.Empty;
        IsMain = isMain;
        Bounds = bounds;
    }

    internal int SourceIndex { get; }
    internal IconType IconType { get; }
    internal string Tooltip { get; }
    internal bool IsMain { get; }
    internal RectangleF Bounds { get; }
}

/// <summary>
/// Result of MeasureCanvas. DetailRowBounds is the first row, and DetailBounds covers every row and
/// gap.
/// </summary>
internal sealed class MonoStationCanvasLayout
{
    internal MonoStationCanvasLayout(
        RectangleF canvasBounds,
        RectangleF contentBounds,
        RectangleF headerBounds,
        RectangleF detailRowBounds,
        RectangleF detailBounds,
        int detailRowCount,
        float detailRowGap)
    {
        CanvasBounds = canvasBounds;
        ContentBounds = contentBounds;
        HeaderBounds = headerBounds;
        DetailRowBounds = detailRowBounds;
        DetailBounds = detailBounds;
        DetailRowCount = detailRowCount;
        DetailRowGap = detailRowGap;
    }

    internal RectangleF CanvasBounds { get; }
    internal RectangleF ContentBounds { get; }
    internal RectangleF HeaderBounds { get; }
    internal RectangleF DetailRowBounds { get; }
    internal RectangleF DetailBounds { get; }
    internal int DetailRowCount { get; }
    internal float DetailRowGap { get; }
    internal float DetailRowOrigin => DetailRowBounds.Top;
    internal float AvailableTextWidth => DetailBounds.Width;

    /// <summary>
    /// Row i starts i row heights and i gaps below the detail top, so rows 8.33 high with a gap of
    /// 2 starting at 11 put row 2 at about 31.67. An out-of-range index gets a zero-height
    /// rectangle at the detail top instead of an exception.
    /// </summary>
    internal RectangleF GetDetailRowBounds(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= DetailRowCount)
        {
            return new RectangleF(DetailBounds.Left, DetailBounds.Top, DetailBounds.Width, 0f);
        }

        return new RectangleF(
            DetailBounds.Left,
            DetailBounds.Top + rowIndex * (DetailRowBounds.Height + DetailRowGap),
            DetailBounds.Width,
            DetailRowBounds.Height);
    }
}

/// <summary>
/// Result of MeasureHeader. Its canvas members forward to the second-pass canvas, so callers read
/// header and detail geometry from one object.
/// </summary>
internal sealed class MonoStationHeaderLayout
{
    internal MonoStationHeaderLayout(
        MonoStationCanvasLayout canvas,
        string? originalStationName,
        string? fittedStationName,
        RectangleF stationIconBounds,
        RectangleF stationNameBounds,
        IReadOnlyList<MonoStationServicePlacement>? services,
        int serviceOverflowCount)
    {
        Canvas = canvas;
        OriginalStationName = originalStationName ?? string.Empty;
        FittedStationName = fittedStationName ?? string.Empty;
        StationIconBounds = stationIconBounds;
        StationNameBounds = stationNameBounds;
        Services = services ?? Array.Empty<MonoStationServicePlacement>();
        // Clamped at 0, so a negative count reads as no overflow.
        ServiceOverflowCount = Math.Max(0, serviceOverflowCount);
    }

    internal MonoStationCanvasLayout Canvas { get; }
    internal RectangleF CanvasBounds => Canvas.CanvasBounds;
    internal RectangleF ContentBounds => Canvas.ContentBounds;
    internal RectangleF HeaderBounds => Canvas.HeaderBounds;
    internal RectangleF DetailRowBounds => Canvas.DetailRowBounds;
    internal RectangleF DetailBounds => Canvas.DetailBounds;
    internal int DetailRowCount => Canvas.DetailRowCount;
    internal float DetailRowGap => Canvas.DetailRowGap;
    internal float DetailRowOrigin => Canvas.DetailRowOrigin;
    internal float AvailableTextWidth => Canvas.AvailableTextWidth;
    internal RectangleF GetDetailRowBounds(int rowIndex) => Canvas.GetDetailRowBounds(rowIndex);
    internal string OriginalStationName { get; }
    internal string FittedStationName { get; }
    internal RectangleF StationIconBounds { get; }
    internal RectangleF StationNameBounds { get; }
    internal IReadOnlyList<MonoStationServicePlacement> Services { get; }
    internal int ServiceOverflowCount { get; }
    internal bool HasServiceOverflow => ServiceOverflowCount > 0;
}

/// <summary>
/// Holds a line index, a phase and a tick count. Ticks below 0 are stored as 0, and a negative
/// LineIndex means there is no line, as HasLine reports.
/// </summary>
internal readonly struct MonoStationDetailFrame
{
    internal MonoStationDetailFrame(
        int lineIndex,
        MonoStationDetailPhase phase,
        long ticksInPhase)
    {
        LineIndex = lineIndex;
        Phase = phase;
        TicksInPhase = Math.Max(0L, ticksInPhase);
    }

    internal int LineIndex { get; }
    internal MonoStationDetailPhase Phase { get; }
    internal long TicksInPhase { get; }
    internal bool HasLine => LineIndex >= 0;
}
