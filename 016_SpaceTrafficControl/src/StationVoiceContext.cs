/*
 * Immutable set of station details handed to voice selection. Only MarketId feeds StationKey, so
 * contexts with the same positive market id share a key whatever their names, and a missing or
 * non-positive id gives an empty key.
 */
using EdgeTTS;
using System.Globalization;

namespace SpaceTrafficControl;

public sealed class StationVoiceContext
{
    public StationVoiceContext(
        long? marketId,
        long? systemAddress,
        string systemName,
        string stationName,
        string stationType,
        string allegiance,
        string government,
        CultureInfo? language)
    {
        MarketId = marketId;
        SystemAddress = systemAddress;
        SystemName = systemName;
        StationName = stationName;
        StationType = stationType;
        Allegiance = allegiance;
        Government = government;
        Language = language;
    }

    public long? MarketId { get; }

    public long? SystemAddress { get; }

    public string SystemName { get; }

    public string StationName { get; }

    public string StationType { get; }

    public string Allegiance { get; }

    public string Government { get; }

    public CultureInfo? Language { get; }

    public string StationKey => StationVoiceKey.Create(MarketId);
}
