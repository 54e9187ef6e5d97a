/*
 * Holds one frozen snapshot of what the flight overlay draws: current and callsign markers, speech
 * and hover route waypoints and segments, and the callout label settings. The constructor copies
 * every list into a fresh read-only array. Later changes to the caller's lists therefore do not
 * reach the snapshot, and null or empty input becomes the shared empty array.
 */
using System;
using System.Collections.Generic;
using SharpDX;
using SpaceTrafficControl;
using SpaceTrafficControl.Navigation;

namespace EliteG19s.Orreries;

internal sealed class OrreryFlightOverlayPresentation
{
    internal OrreryFlightOverlayPresentation(
        IReadOnlyList<OrreryFlightMarker>? currentMarkers = null,
        IReadOnlyList<OrreryFlightMarker>? callsignMarkers = null,
        IReadOnlyList<OrreryFlightMarker>? speechRouteWaypoints = null,
        IReadOnlyList<OrreryFlightRouteSegment>? speechRouteSegments = null,
        IReadOnlyList<OrreryFlightMarker>? hoverRouteWaypoints = null,
        IReadOnlyList<OrreryFlightRouteSegment>? hoverRouteSegments = null,
        float calloutMinimumLabelY = 0f,
        float calloutScale = 1f)
    {
        CurrentMarkers = Freeze(currentMarkers);
        // A null callsign list reuses the current markers. An explicitly empty list stays empty,
        // because ?? only replaces null.
        CallsignMarkers = Freeze(callsignMarkers ?? currentMarkers);
        SpeechRouteWaypoints = Freeze(speechRouteWaypoints);
        SpeechRouteSegments = Freeze(speechRouteSegments);
        HoverRouteWaypoints = Freeze(hoverRouteWaypoints);
        HoverRouteSegments = Freeze(hoverRouteSegments);
        CalloutMinimumLabelY = calloutMinimumLabelY;
        CalloutScale = calloutScale;
    }

    /// <summary>
    /// Every list is empty, the callout scale is 1 and the minimum label Y is 0.
    /// </summary>
    internal static OrreryFlightOverlayPresentation Empty { get; } =
        new(null);

    internal IReadOnlyList<OrreryFlightMarker> CurrentMarkers { get; }
    internal IReadOnlyList<OrreryFlightMarker> CallsignMarkers { get; }
    internal IReadOnlyList<OrreryFlightMarker> SpeechRouteWaypoints { get; }
    internal IReadOnlyList<OrreryFlightRouteSegment> SpeechRouteSegments { get; }
    internal IReadOnlyList<OrreryFlightMarker> HoverRouteWaypoints { get; }
    internal IReadOnlyList<OrreryFlightRouteSegment> HoverRouteSegments { get; }
    internal float CalloutMinimumLabelY { get; }
    internal float CalloutScale { get; }

    /// <summary>
    /// Only the six lists count here; callout scale and minimum label Y do not affect emptiness.
    /// </summary>
    internal bool IsEmpty =>
        CurrentMarkers.Count == 0 &&
        CallsignMarkers.Count == 0 &&
        SpeechRouteWaypoints.Count == 0 &&
        SpeechRouteSegments.Count == 0 &&
        HoverRouteWaypoints.Count == 0 &&
        HoverRouteSegments.Count == 0;

    /// <summary>
    /// Copies the elements one by one into a new array and wraps it in a read-only view. Null or
    /// zero-count input returns the shared Array.Empty instance. Marker objects are reference
    /// types, so the copy shares the same marker instances.
    /// </summary>
    private static IReadOnlyList<T> Freeze<T>(IReadOnlyList<T>? values)
    {
        if (values is null || values.Count == 0)
            return Array.Empty<T>();

        T[] copy = new T[values.Count];
        for (int i = 0; i < values.Count; i++)
            copy[i] = values[i];
        return Array.AsReadOnly(copy);
    }
}
