/*
 * Turns a Markdown string into a vertical stack of laid-out text segments for a scrolling screen.
 * Build parses with Markdig, visits only the top-level headings, paragraphs and lists, and
 * flattens each block's inlines into runs of text carrying bold and italic flags. The runs are
 * joined into one DirectWrite layout per block, and the flags are applied back by character range.
 * A running y position and the last spacing added are passed by reference through the Add and
 * Append helpers, so blocks must be appended in document order. The resulting MarkdownScrollLayout
 * owns every segment's text layouts and frees them on Dispose.
 */
namespace EliteG19s.Screens.Shared.Markdown;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Markdig;

/// <summary>
/// Fonts, sizes and gaps for one display kind; each spacing value is added below its block, and
/// BulletIndent both narrows the wrap width of list text and becomes the bullet's hanging indent.
/// </summary>
internal readonly record struct MarkdownLayoutStyle(
    FontSize Heading1FontSize,
    FontSize Heading2FontSize,
    FontSize Heading3FontSize,
    FontSize ParagraphFontSize,
    FontSize BulletFontSize,
    FontSize FallbackFontSize,
    float HeadingSpacing,
    float ParagraphSpacing,
    float BulletSpacing,
    float ListSpacing,
    float BulletIndent,
    EliteFont TextFont);
internal static class MarkdownLayoutBuilder
{
    /// <summary>
    /// Colour-display settings: headings step down from Large to Medium, and paragraphs and bullets
    /// share the Medium size.
    /// </summary>
    private static readonly MarkdownLayoutStyle colorStyle = new(
        Heading1FontSize: FontSize.Large,
        Heading2FontSize: FontSize.MediumLarge,
        Heading3FontSize: FontSize.Medium,
        ParagraphFontSize: FontSize.Medium,
        BulletFontSize: FontSize.Medium,
        FallbackFontSize: FontSize.MediumLarge,
        HeadingSpacing: 18f,
        ParagraphSpacing: 12f,
        BulletSpacing: 8f,
        ListSpacing: 14f,
        BulletIndent: 18f,
        TextFont: EliteFont.Sintony);

    /// <summary>
    /// Mono-display settings: every block except level-1 headings uses the Mono size, with gaps of
    /// a few units and a narrower bullet indent.
    /// </summary>
    private static readonly MarkdownLayoutStyle monoStyle = new(
        Heading1FontSize: FontSize.ExtraSmall,
        Heading2FontSize: FontSize.Mono,
        Heading3FontSize: FontSize.Mono,
        ParagraphFontSize: FontSize.Mono,
        BulletFontSize: FontSize.Mono,
        FallbackFontSize: FontSize.Mono,
        HeadingSpacing: 4f,
        ParagraphSpacing: 3f,
        BulletSpacing: 2f,
        ListSpacing: 3f,
        BulletIndent: 8f,
        TextFont: EliteFont.PixeloidSans);
    /// <summary>
    /// Also used by CreateFallback, so fallback text gets the same font family as parsed text.
    /// </summary>
    internal static MarkdownLayoutStyle GetStyle(bool isMono)
    {
        if (isMono)
            return monoStyle;
        return colorStyle;
    }
    /// <summary>
    /// Each segment's Top is the running y when it was added; y then grows by the text height plus
    /// that block's spacing, and the returned height ends at the bottom of the last text rather
    /// than after its gap.
    /// </summary>
    public static MarkdownScrollLayout Build(Display display, string markdown, float maxWidth, EliteBrush primaryBrush = EliteBrush.Orange)
    {
        if (display is null)
            throw new ArgumentNullException(nameof(display));

        var style = GetStyle(display.IsMono);

        // Blank input gives a fallback holding empty text, so the result still has exactly one
        // segment.
        if (string.IsNullOrWhiteSpace(markdown))
            return MarkdownScrollLayout.CreateFallback(display, string.Empty, maxWidth, primaryBrush);

        try
        {
            // A new pipeline is built on every call; the advanced extensions recognise extra
            // syntax such as tables, but only the three block kinds handled below produce output.
            var pipeline = new Markdig.MarkdownPipelineBuilder()
                .UseAdvancedExtensions()
                .Build();

            var document = Markdig.Markdown.Parse(markdown, pipeline);
            var segments = new List<MarkdownScrollSegment>();
            var currentY = 0f;
            var lastSpacing = 0f;

            // Code blocks, quotes, tables and any other block type match no case and are left out.
            foreach (var block in document)
            {
                switch (block)
                {
                    case Markdig.Syntax.HeadingBlock heading:
                        AddHeading(display, heading, segments, maxWidth, primaryBrush, style, ref currentY, ref lastSpacing);
                        break;
                    case Markdig.Syntax.ParagraphBlock paragraph:
                        AddParagraph(display, paragraph, segments, maxWidth, primaryBrush, style, ref currentY, ref lastSpacing);
                        break;
                    case Markdig.Syntax.ListBlock list:
                        AddList(display, list, segments, maxWidth, primaryBrush, style, ref currentY, ref lastSpacing);
                        break;
                }
            }

            // When no block produced visible text, the raw Markdown is shown unparsed instead of
            // an empty layout.
            if (segments.Count == 0)
                return MarkdownScrollLayout.CreateFallback(display, markdown, maxWidth, primaryBrush);

            // Removes the gap added after the final block. Colour example: a heading 30 high (y
            // becomes 48) then a paragraph 20 high (y becomes 80) leaves 80 - 12 = 68. After a
            // list, lastSpacing holds ListSpacing, so only that gap is removed and the last
            // bullet's gap stays.
            if (segments.Count > 0)
                currentY -= lastSpacing;

            return MarkdownScrollLayout.FromSegments(segments, Math.Max(currentY, 0f));
        }
        catch (Exception ex)
        {
            // Any failure during parsing or layout is logged and the whole text falls back to a
            // single plain segment.
            Trace.TraceWarning($"Failed to parse markdown: {ex.Message}");
            return MarkdownScrollLayout.CreateFallback(display, markdown, maxWidth, primaryBrush);
        }
    }
    private static void AddHeading(Display display, Markdig.Syntax.HeadingBlock heading, List<MarkdownScrollSegment> segments, float maxWidth, EliteBrush brush, MarkdownLayoutStyle style, ref float currentY, ref float lastSpacing)
    {
        if (heading?.Inline is null)
            return;

        // Level 1 or lower maps to the first size, level 2 to the second, and levels 3 to 6 all
        // share the third.
        var fontSize = heading.Level switch
        {
            <= 1 => style.Heading1FontSize,
            2 => style.Heading2FontSize,
            _ => style.Heading3FontSize
        };

        AppendSegment(display, segments, heading.Inline, maxWidth, 0f, style.TextFont, fontSize, brush, style.HeadingSpacing, ref currentY, ref lastSpacing);
    }
    private static void AddParagraph(Display display, Markdig.Syntax.ParagraphBlock paragraph, List<MarkdownScrollSegment> segments, float maxWidth, EliteBrush brush, MarkdownLayoutStyle style, ref float currentY, ref float lastSpacing)
    {
        if (paragraph?.Inline is null)
            return;

        AppendSegment(display, segments, paragraph.Inline, maxWidth, 0f, style.TextFont, style.ParagraphFontSize, brush, style.ParagraphSpacing, ref currentY, ref lastSpacing);
    }
    /// <summary>
    /// Each direct list item becomes one bullet segment; nested lists are flattened into their
    /// parent item's text.
    /// </summary>
    private static void AddList(Display display, Markdig.Syntax.ListBlock? list, List<MarkdownScrollSegment> segments, float maxWidth, EliteBrush brush, MarkdownLayoutStyle style, ref float currentY, ref float lastSpacing)
    {
        if (list is null)
            return;

        var previousCount = segments.Count;

        foreach (var block in list)
        {
            if (block is not Markdig.Syntax.ListItemBlock itemBlock)
                continue;

            AppendBulletSegment(display, segments, itemBlock, maxWidth, style.BulletFontSize, brush, style, ref currentY, ref lastSpacing);
        }

        // The list gap is added only when at least one bullet was produced, and it sits on top of
        // the last bullet's gap: on colour, 8 + 14 = 22 before the next block.
        if (segments.Count > previousCount)
        {
            lastSpacing = style.ListSpacing;
            currentY += style.ListSpacing;
        }
    }
    /// <summary>
    /// When the inlines hold no visible text nothing is added, and currentY and lastSpacing keep
    /// their values.
    /// </summary>
    private static void AppendSegment(Display display, List<MarkdownScrollSegment> segments, Markdig.Syntax.Inlines.ContainerInline inline, float maxWidth, float indent, EliteFont font, FontSize fontSize, EliteBrush brush, float spacingAfter, ref float currentY, ref float lastSpacing)
    {
        var text = CreateStyledText(display, inline, maxWidth, font, fontSize, indent);
        if (text is null)
            return;

        segments.Add(new MarkdownScrollSegment(text, currentY, indent, brush));

        currentY += text.Metrics.Height;
        lastSpacing = spacingAfter;
        currentY += spacingAfter;
    }
    private static bool AppendBulletSegment(Display display, List<MarkdownScrollSegment> segments, Markdig.Syntax.ListItemBlock item, float maxWidth, FontSize fontSize, EliteBrush brush, MarkdownLayoutStyle style, ref float currentY, ref float lastSpacing)
    {
        // The bullet glyph is laid out with unbounded width so it never wraps.
        var bullet = display.CreateText(style.TextFont, fontSize, "•", float.MaxValue, float.MaxValue, SharpDX.DirectWrite.TextAlignment.Leading);
        var text = CreateStyledText(display, item, maxWidth, style.TextFont, fontSize, style.BulletIndent);
        // The bullet is created first, so it must be disposed here when the item turns out to be
        // empty.
        if (text is null)
        {
            bullet.Dispose();
            return false;
        }

        // The segment's indent stays 0 and BulletIndent is passed as the hanging indent, matching
        // the narrower wrap width used for the item text.
        segments.Add(new MarkdownScrollSegment(text, currentY, 0f, brush, bullet, style.BulletIndent));
        currentY += text.Metrics.Height;
        lastSpacing = style.BulletSpacing;
        currentY += style.BulletSpacing;
        return true;
    }

    private static DisplayText? CreateStyledText(Display display, Markdig.Syntax.Inlines.ContainerInline inline, float maxWidth, EliteFont font, FontSize fontSize, float indent = 0f)
    {
        var runs = new List<InlineTextRun>();
        AppendInlineRuns(inline, runs);

        return CreateStyledText(display, runs, maxWidth, font, fontSize, indent);
    }
    private static DisplayText? CreateStyledText(Display display, Markdig.Syntax.ListItemBlock item, float maxWidth, EliteFont font, FontSize fontSize, float indent = 0f)
    {
        var runs = new List<InlineTextRun>();
        AppendListItemRuns(item, runs);

        return CreateStyledText(display, runs, maxWidth, font, fontSize, indent);
    }
    /// <summary>
    /// Returns null for no runs or whitespace-only text, which the callers treat as "skip this
    /// block".
    /// </summary>
    private static DisplayText? CreateStyledText(Display display, List<InlineTextRun> runs, float maxWidth, EliteFont font, FontSize fontSize, float indent = 0f)
    {
        if (display is null || runs is null || runs.Count == 0)
            return null;

        var text = BuildText(runs);
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // The wrap width never drops below 10: maxWidth 12 with indent 18 gives 10, not -6.
        var textWidth = Math.Max(10f, maxWidth - indent);
        var renderedText = display.CreateText(font, fontSize, text, textWidth, float.MaxValue, SharpDX.DirectWrite.TextAlignment.Leading);
        ApplyInlineFormatting(renderedText, runs);

        return renderedText;
    }
    private static string BuildText(List<InlineTextRun> runs)
    {
        var builder = new StringBuilder();
        foreach (var run in runs)
            builder.Append(run.Text);

        return builder.ToString();
    }
    /// <summary>
    /// Works because BuildText joined the same runs in the same order, so adding up run lengths
    /// gives each run's start offset in the layout: runs "a", "bc" map to ranges (0,1) and (1,2).
    /// </summary>
    private static void ApplyInlineFormatting(DisplayText? text, List<InlineTextRun> runs)
    {
        if (text?.Layout is null || runs is null)
            return;

        var index = 0;
        foreach (var run in runs)
        {
            if (string.IsNullOrEmpty(run.Text))
                continue;

            var range = new SharpDX.DirectWrite.TextRange(index, run.Text.Length);
            if (run.Bold)
                text.Layout.SetFontWeight(SharpDX.DirectWrite.FontWeight.Bold, range);

            if (run.Italic)
                text.Layout.SetFontStyle(SharpDX.DirectWrite.FontStyle.Italic, range);

            index += run.Text.Length;
        }
    }
    /// <summary>
    /// Each paragraph and each nested item is followed by a space, so a multi-line item reads as
    /// one line of words and may end with a trailing space; other block types inside an item are
    /// skipped.
    /// </summary>
    private static void AppendListItemRuns(Markdig.Syntax.ListItemBlock? item, List<InlineTextRun> runs)
    {
        if (item is null || runs is null)
            return;

        foreach (var li_block in item)
        {
            switch (li_block)
            {
                case Markdig.Syntax.ParagraphBlock paragraph:
                    AppendInlineRuns(paragraph.Inline, runs);
                    runs.Add(new InlineTextRun(" "));
                    break;

                case Markdig.Syntax.ListBlock nested:
                    foreach (var nested_block in nested)
                    {
                        if (nested_block is not Markdig.Syntax.ListItemBlock nested_item)
                            continue;

                        AppendListItemRuns(nested_item, runs);
                        runs.Add(new InlineTextRun(" "));
                    }
                    break;
            }
        }
    }
    /// <summary>
    /// Bold and italic flags are inherited by child inlines, so nested emphasis adds up rather than
    /// replacing.
    /// </summary>
    private static void AppendInlineRuns(Markdig.Syntax.Inlines.ContainerInline? inline, List<InlineTextRun> runs, bool isBold = false, bool isItalic = false)
    {
        if (inline is null || runs is null)
            return;

        foreach (var child in inline)
        {
            switch (child)
            {
                case Markdig.Syntax.Inlines.LiteralInline literal:
                    // The literal is a slice of the source string, so only its Start..Length range
                    // is copied.
                    runs.Add(new InlineTextRun(literal.Content.Text.Substring(literal.Content.Start, literal.Content.Length), isBold, isItalic));
                    break;
                case Markdig.Syntax.Inlines.LineBreakInline:
                    runs.Add(new InlineTextRun(" ", isBold, isItalic));
                    break;
                // Only the link's visible text is kept; the target URL is not output.
                case Markdig.Syntax.Inlines.LinkInline link:
                    AppendInlineRuns(link, runs, isBold, isItalic);
                    break;
                case Markdig.Syntax.Inlines.EmphasisInline emphasis:
                    // One delimiter gives italic, two give bold, three or more give both: ***x***
                    // is bold and italic.
                    var isDoubleDelimiter = emphasis.DelimiterCount >= 2;
                    var isSingleOrTripleDelimiter = emphasis.DelimiterCount == 1 || emphasis.DelimiterCount >= 3;

                    AppendInlineRuns(
                        emphasis,
                        runs,
                        isBold || isDoubleDelimiter,
                        isItalic || isSingleOrTripleDelimiter);
                    break;
                case Markdig.Syntax.Inlines.CodeInline code:
                    // Inline code keeps its literal content but gets no distinct styling beyond
                    // the inherited flags.
                    runs.Add(new InlineTextRun(code.Content, isBold, isItalic));
                    break;
                default:
                    // Other container inlines are walked for their text; leaf inlines of any other
                    // kind add nothing.
                    if (child is Markdig.Syntax.Inlines.ContainerInline container)
                        AppendInlineRuns(container, runs, isBold, isItalic);
                    break;
            }
        }
    }
    /// <summary>
    /// A piece of plain text with the emphasis it inherited; null text is stored as empty so length
    /// sums stay valid.
    /// </summary>
    private sealed class InlineTextRun
    {
        public InlineTextRun(string text, bool bold = false, bool italic = false)
        {
            Text = text ?? string.Empty;
            Bold = bold;
            Italic = italic;
        }
        public string Text { get; }
        public bool Bold { get; }
        public bool Italic { get; }
    }
}
/// <summary>
/// Holds the segments in display order plus the total height, and disposes them together.
/// </summary>
internal sealed class MarkdownScrollLayout : IDisposable
{
    private readonly List<MarkdownScrollSegment> segments;

    private MarkdownScrollLayout(List<MarkdownScrollSegment> segments, float totalHeight)
    {
        this.segments = segments;
        TotalHeight = totalHeight;
    }
    public IReadOnlyList<MarkdownScrollSegment> Segments => segments;
    public float TotalHeight { get; }
    /// <summary>
    /// Keeps the given list as-is, so the caller must not dispose those segments separately.
    /// </summary>
    public static MarkdownScrollLayout FromSegments(List<MarkdownScrollSegment> segments, float totalHeight)
    {
        return new MarkdownScrollLayout(segments, totalHeight);
    }
    /// <summary>
    /// Lays the whole text out as one segment at the top, in the fallback size and unwrapped by
    /// indent; the total height is that layout's height.
    /// </summary>
    public static MarkdownScrollLayout CreateFallback(Display display, string? text, float maxWidth, EliteBrush brush)
    {
        var style = MarkdownLayoutBuilder.GetStyle(display.IsMono);

        var layout = display.CreateText(style.TextFont, style.FallbackFontSize, text ?? string.Empty, maxWidth, float.MaxValue, SharpDX.DirectWrite.TextAlignment.Leading);
        var segment = new MarkdownScrollSegment(layout, 0f, 0f, brush);
        return new MarkdownScrollLayout(new List<MarkdownScrollSegment> { segment }, layout.Metrics.Height);
    }
    public void Dispose()
    {
        foreach (var segment in segments)
            segment.Dispose();
    }
}
/// <summary>
/// One laid-out block: Top is its y offset from the start of the layout, and Bullet with
/// HangingIndent is set only for list items.
/// </summary>
internal sealed class MarkdownScrollSegment : IDisposable
{
    public MarkdownScrollSegment(DisplayText? text, float top, float indent, EliteBrush brush, DisplayText? bullet = null, float hangingIndent = 0f)
    {
        Text = text;
        Top = top;
        Indent = indent;
        Brush = brush;
        Bullet = bullet;
        HangingIndent = hangingIndent;
    }
    public DisplayText? Text { get; }
    public float Top { get; }
    public float Indent { get; }
    public EliteBrush Brush { get; }
    public DisplayText? Bullet { get; }
    public float HangingIndent { get; }
    public void Dispose()
    {
        Text?.Dispose();
        Bullet?.Dispose();
    }
}
