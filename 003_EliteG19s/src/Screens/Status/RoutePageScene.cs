/*
 * Turns a navigation route snapshot into labelled rows for a list card. The rows cover the next
 * jump, destination, progress, fuel, the last reachable system and refuel guidance. They are
 * handed to ListAnimationScene together with an icon and a colour for each row. The rows are built
 * only once, in the constructor, so a changed route needs a new scene. The static helpers give the
 * same rows as plain text, so they can be used without creating an instance. The panel bounds are
 * inset by 8 pixels on each side before the base class lays out the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EliteG19s.Fonts;
using EliteG19s.Properties;
using SharpDX;

namespace EliteG19s.Screens.Status;

internal sealed class RoutePageScene : Animations.ListAnimationScene
{
    /// <summary>
    /// A null route is replaced with NavigationRouteSnapshot.Empty. The width is that of the
    /// middle-left card with the right panel shown.
    /// </summary>
    internal RoutePageScene(Display display, NavigationRouteSnapshot route)
        : base(
            display,
            CreatePresentation(route ?? NavigationRouteSnapshot.Empty),
            LargeStatusScreen.GetMiddleLeftCardWidth(display, rightPanelVisible: true))
    {
    }

    /// <summary>
    /// The content is fixed after construction, so no redraw is needed on every frame.
    /// </summary>
    public override bool RequiresContinuousRedraw => false;

    /// <summary>
    /// This is the left inset from GetListContentBounds plus the padding of the route style itself.
    /// </summary>
    internal static float EffectiveListContentPadding => 8f + RouteStyle.ContentPadding;
    /// <summary>
    /// For example, a panel at left 10 and 100 wide becomes left 18 and 84 wide, while a panel 10
    /// wide is clamped to width 0.
    /// </summary>
    internal static RectangleF GetListContentBounds(RectangleF panelBounds) =>
        new(
            panelBounds.Left + 8f,
            panelBounds.Top,
            Math.Max(0f, panelBounds.Width - 16f),
            Math.Max(0f, panelBounds.Height));
    internal static string FormatProgress(NavigationRouteSnapshot route)
    {
        // A null route or a negative total counts as 0 jumps. In that case route.CompletedJumps is
        // never read, so a null route shows 0 of 0 at 0%.
        int total = Math.Max(0, route?.TotalJumps ?? 0);
        int completed = total == 0
            ? 0
            : Math.Max(0, route.CompletedJumps);
        // Only the percentage is capped. Completing 12 of 10 jumps shows 12, 10 and 100.
        double percent = total == 0
            ? 0
            : Math.Min(100, completed * 100.0 / total);

        // Rounding is away from zero. For example, 3 of 8 jumps is 37.5%, which shows as 38.
        return string.Format(
            CultureInfo.InvariantCulture,
            Resources.NavigationRoute_ProgressFormat,
            completed,
            total,
            Math.Round(percent, 0, MidpointRounding.AwayFromZero));
    }

    internal static string FormatRoutePageContent(NavigationRouteSnapshot route)
    {
        // A labelled row takes two lines, the label and then the value. A row with a blank label
        // takes only its value line.
        return string.Join(
            "\n",
            GetRoutePageRows(route)
                .Select(row => string.IsNullOrWhiteSpace(row.Label)
                    ? row.Value
                    : row.Label + "\n" + row.Value));
    }

    internal static IReadOnlyList<RoutePageValue> GetRoutePageRows(NavigationRouteSnapshot route)
    {
        var rows = new List<RoutePageValue>();

        // When no route is active, a single warning row is returned and no other rows are
        // produced.
        if (route == null || !route.IsAvailable)
        {
            rows.Add(new RoutePageValue(
                Resources.NavigationRoute_StatusLabel,
                Resources.NavigationRoute_NoActiveRoute,
                RoutePageLineKind.Warning));
            return rows;
        }

        // AddLabelValue replaces a blank value with the unknown-value text, so these three rows
        // are always present for an active route.
        AddLabelValue(
            rows,
            Resources.NavigationRoute_NextJumpLabel,
            route.NextTarget);
        AddLabelValue(
            rows,
            Resources.NavigationRoute_DestinationLabel,
            route.Destination);
        AddLabelValue(
            rows,
            Resources.NavigationRoute_ProgressLabel,
            FormatProgress(route),
            RoutePageLineKind.Guidance);

        // The fuel row appears when either amount is known. Only the required amount is shown; if
        // only the available amount is set, the missing-value text is put into the required
        // format.
        if (route.FuelRequired.HasValue ||
            route.FuelAvailable.HasValue)
        {
            string fuel = route.FuelRequired.HasValue
                ? string.Format(
                    CultureInfo.InvariantCulture,
                    Resources.NavigationRoute_FuelAmountFormat,
                    route.FuelRequired.Value.ToString(
                        "0.#",
                        CultureInfo.InvariantCulture))
                : Resources.NavigationRoute_MissingValue;

            AddLabelValue(
                rows,
                Resources.NavigationRoute_FuelLabel,
                string.Format(
                    CultureInfo.InvariantCulture,
                    Resources.NavigationRoute_FuelRequiredFormat,
                    fuel),
                RoutePageLineKind.Guidance);
        }

        // The last reachable system is listed only when it is set and differs from the
        // destination. The comparison trims both names and ignores case.
        if (!string.IsNullOrWhiteSpace(
                route.LastReachableSystem) &&
            !IsSameSystemName(
                route.LastReachableSystem,
                route.Destination))
        {
            AddLabelValue(
                rows,
                Resources.NavigationRoute_LastReachableLabel,
                route.LastReachableSystem);
        }

        // A refuel warning adds four rows, and any preferred station, system or star that is blank
        // shows as unknown.
        if (route.NeedsRefuel)
        {
            AddLabelValue(
                rows,
                Resources.NavigationRoute_WarningLabel,
                Resources.NavigationRoute_RefuelRequiredWarning,
                RoutePageLineKind.Warning);
            AddLabelValue(
                rows,
                Resources.NavigationRoute_RefuelStationLabel,
                route.PreferredRefuelStation,
                RoutePageLineKind.Guidance);
            AddLabelValue(
                rows,
                Resources.NavigationRoute_RefuelSystemLabel,
                route.PreferredRefuelSystem,
                RoutePageLineKind.Guidance);
            AddLabelValue(
                rows,
                Resources.NavigationRoute_RefuelStarLabel,
                route.PreferredRefuelStar,
                RoutePageLineKind.Guidance);
        }

        return rows;
    }

    internal override void SetPanelBounds(RectangleF bounds)
    {
        // The bounds are inset before they reach the base class, so the list never fills the raw
        // panel edge to edge.
        base.SetPanelBounds(GetListContentBounds(bounds));
    }

    private static Animations.ListAnimationPresentation CreatePresentation(
        NavigationRouteSnapshot route)
    {
        return Animations.ListAnimationPresentation.Create(
            GetRoutePageRows(route).Select(row =>
                new Animations.ListAnimationRow(
                    GetRowIcon(row.Label),
                    row.Label,
                    row.Value,
                    GetValueBrush(row.Kind))),
            RouteStyle);
    }
    internal static FontAwesome GetRowIcon(string label)
    {
        // The trimmed label is compared, ignoring case, with both the localized resource and the
        // English text. Status, last reachable, warning and refuel rows all fall through to the
        // road icon.
        string value = label?.Trim();
        if (MatchesLabel(
                value,
                Resources.NavigationRoute_NextJumpLabel,
                "NEXT JUMP"))
        {
            return FontAwesome.arrow_right;
        }
        if (MatchesLabel(
                value,
                Resources.NavigationRoute_DestinationLabel,
                "DESTINATION"))
        {
            return FontAwesome.asterisk;
        }
        if (MatchesLabel(
                value,
                Resources.NavigationRoute_ProgressLabel,
                "PROGRESS"))
        {
            return FontAwesome.tasks;
        }
        if (MatchesLabel(
                value,
                Resources.NavigationRoute_FuelLabel,
                "FUEL"))
        {
            return FontAwesome.battery_4;
        }

        return FontAwesome.road;
    }

    private static bool MatchesLabel(
        string value,
        string localized,
        string invariantFallback)
    {
        return string.Equals(
            value,
            localized,
            StringComparison.OrdinalIgnoreCase) ||
            string.Equals(
                value,
                invariantFallback,
                StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSameSystemName(
        string first,
        string second)
    {
        // A blank name on either side counts as different, so a missing destination never hides
        // the last reachable row.
        return !string.IsNullOrWhiteSpace(first) &&
               !string.IsNullOrWhiteSpace(second) &&
               string.Equals(
                   first.Trim(),
                   second.Trim(),
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Value and Heading rows are both drawn in white.
    /// </summary>
    private static EliteBrush GetValueBrush(RoutePageLineKind kind) =>
        kind switch
        {
            RoutePageLineKind.Guidance => EliteBrush.Blue,
            RoutePageLineKind.Warning => EliteBrush.Red,
            _ => EliteBrush.White
        };
    /// <summary>
    /// EffectiveListContentPadding reads ContentPadding from this style, so changing it moves the
    /// padding in both places.
    /// </summary>
    private static readonly Animations.ListAnimationStyle RouteStyle = new(
        FontSize.ExtraSmall,
        FontSize.ExtraSmall,
        FontSize.ExtraSmall,
        2f,
        20f,
        5f,
        3f,
        20f,
        0f,
        1f,
        1f,
        7f,
        EliteBrush.Yellow,
        EliteBrush.White);
    private static void AddLabelValue(
        List<RoutePageValue> rows,
        string label,
        string value,
        RoutePageLineKind kind = RoutePageLineKind.Value)
    {
        rows.Add(new RoutePageValue(
            label,
            string.IsNullOrWhiteSpace(value)
                ? Resources.NavigationRoute_UnknownValue
                : value,
            kind));
    }

    internal sealed class RoutePageValue
    {
        /// <summary>
        /// A null value is stored as an empty string, while a null label is kept as it is.
        /// </summary>
        internal RoutePageValue(
            string label,
            string value,
            RoutePageLineKind kind)
        {
            Label = label;
            Value = value ?? string.Empty;
            Kind = kind;
        }

        internal string Label { get; }
        internal string Value { get; }
        internal RoutePageLineKind Kind { get; }
        internal bool HasLabel => !string.IsNullOrWhiteSpace(Label);
    }

    internal enum RoutePageLineKind
    {
        Heading,
        Value,
        Guidance,
        Warning
    }
}
