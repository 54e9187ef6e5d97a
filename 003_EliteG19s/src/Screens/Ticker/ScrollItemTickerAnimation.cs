/*
 * Lays out and draws one scrolling feed item: an icon glyph, the item's title, and its date below
 * the title. The static policy class holds the width and offset arithmetic. The animation measures
 * its three texts once in the constructor, derives their relative positions and its total width
 * from them, and leaves the motion to the base class. Each DrawItem call stores where it drew so
 * IsHit can test clicks, and Activate opens the item's reader screen. Mono typography, either
 * requested or implied by a mono display, changes the fonts and the date and highlight formulas.
 */
using SharpDX;
namespace EliteG19s.Screens.Ticker;

/// <summary>
/// Geometry rules for scrolling ticker items, kept separate from DirectX state.
/// </summary>
internal static class ScrollItemTickerLayoutPolicy
{
    internal const float ComponentSpacing = 25f;
    internal const float DateMotionFraction = 0.15f;

    /// <summary>
    /// The content width is the wider of title and date only when includeDate is set; otherwise it
    /// is the title alone. E.g. icon 20, title 200 and date 80 with includeDate give 20 + 25 + 200
    /// + 25 = 270. Negative widths count as 0.
    /// </summary>
    internal static float GetWidth(float iconWidth, float titleWidth, float dateWidth, bool includeDate)
    {
        float safeIconWidth = Math.Max(0f, iconWidth);
        float safeTitleWidth = Math.Max(0f, titleWidth);
        float safeDateWidth = Math.Max(0f, dateWidth);
        float content = includeDate ? Math.Max(safeTitleWidth, safeDateWidth) : safeTitleWidth;
        return safeIconWidth + ComponentSpacing + content + ComponentSpacing;
    }

    /// <summary>
    /// The date drifts right by 15% of the amount by which the title is wider than the date, scaled
    /// by progress. E.g. title 200, date 80 and progress 0.5 give 120 × 0.15 × 0.5 = 9. A NaN
    /// progress counts as 0.
    /// </summary>
    internal static float GetDateOffset(float titleWidth, float dateWidth, float progress)
    {
        float safeTitleWidth = Math.Max(0f, titleWidth);
        float safeDateWidth = Math.Max(0f, dateWidth);
        float hiddenTitleWidth = Math.Max(0f, safeTitleWidth - safeDateWidth);
        float safeProgress = Single.IsNaN(progress) ? 0f : Math.Clamp(progress, 0f, 1f);
        return hiddenTitleWidth * DateMotionFraction * safeProgress;
    }

    internal static float GetTitleRight(float iconWidth, float titleWidth)
    {
        return Math.Max(0f, iconWidth) + ComponentSpacing + Math.Max(0f, titleWidth);
    }

    /// <summary>
    /// Gives the date's right edge measured from the item's left, including its current drift.
    /// </summary>
    internal static float GetDateRight(float iconWidth, float titleWidth, float dateWidth, float progress)
    {
        return Math.Max(0f, iconWidth)
            + ComponentSpacing
            + Math.Max(0f, dateWidth)
            + GetDateOffset(titleWidth, dateWidth, progress);
    }

    /// <summary>
    /// Gives the midpoint between the bottom of the title and the top of the date, with dateTop
    /// raised to at least the title height; e.g. title 20 and dateTop 22 give 21.
    /// </summary>
    internal static float GetHighlightY(float titleHeight, float dateTop)
    {
        float safeTitleHeight = Math.Max(0f, titleHeight);
        float safeDateTop = Math.Max(safeTitleHeight, Math.Max(0f, dateTop));
        return safeTitleHeight + ((safeDateTop - safeTitleHeight) * 0.5f);
    }
}
/// <summary>
/// Animation class for tickers that scrolls text items horizontally.
/// </summary>
public abstract class ScrollItemTickerAnimation : ScrollTickerAnimation
{
    public string? Icon { get; private set; }

    public SharpDX.Direct2D1.Brush IconBrush { get; set; }
    public SharpDX.Direct2D1.Brush TitleBrush { get; set; }
    public SharpDX.Direct2D1.Brush DateBrush { get; set; }
    public bool IsActive { get; set; }
    public RssReader.RssItem Item { get; private set; }

    private readonly DisplayText titleText;
    private readonly DisplayText dateText;
    private readonly DisplayText iconText;
    private Vector2 titleRelVector;
    private Vector2 dateRelVector;
    private Vector2 iconRelVector;
    private SharpDX.Size2F itemSize;
    private readonly float dateWidth;
    private readonly float titleWidth;
    private readonly float iconWidth;
    private readonly bool useMonoTypography;

    // Last position used to draw; used to detect clicks
    private Vector2 lastDrawPoint;

    protected ScrollItemTickerAnimation(Display display, RssReader.RssItem item, string icon, float duration, FontSize textSize, FontSize dateSize, bool useMonoFonts = false) : base(display, duration)
    {
        IsActive = false;
        Item = item;
        Icon = icon;
        useMonoTypography = useMonoFonts || display.IsMono;

        titleText = CreateTickerText(
            display,
            useMonoTypography,
            EliteFont.Orbitron,
            MonoFontPolicy.SelectSize(useMonoTypography, FontSize.Mono, textSize),
            item.Title);
        dateText = CreateTickerText(
            display,
            useMonoTypography,
            EliteFont.Sintony,
            MonoFontPolicy.SelectSize(useMonoTypography, FontSize.Mono, dateSize),
            item.Date);
        // The icon always uses FontAwesome at the text size, even in mono mode.
        iconText = display.CreateText(EliteFont.FontAwesome, textSize, Icon, Single.MaxValue, Single.MaxValue);

        IconBrush = display.GetBrush(EliteBrush.Yellow);
        TitleBrush = display.GetBrush(EliteBrush.Orange);
        DateBrush = display.GetBrush(EliteBrush.Yellow);

        iconWidth = iconText.Metrics.Width;
        titleWidth = titleText.Metrics.Width;
        dateWidth = dateText.Metrics.Width;
        // The title sits to the right of the icon plus spacing. The date sits 1.1 title heights
        // lower at the same x, and the icon is nudged 2 units down.
        titleRelVector = new Vector2(iconText.Metrics.Width + ScrollItemTickerLayoutPolicy.ComponentSpacing, 0);
        dateRelVector = Vector2.Add(titleRelVector, new Vector2(0, titleText.Metrics.Height * 1.1f));
        iconRelVector = new Vector2(0, 2);
        // Setting Width also recomputes the base class's RelativeDuration, so the item's width
        // determines its scroll time. The date counts toward the width only in mono mode.
        Width = ScrollItemTickerLayoutPolicy.GetWidth(iconWidth, titleWidth, dateWidth, useMonoTypography);
        // The hit box leaves out the trailing spacing. Its height is that of the taller of icon
        // and title, not including the date line.
        itemSize = new SharpDX.Size2F(Width - ScrollItemTickerLayoutPolicy.ComponentSpacing, Math.Max(iconText.Metrics.Height, titleText.Metrics.Height));
    }

    private static DisplayText CreateTickerText(
        Display display,
        bool useMonoTypography,
        EliteFont colorFont,
        FontSize size,
        string value)
    {
        DisplayText text = display.CreateText(
            MonoFontPolicy.Select(useMonoTypography, MonoFontRole.Compact, colorFont),
            size,
            value,
            Single.MaxValue,
            Single.MaxValue);
        if (useMonoTypography)
        {
            MonoFontPolicy.ApplyFontFamily(text, MonoFontRole.Compact, value);
        }
        return text;
    }

    #region IDisposable
    ~ScrollItemTickerAnimation()
    {
        titleText.Dispose();
        dateText.Dispose();
        iconText.Dispose();
    }
    #endregion

    protected override void DrawItem(Vector2 vector, long ticks)
    {
        lastDrawPoint = vector;

        SharpDX.Direct2D1.RenderTarget target = Display.RenderTarget;
        Vector2 titlePoint = Vector2.Add(vector, titleRelVector);

        iconText.Draw(Vector2.Add(vector, iconRelVector), IconBrush, SharpDX.Direct2D1.DrawTextOptions.NoSnap);
        titleText.Draw(titlePoint, TitleBrush, SharpDX.Direct2D1.DrawTextOptions.NoSnap);

        long currentTicks = ticks - StartTicks;
        // In mono mode the drift is clamped through progress. Otherwise it grows linearly with
        // elapsed ticks and reaches 15% of (item width minus date width) at RelativeDuration; e.g.
        // 245 and 80 give 24.75.
        float dateOffset = useMonoTypography
            ? ScrollItemTickerLayoutPolicy.GetDateOffset(
                titleWidth,
                dateWidth,
                TickerScrollGeometry.GetProgress(currentTicks, RelativeDuration))
            : (itemSize.Width - dateWidth) / RelativeDuration * currentTicks * ScrollItemTickerLayoutPolicy.DateMotionFraction;
        Vector2 dateVect = new Vector2(dateOffset, 0);
        dateText.Draw(Vector2.Add(vector, Vector2.Add(dateRelVector, dateVect)), DateBrush, SharpDX.Direct2D1.DrawTextOptions.NoSnap);

        if (IsActive)
        {
            // Sets the underline's distance below the title's top. In mono mode it lies midway
            // between title and date; otherwise it is 2 units below the item height. Because
            // titleRelVector.Y is 0, the second argument equals 1.1 title heights.
            float highlightY = useMonoTypography
                ? ScrollItemTickerLayoutPolicy.GetHighlightY(
                    titleText.Metrics.Height,
                    dateRelVector.Y - titleRelVector.Y)
                : itemSize.Height + 2;
            // The line runs from the title's left edge to the item's right edge, leaving out the
            // trailing spacing.
            target.DrawLine(Vector2.Add(titlePoint, new Vector2(0, highlightY)), Vector2.Add(titlePoint, new Vector2(itemSize.Width - titleRelVector.X, highlightY)), TitleBrush);
        }
    }

    public virtual void Activate(ScreenManager screenManager)
    {
        // The reader returns to the ticker screen showing the item (a mono display may have no "News").
        screenManager.SwitchScreen<RssItemScreenOptions>(Display, "RssItem", new RssItemScreenOptions(){ Item = Item, ScreenName = Display.ActiveScreen?.Name });
    }

    public bool IsHit(Vector2 point)
    {
        // The box spans the full Width, trailing spacing included, but is only itemSize.Height
        // tall.
        return (point.X >= lastDrawPoint.X) &&
               (point.X <= lastDrawPoint.X + Width) &&
               (point.Y >= lastDrawPoint.Y) &&
               (point.Y <= lastDrawPoint.Y + itemSize.Height);
    }
}
