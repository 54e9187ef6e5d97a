/*
 * Builds the ScreenManager's subsystems in nine stages that run in a fixed order. Each stage
 * assigns services onto the shared ScreenManager, and later stages read them from there. After
 * each stage, a checkpoint is marked on the current startup measurement, if one exists. The order
 * carries dependencies: options come before audio, the status manager before speech, and the
 * Calbelia manager before the external integrations. Several services start on background tasks
 * that are never awaited. The last stage completes the manager's services-started task, which the
 * game's Live handler waits on for up to 30 seconds.
 */
using AudioStreamer;
using AudioVisualization;
using CompanionService;
using CompanionService.Models;
using EdgeTTS;
using EDDBInfo;
using EliteG19s.Animations;
using EliteG19s.Api;
using EliteG19s.BassShaker;
using EliteG19s.BassShakerEffects;
using EliteG19s.CameraFeed;
using EliteG19s.GPS;
using EliteG19s.Memories;
using EliteG19s.Mqtt;
using EliteG19s.Music;
using EliteG19s.Radio;
using EliteG19s.Utilities;
using EliteG19s.Webhooks;
using Calbelia;
using SpaceTrafficControl;
using System.Diagnostics;
using static SpaceTrafficControl.TrafficManager;

namespace EliteG19s
{
    /// <summary>
    /// Initializes all ScreenManager subsystems in a staged, readable sequence.
    /// </summary>
    internal static class ServiceBootstrapper
    {
        /// <summary>
        /// Bootstraps all ScreenManager services in the original initialization order.
        /// </summary>
        public static void InitializeServices(ScreenManager sm, Version version, string[] args, ISplashScreen? splash, bool startupWizardShown = false)
        {
            // Options are created in this stage, and every later stage reads sm.Options, so it
            // must run first.
            InitializeCoreSystems(sm, version, args);
            StartupMeasurement.Current?.MarkCheckpoint("services_core_initialized");

            InitializeAudioStack(sm);
            StartupMeasurement.Current?.MarkCheckpoint("services_audio_initialized");

            // The star system info provider is returned instead of being stored on sm, so it can
            // be handed to input setup, where the web app manager factory captures it.
            var starSystemInfoProvider = InitializeGameState(sm, splash);
            StartupMeasurement.Current?.MarkCheckpoint("services_game_state_initialized");

            // sm.StatusManager is read at this call, after InitializeGameState assigned it.
            InitializeSpeech(sm, sm.StatusManager);
            StartupMeasurement.Current?.MarkCheckpoint("services_speech_initialized");

            InitializeNavigation(sm);
            StartupMeasurement.Current?.MarkCheckpoint("services_navigation_initialized");

            InitializeInput(sm, starSystemInfoProvider);
            StartupMeasurement.Current?.MarkCheckpoint("services_input_initialized");

            InitializeRemoteControl(sm);
            StartupMeasurement.Current?.MarkCheckpoint("services_remote_control_initialized");

            InitializeDisplays(sm);
            StartupMeasurement.Current?.MarkCheckpoint("services_displays_initialized");

            InitializeExternalIntegrations(sm);
            StartupMeasurement.Current?.MarkCheckpoint("services_external_integrations_initialized");
        }

        private static void InitializeCoreSystems(ScreenManager sm, Version version, string[] args)
        {
            // If the media transport reporter fails to construct, the error is only traced and
            // startup continues. systemMediaReporter is then left unassigned by this stage but is
            // still passed to the audio controller later.
            try
            {
                sm.systemMediaReporter = new SystemMediaTransportReporter();
            }
            catch (Exception ex)
            {
                Trace.TraceError("Failed to init SMTC Reporter: " + ex);
            }

            sm.Options = new EliteG19sOptions(version, args);
            StartupMeasurement.Current?.SetDataFolder(sm.Options.DataFolder);
            // The null-conditional means a missing CalbeliaSettings passes null to SetLedColors
            // instead of throwing.
            sm.SetLedColors(sm.Options.CalbeliaSettings?.KeyBindingColors);
            sm.EnableLog();

            Trace.TraceInformation("Start Elite Finder");
            Trace.TraceInformation("Read Elite HUD color");

            sm.PreferenceReader = new ElitePreferenceReader(sm);
            // The HUD color matrix is taken from the preference reader before the DX manager is
            // built, because SharpDXManager receives it in its constructor.
            var hudColorCollection = sm.PreferenceReader.ColorMatrix;
            sm.PreferenceReader.StartMonitoringBindingPresetChange();

            Trace.TraceInformation("Initialize DX Manager");
            sm.DXManager = new SharpDXManager(hudColorCollection);

            Trace.TraceInformation("Initialize Camera Stream Manager");
            sm.CameraStreamManager = new CameraStreamManager(sm.Options);
        }

        private static void InitializeAudioStack(ScreenManager sm)
        {
            Trace.TraceInformation("Initialize Audio Metadata Retriever");
            // Loading the fallback cover art needs DXManager, so core systems must be initialized
            // before this stage.
            sm.AudioMetadataRetriever = new AudioMetadataRetriever(sm.Options, sm.DXManager.LoadBitmap("EliteG19s.Images.no-cover-art.png", false));

            Trace.TraceInformation("Initialize FFT Collector");
            sm.FastFourierCollector = new FastFourierCollector()
            {
                CurrentDevice = sm.Options.AudioDeviceId,
            };
            // CurrentDevice is set in the object initializer, so the device is already chosen when
            // Initialize runs.
            sm.FastFourierCollector.Initialize();

            Trace.TraceInformation("Initialize Audio Device Manager");
            sm.AudioDeviceManager = new(sm.Options);
            sm.CameraStreamManager?.SetAudioDeviceManager(sm.AudioDeviceManager);
            // One AudioDeviceManager instance is shared by the camera stream manager, the FFT
            // collector and, below, the audio controller.
            sm.FastFourierCollector.SubscribeToDeviceManager(sm.AudioDeviceManager);

            Trace.TraceInformation("Initialize Radio Manager");
            sm.RadioManager = new RadioManager(sm);

            Trace.TraceInformation("Initializing Spotify Manager");
            sm.SpotifyManager = new SpotifyManager(sm);
            sm.SpotifyManager.Start();

            // The Windows media provider is optional. It is built only when ControlWindowsMedia is
            // on. A constructor failure is traced, and the null check at the end of this method
            // then skips wiring the provider into the controller.
            if (sm.Options.ControlWindowsMedia)
            {
                try
                {
                    sm.windowsMediaAudioProvider = new WindowsMediaAudioProvider(sm);
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"Failed to initialize Windows Media Audio Provider: {ex}");
                }
            }

            Trace.TraceInformation("Initialize Audio Controller");
            // The controller receives its collaborators by property assignment after construction.
            // MusicPlayer is attached later, in InitializeGameState.
            sm.AudioController = new AudioController(sm);
            sm.AudioController.AudioMetadataRetriever = sm.AudioMetadataRetriever;
            sm.AudioController.AudioDeviceManager = sm.AudioDeviceManager;
            sm.AudioController.FastFourierCollector = sm.FastFourierCollector;
            sm.AudioController.RadioManager = sm.RadioManager;
            sm.AudioController.SpotifyManager = sm.SpotifyManager;
            sm.AudioController.SetSystemMediaReporter(sm.systemMediaReporter);
            if (sm.windowsMediaAudioProvider != null)
            {
                sm.AudioController.InitializeWindowsMediaProvider(sm.windowsMediaAudioProvider);
            }
        }

        private static StarSystemInfoProvider InitializeGameState(ScreenManager sm, ISplashScreen? splash)
        {
            sm.DiscordManager = new DiscordManager(sm);
            // The presence update reads sm.StatusManager when the link event fires, not now. The
            // Discord manager itself is started only in InitializeExternalIntegrations.
            sm.DiscordManager.OnLinkEstablished += (s, e) =>
            {
                DiscordPresenceBuilder.UpdatePresence(sm.DiscordManager, sm.StatusManager);
            };

            Trace.TraceInformation("Initializing Memory Manager");
            sm.MemoryManager = new MemoryManager(sm.Options.DataFolder, sm.Options);

            Trace.TraceInformation("Initialize Music Player");
            sm.MusicPlayer = new MusicPlayer(sm);

            // In the normal stage order AudioController was already created in the audio stage, so
            // the music player gets attached here.
            if (sm.AudioController != null)
            {
                sm.AudioController.MusicPlayer = sm.MusicPlayer;
            }

            // A single cache instance is both stored on sm and given to the star system info
            // provider, so both see the same entries.
            var navRouteCache = new NavRouteSystemCache();
            sm.NavRouteSystemCache = navRouteCache;
            var starSystemInfoProvider = new StarSystemInfoProvider(sm.Options.AppNameVersion, sm.MemoryManager, navRouteCache);

            Trace.TraceInformation("Initializing Status Manager");
            sm.StatusManager = new StatusManager(sm, starSystemInfoProvider);
            // When the game goes live, the handler waits until servicesStartedTask completes or
            // 30000 ms pass, whichever is first. The rest can therefore run before startup
            // finishes. Task.WhenAny does not rethrow if servicesStartedTask faulted.
            sm.StatusManager.Live += async (s, e) =>
            {
                await Task.WhenAny(
                    sm.servicesStartedTask.Task,
                    Task.Delay(30000));

                sm.SetCalbeliaLedDefaultColors();

                var memory = sm.MemoryManager.Memory;
                Trace.TraceInformation($"Using profile for CMDR {memory.Name} on {memory.Platform}");

                // The Frontier profile test runs only when market download is allowed, the
                // platform string equals "pc" exactly, and the commander name is non-empty.
                if (memory.IsMarketDataDownloadAllowed && memory.Platform == "pc")
                {
                    Trace.TraceInformation("Verify connection to Frontier API");

                    if (!String.IsNullOrEmpty(memory.Name))
                    {
                        await sm.StatusManager.TestProfile(sm.ExitAppCancellationToken);
                    }
                }
                // The position update and MQTT go-live run whatever the profile branch did.
                // MqttManager is null-checked, so the handler tolerates it not yet being assigned,
                // such as after the 30-second timeout.
                await sm.StatusManager.UpdatePosition();

                if (sm.MqttManager != null)
                {
                    await sm.MqttManager.OnGoLive();
                }
            };
            try
            {
                // A failure to subscribe is traced with both message and full text, and startup
                // continues. The focus call is fire-and-forget, so the handler does not block.
                sm.StatusManager.ProcessStarted += (s, e) => sm.FocusEliteWindowAsync(30, 10).FireAndForget();
            }
            catch (Exception ex)
            {
                Trace.TraceError("ScreenManager: failed to subscribe to ProcessStarted: " + ex.Message);
                Trace.TraceInformation(ex.ToString());
            }

            Trace.TraceInformation("Initializing Journal Watcher Manager");
            sm.JournalWatcherManager = new JournalWatcherManager(sm);

            // The event processor is attached before historical events are converted. Conversion
            // uses the journal watcher created just above, and splash may be null.
            sm.MemoryManager.EventProcessor = new EventProcessor(sm.MemoryManager, sm);
            MemoryConverter.ConvertHistoricalEvents(sm.MemoryManager, sm.JournalWatcherManager.JournalWatcher, splash);
            MemoryConverter.ConvertMusic(sm.MemoryManager, splash);

            return starSystemInfoProvider;
        }

        private static void InitializeSpeech(ScreenManager sm, StatusManager statusManager)
        {
            Trace.TraceInformation("Initializing TTS Manager");
            sm.TTSManager = TTSManager.Create(sm.Options.DataFolder);

            Trace.TraceInformation("Initializing Space Traffic Manager");
            // The traffic manager takes the TTS manager created just above and the
            // AudioDeviceManager from the audio stage.
            sm.SpaceTrafficManager = new SpaceTrafficControl.TrafficManager(statusManager, statusManager.OrreryProvider, sm.Options.SpaceTrafficControlOptions, sm.TTSManager, sm.AudioDeviceManager);
            sm.SpaceTrafficManager.OnSpeechStart += (s, e) =>
            {
                // Music is dimmed rather than paused, to the smaller of 0.05 and the traffic
                // volume: a volume of 0.3 gives 0.05, and 0.02 gives 0.02. Dimming is skipped when
                // the provider is already muted.
                if (sm.Options.SpaceTrafficControlOptions.DimMusicWhileTransmitting)
                    if (!sm.AudioProvider.IsMuted)
                        sm.AudioProvider.Mute(true, Math.Min(0.05f, sm.SpaceTrafficManager.Volume));

                // Traffic control speech pauses with the Traffic reason, records the current
                // talker and, if subtitles are on, gives every display a fresh speech animation
                // lasting e.Duration. Any other speech pauses with the Speech reason.
                if (e.Actor.Type == SpeechType.TRAFFIC_CONTROL)
                {
                    sm.AudioProvider.PauseForGameEvent(AudioPauseReason.Traffic);

                    sm.CurrentSpaceTalker = e.Actor;

                    if (sm.Options.SpaceTrafficControlOptions.ShowTrafficSubtitles)
                    {
                        sm.Displays.ForEach(d =>
                        {
                            d.SpeechAnimation = new SpeechAnimation(d, e.Actor, e.Text, 0, e.Duration);
                            d.SpeechAnimation.Start();
                        });
                    }
                }
                else
                {
                    sm.AudioProvider.PauseForGameEvent(AudioPauseReason.Speech);
                }
            };
            sm.SpaceTrafficManager.OnSpeechEnd += (s, e) =>
            {
                // Unmuting happens only when no talker is recorded or the ending actor is the
                // recorded one. Another actor's speech ending therefore does not restore music
                // while traffic control is still talking.
                if (sm.CurrentSpaceTalker is null || sm.CurrentSpaceTalker.Equals(e.Actor))
                {
                    if (sm.Options.SpaceTrafficControlOptions.DimMusicWhileTransmitting)
                        if (sm.AudioProvider.IsMuted)
                            sm.AudioProvider.Mute(false, 0);
                }

                // The resume reason mirrors the pause reason, chosen by actor type. The end of
                // traffic speech also clears the talker and every display's speech animation.
                if (e.Actor.Type == SpeechType.TRAFFIC_CONTROL)
                {
                    sm.AudioProvider.ResumeForGameEvent(AudioPauseReason.Traffic);

                    sm.CurrentSpaceTalker = null;

                    sm.Displays.ForEach(d =>
                    {
                        d.SpeechAnimation = null;
                    });
                }
                else
                {
                    sm.AudioProvider.ResumeForGameEvent(AudioPauseReason.Speech);
                }
            };
            // Each of the four volume events shows the same animation type, differing only by its
            // label.
            sm.SpaceTrafficManager.OnVolumeChanged += (s, e) => sm.ShowMessage<TrafficVolumeChangedAnimation, TrafficVolumeChangedAnimation.Mono>(e.Volume, "Traffic Control Volume");
            sm.SpaceTrafficManager.OnNPCVolumeChanged += (s, e) => sm.ShowMessage<TrafficVolumeChangedAnimation, TrafficVolumeChangedAnimation.Mono>(e.Volume, "NPC Voice Volume");
            sm.SpaceTrafficManager.OnCMDRVolumeChanged += (s, e) => sm.ShowMessage<TrafficVolumeChangedAnimation, TrafficVolumeChangedAnimation.Mono>(e.Volume, "CMDR Voice Volume");
            sm.SpaceTrafficManager.OnShipComputerVolumeChanged += (s, e) => sm.ShowMessage<TrafficVolumeChangedAnimation, TrafficVolumeChangedAnimation.Mono>(e.Volume, "Ship AI Voice Volume");
        }

        private static void InitializeNavigation(ScreenManager sm)
        {
            Trace.TraceInformation("Initializing GPS Manager");
            sm.GPSManager = new GPSManager(sm);
            sm.RaceExperience = new RaceExperienceOrchestrator(sm.GPSManager);
            // Waypoints are loaded before the update and race-start handlers are attached.
            sm.GPSManager.LoadWaypoints();
            sm.GPSManager.UpdateReceived += sm.OnGPSUpdate;
            sm.GPSManager.RaceGotoStart += sm.OnRaceGotoStart;
        }

        private static void InitializeInput(ScreenManager sm, StarSystemInfoProvider starSystemInfoProvider)
        {
            Trace.TraceInformation("Initializing Calbelia APIs");
            // The transformed orange is stored on sm because the same array feeds both Calbelia
            // initialization and the lighting controller.
            sm.defaultLedColors = sm.DXManager.GetTransformedColor(EliteColors.Orange).ToArray();
            sm.CalbeliaManager = new CalbeliaManager("Elite: Dangerous", sm.Options.CalbeliaSettings.UseDirectUSBConnection);

            sm.GameActionExecutor = new GameActionExecutor(sm.PreferenceReader);

            Trace.TraceInformation("Configuring deferred Web App managers");
            // The web app and webserver managers are passed as factories, not built here. The
            // webserver factory is given a callback that obtains the web app manager through
            // EnsureWebAppManager.
            sm.ConfigureDeferredWebManagers(
                () => new WebAppManager(sm, starSystemInfoProvider, sm.GPSManager)
                {
                    AnimationLevel = sm.Options.ArxAnimationLevel
                },
                () => new WebserverManager(sm.Options, () => sm.EnsureWebAppManager()));

            // The background flag is true only when SetBackgroundColor is on and ShowKeyBindings
            // is off. The returned availability tuple is only traced here.
            var (isColorLcdAvailable, isMonoLcdAvailable, isLedAvailable) = sm.CalbeliaManager.Initialize(sm.defaultLedColors, sm.Options.CalbeliaSettings.SetBackgroundColor && !sm.Options.CalbeliaSettings.ShowKeyBindings);

            Trace.TraceInformation($"Calbelia initialized. Available: LCD Mono: {isMonoLcdAvailable}, LCD Color: {isColorLcdAvailable}, LED: {isLedAvailable}");

            Trace.TraceInformation("Initialize Lighting Controller");
            sm.LightingController = new LightingController(sm);
            // The lighting controller gets the same default array and the same key-binding colors
            // that sm received during core setup.
            sm.LightingController.defaultLedColors = sm.defaultLedColors;
            sm.LightingController.SetLedColors(sm.Options.CalbeliaSettings?.KeyBindingColors);

            Trace.TraceInformation("Reset Audio Provider");
            sm.SetAudioProvider(null);

            sm.CommodityManager = new CommodityManager(sm.StatusManager, sm, sm.MemoryManager);

            // Button-down handling is subscribed last in this stage, after the lighting
            // controller, audio provider reset and commodity manager are in place.
            sm.CalbeliaManager.OnButtonDown += sm.Calbelia_OnButtonDown;
        }

        private static void InitializeRemoteControl(ScreenManager sm)
        {
            Trace.TraceInformation("Starting Remote Control Service");
            // The remote control service starts first because MQTT, webhooks and the LAN API
            // manager all receive sm._remoteControl.
            sm.StartRemoteControlService();

            Trace.TraceInformation("Initializing MQTT Manager");
            sm.MqttManager = new MqttManager(sm, sm._remoteControl);
            // MQTT and webhook startup run on thread-pool tasks that are not awaited.
            // Initialization continues at once, and their exceptions are not observed here.
            _ = Task.Run(async () =>
            {
                await sm.MqttManager.Start();
            });

            Trace.TraceInformation("Initializing Webhook Manager");
            sm.WebhookManager = new WebhookManager(sm._remoteControl, sm.Options.Webhooks);
            _ = Task.Run(async () =>
            {
                await sm.WebhookManager.StartAsync();
            });

            Trace.TraceInformation("Initializing LAN API Manager");
            // The API manager is only constructed here; it is started in
            // InitializeExternalIntegrations.
            sm.ApiManager = new ApiManager(sm.Options, sm.StatusManager, sm._remoteControl);
        }

        private static void InitializeDisplays(ScreenManager sm)
        {
            // InputController must exist before BassShakerManager, which takes it in its
            // constructor.
            sm.InputController = new InputController(sm.DisplayManager);

            Trace.TraceInformation("Starting Bass Shaker Manager");
            sm.BassShakerManager = new BassShakerManager(
                sm,
                () => BassShakerManager.CreateTelemetrySnapshot(sm.StatusManager, sm.Options),
                sm.PreferenceReader,
                sm.StatusManager,
                sm.InputController,
                sm.MemoryManager);
            // The manager is always constructed but is started only when BassShaker options exist
            // and are enabled.
            if (sm.Options.BassShaker != null && sm.Options.BassShaker.IsEnabled)
            {
                sm.BassShakerManager.Start();
            }

            // Displays are initialized before PopupManager is built from the display manager, and
            // AlarmManager in turn receives the popup manager.
            sm.DisplayManager.InitializeFromOptions();
            sm.PopupManager = new PopupManager(sm.DisplayManager, sm.Options);

            Trace.TraceInformation("Initializing Alarms Manager");
            sm.AlarmManager = new AlarmManager(sm, sm.PopupManager);

            // Monitoring and journal watching start on unawaited tasks. Journal watcher errors are
            // caught and traced, while nothing here catches exceptions from StartMonitoring.
            _ = Task.Run(() => sm.StartMonitoring());
            _ = Task.Run(async () =>
            {
                try
                {
                    await sm.JournalWatcherManager.StartWatching();
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error starting JournalWatcherManager: " + ex.GetErrorMessage());
                }
            });

            // Screenshots the game saves as bitmaps become JPEGs tagged with where the commander is.
            if (sm.Options.IsConvertScreenshots)
            {
                Trace.TraceInformation("Starting Screenshot Converter");
                try
                {
                    // Screenshot metadata comes from the status manager through the GetMetadata
                    // delegate. A failure to create or start the watcher is traced and does not
                    // stop startup.
                    sm.PictureFolderWatcher = new PictureConverter.PictureFolderWatcher(sm.Options.ScreenshotFolder, true) { GetMetadata = sm.StatusManager.GetPictureMetadata };
                    sm.PictureFolderWatcher.Start();
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error starting Screenshot Converter: " + ex.GetErrorMessage());
                }
            }
        }

        private static void InitializeExternalIntegrations(ScreenManager sm)
        {
            sm.SyncOpenXRApiLayerRegistration();

            if (sm.Options.IsUseDiscordRichPresence)
            {
                Trace.TraceInformation("Start Discord Rich Presence");
                // Discord was constructed in InitializeGameState regardless of this option; only
                // starting it depends on the option.
                sm.DiscordManager.Start();
            }

            if (sm.Options.Webserver.IsEnabled)
            {
                Trace.TraceInformation("Start Webserver Manager");
                // EnsureWebserverManager may return null, in which case Start is skipped.
                sm.EnsureWebserverManager()?.Start();
            }

            Trace.TraceInformation("Start LAN API Manager");
            sm.ApiManager.Start();

            Trace.TraceInformation("Switch displays to initial screens");
            // Initial screens are switched after the API manager starts, and the startup
            // measurement is notified right after the switch.
            sm.SwitchToFirstScreens();
            StartupMeasurement.Current?.NotifyInitialScreensSwitched();

            Trace.TraceInformation("Set LED Color on Calbelia keyboard");
            sm.SetCalbeliaLedDefaultColors();

            Trace.TraceInformation("Start the space traffic manager");
            sm.SpaceTrafficManager.Start();

            Trace.TraceInformation("Loading alarms");
            // Alarms are loaded after AlarmManager was built in the display stage.
            sm.AlarmManager.Load();

            sm.AmbilightProvider = new AmbilightProvider(sm.Options.AmbilightUpdateInterval);
            // The Hue manager is always constructed; it is started only when Philips Hue is
            // enabled.
            sm.PhilipsHueManager = new PhilipsHueManager(new PhilipsHueConfiguration(sm), sm.StatusManager);
            // The keyboard's LED timer and ambilight start whatever the light bridge does; once Hue
            // streams, it joins them as the other light provider.
            if (sm.Options.PhilipsHue.IsEnabled)
            {
                Trace.TraceInformation("Start Philips Hue");
                // Hue starts in the background with the exit token. CheckAmbilight runs again once
                // streaming is available, since the call after this block may already have run
                // before Hue finished starting.
                _ = Task.Run(async () =>
                {
                    await sm.PhilipsHueManager.Start(sm.ExitAppCancellationToken);

                    if (sm.PhilipsHueManager.IsStreamingAvailable)
                    {
                        sm.CalbeliaManager.OtherLightProvider = new PhilipsHueProvider(sm);
                        sm.CheckAmbilight();
                        Trace.TraceInformation("Philips Hue light effects enabled.");
                    }
                }, sm.ExitAppCancellationToken);
            }
            sm.CheckAmbilight();
            // The Calbelia timer is enabled after LED colors are set and the ambilight check has
            // run.
            sm.CalbeliaManager.EnableTimer();

            // Completing servicesStartedTask releases a Live handler waiting in
            // InitializeGameState. TrySetResult returns false instead of throwing if the task was
            // already completed.
            sm.servicesStartedTask.TrySetResult(true);
        }
    }
}
