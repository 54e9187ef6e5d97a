/*
 * Connects the game's live state to a Logitech Arx web applet served through CalbeliaManager.
 * Initialize subscribes to radio, space traffic and position events, uploads the embedded applet
 * files, recolouring CSS and PNG assets on the way, and starts a background thread. Each Update
 * method builds an anonymous object, and UpdateArxData serializes it into a jQuery call that is
 * appended to a shared batch under batchLock. The background thread later flushes that batch into
 * the "arx-script" tag. Taps from the applet arrive in OnTap, which runs playback or refresh
 * actions and then signals the thread to send.
 */
using EDDBInfo.Models.Edsm;
using EliteG19s.GPS;
using EliteG19s.Memories;
using EliteG19s.Orreries;
using EliteG19s.Radio;
using EliteG19s.Screens;
using EliteG19s.Spotify;
using EliteG19s.Utilities;
using Calbelia;
using Newtonsoft.Json;
using RssReader;
using SpaceTrafficControl;
using SharpDX;
using SharpDX.Direct2D1;
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace EliteG19s
{
    public class ArxManager : IArxManager, IDisposable
    {
        private ScreenManager ScreenManager { get; }
        /// <summary>
        /// Read through ScreenManager on every access, so it always matches the screen manager's
        /// current instance.
        /// </summary>
        private CalbeliaManager CalbeliaManager => ScreenManager.CalbeliaManager;

        /// <summary>
        /// Cleared by Stop, which ends the ArxUpdater loop within one wait or sleep interval.
        /// </summary>
        private bool isRunning = true;
        /// <summary>
        /// True between OnAppFocus and OnAppBlur. UpdateArxData drops every command while it is
        /// false, and the updater sleeps 2.5 s instead of 0.25 s between flushes.
        /// </summary>
        private bool isActive = false;
        /// <summary>
        /// Set during Initialize only when an "index.html" resource was found, so ArxSetIndex is
        /// called only for content that exists.
        /// </summary>
        private bool isIndexLoaded;
        /// <summary>
        /// Set by the applet's "alive" tap. Until then OnAppFocus does not wake the updater thread.
        /// </summary>
        private bool isAlive;

        private ArxDisplayMode displayMode = ArxDisplayMode.PRIMARY;
        private StarSystem currentSystem;
        private Station currentStation;
        private OrrerySystem currentOrrerySystem;
        private string lastTappedId;
        private DateTime lastTappedDateTime = DateTime.MinValue;
        /// <summary>
        /// Count of attached Arx devices, never below zero. Most Update methods return early while
        /// it is zero, but they still cache the latest system, station or orrery first.
        /// </summary>
        private int activeDevices = 0;
        private Actor ActiveTalker { get; set; }
        /// <summary>
        /// Fallback label shown when the traffic system has no control actor.
        /// </summary>
        private string trafficControlName = "Space Traffic";
        private string activeSpeech;
        private string animationLevel;

        /// <summary>
        /// Guards batchCommand, batchCommandCount and lastScript, which are shared between the
        /// updater thread and the threads that call UpdateArxData.
        /// </summary>
        private readonly object batchLock = new object();
        private readonly StringBuilder batchCommand = new StringBuilder();
        /// <summary>
        /// Auto-reset, so a successful WaitOne in ArxUpdater consumes the signal. Only the
        /// empty-batch branch, OnTap and OnAppFocus set it again.
        /// </summary>
        private readonly AutoResetEvent readyToSendEvent = new AutoResetEvent(false);
        private readonly EDDBInfo.EDSMInfoProvider edsmInfoProvider;
        private readonly System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
        private readonly ArxOrreryGraphicsProvider orreryGraphicsProvider = new ArxOrreryGraphicsProvider();
        private int batchCommandCount;
        /// <summary>
        /// The last script written to "arx-script", kept so an identical batch can be forced to run
        /// again.
        /// </summary>
        private string lastScript;

        public ArxManager(ScreenManager screenManager, EDDBInfo.EDSMInfoProvider edsmInfoProvider, GPSManager gpsManager)
        {
            // ScreenManager is required because nearly every member reaches managers through it.
            // The EDSM provider and the GPS manager may be null.
            ScreenManager = screenManager ?? throw new ArgumentNullException(nameof(screenManager));
            this.edsmInfoProvider = edsmInfoProvider;
            // A missing option falls back to "full". The value is lower-cased so the applet sees
            // one spelling.
            animationLevel = screenManager.Options.ArxAnimationLevel?.ToLowerInvariant() ?? "full";

            if (gpsManager != null)
            {
                // Without a GPS manager, no "gps" updates are ever produced.
                gpsManager.UpdateReceived += GpsManager_UpdateReceived;
            }
        }

        public void Initialize()
        {
            // Subscribe to every event we can
            ScreenManager.RadioManager.OnStationPlaying += (s, e) => UpdateRadioPresets();
            ScreenManager.SpaceTrafficManager.OnSpeechStart += (s, e) =>
            {
                // The speaker and text are cached so that UpdateTraffic, and any later refresh,
                // can show who is talking until OnSpeechEnd clears them.
                ActiveTalker = e.Actor;
                activeSpeech = e.Text;
                UpdateTraffic();
            };
            ScreenManager.SpaceTrafficManager.OnSpeechEnd += (s, e) =>
            {
                ActiveTalker = null;
                activeSpeech = null;
                UpdateTraffic();
            };
            ScreenManager.SpaceTrafficManager.OnSystemUpdated += (s, e) =>
            {
                ActiveTalker = null;
                // A system change also clears the active talker, because speech from the previous
                // system no longer applies.
                trafficControlName = e.TrafficControlActor == null ? "Space Traffic" : e.TrafficControlActor.Name;
                UpdateTraffic();
            };
            ScreenManager.SpaceTrafficManager.OnSettingsUpdated += (s, e) =>
            {
                UpdateTraffic();
            };
            ScreenManager.StatusManager.OnPositionUpdated += (s, e) =>
            {
                // A system jump or a newly reported body refreshes both the status view and the
                // orrery. Landing and take-off only affect the tools view, and docking state
                // switches between the station and system views.
                if (e.IsSystemChange || e.IsNewBody)
                {
                    UpdateSystem(e.StarSystem);
                    UpdateOrreryData(e.OrrerySystem);
                }

                if (e.IsJustLanded || e.IsJustTakenOff || e.IsMovedOnSurface)
                {
                    UpdateBodyLocation();
                }

                if (e.IsJustDocked)
                {
                    UpdateStation(e.Station);
                }
                else if (e.IsJustUndocked)
                {
                    // Undocking passes null, which makes UpdateStation fall back to the cached
                    // system view.
                    UpdateStation(null);
                }
            };

            // load ARX content files from the embedded resources
            isIndexLoaded = false;
            // Only resources whose names carry the "EliteG19s.ArxApp." prefix are applet files.
            // The prefix is stripped to form the applet file name, so
            // "EliteG19s.ArxApp.index.html" is uploaded as "index.html".
            foreach (string f in typeof(ArxManager).Assembly.GetManifestResourceNames())
            {
                if (f.StartsWith("EliteG19s.ArxApp.", StringComparison.Ordinal))
                {
                    using (Stream input = typeof(ArxManager).Assembly.GetManifestResourceStream(f))
                    {
                        string filename = f.Substring("EliteG19s.ArxApp.".Length);
                        isIndexLoaded = isIndexLoaded || filename == "index.html";
                        byte[] bytes;
                        // CSS and PNG files are recoloured through the DX manager's colour
                        // transform before upload. All other files are copied byte for byte.
                        if (f.EndsWith(".css", StringComparison.OrdinalIgnoreCase))
                        {
                            bytes = TransformCssColors(input);
                        }
                        else if (f.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                        {
                            bytes = TransformPngBitmap(input);
                        }
                        else
                        {
                            bytes = new byte[input.Length];
                            input.Read(bytes, 0, bytes.Length);
                        }

                        CalbeliaManager.ArxAddContent(bytes, filename);
                    }
                }
            }

            // A null option counts as 0, and a negative value is made positive, so -80 and 80 both
            // produce the same square layout. 0 leaves the default full-width layout.
            int ratio = Math.Abs(ScreenManager.Options.ArxWidthHeightRatio ?? 0);
            if (ratio > 0)
            {
                MakeItSquare(ratio);
            }

            // The index is set after all content is added, so the page it names is already
            // uploaded.
            if (isIndexLoaded)
            {
                CalbeliaManager.ArxSetIndex("index.html");
            }

            // A background thread, so it does not keep the process alive after the main threads
            // exit.
            new Thread(ArxUpdater)
            {
                IsBackground = true,
                Name = "Arx Updater"
            }.Start();
        }

        /// <summary>
        /// Only signals the updater thread. Disposing the wait handle is left to Dispose.
        /// </summary>
        public void Stop()
        {
            isRunning = false;
        }

        public string AnimationLevel
        {
            get => animationLevel;
            set
            {
                animationLevel = value;
                // Pushed straight to the applet's "main" controller without waiting, so a new
                // level takes effect without a tap.
                UpdateMainInfo().FireAndForget();
            }
        }

        #region Client Resource Management

        /// <summary>
        /// Send loop. It waits in 250 ms slices, checking isRunning each time, until
        /// readyToSendEvent is set, then flushes the whole batch as one script. When the batch is
        /// empty it re-arms the event, so the loop keeps polling once per sleep interval. After a
        /// real flush the event stays clear until the next OnTap or OnAppFocus signal.
        /// </summary>
        private void ArxUpdater()
        {
            while (isRunning)
            {
                // wait until there is something to do
                while (isRunning && !readyToSendEvent.WaitOne(250))
                {
                    // wait until we are kicked in the pants
                }

                if (!isRunning) { return; }

                lock (batchLock)
                {
                    // if there's nothing to do... go back to sleep
                    if (batchCommandCount == 0)
                    {
                        readyToSendEvent.Set();
                    }
                    else
                    {
                        // The batch is copied and cleared inside the lock, so commands appended
                        // during the upload go into the next batch rather than being lost or sent
                        // twice.
                        string script = batchCommand.ToString();
                        batchCommand.Clear();
                        batchCommandCount = 0;

                        // make sure a repeated script is run again
                        if (script.Equals(lastScript, StringComparison.Ordinal))
                        {
                            // Blanking the tag first makes the content change even when the new
                            // script text is identical to the last one.
                            CalbeliaManager.ArxUpdateTagContent("arx-script", "");
                        }
                        lastScript = script;

                        CalbeliaManager.ArxUpdateTagContent("arx-script", script);
                    }
                }

                // Throttles flushes to at most four per second while the applet has focus, and one
                // per 2.5 s while it is blurred.
                Thread.Sleep(isActive ? 250 : 2500);
            }
        }

        private byte[] TransformCssColors(Stream stream)
        {
            // Matches only six-digit lower-case hex colours, because the regex is case-sensitive.
            // "#ff8800" is recoloured, while "#FF8800" and three-digit forms such as "#f80" are
            // left unchanged.
            const string rxHexColor = "#(?<color>[0-9a-f]{6})";
            using var input = new StreamReader(stream);
            string output = Regex.Replace(input.ReadToEnd(), rxHexColor,
                m => TransformCssColor(m.Value));

            return Encoding.UTF8.GetBytes(output);
        }

        /// <summary>
        /// Converts "#rrggbb" to RGB and lets DXManager.TransformColor adjust it, reading the
        /// results back from the same array. Each channel is clamped to 0–255, so a transformed red
        /// of 300 becomes 255 and -12 becomes 0. The result is re-encoded opaque as an HTML colour.
        /// </summary>
        private string TransformCssColor(string origColor)
        {
            System.Drawing.Color color = ColorTranslator.FromHtml(origColor);
            int[] rgb = new int[] { color.R, color.G, color.B };
            ScreenManager.DXManager.TransformColor(rgb);
            int red = Math.Max(0, Math.Min(255, rgb[0]));
            int green = Math.Max(0, Math.Min(255, rgb[1]));
            int blue = Math.Max(0, Math.Min(255, rgb[2]));
            color = System.Drawing.Color.FromArgb(255, red, green, blue);
            return ColorTranslator.ToHtml(color);
        }

        /// <summary>
        /// The transformed stream replaces the parameter and is disposed here. It is copied in 16
        /// KB chunks into memory, so PNGs of any size are fully read.
        /// </summary>
        private byte[] TransformPngBitmap(Stream stream)
        {
            byte[] bytes = new byte[16384];

            using (stream = ScreenManager.DXManager.TransformBitmapColors(stream))
            using (var output = new MemoryStream())
            {
                int len;
                while ((len = stream.Read(bytes, 0, bytes.Length)) > 0)
                {
                    output.Write(bytes, 0, len);
                }

                return output.ToArray();
            }
        }

        #endregion

        #region IArxManager implementation

        /// <summary>
        /// NONE is ignored. The count is raised before the refreshes because every refresh below
        /// returns early while activeDevices is zero. Cached values are then re-sent, so the new
        /// device starts with the current system, station, orrery, radio and traffic state.
        /// </summary>
        public void DeviceArrived(ArxDeviceType deviceType)
        {
            if (deviceType == ArxDeviceType.NONE) { return; }

            Trace.TraceInformation($"Arx device arrived of type {deviceType}");

            activeDevices++;

            // send initial data set
            UpdateSystem(currentSystem);
            UpdateRadioPresets();
            UpdateTraffic();
            UpdateOrreryData(currentOrrerySystem);
            UpdateBodyLocation();
            UpdateStation(currentStation);
        }

        public void DeviceRemoved()
        {
            // Clamped so an extra removal cannot drive the count negative and block later updates.
            activeDevices = Math.Max(activeDevices - 1, 0);
        }

        public void OnAppBlur()
        {
            isActive = false;
            // Reset cancels any pending signal, so the updater stays idle until focus or a tap.
            readyToSendEvent.Reset();
        }

        public void OnAppFocus(ArxDisplayMode displayMode)
        {
            this.displayMode = displayMode;
            isActive = true;

            // Before the applet has reported "alive" there is nothing to receive scripts, so focus
            // alone does not wake the updater.
            if (isAlive)
            {
                readyToSendEvent.Set();
            }
        }

        public void OnTap(string tapId)
        {
            if (tapId == null) { return; }

            // Repeats of the same id within 250 ms are dropped, but a different id always goes
            // through. Ignored repeats do not refresh the timestamp: taps at 0, 100 and 300 ms run
            // the first and the last.
            if (tapId == lastTappedId)
            {
                // block double taps
                if ((DateTime.UtcNow - lastTappedDateTime).TotalMilliseconds < 250) { return; }
            }

            lastTappedId = tapId;
            lastTappedDateTime = DateTime.UtcNow;

            try
            {

                switch (tapId)
                {
                    // The applet's first contact. It marks the page as ready and pushes every
                    // view: the station view when docked, otherwise the system view, plus Spotify
                    // lists only when logged in.
                    case "alive":
                        isAlive = true;
                        UpdateMainInfo().FireAndForget();
                        if (currentStation != null)
                        {
                            UpdateStation(currentStation);
                        }
                        else if (currentSystem != null)
                        {
                            UpdateSystem(currentSystem);
                        }
                        UpdateRadioPresets();
                        if (ScreenManager.SpotifyManager.IsLoggedIn)
                        {
                            UpdateSpotifyLists(null).FireAndForget();
                        }
                        UpdateTraffic();
                        UpdateCommanderInfo();
                        UpdateToolsData();
                        break;
                    case "status|active":
                        // The station view takes priority because it already includes the
                        // station's market. The system view is the fallback outside stations.
                        if (currentStation != null)
                        {
                            UpdateStation(currentStation);
                        }
                        else if (currentSystem != null)
                        {
                            UpdateSystem(currentSystem);
                        }
                        break;
                    case "news|active":
                        UpdateNews();
                        break;
                    case "radio|active":
                        UpdateRadioPresets();
                        break;
                    case "radio|off":
                        ScreenManager.RadioManager.StopPlayback();
                        break;
                    case "spotify|active":
                        UpdateSpotifyLists(null).FireAndForget();
                        break;
                    case "spotify|off":
                        ScreenManager.SpotifyManager.StopPlayback().FireAndForget();
                        break;
                    case "music|active":
                        UpdateMusicFolders(null);
                        break;
                    case "music|on":
                        ScreenManager.MusicPlayer.PlayIfAnySelected();
                        break;
                    case "music|off":
                        ScreenManager.MusicPlayer.Stop().FireAndForget();
                        break;
                    case "traffic|active":
                        UpdateTraffic();
                        break;
                    case "traffic|toggle":
                        ToggleTraffic();
                        break;
                    case "traffic|toggleSupercruise":
                        ToggleTrafficSupercruise();
                        break;
                    case "orrery|active":
                        // The orrery is rebuilt from the status manager's current system instead
                        // of using currentOrrerySystem.
                        UpdateOrreryData(ScreenManager.StatusManager.GetOrrerySystem(ScreenManager.StatusManager.CurrentSystem, true));
                        break;
                    case "volume|up":
                        ScreenManager.VolumeUp();
                        UpdateMainInfo().FireAndForget();
                        break;
                    case "volume|down":
                        ScreenManager.VolumeDown();
                        UpdateMainInfo().FireAndForget();
                        break;
                    case "info|active":
                        UpdateCommanderInfo();
                        break;
                    case "tools|active":
                        UpdateToolsData();
                        break;
                    case "play|previous":
                        ScreenManager.AudioProvider.Previous();
                        break;
                    case "play|next":
                        ScreenManager.AudioProvider.Next();
                        break;
                    case "play|pause":
                        ScreenManager.AudioProvider.Pause();
                        break;
                    case "play|skipBack":
                        ScreenManager.AudioProvider.SkipBack();
                        break;
                    case "play|skipForward":
                        ScreenManager.AudioProvider.SkipForward();
                        break;
                    default:
                        // Preset taps carry their argument after a '|', such as "radio-preset|Some
                        // Station". An id without a '|' throws on the index, and the catch below
                        // logs it.
                        if (tapId.StartsWith("radio-preset", StringComparison.OrdinalIgnoreCase))
                        {
                            string station = tapId.Split('|')[1];
                            ScreenManager.RadioManager.Play(station);
                            UpdateRadioPresets();
                        }
                        else if (tapId.StartsWith("spotify-preset", StringComparison.OrdinalIgnoreCase))
                        {
                            string playlist = tapId.Split('|')[1];
                            // Runs off the tap thread, so playback starts and the list refresh
                            // follows it. Exceptions inside the task are not caught by the
                            // surrounding try.
                            _ = Task.Run(async () =>
                            {
                                await ScreenManager.SpotifyManager.Play(playlist);
                                await UpdateSpotifyLists(playlist);
                            });
                        }
                        else if (tapId.StartsWith("music-preset", StringComparison.OrdinalIgnoreCase))
                        {
                            // Format is "music-preset|folder|flag". "All" and "None" select
                            // everything or nothing. Any other folder changes only when the flag
                            // equals its current selection and is then flipped. If they differ,
                            // the method returns before the final Set, so nothing is flushed for
                            // that tap.
                            string[] elements = tapId.Split('|');
                            string playlist = elements[1];
                            bool activate = (elements[2] == "true");
                            if (playlist.Equals("All", StringComparison.OrdinalIgnoreCase))
                            {
                                ScreenManager.MusicPlayer.SelectAll();
                            }
                            else if (playlist.Equals("None", StringComparison.OrdinalIgnoreCase))
                            {
                                ScreenManager.MusicPlayer.SelectNone();
                            }
                            else
                            {
                                // The applet's "Root folder" label maps to the music player's "."
                                // folder name.
                                if (playlist.Equals("Root folder", StringComparison.OrdinalIgnoreCase)) { playlist = "."; }
                                bool isSelected = ScreenManager.MusicPlayer.IsSelected(playlist);
                                if (activate != isSelected) { return; }

                                ScreenManager.MusicPlayer.SelectFolder(playlist, !isSelected);
                            }

                            UpdateMusicFolders(playlist);
                            ScreenManager.MusicPlayer.PlayIfAnySelected();
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error in ArxManager.OnTap: " + ex.Message);
            }

            // Every handled or failed tap wakes the updater, so the commands queued by the
            // handlers above are sent promptly.
            readyToSendEvent.Set();
        }

        /// <summary>
        /// Turns one view update into a script that finds the Angular scope of element #tagId
        /// through jQuery and calls scope[controllerName].update(data). The script is appended to
        /// the batch and is not sent here. While the applet is blurred or Arx is unavailable, the
        /// update is discarded rather than queued.
        /// </summary>
        public void UpdateArxData(string tagId, string controllerName, object data)
        {
            if (!isActive || !CalbeliaManager.IsArxAvailable) { return; }

            // Serialization enumerates any lazy LINQ sequences inside data at this point, so their
            // sources must still be valid when this call runs.
            var json = JsonConvert.SerializeObject(data);

            // Encode double-quote which messes up our eval script
            json = json.Replace("\\\"", "\\\\\"")
                       .Replace("\"", "\\\"");

            // Doubled braces are literal braces for string.Format. {0} is the element id, {1} the
            // controller name and {2} the escaped JSON.
            const string script = "(function($) {{ " +
                "if (!$) {{ console.warn('jQuery is undefined.'); return; }} " +
                "var scope = $('#{0}').scope(); " +
                "if (!scope) {{ console.warn('scope is undefined.'); return; }} " +
                "if (scope['{1}'] && scope['{1}'].update) {{ scope['{1}'].update.call(scope['{1}'], {2}); }} " +
            "}})(window.jQuery);";

            // The JSON {"a":"x\"y"} becomes {\"a\":\"x\\\"y\"}. The first Replace turns the
            // existing \" into \\", and the second escapes every quote, including those.
            string cmd = string.Format(script, tagId, controllerName, json);
            // Callers run on event, tap and Task.Run threads, so appends are serialized with the
            // updater's flush.
            lock (batchLock)
            {
                batchCommand.Append(cmd);
                batchCommandCount++;
            }
        }

        /// <summary>
        /// Body location is shown only on the tools view, so this is a tools refresh.
        /// </summary>
        public void UpdateBodyLocation()
        {
            UpdateToolsData();
        }

        public void UpdateSystem(StarSystem system)
        {
            // Cached before the checks, so a later DeviceArrived or "alive" tap can still show
            // this system.
            currentSystem = system;
            if (system == null || activeDevices <= 0) { return; }

            var regionText = new List<string>();

            if (!string.IsNullOrEmpty(system.Allegiance)) { regionText.Add("Allegiance: " + system.Allegiance); }
            if (system.Population.HasValue) { regionText.Add(string.Format(ci, "Population: {0:#,0}", system.Population.Value)); }
            if (system.Economy != null) { regionText.Add("Primary Economy: " + system.Economy); }
            if (system.Government != null) { regionText.Add("Government: " + system.Government); }

            // For each commodity name in demand anywhere in the system, keeps the entry from the
            // station paying the highest sell price. On ties, the first such entry wins.
            var imports = system.Stations
                .SelectMany(station => station.ImportCommodities, (station, commodity) => new { station, commodity })
                .Where(a => a.commodity.Demand > 0)
                .GroupBy(a => a.commodity.Name, a => a.commodity)
                .Select(g => new { g, maxSell = g.First(cs => cs.SellPrice == g.Max(c => c.SellPrice)) })
                .Select(a => a.maxSell); // returns the commodity with the max selling price 

            // Mirror of the import query: for each commodity in stock, keeps the entry with the
            // lowest buy price in the system.
            var exports = system.Stations
                .SelectMany(station => station.ExportCommodities, (station, commodity) => new { station, commodity })
                .Where(a => a.commodity.Stock > 0)
                .GroupBy(a => a.commodity.Name, a => a.commodity)
                .Select(g => new { g, minBuy = g.First(cs => cs.BuyPrice == g.Min(c => c.BuyPrice)) })
                .Select(a => a.minBuy);

            // Indexed by Math.Sign(diff) + 1: below average gives 0 ("down"), equal gives 1
            // ("right"), above gives 2 ("up").
            var trends = new[] { "down", "right", "up" };

            var data = new
            {
                tag = "status",
                name = system.Name,
                allegiance = system.Allegiance,
                region = regionText,
                stations = system.Stations.OrderBy(s => s.DistanceToArrival ?? long.MaxValue)
                    .Select(s => new
                    {
                        name = s.Name,
                        type = FindStationType(s),
                        distance = s.DistanceToArrival.HasValue ? s.DistanceToArrival.Value.ToString("#,0", ci) : null
                    }),
                bodies = system.Bodies.OrderBy(s => s.DistanceToArrival ?? long.MaxValue)
                    .Select(s => new
                    {
                        name = s.Name,
                        distance = s.DistanceToArrival?.ToString("#,0", ci),
                        type = s.Type,
                        currentSubType = s.IsStar ? s.SubType : null,
                        subType = s.IsStar ? null : s.SubType,
                        landable = s.IsLandable,
                        scoopable = s.IsScoopable,
                        materials = s.Materials?.OrderByDescending(m => m.Value).Select(m => new { name = m.Key, percent = m.Value.ToString("N2", ci) })
                    }),
                buying = (from c in imports
                          let price = c.SellPrice
                          let avgPrice = ScreenManager.MemoryManager.Memory?.GetAveragePrice(c.Name) ?? c.SellPrice
                          let perc = avgPrice == 0 ? 1 : price / avgPrice
                          let diff = price - avgPrice
                          let trend = Math.Sign(diff) + 1
                          where c.Demand > 0
                          orderby perc descending
                          select new { commodity = c.Name, trend = trends[trend], price = price.ToString("#,0", ci), avg = avgPrice.ToString("#,0", ci), diff = diff.ToString("#,0", ci), perc = ((perc - 1) * 100).ToString("+#.;-#.;0", ci) }),
                selling = (from c in exports
                           let price = c.BuyPrice
                           let avgPrice = ScreenManager.MemoryManager.Memory?.GetAveragePrice(c.Name) ?? c.BuyPrice
                           let perc = avgPrice == 0 ? 1 : price / avgPrice
                           let diff = price - avgPrice
                           let trend = Math.Sign(diff) + 1
                           where c.Stock > 0
                           orderby perc
                           select new { commodity = c.Name, trend = trends[trend], price = price.ToString("#,0", ci), avg = avgPrice.ToString("#,0", ci), diff = diff.ToString("#,0", ci), perc = ((perc - 1) * 100).ToString("+#.;-#.;0", ci) })
            };

            UpdateArxData("view", "status", data);
        }

        public void UpdateStation(Station station)
        {
            // Null means undocked. The station is forgotten and the cached system view is shown
            // again, even if currentSystem is itself null.
            if (station == null)
            {
                currentStation = null;
                UpdateSystem(currentSystem);
                return;
            }

            currentStation = station;
            // The station's own system becomes the cached system, so undocking later shows the
            // right system.
            currentSystem = station.System;
            if (activeDevices <= 0) { return; }

            var regionText = new List<string>();

            if (!string.IsNullOrEmpty(station.Allegiance)) { regionText.Add("Allegiance: " + station.Allegiance); }
            if (station.Economy != null) { regionText.Add("Economy: " + station.Economy); }
            if (station.Government != null) { regionText.Add("Government: " + station.Government); }
            if (station.ControllingFaction != null) { regionText.Add("Owned by: " + station.ControllingFaction.Name); }

            // Unlike the system view, there is no grouping here, because a single station lists
            // each commodity once.
            var imports = station.ImportCommodities.Where(commodity => commodity.Demand > 0);
            var exports = station.ExportCommodities.Where(commodity => commodity.Stock > 0);

            var trends = new[] { "down", "right", "up" };

            var data = new
            {
                tag = "status",
                name = station.Name,
                allegiance = station.Allegiance,
                region = regionText,
                buying = (from c in imports
                          let price = c.SellPrice
                          let avgPrice = ScreenManager.MemoryManager.Memory?.GetAveragePrice(c.Name) ?? c.SellPrice
                          let perc = avgPrice == 0 ? 1 : price / avgPrice
                          let diff = price - avgPrice
                          let trend = Math.Sign(diff) + 1
                          where c.Demand > 0
                          orderby perc descending
                          select new { commodity = c.Name, trend = trends[trend], price = price.ToString("#,0", ci), avg = avgPrice.ToString("#,0", ci), diff = diff.ToString("#,0", ci), perc = ((perc - 1) * 100).ToString("+#.;-#.;0", ci) }),
                selling = (from c in exports
                           let price = c.BuyPrice
                           let avgPrice = ScreenManager.MemoryManager.Memory?.GetAveragePrice(c.Name) ?? c.BuyPrice
                           let perc = avgPrice == 0 ? 1 : price / avgPrice
                           let diff = price - avgPrice
                           let trend = Math.Sign(diff) + 1
                           where c.Stock > 0
                           orderby perc
                           select new { commodity = c.Name, trend = trends[trend], price = price.ToString("#,0", ci), avg = avgPrice.ToString("#,0", ci), diff = diff.ToString("#,0", ci), perc = ((perc - 1) * 100).ToString("+#.;-#.;0", ci) })
            };

            UpdateArxData("view", "status", data);
        }

        internal void UpdateOrreryData(OrrerySystem orrerySystem)
        {
            // A null system is replaced by EMPTY, so the builder and the cache always hold a
            // non-null value.
            orrerySystem ??= OrrerySystem.EMPTY;
            currentOrrerySystem = orrerySystem;

            if (activeDevices <= 0) { return; }

            // The draw tree holds resources and must be disposed. The data below contains lazy
            // Select sequences over it that are enumerated only during serialization inside
            // UpdateArxData, so the Dispose has to come after that call.
            var b = OrreryDrawTreeBuilder.Build(orrerySystem, orreryGraphicsProvider);
            var data = new
            {
                systemName = orrerySystem.StarSystem?.Name,
                body = TransformOrreryBody(b),
            };
            UpdateArxData("view", "orrery", data);

            // clean up system body resources
            b.Dispose();
        }

        /// <summary>
        /// Recursively converts a draw-tree node and its children into plain objects of numbers,
        /// vectors and matrices the applet can render. The colour is written as "#RRGGBB" from the
        /// body's base colour.
        /// </summary>
        private object TransformOrreryBody(OrreryDrawBody body)
        {
            var c = body.Body.CelestialBody.DetermineBaseColor();

            var b = new
            {
                name = body.Body.Name,
                children = body.Children.Select(child => TransformOrreryBody(child)),
                mesh = new
                {
                    position = TransformVector(body.Mesh.Position),
                    rotation = TransformMatrix(body.Mesh.Rotation),
                    vertices = body.Mesh.Vertices.Select(v => TransformVector(v)),
                },
                radius = body.Radius,
                color = $"#{c.R:X2}{c.G:X2}{c.B:X2}",
                owner = TransformVector(body.DistanceVector),
                initialAngle = body.InitialAngle,
                orbitPeriod = (body.OrbitTicks / Stopwatch.Frequency * 1000),
                orbitInclination = body.CelestialBody.OrbitalInclination,
                orbitEccentricity = body.CelestialBody.OrbitalEccentricity,
                orbitArgOfPeriapsis = body.CelestialBody.ArgOfPeriapsis,
                focalPoint = TransformVector(body.FocalPoint),
                rotationMatrix = TransformMatrix(body.RotationMatrix),
                type = body.Body.CelestialBody.Type,
                subType = body.Body.CelestialBody.SubType,
                isStar = body.Body.CelestialBody.IsStar,
                isScoopable = body.Body.CelestialBody.IsScoopable,
                hasMaterials = body.Body.CelestialBody.HasMaterials,
                isLandable = body.Body.CelestialBody.IsLandable,
                distanceToArrival = body.Body.CelestialBody.IsSelfDiscovered ? body.Body.CelestialBody.GivenDistance ?? body.Body.TotalDistanceToArrival : body.Body.TotalDistanceToArrival,

                drawObjects = body.RingDrawObjects.Select(oro => new
                {
                    mesh = new
                    {
                        position = TransformVector(oro.Mesh.Position),
                        rotation = TransformMatrix(oro.Mesh.Rotation),
                        vertices = oro.Mesh.Vertices.Select(v => TransformVector(v)),
                    },
                    color = TransformVector(oro.Color),
                    opacity = oro.Opacity,
                    quadrant = oro.Quadrant
                }),
                orbits = body.OrbitDrawObjects.Select(ooo => new
                {
                    mesh = new
                    {
                        position = TransformVector(ooo.Owner.OrbitMesh.Position),
                        rotation = TransformMatrix(ooo.Owner.OrbitMesh.Rotation),
                        vertices = TransformPoints(ooo.GetPoints())
                    },
                    quadrant = ooo.Quadrant
                })
            };

            return b;
        }

        private static object TransformVector(SharpDX.Vector3 v)
        {
            return new { x = v.X, y = v.Y, z = v.Z };
        }

        private static object TransformVector(SharpDX.Vector4 v)
        {
            return new { x = v.X, y = v.Y, z = v.Z, w = v.W };
        }

        /// <summary>
        /// Picks four vertices of the mesh by index and returns them in that order.
        /// </summary>
        private static IEnumerable<object> TransformPoints((MeThreeD.Mesh mesh, int i1, int i2, int i3, int i4) points)
        {
            return new[]
            {
                TransformVector(points.mesh.Vertices[points.i1]),
                TransformVector(points.mesh.Vertices[points.i2]),
                TransformVector(points.mesh.Vertices[points.i3]),
                TransformVector(points.mesh.Vertices[points.i4])
            };
        }

        /// <summary>
        /// The matrix is sent as a flat array of its 16 elements.
        /// </summary>
        private static object TransformMatrix(SharpDX.Matrix m)
        {
            return m.ToArray();
        }

        /// <summary>
        /// Adds a "square.css" stylesheet that applies only in landscape. Its four placeholders all
        /// receive the same ratio. With ratio 100, the body is 100vh wide and centred, and the
        /// header is offset by (100vw - 100vh) / 2, so it lines up with the body.
        /// </summary>
        public static void MakeItSquare(int ratio)
        {
            const string templateBody = "@media all and (orientation:landscape) " +
                                        "{{ " +
                                        "body {{ width: {0}vh; margin: 0 auto; }} " +
                                        ".header-container {{ width: {1}vh; left: calc((100vw - {2}vh) / 2); }} " +
                                        "#footer {{width: {3}vh; }} " +
                                        ".buttonBarFooter {{ height: 15em; }} " +
                                        ".buttonBar li {{ width: 20%; }} " +
                                        "}}";
            var css = string.Format(templateBody, ratio, ratio, ratio, ratio);
            CalbeliaManager.ArxAddContent(Encoding.UTF8.GetBytes(css), "square.css");
        }

        /// <summary>
        /// Snapshot and send run on a pool thread. An unknown position is sent as latitude and
        /// longitude 0. Line breaks in a query result are flattened to spaces.
        /// </summary>
        private void UpdateToolsData(string queryResult = null)
        {
            if (activeDevices <= 0) { return; }

            _ = Task.Run(() =>
            {
                var position = ScreenManager.StatusManager.CurrentPosition;
                var data = new
                {
                    ship = ScreenManager.StatusManager.Ship,
                    latitude = position.IsUnknown ? 0 : position.Latitude,
                    longitude = position.IsUnknown ? 0 : position.Longitude,
                    queryResult = queryResult?.Replace("\r\n", " ")
                };

                UpdateArxData("view", "tools", data);
            });
        }

        /// <summary>
        /// Runs on a pool thread and reads the memory and status managers there. It is not gated on
        /// activeDevices, so it relies on UpdateArxData's isActive check alone.
        /// </summary>
        private void UpdateCommanderInfo()
        {
            var status = ScreenManager.StatusManager;
            if (status is null) { return; }

            _ = Task.Run(() =>
            {
                var memory = ScreenManager.MemoryManager.Memory;
                var shipData = new
                {
                    type = memory.CurrentShip.Type,
                    rebuy = memory.CurrentShip.Rebuy.ToString("#,0", ci),
                    fuelPerc = memory.CurrentShip.FuelLevel == 0 ? 0 : Math.Round((memory.CurrentShip.FuelLevel / Math.Max(memory.CurrentShip.FuelLevel, memory.CurrentShip.FuelCapacity)) * 100),
                    materialsCapacity = 0,
                    cargo = memory.Cargo.Values.Select(item => new
                    {
                        commodity = item.CommodityName,
                        quantity = item.Quantity,
                        avgValue = item.AverageValue
                    })
                };

                var data = new
                {
                    cmdrName = status.Commander.Name,
                    combatRank = status.CombatRank.ToString(),
                    tradeRank = status.TradeRank.ToString(),
                    exploreRank = status.ExplorationRank.ToString(),
                    fedRank = status.FederationRank.ToString(),
                    empireRank = status.EmpireRank.ToString(),
                    gameMode = status.GameMode.ToString(),
                    currentShip = shipData
                };

                UpdateArxData("view", "info", data);
            });
        }

        /// <summary>
        /// Planetary stations are split on whether the type is exactly "Planetary Port". Orbital
        /// types map through the switch, "Unknown Starport" is shown as Coriolis, and any unmatched
        /// or empty type stays Outpost. The enum name is returned as the applet's icon key.
        /// </summary>
        private static string FindStationType(Station station)
        {
            IconType stationType = IconType.Outpost; // Default station

            if (station.IsPlanetary)
            {
                stationType = station.Type == "Planetary Port" ? IconType.SurfacePort : IconType.Settlement;
            }
            else if (!string.IsNullOrEmpty(station.Type))
            {
                stationType = station.Type switch
                {
                    "Coriolis Starport" => IconType.Coriolis,
                    "Unknown Starport" => IconType.Coriolis,
                    "Orbis Starport" => IconType.Orbis,
                    "Ocellus Starport" => IconType.Ocellus,
                    "Megaship" => IconType.MegaShip,
                    "Asteroid Base" => IconType.AsteroidBase,
                    _ => stationType,
                };
            }

            return stationType.ToString();
        }

        /// <summary>
        /// Sends to the "main" element, not "view". Without an audio provider or devices, the
        /// volume is 0 and no song is sent. Otherwise the volume is the initial volume option as a
        /// percentage, so 0.35 becomes 35.
        /// </summary>
        public async Task UpdateMainInfo()
        {
            object songData = null;
            int volume;
            if (ScreenManager.AudioProvider != null && activeDevices > 0)
            {
                volume = (int)Math.Round(ScreenManager.Options.InitialVolume * 100);
                if (ScreenManager.AudioProvider.CurrentSong != null)
                {
                    // Provide album art as a data url
                    var art = await ConvertToDataUrl();

                    songData = new
                    {
                        source = ScreenManager.AudioProvider.Source,
                        song = ScreenManager.AudioProvider.CurrentSong,
                        artist = ScreenManager.AudioProvider.CurrentArtist,
                        album = ScreenManager.AudioProvider.CurrentAlbum,
                        albumArt = art,
                    };
                }
            }
            else
            {
                volume = 0;
                songData = null;
            }

            var data = new
            {
                volume = volume,
                nowPlaying = songData,
                animationLevel = AnimationLevel,
                IsUseGameTime = ScreenManager.Options.IsUseGameTime
            };

            UpdateArxData("main", "main", data);
        }

        private async Task<string> ConvertToDataUrl()
        {
            return await Task.Run(() => ScreenManager.AudioProvider.GetCoverArtAsDataUrl());
        }

        /// <summary>
        /// async void, so callers cannot await it. Failures, including feed download errors, are
        /// only traced. A missing or unparsable ticker option falls back to the Galnet feed.
        /// Relative URIs are accepted by TryCreate as well.
        /// </summary>
        public async void UpdateNews()
        {
            // load supplemental information from Galnet RSS feed
            if (!Uri.TryCreate(ScreenManager.Options.NewsTicker?.ArxTicker, UriKind.RelativeOrAbsolute, out Uri feedUrl))
            {
                feedUrl = TickerScreen.GALNET_RSS_URL;
            }

            try
            {
                var rssfeed = new RssFeedManager(feedUrl);
                await rssfeed.UpdateFeedAsync();

                var messages = rssfeed.RssItems.Select(i => new
                {
                    header = i.Title,
                    date = i.Date.ToUpper(System.Globalization.CultureInfo.InvariantCulture),
                    articleText = i.Text.Split('\n'),
                });

                UpdateArxData("view", "news", messages);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error in ArxManager.UpdateNews: " + ex.Message);
            }
        }

        public void UpdateRadioPresets()
        {
            if (activeDevices <= 0) { return; }

            var nowPlaying = ScreenManager.RadioManager.StationPlaying;

            var stations = ScreenManager.Options.RadioStations.Select(s => new
            {
                name = s.Name,
                active = (nowPlaying != null && s.Name.Equals(nowPlaying.Name, StringComparison.Ordinal)),
            });

            UpdateArxData("view", "radio", stations);
        }

        public void UpdateMusicFolders(string selectedFolder)
        {
            // Every folder is sent with its current selection state, so the applet can redraw all
            // toggles at once.
            var playlists = ScreenManager.MusicPlayer.GetFolders().Select(folderName => new
            {
                name = folderName,
                active = ScreenManager.MusicPlayer.IsSelected(folderName),
            });

            UpdateArxData("view", "music", playlists);
        }

        /// <summary>
        /// Skipped when Spotify is unavailable. A playlist is marked active only while something is
        /// playing, either the current playlist or the one just requested. With nothing playing,
        /// even the requested playlist shows inactive.
        /// </summary>
        public async Task UpdateSpotifyLists(string activePlayList)
        {
            if (!ScreenManager.SpotifyManager.IsAvailable) { return; }

            string nowPlaying = ScreenManager.SpotifyManager.CurrentPlaylist;
            var playlists = await ScreenManager.SpotifyManager.GetPlaylists();

            var data = playlists.Select(p => new
            {
                name = p.Name,
                active = nowPlaying != null && (p.Name.Equals(nowPlaying, StringComparison.Ordinal) || p.Name.Equals(activePlayList, StringComparison.Ordinal)),
            });

            UpdateArxData("view", "spotify", data);
        }

        public void UpdateTraffic()
        {
            if (activeDevices <= 0) { return; }

            var data = new
            {
                tag = "traffic",
                control = trafficControlName,
                activeTalker = ActiveTalker == null ? null : new
                {
                    name = ActiveTalker.Name,
                    pan = Math.Sign(ActiveTalker.Pan),
                    deltaY = (int)(ActiveTalker.DeltaY / 10),
                    text = activeSpeech
                },
                isListening = ScreenManager.SpaceTrafficManager.IsListening,
                onlyInSuperCruise = ScreenManager.SpaceTrafficManager.Options.OnlyInSuperCruise,
            };

            UpdateArxData("view", "traffic", data);
        }

        public void ToggleTraffic()
        {
            ScreenManager.SpaceTrafficManager.ToggleListening();
        }

        public void ToggleTrafficSupercruise()
        {
            // The new value is computed from the current option, so each call flips it.
            bool newSetting = !ScreenManager.SpaceTrafficManager.Options.OnlyInSuperCruise;
            ScreenManager.SpaceTrafficManager.ToggleOnlyListenInSuperCruise(newSetting);
        }

        private void GpsManager_UpdateReceived(object sender, UpdateReceivedEventArgs e)
        {
            if (activeDevices <= 0) { return; }

            // A non-negative waypoint distance means a waypoint is active, so its coordinates are
            // shown. Otherwise the current position is shown.
            Position p = e.DistanceToNextWaypoint >= 0 ?
                ScreenManager.GPSManager.Waypoint : e.CurrentPosition;

            var data = new
            {
                ts = p.Longitude.ToString("+000.0000;-000.0000;' '000.0000", System.Globalization.CultureInfo.InvariantCulture),
                ns = p.Latitude.ToString("+000.0000;-000.0000;' '000.0000", System.Globalization.CultureInfo.InvariantCulture),
                altitudeText = GPSUtil.CreateDistanceText(p.Altitude) ?? "n/a",
                distanceTraveled = e.DistanceTraveled,
                distanceToNextWaypoint = e.DistanceToNextWaypoint,
                distanceToNextWaypointText = GPSUtil.CreateDistanceText(e.DistanceToNextWaypoint) ?? "n/a",
                headingDeg = e.Heading,
                bearingToNextWaypointDeg = e.BearingToNextWaypoint,
                speed = e.Speed,
                eta = GPSUtil.CreateETAText(e.ETA),
            };

            UpdateArxData("view", "gps", data);
        }
        #endregion

        #region IDisposable implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the wait handle the updater thread waits on.
        /// </summary>
        protected virtual void Dispose(bool disposing) { readyToSendEvent.Dispose(); }

        #endregion

        /// <summary>
        /// Gives the orrery tree builder a fixed 1920×1080 canvas and orbit and ring parameters for
        /// the Arx export. Brush and bitmap factories return null, and Display is null. Only
        /// GetColor computes a value.
        /// </summary>
        private class ArxOrreryGraphicsProvider : IOrreryGraphicsProvider
        {
            public float MaxAlpha => 0.9f;

            public int Width => 1920;

            public int Height => 1080;

            public Display Display => null;

            public bool IsDisplayAvailable => true;

            public Vector4 OrbitLineColor => EliteColors.Orange;

            public float OrbitLineLength => 0.5f;

            public float RingStepSize => 0.05f;

            public RadialGradientBrushWithStops CreateRadialGradientBrush(SharpDX.Color baseColor, int brightnessDelta)
            {
                return null;
            }

            public SharpDX.Direct2D1.SolidColorBrush CreateSolidColorBrush(SharpDX.Color baseColor, int brightnessDelta)
            {
                return null;
            }

            public SharpDX.Direct2D1.SolidColorBrush CreateSolidColorBrush(SharpDX.Color color)
            {
                return null;
            }

            public SharpDX.Color GetColor(SharpDX.Color baseColor, int brightnessDelta)
            {
                // The brightness delta is added directly to the HSL luminosity, leaving hue and
                // saturation unchanged, before converting back to a SharpDX colour.
                var hsl = (HSLColor)baseColor.ToWindowsColor();
                double luminosity = hsl.Luminosity;
                hsl.Luminosity = luminosity + brightnessDelta;

                return ((System.Drawing.Color)hsl).ToSharpDXColor();
            }

            public SharpDX.Direct2D1.Bitmap ConvertBitmap(System.Drawing.Bitmap bitmap)
            {
                return null;
            }
        }
    }
}
