using System.Collections.Concurrent;
using System.Reflection;
using EliteG19s.GPS;
using Xunit;

namespace EliteG19s.Core.Tests;

// A surface race in the running program: drive to the start, wait there for the countdown, then cross each checkpoint to the finish;
// the desktop overlay shows the way while the race runs and goes away at the finish, the program's message loop running on.
[Collection(ProgramCollection.Name)]
public class GpsRaceTests(ProgramFixture program)
{
    private void Drive(GPSManager gps, DateTime timestamp, double longitude)
    {
        program.WriteSurfaceStatus(timestamp, -1, longitude);
        Assert.True(ProgramFixture.Eventually(() => gps.CurrentPosition.Latitude == -1 && gps.CurrentPosition.Longitude == longitude), $"position {longitude} not taken");
    }

    [Fact]
    public void RaceStartsAfterTheCountdownAtTheStartAndFinishesAtTheLastCheckpoint()
    {
        Assert.True(ProgramFixture.Eventually(() => program.Sm.StatusManager.IsLive && program.Sm.GPSManager != null));
        var gps = program.Sm.GPSManager;
        var events = new ConcurrentQueue<string>();
        EventHandler<RaceReadyToStartEventArgs> onReady = (_, _) => events.Enqueue("ready");
        EventHandler<RaceStartedEventArgs> onStarted = (_, _) => events.Enqueue("started");
        EventHandler<RaceCheckpointEventArgs> onCheckpoint = (_, _) => events.Enqueue("checkpoint");
        EventHandler<RaceFinishEventArgs> onFinish = (_, _) => events.Enqueue("finish");
        gps.RaceReadyToStart += onReady; gps.RaceStarted += onStarted; gps.RaceCheckpoint += onCheckpoint; gps.RaceFinish += onFinish;
        program.Sm.Options.RaceOverlay2D.Enabled = true;
        var overlay = typeof(ScreenManager).GetField("raceOverlay", BindingFlags.Instance | BindingFlags.NonPublic);
        try
        {
            // Start and two checkpoints 0.02° apart along a parallel, each reached within 100 m.
            var route = new Itinerary { Name = "Test Rally", Waypoints = [new Position("Start", -1, 0, 0, 0, 100), new Position("CP1", -1, 0.02, 0, 0, 100), new Position("CP2", -1, 0.04, 0, 0, 100)] };
            var t = DateTime.UtcNow.AddSeconds(10);
            Drive(gps, t, -0.02);
            gps.StartRace(new Race(gps, route, RaceMode.Timed, RaceLevel.Harmless, "None"));
            var race = gps.Race;
            Assert.Equal(RaceState.GoToStart, race.State);

            // Heading east with the start due east: the race HUD's arrow points ahead (up) and it counts the route's checkpoints.
            Drive(gps, t.AddSeconds(1), -0.01);
            var hud = program.Sm.RaceExperience;
            Assert.True(ProgramFixture.Eventually(() => Math.Cos(hud.CurrentHeadingCue.ArrowAngleRadians) > 0.9), $"the arrow turns {hud.CurrentHeadingCue.ArrowAngleRadians:F2} rad");
            Assert.Equal(2, hud.GetCurrentPresentation().Progress.Total);

            // Arrived at the start and parked there (the game writes no status while nothing changes).
            Drive(gps, t.AddSeconds(4), 0);
            Assert.True(ProgramFixture.Eventually(() => race.State == RaceState.Racing, 40000), "race not started: " + string.Join(",", events));
            Assert.Equal(new[] { "ready", "started" }, events);
            Assert.NotNull(overlay.GetValue(program.Sm));

            Drive(gps, t.AddSeconds(5), 0.01);
            Drive(gps, t.AddSeconds(6), 0.02);
            Assert.True(ProgramFixture.Eventually(() => events.Contains("checkpoint")), "first checkpoint not counted");
            Assert.Equal(RaceState.Racing, race.State);
            Drive(gps, t.AddSeconds(7), 0.03);
            Drive(gps, t.AddSeconds(8), 0.04);
            Assert.True(ProgramFixture.Eventually(() => race.State == RaceState.Finished), "not finished: " + string.Join(",", events));
            Assert.Equal(new[] { "ready", "started", "checkpoint", "finish" }, events);
            Assert.Equal(new[] { 1, 2 }, race.CheckpointHistory.Select(c => c.CheckpointIndex));
            Assert.Equal(0, race.CheckpointsRemaining);
            Assert.True(ProgramFixture.Eventually(() => overlay.GetValue(program.Sm) == null), "the overlay stayed after the finish");
            Assert.False(ProgramFixture.Eventually(() => !program.LoopRunning, 3000), "the overlay's end ended the program's message loop");
        }
        finally
        {
            program.Sm.Options.RaceOverlay2D.Enabled = false;
            gps.RaceReadyToStart -= onReady; gps.RaceStarted -= onStarted; gps.RaceCheckpoint -= onCheckpoint; gps.RaceFinish -= onFinish;
            gps.ClearTrip();
        }
    }

    // The program started without displays: a window it recreates (as after a lost render target) is its only display.
    [Fact]
    public void TheOnlyWindowRecreatedLeavesTheProgramRunning()
    {
        var window = program.Sm.OpenNewWindow(new EliteG19s.Options.RegularDisplayOptions { Width = 320, Height = 240, ActiveScreen = "Status" }, false);
        Display recreated = null;
        try
        {
            Assert.True(ProgramFixture.Eventually(() => window.ActiveScreen?.Name == "Status", 20000), "the window shows " + window.ActiveScreen?.Name);
            program.Sm.RecreateDisplay(window);
            Assert.True(ProgramFixture.Eventually(() => (recreated = program.Sm.DisplayManager.FindDisplaysOfType<RegularDisplay>().FirstOrDefault()) != null && recreated != window, 30000), "no new window");
            Assert.True(program.Sm.IsRunning, "recreating the only window stopped the program");
            Assert.False(ProgramFixture.Eventually(() => !program.LoopRunning, 3000), "recreating the only window ended the program's message loop");
        }
        finally
        {
            // Taken out of the list first, so the program does not stop as its last display goes.
            foreach (var display in new[] { window, recreated }.Where(d => d != null && program.Sm.DisplayManager.RemoveDisplayFromCollection(d)))
            {
                display.Stop();
                display.Dispose();
            }
        }
    }
}
