using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EliteG19s.Core.Tests;

/// <summary>
/// The program as it starts (ScreenManager with its services) on a portable data folder: no window, the LAN API on a
/// free loopback port with an API key, the Web App page server on a free port, MQTT to a mosquitto broker started here,
/// a journal folder the tests write, the webhook listener on a free loopback port, played audio written into a folder,
/// and the online services (EDSM, Spansh, Inara and its commodity search, the companion API) pointed at a loopback
/// server that knows nothing (404).
/// </summary>
public sealed class ProgramFixture : IDisposable
{
    public const string ApiKey = "core-tests-key";
    private readonly TempFolder folder = new();
    private readonly Process mosquitto;
    private readonly LoopbackHttpServer services = new(c => c.Response.StatusCode = 404);
    private static readonly string[] ServiceVariables = { "ELITEG19S_EDSM_URL", "ELITEG19S_SPANSH_URL", "ELITEG19S_INARA_URL", "ELITEG19S_INARA_SITE_URL", "ELITEG19S_CAPI_URL", "ELITEG19S_CAPI_AUTH_URL" };

    public ProgramFixture()
    {
        JournalFolder = Path.Combine(folder.Path, "journal");
        Directory.CreateDirectory(JournalFolder);
        ApiPort = FreeTcpPort();
        WebhookPort = FreeTcpPort();
        WebAppPort = FreeTcpPort();
        AudioFolder = Path.Combine(folder.Path, "played");
        ScreenshotFolder = Directory.CreateDirectory(Path.Combine(folder.Path, "pictures")).FullName;
        Environment.SetEnvironmentVariable("ELITEG19S_AUDIO_DIR", AudioFolder);
        string servicesUrl = services.BaseUrl.TrimEnd('/');
        foreach (var name in ServiceVariables) Environment.SetEnvironmentVariable(name, servicesUrl);
        // The variables are read once per process: set the addresses too in case an earlier test read them already.
        global::EDDBInfo.EDSMInfoProvider.BaseAddress = global::EDDBInfo.SpanshInfoProvider.BaseAddress = servicesUrl;
        InaraUploader.ApiUrl = servicesUrl + "/";
        CommodityManager.SiteAddress = servicesUrl;
        global::CompanionService.CompanionServiceManager.BASE_URL = global::CompanionService.CompanionServiceManager.AUTH_URL = servicesUrl;
        MqttPort = FreeTcpPort();
        string mosquittoConf = Path.Combine(folder.Path, "mosquitto.conf");
        File.WriteAllText(mosquittoConf, $"listener {MqttPort} localhost\nallow_anonymous true\n");
        mosquitto = Process.Start(new ProcessStartInfo("mosquitto", $"-c \"{mosquittoConf}\"") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
        WaitForPort(MqttPort);

        JournalFile = Path.Combine(JournalFolder, $"Journal.{DateTime.UtcNow.AddMinutes(-5):yyyy-MM-ddTHHmmss}.01.log");
        AppendJournal(GameStart("Sol", 10477373803L));

        string data = Path.Combine(folder.Path, "data");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "options.json"), new JObject
        {
            ["Version"] = "1.0",
            ["Logging"] = new JObject { ["IsEnabled"] = false },
            ["JournalsFolder"] = JournalFolder,
            ["ScreenshotFolder"] = ScreenshotFolder,
            ["IsConvertScreenshots"] = true,
            ["DisplayOptions"] = new JObject { ["UseWindow"] = "never" },
            ["NewsTicker"] = new JObject { ["IsShowGalnetTicker"] = false, ["ScreenTickers"] = new JArray(), ["ArxTicker"] = "", ["IsUseTextToSpeech"] = false },
            ["Webhooks"] = new JObject { ["IsEnabled"] = true, ["Port"] = WebhookPort },
            ["Webserver"] = new JObject { ["IsEnabled"] = true, ["Port"] = WebAppPort },
            ["Api"] = new JObject { ["IsEnabled"] = true, ["Port"] = ApiPort, ["BindAddress"] = IPAddress.Loopback.ToString(), ["ApiKey"] = ApiKey },
            ["Mqtt"] = new JObject { ["IsEnabled"] = true, ["Broker"] = "localhost", ["Port"] = MqttPort, ["Username"] = "", ["TopicBase"] = "eliteg19s/journal" },
        }.ToString());
        // The commander has declined uploads (else the program asks for an EDSM key in a dialog when it goes live, and
        // market data goes to EDDN, whose address has no setting).
        var memories = new EliteG19s.Memories.MemoryManager(data, null);
        memories.SetCommanderName("Jameson", "F4242", "pc");
        memories.Memory.IsEDSMUploadAllowed = memories.Memory.IsInaraUploadAllowed = memories.Memory.IsJournalUploadAllowed = memories.Memory.IsMarketDataUploadAllowed = false;
        memories.Save();

        // Started as the desktop program starts it: on a UI thread that runs the message loop until the program stops.
        var ready = new TaskCompletionSource<ScreenManager>();
        uiThread = new Thread(() =>
        {
            try
            {
                var sm = new ScreenManager(new Version(1, 0), new[] { "--portable", data }, null, false);
                var loop = new ApplicationContext();
                using var marshal = new Control();
                _ = marshal.Handle;
                sm.OnStop += (_, _) => marshal.BeginInvoke(new Action(loop.ExitThread));
                ready.SetResult(sm);
                if (sm.Run()) Application.Run(loop);
            }
            catch (Exception ex)
            {
                ready.TrySetException(ex);
            }
        }) { IsBackground = true, Name = "Program UI" };
        uiThread.SetApartmentState(ApartmentState.STA);
        uiThread.Start();
        Sm = ready.Task.GetAwaiter().GetResult();
    }

    private readonly Thread uiThread;

    /// <summary>Whether the program's message loop still runs (its UI thread ends with the loop).</summary>
    public bool LoopRunning => uiThread.IsAlive;

    public ScreenManager Sm { get; }
    public string JournalFolder { get; }
    public string JournalFile { get; }

    /// <summary>Appends events to the journal as the game does, one line each, stamped now.</summary>
    public void AppendJournal(params JObject[] events)
    {
        var lines = events.Select(e =>
        {
            var line = new JObject { ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") };
            line.Merge(e);
            return line.ToString(Newtonsoft.Json.Formatting.None) + "\r\n";
        });
        File.AppendAllText(JournalFile, string.Concat(lines));
    }

    /// <summary>The lines the game writes together as it begins a journal: Fileheader, Commander, LoadGame, Location.</summary>
    public static JObject[] GameStart(string system, long systemAddress) =>
    [
        new JObject { ["event"] = "Fileheader", ["part"] = 1, ["language"] = "English/UK", ["Odyssey"] = true, ["gameversion"] = "4.0.0.1904", ["build"] = "r1" },
        new JObject { ["event"] = "Commander", ["FID"] = "F4242", ["Name"] = "Jameson" },
        new JObject { ["event"] = "LoadGame", ["FID"] = "F4242", ["Commander"] = "Jameson", ["Horizons"] = true, ["Odyssey"] = true, ["Ship"] = "SideWinder", ["ShipID"] = 1,
            ["ShipName"] = "Dart", ["ShipIdent"] = "DA-01", ["FuelLevel"] = 2.0, ["FuelCapacity"] = 2.0, ["GameMode"] = "Solo", ["Credits"] = 1000, ["Loan"] = 0 },
        new JObject { ["event"] = "Location", ["Docked"] = false, ["StarSystem"] = system, ["SystemAddress"] = systemAddress, ["StarPos"] = new JArray(0.0, 0.0, 0.0) },
    ];
    /// <summary>Writes Status.json as the game does on a planet's surface, in the main ship at the given position.</summary>
    public void WriteSurfaceStatus(DateTime timestamp, double latitude, double longitude)
    {
        var status = new JObject
        {
            ["timestamp"] = timestamp.ToString("yyyy-MM-ddTHH:mm:ssZ"), ["event"] = "Status",
            ["Flags"] = (long)(EliteJournalReader.Events.StatusFlags.HasLatLong | EliteJournalReader.Events.StatusFlags.InMainShip), ["Flags2"] = 0,
            ["Latitude"] = latitude, ["Longitude"] = longitude, ["Altitude"] = 0, ["Heading"] = 90, ["BodyName"] = "Sol Test 1", ["Balance"] = 1000
        };
        File.WriteAllText(Path.Combine(JournalFolder, "Status.json"), status.ToString(Newtonsoft.Json.Formatting.None));
    }

    public int ApiPort { get; }
    public int MqttPort { get; }
    public int WebhookPort { get; }
    public int WebAppPort { get; }
    /// <summary>Where the audio output stand-in writes what the program plays, one WAV file per playback.</summary>
    public string AudioFolder { get; }
    /// <summary>The game's pictures folder, whose screenshots the program converts.</summary>
    public string ScreenshotFolder { get; }

    public static int FreeTcpPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static void WaitForPort(int port)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < until)
        {
            try { using var c = new TcpClient("localhost", port); return; }
            catch (SocketException) { Thread.Sleep(50); }
        }
    }

    /// <summary>Polls until the condition holds (the program works on its own threads).</summary>
    public static bool Eventually(Func<bool> condition, int timeoutMs = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < until)
        {
            if (condition()) return true;
            Thread.Sleep(50);
        }
        return condition();
    }

    public void Dispose()
    {
        try { Sm.Quit(); uiThread.Join(15000); } catch (Exception) { }
        try { Sm.Dispose(); } catch (Exception) { }
        try { if (!mosquitto.HasExited) mosquitto.Kill(); mosquitto.WaitForExit(5000); } catch (Exception) { }
        services.Dispose();
        foreach (var name in ServiceVariables.Append("ELITEG19S_AUDIO_DIR")) Environment.SetEnvironmentVariable(name, null);
        folder.Dispose();
    }
}

[CollectionDefinition(Name)]
public class ProgramCollection : ICollectionFixture<ProgramFixture>
{
    public const string Name = "Running program";
}
