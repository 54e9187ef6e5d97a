/*
 * Two sources a GPS screen can use. One raises update, new waypoint and waypoint reached events
 * and exposes position, waypoint and receiving state; the other raises race feedback and serves a
 * heading cue and the current presentation.
 */
using System;
using EliteG19s.GPS;

namespace EliteG19s.Screens.GPS;

internal interface IGpsNavigationSource
{
    event EventHandler<UpdateReceivedEventArgs> UpdateReceived;
    event EventHandler<NewWaypointEventArgs> NewWaypoint;
    event EventHandler<WaypointReachedEventArgs> WaypointReached;

    Position CurrentPosition { get; }
    Position Waypoint { get; }
    bool IsReceiving { get; }
}

internal interface IGpsRacePresentationSource
{
    event EventHandler<RaceTransientFeedbackEventArgs> FeedbackRaised;

    RaceHeadingCue CurrentHeadingCue { get; }
    RacePresentationModel GetCurrentPresentation();
}
