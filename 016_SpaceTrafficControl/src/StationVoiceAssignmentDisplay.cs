/*
 * Turns a stored station voice key into a readable label. DescribeKey splits the key on '|' into
 * prefixed parts for market, system address, system name, station and type. Prefixes match
 * case-insensitively, and a later duplicate overwrites an earlier one. A market id wins outright;
 * otherwise the capitalized station name and type are combined, and the system name or system
 * address is appended. ToDisplayComponent and CapitalizeWord do the capitalization.
 */
using System;
using System.Linq;

namespace SpaceTrafficControl;

public static class StationVoiceAssignmentDisplay
{
    public static string DescribeKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return "Unknown station";

        string marketId = null;
        string systemAddress = null;
        string systemName = null;
        string stationName = null;
        string stationType = null;

        // Parts without a recognized prefix are ignored.
        foreach (var part in key.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.StartsWith("market:", StringComparison.OrdinalIgnoreCase))
                marketId = part["market:".Length..];
            else if (part.StartsWith("system-address:", StringComparison.OrdinalIgnoreCase))
                systemAddress = part["system-address:".Length..];
            else if (part.StartsWith("system-name:", StringComparison.OrdinalIgnoreCase))
                systemName = part["system-name:".Length..];
            else if (part.StartsWith("station:", StringComparison.OrdinalIgnoreCase))
                stationName = part["station:".Length..];
            else if (part.StartsWith("type:", StringComparison.OrdinalIgnoreCase))
                stationType = part["type:".Length..];
        }

        // Example: "market:128|station:alpha port" gives "Market ID 128", and the other parts are
        // not used.
        if (!string.IsNullOrWhiteSpace(marketId))
            return $"Market ID {marketId}";

        var namedStation = ToDisplayComponent(stationName);
        var displayType = ToDisplayComponent(stationType);
        var systemPrefix = ToDisplayComponent(systemName);

        // With neither name nor type the raw key is shown, so "system-name:beta" becomes
        // "system-name:beta - Beta".
        var station = !string.IsNullOrEmpty(namedStation) && !string.IsNullOrEmpty(displayType)
            ? $"{namedStation} ({displayType})"
            : !string.IsNullOrEmpty(namedStation)
                ? namedStation
                : !string.IsNullOrEmpty(displayType)
                    ? displayType
                    : key;

        // Example: "station:alpha port|type:coriolis|system-address:42" gives "Alpha Port
        // (Coriolis) - system address 42"; a system name, when present, takes the place of the
        // address.
        if (!string.IsNullOrEmpty(systemPrefix))
            return $"{station} - {systemPrefix}";

        return !string.IsNullOrWhiteSpace(systemAddress)
            ? $"{station} - system address {systemAddress}"
            : station;
    }

    /// <summary>
    /// Splits on spaces only and drops empty runs, so repeated spaces collapse; only each word's
    /// first letter is uppercased, and the rest keep their case.
    /// </summary>
    private static string ToDisplayComponent(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var formatted = value
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(CapitalizeWord);

        return string.Join(" ", formatted);
    }

    private static string CapitalizeWord(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        if (value.Length == 1)
            return value.ToUpperInvariant();

        return char.ToUpperInvariant(value[0]) + value[1..];
    }
}
