/*
 * Interfaces that link flight visualization data to an orrery page. A source raises
 * VisualizationChanged and returns snapshots plus the speaking flight's identity and instance id.
 * A target takes those snapshots with a system identity and optional ids, can clear them, and
 * hit-tests callsigns. A body hit-tester and a model resolver complete the set.
 */
using System;
using System.Collections.Generic;
using SharpDX;
using EliteG19s.Orreries;
using MeThreeD;
using SpaceTrafficControl.Navigation;
using SpaceTrafficControl;

namespace EliteG19s.Screens.Status;

internal interface ILargeStatusFlightVisualizationSource
{
    event EventHandler<FlightVisualizationChangedEventArgs> VisualizationChanged;

    IReadOnlyList<FlightVisualizationSnapshot> GetSnapshots();
    string? CurrentSpeakingFlightIdentity { get; }
    string? CurrentSpeakingFlightInstanceId { get; }
}

internal interface ILargeStatusOrreryPageRenderable
{
    void Render(Vector2 origin, long ticksInScene);
}

internal interface ILargeStatusOrreryPageFlightOverlayTarget
{
    void SetFlightOverlay(
        IReadOnlyList<FlightVisualizationSnapshot> snapshots,
        NavigationSystemIdentity systemIdentity,
        string? speakingFlightIdentity,
        string? speakingFlightInstanceId,
        string? hoveredFlightInstanceId);
    void ClearFlightOverlay();
    /// <summary>
    /// The out marker is nullable, so callers check the returned bool before using it.
    /// </summary>
    bool TryGetFlightCallsignAtPoint(float x, float y, out OrreryFlightMarker? marker);
}

internal interface ILargeStatusOrreryPageBodyHitTester
{
    long BodyGeneration { get; }
    bool TryGetRenderedBodyAtPoint(float x, float y, out OrreryDrawBody? body);
}

internal interface IOrreryModelResolver
{
    OrrerySystem? Resolve(LargeStatusOrrerySnapshot snapshot);
}
