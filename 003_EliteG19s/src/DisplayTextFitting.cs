/*
 * Measures and shortens trimmed text so it fits a pixel width or a character count, marking any
 * cut with a trailing ellipsis. Width comes from a temporary text layout when the display's render
 * target is live. Otherwise it is estimated as the character count times a per-size fallback
 * width. FitToWidth binary-searches the longest prefix that fits, and GetTooltipTextIfTruncated
 * compares the original with that result to decide whether the full text is worth showing.
 */
using System;
using SharpDX.DirectWrite;

namespace EliteG19s
{
  internal static class DisplayTextFitting
  {
    internal const string Ellipsis = "…";

    internal static float MeasureWidth(Display display, EliteFont font, FontSize size, string value)
    {
      // The FontSize value indexes the per-font size table, while the fallback width depends only
      // on the enum value.
      return MeasureWidth(display, font, SharpDXManager.FontSizes[font][(int)size], value, GetFallbackCharacterWidth(size));
    }

    internal static float MeasureWidth(Display display, EliteFont font, float size, string value)
    {
      // The estimate scales with the point size and is never below 1. For example, size 10 gives
      // 5.8 per character.
      return MeasureWidth(display, font, size, value, Math.Max(1f, size * 0.58f));
    }

    private static float MeasureWidth(Display display, EliteFont font, float size, string value, float fallbackCharacterWidth)
    {
      string normalizedValue = Normalize(value);
      if (normalizedValue.Length == 0)
        return 0f;

      SharpDX.Direct2D1.RenderTarget renderTarget = display?.RenderTarget;
      if (renderTarget == null || renderTarget.IsDisposed)
        return normalizedValue.Length * fallbackCharacterWidth;

      using (var measuringText = display.CreateTextNoWrap(font, size, normalizedValue))
        return Math.Max(0f, measuringText.Metrics.Width);
    }

    internal static string FitToWidth(Display display, EliteFont font, FontSize size, string value, float maximumWidth)
    {
      return FitToWidth(display, font, SharpDXManager.FontSizes[font][(int)size], value, maximumWidth, GetFallbackCharacterWidth(size));
    }

    internal static string FitToWidth(Display display, EliteFont font, float size, string value, float maximumWidth)
    {
      return FitToWidth(display, font, size, value, maximumWidth, Math.Max(1f, size * 0.58f));
    }

    private static string FitToWidth(Display display, EliteFont font, float size, string value, float maximumWidth, float fallbackCharacterWidth)
    {
      string normalizedValue = Normalize(value);
      if (normalizedValue.Length == 0)
        return normalizedValue;

      // NaN, zero and negative limits become 1, which usually yields just the ellipsis.
      float safeMaximumWidth = float.IsNaN(maximumWidth) || maximumWidth <= 0f ? 1f : maximumWidth;
      if (MeasureWidth(display, font, size, normalizedValue, fallbackCharacterWidth) <= safeMaximumWidth)
        return normalizedValue;

      // The ellipsis is returned even when it overflows, so the result is never empty for
      // non-empty input.
      if (MeasureWidth(display, font, size, Ellipsis, fallbackCharacterWidth) > safeMaximumWidth)
        return Ellipsis;

      // Searches on prefix length, where mid equal to the full length means the untruncated text.
      // Example with fallback width 5.1, "Hello world" and a limit of 30: "Hello…" (30.6) fails,
      // then "He…", "Hel…" and "Hell…" (25.5) fit, so the result is "Hell…".
      int low = 0;
      int high = normalizedValue.Length;
      string best = Ellipsis;
      while (low <= high)
      {
        int mid = low + (high - low) / 2;
        string candidate = mid == normalizedValue.Length
          ? normalizedValue
          : normalizedValue.Substring(0, mid).TrimEnd() + Ellipsis;
        if (MeasureWidth(display, font, size, candidate, fallbackCharacterWidth) <= safeMaximumWidth)
        {
          best = candidate;
          low = mid + 1;
        }
        else
        {
          high = mid - 1;
        }
      }

      return best;
    }

    /// <summary>
    /// Returns the trimmed original only when it is non-empty and differs ordinally from the
    /// trimmed fitted text, otherwise null.
    /// </summary>
    internal static string GetTooltipTextIfTruncated(string original, string fitted)
    {
      string normalizedOriginal = Normalize(original);
      return normalizedOriginal.Length > 0
        && !string.Equals(normalizedOriginal, Normalize(fitted), StringComparison.Ordinal)
          ? normalizedOriginal
          : null;
    }

    /// <summary>
    /// The ellipsis counts as one character. For example, "Hello world" with 7 gives "Hello…",
    /// because the trailing space is trimmed before the ellipsis is added.
    /// </summary>
    internal static string TruncateWithEllipsis(string value, int maximumCharacters)
    {
      string normalizedValue = Normalize(value);
      if (maximumCharacters <= 0)
        return string.Empty;
      if (normalizedValue.Length <= maximumCharacters)
        return normalizedValue;
      if (maximumCharacters == 1)
        return Ellipsis;

      return normalizedValue
        .Substring(0, maximumCharacters - 1)
        .TrimEnd() + Ellipsis;
    }

    /// <summary>
    /// Null becomes empty, so callers never need a null check.
    /// </summary>
    private static string Normalize(string value)
    {
      return value?.Trim() ?? string.Empty;
    }

    private static float GetFallbackCharacterWidth(FontSize size)
    {
      return size == FontSize.Small ? 5.1f : 4.7f;
    }
  }
}
