/*
 * Loads, upgrades and saves the application's settings. The constructor sets defaults, reads
 * options.json from the data folder over them, runs version converters on the raw JSON, and moves
 * secret values between that JSON and a SecretStore. It then writes the file back if every step
 * succeeded. Load populates this instance in place and records the file's write time in lastLoad;
 * Save compares against it and will not overwrite a file changed since then. Save writes secrets
 * to the store first, then serializes the object to a numbered temp file and moves it over
 * options.json.
 */
using AudioStreamer;
using EliteFinder;
using EliteG19s.CameraFeed;
using EliteG19s.ConvertOptions;
using EliteG19s.Macros;
using EliteG19s.Options;
using EliteG19s.Radio;
using EliteG19s.Screens;
using EliteG19s.Security;
using EliteG19s.Spotify;
using EliteJournalReader;
using EliteMotionTelemetry;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SpaceTrafficControl;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EliteG19s.Utilities;

namespace EliteG19s
{
	// Note about Newtonsoft JSON serialization: Options variables needs to me MADE public in order to be serialized, otherwise they are ignored
	public class EliteG19sOptions : IFinderOptions, IAudioDeviceManagerOptions
	{
		/// <summary>
		/// Load overwrites this from the file. The constructor then copies it into LastRunVersion
		/// and replaces it with the running version, so a saved file records the build that wrote
		/// it.
		/// </summary>
		public string Version { get; set; }
		public LogOptions Logging { get; set; }

		public string EliteFolder { get; set; }
		public string JournalsFolder { get; set; }
		public string ScreenshotFolder { get; set; }
		public MusicOptions Music { get; set; }
		public SpotifyOptions Spotify { get; set; }

		public float InitialVolume { get; set; }

		public DisplayStartupOptions DisplayOptions { get; set; }

		public AudioVisualizationOptions AudioVisualizationOptions { get; set; }

		public Options.OrreryOptions OrreryOptions { get; set; }

		public GPSOptions GPSOptions { get; set; }

		public RaceOverlay2DOptions RaceOverlay2D { get; set; }

		public List<String> FavoriteStarSystems { get; set; }

		public List<RadioStation> RadioStations { get; set; }

		public List<SpotifyPlaylist> SpotifyPlaylists { get; set; }

		public List<NamedUrl> Podcasts { get; set; }

		public List<NamedUrl> Websites { get; set; }

		public List<NamedUrl> RacingMusic { get; set; }

		public OnTopReplicaOptions OnTopReplica { get; set; }

		public SpaceTrafficControlOptions SpaceTrafficControlOptions { get; set; }

		public EliteColorMatrix CustomColorMatrix { get; set; }

		public CalbeliaSettingsClass CalbeliaSettings { get; set; }

		public bool IsConvertScreenshots { get; set; }
		public bool IsUseGameTime { get; set; }
		public bool QuitWhenEliteExits { get; set; }
		public bool IsUseDiscordRichPresence { get; set; }
		public bool FocusOnGameStart { get; set; }

		/// <summary>
		/// Ultrawide screens aren't supported in Elite so we need to cater for that
		/// </summary>
		public int? ArxWidthHeightRatio { get; set; }
		public string ArxAnimationLevel { get; set; }

		public bool CheckBetaUpdates { get; set; }
		public List<Macro> Macros { get; set; }

		/// <summary>
		/// Both the initializer and CreateDefaultOptions set true; a value in options.json
		/// overrides it during Load.
		/// </summary>
		public bool IsSyncConstructionDepotWithShoppingList { get; set; } = true;
		public bool ControlWindowsMedia { get; set; } = true;
		public TickerOptions NewsTicker { get; set; }

		public string GracenoteId { get; set; }

		/// <summary>
		/// StringEnumConverter makes this read and write as the enum member's name rather than its
		/// number.
		/// </summary>
		[JsonConverter(typeof(StringEnumConverter))]
		public TemperatureUnit TemperatureUnit { get; set; }

		/// <summary>
		/// Set only by this initializer, since CreateDefaultOptions does not touch it, so a file
		/// without TargetFPS keeps 60.
		/// </summary>
		public int TargetFPS { get; set; } = 60;
		/// <summary>
		/// These initializers run before the constructor body; of them, only Camera is created
		/// again in CreateDefaultOptions.
		/// </summary>
		public MacroOptions MacroOptions { get; set; } = new MacroOptions();
		public WindowMirrorOptions WindowMirror { get; set; } = new WindowMirrorOptions();
		public CameraOptions Camera { get; set; } = new CameraOptions();
		public PhilipsHueOptions PhilipsHue { get; set; }
		/// <summary>
		/// CreateDefaultOptions sets this to 250.
		/// </summary>
		public int AmbilightUpdateInterval { get; set; }
		public MonitorMirrorOptions MonitorMirror { get; set; }
		public BassShakerOptions BassShaker { get; set; }
		public WebAppOptions WebApp { get; set; } = new WebAppOptions();
		public string AudioDeviceId { get; set; } = string.Empty;
		public MotionTelemetryOptions MotionTelemetry { get; set; } = new MotionTelemetryOptions();

		/// <summary>
		/// Both folders are resolved once per process: localAppData builds the default EliteFolder,
		/// and appData builds the default data folder when --portable is not given.
		/// </summary>
		private static readonly string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

		private static readonly string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

		public MqttOptions Mqtt { get; set; }
		public WebhookOptions Webhooks { get; set; }
		public WebserverOptions Webserver { get; set; }
		public UdpJournalOptions UdpJournal { get; set; }
		public ApiOptions Api { get; set; }

		/// <summary>
		/// Members marked JsonIgnore are computed or runtime-only and never appear in options.json.
		/// </summary>
		[JsonIgnore]
		public static string AppName => "Elite G19s Companion App";

		[JsonIgnore]
		public string AppNameVersion => "EliteG19s " + Version;

		/// <summary>
		/// Full path of options.json inside DataFolder, set once in the constructor.
		/// </summary>
		[JsonIgnore]
		public string Filename { get; private set; }

		[JsonIgnore]
		public string DataFolder { get; private set; }

		[JsonIgnore]
		public string LastRunVersion { get; set; }

		/// <summary>
		/// Serialized with the options; defaults to a Commander built from empty strings and null.
		/// </summary>
		public Commander LastCommander { get; set; }

		/// <summary>
		/// Public entry point with both loading and saving enabled; the protected overload lets a
		/// subclass turn either off.
		/// </summary>
		public EliteG19sOptions(Version currentVersion, string[] args) : this(currentVersion, args, true, true)
		{
		}

		/// <summary>
		/// Fixed at construction and read only through CanLoad and CanSave.
		/// </summary>
		private readonly bool _canLoad;
		private readonly bool _canSave;
		/// <summary>
		/// Rooted in DataFolder and created before anything reads or writes secrets.
		/// </summary>
		private readonly SecretStore secretStore;
		/// <summary>
		/// True when secrets were read from or migrated into the store without an exception, or
		/// when loading is disabled. PersistSecret and PersistObjectSecret consult it before
		/// writing nulls.
		/// </summary>
		private bool _secretsSynced;

		protected EliteG19sOptions(Version currentVersion, string[] args, bool canLoad, bool canSave)
		{
			_canLoad = canLoad;
			_canSave = canSave;
			// Default data folder is an EliteG19s folder under the roaming application data
			// folder.
			Filename = Path.Combine(appData, "EliteG19s");

			// Look for portable flag and first argument to let --portable LOCATION work, or in case of no second argument, just use the current directory
			if (args != null && args.Length > 0 && args[0].Equals("--portable", StringComparison.OrdinalIgnoreCase))
			{
				// With --portable as the first argument, a second argument names the data folder
				// and the working directory is used otherwise. For example, arguments --portable X
				// put options.json at X\options.json.
				if (args.Length > 1)
				{
					Filename = args[1];
				}
				else
				{
					Filename = Directory.GetCurrentDirectory();
				}
			}

			// DataFolder keeps the folder itself, and Filename then becomes the options.json path
			// inside it.
			DataFolder = Filename;
			Filename = Path.Combine(Filename, "options.json");

			secretStore = new SecretStore(DataFolder);

			// Defaults go in first so any member absent from options.json keeps a usable value;
			// this call also creates DataFolder on disk.
			CreateDefaultOptions();

			bool loadEnabled = CanLoad();
			bool saveEnabled = CanSave();
			// Load returns null only when reading threw. A missing file or disabled loading gives
			// an empty string, which still counts as loaded here.
			string optionsJson = Load();
			bool loaded = optionsJson != null;

			// do some backups
			if (loadEnabled && !loaded)
			{
				// Reached only when loading is enabled and failed; the unreadable file is copied
				// aside so it survives a later Save.
				Trace.TraceWarning("Something went wrong reading the options file, creating a backup");
				try
				{
					if (File.Exists(Filename))
					{
						// Picks the first free name: options.json.bak, then options.json.1.bak,
						// options.json.2.bak and so on. With .bak and .1.bak already present, the
						// copy goes to .2.bak.
						int no = 0;
						var backupFile = Path.Combine(DataFolder, "options.json.bak");
						while (File.Exists(backupFile))
						{
							backupFile = Path.Combine(DataFolder, $"options.json.{++no}.bak");
						}
						File.Copy(Filename, backupFile, true);
						Trace.TraceWarning("Backup saved to " + backupFile);
					}
				}
				catch (Exception ex)
				{
					Trace.TraceError("Error creating backup of options.json file: " + ex.Message);
				}
			}

			// Version still holds what Load read, or the default, so it must move to
			// LastRunVersion before the running build's version replaces it.
			LastRunVersion = Version;
			Version = currentVersion?.ToString() ?? "0.0.0.0";

			// If new ticker options are needed, create them
			if (NewsTicker == null)
			{
				// CreateDefaultOptions does not create NewsTicker, so it is still null here when
				// the file has no entry for it.
				NewsTicker = new TickerOptions();
			}

			// Must run after the two version assignments above, because the converters are chosen
			// by comparing LastRunVersion with Version.
			ConvertOptions(optionsJson);

			bool migratedPlaintextSecrets = false;
			// With loading disabled the store is not touched and secrets count as synced.
			// Otherwise a store failure leaves plaintext values in memory and blocks the save
			// below.
			bool secretsSynced = !loadEnabled || TrySynchronizeSecrets(optionsJson, out migratedPlaintextSecrets);
			_secretsSynced = secretsSynced;

			// The file is rewritten only when it was read, secrets agree with the store, and both
			// load and save are enabled; this persists converter changes and the new Version.
			if (loadEnabled && saveEnabled && loaded && secretsSynced)
			{
				// successfully loaded (so earlier data is valid), save data back out
				if (!migratedPlaintextSecrets)
				{
					// CreateBackup moves options.json to options.json.bak. It is skipped after a
					// migration so that no fresh copy of the file holding plaintext secrets is
					// made.
					CreateBackup();
				}

				if (Save())
				{
					if (migratedPlaintextSecrets)
					{
						// Old backups and temp files are deleted only after the new file is in
						// place, since they may still hold the migrated plaintext values; if Save
						// fails they are kept.
						DeleteLegacySecretArtifacts();
					}
				}
			}
		}

		/// <summary>
		/// Applies, in array order, each converter whose IsApplicable accepts the last-run version,
		/// passing the parsed JSON of the loaded file.
		/// </summary>
		private void ConvertOptions(string optionsJson)
		{
			// Blank text means nothing was loaded, so there is nothing to convert.
			if (string.IsNullOrWhiteSpace(optionsJson))
				return;

			try
			{
				// A Version or LastRunVersion that System.Version cannot parse throws here; the
				// catch below logs it and no conversion happens.
				var currentVersion = new Version(Version);
				Version lastVersion = new Version(LastRunVersion);
				// Same version as the last run, so the file is already in the current shape.
				if (lastVersion.Equals(currentVersion))
					return;

				// Parsed lazily, at most once and only if some converter applies. Every applicable
				// converter then receives the same JObject instance, which is null if the text did
				// not parse.
				JObject parsedOptions = null;
				EliteG19sOptionsConverter[] converters = new EliteG19sOptionsConverter[]
				{
                    new EliteG19sOptionsConverter350000(this),
                    new EliteG19sOptionsConverter377800(this),
                    new EliteG19sOptionsConverter400000(this),
					new EliteG19sOptionsConverter42(this),
                    new EliteG19sOptionsConverter424100(this),
					new EliteG19sOptionsConverter440000(this),
					new EliteG19sOptionsConverter443000(this)
				};

				foreach (var converter in converters)
				{
					if (converter.IsApplicable(lastVersion))
					{
						if (parsedOptions == null)
						{
							parsedOptions = ParseOldOptions(optionsJson);
						}

						converter.Convert(parsedOptions);
					}
				}
			}
			catch (Exception ex)
			{
				// An exception from any converter stops the remaining ones; work already done by
				// earlier converters stays.
				Trace.TraceError("Error during conversion of options: " + ex.Message);
			}
		}

		/// <summary>
		/// Returns null instead of throwing when the text is not valid JSON, and logs the parser
		/// error; NormalizeCameraTransportSelection guards against that with ?. access.
		/// </summary>
		private JObject ParseOldOptions(string optionsJson)
		{
			try
			{
				return JObject.Parse(optionsJson);
			}
			catch (Exception jce)
			{
				Trace.TraceInformation(jce.ToString());
			}
			return null;
		}

		/// <summary>
		/// Sets the defaults that Load later overlays from the file, and creates DataFolder so
		/// later writes into it have a folder.
		/// </summary>
		private void CreateDefaultOptions()
		{
			Version = "0.0.0.0";
			Directory.CreateDirectory(DataFolder);
			EliteFolder = localAppData + "\\Frontier\\EDLaunch\\Products\\FORC-FDEV-D-1010";
			Music = new MusicOptions();
			Spotify = new SpotifyOptions();
			Logging = new LogOptions { IsEnabled = true, IsVerbose = false };
			InitialVolume = 0.1f;
			ControlWindowsMedia = true;
			CustomColorMatrix = null;
			LastCommander = new Commander("", null, "");
			DisplayOptions = new DisplayStartupOptions();
			AudioVisualizationOptions = new AudioVisualizationOptions();
			OrreryOptions = new OrreryOptions();
			GPSOptions = new GPSOptions();
			RaceOverlay2D = new RaceOverlay2DOptions();
			// $HWND$, $WIDTH$ and $HEIGHT$ are kept as literal placeholders in the parameter
			// string.
			OnTopReplica = new OnTopReplicaOptions
			{
				AttachFirstWindow = false,
				ExePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OnTopReplica", "OnTopReplica.exe"),
				Parameters = "--windowId=$HWND$ --visible --screenPosition=TR --opacity=150 --chromeOff --clickForwarding --size=$WIDTH$,$HEIGHT$",
			};

			FavoriteStarSystems = CreateFavoriteStarSystems();
			RadioStations = CreateDefaultRadioStations();
			SpotifyPlaylists = CreateDefaultSpotifyOptions();
			Podcasts = CreateDefaultPodcasts();
			Websites = CreateDefaultWebsites();
			RacingMusic = CreateDefaultRacingMusic();
			SpaceTrafficControlOptions = new SpaceTrafficControlOptions();
			// Adds one enabled entry per TextChannel value, skipping the enum's default value.
			foreach (var ch in Enum.GetValues<TextChannel>().Cast<TextChannel>().Where(c => c != default(TextChannel)))
				SpaceTrafficControlOptions.CMDRChannels.Add(ch.ToString(), true);
			CalbeliaSettings = new CalbeliaSettingsClass();
			PhilipsHue = new PhilipsHueOptions();
			AmbilightUpdateInterval = 250;
			Mqtt = new MqttOptions();
			Webhooks = new WebhookOptions();
			Webserver = new WebserverOptions();
			UdpJournal = new UdpJournalOptions();
			Api = new ApiOptions();
			IsSyncConstructionDepotWithShoppingList = true;

			IsConvertScreenshots = false;
			IsUseGameTime = true;
			QuitWhenEliteExits = false;
			IsUseDiscordRichPresence = false;
			ArxWidthHeightRatio = null; // "Normal" screen ratio
			ArxAnimationLevel = "full";

			CheckBetaUpdates = false;

			// Macros start as an empty list.
			CreateDefaultHotKeyOptions();

			BassShaker = new BassShakerOptions();
			MonitorMirror = new MonitorMirrorOptions();
			Camera = new CameraOptions();
		}

		#region List Defaults

		/// <summary>
		/// Each of these factories builds a new list per call, so callers can clear or replace the
		/// result without affecting another instance.
		/// </summary>
		private static List<string> CreateFavoriteStarSystems()
		{
			return new List<string>
			{
				"Sol",
				"Achenar",
				"Lave",
				"Shinrarta Dezhra",
				"Epsilon Indi",
				"Sagittarius A*",
				"Eravate",
				"60 Herculis",
				"Maia",
				"Colonia"
			};
		}

		/// <summary>
		/// Also used by Load as the fallback when the file yields no stations.
		/// </summary>
		private static List<RadioStation> CreateDefaultRadioStations()
		{
			return new List<RadioStation>
			{
				new RadioStation { Name = "Radio Skvortsov", Url = new Uri("https://cast1.torontocast.com:3225/stream.m3u") },
				new RadioStation { Name = "Radio Sidewinder", Url = new Uri("https://www.radiosidewinder.com/radiosidewinder.m3u") },
				new RadioStation { Name = "Hutton Orbital Radio", Url = new Uri("https://quincy.torontocast.com/hutton") },
				new RadioStation { Name = "GalNet Radio", Url = new Uri("http://streamingp.shoutcast.com/JamendoLounge") },
				new RadioStation { Name = "Soma: Mission Control", Url = new Uri("http://ice.somafm.com/missioncontrol") },
				new RadioStation { Name = "Soma: Space Station", Url = new Uri("http://ice.somafm.com/spacestation") },
				new RadioStation { Name = "Soma: Deep Space One", Url = new Uri("http://ice.somafm.com/deepspaceone") },
				new RadioStation { Name = "Soma: Drone Zone", Url = new Uri("http://ice.somafm.com/dronezone") },
				new RadioStation { Name = "Soma: Lush", Url = new Uri("http://ice.somafm.com/lush") },
				new RadioStation { Name = "Soma: Black Rock", Url = new Uri("http://ice.somafm.com/brfm") },
				new RadioStation { Name = "Soma: Doomed", Url = new Uri("http://ice.somafm.com/doomed") }
			};
		}

		/// <summary>
		/// Also the fallback when the loaded file yields no playlists; links are kept as plain
		/// strings, mixing spotify: URIs and web addresses.
		/// </summary>
		private static List<SpotifyPlaylist> CreateDefaultSpotifyOptions()
		{
			return new List<SpotifyPlaylist>
			{
				new SpotifyPlaylist { Name="Elite: Dangerous OST", SpotifyLink="spotify:album:7DiKsmM1Ekr9mWYxRCMjrE" },
				new SpotifyPlaylist { Name="Spacetruckers Music", SpotifyLink="spotify:user:1000000001:playlist:5kDPYBrGSabnu0XapRy0ge" },
				new SpotifyPlaylist { Name="Guardians of the Galaxy", SpotifyLink="spotify:user:hollywdrecrds:playlist:1xY6msLHX1W34EzB0UkkbU" },
				new SpotifyPlaylist { Name="Space Cowboy", SpotifyLink="spotify:user:listener1:playlist:14EKKFT6YjOvrC0PpPdJpK" },
				new SpotifyPlaylist { Name="Space Truckin'", SpotifyLink="https://open.spotify.com/user/1000000002/playlist/4VvHCAEcXC54Sb34x5huuK" },
				new SpotifyPlaylist { Name="Frontier Elite II", SpotifyLink="https://open.spotify.com/user/listener2/playlist/2PYJtlqU93kZn67DItD2Pt" },
				new SpotifyPlaylist { Name="CMDR Nova's list", SpotifyLink="https://open.spotify.com/user/spotify/playlist/3QqnY7KqLydtKHLACW4prC" },
				new SpotifyPlaylist { Name="CMDR Jordan Vale's Elite Mixtape", SpotifyLink="https://open.spotify.com/user/1000000003/playlist/7B7wi4wMyBii7HoCj8OOaf" },
				new SpotifyPlaylist { Name="Space.FM", SpotifyLink="https://open.spotify.com/user/1000000004/playlist/2lwRI5Xlup71GjX0fB6igf" },
				new SpotifyPlaylist { Name="CMDR Starling's list", SpotifyLink="https://open.spotify.com/user/1000000005/playlist/6DhaOBYq7ZlmlZ7WNwEYbJ" },
				new SpotifyPlaylist { Name="Rocking through the Universe", SpotifyLink="spotify:user:listener3:playlist:6IKlk9FfCRBQmM3DuSmK8D" },
				new SpotifyPlaylist { Name="Galactonaut", SpotifyLink="spotify:user:listener4:playlist:5qX8boBukvwIX27tpyjR8t" },
				new SpotifyPlaylist { Name="Heat Levels Critical", SpotifyLink="spotify:user:listener5:playlist:4mwFgf4YXL9i4k0EvsoMuR" },
				new SpotifyPlaylist { Name="Space Trucker Music", SpotifyLink="spotify:user:1000000002:playlist:4VvHCAEcXC54Sb34x5huuK" },
				new SpotifyPlaylist { Name="Homeworld", SpotifyLink="spotify:user:1000000006:playlist:5JgJJJ1CUaEGnUH9st3t2A" },
				new SpotifyPlaylist { Name="Interstellar: OST", SpotifyLink="http://open.spotify.com/album/7a78GiEowpaCa7ZJs44xUU" },
				new SpotifyPlaylist { Name="Mass Effect Andromeda: Pathfinder", SpotifyLink="https://play.spotify.com/user/1000000007/playlist/2ESpOZ6IT7hB7XlVhnHIuV" },
				new SpotifyPlaylist { Name="Mass Effect Andromeda: Space Exploration", SpotifyLink="https://play.spotify.com/user/1000000007/playlist/57pJivChtPThtinkzq9O2N" },
				new SpotifyPlaylist { Name="CMDR Quasar's list", SpotifyLink="https://play.spotify.com/user/listener6/playlist/4wVzEEArGpLWuH3KCpe71I" },
				new SpotifyPlaylist { Name="Space Dreams", SpotifyLink="https://open.spotify.com/user/listener7/playlist/59tM9mHndQkT12GiC5IDuy" },
				new SpotifyPlaylist { Name="Hot New Dance Tracks", SpotifyLink="https://open.spotify.com/user/spotify/playlist/37i9dQZF1DWWrJKwf0q9nn" },
				new SpotifyPlaylist { Name="Morning Commute", SpotifyLink="spotify:user:spotify:playlist:2lDJ2xtmpCSN9CO7ZBkIVc" },
				new SpotifyPlaylist { Name="FH2: Radio Levante", SpotifyLink="spotify:user:1000000008:playlist:3Sc6PSx7ZdbsoefvQCDGrZ" }
			};
		}

		/// <summary>
		/// Unlike stations and playlists, Load does not refill this list if the file stores it
		/// empty.
		/// </summary>
		private static List<NamedUrl> CreateDefaultPodcasts()
		{
			return new List<NamedUrl>
			{
				new NamedUrl { Name="Lave Radio", Url = new Uri("http://laveradio.com/feed/laveradio.xml")},
				new NamedUrl { Name="Guard Frequency", Url = new Uri("http://feeds.feedburner.com/GuardFrequencyPodcasts?format=xml")},
				new NamedUrl { Name="Hutton Orbital News", Url = new Uri("http://feeds.feedburner.com/HuttonOrbital?format=xml")},
				new NamedUrl { Name="Galnet News", Url = new Uri("http://feeds.feedburner.com/GalnetNews?format=xml")},
				new NamedUrl { Name="SpaceTime with Stuart Gary", Url = new Uri("https://rss.acast.com/spacetime") }
			};
		}

		/// <summary>
		/// Websites start empty.
		/// </summary>
		private static List<NamedUrl> CreateDefaultWebsites()
		{
			return new List<NamedUrl>();
		}

		private static List<NamedUrl> CreateDefaultRacingMusic()
		{
			return new List<NamedUrl>()
			{
				new NamedUrl() { Name = "F1 Spirit", Url = new Uri("https://www.msx.org/sites/default/files/downloads/music/mp3/Bart-F1Spirit-StockCar.mp3") },
				new NamedUrl() { Name = "Mario Kart Stadium", Url = new Uri("https://archive.org/download/mariokart8/1-01%20Mario%20Kart%20Stadium.mp3") },
				new NamedUrl() { Name = "Water Park", Url = new Uri("https://archive.org/download/mariokart8/1-02%20Water%20Park.mp3") },
				new NamedUrl() { Name = "Sweet Sweet Canyon", Url = new Uri("https://archive.org/download/mariokart8/1-03%20Sweet%20Sweet%20Canyon.mp3") },
				new NamedUrl() { Name = "Thwomp Ruins", Url = new Uri("https://archive.org/download/mariokart8/1-04%20Thwomp%20Ruins.mp3") },
				new NamedUrl() { Name = "Mario Circuit", Url = new Uri("https://archive.org/download/mariokart8/1-05%20Mario%20Circuit.mp3") },
				new NamedUrl() { Name = "Toad Harbor", Url = new Uri("https://archive.org/download/mariokart8/1-06%20Toad%20Harbor.mp3") },
				new NamedUrl() { Name = "Twisted Mansion", Url = new Uri("https://archive.org/download/mariokart8/1-07%20Twisted%20Mansion.mp3") },
				new NamedUrl() { Name = "Shy Guy Falls", Url = new Uri("https://archive.org/download/mariokart8/1-08%20Shy%20Guy%20Falls.mp3") },
				new NamedUrl() { Name = "Sunshine Airport", Url = new Uri("https://archive.org/download/mariokart8/1-09%20Sunshine%20Airport.mp3") },
				new NamedUrl() { Name = "Dolphin Shoals", Url = new Uri("https://archive.org/download/mariokart8/1-10%20Dolphin%20Shoals.mp3") },
				new NamedUrl() { Name = "Electrodrome", Url = new Uri("https://archive.org/download/mariokart8/1-11%20Electrodrome.mp3") },
				new NamedUrl() { Name = "Mount Wario", Url = new Uri("https://archive.org/download/mariokart8/1-12%20Mount%20Wario.mp3") },
				new NamedUrl() { Name = "Cloudtop Cruise", Url = new Uri("https://archive.org/download/mariokart8/1-13%20Cloudtop%20Cruise.mp3") },
				new NamedUrl() { Name = "Bone-Dry Dunes", Url = new Uri("https://archive.org/download/mariokart8/1-14%20Bone-Dry%20Dunes.mp3") },
				new NamedUrl() { Name = "Bowser's Castle", Url = new Uri("https://archive.org/download/mariokart8/1-15%20Bowser%27s%20Castle.mp3") },
				new NamedUrl() { Name = "Rainbow Road", Url = new Uri("https://archive.org/download/mariokart8/1-16%20Rainbow%20Road.mp3") },
				new NamedUrl() { Name = "Moo Moo Meadows", Url = new Uri("https://archive.org/download/mariokart8/2-01%20Wii%20Moo%20Moo%20Meadows.mp3") },
				new NamedUrl() { Name = "Mario Circuit (GBA)", Url = new Uri("https://archive.org/download/mariokart8/2-02%20GBA%20Mario%20Circuit.mp3") },
				new NamedUrl() { Name = "Cheep Cheep Beach", Url = new Uri("https://archive.org/download/mariokart8/2-03%20DS%20Cheep%20Cheep%20Beach.mp3") },
				new NamedUrl() { Name = "Toad's Turnpike", Url = new Uri("https://archive.org/download/mariokart8/2-04%20N64%20Toad%27s%20Turnpike.mp3") },
				new NamedUrl() { Name = "Dry Dry Desert", Url = new Uri("https://archive.org/download/mariokart8/2-05%20GCN%20Dry%20Dry%20Desert.mp3") },
				new NamedUrl() { Name = "Donut Plains 3", Url = new Uri("https://archive.org/download/mariokart8/2-06%20SNES%20Donut%20Plains%203.mp3") },
				new NamedUrl() { Name = "Royal Raceway", Url = new Uri("https://archive.org/download/mariokart8/2-07%20N64%20Royal%20Raceway.mp3") },
				new NamedUrl() { Name = "DK Jungle", Url = new Uri("https://archive.org/download/mariokart8/2-08%203DS%20DK%20Jungle.mp3") },
				new NamedUrl() { Name = "Wario Stadium", Url = new Uri("https://archive.org/download/mariokart8/2-09%20DS%20Wario%20Stadium.mp3") },
				new NamedUrl() { Name = "Sherbet Land", Url = new Uri("https://archive.org/download/mariokart8/2-10%20GCN%20Sherbet%20Land.mp3") },
				new NamedUrl() { Name = "Music Park", Url = new Uri("https://archive.org/download/mariokart8/2-11%203DS%20Music%20Park.mp3") },
				new NamedUrl() { Name = "Yoshi Valley", Url = new Uri("https://archive.org/download/mariokart8/2-12%20N64%20Yoshi%20Valley.mp3") },
				new NamedUrl() { Name = "Tick-Tock Clock", Url = new Uri("https://archive.org/download/mariokart8/2-13%20DS%20Tick-Tock%20Clock.mp3") },
				new NamedUrl() { Name = "Piranha Plant Slide", Url = new Uri("https://archive.org/download/mariokart8/2-14%203DS%20Piranha%20Plant%20Slide.mp3") },
				new NamedUrl() { Name = "Grumble Volcano", Url = new Uri("https://archive.org/download/mariokart8/2-15%20Wii%20Grumble%20Volcano.mp3") },
				new NamedUrl() { Name = "Rainbow Road (N64)", Url = new Uri("https://archive.org/download/mariokart8/2-16%20N64%20Rainbow%20Road.mp3") }
			};
		}

		#endregion List Defaults

		/// <summary>
		/// Resets Macros to an empty list; called from CreateDefaultOptions.
		/// </summary>
		private void CreateDefaultHotKeyOptions()
		{
			Macros = new List<Macro>();
		}

		/// <summary>
		/// Moves options.json to options.json.bak, replacing an older .bak, rather than copying it.
		/// Until Save writes again there is no options.json, so Save's change check finds no file
		/// to compare.
		/// </summary>
		private void CreateBackup()
		{
			if (!CanSave())
				return;

			try
			{
				string backupfile = Filename + ".bak";

				if (File.Exists(Filename))
				{
					if (File.Exists(backupfile))
					{
						File.Delete(backupfile);
					}
					File.Move(Filename, backupfile);
				}
			}
			catch (Exception ex)
			{
				// Failure is only logged; the constructor still goes on to Save.
				Trace.TraceWarning("Error while creating a backup of the options.json file: " + ex.Message + ". You may need to delete the file and try running the app again.");
			}
		}

		protected bool CanSave() => _canSave;

		protected bool CanLoad() => _canLoad;

		/// <summary>
		/// Write time of options.json as of the last Load or Save; it stays DateTime.MinValue until
		/// one of them sets it.
		/// </summary>
		private DateTime lastLoad;

		/// <summary>
		/// Returns true only when secrets were stored and options.json was replaced with the
		/// current state. It refuses when saving is disabled or the file changed since lastLoad,
		/// then picks a free temp name, writes secrets, serializes to the temp file and moves it
		/// into place.
		/// </summary>
		public bool Save()
		{
			if (!CanSave())
				return false;

			if (File.Exists(Filename))
			{
				// A later write time than lastLoad means the file changed outside this instance;
				// saving would discard that change, so the call fails. If Load never set lastLoad,
				// any existing file blocks the save.
				var lastModification = File.GetLastWriteTime(Filename);
				if (lastModification > lastLoad)
				{
					Trace.TraceWarning("options.json has been modified since last load - not saving changes!");
					return false;
				}
			}

			// First free name from options.json.tmp.0 upward; with .tmp.0 present the write goes
			// to .tmp.1.
			int i = 0;
			string tempFile = Filename + $".tmp.{i++}";
			while (File.Exists(tempFile))
			{
				tempFile = Filename + $".tmp.{i++}";
			}

			try
			{
				// Secrets are written first; if the store write fails, the method returns before
				// any file is created or changed.
				PersistSecrets();
			}
			catch (Exception ex)
			{
				Trace.TraceWarning("Error while writing secrets to the secure store: " + ex.Message + ". Existing files were left untouched.");
				Trace.TraceInformation(ex.ToString());
				return false;
			}

			try
			{
				// Ensure null-valued properties (for example several color matrix settings) are serialized explicitly
				// so downgrades to older builds do not inherit stale output for newly introduced values.
				var serializerSettings = new JsonSerializerSettings
				{
					NullValueHandling = NullValueHandling.Include
				};

				// Members marked JsonIgnore are left out of the output.
				File.WriteAllText(tempFile, JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented, serializerSettings));
			}
			catch (Exception ex)
			{
				Trace.TraceWarning("Error while writing out the options.json file: " + ex.Message + ". You may need to delete the file and try running the app again.");
				return false;
			}

			try
			{
				if (File.Exists(Filename))
				{
					// Between Delete and Move there is briefly no options.json, and if the move
					// fails the new content remains in the temp file.
					File.Delete(Filename);
				}

				File.Move(tempFile, Filename);

				// Records this write so the next Save does not take its own output for an outside
				// edit.
				lastLoad = File.GetLastWriteTime(Filename);
			}
			catch (Exception ex)
			{
				Trace.TraceWarning("Error moving the options.json file: " + ex.Message + ". You may need to delete the file and try running the app again.");
				return false;
			}

			return true;
		}
		/// <summary>
		/// Drops each macro whose JSON fails to deserialize with the converters Load uses, so one
		/// bad macro neither breaks reading nor stays in the file. Blank text, invalid JSON, or
		/// text without a Macros array is returned unchanged.
		/// </summary>
		private static string RemoveUnsupportedMacros(string json)
		{
			if (string.IsNullOrWhiteSpace(json))
				return json;
			JObject root;
			try
			{
				root = JObject.Parse(json);
			}
			catch (JsonException)
			{
				return json;
			}
			if (root["Macros"] is not JArray macrosArray)
				return json;
			var serializer = new JsonSerializerSettings
			{
				ObjectCreationHandling = ObjectCreationHandling.Replace,
				NullValueHandling = NullValueHandling.Ignore
			};
			serializer.Converters.Add(new ActionStepJsonConverter());
			serializer.Converters.Add(new HotkeyJsonConverter());
			var jsonSerializer = JsonSerializer.Create(serializer);
			var validMacros = new JArray();
			foreach (var token in macrosArray)
			{
				try
				{
					using var reader = token.CreateReader();
					// The result is discarded; success only marks the token as valid, and the
					// original token is what gets kept.
					jsonSerializer.Deserialize<Macro>(reader);
					validMacros.Add(token);
				}
				catch (Exception ex)
				{
					// The macro name is taken from the raw token for the log, falling back to a
					// placeholder when missing or blank.
					string macroName = token?["Name"]?.Value<string>();
					if (string.IsNullOrWhiteSpace(macroName))
						macroName = "(unnamed macro)";
					Trace.TraceWarning($"Ignoring saved macro '{macroName}' because it contains unsupported or invalid steps: {ex.Message}");
					Trace.TraceInformation(ex.ToString());
				}
			}
			// The filtered array is what PopulateObject later reads; if every macro is invalid it
			// becomes an empty array.
			root["Macros"] = validMacros;
			// JObject.ToString writes indented JSON, so the returned text may differ in layout
			// from the file.
			return root.ToString();
		}
		/// <summary>
		/// Fills this instance from options.json and returns the JSON text used, after macro
		/// filtering; the constructor passes it on to conversion and secret synchronization.
		/// Returns empty when loading is disabled or the file does not exist, and null when reading
		/// throws.
		/// </summary>
		public string Load()
		{
			if (!CanLoad())
				return string.Empty;

			string optionsJson = string.Empty;

			try
			{
				if (File.Exists(Filename))
				{
					optionsJson = File.ReadAllText(Filename);

					// Captured right after reading so Save can detect later outside edits.
					lastLoad = File.GetLastWriteTime(Filename);

					// Old macro hotkey levels were written in a range not supported by the current UI/model.
					// Remove the entire macro if a hotkey of any action is invalid.
					optionsJson = RemoveUnsupportedMacros(optionsJson);

					// Cleared first so that a file omitting these lists or storing them empty
					// leaves them empty, and the checks below refill them with defaults.
					RadioStations.Clear();
					SpotifyPlaylists.Clear();

					// Replace makes lists and nested objects from the file replace the defaults
					// instead of merging into them, and Ignore keeps a default where the file has
					// null. The Error handler logs each member error and marks it handled, so one
					// bad value is skipped instead of aborting the whole load.
					var settings = new JsonSerializerSettings()
					{
						// This property will determine how an already existing objects (instance members in this case) should be deserialized from JSON string. 
						// Replace value of this property might cause invalid states for objects previously created and already configured.
						ObjectCreationHandling = ObjectCreationHandling.Replace,
						NullValueHandling = NullValueHandling.Ignore,
						Error = (s, e) => { Trace.TraceError("Error while reading options: " + e.ErrorContext.Error.Message); e.ErrorContext.Handled = true; }
					};
					settings.Converters.Add(new ActionStepJsonConverter());
					settings.Converters.Add(new HotkeyJsonConverter());

					JsonConvert.PopulateObject(optionsJson, this, settings);
					// Takes the raw JSON because it must tell a missing Transport from one that
					// actually deserialized.
					NormalizeCameraTransportSelection(optionsJson);

					if (RadioStations.Count == 0)
					{
						RadioStations = CreateDefaultRadioStations();
					}

					if (SpotifyPlaylists.Count == 0)
					{
						SpotifyPlaylists = CreateDefaultSpotifyOptions();
					}
				}
			}
			catch (Exception ex)
			{
				Trace.TraceError("Error while reading the options.json file (" + ex.Message + "). You may need to check the file manually for typos or delete the file to recreate it automatically.");
				return null;
			}

			return optionsJson;
		}

		/// <summary>
		/// Changes Camera.Transport only when the file has a Camera object whose Transport is
		/// absent, null or not a defined value; otherwise the loaded value stays. For example, a
		/// file with only an MJPEG URL and no Transport ends up with Mjpeg.
		/// </summary>
		private void NormalizeCameraTransportSelection(string optionsJson)
		{
			if (Camera == null || string.IsNullOrWhiteSpace(optionsJson))
			{
				return;
			}

			var parsedOptions = ParseOldOptions(optionsJson);
			if (parsedOptions?["Camera"] is not JObject cameraOptions)
			{
				return;
			}

			if (TryGetConfiguredCameraTransportSelection(cameraOptions["Transport"], out _))
			{
				return;
			}

			Camera.Transport = GetLegacyCameraTransportSelection(Camera);
		}

		/// <summary>
		/// True when the token holds a string that parses, case-insensitively, to a defined
		/// CameraTransportSelection member; on false, selection is Rtsp. IsDefined rejects numeric
		/// text that parses but matches no member.
		/// </summary>
		private static bool TryGetConfiguredCameraTransportSelection(JToken token, out CameraTransportSelection selection)
		{
			selection = CameraTransportSelection.Rtsp;

			if (token == null || token.Type == JTokenType.Null)
			{
				return false;
			}

			string rawSelection = token.Value<string>();
			if (string.IsNullOrWhiteSpace(rawSelection)
				|| !Enum.TryParse<CameraTransportSelection>(rawSelection, true, out var configuredSelection)
				|| !Enum.IsDefined(configuredSelection))
			{
				return false;
			}

			selection = configuredSelection;
			return true;
		}

		/// <summary>
		/// RTSP wins when both URLs are configured, and RTSP is also the result when neither is.
		/// </summary>
		private static CameraTransportSelection GetLegacyCameraTransportSelection(CameraOptions camera)
		{
			if (camera?.HasRtspUrlConfigured == true)
			{
				return CameraTransportSelection.Rtsp;
			}

			if (camera?.HasMjpegUrlConfigured == true)
			{
				return CameraTransportSelection.Mjpeg;
			}

			return CameraTransportSelection.Rtsp;
		}

		/// <summary>
		/// Any exception from synchronization returns false with migratedPlaintextSecrets false.
		/// That keeps the constructor from saving and makes the Persist methods skip null values.
		/// </summary>
		private bool TrySynchronizeSecrets(string optionsJson, out bool migratedPlaintextSecrets)
		{
			try
			{
				migratedPlaintextSecrets = SynchronizeSecrets(optionsJson);
				return true;
			}
			catch (Exception ex)
			{
				migratedPlaintextSecrets = false;
				Trace.TraceWarning("Error while reading secrets from the secure store: " + ex.Message + ". Existing plaintext values will remain in memory for this session.");
				Trace.TraceInformation(ex.ToString());
				return false;
			}
		}

		/// <summary>
		/// Returns true when at least one secret existed in plaintext in the loaded JSON and was
		/// moved into the store. For each secret, a value at its JSON path means the JSON wins and
		/// the in-memory value goes to the store; otherwise the stored value is read into memory.
		/// </summary>
		private bool SynchronizeSecrets(string optionsJson)
		{
			// Blank text leaves parsedOptions null, so every path lookup misses and all secrets
			// are read from the store.
			JObject parsedOptions = null;
			if (!string.IsNullOrWhiteSpace(optionsJson))
			{
				try
				{
					parsedOptions = JObject.Parse(optionsJson);
				}
				catch (JsonException)
				{
					// Unparsable JSON: no secret is read or written and no migration is reported,
					// yet the caller still treats secrets as synced.
					return false;
				}
			}

			// Non-short-circuit |= makes every synchronization call run even after one has already
			// reported a migration.
			bool migratedSecrets = false;

			// Each secret is passed a getter and a setter; the setters do nothing when their
			// options section is null, so a stored value then has nowhere to go.
			migratedSecrets |= SynchronizeStringSecret(
				parsedOptions,
				"options/philips-hue/app-key",
				() => PhilipsHue?.AppKey,
				value =>
				{
					if (PhilipsHue != null)
					{
						PhilipsHue.AppKey = value;
					}
				},
				"PhilipsHue", "AppKey");

			migratedSecrets |= SynchronizeStringSecret(
				parsedOptions,
				"options/philips-hue/entertainment-key",
				() => PhilipsHue?.EntertainmentKey,
				value =>
				{
					if (PhilipsHue != null)
					{
						PhilipsHue.EntertainmentKey = value;
					}
				},
				"PhilipsHue", "EntertainmentKey");

			// The token is an object rather than a string; HasSpotifyTokenData decides whether it
			// holds anything worth storing.
			migratedSecrets |= SynchronizeObjectSecret(
				parsedOptions,
				"options/spotify/token",
				() => Spotify?.Token,
				value =>
				{
					if (Spotify != null)
					{
						Spotify.Token = value;
					}
				},
				HasSpotifyTokenData,
				"Spotify", "Token");

			migratedSecrets |= SynchronizeStringSecret(
				parsedOptions,
				"options/mqtt/password",
				() => Mqtt?.Password,
				value =>
				{
					if (Mqtt != null)
					{
						Mqtt.Password = value;
					}
				},
				"Mqtt", "Password");

			// The camera password has an extra rule; see SynchronizeCameraPasswordSecret.
			migratedSecrets |= SynchronizeCameraPasswordSecret(parsedOptions);

			return migratedSecrets;
		}

		/// <summary>
		/// Writes each in-memory secret to the store under the keys SynchronizeSecrets reads. A
		/// section that is null is skipped, leaving its stored values as they were.
		/// </summary>
		private void PersistSecrets()
		{
			if (PhilipsHue != null)
			{
				PersistSecret("options/philips-hue/app-key", PhilipsHue.AppKey);
				PersistSecret("options/philips-hue/entertainment-key", PhilipsHue.EntertainmentKey);
			}

			if (Spotify != null)
			{
				PersistObjectSecret("options/spotify/token", Spotify.Token, HasSpotifyTokenData);
			}

			if (Mqtt != null)
			{
				PersistSecret("options/mqtt/password", Mqtt.Password);
			}

			if (Camera != null)
			{
				PersistSecret("options/camera/password", Camera.Password);
			}
		}

		/// <summary>
		/// When synchronization failed, a null here may only mean the store was never read, so
		/// writing it could erase a stored secret; otherwise null is written as-is.
		/// </summary>
		private void PersistSecret(string key, string value)
		{
			if (!_secretsSynced && value == null)
			{
				return;
			}

			secretStore.SetString(key, value);
		}

		private void PersistObjectSecret<T>(string key, T value, Func<T, bool> hasData) where T : class
		{
			if (!_secretsSynced && value == null)
			{
				return;
			}

			// An object without data is stored as null.
			secretStore.Set(key, hasData(value) ? value : null);
		}

		/// <summary>
		/// Removes options.json.bak, numbered .bak copies and leftover temp files from DataFolder.
		/// </summary>
		private void DeleteLegacySecretArtifacts()
		{
			DeleteLegacySecretArtifacts("options.json.bak");
			DeleteLegacySecretArtifacts("options.json.*.bak");
			DeleteLegacySecretArtifacts("options.json.tmp.*");
		}

		/// <summary>
		/// Errors are logged. A failure stops the remaining deletions for that pattern but not the
		/// other patterns.
		/// </summary>
		private void DeleteLegacySecretArtifacts(string pattern)
		{
			try
			{
				if (!Directory.Exists(DataFolder))
				{
					return;
				}

				foreach (var file in Directory.EnumerateFiles(DataFolder, pattern))
				{
					File.Delete(file);
				}
			}
			catch (Exception ex)
			{
				Trace.TraceWarning("Error while deleting legacy plaintext options artifacts matching '" + pattern + "': " + ex.Message);
				Trace.TraceInformation(ex.ToString());
			}
		}

		/// <summary>
		/// If the loaded JSON has a non-null value at jsonPath, the in-memory value Load took from
		/// it is normalized, stored and assigned back. It returns true when that value was
		/// non-blank, meaning a plaintext secret migrated. Otherwise the stored value replaces the
		/// in-memory one. For example, a blank Password stores and assigns null and returns false.
		/// </summary>
		private bool SynchronizeStringSecret(JObject parsedOptions, string storeKey, Func<string> currentValue, Action<string> assignValue, params string[] jsonPath)
		{
			var tokenAtPath = GetJsonToken(parsedOptions, jsonPath);
			if (tokenAtPath != null && tokenAtPath.Type != JTokenType.Null)
			{
				var normalizedValue = NormalizeSecretString(currentValue());
				secretStore.SetString(storeKey, normalizedValue);
				assignValue(normalizedValue);
				return !string.IsNullOrEmpty(normalizedValue);
			}

			assignValue(secretStore.GetString(storeKey));
			return false;
		}

		/// <summary>
		/// When the JSON has a Camera.Password key at all, even null, and the store already holds a
		/// non-blank password, the stored one wins. True is then returned, which lets the
		/// constructor delete legacy files after saving. Otherwise the normal string rule applies.
		/// </summary>
		private bool SynchronizeCameraPasswordSecret(JObject parsedOptions)
		{
			var tokenAtPath = GetJsonToken(parsedOptions, "Camera", "Password");
			if (tokenAtPath != null)
			{
				var migratedSecret = NormalizeSecretString(secretStore.GetString("options/camera/password"));
				if (!string.IsNullOrEmpty(migratedSecret))
				{
					if (Camera != null)
					{
						Camera.Password = migratedSecret;
					}

					return true;
				}
			}

			return SynchronizeStringSecret(
				parsedOptions,
				"options/camera/password",
				() => Camera?.Password,
				value =>
				{
					if (Camera != null)
					{
						Camera.Password = value;
					}
				},
				"Camera", "Password");
		}

		/// <summary>
		/// Like SynchronizeStringSecret, except any token counts as present, including a JSON null,
		/// and in that case the in-memory object is not reassigned. Objects without data are stored
		/// as null, and the return says whether the loaded object had data.
		/// </summary>
		private bool SynchronizeObjectSecret<T>(JObject parsedOptions, string storeKey, Func<T> currentValue, Action<T> assignValue, Func<T, bool> hasSecretData, params string[] jsonPath) where T : class
		{
			var tokenAtPath = GetJsonToken(parsedOptions, jsonPath);
			if (tokenAtPath != null)
			{
				var normalizedValue = currentValue();
				secretStore.Set(storeKey, hasSecretData(normalizedValue) ? normalizedValue : null);
				return hasSecretData(normalizedValue);
			}

			assignValue(secretStore.Get<T>(storeKey));
			return false;
		}

		/// <summary>
		/// Walks the named properties from root; a null root or any missing step gives null.
		/// </summary>
		private static JToken GetJsonToken(JToken root, params string[] pathSegments)
		{
			var current = root;
			foreach (var segment in pathSegments)
			{
				if (current == null)
				{
					return null;
				}

				current = current[segment];
			}

			return current;
		}

		/// <summary>
		/// Empty and whitespace-only strings become null, so they are neither stored as secrets nor
		/// counted as migrated.
		/// </summary>
		private static string NormalizeSecretString(string value)
		{
			return string.IsNullOrWhiteSpace(value) ? null : value;
		}

		/// <summary>
		/// Either a non-blank access token or a non-blank refresh token is enough to count as data.
		/// </summary>
		private static bool HasSpotifyTokenData(SpotifyAPI.Web.PKCETokenResponse token)
		{
			return token != null && (!string.IsNullOrWhiteSpace(token.AccessToken) || !string.IsNullOrWhiteSpace(token.RefreshToken));
		}
	}
}
