/*
 * Renders one line across the top panel: the system name with its allegiance icon on the left and,
 * when a route exists, the next-system and refuel details aligned to the right. The constructor
 * and SetLayoutBounds both measure the system part, rebuild the route texts to fit the width that
 * remains, and then choose between a Full layout, a Compact layout or none. Route names are
 * shortened in stages. Generated system names are tried in shorter forms, then a width-fitted name
 * is tried, then ellipsis truncation is used. Each render rebuilds the hover tooltip target before
 * drawing, so the tooltip covers the route text where it is actually drawn. HandleMouseMove then
 * shows the tooltip or clears it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DirectWrite = SharpDX.DirectWrite;
using Direct2D1 = SharpDX.Direct2D1;
using EliteG19s.Fonts;
using EliteG19s.Utilities;

namespace EliteG19s.Screens.Status
{
  /// <summary>
  /// Draws the current system and the route navigation information
  /// in the top panel of the large status screen.
  /// </summary>
  internal sealed class TopPanelScene : EliteG19s.Animations.AnimationScene, ILayoutBoundsAware
  {
    /// <summary>
    /// Integer form of the same 10-pixel padding that ContentPadding supplies to the float layout
    /// math.
    /// </summary>
    internal const int ContentPaddingPixels = 10;

    /// <summary>
    /// Layout chosen for the route section. Full adds the road icon, the "Next:" prefix and " | "
    /// before refuel. Compact shows only the name and ", " before the refuel count. Hidden draws
    /// nothing.
    /// </summary>
    internal enum NavigationMode
    {
      Hidden,
      Compact,
      Full
    }

    private const float ContentPadding = 10f;
    private const float IconTextGap = 5f;
    private const float SectionGap = 12f;

    internal static readonly EliteFont SystemNameFont = EliteFont.Orbitron;
    internal static readonly EliteFont NavigationFont = EliteFont.Sintony;
    internal static readonly EliteFont NavigationIconFont = EliteFont.FontAwesome;
    internal static readonly FontSize SystemNameFontSize = FontSize.Large;
    internal static readonly FontSize NavigationFontSize = FontSize.Large;
    internal static readonly FontSize NavigationIconFontSize = FontSize.Large;
    internal static readonly IconSize SystemIconSize = IconSize.Normal;
    internal static readonly IconSize RefuelIconSize = IconSize.Normal;
    internal static readonly IconColor SystemIconColor = IconColor.Orange;
    internal static readonly IconColor RefuelIconColor = IconColor.Blue;
    internal static readonly EliteBrush NavigationTextBrush = EliteBrush.White;
    internal static readonly EliteBrush NextSystemIconBrush = EliteBrush.Yellow;
    internal static readonly FontAwesome NextSystemIcon = FontAwesome.road;
    internal static readonly IconType RefuelIconType = IconType.Refuel;
    /// <summary>
    /// Splits a generated name into region, two-letter subsector and coordinate. For example,
    /// "Alpha Beta Sector AB-C d12-3" gives region "Alpha Beta Sector", subsector "AB-C" and
    /// coordinate "d12-3". The lazy region group leaves the last two words for the other groups.
    /// </summary>
    private static readonly Regex GeneratedSystemNamePattern = new Regex(
      @"^(?<region>.+?)\s+(?<subsector>[A-Z]{2}-[A-Z])\s+(?<coordinate>[A-Za-z]\d+(?:-\d+)?)$",
      RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Snapshot of the values shown. Every width and layout decision reads HasRoute and ShowRefuel
    /// from here.
    /// </summary>
    private readonly LargeStatusScreen.TopPanelState state;
    private readonly DisplayText systemText;
    private readonly DisplayText fullRouteIconText;
    /// <summary>
    /// The route texts are rebuilt on each layout change. The separator and refuel texts are built
    /// once, and only when a route with refuel is shown.
    /// </summary>
    private DisplayText fullRouteText;
    private DisplayText fullNavigationSeparatorText;
    private DisplayText fullRefuelText;
    private DisplayText compactRouteText;
    private DisplayText compactNavigationSeparatorText;
    private DisplayText compactRefuelText;
    /// <summary>
    /// Non-null only when the chosen route name differs from the real one, as decided by
    /// DisplayTextFitting. Each mode keeps its own text because the full and compact names are
    /// fitted separately.
    /// </summary>
    private string fullRouteTooltipText;
    private string compactRouteTooltipText;
    /// <summary>
    /// Hover area over the drawn route text. It is rebuilt every render and is null when there is
    /// no tooltip to show.
    /// </summary>
    private TooltipTarget navigationTooltipTarget;
    private NavigationMode navigationMode;
    private SharpDX.RectangleF panelBounds;
    /// <summary>
    /// Width of the chosen navigation layout, or 0 when Hidden. GetNavigationOrigin uses it to
    /// right-align the section.
    /// </summary>
    private float navigationWidth;

    public TopPanelScene(Display display, LargeStatusScreen.TopPanelState state)
      : base(display)
    {
      // Falls back to capturing the status manager's current values when no state is passed in.
      this.state = state ??
        LargeStatusScreen.TopPanelState.Capture(display?.ScreenManager?.StatusManager);

      Duration = long.MaxValue;

      systemText = this.Display.CreateText(
        SystemNameFont,
        SystemNameFontSize,
        this.state.SystemName,
        float.MaxValue,
        float.MaxValue,
        DirectWrite.TextAlignment.Leading);

      // Looked up here only to size the line height. RenderScene and GetSystemContentWidth repeat
      // the same lookup when they need it.
      IconBitmap systemIcon = this.Display.Icons[
          StatusIconResolver.GetAllegianceIconType(this.state.Allegiance)]?.GetBitmap(
            SystemIconSize,
            SystemIconColor) ?? IconBitmap.NULL;

      // The refuel and separator texts must exist before RebuildNavigationText, because the
      // candidate-width measures it calls add their widths.
      if (this.state.HasRoute)
      {
        fullRouteIconText = this.Display.CreateText(
          NavigationIconFont,
          NavigationIconFontSize,
          NextSystemIcon.AsString(),
          float.MaxValue,
          float.MaxValue,
          DirectWrite.TextAlignment.Leading);

        if (this.state.ShowRefuel)
        {
          fullNavigationSeparatorText = this.Display.CreateText(
            NavigationFont,
            NavigationFontSize,
            " | ",
            float.MaxValue,
            float.MaxValue,
            DirectWrite.TextAlignment.Leading);

          fullRefuelText = this.Display.CreateText(
            NavigationFont,
            NavigationFontSize,
            FormatRefuelText(this.state.RefuelJumps),
            float.MaxValue,
            float.MaxValue,
            DirectWrite.TextAlignment.Leading);

          compactNavigationSeparatorText = this.Display.CreateText(
            NavigationFont,
            NavigationFontSize,
            ", ",
            float.MaxValue,
            float.MaxValue,
            DirectWrite.TextAlignment.Leading);

          compactRefuelText = this.Display.CreateText(
            NavigationFont,
            NavigationFontSize,
            FormatCompactRefuelText(this.state.RefuelJumps),
            float.MaxValue,
            float.MaxValue,
            DirectWrite.TextAlignment.Leading);
        }

        // Builds the route texts using the display width, because panel bounds are not set yet.
        RebuildNavigationText();
      }

      // Must follow RebuildNavigationText, because the mode is chosen from the metrics of the
      // texts built there.
      UpdateNavigationMode(GetAvailableRouteWidth());

      // The line height plus padding above and below, rounded up. For example, a 23.4 line height
      // gives 43.4, which becomes 44 pixels. Line height takes the taller of the full and compact
      // texts, so switching modes does not change it.
      MinimumHeightPixels = (int)Math.Ceiling(
        GetContentLineHeight(systemIcon) + 2 * ContentPadding);
    }

    internal int MinimumHeightPixels { get; }

    internal LargeStatusScreen.TopPanelState State => state;

    public override bool RequiresContinuousRedraw => false;

    /// <summary>
    /// A null or blank name becomes "next system", so the prefix is never left dangling.
    /// </summary>
    internal static string FormatNextSystemText(string nextSystem)
    {
      return string.Format(
        CultureInfo.InvariantCulture,
        "Next: {0}",
        NormalizeNextSystem(nextSystem));
    }

    internal static string FormatCompactNextSystemText(string nextSystem)
    {
      return NormalizeNextSystem(nextSystem);
    }

    internal static string FormatRefuelText(int refuelJumps)
    {
      // Negative jump counts show as 0. Exactly 1 takes the singular "jump".
      int safeRefuelJumps = Math.Max(0, refuelJumps);
      return string.Format(
        CultureInfo.InvariantCulture,
        "Refuel in {0} {1}",
        safeRefuelJumps,
        safeRefuelJumps == 1 ? "jump" : "jumps");
    }

    internal static string FormatCompactRefuelText(int refuelJumps)
    {
      return Math.Max(0, refuelJumps).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Combined single-string forms of the full and compact texts. The drawing code renders these
    /// pieces separately, with icons between them.
    /// </summary>
    internal static string FormatNavigationText(
      string nextSystem,
      bool showRefuel,
      int refuelJumps)
    {
      string nextSystemText = FormatNextSystemText(nextSystem);
      if (!showRefuel)
      {
        return nextSystemText;
      }

      return nextSystemText + " | " + FormatRefuelText(refuelJumps);
    }

    internal static string FormatCompactNavigationText(
      string nextSystem,
      bool showRefuel,
      int refuelJumps)
    {
      string nextSystemText = FormatCompactNextSystemText(nextSystem);
      return showRefuel
        ? nextSystemText + ", " + FormatCompactRefuelText(refuelJumps)
        : nextSystemText;
    }

    /// <summary>
    /// Tries Full first, then Compact. For example, with full 180, compact 90 and available 120,
    /// the result is Compact. Zero, negative or NaN available width, or no route, hides the
    /// section. A NaN layout width counts as not fitting.
    /// </summary>
    internal static NavigationMode SelectNavigationMode(
      bool hasRoute,
      float fullWidth,
      float compactWidth,
      float availableWidth)
    {
      if (!hasRoute || float.IsNaN(availableWidth) || availableWidth <= 0f)
      {
        return NavigationMode.Hidden;
      }

      if (!float.IsNaN(fullWidth) && fullWidth <= availableWidth)
      {
        return NavigationMode.Full;
      }

      if (!float.IsNaN(compactWidth) && compactWidth <= availableWidth)
      {
        return NavigationMode.Compact;
      }

      return NavigationMode.Hidden;
    }

    /// <summary>
    /// Right-aligns the section inside the padding, but never lets it start left of the left
    /// padding. For example, left 0, width 320 and section 100 give 320-10-100 = 210. A 400-wide
    /// section would give -90, which is clamped to 10.
    /// </summary>
    internal static float GetRightAlignedNavigationX(
      float panelLeft,
      float panelWidth,
      float navigationWidth)
    {
      // Non-finite inputs are treated as 0, and negative widths are clamped to 0, so a bad metric
      // cannot push the position off to infinity.
      float safePanelLeft = FiniteValueHelper.IsFinite(panelLeft) ? panelLeft : 0f;
      float safePanelWidth = FiniteValueHelper.IsFinite(panelWidth)
        ? Math.Max(0f, panelWidth)
        : 0f;
      float safeNavigationWidth = FiniteValueHelper.IsFinite(navigationWidth)
        ? Math.Max(0f, navigationWidth)
        : 0f;

      float rightAlignedX = safePanelLeft + safePanelWidth -
        ContentPadding - safeNavigationWidth;
      float minimumX = safePanelLeft + ContentPadding;
      return Math.Max(minimumX, rightAlignedX);
    }

    internal static float GetCenteredContentY(
      float lineTop,
      float lineHeight,
      float contentHeight)
    {
      float safeLineHeight = Math.Max(0f, lineHeight);
      float safeContentHeight = Math.Max(0f, contentHeight);
      return lineTop + Math.Max(0f, safeLineHeight - safeContentHeight) / 2f;
    }

    /// <summary>
    /// The tallest of the six heights. Negative inputs count as 0, so the result is never below 0.
    /// </summary>
    internal static float GetSharedLineHeight(
      float systemIconHeight,
      float systemTextHeight,
      float navigationIconHeight,
      float navigationTextHeight,
      float refuelIconHeight,
      float refuelTextHeight)
    {
      float result = 0f;
      result = Math.Max(result, Math.Max(0f, systemIconHeight));
      result = Math.Max(result, Math.Max(0f, systemTextHeight));
      result = Math.Max(result, Math.Max(0f, navigationIconHeight));
      result = Math.Max(result, Math.Max(0f, navigationTextHeight));
      result = Math.Max(result, Math.Max(0f, refuelIconHeight));
      return Math.Max(result, Math.Max(0f, refuelTextHeight));
    }

    /// <summary>
    /// Runs on every layout change. The route names are refitted first, because the mode choice
    /// reads the rebuilt text metrics.
    /// </summary>
    void ILayoutBoundsAware.SetLayoutBounds(SharpDX.RectangleF bounds)
    {
      panelBounds = bounds;
      RebuildNavigationText();
      UpdateNavigationMode(GetAvailableRouteWidth());
    }

    private static string NormalizeNextSystem(string nextSystem)
    {
      return string.IsNullOrWhiteSpace(nextSystem)
        ? "next system"
        : nextSystem.Trim();
    }

    /// <summary>
    /// Returns shorter forms of a generated name in preference order, with duplicates removed.
    /// "Alpha Beta Sector AB-C d12-3" yields itself, "Alpha Beta AB-C d12-3", "A.B.S. AB-C d12-3"
    /// and "ABS ABCd123". A name the pattern rejects yields only its trimmed form, and null yields
    /// "next system".
    /// </summary>
    internal static IReadOnlyList<string> GetSystemNameCandidates(string systemName)
    {
      string full = NormalizeNextSystem(systemName);
      Match generatedName = GeneratedSystemNamePattern.Match(full);
      if (!generatedName.Success)
      {
        return new[] { full };
      }

      string region = generatedName.Groups["region"].Value.Trim();
      string subsector = generatedName.Groups["subsector"].Value.Trim();
      string coordinate = generatedName.Groups["coordinate"].Value.Trim();
      List<string> candidates = new List<string>();
      HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

      AddSystemNameCandidate(candidates, seen, full);
      // Drops a trailing " Sector" word, ignoring case. A region without it gives a candidate
      // equal to the full name, which the seen set then drops.
      string sectorBody = Regex.Replace(
        region,
        @"\s+Sector$",
        string.Empty,
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
      AddSystemNameCandidate(
        candidates,
        seen,
        sectorBody + " " + subsector + " " + coordinate);

      // Initials come from the unstripped region, so the "Sector" word still contributes an "S.".
      string initials = BuildRegionInitials(region);
      AddSystemNameCandidate(
        candidates,
        seen,
        initials + " " + subsector + " " + coordinate);

      // Removes the dots, spaces and hyphens from both halves to give the tightest form.
      string condensedInitials = RemoveNonAlphanumeric(initials);
      string condensedCoordinate = RemoveNonAlphanumeric(subsector + coordinate);
      AddSystemNameCandidate(
        candidates,
        seen,
        condensedInitials + " " + condensedCoordinate);

      return candidates;
    }

    /// <summary>
    /// Returns the first candidate the predicate accepts, which is the longest acceptable form.
    /// Returns null when none fits or when the predicate is null.
    /// </summary>
    internal static string FindFittingSystemName(
      string systemName,
      Func<string, bool> fits)
    {
      if (fits == null)
      {
        return null;
      }

      IReadOnlyList<string> candidates = GetSystemNameCandidates(systemName);
      for (int index = 0; index < candidates.Count; index++)
      {
        if (fits(candidates[index]))
        {
          return candidates[index];
        }
      }

      return null;
    }

    private void UpdateNavigationMode(float availableWidth)
    {
      float fullWidth = GetFullNavigationWidth();
      float compactWidth = GetCompactNavigationWidth();
      navigationMode = SelectNavigationMode(
        state.HasRoute,
        fullWidth,
        compactWidth,
        availableWidth);
      // Stores the width of whichever layout was chosen, so drawing and the tooltip line up with
      // the measurement.
      navigationWidth = navigationMode == NavigationMode.Full
        ? fullWidth
        : navigationMode == NavigationMode.Compact
          ? compactWidth
          : 0f;
    }

    /// <summary>
    /// Until SetLayoutBounds supplies a positive width, the whole display width is used. For
    /// example, a 320-wide display leaves 300 after padding on both sides.
    /// </summary>
    private float GetAvailableNavigationWidth()
    {
      float panelWidth = panelBounds.Width > 0f
        ? panelBounds.Width
        : this.Display?.Width ?? 0f;
      return Math.Max(0f, panelWidth - 2f * ContentPadding);
    }

    /// <summary>
    /// The width left for the route after the system part and a 12-pixel gap, never below 0.
    /// </summary>
    private float GetAvailableRouteWidth()
    {
      float availableWidth = GetAvailableNavigationWidth();
      float systemWidth = GetSystemContentWidth();
      return Math.Max(0f, availableWidth - systemWidth - SectionGap);
    }

    private float GetSystemContentWidth()
    {
      IconBitmap systemIcon = this.Display.Icons[
          StatusIconResolver.GetAllegianceIconType(state.Allegiance)]?.GetBitmap(
            SystemIconSize,
            SystemIconColor) ?? IconBitmap.NULL;
      // The name text width, plus the icon and a gap only when an allegiance bitmap exists.
      float width = systemText?.Metrics.Width ?? 0f;
      if (systemIcon.Bitmap != null)
      {
        width += systemIcon.Size.Width + IconTextGap;
      }

      return width;
    }

    /// <summary>
    /// Clears any shown tooltip and the old target first, so no stale name stays visible once the
    /// texts are replaced.
    /// </summary>
    private void RebuildNavigationText()
    {
      this.Display?.TooltipPresenter.Clear(this);
      navigationTooltipTarget = null;
      fullRouteTooltipText = null;
      compactRouteTooltipText = null;
      if (!state.HasRoute)
      {
        return;
      }

      // The full and compact names are fitted separately against the same route width, since their
      // fixed parts differ.
      float availableRouteWidth = GetAvailableRouteWidth();
      string fullRoute = SelectNavigationSystemName(false, availableRouteWidth);
      string compactRoute = SelectNavigationSystemName(true, availableRouteWidth);
      fullRouteTooltipText = DisplayTextFitting.GetTooltipTextIfTruncated(
          state.NextSystem,
          fullRoute);
      compactRouteTooltipText = DisplayTextFitting.GetTooltipTextIfTruncated(
          state.NextSystem,
          compactRoute);

      // The old text objects are disposed before being replaced, because these are recreated on
      // each layout change.
      fullRouteText?.Dispose();
      fullRouteText = this.Display.CreateText(
        NavigationFont,
        NavigationFontSize,
        FormatNextSystemText(fullRoute),
        float.MaxValue,
        float.MaxValue,
        DirectWrite.TextAlignment.Leading);

      compactRouteText?.Dispose();
      compactRouteText = this.Display.CreateText(
        NavigationFont,
        NavigationFontSize,
        FormatCompactNextSystemText(compactRoute),
        float.MaxValue,
        float.MaxValue,
        DirectWrite.TextAlignment.Leading);
    }

    /// <summary>
    /// Fits the next-system name in three stages. First, the generated-name candidates are tried.
    /// Second, DisplayTextFitting.FitToWidth is given the space left after the fixed parts. Third,
    /// the fitted name is shortened one character at a time with an ellipsis. If nothing fits, only
    /// "…" is returned.
    /// </summary>
    private string SelectNavigationSystemName(bool compact, float availableWidth)
    {
      string generatedName = FindFittingSystemName(
        state.NextSystem,
        candidate => GetNavigationWidth(compact, candidate) <= availableWidth);
      if (generatedName != null)
      {
        return generatedName;
      }

      // Subtracts the prefix, icon and refuel parts, so FitToWidth budgets only for the name
      // itself.
      float availableSystemWidth = availableWidth - GetNavigationFixedWidth(compact);
      string fittedName = DisplayTextFitting.FitToWidth(
        this.Display,
        NavigationFont,
        NavigationFontSize,
        state.NextSystem,
        availableSystemWidth);
      // The whole layout is checked again with the fitted name, since measuring the name alone may
      // differ from measuring it inside the prefixed string.
      if (GetNavigationWidth(compact, fittedName) <= availableWidth)
      {
        return fittedName;
      }

      // Lengths go down from one less than the fitted name, so the first fit found keeps the most
      // characters.
      for (int length = fittedName.Length - 1; length > 0; length--)
      {
        string truncated = DisplayTextFitting.TruncateWithEllipsis(fittedName, length);
        if (GetNavigationWidth(compact, truncated) <= availableWidth)
        {
          return truncated;
        }
      }

      return "…";
    }

    /// <summary>
    /// Finds the width of everything except the name. It measures the layout with the name "x",
    /// then subtracts the width of "x" alone.
    /// </summary>
    private float GetNavigationFixedWidth(bool compact)
    {
      return GetNavigationWidth(compact, "x") -
        DisplayTextFitting.MeasureWidth(
          this.Display,
          NavigationFont,
          NavigationFontSize,
          "x");
    }

    /// <summary>
    /// The width overloads that take a string measure a candidate name without building text
    /// objects. The parameterless ones read the metrics of the texts already built.
    /// </summary>
    private float GetNavigationWidth(bool compact, string nextSystem)
    {
      return compact
        ? GetCompactNavigationWidth(nextSystem)
        : GetFullNavigationWidth(nextSystem);
    }

    private float GetFullNavigationWidth(string nextSystem)
    {
      if (!state.HasRoute)
      {
        return 0f;
      }

      float width = (fullRouteIconText?.Metrics.Width ?? 0f) + IconTextGap +
        DisplayTextFitting.MeasureWidth(
          this.Display,
          NavigationFont,
          NavigationFontSize,
          FormatNextSystemText(nextSystem));
      // Refuel adds the gap, the " | " separator, the refuel icon, a gap and the refuel text.
      // RenderFullNavigation lays out the same pieces in the same order.
      if (state.ShowRefuel)
      {
        width += SectionGap + (fullNavigationSeparatorText?.Metrics.Width ?? 0f) +
          GetRefuelBitmap().Size.Width + IconTextGap +
          (fullRefuelText?.Metrics.Width ?? 0f);
      }

      return width;
    }

    private float GetCompactNavigationWidth(string nextSystem)
    {
      if (!state.HasRoute)
      {
        return 0f;
      }

      float width = DisplayTextFitting.MeasureWidth(
        this.Display,
        NavigationFont,
        NavigationFontSize,
        FormatCompactNextSystemText(nextSystem));
      if (state.ShowRefuel)
      {
        width += (compactNavigationSeparatorText?.Metrics.Width ?? 0f) +
          GetRefuelBitmap().Size.Width + IconTextGap +
          (compactRefuelText?.Metrics.Width ?? 0f);
      }

      return width;
    }

    /// <summary>
    /// Trims the candidate, then skips it if blank or already seen. Matching is ordinal, so
    /// candidates differing only in case are both kept.
    /// </summary>
    private static void AddSystemNameCandidate(
      ICollection<string> candidates,
      ISet<string> seen,
      string candidate)
    {
      string normalized = candidate?.Trim();
      if (!string.IsNullOrWhiteSpace(normalized) &&
        seen.Add(normalized))
      {
        candidates.Add(normalized);
      }
    }

    /// <summary>
    /// Takes the first letter or digit of each whitespace-separated word and adds a dot after it.
    /// For example, "Alpha Beta Sector" becomes "A.B.S.". Leading punctuation in a word is skipped
    /// until a letter or digit appears.
    /// </summary>
    private static string BuildRegionInitials(string region)
    {
      StringBuilder initials = new StringBuilder();
      bool startOfWord = false;
      for (int index = 0; index < region.Length; index++)
      {
        char character = region[index];
        if (char.IsWhiteSpace(character))
        {
          startOfWord = false;
          continue;
        }

        if (!startOfWord && char.IsLetterOrDigit(character))
        {
          initials.Append(character);
          initials.Append('.');
          startOfWord = true;
        }
      }

      return initials.ToString();
    }

    private static string RemoveNonAlphanumeric(string value)
    {
      StringBuilder result = new StringBuilder();
      for (int index = 0; index < value.Length; index++)
      {
        if (char.IsLetterOrDigit(value[index]))
        {
          result.Append(value[index]);
        }
      }

      return result.ToString();
    }

    /// <summary>
    /// Takes the taller of the full and compact route and refuel texts, so the line height is the
    /// same whichever mode is active.
    /// </summary>
    private float GetContentLineHeight(IconBitmap systemIcon)
    {
      float navigationIconHeight = fullRouteIconText?.Metrics.Height ?? 0f;

      float navigationTextHeight = Math.Max(
        fullRouteText?.Metrics.Height ?? 0f,
        compactRouteText?.Metrics.Height ?? 0f);

      float refuelHeight = state.ShowRefuel
        ? GetRefuelBitmap().Size.Height
        : 0f;
      float refuelTextHeight = Math.Max(
        fullRefuelText?.Metrics.Height ?? 0f,
        compactRefuelText?.Metrics.Height ?? 0f);

      return GetSharedLineHeight(
        systemIcon.Size.Height,
        systemText?.Metrics.Height ?? 0f,
        navigationIconHeight,
        navigationTextHeight,
        refuelHeight,
        refuelTextHeight);
    }

    /// <summary>
    /// Sums the parts of the built full texts. It must run after RebuildNavigationText, or it reads
    /// the previous or missing route text.
    /// </summary>
    private float GetFullNavigationWidth()
    {
      if (!state.HasRoute)
      {
        return 0f;
      }

      float width = (fullRouteIconText?.Metrics.Width ?? 0f) + IconTextGap +
        (fullRouteText?.Metrics.Width ?? 0f);

      if (state.ShowRefuel)
      {
        width += SectionGap + (fullNavigationSeparatorText?.Metrics.Width ?? 0f) +
          GetRefuelBitmap().Size.Width + IconTextGap +
          (fullRefuelText?.Metrics.Width ?? 0f);
      }

      return width;
    }

    /// <summary>
    /// The compact layout has no route icon and no 12-pixel gap, just the name, ", " and the refuel
    /// parts.
    /// </summary>
    private float GetCompactNavigationWidth()
    {
      if (!state.HasRoute)
      {
        return 0f;
      }

      float width = compactRouteText?.Metrics.Width ?? 0f;
      if (state.ShowRefuel)
      {
        width += (compactNavigationSeparatorText?.Metrics.Width ?? 0f) +
          GetRefuelBitmap().Size.Width + IconTextGap +
          (compactRefuelText?.Metrics.Width ?? 0f);
      }

      return width;
    }

    /// <summary>
    /// Falls back to IconBitmap.NULL when there is no display or no refuel icon, so callers can
    /// read its Size without a null check.
    /// </summary>
    private IconBitmap GetRefuelBitmap()
    {
      return this.Display?.Icons[RefuelIconType]?.GetBitmap(
          RefuelIconSize,
          RefuelIconColor) ?? IconBitmap.NULL;
    }

    /// <summary>
    /// Uses the panel's left edge and width once bounds are set. Before that, it uses the render
    /// origin and the display width.
    /// </summary>
    private float GetNavigationOrigin(SharpDX.Vector2 origin)
    {
      return GetRightAlignedNavigationX(
        panelBounds.Width > 0f ? panelBounds.Left : origin.X,
        panelBounds.Width > 0f ? panelBounds.Width : this.Display.Width,
        navigationWidth);
    }

    /// <summary>
    /// Returns true and hands the target to the presenter while the pointer is over the route text.
    /// Anywhere else, it clears this scene's tooltip and returns false.
    /// </summary>
    public override bool HandleMouseMove(Point location)
    {
      TooltipTarget target = navigationTooltipTarget;
      if (target != null &&
        target.HitBounds.Contains(location.X, location.Y))
      {
        this.Display?.TooltipPresenter.SetTarget(target);
        return true;
      }

      this.Display?.TooltipPresenter.Clear(this);
      return false;
    }

    /// <summary>
    /// Builds the hover rectangle from the same positions that RenderFullNavigation and
    /// RenderCompactNavigation use. In Full mode, it is shifted past the road icon.
    /// </summary>
    private void RebuildNavigationTooltipTarget(
      SharpDX.Vector2 origin,
      float y,
      float lineHeight)
    {
      TooltipTarget previous = navigationTooltipTarget;
      TooltipTarget next = null;
      string tooltipText = navigationMode == NavigationMode.Full
        ? fullRouteTooltipText
        : navigationMode == NavigationMode.Compact
          ? compactRouteTooltipText
          : null;
      DisplayText routeText = navigationMode == NavigationMode.Full
        ? fullRouteText
        : navigationMode == NavigationMode.Compact
          ? compactRouteText
          : null;
      // No target when the name was not shortened or when the section is hidden.
      if (!string.IsNullOrWhiteSpace(tooltipText) && routeText != null)
      {
        float routeX = GetNavigationOrigin(origin);
        if (navigationMode == NavigationMode.Full)
        {
          routeX += (fullRouteIconText?.Metrics.Width ?? 0f) +
            IconTextGap;
        }

        float routeY = GetCenteredContentY(
          y,
          lineHeight,
          routeText.Metrics.Height);
        SharpDX.RectangleF bounds = new SharpDX.RectangleF(
          routeX,
          routeY,
          Math.Max(1f, routeText.Metrics.Width),
          Math.Max(1f, routeText.Metrics.Height));
        // An equal previous target is reused, so an unchanged layout keeps the presenter's current
        // tooltip instead of clearing it each frame.
        next = previous != null &&
          previous.Matches(this, tooltipText, bounds, bounds, TooltipPlacement.Auto)
            ? previous
            : new TooltipTarget(
                this,
                tooltipText,
                bounds);
      }

      // The shown tooltip is cleared only when the target actually changes or disappears.
      if (!ReferenceEquals(previous, next))
      {
        this.Display?.TooltipPresenter.Clear(this);
      }

      navigationTooltipTarget = next;
    }

    /// <summary>
    /// Draws the system icon and name from the left padding, then the route section in the current
    /// mode. Every item is centered vertically within the shared line height. The origin is
    /// returned unchanged.
    /// </summary>
    protected override SharpDX.Vector2 RenderScene(
      SharpDX.Vector2 origin,
      long ticksInScene)
    {
      IconBitmap systemIcon = this.Display.Icons[
          StatusIconResolver.GetAllegianceIconType(state.Allegiance)]?.GetBitmap(
            SystemIconSize,
            SystemIconColor) ?? IconBitmap.NULL;
      float systemIconHeight = systemIcon.Size.Height;
      float systemTextHeight = systemText?.Metrics.Height ?? 0f;
      float contentHeight = GetContentLineHeight(systemIcon);
      float contentY = origin.Y + ContentPadding;

      // Runs before drawing, so the hover bounds match this frame's layout and line height.
      RebuildNavigationTooltipTarget(origin, contentY, contentHeight);

      float systemTextY = GetCenteredContentY(
        contentY,
        contentHeight,
        systemTextHeight);
      float x = origin.X + ContentPadding;
      if (systemIcon.Bitmap != null)
      {
        float icon = GetCenteredContentY(
          contentY,
          contentHeight,
          systemIconHeight);
        this.Display.DrawBitmap(
          systemIcon.Bitmap,
          new SharpDX.RectangleF(
            x,
            icon,
            systemIcon.Size.Width,
            systemIcon.Size.Height),
          1f,
          Direct2D1.BitmapInterpolationMode.Linear);
        x += systemIcon.Size.Width + IconTextGap;
      }

      systemText?.Draw(
        new SharpDX.Vector2(x, systemTextY),
        this.Display.GetBrush(NavigationTextBrush),
        Direct2D1.DrawTextOptions.None);

      if (navigationMode == NavigationMode.Full)
      {
        RenderFullNavigation(origin, contentY, contentHeight);
      }
      else if (navigationMode == NavigationMode.Compact)
      {
        RenderCompactNavigation(origin, contentY, contentHeight);
      }

      return origin;
    }

    /// <summary>
    /// Draws from the right-aligned start in this order: icon, gap, route, 12-pixel gap, separator,
    /// then the refuel parts. This is the order GetFullNavigationWidth sums.
    /// </summary>
    private void RenderFullNavigation(
      SharpDX.Vector2 origin,
      float y,
      float lineHeight)
    {
      float x = GetNavigationOrigin(origin);

      float iconY = GetCenteredContentY(
        y,
        lineHeight,
        fullRouteIconText?.Metrics.Height ?? 0f);
      fullRouteIconText?.Draw(
        new SharpDX.Vector2(x, iconY),
        this.Display.GetBrush(NextSystemIconBrush),
        Direct2D1.DrawTextOptions.None);
      x += (fullRouteIconText?.Metrics.Width ?? 0f) +
        IconTextGap;

      float routeY = GetCenteredContentY(
        y,
        lineHeight,
        fullRouteText?.Metrics.Height ?? 0f);
      fullRouteText?.Draw(
        new SharpDX.Vector2(x, routeY),
        this.Display.GetBrush(NavigationTextBrush),
        Direct2D1.DrawTextOptions.None);
      // The 12-pixel section gap is added even without refuel, which has no effect because the
      // method then returns.
      x += (fullRouteText?.Metrics.Width ?? 0f) +
        SectionGap;
      if (!state.ShowRefuel)
      {
        return;
      }

      float separatorY = GetCenteredContentY(
        y,
        lineHeight,
        fullNavigationSeparatorText?.Metrics.Height ?? 0f);
      fullNavigationSeparatorText?.Draw(
        new SharpDX.Vector2(x, separatorY),
        this.Display.GetBrush(NavigationTextBrush),
        Direct2D1.DrawTextOptions.None);
      x += fullNavigationSeparatorText?.Metrics.Width ?? 0f;

      DrawRefuelIconAndText(x, y, lineHeight, fullRefuelText);
    }

    /// <summary>
    /// Like the full layout, but without the road icon and without the section gap before the
    /// separator.
    /// </summary>
    private void RenderCompactNavigation(
      SharpDX.Vector2 origin,
      float y,
      float lineHeight)
    {
      float x = GetNavigationOrigin(origin);

      float routeY = GetCenteredContentY(
        y,
        lineHeight,
        compactRouteText?.Metrics.Height ?? 0f);
      compactRouteText?.Draw(
        new SharpDX.Vector2(x, routeY),
        this.Display.GetBrush(NavigationTextBrush),
        Direct2D1.DrawTextOptions.None);
      x += compactRouteText?.Metrics.Width ?? 0f;
      if (!state.ShowRefuel)
      {
        return;
      }

      float separatorY = GetCenteredContentY(
        y,
        lineHeight,
        compactNavigationSeparatorText?.Metrics.Height ?? 0f);
      compactNavigationSeparatorText?.Draw(
        new SharpDX.Vector2(x, separatorY),
        this.Display.GetBrush(NavigationTextBrush),
        Direct2D1.DrawTextOptions.None);
      x += compactNavigationSeparatorText?.Metrics.Width ?? 0f;

      DrawRefuelIconAndText(x, y, lineHeight, compactRefuelText);
    }

    /// <summary>
    /// Draws the refuel icon, if a bitmap exists, then the given refuel text. The gap after the
    /// icon is added only when the icon is drawn.
    /// </summary>
    private void DrawRefuelIconAndText(
      float routeX,
      float y,
      float lineHeight,
      DisplayText text)
    {
      IconBitmap refuelBitmap = GetRefuelBitmap();

      float refuelIconHeight = refuelBitmap.Size.Height;
      if (refuelBitmap.Bitmap != null)
      {
        float icon = GetCenteredContentY(
          y,
          lineHeight,
          refuelIconHeight);
        this.Display.DrawBitmap(
          refuelBitmap.Bitmap,
          new SharpDX.RectangleF(
            routeX,
            icon,
            refuelBitmap.Size.Width,
            refuelBitmap.Size.Height),
          1f,
          Direct2D1.BitmapInterpolationMode.Linear);
        routeX += refuelBitmap.Size.Width + IconTextGap;
      }

      float textY = GetCenteredContentY(
        y,
        lineHeight,
        text?.Metrics.Height ?? 0f);
      text?.Draw(
        new SharpDX.Vector2(routeX, textY),
        this.Display.GetBrush(NavigationTextBrush),
        Direct2D1.DrawTextOptions.None);
    }

    /// <summary>
    /// Clears this scene's tooltip before disposing the texts its target refers to, then disposes
    /// every text, including the ones that were never created.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        this.Display?.TooltipPresenter.Clear(this);
        navigationTooltipTarget = null;
        systemText?.Dispose();
        fullRouteIconText?.Dispose();
        fullRouteText?.Dispose();
        fullNavigationSeparatorText?.Dispose();
        fullRefuelText?.Dispose();
        compactRouteText?.Dispose();
        compactNavigationSeparatorText?.Dispose();
        compactRefuelText?.Dispose();
      }

      base.Dispose(disposing);
    }
  }
}
