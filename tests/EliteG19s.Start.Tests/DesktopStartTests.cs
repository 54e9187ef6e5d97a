using System.Threading;
using Newtonsoft.Json.Linq;
using EliteG19s.Screens;
using Xunit;

namespace EliteG19s.Start.Tests;

/// <summary>
/// The desktop start: the program opens its window, shows the Status screen of the game the journal tells of and
/// follows the journal; a screen switched to by name is saved when it stops on Quit (the last test: it ends the shared program).
/// </summary>
[Collection(ProgramCollection.Name)]
[TestCaseOrderer("EliteG19s.Start.Tests.QuitLast", "EliteG19s.Start.Tests")]
public partial class DesktopStartTests(RunningProgram program)
{
    [Fact]
    public void DesktopWindowShowsTheStationFromTheJournal()
    {
        var sm = program.Sm;
        var window = program.Window;
        Assert.True(window.Invoke(() => window.IsHandleCreated && window.Visible), "the desktop window is not shown");
        Assert.True(RunningProgram.Eventually(() => sm.StatusManager?.ClosestStation?.Name == "Abraham Lincoln", 60000), "the journal's station was not read: " + program.Where());
        int firstWidth = 0;
        Assert.True(RunningProgram.Eventually(() => (firstWidth = RunningProgram.OrangeTextWidth(StableFrame())) > 0, 30000), "the window shows no station name");
        Assert.Equal("Status", program.Display<RegularDisplay>().ActiveScreen?.Name);

        program.AppendJournal(
            new JObject { ["event"] = "Undocked", ["StationName"] = "Abraham Lincoln", ["StationType"] = "Orbis", ["MarketID"] = 128016640L },
            RunningProgram.Docked("Irkutsk", "Sol", 10477373803L, 128000042L));
        Assert.True(RunningProgram.Eventually(() => sm.StatusManager.ClosestStation?.Name == "Irkutsk", 60000), "the appended Docked line was not followed: " + program.Where());
        // The header's text follows the new name: its width changes as the names' measured widths do.
        double measured = MeasuredWidthRatio("Irkutsk", "Abraham Lincoln"), shown = 0;
        Assert.True(RunningProgram.Eventually(() => Math.Abs((shown = RunningProgram.OrangeTextWidth(StableFrame()) / (double)firstWidth) - measured) < 0.1, 30000),
            $"header text width ratio {shown:F2}, name width ratio {measured:F2}");
    }

    [Fact]
    public void ScreenSwitchedByNameIsActiveAndSavedWhenTheProgramStopsOnQuit()
    {
        var window = program.Display<RegularDisplay>();
        var lcd = program.Display<CalbeliaColorDisplay>();
        program.Sm.SwitchScreen("GPS", "regular");
        program.Sm.SwitchScreen("GPS", "calbelia");
        Assert.True(RunningProgram.Eventually(() => window.ActiveScreen is GPSScreen { IsActive: true } && lcd.ActiveScreen is GPSScreen { IsActive: true }, 20000),
            $"GPS is not active: window {window.ActiveScreen?.Name}, colour LCD {lcd.ActiveScreen?.Name}");

        Assert.True(program.Stop(), "the program did not stop after Quit");
        Assert.Null(program.Failure);
        Assert.True(program.StopReported);
        Assert.True(program.Window.IsDisposed || !program.Window.Visible);
        var saved = JObject.Parse(File.ReadAllText(Path.Combine(program.Data, "options.json")))["DisplayOptions"];
        Assert.Equal("GPS", (string)saved["Windows"]?[0]?["ActiveScreen"]);
        Assert.True(saved["CalbeliaDisplays"] is JArray { Count: > 0 } lcds && (string)lcds[0]["ActiveScreen"] == "GPS", "the colour LCD's screen was not saved: " + saved["CalbeliaDisplays"]);
    }

    /// <summary>What the window paints, once two reads a few frames apart agree in the header band.</summary>
    private Bitmap StableFrame()
    {
        Bitmap last = program.Frame();
        for (int i = 0; i < 50; i++)
        {
            Thread.Sleep(200);
            Bitmap next = program.Frame();
            if (SameHeader(last, next)) return next;
            last = next;
        }
        return last;
    }

    private static bool SameHeader(Bitmap a, Bitmap b)
    {
        if (a == null || b == null || a.Size != b.Size) return false;
        for (int y = 25; y < Math.Min(80, a.Height); y++)
            for (int x = 0; x < a.Width; x++)
                if (a.GetPixel(x, y) != b.GetPixel(x, y)) return false;
        return true;
    }

    private static double MeasuredWidthRatio(string a, string b)
    {
        using var bitmap = new Bitmap(1, 1);
        using var g = Graphics.FromImage(bitmap);
        using var font = new Font(FontFamily.GenericSansSerif, 20f);
        return g.MeasureString(a, font, PointF.Empty, StringFormat.GenericTypographic).Width / g.MeasureString(b, font, PointF.Empty, StringFormat.GenericTypographic).Width;
    }
}
