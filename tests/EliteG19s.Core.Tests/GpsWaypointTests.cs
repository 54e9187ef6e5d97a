using System.Collections.Concurrent;
using EliteG19s.GPS;
using Xunit;

namespace EliteG19s.Core.Tests;

// The surface GPS of the running program follows the positions the game writes to Status.json.
[Collection(ProgramCollection.Name)]
public class GpsWaypointTests(ProgramFixture program)
{
    [Fact]
    public void WaypointGivesDistanceAndBearingAndIsReached()
    {
        Assert.True(ProgramFixture.Eventually(() => program.Sm.StatusManager.IsLive && program.Sm.GPSManager != null));
        var gps = program.Sm.GPSManager;
        var updates = new ConcurrentQueue<UpdateReceivedEventArgs>();
        var reached = new ConcurrentQueue<WaypointReachedEventArgs>();
        EventHandler<UpdateReceivedEventArgs> onUpdate = (_, e) => updates.Enqueue(e);
        EventHandler<WaypointReachedEventArgs> onReached = (_, e) => reached.Enqueue(e);
        gps.UpdateReceived += onUpdate;
        gps.WaypointReached += onReached;
        try
        {
            // One degree of longitude due east along the equator, reached within 100 m.
            gps.SetSingleWaypoint(new Position("Beacon", 0, 1, 0, 0, 100));
            var start = DateTime.UtcNow.AddSeconds(1);
            program.WriteSurfaceStatus(start, 0, 0);
            UpdateReceivedEventArgs away = null;
            Assert.True(ProgramFixture.Eventually(() => (away = updates.LastOrDefault(u => u.CurrentPosition.Longitude == 0 && u.CurrentPosition.Latitude == 0)) != null), "no update from the status position");
            double radius = (program.Sm.StatusManager.ClosestBody?.Radius ?? 1000) * 1000;
            Assert.Equal(radius * Math.PI / 180, away.DistanceToNextWaypoint, 0);
            Assert.Equal(Math.PI / 2, away.BearingToNextWaypoint, 3);
            Assert.Empty(reached);

            program.WriteSurfaceStatus(start.AddSeconds(1), 0, 0.9995);
            Assert.True(ProgramFixture.Eventually(() => !reached.IsEmpty), "not reached; updates: " + string.Join(" | ", updates.Select(u => $"{u.CurrentPosition} d={u.DistanceToNextWaypoint}")));
            Assert.Equal("Beacon", reached.Single().Waypoint.Name);
            Assert.True(reached.Single().IsLast);
        }
        finally
        {
            gps.UpdateReceived -= onUpdate;
            gps.WaypointReached -= onReached;
            gps.ClearTrip();
        }
    }

    [Fact]
    public void PositionJumpRestartsInterpolationAtTheNewSample()
    {
        Assert.True(ProgramFixture.Eventually(() => program.Sm.StatusManager.IsLive && program.Sm.GPSManager != null));
        var gps = program.Sm.GPSManager;
        // Five degrees of latitude in one second: far beyond any speed, so no dead reckoning may follow from it.
        var start = DateTime.UtcNow.AddSeconds(3);
        program.WriteSurfaceStatus(start, -2, 3);
        Assert.True(ProgramFixture.Eventually(() => gps.CurrentPosition.Latitude == -2 && gps.CurrentPosition.Longitude == 3));
        program.WriteSurfaceStatus(start.AddSeconds(1), 3, 3);
        Assert.True(ProgramFixture.Eventually(() => gps.CurrentPosition.Latitude == 3));
        Thread.Sleep(300);
        gps.Tick();
        var predicted = gps.LastInterpolated?.CurrentPosition;
        Assert.True(predicted is null || GPSUtil.CalculateDistance((program.Sm.StatusManager.ClosestBody?.Radius ?? 1000) * 1000, predicted.Value, gps.CurrentPosition) < 1, $"interpolated to {predicted}");
    }
}
