/*
 * Turns game status flags, the current system name, the latest status location and the closest
 * known station into one OpenXRSceneDiagnostics value. Build trims the system name, asks
 * ResolveStationContext for the location kind, name, identity and carrier code, then picks the
 * phase and prefixes the identity with the system name. ResolveStationContext returns records
 * whose phase and system are unset; Build reads only their location fields. Records built here
 * always leave Revision at 0 and LastChangedUtc at DateTime.MinValue.
 */
using System;
using EddbStation = EDDBInfo.Models.Spansh.Station;
using StatusLocation = EliteG19s.Status.Location;
using StatusStation = EliteG19s.Status.Station;

namespace EliteG19s.OpenXR;

/// <summary>
/// Precise Elite context used by the OpenXR scene builder.
/// </summary>
public readonly record struct OpenXRSceneDiagnostics(
    OpenXRScenePhase Phase,
    OpenXRSceneLocationKind LocationKind,
    string? SystemName,
    string? LocationName,
    string? LocationIdentity,
    string? CarrierCode,
    int LandingPad,
    ulong Revision,
    DateTime LastChangedUtc)
{
    /// <summary>
    /// Empty context with kind None and null identity; ResolveStationContext returns it when no
    /// location name can be found.
    /// </summary>
    public static OpenXRSceneDiagnostics Unknown { get; } = new(
        OpenXRScenePhase.Unknown,
        OpenXRSceneLocationKind.None,
        null,
        null,
        null,
        null,
        0,
        0,
        DateTime.MinValue);

    /// <summary>
    /// A whitespace-only identity counts as absent, matching how Build and ResolveStationContext
    /// test strings.
    /// </summary>
    public bool HasLocationIdentity => !string.IsNullOrWhiteSpace(LocationIdentity);
}

/// <summary>
/// Builds <see cref="OpenXRSceneDiagnostics"/> from the current game status and the closest known station.
///
/// <list type="number">
/// <item><description>
/// <b>Unknown</b> — not docked, no landing pad, not in game and no system or location known.
/// </description></item>
/// <item><description>
/// <b>MissionBoard</b> — not docked and no landing pad assigned, but in game or a system or location is known.
/// </description></item>
/// <item><description>
/// <b>Approach</b> — not docked, assigned to a pad.
/// </description></item>
/// <item><description>
/// <b>Docked</b> — player is docked.
/// </description></item>
/// </list>
/// The location kind is <b>Carrier</b> for fleet carriers and <b>Station</b> for other named stations.
/// </summary>
internal static class OpenXRSceneDiagnosticsBuilder
{
    public static OpenXRSceneDiagnostics Build(
        bool isInGame,
        bool isDocked,
        int assignedLandingPad,
        string? currentSystemName,
        StatusLocation? latestLocation,
        EddbStation? closestStation)
    {
        // An explicit system name wins over the location's own system name; whitespace-only input
        // becomes null.
        string? systemName = Normalize(currentSystemName ?? latestLocation?.SystemName);
        var stationContext = ResolveStationContext(latestLocation, closestStation);

        // Docked overrides any pad. For example, not docked with pad 3 gives Approach; pad 0 but
        // in game gives MissionBoard; pad 0, not in game, and no system or station identity gives
        // Unknown.
        var phase = (!isDocked)
            ? (assignedLandingPad > 0
                ? OpenXRScenePhase.Approach
                : (isInGame || stationContext.HasLocationIdentity || !string.IsNullOrWhiteSpace(systemName)
                    ? OpenXRScenePhase.MissionBoard
                    : OpenXRScenePhase.Unknown))
            : OpenXRScenePhase.Docked;

        // The system name scopes the location identity, e.g. system "Sol" and identity "X1" give
        // "Sol|X1". Without a system, the bare identity (possibly null) is kept.
        string? identity = stationContext.HasLocationIdentity && !string.IsNullOrWhiteSpace(systemName)
            ? $"{systemName}|{stationContext.LocationIdentity}"
            : stationContext.LocationIdentity;

        // A negative pad number is clamped to 0.
        return new OpenXRSceneDiagnostics(
            phase,
            stationContext.LocationKind,
            systemName,
            stationContext.LocationName,
            identity,
            stationContext.CarrierCode,
            Math.Max(0, assignedLandingPad),
            0,
            DateTime.MinValue);
    }

    private static OpenXRSceneDiagnostics ResolveStationContext(
        StatusLocation? latestLocation,
        EddbStation? closestStation)
    {
        // Name sources are tried in priority order: the status station, then the closest station,
        // then the location's StationName (typed by its BodyType), then the body name when
        // BodyType is "Station" ignoring case.
        StatusStation? station = latestLocation?.Station;
        string? name = null;
        string? type = null;

        if (station is not null)
        {
            name = station.Name;
            type = station.Type;
        }
        else if (closestStation is not null)
        {
            name = closestStation.Name;
            type = closestStation.Type;
        }
        else if (!string.IsNullOrWhiteSpace(latestLocation?.StationName))
        {
            name = latestLocation!.StationName;
            type = latestLocation.BodyType;
        }
        else if (string.Equals(latestLocation?.BodyType, "Station", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(latestLocation!.BodyName))
            {
                name = latestLocation.BodyName;
                type = latestLocation.BodyType;
            }
        }

        name = Normalize(name);
        // Without a usable name there is no identity, so Build gets kind None.
        if (string.IsNullOrWhiteSpace(name)) return OpenXRSceneDiagnostics.Unknown;

        // When the name matches the fleet-carrier pattern, the location name is the cleaned name,
        // or the whole name if that is blank. The identity prefers the carrier code.
        if (StatusManager.MatchFleetCarrierName(name, out string code, out string cleanName))
        {
            var normalizedCode = Normalize(string.IsNullOrWhiteSpace(cleanName) ? name : cleanName)!;
            var normalizedCarrierCode = Normalize(code);
            string identityBase = !string.IsNullOrWhiteSpace(normalizedCarrierCode)
                ? normalizedCarrierCode
                : normalizedCode;
            return new OpenXRSceneDiagnostics(
                OpenXRScenePhase.Unknown,
                OpenXRSceneLocationKind.Carrier,
                null,
                normalizedCode,
                identityBase,
                normalizedCarrierCode,
                0,
                0,
                DateTime.MinValue);
        }

        // A type containing "carrier" in any case also marks a carrier. No code is known here, so
        // the full name serves as both name and identity.
        if (type?.IndexOf("carrier", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return new OpenXRSceneDiagnostics(
                OpenXRScenePhase.Unknown,
                OpenXRSceneLocationKind.Carrier,
                null,
                name,
                name,
                null,
                0,
                0,
                DateTime.MinValue);
        }

        // Any other named location is a Station keyed by its trimmed name.
        return new OpenXRSceneDiagnostics(
            OpenXRScenePhase.Unknown,
            OpenXRSceneLocationKind.Station,
            null,
            name,
            name,
            null,
            0,
            0,
            DateTime.MinValue);
    }

    /// <summary>
    /// Trims surrounding whitespace and maps null, empty or whitespace-only strings to null.
    /// </summary>
    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
