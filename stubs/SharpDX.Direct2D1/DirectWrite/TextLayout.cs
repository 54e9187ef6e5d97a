// Stand-in for the native Windows renderer (DirectWrite text layout): lines are broken and measured with
// System.Drawing (GDI+), so Metrics are real, and the same pieces are drawn by the render target.
using System.Drawing;
using GdiFont = System.Drawing.Font;
using GdiFontStyle = System.Drawing.FontStyle;

namespace SharpDX.DirectWrite
{
    public struct TextRange
    {
        public TextRange(int startPosition, int length) { StartPosition = startPosition; Length = length; }
        public int StartPosition;
        public int Length;
    }

    public struct TextMetrics
    {
        public float Width, Height;
    }

    public struct OverhangMetrics
    {
        // How far the text reaches left of the layout box (negative when it starts inside it).
        public float Left;
    }

    public struct LineMetrics
    {
        public float Height, Baseline;
    }

    public class TextLayout : TextFormat
    {
        private sealed record Style(string Family, float Size, FontWeight Weight, FontStyle FontStyle);
        private sealed class Piece { public string Text; public Style Style; public float X, Width, Ascent; }
        private sealed class Line { public List<Piece> Pieces = new(); public float Width, FullWidth, Top, Height, Baseline, Descent; public bool Newline; }

        // One measuring surface for every thread, as the text calls hold Gdi.Sync.
        private static Graphics measure;
        private static StringFormat typographic;

        private readonly string text;
        private readonly Style[] styles;
        private float maxWidth, maxHeight;
        private List<Line> lines;

        public TextLayout(Factory factory, string text, TextFormat textFormat, float maxWidth, float maxHeight)
            : base(factory ?? textFormat.Factory, textFormat.FontFamilyName, textFormat.FontCollection, textFormat.FontWeight, textFormat.FontStyle, textFormat.FontStretch, textFormat.FontSize)
        {
            this.text = text ?? string.Empty;
            styles = new Style[this.text.Length];
            this.maxWidth = maxWidth;
            this.maxHeight = maxHeight;
            TextAlignment = textFormat.TextAlignment;
            WordWrapping = textFormat.WordWrapping;
        }

        public float MaxWidth { get => maxWidth; set { maxWidth = value; Changed(); } }
        public float MaxHeight { get => maxHeight; set { maxHeight = value; Changed(); } }

        private protected override void Changed() => lines = null;

        private Style BaseStyle => new(FontFamilyName, FontSize, FontWeight, FontStyle);

        private void SetStyle(TextRange range, Func<Style, Style> set)
        {
            int end = Math.Min(text.Length, range.StartPosition + range.Length);
            for (int i = Math.Max(0, range.StartPosition); i < end; i++) styles[i] = set(styles[i] ?? BaseStyle);
            Changed();
        }

        public void SetFontFamilyName(string fontFamilyName, TextRange textRange) => SetStyle(textRange, s => s with { Family = fontFamilyName });
        public void SetFontSize(float size, TextRange textRange) => SetStyle(textRange, s => s with { Size = size });
        public void SetFontStyle(FontStyle fontStyle, TextRange textRange) => SetStyle(textRange, s => s with { FontStyle = fontStyle });
        public void SetFontWeight(FontWeight fontWeight, TextRange textRange) => SetStyle(textRange, s => s with { Weight = fontWeight });

        public TextMetrics Metrics => new() { Width = Layout().Max(l => l.Width), Height = Layout().Sum(l => l.Height) };

        public OverhangMetrics OverhangMetrics => new() { Left = -Layout().Min(Offset) };

        public LineMetrics[] GetLineMetrics() => Layout().Select(l => new LineMetrics { Height = l.Height, Baseline = l.Baseline }).ToArray();

        private float Offset(Line line) => TextAlignment switch
        {
            TextAlignment.Center => (maxWidth - line.Width) / 2,
            TextAlignment.Trailing => maxWidth - line.Width,
            _ => 0,
        };

        internal void Draw(Graphics g, float x, float y, System.Drawing.Brush brush)
        {
            lock (Gdi.Sync)
                foreach (var line in Layout())
                {
                    float left = x + Offset(line);
                    // A line centred in an unbounded box lies far outside any target.
                    if (Math.Abs(left) > 1e7f) continue;
                    foreach (var p in line.Pieces)
                        if (p.Text.Trim().Length > 0)
                            g.DrawString(p.Text, GetFont(p.Style, out _, out _), brush, left + p.X, y + line.Top + line.Baseline - p.Ascent, typographic);
                }
        }

        private GdiFont GetFont(Style s, out float ascent, out float lineHeight)
        {
            var style = (s.Weight >= FontWeight.SemiBold ? GdiFontStyle.Bold : 0) | (s.FontStyle != FontStyle.Normal ? GdiFontStyle.Italic : 0);
            // The factory's fonts, disposed with it: layouts hold their styles, not the fonts.
            var fonts = Factory.Fonts;
            var key = (s.Family, s.Size, style);
            if (!fonts.TryGetValue(key, out var entry))
            {
                using var family = FontCollection.Resolve(s.Family);
                if (!family.IsStyleAvailable(style))
                    style = new[] { GdiFontStyle.Regular, GdiFontStyle.Bold, GdiFontStyle.Italic }.FirstOrDefault(family.IsStyleAvailable);
                if (fonts.Count > 512) Factory.DisposeFonts();
                float size = Math.Max(0.1f, s.Size), em = family.GetEmHeight(style);
                fonts[key] = entry = (new GdiFont(family, size, style, GraphicsUnit.Pixel), size * family.GetCellAscent(style) / em, size * family.GetLineSpacing(style) / em);
            }
            ascent = entry.Ascent;
            lineHeight = entry.LineHeight;
            return entry.Font;
        }

        private float Width(string s, GdiFont font)
        {
            if (s.Length == 0) return 0;
            return measure.MeasureString(s, font, PointF.Empty, typographic).Width;
        }

        // The word [start, end) in pieces of one style each; ink is its width without the blanks from wordEnd on.
        private List<Piece> Word(int start, int end, int wordEnd, Style baseStyle, out float ink, out float full, out float ascent, out float descent)
        {
            var pieces = new List<Piece>();
            ink = full = ascent = descent = 0;
            for (int p = start; p < end;)
            {
                var style = styles[p] ?? baseStyle;
                int q = p + 1;
                while (q < end && Equals(styles[q] ?? baseStyle, style)) q++;
                var font = GetFont(style, out var a, out var h);
                var piece = new Piece { Text = text.Substring(p, q - p), Style = style, Ascent = a, X = full };
                piece.Width = Width(piece.Text, font);
                if (p < wordEnd) ink = full + (q <= wordEnd ? piece.Width : Width(text.Substring(p, wordEnd - p), font));
                full += piece.Width;
                ascent = Math.Max(ascent, a);
                descent = Math.Max(descent, h - a);
                pieces.Add(piece);
                p = q;
            }
            return pieces;
        }

        // Words (a run of non-blanks and the blanks after it) are placed on a line until the next one
        // would pass MaxWidth; a line break character always ends the line.
        private List<Line> Layout()
        {
            lock (Gdi.Sync) return lines ??= Measure();
        }

        private List<Line> Measure()
        {
            if (measure == null)
            {
                measure = Graphics.FromImage(new System.Drawing.Bitmap(1, 1));
                measure.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                typographic = (StringFormat)StringFormat.GenericTypographic.Clone();
                typographic.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoClip | StringFormatFlags.NoWrap;
            }
            var result = new List<Line>();
            var baseStyle = BaseStyle;
            var line = new Line();
            int i = 0;
            void EndLine(bool newline)
            {
                if (line.Height == 0)
                {
                    GetFont(i < styles.Length ? styles[i] ?? baseStyle : baseStyle, out var a, out var h);
                    line.Baseline = a; line.Height = h;
                }
                line.Newline = newline;
                line.Top = result.Count == 0 ? 0 : result[result.Count - 1].Top + result[result.Count - 1].Height;
                result.Add(line);
                line = new Line();
            }
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '\r' || c == '\n')
                {
                    i += c == '\r' && i + 1 < text.Length && text[i + 1] == '\n' ? 2 : 1;
                    EndLine(true);
                    continue;
                }
                int end = i;
                while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
                int wordEnd = end;
                while (end < text.Length && text[end] != '\r' && text[end] != '\n' && char.IsWhiteSpace(text[end])) end++;
                var pieces = Word(i, end, wordEnd, baseStyle, out float ink, out float full, out float ascent, out float descent);
                if (WordWrapping == WordWrapping.Wrap && line.Pieces.Count > 0 && line.FullWidth + ink > maxWidth) EndLine(false);
                if (WordWrapping == WordWrapping.Wrap && line.Pieces.Count == 0 && ink > maxWidth && wordEnd - i > 1)
                {
                    // A word wider than the line is broken after the last character that still fits.
                    int lo = 1, hi = wordEnd - i - 1;
                    while (lo < hi)
                    {
                        int mid = (lo + hi + 1) / 2;
                        Word(i, i + mid, i + mid, baseStyle, out var w, out _, out _, out _);
                        if (w <= maxWidth) lo = mid; else hi = mid - 1;
                    }
                    end = wordEnd = i + lo;
                    pieces = Word(i, end, wordEnd, baseStyle, out ink, out full, out ascent, out descent);
                }
                foreach (var p in pieces) { p.X += line.FullWidth; line.Pieces.Add(p); }
                line.Width = line.FullWidth + ink;
                line.FullWidth += full;
                line.Baseline = Math.Max(line.Baseline, ascent);
                line.Descent = Math.Max(line.Descent, descent);
                line.Height = line.Baseline + line.Descent;
                i = end;
            }
            if (line.Pieces.Count > 0 || result.Count == 0 || result[result.Count - 1].Newline) EndLine(false);
            return result;
        }
    }
}
