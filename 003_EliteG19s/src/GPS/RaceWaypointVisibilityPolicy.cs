/*
 * Decides whether the desktop and OpenXR waypoint overlays should be shown or disposed for the
 * current race state. The public overloads pull state, distance and bearing from event args or a
 * Race, where a null argument becomes null values. They then delegate to internal overloads that
 * take the raw values. An Inactive state is neither shown nor disposed, so an overlay stays built
 * but hidden until the race finishes, aborts or its state becomes null.
 */
namespace EliteG19s.GPS;

internal static class RaceWaypointVisibilityPolicy
{
    public static bool ShouldShowDesktopOverlay(bool isVrActive, UpdateReceivedEventArgs e)
    {
        return ShouldShowDesktopOverlay(isVrActive, e?.Race?.State, e?.DistanceToNextWaypoint, e?.BearingToNextWaypoint);
    }

    /// <summary>
    /// The desktop overlay needs no VR, an active state, a distance above zero and a bearing that
    /// is not NaN, so being exactly on the waypoint hides it.
    /// </summary>
    internal static bool ShouldShowDesktopOverlay(bool isVrActive, RaceState? raceState, double? distanceToNextWaypoint, double? bearingToNextWaypoint)
    {
        return !isVrActive
               && IsActiveWaypointState(raceState)
               && distanceToNextWaypoint.HasValue
               && bearingToNextWaypoint.HasValue
               && distanceToNextWaypoint.Value > 0
               && !double.IsNaN(bearingToNextWaypoint.Value);
    }

    public static bool ShouldDisposeDesktopOverlay(bool isVrActive, Race race)
    {
        return ShouldDisposeDesktopOverlay(isVrActive, race?.State);
    }

    internal static bool ShouldDisposeDesktopOverlay(bool isVrActive, RaceState? raceState)
    {
        // Entering VR disposes the desktop overlay even in the middle of a race.
        return isVrActive || IsRaceOverForDisposal(raceState);
    }

    public static bool ShouldShowOpenXrOverlay(bool overlayEnabled, UpdateReceivedEventArgs e)
    {
        return ShouldShowOpenXrOverlay(overlayEnabled, e?.Race?.State, e?.DistanceToNextWaypoint);
    }

    /// <summary>
    /// Unlike the desktop check, OpenXR ignores bearing and still shows the overlay at zero
    /// distance.
    /// </summary>
    internal static bool ShouldShowOpenXrOverlay(bool overlayEnabled, RaceState? raceState, double? distanceToNextWaypoint)
    {
        return overlayEnabled
               && IsActiveWaypointState(raceState)
               && distanceToNextWaypoint.HasValue
               && distanceToNextWaypoint.Value >= 0;
    }

    public static bool ShouldDisposeOpenXrOverlay(Race race)
    {
        return ShouldDisposeOpenXrOverlay(race?.State);
    }

    internal static bool ShouldDisposeOpenXrOverlay(RaceState? raceState)
    {
        return IsRaceOverForDisposal(raceState);
    }

    internal static bool IsActiveWaypointState(RaceState? state)
    {
        return state.HasValue
               && state.Value != RaceState.Inactive
               && state.Value != RaceState.Finished
               && state.Value != RaceState.Aborted;
    }

    internal static bool IsRaceFinishedOrInactive(RaceState? state)
    {
        return !state.HasValue
               || state.Value == RaceState.Inactive
               || state.Value == RaceState.Finished
               || state.Value == RaceState.Aborted;
    }

    internal static bool IsRaceOverForDisposal(RaceState? state)
    {
        // A null state counts as over, but Inactive does not, unlike in IsRaceFinishedOrInactive.
        return !state.HasValue || state.Value == RaceState.Finished || state.Value == RaceState.Aborted;
    }
}
