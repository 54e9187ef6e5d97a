using System.Threading;
using EliteG19s.Memories;
using Newtonsoft.Json.Linq;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EliteG19s.Start.Tests;

/// <summary>The tests that share one running program (the remote-control pipe allows one at a time).</summary>
[CollectionDefinition(Name)]
public class ProgramCollection : ICollectionFixture<RunningProgram>
{
    public const string Name = "Running program";
}

/// <summary>Runs the test that quits the shared program after all others of its class.</summary>
public class QuitLast : ITestCaseOrderer
{
    public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
        testCases.OrderBy(t => t.TestMethod.Method.Name.Contains("Quit")).ThenBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
}

/// <summary>
/// The program started as Program.Main starts it: a data folder whose options.json and commander memory let no
/// prompt block, a journal folder, the keyboard stand-in's folder, the manager on an STA thread pumping messages.
/// </summary>
public sealed class RunningProgram : IDisposable
{
    public readonly string Root, JournalFolder, Data, Journal, KeyboardFolder;
    public ScreenManager Sm { get; private set; }
    public Exception Failure { get; private set; }
    public bool StopReported { get; private set; }
    public EliteG19sWindow Window { get; }
    private readonly Thread program;

    public RunningProgram()
    {
        Root = Path.Combine(Path.GetTempPath(), "eliteg19s-start-" + Guid.NewGuid().ToString("N"));
        JournalFolder = Path.Combine(Root, "journal");
        Data = Path.Combine(Root, "data");
        KeyboardFolder = Path.Combine(Root, "keyboard");
        Directory.CreateDirectory(JournalFolder);
        Directory.CreateDirectory(Data);
        File.WriteAllText(Path.Combine(Root, "news.xml"),
            "<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>Local</title>" +
            "<item><title>Tritium prices soar</title><description>Carriers queue at Sol.</description><pubDate>Mon, 14 Dec 2026 01:00:00 GMT</pubDate></item>" +
            "<item><title>Thargoids sighted</title><description>Near Pleiades.</description><pubDate>Mon, 14 Dec 2026 00:00:00 GMT</pubDate></item>" +
            "</channel></rss>");
        Journal = Path.Combine(JournalFolder, $"Journal.{DateTime.UtcNow.AddMinutes(-5):yyyy-MM-ddTHHmmss}.01.log");
        AppendJournal(
            new JObject { ["event"] = "Fileheader", ["part"] = 1, ["language"] = "English/UK", ["Odyssey"] = true, ["gameversion"] = "4.0.0.1904", ["build"] = "r1" },
            new JObject { ["event"] = "Commander", ["FID"] = "F4242", ["Name"] = "Jameson" },
            new JObject { ["event"] = "LoadGame", ["FID"] = "F4242", ["Commander"] = "Jameson", ["Horizons"] = true, ["Odyssey"] = true, ["Ship"] = "SideWinder", ["ShipID"] = 1,
                ["ShipName"] = "Dart", ["ShipIdent"] = "DA-01", ["FuelLevel"] = 2.0, ["FuelCapacity"] = 2.0, ["GameMode"] = "Solo", ["Credits"] = 1000, ["Loan"] = 0 },
            Location("Abraham Lincoln", 128016640L));

        // A small window shows the regular Status screen, which puts the station's name in its header; the keyboard
        // stand-in adds the colour and mono LCDs; the news ticker reads a local RSS file.
        var options = new JObject
        {
            ["Version"] = "1.0",
            ["JournalsFolder"] = JournalFolder,
            ["DisplayOptions"] = new JObject
            {
                ["UseWindow"] = "always", ["InitialScreen"] = "Status", ["StartWithMenuOpen"] = false, ["SaveWindowsOnExit"] = true,
                ["Windows"] = new JArray(new JObject { ["ActiveScreen"] = "__Defaults__", ["Width"] = 320, ["Height"] = 240 }),
            },
            ["NewsTicker"] = new JObject
            {
                ["IsShowGalnetTicker"] = false, ["IsUseTextToSpeech"] = false,
                ["ScreenTickers"] = new JArray(new JObject { ["Name"] = "Local", ["Url"] = new Uri(Path.Combine(Root, "news.xml")).AbsoluteUri }),
            },
            ["Api"] = new JObject { ["IsEnabled"] = false },
            ["Mqtt"] = new JObject { ["IsEnabled"] = false },
            ["PhilipsHue"] = new JObject { ["IsEnabled"] = true }, // the light bridge option on, with no bridge to find here
        };
        File.WriteAllText(Path.Combine(Data, "options.json"), options.ToString());

        var version = new Version(1, 0);
        string[] args = ["--portable", Data];
        // The commander's memory allows no EDSM upload, so no key prompt waits for an answer.
        var memories = new MemoryManager(Data, new EliteG19sOptions(version, args));
        memories.SetCommanderName("Jameson", "F4242", "pc");
        memories.Memory.IsEDSMUploadAllowed = false;
        memories.Save();

        Environment.SetEnvironmentVariable("ELITEG19S_KEYBOARD_DIR", KeyboardFolder);
        program = new Thread(() =>
        {
            try
            {
                Sm = new ScreenManager(version, args, null, false);
                var loop = new ApplicationContext();
                using var marshal = new Control();
                _ = marshal.Handle;
                Sm.OnStop += (_, _) => { StopReported = true; marshal.BeginInvoke(new Action(loop.ExitThread)); };
                if (Sm.Run()) Application.Run(loop);
                Sm.Dispose();
            }
            catch (Exception ex)
            {
                Failure = ex;
            }
        }) { Name = "Program under test", IsBackground = true };
        program.SetApartmentState(ApartmentState.STA);
        program.Start();

        EliteG19sWindow window = null;
        bool open = Eventually(() => (window = OpenWindow()) != null && window.Invoke(() => window.IsHandleCreated && window.Visible), 90000);
        Window = window;
        if (!open || !Eventually(() => Display<CalbeliaColorDisplay>()?.ActiveScreen != null && Display<CalbeliaMonoDisplay>()?.ActiveScreen != null, 60000))
        {
            Dispose();
            throw new InvalidOperationException("the program did not open its window and keyboard displays: " + Failure);
        }
    }

    /// <summary>Quits the program; true once its thread ended.</summary>
    public bool Stop()
    {
        Sm?.Quit();
        return program.Join(60000);
    }

    public void Dispose()
    {
        Stop();
        Environment.SetEnvironmentVariable("ELITEG19S_KEYBOARD_DIR", null);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    public T Display<T>() where T : Display
    {
        T found = null;
        Sm?.WithDisplays<T>(d => found ??= d);
        return found;
    }

    public void AppendJournal(params JObject[] events)
    {
        foreach (var e in events)
        {
            var line = new JObject { ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") };
            line.Merge(e);
            File.AppendAllText(Journal, line.ToString(Newtonsoft.Json.Formatting.None) + "\r\n");
        }
    }

    /// <summary>Writes Status.json as the game does, in the main ship with the given flags, a second ahead.</summary>
    public void WriteStatus(EliteJournalReader.Events.StatusFlags flags) => File.WriteAllText(Path.Combine(JournalFolder, "Status.json"), new JObject
    {
        ["timestamp"] = DateTime.UtcNow.AddSeconds(1).ToString("yyyy-MM-ddTHH:mm:ssZ"), ["event"] = "Status",
        ["Flags"] = (long)(flags | EliteJournalReader.Events.StatusFlags.InMainShip), ["Flags2"] = 0, ["Balance"] = 1000,
    }.ToString(Newtonsoft.Json.Formatting.None));

    public static JObject Location(string station, long marketId) => new()
    {
        ["event"] = "Location", ["Docked"] = true, ["StationName"] = station, ["StationType"] = "Orbis", ["MarketID"] = marketId, ["StarSystem"] = "Sol",
        ["SystemAddress"] = 10477373803L, ["StarPos"] = new JArray(0.0, 0.0, 0.0), ["SystemAllegiance"] = "Federation", ["SystemEconomy"] = "$economy_Refinery;",
        ["SystemGovernment"] = "$government_Democracy;", ["SystemSecurity"] = "$SYSTEM_SECURITY_high;", ["Population"] = 22780919531L, ["Body"] = "Earth", ["BodyID"] = 3, ["BodyType"] = "Planet",
    };

    public static JObject Docked(string station, string system, long systemAddress, long marketId) => new()
    {
        ["event"] = "Docked", ["StationName"] = station, ["StationType"] = "Orbis", ["StarSystem"] = system, ["SystemAddress"] = systemAddress,
        ["MarketID"] = marketId, ["StationFaction"] = new JObject { ["Name"] = "Mother Gaia" }, ["StationGovernment"] = "$government_Democracy;",
        ["StationServices"] = new JArray("dock", "refuel", "repair"), ["StationEconomy"] = "$economy_Refinery;", ["DistFromStarLS"] = 500.0,
    };

    private static EliteG19sWindow OpenWindow()
    {
        try { return Application.OpenForms.Cast<Form>().OfType<EliteG19sWindow>().FirstOrDefault(); }
        catch (InvalidOperationException) { return null; }
    }

    public string Where() => $"system {Sm?.StatusManager?.CurrentSystem?.Name}, station {Sm?.StatusManager?.ClosestStation?.Name}";

    /// <summary>What the window paints (the renderer's last frame).</summary>
    public Bitmap Frame() => Window.Invoke(() =>
    {
        var bitmap = new Bitmap(Window.ClientSize.Width, Window.ClientSize.Height);
        Window.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
        return bitmap;
    });

    /// <summary>The last frame the keyboard stand-in received for an LCD ("color.png" or "mono.png").</summary>
    public Bitmap LcdFrame(string name)
    {
        try
        {
            using var file = new FileStream(Path.Combine(KeyboardFolder, name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var image = Image.FromStream(file);
            return new Bitmap(image);
        }
        catch (Exception e) when (e is IOException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Width of the orange text in a band of a frame (the Status screen's header: the station's name).</summary>
    public static int OrangeTextWidth(Bitmap frame, int top = 25, int bottom = 80)
    {
        int left = int.MaxValue, right = -1;
        for (int y = top; y < Math.Min(bottom, frame.Height); y++)
            for (int x = 0; x < frame.Width; x++)
            {
                Color c = frame.GetPixel(x, y);
                if (c.R > 160 && c.G > 60 && c.B < 90 && c.R > c.G) { left = Math.Min(left, x); right = Math.Max(right, x); }
            }
        return right < 0 ? 0 : right - left + 1;
    }

    public static bool Eventually(Func<bool> condition, int timeoutMs)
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
