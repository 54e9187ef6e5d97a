/*
 * Condenses live navigation state from StatusManager and a NavRouteAnalysis into an immutable
 * NavigationRouteSnapshot. Each piece of information is taken from the best source available: live
 * status values first, then the analysis, but only when its destination matches the plotted route,
 * then the raw route array. Fuel guidance and refuel stops are filled in only when the analysis
 * matches and the ship's fuel state is known. Every string is trimmed and blank text becomes null,
 * and counts are clamped to zero or more, so Equals and GetHashCode give value equality between
 * two captures of the same state.
 */
using System;
using System.Linq;
using EliteG19s.Utilities;

namespace EliteG19s;

/// <summary>
/// A single suggested refuel point, either a scoopable star (IsScoopable true) or a station.
/// JumpsAway counts jumps from the current position.
/// </summary>
internal readonly struct NavigationRefuelStop : IEquatable<NavigationRefuelStop>
{
    public NavigationRefuelStop(bool isScoopable, string? systemName, string? starName, string? stationName, int jumpsAway, bool isAtDestination)
    {
        IsScoopable = isScoopable;
        SystemName = Normalize(systemName);
        StarName = Normalize(starName);
        StationName = Normalize(stationName);
        // Negative counts are clamped to 0 so that equal stops compare and hash alike.
        JumpsAway = Math.Max(0, jumpsAway);
        IsAtDestination = isAtDestination;
    }

    public bool IsScoopable { get; }
    public string? SystemName { get; }
    public string? StarName { get; }
    public string? StationName { get; }
    public int JumpsAway { get; }
    public bool IsAtDestination { get; }

    /// <summary>
    /// Ordinal comparison is enough because the constructor already trimmed the names and turned
    /// blanks to null; " Sol" and "Sol" end up identical.
    /// </summary>
    public bool Equals(NavigationRefuelStop other)
    {
        return IsScoopable == other.IsScoopable &&
               string.Equals(SystemName, other.SystemName, StringComparison.Ordinal) &&
               string.Equals(StarName, other.StarName, StringComparison.Ordinal) &&
               string.Equals(StationName, other.StationName, StringComparison.Ordinal) &&
               JumpsAway == other.JumpsAway &&
               IsAtDestination == other.IsAtDestination;
    }

    public override bool Equals(object? obj) => obj is NavigationRefuelStop other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(IsScoopable, SystemName, StarName, StationName, JumpsAway, IsAtDestination);
    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

internal sealed class NavigationRouteSnapshot : IEquatable<NavigationRouteSnapshot>
{
    /// <summary>
    /// IsAvailable is false, every count is 0 and every optional value is null; this is returned
    /// whenever no active route can be shown.
    /// </summary>
    public static NavigationRouteSnapshot Empty { get; } = new(false, null, null, 0);

    /// <summary>
    /// Normalizes every input: strings are trimmed with blanks turned to null, counts are clamped
    /// at 0, and fuel values are kept only if they pass the finite non-negative check.
    /// </summary>
    public NavigationRouteSnapshot(
        bool isAvailable,
        string? nextTarget,
        string? destination,
        int jumpsRemaining,
        int totalJumps = 0,
        int completedJumps = 0,
        double? fuelRequired = null,
        double? fuelAvailable = null,
        string? lastReachableSystem = null,
        string? preferredRefuelSystem = null,
        string? preferredRefuelStar = null,
        string? preferredRefuelStation = null,
        bool needsRefuel = false,
        NavigationRefuelStop? refuelStop = null)
    {
        IsAvailable = isAvailable;
        NextTarget = Normalize(nextTarget);
        Destination = Normalize(destination);
        JumpsRemaining = Math.Max(0, jumpsRemaining);
        TotalJumps = Math.Max(0, totalJumps);
        CompletedJumpsBeforeCurrent = Math.Max(0, completedJumps);
        FuelRequired = NormalizeFuel(fuelRequired);
        FuelAvailable = NormalizeFuel(fuelAvailable);
        LastReachableSystem = Normalize(lastReachableSystem);
        PreferredRefuelSystem = Normalize(preferredRefuelSystem);
        PreferredRefuelStar = Normalize(preferredRefuelStar);
        PreferredRefuelStation = Normalize(preferredRefuelStation);
        NeedsRefuel = needsRefuel;
        RefuelStop = refuelStop;
    }

    /// <summary>
    /// Derives IsAvailable instead of taking it: true when a next target or destination is
    /// non-blank or jumpsRemaining is above 0, using the raw value before clamping.
    /// </summary>
    public NavigationRouteSnapshot(
        string? nextTarget,
        string? destination,
        int jumpsRemaining,
        int totalJumps = 0,
        int completedJumps = 0,
        double? fuelRequired = null,
        double? fuelAvailable = null,
        string? lastReachableSystem = null,
        string? preferredRefuelSystem = null,
        string? preferredRefuelStar = null,
        string? preferredRefuelStation = null,
        bool needsRefuel = false,
        NavigationRefuelStop? refuelStop = null)
        : this(!string.IsNullOrWhiteSpace(nextTarget) || !string.IsNullOrWhiteSpace(destination) || jumpsRemaining > 0,
               nextTarget, destination, jumpsRemaining, totalJumps, completedJumps, fuelRequired, fuelAvailable, lastReachableSystem,
               preferredRefuelSystem, preferredRefuelStar, preferredRefuelStation, needsRefuel, refuelStop)
    {
    }

    /// <summary>
    /// Returns Empty for a null status or an inactive route. Otherwise it resolves each field
    /// through a fallback chain so that partial data, such as a route with no matching analysis,
    /// still yields a usable snapshot.
    /// </summary>
    public static NavigationRouteSnapshot Capture(StatusManager? status)
    {
        if (status == null) return Empty;

        var route = status.LastNavRoute;
        var analysis = status.CurrentNavRouteAnalysis;
        if (!IsRouteActive(status, route, analysis))
        {
            return Empty;
        }

        var routeAnalysisMatches = IsAnalysisForRoute(analysis, route);
        // The live FSD counter wins when positive; otherwise the leg count of a matching analysis;
        // otherwise the route total. For example, a counter of 0 with a matching 4-leg analysis
        // gives 4.
        var jumpsRemaining = status.FSDJumpsRemaining > 0
            ? status.FSDJumpsRemaining
            : routeAnalysisMatches && analysis!.LegDetails.Count > 0
                ? analysis.LegDetails.Count
                : status.FSDRouteTotalJumps;

        // Taking the maximum keeps the total from falling below the remaining count when the route
        // total lags, which would otherwise make the completed count negative.
        var totalJumps = Math.Max(status.FSDRouteTotalJumps, jumpsRemaining);

        // Fallback order is the last route element, then the analysis destination (only if it
        // matches), then the current FSD target.
        var destination = route != null && route.Length > 0
            ? route[^1]?.StarSystem
            : null;
        if (string.IsNullOrWhiteSpace(destination) && routeAnalysisMatches)
        {
            destination = analysis!.DestinationSystem?.Name;
        }
        if (string.IsNullOrWhiteSpace(destination))
        {
            destination = status.FSDTarget;
        }

        // Fallback order is the FSD target, then the first leg's ToSystem, then route[1], then
        // route[0].
        var nextTarget = Normalize(status.FSDTarget);
        if (string.IsNullOrWhiteSpace(nextTarget) && routeAnalysisMatches)
        {
            nextTarget = analysis!.LegDetails.FirstOrDefault()?.ToSystem;
        }
        if (string.IsNullOrWhiteSpace(nextTarget) && route is { Length: > 1 })
        {
            nextTarget = route[1]?.StarSystem;
        }
        if (string.IsNullOrWhiteSpace(nextTarget) && route is { Length: > 0 })
        {
            nextTarget = route[0]?.StarSystem;
        }

        // Fuel advice requires an analysis for this route, being in the main ship, a known fuel
        // level and a positive tank capacity.
        var canUseFuelGuidance = routeAnalysisMatches &&
                                 status.IsInMainShip &&
                                 status.HasKnownCurrentFuelLevel &&
                                 status.CurrentFuelCapacity > 0;

        // Fuel totals are published only if they are finite, non-negative, the capacity is
        // positive and available fuel does not exceed capacity; otherwise both totals become null
        // while the rest of the guidance may remain.
        var hasRouteCost = canUseFuelGuidance &&
                           analysis!.LegDetails.Count > 0 &&
                           FiniteValueHelper.IsFiniteNonNegative(analysis.TotalFuelRequired) &&
                           FiniteValueHelper.IsFiniteNonNegative(analysis.TotalFuelAvailable) &&
                           FiniteValueHelper.IsFinitePositive(analysis.TotalFuelCapacity) &&
                           analysis.TotalFuelAvailable <= analysis.TotalFuelCapacity;

        string? lastReachableSystem = null;
        string? preferredRefuelSystem = null;
        string? preferredRefuelStar = null;
        string? preferredRefuelStation = null;
        if (canUseFuelGuidance)
        {
            lastReachableSystem = analysis!.LastReachableSystem;
            // When the analysis has only an index, the name is read from the route, with a bounds
            // check against the route length.
            if (string.IsNullOrWhiteSpace(lastReachableSystem) &&
                analysis.LastReachableIndex >= 0 &&
                route != null &&
                analysis.LastReachableIndex < route.Length)
            {
                lastReachableSystem = route[analysis.LastReachableIndex]?.StarSystem;
            }
            preferredRefuelSystem = analysis.PreferredRefuelSystem?.Name;
            // Prefers the star name and falls back to the scoopable system's name.
            preferredRefuelStar = analysis.LastScoopableStar ?? analysis.LastScoopableSystem?.Name;
            preferredRefuelStation = analysis.PreferredRefuelStation;
        }

        var refuelStop = CreateRefuelStop(analysis, route, destination, canUseFuelGuidance, status.HasFuelScoop);
        // When the analysis is null, null == false is false, so no refuel is flagged.
        var needsRefuel = canUseFuelGuidance && analysis?.EnoughFuelForRoute == false;

        // Completed is total minus remaining; for example, total 10 and remaining 4 give 6
        // completed.
        return new NavigationRouteSnapshot(
            true,
            nextTarget,
            destination,
            jumpsRemaining,
            totalJumps,
            Math.Max(0, totalJumps - jumpsRemaining),
            hasRouteCost ? analysis!.TotalFuelRequired : null,
            hasRouteCost ? analysis!.TotalFuelAvailable : null,
            lastReachableSystem,
            preferredRefuelSystem,
            preferredRefuelStar,
            preferredRefuelStation,
            needsRefuel,
            refuelStop);
    }

    /// <summary>
    /// Builds a snapshot straight from an analysis without live status. Fuel guidance is always
    /// treated as eligible, and no fuel totals are passed, so FuelRequired and FuelAvailable stay
    /// null.
    /// </summary>
    internal static NavigationRouteSnapshot Capture(NavRouteAnalysis? analysis, int jumpsRemaining, int totalJumps, bool hasFuelScoop)
    {
        var remaining = jumpsRemaining > 0
            ? jumpsRemaining
            : analysis?.LegDetails?.Count ?? 0;
        // With no positive jump count and no legs, there is nothing to show.
        if (remaining <= 0) return Empty;

        // A missing total defaults to the remaining count, which makes the completed count 0.
        var total = totalJumps > 0 ? totalJumps : remaining;
        var destination = analysis?.DestinationSystem?.Name;
        var nextTarget = analysis?.LegDetails?.FirstOrDefault()?.ToSystem;
        var refuel = CreateRefuelStop(analysis, route: null, destination, eligibleForFuelGuidance: true, hasFuelScoop);

        return new NavigationRouteSnapshot(
            true,
            nextTarget,
            destination,
            remaining,
            total,
            Math.Max(0, total - remaining),
            needsRefuel: analysis?.EnoughFuelForRoute == false,
            refuelStop: refuel);
    }

    /// <summary>
    /// A route counts as active only while the status reports being on a nav route. If no counter,
    /// target or multi-element route backs that up, a non-empty analysis alone keeps it active.
    /// </summary>
    internal static bool IsRouteActive(StatusManager status, EliteJournalReader.RouteElement[]? route, NavRouteAnalysis? analysis)
    {
        if (status?.IsOnNavRoute != true) return false;
        if (status.FSDRouteTotalJumps <= 0 &&
            status.FSDJumpsRemaining <= 0 &&
            string.IsNullOrWhiteSpace(status.FSDTarget) &&
            !(route is { Length: > 1 }))
        {
            return analysis?.LegDetails?.Count > 0;
        }

        return true;
    }

    /// <summary>
    /// Decides whether the analysis describes the current route by comparing destinations. An
    /// analysis with no destination never matches, while a missing or empty route accepts any
    /// analysis.
    /// </summary>
    internal static bool IsAnalysisForRoute(NavRouteAnalysis? analysis, EliteJournalReader.RouteElement[]? route)
    {
        if (analysis?.DestinationSystem == null) return false;
        if (route == null || route.Length == 0) return true;

        var destination = route[^1];
        if (destination == null) return false;
        // The numeric system address is compared when both sides have a positive value; otherwise
        // the names are compared case-insensitively.
        if (destination.SystemAddress > 0 && analysis.DestinationSystem.Id64 > 0)
        {
            return destination.SystemAddress == analysis.DestinationSystem.Id64;
        }

        return string.Equals(destination.StarSystem, analysis.DestinationSystem.Name, StringComparison.OrdinalIgnoreCase);
    }

    public bool IsAvailable { get; }
    public string? NextTarget { get; }
    public string? Destination { get; }
    public int JumpsRemaining { get; }
    public int TotalJumps { get; }
    public int CompletedJumpsBeforeCurrent { get; }
    public int CompletedJumps => CompletedJumpsBeforeCurrent;
    /// <summary>
    /// Counts the jump in progress as done, bounded to [1, TotalJumps]. For example, total 10 with
    /// 6 completed gives 7, and 0 when TotalJumps is 0.
    /// </summary>
    public int CompletedJumpsIncludingCurrent => TotalJumps > 0
        ? Math.Min(TotalJumps, Math.Max(1, CompletedJumpsBeforeCurrent + 1))
        : 0;
    public double? FuelRequired { get; }
    public double? FuelAvailable { get; }
    public string? LastReachableSystem { get; }
    public string? PreferredRefuelSystem { get; }
    public string? PreferredRefuelStar { get; }
    public string? PreferredRefuelStation { get; }
    public bool NeedsRefuel { get; }
    public NavigationRefuelStop? RefuelStop { get; }
    /// <summary>
    /// Null when no refuel stop was chosen.
    /// </summary>
    public int? JumpsToRefuel => RefuelStop?.JumpsAway;

    /// <summary>
    /// Compares every stored field. Strings were normalized at construction, so ordinal comparison
    /// is consistent, and null fuel values equal each other through nullable ==.
    /// </summary>
    public bool Equals(NavigationRouteSnapshot? other)
    {
        return other is not null &&
               IsAvailable == other.IsAvailable &&
               string.Equals(NextTarget, other.NextTarget, StringComparison.Ordinal) &&
               string.Equals(Destination, other.Destination, StringComparison.Ordinal) &&
               JumpsRemaining == other.JumpsRemaining &&
               TotalJumps == other.TotalJumps &&
               CompletedJumpsBeforeCurrent == other.CompletedJumpsBeforeCurrent &&
               FuelRequired == other.FuelRequired &&
               FuelAvailable == other.FuelAvailable &&
               string.Equals(LastReachableSystem, other.LastReachableSystem, StringComparison.Ordinal) &&
               string.Equals(PreferredRefuelSystem, other.PreferredRefuelSystem, StringComparison.Ordinal) &&
               string.Equals(PreferredRefuelStar, other.PreferredRefuelStar, StringComparison.Ordinal) &&
               string.Equals(PreferredRefuelStation, other.PreferredRefuelStation, StringComparison.Ordinal) &&
               NeedsRefuel == other.NeedsRefuel &&
               Nullable.Equals(RefuelStop, other.RefuelStop);
    }

    public override bool Equals(object? obj) => Equals(obj as NavigationRouteSnapshot);

    /// <summary>
    /// Hashes exactly the fields Equals compares, so equal snapshots produce equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(IsAvailable);
        hash.Add(NextTarget);
        hash.Add(Destination);
        hash.Add(JumpsRemaining);
        hash.Add(TotalJumps);
        hash.Add(CompletedJumpsBeforeCurrent);
        hash.Add(FuelRequired);
        hash.Add(FuelAvailable);
        hash.Add(LastReachableSystem);
        hash.Add(PreferredRefuelSystem);
        hash.Add(PreferredRefuelStar);
        hash.Add(PreferredRefuelStation);
        hash.Add(NeedsRefuel);
        hash.Add(RefuelStop);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Picks at most one stop, and only when guidance is eligible and the analysis explicitly says
    /// the fuel is not enough. A scoopable star is preferred when the ship has a scoop; otherwise a
    /// station with a name is used; otherwise the result is null.
    /// </summary>
    private static NavigationRefuelStop? CreateRefuelStop(
        NavRouteAnalysis? analysis,
        EliteJournalReader.RouteElement[]? route,
        string? destination,
        bool eligibleForFuelGuidance,
        bool hasFuelScoop)
    {
        // A null analysis makes the comparison null != false, which is true, so it returns null;
        // this also lets the later code dereference analysis without a check.
        if (!eligibleForFuelGuidance || analysis?.EnoughFuelForRoute != false)
        {
            return null;
        }

        // LastScoopableIndex is used both as a route index and as the jump count to the star.
        if (hasFuelScoop && analysis.LastScoopableIndex >= 0)
        {
            var index = analysis.LastScoopableIndex;
            var systemName = analysis.LastScoopableSystem?.Name;
            // Index is already at least 0 here, so only the upper bound needs checking before
            // falling back to the route's name.
            if (string.IsNullOrWhiteSpace(systemName) && route != null && index < route.Length)
            {
                systemName = route[index]?.StarSystem;
            }

            return new NavigationRefuelStop(
                true,
                systemName,
                analysis.LastScoopableStar ?? analysis.LastScoopableSystem?.Name,
                null,
                index,
                IsDestination(index, route, systemName, destination, analysis.DestinationSystem?.Name));
        }

        // A station stop requires both a system and a non-blank station name; its destination flag
        // comes only from name matches.
        if (analysis.PreferredRefuelSystem != null && !string.IsNullOrWhiteSpace(analysis.PreferredRefuelStation))
        {
            var systemName = analysis.PreferredRefuelSystem.Name;
            return new NavigationRefuelStop(
                false,
                systemName,
                null,
                analysis.PreferredRefuelStation,
                Math.Max(0, analysis.JumpsToPreferredRefuelStation),
                IsSameSystem(systemName, destination) || IsSameSystem(systemName, analysis.DestinationSystem?.Name));
        }

        return null;
    }

    /// <summary>
    /// True when the index is the route's last element (for example, index 4 of a 5-element route)
    /// or when the name matches either destination name.
    /// </summary>
    private static bool IsDestination(int routeIndex, EliteJournalReader.RouteElement[]? route, string? systemName, string? destination, string? analysisDestination)
    {
        if ((routeIndex >= 0 && route is { Length: > 0 } && routeIndex == route.Length - 1) ||
            IsSameSystem(systemName, destination) ||
            IsSameSystem(systemName, analysisDestination))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Blank names never match; otherwise the names are trimmed and compared case-insensitively.
    /// </summary>
    private static bool IsSameSystem(string? first, string? second)
    {
        return !string.IsNullOrWhiteSpace(first) &&
               !string.IsNullOrWhiteSpace(second) &&
               string.Equals(first.Trim(), second.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Values that fail FiniteValueHelper.IsFiniteNonNegative are replaced with null, so a bad
    /// reading shows as unknown instead of as a number.
    /// </summary>
    private static double? NormalizeFuel(double? value)
    {
        return value is { } number && FiniteValueHelper.IsFiniteNonNegative(number)
            ? value
            : null;
    }

    /// <summary>
    /// Collapses blank text to null and trims the rest, so equality ignores surrounding whitespace.
    /// </summary>
    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
