using System.Collections.Generic;
using System.Text.RegularExpressions;
using SharpDX.DirectWrite;

namespace EliteG19s;

/// <summary>
/// Role-based mapping from monospace UI roles to the installed Pixeloid face
/// names.
/// </summary>
internal static class MonoFontPolicy
{
    /// <summary>
    /// Compact and prose share the sans face; only numeric text uses the mono face.
    /// </summary>
    internal static EliteFont GetFont(MonoFontRole role)
    {
        return role switch
        {
            MonoFontRole.Compact => EliteFont.PixeloidSans,
            MonoFontRole.Prose => EliteFont.PixeloidSans,
            MonoFontRole.Numeric => EliteFont.PixeloidMono,
            // Unknown role: degrade to the numeric face rather than crash.
            _ => EliteFont.PixeloidMono,
        };
    }

    /// <summary>Installed font family name for a mono role (GDI family).</summary>
    internal static string GetFamilyName(MonoFontRole role)
    {
        // These strings must match the installed family names exactly, or DirectWrite falls back
        // to another font.
        return GetFont(role) switch
        {
            EliteFont.PixeloidSans => "Pixeloid Sans",
            EliteFont.PixeloidMono => "Pixeloid Mono",
            _ => throw new System.ArgumentOutOfRangeException(nameof(role), role, null)
        };
    }

    /// <summary>
    /// Styles the whole layout with the font family of a mono role and
    /// recalculates the text metrics.
    /// </summary>
    internal static void ApplyFontFamily(DisplayText text, MonoFontRole role, string? value)
    {
        // A null layout or empty text leaves the layout untouched and skips recomputing metrics.
        if (text?.Layout == null || string.IsNullOrEmpty(value))
        {
            return;
        }

        // The range covers value.Length, so value must be the same text the layout was built from.
        text.Layout.SetFontFamilyName(GetFamilyName(role), new TextRange(0, value.Length));
        text.CalcMetrics();
    }

    /// <summary>Color/G model selection: monochrome renderers use a mono role,
    /// color renderers keep the configured color face.</summary>
    internal static EliteFont Select(bool isMono, MonoFontRole role, EliteFont colorFont)
    {
        return isMono ? GetFont(role) : colorFont;
    }

    /// <summary>
    /// Monochrome renderers use the mono size, color renderers the color size.
    /// </summary>
    internal static FontSize SelectSize(bool isMono, FontSize monoSize, FontSize colorSize)
    {
        return isMono ? monoSize : colorSize;
    }

    // Bounded, compiled pattern: signed integers and decimals with optional
    // thousands separators and % suffix.
    private static readonly Regex numericPattern =
        new(@"[-+]?(?:\d[\d,]*(?:\.\d+)?|\.\d+)(?:%)?",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Keeps digits/punctuation in the Mono face while the rest of
    /// the text keeps the label family.</summary>
    internal static void ApplyNumericRuns(DisplayText text, string? value)
    {
        ApplyNumericRuns(text?.Layout, value);
    }

    /// <summary>TextLayout overload for renderers that build their own layout
    /// without a DisplayText element.</summary>
    internal static void ApplyNumericRuns(TextLayout text, string? value)
    {
        if (text == null || string.IsNullOrEmpty(value))
        {
            return;
        }

        // Runs are styled one after another over the base family, so text outside the matches
        // keeps the label face.
        foreach ((int Index, int Length) range in GetNumericRanges(value))
        {
            text.SetFontFamilyName("Pixeloid Mono", new TextRange(range.Index, range.Length));
        }
    }

    /// <summary>Index/length ranges of the numeric substrings: the same bounded
    /// pattern ApplyNumericRuns styles, exposed so layout callers that split
    /// draws per run can index their effect/compensation data.</summary>
    internal static IReadOnlyList<(int Index, int Length)> GetNumericRanges(string? value)
    {
        // A new list is returned on every call, and an empty one for null or empty input, never
        // null.
        List<(int Index, int Length)> ranges = new();
        if (string.IsNullOrEmpty(value))
        {
            return ranges;
        }

        foreach (Match match in numericPattern.Matches(value))
        {
            ranges.Add((match.Index, match.Length));
        }

        return ranges;
    }
}
