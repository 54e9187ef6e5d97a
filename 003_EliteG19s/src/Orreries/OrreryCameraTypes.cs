/*
 * Enums that steer orrery camera framing, flight marker projection, camera view sequences and
 * frame change results, plus IntersectionType. Many members are aliases of an earlier value, so
 * code comparing values treats an alias and its original as the same case.
 */
using EliteG19s.MonoScreens;
using SharpDX;

namespace EliteG19s.Orreries;

public enum OrbitQuadrant
{
    First = 0,
    Second = 1,
    Third = 2,
    Fourth = 3,
    Front = First,
    Top = Second,
    Back = Third,
    Bottom = Fourth
}

internal enum OrreryViewportFitMode
{
    ConservativeSphere = 0,
    TightProjectedBounds = 1,
    TightProjectedBoundsAtTarget = 2
}

/// <summary>
/// Auto, Crew and Gas all equal Default (0). When several names share one value, .NET does not
/// guarantee which name ToString returns, so printing 0 may show any of these four.
/// </summary>
public enum OrreryFramingPreset
{
    Default = 0,
    Optimal = 1,
    FullSystem = 2,
    Auto = Default,
    Crew = Default,
    Gas = Default
}

internal enum OrreryFramingMode
{
    FullSystem = 0,
    Neighborhood = 1,
    ExplicitBodies = 2,
    Body = Neighborhood
}

internal enum OrreryAdaptiveFramingAction
{
    None = 0,
    Widen = 1,
    Tighten = 2
}

internal enum OrreryFlightMarkerKind
{
    Waypoint = 0,
    CurrentFlight = 1,
    SpeakingFlight = 2,
    SpeakingRouteWaypoint = 3,
    HoverRouteWaypoint = 4,
    Flight = CurrentFlight
}

internal enum OrreryFlightProjectionBranch
{
    Unresolved = 0,
    TransitionInterpolation = 1,
    BodyLineInterpolation = 2,
    PortAnchor = 3,
    HostBody = 4,
    WaypointPosition = 5,
    TerminalAnchor = 6,
    CancelledAnchor = 7,
    MainStarFallback = 8,
    DirectRenderedPort = 9,
    LegacyRenderedPort = 10,
    HoldLifecycle = 11,
    TerminalLifecycle = 12
}

internal enum OrreryCameraViewSequenceKind
{
    None = 0,
    NewBody = 1,
    SystemJump = 2,
    HighlightTour = 3
}

internal enum OrreryCameraViewSequenceStage
{
    ZoomOut = 0,
    FocusBody = 1,
    HighlightZoomOut = 2,
    HighlightPan = 3,
    HighlightFocus = 4,
    HighlightHold = 5,
    JumpZoomIn = 6,
    JumpHold = 7,
    JumpReturn = 8,
    JumpZoomOut = 9
}

internal enum OrreryCameraViewTransitionKind
{
    Immediate = 0,
    Animated = 1,
    Cut = Immediate,
    Instant = Immediate
}

internal enum OrreryFrameChangeResult
{
    Equal = 0,
    Changed = 1,
    ForcedChanged = 2,
    None = Equal
}

/// <summary>
/// With no explicit values, the compiler numbers them 0 to 3 in order: Hit, Through, Miss,
/// CompletelyInside. Reordering them changes any stored or compared number.
/// </summary>
internal enum IntersectionType
{
    Hit,
    Through,
    Miss,
    CompletelyInside
}
