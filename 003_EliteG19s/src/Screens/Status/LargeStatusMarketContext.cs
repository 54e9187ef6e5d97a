/*
 * Describes the market a large status screen shows, either one station or a whole star system,
 * with the system id and name and a read-only copy of the station snapshots. Because the
 * constructor is private, instances come only from the two factory methods or the shared Empty
 * value. Text inputs are trimmed and null becomes an empty string, so the name and label
 * properties are never null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EDDBInfo.Models.Spansh;

namespace EliteG19s.Screens.Status;

public sealed class LargeStatusMarketContext
{
    public static LargeStatusMarketContext Empty { get; } = new(
        MarketContextKind.None,
        string.Empty,
        null,
        string.Empty,
        null,
        string.Empty,
        null);

    private LargeStatusMarketContext(
        MarketContextKind contextKind,
        string contextLabel,
        long? systemId64,
        string systemName,
        long? stationId,
        string stationName,
        IEnumerable<MarketStationSnapshot>? stations)
    {
        ContextKind = contextKind;
        ContextLabel = NormalizeText(contextLabel);
        SystemId64 = systemId64;
        SystemName = NormalizeText(systemName);
        StationId = stationId;
        StationName = NormalizeText(stationName);
        // The list is copied so later changes to the caller's sequence do not reach this context;
        // a null sequence becomes an empty list.
        Stations = Copy(stations);
    }

    public MarketContextKind ContextKind { get; }

    public string ContextLabel { get; }

    public long? SystemId64 { get; }

    public string SystemName { get; }

    public long? StationId { get; }

    public string StationName { get; }

    public IReadOnlyList<MarketStationSnapshot> Stations { get; }

    /// <summary>
    /// A station or system context holding zero stations still counts as empty.
    /// </summary>
    public bool IsEmpty => ContextKind == MarketContextKind.None || Stations.Count == 0;

    internal static LargeStatusMarketContext CreateStationContext(StarSystem system, MarketStationSnapshot station)
    {
        return new LargeStatusMarketContext(
            MarketContextKind.Station,
            station.Name,
            GetSystemId(system),
            system.Name,
            station.StationId,
            station.Name,
            new[] { station });
    }

    /// <summary>
    /// A system context has a null station id and an empty station name, and uses the system name
    /// as its label.
    /// </summary>
    internal static LargeStatusMarketContext CreateSystemContext(StarSystem system, IEnumerable<MarketStationSnapshot> stations)
    {
        return new LargeStatusMarketContext(
            MarketContextKind.System,
            system.Name,
            GetSystemId(system),
            system.Name,
            null,
            string.Empty,
            stations);
    }

    private static long? GetSystemId(StarSystem? system)
    {
        // A missing system, or an Id64 of zero or below, gives null; for example, an Id64 of 0
        // yields null.
        return system?.Id64 is > 0 ? system.Id64 : null;
    }

    private static IReadOnlyList<T> Copy<T>(IEnumerable<T>? values)
    {
        return new ReadOnlyCollection<T>((values ?? Enumerable.Empty<T>()).ToList());
    }

    private static string NormalizeText(string? value)
    {
        return value?.Trim() ?? string.Empty;
    }
}
