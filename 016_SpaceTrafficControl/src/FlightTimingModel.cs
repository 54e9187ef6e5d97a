/*
 * Adds up fixed time allowances for a flight-plan leg and phase: holding, port approach, docking
 * and emergency response. Where a route bundle is supplied, its nominal durations replace the
 * default constants. FlightTimingEstimate groups the resulting optional durations.
 */
using System;
using SpaceTrafficControl.Navigation;

namespace SpaceTrafficControl;

public sealed class FlightTimingOverheadModel
{
    public const int DefaultApproachDurationSeconds = 45;
    public const int DefaultDockingDurationSeconds = 30;
    public const int DefaultHoldingDurationSeconds = 30;
    public const int DefaultEmergencyDurationSeconds = 60;
    public const int DefaultTrafficTransitionDurationSeconds = 15;

    public TimeSpan GetOverhead(
        FlightPlanLegKind legKind,
        FlightPlanPhase phase,
        PortRouteBundle routeBundle = null,
        bool includeEmergencyResponse = false,
        bool includeDocking = false)
    {
        var overhead = TimeSpan.Zero;
        // Holding applies when either the leg kind or the phase is Holding.
        if (legKind == FlightPlanLegKind.Holding || phase == FlightPlanPhase.Holding)
            overhead += routeBundle?.NominalHoldingDuration ?? TimeSpan.FromSeconds(DefaultHoldingDurationSeconds);
        // Approach time needs both the PortApproach leg kind and the Approach phase.
        if (legKind == FlightPlanLegKind.PortApproach && phase == FlightPlanPhase.Approach)
            overhead += routeBundle?.NominalDuration ?? TimeSpan.FromSeconds(DefaultApproachDurationSeconds);
        // The PortApproach phase forces docking regardless of the argument. With no flags and an
        // unmatched leg kind, the result is just the 30 s docking default.
        if (phase == FlightPlanPhase.PortApproach)
            includeDocking = true;
        if (includeDocking)
            overhead += TimeSpan.FromSeconds(DefaultDockingDurationSeconds);
        if (includeEmergencyResponse)
            overhead += TimeSpan.FromSeconds(DefaultEmergencyDurationSeconds);
        return overhead;
    }
}

public readonly record struct FlightTimingEstimate(
    TimeSpan? SupercruiseDuration,
    TimeSpan? PhaseOverhead,
    TimeSpan? PlannedDuration,
    TimeSpan? DurationUncertainty)
{
    /// <summary>
    /// Only PlannedDuration decides this; the other parts may be set or null independently.
    /// </summary>
    public bool HasEstimate => PlannedDuration.HasValue;
}
