using System.Threading;
using EliteG19s.Memories;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EliteG19s.Start.Tests;

/// <summary>
/// The desktop start without a keyboard: the program opens its window, shows the Status screen of the game the
/// journal tells of, follows the journal and stops on Quit.
/// </summary>
public class DesktopStartTests
{
    [Fact]
    public void DesktopWindowShowsTheStationFromTheJournalAndStopsOnQuit()
    {
        string root = Path.Combine(Path.GetTempPath(), "eliteg19s-start-" + Guid.NewGuid().ToString("N"));
        string journalFolder = Path.Combine(root, "journal"), data = Path.Combine(root, "data");
        Directory.CreateDirectory(journalFolder);
        Directory.CreateDirectory(data);
        string journal = Path.Combine(journalFolder, $"Journal.{DateTime.UtcNow.AddMinutes(-5):yyyy-MM-ddTHHmmss}.01.log");
        AppendJournal(journal,
            new JObject { ["event"] = "Fileheader", ["part"] = 1, ["language"] = "English/UK", ["Odyssey"] = true, ["gameversion"] = "4.0.0.1904", ["build"] = "r1" },
            new JObject { ["event"] = "Commander", ["FID"] = "F4242", ["Name"] = "Jameson" },
            new JObject { ["event"] = "LoadGame", ["FID"] = "F4242", ["Commander"] = "Jameson", ["Horizons"] = true, ["Odyssey"] = true, ["Ship"] = "SideWinder", ["ShipID"] = 1,
                ["ShipName"] = "Dart", ["ShipIdent"] = "DA-01", ["FuelLevel"] = 2.0, ["FuelCapacity"] = 2.0, ["GameMode"] = "Solo", ["Credits"] = 1000, ["Loan"] = 0 },
            Location("Abraham Lincoln", 128016640L));

        // A small window shows the regular Status screen, which puts the station's name in its header.
        File.WriteAllText(Path.Combine(data, "options.json"), new JObject
        {
            ["Version"] = "1.0",
            ["JournalsFolder"] = journalFolder,
            ["DisplayOptions"] = new JObject
            {
                ["UseWindow"] = "always", ["InitialScreen"] = "Status", ["StartWithMenuOpen"] = false, ["SaveWindowsOnExit"] = false,
                ["Windows"] = new JArray(new JObject { ["ActiveScreen"] = "__Defaults__", ["Width"] = 320, ["Height"] = 240 }),
            },
            ["NewsTicker"] = new JObject { ["IsShowGalnetTicker"] = false },
            ["Api"] = new JObject { ["IsEnabled"] = false },
            ["Mqtt"] = new JObject { ["IsEnabled"] = false },
        }.ToString());

        var version = new Version(1, 0);
        string[] args = ["--portable", data];
        // The commander's memory allows no EDSM upload, so no key prompt waits for an answer. Market data download
        // stays allowed as by default: the companion sign-in window (a web view) opens, finds no browser and closes.
        var memories = new MemoryManager(data, new EliteG19sOptions(version, args));
        memories.SetCommanderName("Jameson", "F4242", "pc");
        memories.Memory.IsEDSMUploadAllowed = false;
        memories.Save();

        // Started as the desktop executable starts it: the manager is built, run, and this thread pumps messages
        // until the manager reports that it stopped.
        ScreenManager sm = null;
        Exception failure = null;
        bool stopReported = false;
        var program = new Thread(() =>
        {
            try
            {
                sm = new ScreenManager(version, args, null, false);
                var loop = new ApplicationContext();
                using var marshal = new Control();
                _ = marshal.Handle;
                sm.OnStop += (_, _) => { stopReported = true; marshal.BeginInvoke(new Action(loop.ExitThread)); };
                if (sm.Run()) Application.Run(loop);
                sm.Dispose();
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        }) { Name = "Program under test", IsBackground = true };
        program.SetApartmentState(ApartmentState.STA);
        program.Start();

        EliteG19sWindow window = null;
        bool stopped;
        try
        {
            Assert.True(Eventually(() => (window = OpenWindow()) != null && window.Invoke(() => window.IsHandleCreated && window.Visible), 90000),
                "the desktop window did not open: " + failure);
            Assert.True(Eventually(() => sm?.StatusManager?.ClosestStation?.Name == "Abraham Lincoln", 60000), "the journal's station was not read: " + Where(sm));
            int firstWidth = 0;
            Assert.True(Eventually(() => (firstWidth = HeaderTextWidth(StableFrame(window))) > 0, 30000), "the window shows no station name");
            Assert.Equal("Status", CurrentScreen(sm));

            AppendJournal(journal,
                new JObject { ["event"] = "Undocked", ["StationName"] = "Abraham Lincoln", ["StationType"] = "Orbis", ["MarketID"] = 128016640L },
                Docked("Irkutsk", "Sol", 10477373803L, 128000042L));
            Assert.True(Eventually(() => sm.StatusManager.ClosestStation?.Name == "Irkutsk", 60000), "the appended Docked line was not followed: " + Where(sm));
            // The header's text follows the new name: its width changes as the names' measured widths do.
            double measured = MeasuredWidthRatio("Irkutsk", "Abraham Lincoln"), shown = 0;
            Assert.True(Eventually(() => Math.Abs((shown = HeaderTextWidth(StableFrame(window)) / (double)firstWidth) - measured) < 0.1, 30000),
                $"header text width ratio {shown:F2}, name width ratio {measured:F2}");
        }
        finally
        {
            sm?.Quit();
            stopped = program.Join(60000);
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
        Assert.True(stopped, "the program did not stop after Quit");
        Assert.Null(failure);
        Assert.True(stopReported);
        Assert.True(window.IsDisposed || !window.Visible);
    }

    private static JObject Location(string station, long marketId) => new()
    {
        ["event"] = "Location", ["Docked"] = true, ["StationName"] = station, ["StationType"] = "Orbis", ["MarketID"] = marketId, ["StarSystem"] = "Sol",
        ["SystemAddress"] = 10477373803L, ["StarPos"] = new JArray(0.0, 0.0, 0.0), ["SystemAllegiance"] = "Federation", ["SystemEconomy"] = "$economy_Refinery;",
        ["SystemGovernment"] = "$government_Democracy;", ["SystemSecurity"] = "$SYSTEM_SECURITY_high;", ["Population"] = 22780919531L, ["Body"] = "Earth", ["BodyID"] = 3, ["BodyType"] = "Planet",
    };

    private static JObject Docked(string station, string system, long systemAddress, long marketId) => new()
    {
        ["event"] = "Docked", ["StationName"] = station, ["StationType"] = "Orbis", ["StarSystem"] = system, ["SystemAddress"] = systemAddress,
        ["MarketID"] = marketId, ["StationFaction"] = new JObject { ["Name"] = "Mother Gaia" }, ["StationGovernment"] = "$government_Democracy;",
        ["StationServices"] = new JArray("dock", "refuel", "repair"), ["StationEconomy"] = "$economy_Refinery;", ["DistFromStarLS"] = 500.0,
    };

    private static void AppendJournal(string journal, params JObject[] events)
    {
        foreach (var e in events)
        {
            var line = new JObject { ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") };
            line.Merge(e);
            File.AppendAllText(journal, line.ToString(Newtonsoft.Json.Formatting.None) + "\r\n");
        }
    }

    private static EliteG19sWindow OpenWindow()
    {
        try { return Application.OpenForms.Cast<Form>().OfType<EliteG19sWindow>().FirstOrDefault(); }
        catch (InvalidOperationException) { return null; }
    }

    private static string Where(ScreenManager sm) => $"system {sm?.StatusManager?.CurrentSystem?.Name}, station {sm?.StatusManager?.ClosestStation?.Name}";

    private static string CurrentScreen(ScreenManager sm)
    {
        string name = null;
        sm.WithDisplays<RegularDisplay>(d => name = d.ActiveScreen?.Name);
        return name;
    }

    /// <summary>What the window paints (the renderer's last frame), once two reads a few frames apart agree.</summary>
    private static Bitmap StableFrame(EliteG19sWindow window)
    {
        Bitmap last = Frame(window);
        for (int i = 0; i < 50; i++)
        {
            Thread.Sleep(200);
            Bitmap next = Frame(window);
            if (SameHeader(last, next)) return next;
            last = next;
        }
        return last;
    }

    private static Bitmap Frame(EliteG19sWindow window) => window.Invoke(() =>
    {
        var bitmap = new Bitmap(window.ClientSize.Width, window.ClientSize.Height);
        window.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
        return bitmap;
    });

    /// <summary>Compares the band under the title bar where the Status screen names the station.</summary>
    private static bool SameHeader(Bitmap a, Bitmap b)
    {
        if (a == null || b == null || a.Size != b.Size) return false;
        for (int y = 25; y < Math.Min(80, a.Height); y++)
            for (int x = 0; x < a.Width; x++)
                if (a.GetPixel(x, y) != b.GetPixel(x, y)) return false;
        return true;
    }

    /// <summary>Width of the orange text in the header band (the station's name).</summary>
    private static int HeaderTextWidth(Bitmap frame)
    {
        int left = int.MaxValue, right = -1;
        for (int y = 25; y < Math.Min(80, frame.Height); y++)
            for (int x = 0; x < frame.Width; x++)
            {
                Color c = frame.GetPixel(x, y);
                if (c.R > 160 && c.G > 60 && c.B < 90 && c.R > c.G) { left = Math.Min(left, x); right = Math.Max(right, x); }
            }
        return right < 0 ? 0 : right - left + 1;
    }

    private static double MeasuredWidthRatio(string a, string b)
    {
        using var bitmap = new Bitmap(1, 1);
        using var g = Graphics.FromImage(bitmap);
        using var font = new Font(FontFamily.GenericSansSerif, 20f);
        return g.MeasureString(a, font, PointF.Empty, StringFormat.GenericTypographic).Width / g.MeasureString(b, font, PointF.Empty, StringFormat.GenericTypographic).Width;
    }

    private static bool Eventually(Func<bool> condition, int timeoutMs)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < until)
        {
            try { if (condition()) return true; }
            catch (Exception) { }
            Thread.Sleep(100);
        }
        return false;
    }
}
