/*
 * Migrates saved options from older app versions. Each converter subclass carries the version its
 * step belongs to and edits the raw options JSON, the EliteG19sOptions object passed to its
 * constructor, or both. IsApplicable lets a caller keep only the steps whose version is newer than
 * the one being upgraded from, and Convert applies that step. The 3.5 steps turn a stored
 * commander name into a Commander. The 3.7.7800 step rewrites podcast and radio URLs and moves
 * window placement from a screen index to a device name, and the 4.0 step rewrites several feed
 * and station URLs.
 */
using EliteG19s.Options;
using EliteG19s.Radio;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using EliteG19s.Utilities;

namespace EliteG19s.ConvertOptions
{
    /// <summary>
    /// Holds the options object under migration and the step's version; subclasses supply only
    /// Convert, so the same Options instance is shared by every converter built from it.
    /// </summary>
    public abstract class EliteG19sOptionsConverter
    {
        public EliteG19sOptionsConverter(EliteG19sOptions options, Version version)
        {
            Options = options;
            Version = version;
        }

        public EliteG19sOptions Options { get; }

        /// <summary>
        /// Version is the app version when EliteG19sOptions instance would be converted
        /// </summary>
        public Version Version { get; }

        /// <summary>
        /// parameter is the app version that we are updating from
        /// </summary>
        public bool IsApplicable(Version prevVersion) => prevVersion < Version;

        /// <summary>
        /// Receives the JSON the options were read from, which may be null; each implementation
        /// decides whether it changes that JSON, the Options object, or both.
        /// </summary>
        public abstract void Convert(JObject optionsJson);
    }

    public class EliteG19sOptionsConverter35 : EliteG19sOptionsConverter
    {
        public EliteG19sOptionsConverter35(EliteG19sOptions options) : base(options, new Version(3, 5, 0, 0)) { }

        public override void Convert(JObject optionsJson)
        {
            // Without JSON there is no legacy name to read, so Options is left as it is.
            if (optionsJson == null) return;

            var lastCommanderToken = optionsJson["LastCommanderName"];
            if (lastCommanderToken != null)
            {
                // A string token is cast directly; any other token type is turned to text, so a
                // number 42 becomes "42", and a JSON null becomes an empty string.
                var name = lastCommanderToken.Type == JTokenType.String ? (string)lastCommanderToken : lastCommanderToken.ToString();
                // An empty name leaves any existing LastCommander unchanged.
                if (!String.IsNullOrEmpty(name))
                {
                    this.Options.LastCommander = new Commander(name, null, "pc");
                }
            }
        }
    }

    public class EliteG19sOptionsConverter350000 : EliteG19sOptionsConverter
    {
        public EliteG19sOptionsConverter350000(EliteG19sOptions options) : base(options, new Version(3, 5, 0, 0)) { }

        public override void Convert(JObject optionsJson)
        {
            if (optionsJson == null) return;

            var lastCommanderToken = optionsJson["LastCommanderName"];
            if (lastCommanderToken != null)
            {
                var name = lastCommanderToken.Type == JTokenType.String ? (string)lastCommanderToken : lastCommanderToken.ToString();
                if (!String.IsNullOrEmpty(name))
                {
                    this.Options.LastCommander = new Commander(name, null, "pc");
                }
            }
        }
    }

    /// <summary>
    /// Step tagged 3.7.7800: runs three parts in order, a podcast URL swap on Options, a window
    /// display conversion on both JSON and Options inside a try, then radio station edits on
    /// Options.
    /// </summary>
    public class EliteG19sOptionsConverter377800 : EliteG19sOptionsConverter
    {
        public EliteG19sOptionsConverter377800(EliteG19sOptions options) : base(options, new Version(3, 7, 7800, 0)) { }

        public override void Convert(JObject optionsJson)
        {
            // Podcasts whose absolute URI equals one old feed address, ignoring case, get a new
            // feed Uri; the lazy Where is evaluated again by both Any and foreach.
            var spaceTime = Options.Podcasts.Where(p => p.Url.AbsoluteUri.Equals("https://audioboom.com/channels/4642443.rss", StringComparison.OrdinalIgnoreCase));
            if (spaceTime.Any())
            {
                foreach (var p in spaceTime)
                {
                    p.Url = new Uri("https://rss.acast.com/spacetime");
                }
            }

            // Look into optionsJson["DisplayOptions"]["Windows"] and, for each window entry,
            // convert a legacy MaximizeOnDisplay integer index into a ShowOnDisplay.Id (device name) and FullScreen flag.
            try
            {
                // The null-conditional chain yields null for a null optionsJson or a missing
                // DisplayOptions or Windows key, which skips the whole window part.
                var windowsToken = optionsJson?["DisplayOptions"]?["Windows"];
                if (windowsToken != null && windowsToken.Type == JTokenType.Array)
                {
                    var windowsArray = (JArray)windowsToken;
                    // Screens are read once per conversion; the legacy value is a 1-based index
                    // into this array.
                    var screens = System.Windows.Forms.Screen.AllScreens;

                    for (int i = 0; i < windowsArray.Count; i++)
                    {
                        // Non-object entries are skipped, but i still advances, so the positional
                        // fallback below pairs entries by their array position.
                        var windowObj = windowsArray[i] as JObject;
                        if (windowObj == null) continue;

                        var maximizeToken = windowObj["MaximizeOnDisplay"];
                        int? maximizeIndex = null;
                        if (maximizeToken != null)
                        {
                            try
                            {
                                // A value that can't become an integer throws and is treated as
                                // absent, which also leaves MaximizeOnDisplay in the JSON, since
                                // removal happens only when an index was read.
                                maximizeIndex = maximizeToken.Value<int?>();
                            }
                            catch
                            {
                                maximizeIndex = null;
                            }
                        }

                        if (maximizeIndex != null)
                        {
                            var index = maximizeIndex.Value;
                            // Example: MaximizeOnDisplay 2 with three screens writes ShowOnDisplay
                            // { Id: second screen's DeviceName } and FullScreen true, replacing
                            // any ShowOnDisplay already there; 0 or 4 writes neither, though the
                            // legacy key is still removed.
                            if (index > 0 && index <= screens.Length)
                            {
                                // build new ShowOnDisplay object with the Id property (field inside DisplayId class)
                                var newShowOnDisplay = new JObject();
                                newShowOnDisplay["Id"] = screens[index - 1].DeviceName;
                                windowObj["ShowOnDisplay"] = newShowOnDisplay;
                                windowObj["FullScreen"] = true;
                            }

                            // Remove legacy property named exactly "MaximizeOnDisplay" to avoid deserialization errors
                            windowObj.Remove("MaximizeOnDisplay");

                            // Also try to update the in-memory model object (this.Options) if available,
                            // because DisplayOptions may already have been deserialized from the edited JSON.
                            try
                            {
                                // Options may already hold windows built from this JSON, so they
                                // are updated as well; a null or empty list leaves only the JSON
                                // changed, and the inner catch keeps one failing window from
                                // stopping the rest.
                                if (this.Options.DisplayOptions?.Windows != null && this.Options.DisplayOptions.Windows.Any())
                                {
                                    // try to prefer matching by ActiveScreen (so identity is preserved)
                                    RegularDisplayOptions targetRegular = null;

                                    // get ActiveScreen from the JSON (if present) and try to match in-memory wins
                                    var jsonActiveScreen = windowObj.Value<string>("ActiveScreen");
                                    if (!string.IsNullOrWhiteSpace(jsonActiveScreen))
                                    {
                                        // An exact, case-sensitive ActiveScreen match is tried
                                        // first, and the first matching window wins.
                                        targetRegular = this.Options.DisplayOptions.Windows.FirstOrDefault(w =>
                                            string.Equals(w.ActiveScreen, jsonActiveScreen, StringComparison.Ordinal));
                                    }

                                    // try to match a ShowOnDisplay.Id from the json ShowOnDisplay object (id may be null/empty, so match name as fallback)
                                    if (targetRegular == null)
                                    {
                                        // This object holds only Id when the index was in range;
                                        // otherwise it is whatever ShowOnDisplay the JSON already
                                        // had, or null, which skips this match.
                                        var showOnToken = windowObj["ShowOnDisplay"] as JObject;
                                        if (showOnToken != null)
                                        {
                                            string idStr = showOnToken.Value<string>("Id");
                                            string nameStr = showOnToken.Value<string>("Name");

                                            // A null Id or Name in the JSON never equals a stored
                                            // value, so either field alone can produce the match.
                                            targetRegular = this.Options.DisplayOptions.Windows.FirstOrDefault(w =>
                                                w.ShowOnDisplay != null &&
                                                ((w.ShowOnDisplay.Id != null && w.ShowOnDisplay.Id.Equals(idStr, StringComparison.Ordinal)) ||
                                                 (w.ShowOnDisplay.Name != null && w.ShowOnDisplay.Name.Equals(nameStr, StringComparison.Ordinal)))
                                            );
                                        }
                                    }

                                    // final fallback: if still not found, use position index (guard bounds)
                                    if (targetRegular == null && i < this.Options.DisplayOptions.Windows.Count)
                                    {
                                        // Last resort pairs JSON entry i with in-memory window i;
                                        // if i is past the list, no window is updated.
                                        targetRegular = this.Options.DisplayOptions.Windows[i];
                                    }

                                    if (targetRegular != null)
                                    {
                                        // Apply FullScreen only when the index maps to an attached screen, as in the JSON
                                        if (index > 0 && index <= screens.Length)
                                            targetRegular.FullScreen = true;

                                        // Ensure ShowOnDisplay exists and set Id (device name)
                                        if (targetRegular.ShowOnDisplay == null)
                                            targetRegular.ShowOnDisplay = new DisplayId();

                                        // If maximizeIndex was found and valid, map to device name
                                        if (maximizeIndex.HasValue && screens.Length >= maximizeIndex.Value && maximizeIndex.Value > 0)
                                        {
                                            // Same mapping as the JSON write: index 2 takes
                                            // screens[1].DeviceName.
                                            targetRegular.ShowOnDisplay.Id = screens[maximizeIndex.Value - 1].DeviceName;
                                        }

                                        // If the class still exposes the legacy member, try to clear it via reflection
                                        var memberProp = targetRegular.GetType().GetProperty("MaximizeOnDisplay");
                                        if (memberProp != null && memberProp.CanWrite)
                                        {
                                            memberProp.SetValue(targetRegular, null);
                                        }
                                    }
                                }
                            }
                            catch (Exception exInner)
                            {
                                // Non-fatal: log and continue
                                System.Diagnostics.Trace.TraceInformation(exInner.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Non-fatal: log and continue
                System.Diagnostics.Trace.TraceInformation(ex.ToString());
            }


            // Changed station urls to the new torontocast streams
            var somaFMStations = Options.RadioStations.Where(p => p.Url.AbsoluteUri.Equals("http://bluford.torontocast.com:8447/hq", StringComparison.OrdinalIgnoreCase));
            // Three station URLs are swapped one for one, each compared ignoring case against the
            // normalized AbsoluteUri form.
            if (somaFMStations.Any())
            {
                foreach (var s in somaFMStations)
                {
                    s.Url = new Uri("https://hazel.torontocast.com:1495/cggratpk/3/winamp.m3u");
                }
            }

            somaFMStations = Options.RadioStations.Where(p => p.Url.AbsoluteUri.Equals("http://bluford.torontocast.com:8421/stream", StringComparison.OrdinalIgnoreCase));
            if (somaFMStations.Any())
            {
                foreach (var s in somaFMStations)
                {
                    s.Url = new Uri("https://kathy.torontocast.com:1350/example-dj/1/winamp.m3u");
                }
            }

            somaFMStations = Options.RadioStations.Where(p => p.Url.AbsoluteUri.Equals("http://streaming.radionomy.com/Radio-Skvortsov", StringComparison.OrdinalIgnoreCase));
            if (somaFMStations.Any())
            {
                foreach (var s in somaFMStations)
                {
                    s.Url = new Uri("https://fred.torontocast.com:1260/hphibirh/1/winamp.m3u");
                }
            }

            // Stations whose URL starts with either of two prefixes are dropped; each filter
            // assigns a new list, so later queries see the reduced set.
            Options.RadioStations = Options.RadioStations.Where(p => !p.Url.AbsoluteUri.StartsWith( "https://distantradio.space/"))
                                                    .ToList();

            Options.RadioStations = Options.RadioStations.Where(p => !p.Url.AbsoluteUri.StartsWith( "http://streaming.radionomy.com/galnet"))
                                                    .ToList();

            // A station that matches here gets both a new display name and a new URL.
            var sciFiStation = Options.RadioStations.Where(p => p.Url.AbsoluteUri.Equals("http://streaming.radionomy.com/scifi-radio", StringComparison.OrdinalIgnoreCase));
                                                   
            if (sciFiStation.Any())
            {
                foreach( var s in sciFiStation)
                {
                    s.Name = "Sci-Fi Old Time Radio";
                    s.Url = new Uri("http://s1.voscast.com:8652/;stream1617693979472/1");
                }
            }

        }
    }

    public class EliteG19sOptionsConverter400000 : EliteG19sOptionsConverter
    {
        public EliteG19sOptionsConverter400000(EliteG19sOptions options) : base(options, new Version(4, 0, 0, 0)) { }

        public override void Convert(JObject optionsJson)
        {

            // Changed reddit urls from "http://www.reddit.com" to "https://www.reddit.com"
            if (Options.NewsTicker != null)
            {
                // Runs only when NewsTicker exists; every ticker URL is checked against the old
                // scheme and host.
                foreach (var p in Options.NewsTicker.ScreenTickers)
                {
                    var strUrl = p.Url.ToString();
                    if (strUrl.StartsWith("http://www.reddit.com"))
                    {
                        // Substring(5) drops the five characters of "http:", so the rest of the
                        // address is kept and the prefix becomes "https:".
                        p.Url = new Uri("https:" + strUrl.Substring(5));
                    }
                }
            }

            // Changed radiosidewinder.com url from http to https
            if (Options.RadioStations != null)
            {
                // Every station that matches is updated.
                foreach (var station in Options.RadioStations.Where(r => r.Url.AbsoluteUri.StartsWith("http://radiosidewinder.com")))
                {
                    // The scheme is switched by replacing "http:" with "https:" in the absolute
                    // URI text.
                    station.Url = new Uri(station.Url.AbsoluteUri.Replace("http:", "https:"));
                }
                
                // Changed Radio Skvortsov url
                foreach (var station in Options.RadioStations.Where(r => r.Name == "Radio Skvortsov"))
                {
                     station.Url = new Uri("https://cast1.torontocast.com:3225/stream.m3u");
                }
                foreach (var station in Options.RadioStations.Where(r => r.Name == "Hutton Orbital Radio"))
                {
                    station.Url = new Uri("https://quincy.torontocast.com/hutton");
                }
            }
        }
    }
}
