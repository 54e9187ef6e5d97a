/*
 * Builds a MotionTelemetryPresentation of full and compact text lines from StatusManager motion
 * telemetry, plus keys joined from those lines. Build takes the primary motion data either through
 * an optional MotionTelemetryDisplayFilter, whose smoothing state advances on each call, or raw
 * from the status manager. It then picks disabled, waiting or formatted text for each line. In a
 * ship or fighter it also adds alternate SRV lines from the alternate motion data, which is
 * converted but not filtered. Numbers are formatted in invariant culture with an explicit sign and
 * one decimal.
 */
using System;
using System.Globalization;
using EliteMotionTelemetry;

namespace EliteG19s;

internal static class MotionTelemetryFormatter
{
    /// <summary>
    /// A null statusManager gives fixed placeholder text with keys "null" and leaves every
    /// alternate line unset.
    /// </summary>
    public static MotionTelemetryPresentation Build(StatusManager statusManager, MotionTelemetryDisplayFilter? filter = null)
    {
        if (statusManager == null)
        {
            return new MotionTelemetryPresentation
            {
                TitleLine = "Motion telemetry",
                StatusLine = "Run: no | Live: no",
                VersionLine = "Game: n/a | n/a",
                RatesLine = "Rate: waiting",
                LinearLine = "Accel: waiting",
                AttitudeLine = "Speed: waiting",
                CompactSummaryLine = "Run no | Live no | n/a",
                CompactRatesLine = "Rate waiting",
                CompactLinearLine = "Accel waiting",
                CompactAttitudeLine = "Speed waiting",
                Key = "null",
                CompactKey = "null",
            };
        }

        // Passing a filter advances its state, so each filter should be used for only one Build
        // per refresh. The filter yields null when telemetry is stopped, which shows the waiting
        // text; without a filter, raw CurrentMotionData is shown whatever the running state.
        MotionData? data = filter != null ? filter.GetFilteredValues(statusManager).Item1 : statusManager.CurrentMotionData;
        // Alternate data is requested only when a primary sample exists, so alternate values never
        // appear without primary values.
        MotionData? alternateSrvData = GetAlternateSrvComparisonData(statusManager, data.HasValue);

        string title = "Motion telemetry";
        string statusLine = statusManager.IsMotionTelemetryEnabled
            ? $"Run: {BoolText(statusManager.IsMotionTelemetryRunning)} | Live: {BoolText(statusManager.IsLive)}"
            : $"Run: disabled | Live: {BoolText(statusManager.IsLive)}";
        string versionLine = "Game: " + (statusManager.GameVersion?.ToString() ?? "n/a") + " | " + GetVehicleLabel(statusManager);

        string ratesLine;
        string? alternateRatesLine = null;
        string linearLine;
        string? alternateLinearLine = null;
        string attitudeLine;
        string? alternateAttitudeLine = null;

        string compactSummaryLine;
        string compactRatesLine;
        string compactLinearLine;
        string compactAttitudeLine;

        // The disabled text takes precedence over any data present, such as raw data when no
        // filter is given.
        if (!statusManager.IsMotionTelemetryEnabled)
        {
            ratesLine = "Rate: disabled";
            linearLine = "Accel: disabled";
            attitudeLine = "Speed: disabled";
            compactSummaryLine = $"Run disabled | Live {BoolText(statusManager.IsLive)} | {GetVehicleLabel(statusManager)}";
            compactRatesLine = "Rate disabled";
            compactLinearLine = "Accel disabled";
            compactAttitudeLine = "Speed disabled";
        }
        else
        {
            ratesLine = data.HasValue ? FormatRatesLine(data.Value) : "Rate: waiting";
            linearLine = data.HasValue ? FormatLinearLine(data.Value) : "Accel: waiting";
            attitudeLine = data.HasValue ? FormatSpeedLine(data.Value) : "Speed: waiting";
            compactSummaryLine = $"Run {BoolText(statusManager.IsMotionTelemetryRunning)} | Live {BoolText(statusManager.IsLive)} | {GetVehicleLabel(statusManager)}";
            compactRatesLine = data.HasValue ? FormatCompactRatesLine(data.Value) : "Rate waiting";
            compactLinearLine = data.HasValue ? FormatCompactLinearLine(data.Value) : "Accel waiting";
            compactAttitudeLine = data.HasValue ? FormatCompactSpeedLine(data.Value) : "Speed waiting";
        }

        (alternateRatesLine, alternateLinearLine, alternateAttitudeLine) = BuildAlternateSrvLines(statusManager, data.HasValue, alternateSrvData);

        // Null alternate lines join as empty strings, so the key always has nine lines and changes
        // whenever any full line's text changes. A null alternate line and an empty one produce
        // the same key.
        string key = string.Join("\n",
            title,
            statusLine,
            versionLine,
            ratesLine,
            alternateRatesLine ?? string.Empty,
            linearLine,
            alternateLinearLine ?? string.Empty,
            attitudeLine,
            alternateAttitudeLine ?? string.Empty);
        // Only the four compact lines go into this key, so changes to the alternate lines or the
        // game version do not alter it.
        string compactKey = string.Join("\n",
            compactSummaryLine,
            compactRatesLine,
            compactLinearLine,
            compactAttitudeLine);

        return new MotionTelemetryPresentation
        {
            TitleLine = title,
            StatusLine = statusLine,
            VersionLine = versionLine,
            RatesLine = ratesLine,
            AlternateRatesLine = alternateRatesLine,
            LinearLine = linearLine,
            AlternateLinearLine = alternateLinearLine,
            AttitudeLine = attitudeLine,
            AlternateAttitudeLine = alternateAttitudeLine,
            CompactSummaryLine = compactSummaryLine,
            CompactRatesLine = compactRatesLine,
            CompactLinearLine = compactLinearLine,
            CompactAttitudeLine = compactAttitudeLine,
            Key = key,
            CompactKey = compactKey,
        };
    }

    private static string BoolText(bool value)
    {
        return value ? "yes" : "no";
    }

    /// <summary>
    /// The first matching flag wins, so a state flagged as both SRV and ship reads "SRV". The
    /// display filter resets when this label changes.
    /// </summary>
    internal static string GetVehicleLabel(StatusManager statusManager)
    {
        if (statusManager.IsInSrv)
        {
            return "SRV";
        }

        if (statusManager.IsInMainShip)
        {
            return "Ship";
        }

        if (statusManager.IsInFighter)
        {
            return "Fighter";
        }

        if (statusManager.IsOnFoot)
        {
            return "On foot";
        }

        return "Unknown";
    }

    private static string FormatRatesLine(MotionData data)
    {
        return string.Format(
            CultureInfo.InvariantCulture,
            "Rate: R {0} P {1} Y {2}",
            FormatDegreesPerSecond(data.Roll),
            FormatDegreesPerSecond(data.Pitch),
            FormatDegreesPerSecond(data.Yaw));
    }

    private static string FormatLinearLine(MotionData data)
    {
        return string.Format(
            CultureInfo.InvariantCulture,
            "Accel: S {0} W {1} H {2}",
            FormatSignedLinear(data.Surge),
            FormatSignedLinear(data.Sway),
            FormatSignedLinear(data.Heave));
    }

    private static string FormatAlternateRatesLine(MotionData data)
    {
        return string.Format(
            CultureInfo.InvariantCulture,
            "Alt SRV rate: R {0} P {1} Y {2}",
            FormatDegreesPerSecond(data.Roll),
            FormatDegreesPerSecond(data.Pitch),
            FormatDegreesPerSecond(data.Yaw));
    }

    private static string FormatAlternateLinearLine(MotionData data)
    {
        return string.Format(
            CultureInfo.InvariantCulture,
            "Alt SRV accel: S {0} W {1} H {2}",
            FormatSignedLinear(data.Surge),
            FormatSignedLinear(data.Sway),
            FormatSignedLinear(data.Heave));
    }

    private static string FormatAlternateSpeedLine(MotionData data)
    {
        return string.Format(
            CultureInfo.InvariantCulture,
            "Alt SRV speed: {0}",
            FormatSignedLinear(data.Speed));
    }

    private static string FormatCompactRatesLine(MotionData data)
    {
        return string.Format(
            CultureInfo.InvariantCulture,
            "Rate R {0} P {1} Y {2}",
            FormatDegreesPerSecond(data.Roll),
            FormatDegreesPerSecond(data.Pitch),
            FormatDegreesPerSecond(data.Yaw));
    }

    private static string FormatCompactLinearLine(MotionData data)
    {
        return string.Format(
            CultureInfo.InvariantCulture,
            "Accel S {0} W {1} H {2}",
            FormatSignedLinear(data.Surge),
            FormatSignedLinear(data.Sway),
            FormatSignedLinear(data.Heave));
    }

    private static string FormatCompactSpeedLine(MotionData data)
    {
        return string.Format(
            CultureInfo.InvariantCulture,
            "Speed {0}",
            FormatSignedLinear(data.Speed));
    }

    private static string FormatSpeedLine(MotionData data)
    {
        return string.Format(
            CultureInfo.InvariantCulture,
            "Speed: {0}",
            FormatSignedLinear(data.Speed));
    }

    /// <summary>
    /// Returns data only for a ship or fighter with telemetry enabled, telemetry running and a
    /// primary sample present. For example, in an SRV it returns null even if
    /// CurrentAlternateMotionData has a value.
    /// </summary>
    private static MotionData? GetAlternateSrvComparisonData(StatusManager statusManager, bool hasActiveMotionData)
    {
        if (statusManager == null ||
            !statusManager.IsMotionTelemetryEnabled ||
            !statusManager.IsMotionTelemetryRunning ||
            !hasActiveMotionData ||
            (!statusManager.IsInMainShip && !statusManager.IsInFighter))
        {
            return null;
        }

        MotionData? alternateData = statusManager.CurrentAlternateMotionData;
        if (!alternateData.HasValue)
        {
            return null;
        }

        return NormalizeSrvDerivedMotionData(alternateData.Value);
    }

    /// <summary>
    /// Checks run in this order: ship or fighter, enabled, running, primary sample, alternate
    /// sample. A failed check puts a status message in the rates slot and leaves the other two
    /// null, so only one alternate line shows. Outside a ship or fighter no alternate line appears
    /// at all.
    /// </summary>
    private static (string? RatesLine, string? LinearLine, string? AttitudeLine) BuildAlternateSrvLines(
        StatusManager statusManager,
        bool hasActiveMotionData,
        MotionData? alternateMotionData)
    {
        if (statusManager == null || (!statusManager.IsInMainShip && !statusManager.IsInFighter))
        {
            return (null, null, null);
        }

        if (!statusManager.IsMotionTelemetryEnabled)
        {
            return ("Alt SRV: telemetry disabled", null, null);
        }

        if (!statusManager.IsMotionTelemetryRunning)
        {
            return ("Alt SRV: telemetry stopped", null, null);
        }

        if (!hasActiveMotionData)
        {
            return ("Alt SRV: waiting for sample", null, null);
        }

        if (alternateMotionData.HasValue)
        {
            return (
                FormatAlternateRatesLine(alternateMotionData.Value),
                FormatAlternateLinearLine(alternateMotionData.Value),
                FormatAlternateSpeedLine(alternateMotionData.Value));
        }

        // A primary sample exists but no alternate sample does; the wording matches the no-primary
        // case.
        return ("Alt SRV: waiting for sample", null, null);
    }

    /// <summary>
    /// Roll, pitch and yaw are taken as degrees and turned into radians, so that
    /// FormatDegreesPerSecond can convert them back like the primary data; roll's sign is flipped.
    /// Speed and the linear values pass through unchanged. Example: Roll 10 becomes about -0.1745
    /// rad and displays as "-10.0".
    /// </summary>
    private static MotionData NormalizeSrvDerivedMotionData(MotionData data)
    {
        return new MotionData
        {
            Roll = DegreesToRadians(-data.Roll),
            Pitch = DegreesToRadians(data.Pitch),
            Yaw = DegreesToRadians(data.Yaw),
            Speed = data.Speed,
            Surge = data.Surge,
            Sway = data.Sway,
            Heave = data.Heave,
            Timestamp = data.Timestamp,
        };
    }

    /// <summary>
    /// Example: 0.34 rad/s × 180 / π ≈ 19.48, displayed as "+19.5".
    /// </summary>
    private static string FormatDegreesPerSecond(float radiansPerSecond)
        => FormatSignedDecimal(radiansPerSecond * 180.0f / MathF.PI);

    private static string FormatDegrees(float radians)
        => FormatSignedDecimal(radians * 180.0f / MathF.PI);

    private static string FormatSignedLinear(float value)
        => FormatSignedDecimal(value);

    /// <summary>
    /// The three format sections give positives a leading plus, negatives a minus and zero plain
    /// "0.0". Invariant culture keeps the dot as the decimal separator whatever the system locale.
    /// </summary>
    private static string FormatSignedDecimal(float value)
        => value.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture);

    private static float DegreesToRadians(float degrees)
    {
        return degrees * MathF.PI / 180.0f;
    }
}
