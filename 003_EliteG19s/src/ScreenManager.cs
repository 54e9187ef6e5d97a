/*
 * Coordinates the companion app at runtime. It owns the list of displays and the manager objects
 * that a bootstrap step fills in, and it routes hardware buttons, GPS updates and race events to
 * screens and overlays. Screen changes requested from any thread are queued and applied only
 * inside the fixed-rate update loop, between frames, alongside audio metadata pushes, lighting,
 * GPS ticks and display rendering. Run starts that loop. When isRunning turns false or the exit
 * token is cancelled, the loop calls Stop, which saves window and screen state into the options,
 * removes the displays, stops the services and saves the options. Many public members forward to
 * controllers (audio, lighting, input, popups) that may be null, in which case the call does
 * nothing, and OpenXR layer registration in the current user's registry follows the SteamVR
 * display option.
 */
using AudioStreamer;
using AudioVisualization;
using EDDBInfo;
using EliteG19s.Animations;
using EliteG19s.GPS;
using EliteG19s.Menus;
using EliteG19s.Music;
using EliteG19s.Options;
using EliteG19s.Radio;
using EliteG19s.Screens;
using EliteG19s.Utilities;
using EliteJournalReader;
using EliteJournalReader.Events;
using EliteMotionTelemetry;
using CalbeliaSDK;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using SpaceTrafficControl;
using Timer = System.Diagnostics.Stopwatch;
using static EliteG19s.Service.RemoteControl;
using static EliteG19s.ScreenManager;
using EliteG19s.Service;
using EliteG19s.BassShaker;
using EliteG19s.CameraFeed;
using System.Text.Json.Serialization;
using EliteG19s.Mqtt;
using EliteG19s.Webhooks;
using HueApi;
using EliteG19s.OpenXR;
using System.Text.Json;

namespace EliteG19s;

/// <summary>
/// One object serves as traffic-control provider, audio manager, options provider, user-interaction
/// provider, screen manager and game context, so services built by the bootstrapper can reach each
/// other through it.
/// </summary>
public class ScreenManager : IDisposable, ISpaceTrafficControlProvider, IAudioManager, IOptionsProvider, IUserInteractionProvider, IScreenManager, IGameContext
{
    /// <summary>
    /// Tells callers why the app is exiting. SignalToStop(reason) stores the value in
    /// RequestedStopReason, while Quit leaves the stored value unchanged.
    /// </summary>
    public enum StopReason
    {
        None = 0,
        NormalExit = 1,
        SettingsWizard = 2,
        UpdateRestart = 3,
    }

    private bool isRunning = true; // for interaction with other thread
    /// <summary>
    /// Only ever set to true, by the first call to Stop, so later calls to Stop return at once.
    /// </summary>
    private bool isStopped = false; // for internal processing
    /// <summary>
    /// Receives this instance and the disposing flag from Dispose(bool), on both the managed and
    /// the unmanaged path.
    /// </summary>
    private readonly ShutdownOrchestrator _shutdownOrchestrator = new();

    /// <summary>
    /// Created in the constructor only when the bootstrapper produced a CameraStreamManager.
    /// EnqueueScreenSwitch reports every queued screen request to it before the request is applied.
    /// </summary>
    private readonly CameraAutoShowController _cameraAutoShowController;
    /// <summary>
    /// Lazy wrappers set by ConfigureDeferredWebManagers. EnsureWebAppManager and
    /// EnsureWebserverManager materialise them on first need.
    /// </summary>
    private Lazy<WebAppManager> _deferredWebAppManager;
    private Lazy<WebserverManager> _deferredWebserverManager;
    internal float[] defaultLedColors;
    /// <summary>
    /// Replaced by the key-monitoring callback passed in Run each time modifiers are reported, just
    /// before the default LED colors are reapplied.
    /// </summary>
    private BindingModifiers bindingModifiers;
    /// <summary>
    /// Starts equal to StartupWizardShown and is cleared by the first successful
    /// TryAcquireGuidedTourTicket, so the tour ticket is handed out at most once per run.
    /// </summary>
    private bool guidedTourPending;
    /// <summary>
    /// Fallback storage behind KeyMonitorTask and KeyMonitorCancellation while InputController is
    /// null. Stop and Dispose read and clear these fields directly.
    /// </summary>
    private Task keyMonitorTask;
    private CancellationTokenSource keyMonitorCancellation;
    internal SystemMediaTransportReporter systemMediaReporter;
    internal WindowsMediaAudioProvider windowsMediaAudioProvider;
    private Macros.MacroHandler _macroHandler;
    internal EliteG19s.Service.RemoteControl _remoteControl;
    private WindowsRaceOverlay raceOverlay;

    /// <summary>
    /// Guards replacement of the two Lazy factories and the final publication of WebAppManager and
    /// WebserverManager.
    /// </summary>
    private readonly object _optionalManagerLock = new object();
    /// <summary>
    /// Handed to the named pipe host in StartRemoteControlService. Stop sets it, and Dispose
    /// releases it.
    /// </summary>
    private readonly AutoResetEvent _killRemoteControl = new AutoResetEvent(false);
    /// <summary>
    /// Its token is checked by the update loop every frame and handed to services through
    /// ExitAppCancellationToken. Stop cancels it as its next-to-last step, before OnStop fires.
    /// </summary>
    private readonly CancellationTokenSource exitAppCancellationTokenSource = new CancellationTokenSource();
    private readonly object guidedTourLock = new object();
    internal TaskCompletionSource<bool> servicesStartedTask = new TaskCompletionSource<bool>();
    /// <summary>
    /// Order used by SwitchScreen(int delta) to cycle the first display: index 0 is "Status" and
    /// the last index is "AudioVisualization".
    /// </summary>
    private readonly string[] flippableScreens = new[] { "Status", "Orrery", "News", "AudioVisualization" };

    /// <summary>
    /// Raised once, as the last step of Stop, after the options are saved and the exit token is
    /// cancelled.
    /// </summary>
    public event EventHandler OnStop;
    public event EventHandler<AudioProviderChangedEventArgs> AudioProviderChanged;

    /// <summary>
    /// The order of these steps matters. DisplayManager must exist before VrOverlayController,
    /// which takes it. ServiceBootstrapper then runs with this instance, and only after it returns
    /// are CameraStreamManager and StatusManager read to build the camera controller and wire the
    /// overlay. startupWizardShown also seeds the guided-tour flag.
    /// </summary>
    public ScreenManager(Version currentVersion, string[] args, ISplashScreen splash, bool startupWizardShown = false)
    {
        CurrentVersion = currentVersion;
        StartupWizardShown = startupWizardShown;
        guidedTourPending = StartupWizardShown;
        DisplayManager = new DisplayManager(this);
        VrOverlay = new VrOverlayController(this, DisplayManager);
        ServiceBootstrapper.InitializeServices(this, currentVersion, args, splash, startupWizardShown);
        // The controller gets a snapshot delegate so it can enumerate displays without holding
        // displaysLocker, the SwitchScreen method to request screens, and a getter that re-reads
        // Options.Camera.Activity on every call, so option changes reach it without rebuilding it.
        _cameraAutoShowController = CameraStreamManager == null
            ? null
            : new CameraAutoShowController(CameraStreamManager, GetDisplaySnapshot, SwitchScreen, () => Options?.Camera?.Activity);
        CameraStreamManager?.RefreshActivityState();
        // AttachStatusManager exists only on the concrete VrOverlayController, so any other
        // IVrOverlayBoundary implementation skips this wiring.
        if (VrOverlay is VrOverlayController vrOverlayController)
        {
            vrOverlayController.AttachStatusManager(StatusManager);
        }
    }

    /// <summary>
    /// Read across threads. The update loop tests the flag once per frame, so clearing it ends the
    /// loop after the cycle in progress.
    /// </summary>
    internal bool IsRunning
    {
        get => isRunning;
        set => isRunning = value;
    }

    public Version CurrentVersion { get; private set; }
    /// <summary>
    /// Stays None until SignalToStop(reason) is called. Quit does not change it.
    /// </summary>
    public StopReason RequestedStopReason { get; private set; } = StopReason.None;

    public EliteG19sOptions Options { get; internal set; }
    public ElitePreferenceReader PreferenceReader { get; internal set; }

    public Calbelia.CalbeliaManager CalbeliaManager { get; internal set; }

    public GameActionExecutor? GameActionExecutor { get; internal set; }

    public PhilipsHueManager PhilipsHueManager { get; internal set; }

    public AmbilightProvider AmbilightProvider { get; internal set; }

    public DiscordManager DiscordManager { get; internal set; }

    public FastFourierCollector FastFourierCollector { get; internal set; }

    public RadioManager RadioManager { get; internal set; }

    public MusicPlayer MusicPlayer { get; internal set; }

    internal EDDBInfo.NavRouteSystemCache NavRouteSystemCache { get; set; }

    public SpotifyManager SpotifyManager { get; internal set; }

    public AudioProvider AudioProvider { get; internal set; }

    public JournalWatcherManager JournalWatcherManager { get; internal set; }

    public PictureConverter.PictureFolderWatcher PictureFolderWatcher { get; internal set; }

    public GPS.GPSManager GPSManager { get; internal set; }
    public GPS.RaceExperienceOrchestrator? RaceExperience { get; internal set; }

    public AlarmManager AlarmManager { get; internal set; }

    public StatusManager StatusManager { get; internal set; }

    public SpaceTrafficControl.TrafficManager SpaceTrafficManager { get; internal set; }

    public WebAppManager WebAppManager { get; internal set; }

    public WebserverManager WebserverManager { get; internal set; }

    public AudioDeviceManager AudioDeviceManager { get; internal set; }

    public SpaceTrafficControl.Actor CurrentSpaceTalker { get; internal set; }

    internal SharpDXManager DXManager { get; set; }

    public AudioMetadataRetriever AudioMetadataRetriever { get; internal set; }

    public EliteG19s.Memories.MemoryManager MemoryManager { get; internal set; }

    public EdgeTTS.TTSManager TTSManager { get; internal set; }

    public CommodityManager CommodityManager { get; internal set; }

    public CancellationToken ExitAppCancellationToken => exitAppCancellationTokenSource.Token;

    internal DisplayManager DisplayManager { get; }

    internal List<Display> Displays => DisplayManager.Displays;

    public BassShakerManager BassShakerManager { get; internal set; }
    public EliteG19s.CameraFeed.CameraStreamManager CameraStreamManager { get; internal set; }

    /// <summary>
    /// This is the DisplayManager's own lock. The methods here that walk Displays or pick a display
    /// take it, so they do not interleave with display-list changes made under the same object.
    /// </summary>
    private object displaysLocker => DisplayManager.DisplaysLocker;

    /// <summary>
    /// Wraps the Windows multimedia timer-resolution call. Run requests 1 ms before starting the
    /// loop, and the loop's finally block calls timeEndPeriod(1), so the request and its release
    /// stay paired.
    /// </summary>
    private static uint timeBeginPeriod(uint uMilliseconds)
    {
        return NativeMethods.timeBeginPeriod(uMilliseconds);
    }

    private static uint timeEndPeriod(uint uMilliseconds)
    {
        return NativeMethods.timeEndPeriod(uMilliseconds);
    }

    public bool StartupWizardShown { get; }

    public EliteG19s.Mqtt.MqttManager MqttManager { get; internal set; }
    public EliteG19s.Api.ApiManager ApiManager { get; internal set; }
    public EliteG19s.Webhooks.WebhookManager WebhookManager { get; internal set; }
    public IVrOverlayBoundary VrOverlay { get; }

    /// <summary>
    /// Once InputController exists, the task lives there. Before that, it is kept in
    /// keyMonitorTask. A value stored before the controller was assigned is no longer returned by
    /// the getter afterwards.
    /// </summary>
    internal Task KeyMonitorTask
    {
        get => InputController?.KeyMonitorTask ?? keyMonitorTask;
        set
        {
            if (InputController != null)
                InputController.KeyMonitorTask = value;
            else
                keyMonitorTask = value;
        }
    }

    /// <summary>
    /// Follows the same split as KeyMonitorTask: it delegates to InputController when present and
    /// otherwise uses the local keyMonitorCancellation field.
    /// </summary>
    internal CancellationTokenSource KeyMonitorCancellation
    {
        get => InputController?.KeyMonitorCancellation ?? keyMonitorCancellation;
        set
        {
            if (InputController != null)
                InputController.KeyMonitorCancellation = value;
            else
                keyMonitorCancellation = value;
        }
    }

    internal AutoResetEvent KillRemoteControl => _killRemoteControl;

    internal CancellationTokenSource ExitAppCancellationTokenSource => exitAppCancellationTokenSource;

    // Do not hand runtime manager instances to extracted controllers while the original dependency
    // wiring may still be assigning ScreenManager fields. Keep these message-time dependencies
    // readable through ScreenManager until the constructor has finished initializing the agent.
    internal Macros.MacroHandler MacroHandler => InputController?.MacroHandler ?? _macroHandler;

    internal AudioController AudioController { get; set; }

    internal LightingController LightingController { get; set; }

    internal InputController InputController { get; set; }

    internal PopupManager PopupManager { get; set; }

    /// <summary>
    /// A null factory clears that slot, so the matching Ensure method then returns null.
    /// ExecutionAndPublication runs each factory at most once even when several threads call Ensure
    /// together. The Lazy keeps its first result, including a null one. A factory exception is
    /// cached and rethrown on later reads.
    /// </summary>
    internal void ConfigureDeferredWebManagers(Func<WebAppManager> webAppManagerFactory, Func<WebserverManager> webserverManagerFactory)
    {
        lock (_optionalManagerLock)
        {
            _deferredWebAppManager = webAppManagerFactory == null
                ? null
                : new Lazy<WebAppManager>(webAppManagerFactory, LazyThreadSafetyMode.ExecutionAndPublication);
            _deferredWebserverManager = webserverManagerFactory == null
                ? null
                : new Lazy<WebserverManager>(webserverManagerFactory, LazyThreadSafetyMode.ExecutionAndPublication);
        }
    }

    /// <summary>
    /// Returns the existing property without locking when it is set. Otherwise it materialises the
    /// Lazy outside the lock, so a slow factory does not hold _optionalManagerLock, and then
    /// publishes with ??= under the lock. If WebAppManager was assigned meanwhile, that instance is
    /// kept and returned, and the Lazy's instance is not stored.
    /// </summary>
    internal WebAppManager EnsureWebAppManager()
    {
        if (WebAppManager != null)
            return WebAppManager;

        // Copied to a local so a concurrent ConfigureDeferredWebManagers cannot swap the factory
        // between the null check and the Value read.
        var factory = _deferredWebAppManager;
        if (factory == null)
            return null;

        var manager = factory.Value;
        if (manager == null)
            return null;

        lock (_optionalManagerLock)
        {
            return WebAppManager ??= manager;
        }
    }

    /// <summary>
    /// Follows the same fast path, out-of-lock creation and ??= publication as EnsureWebAppManager,
    /// using the webserver factory.
    /// </summary>
    internal WebserverManager EnsureWebserverManager()
    {
        if (WebserverManager != null)
            return WebserverManager;

        var factory = _deferredWebserverManager;
        if (factory == null)
            return null;

        var manager = factory.Value;
        if (manager == null)
            return null;

        lock (_optionalManagerLock)
        {
            return WebserverManager ??= manager;
        }
    }

    public void WithDisplays<T>(Action<T> action) where T : Display
    {
        DisplayManager.ForEachDisplay(action);
    }

    public void WithDisplays(Action<Display> action)
    {
        DisplayManager.ForEachDisplay(action);
    }

    /// <summary>
    /// Every display's LargeStatusScreen, where one exists, is told to start preserving its page
    /// state. CompleteFsdJumpPageStatePreservation is the matching end call and reaches the same
    /// screens.
    /// </summary>
    internal void BeginFsdJumpPageStatePreservation()
    {
        WithDisplays((display) =>
        {
            display.FindScreen<LargeStatusScreen>()?.BeginFsdJumpPageStatePreservation();
        });
    }

    internal void CompleteFsdJumpPageStatePreservation()
    {
        WithDisplays((display) =>
        {
            display.FindScreen<LargeStatusScreen>()?.CompleteFsdJumpPageStatePreservation();
        });
    }

    public void CheckAmbilight()
    {
        LightingController?.CheckAmbilight();
    }

    internal void AddDisplay(Display display)
    {
        DisplayManager.AddDisplay(display);
    }

    /// <summary>
    /// Returns immediately only when Options exists and FocusOnGameStart is false, so null Options
    /// still focuses. The work runs on the thread pool, so delays do not block the caller's thread.
    /// Discovery tries up to maxRetries times with 1 s waits between failures. Once a window is
    /// found, focus is re-asserted every 500 ms for secondsToRefocus seconds. Example: maxRetries 5
    /// and secondsToRefocus 10 give up to four 1 s waits, then about 20 focus attempts.
    /// </summary>
    public async Task FocusEliteWindowAsync(int maxRetries, int secondsToRefocus)
    {
        if (Options?.FocusOnGameStart == false)
        {
            return;
        }

        // The VR overlay leaves monitor mode before any search starts, even if no game window is
        // later found.
        VrOverlay.ExitMonitorMode();

        await Task.Run(async () =>
        {
            try
            {
                IntPtr target = IntPtr.Zero;

                for (int i = 0; i < maxRetries; i++)
                {
                    try
                    {
                        // If we don't have a valid target, (re)discover it.
                        if (target == IntPtr.Zero || !NativeMethods.IsWindow(target) || (!NativeMethods.IsWindowVisible(target) && !NativeMethods.IsIconic(target)))
                        {
                            target = WindowHelper.FindEliteWindow();
                            if (target == IntPtr.Zero)
                            {
                                if (i < maxRetries - 1)
                                {
                                    try { await Task.Delay(1000); } catch { }
                                }
                                continue; // retry discovery
                            }
                        }

                        // Reaching the end of this timed loop returns from the method, so a found
                        // window uses up one attempt and the remaining retries are not used.
                        var stopAt = DateTime.UtcNow.AddSeconds(secondsToRefocus);
                        while (DateTime.UtcNow < stopAt)
                        {
                            try
                            {
                                // Ensure target still valid
                                if (target == IntPtr.Zero || !NativeMethods.IsWindow(target) || (!NativeMethods.IsWindowVisible(target) && !NativeMethods.IsIconic(target)))
                                {
                                    target = WindowHelper.FindEliteWindow();
                                    if (target == IntPtr.Zero)
                                    {
                                        // give up if window has completely gone
                                        return;
                                    }
                                }

                                // Restore if minimized, then attempt to bring to front.
                                var wasMinimized = NativeMethods.IsIconic(target);
                                // A minimized window is restored first, so the bring-to-front
                                // attempt below works on a non-iconic window.
                                if (wasMinimized)
                                    NativeMethods.ShowWindowAsync(target, (int)ShowWindowCommands.SW_RESTORE);

                                NativeMethods.TryBringWindowToFront(target);
                            }
                            catch (Exception innerEx)
                            {
                                Trace.TraceWarning($"ScreenManager: focus attempt failed during refocus period: {innerEx.Message}");
                            }

                            // This pause sets the re-assert rate. A failed attempt is only logged,
                            // and the loop keeps trying until the deadline.
                            try { await Task.Delay(500); } catch { }
                        }

                        // Successfully completed refocus loop (it may have exited early)
                        return;
                    }
                    catch (Exception attemptEx)
                    {
                        // An exception outside the timed loop, for example during discovery, costs
                        // one attempt and falls through to the 1 s wait below.
                        Trace.TraceWarning($"ScreenManager: focus attempt failed: {attemptEx.Message}");
                    }

                    if (i < maxRetries - 1)
                    {
                        try { await Task.Delay(1000); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("ScreenManager: error focusing Elite window: " + ex.Message);
                Trace.TraceInformation(ex.ToString());
            }
        });
    }

    public void SetLedColors(EliteG19s.Options.CalbeliaKeyBindingOptions options)
    {
        LightingController?.SetLedColors(options);
    }

    public void SetCalbeliaLedDefaultColors()
    {
        LightingController?.SetCalbeliaLedDefaultColors();
    }

    /// <summary>
    /// Reads the generic overlay's IsEnabled flag under displaysLocker, so the read does not
    /// interleave with display changes made under that lock.
    /// </summary>
    internal bool IsSteamVROverlayEnabled()
    {
        lock (displaysLocker)
        {
            return VrOverlay.IsEnabled;
        }
    }

    /// <summary>
    /// ShouldShowDesktopOverlay decides from the overlay state and this update. On show, the 2D
    /// overlay is created lazily and only when RaceOverlay2D is enabled. A failed Initialize
    /// disposes it and leaves the field null, so the next update tries again. On hide, it is hidden
    /// and disposed only when ShouldDisposeDesktopOverlay agrees, so a merely hidden overlay can be
    /// shown again without rebuilding.
    /// </summary>
    internal void OnGPSUpdate(object sender, UpdateReceivedEventArgs e)
    {
        var overlayActive = IsSteamVROverlayEnabled();
        var presentation = RaceExperience?.GetCurrentPresentation();
        var shouldShowOverlay = RaceWaypointVisibilityPolicy.ShouldShowDesktopOverlay(overlayActive, e);
        if (shouldShowOverlay)
        {
            if (raceOverlay == null)
            {
                if (!Options.RaceOverlay2D.Enabled)
                    return;
                raceOverlay = new WindowsRaceOverlay(Options.RaceOverlay2D);
                if (raceOverlay.Initialize())
                {
                    raceOverlay.Show();
                    Trace.TraceInformation("[RaceWaypoint2D] Overlay created and shown");
                }
                else
                {
                    raceOverlay.Dispose();
                    raceOverlay = null;
                    return;
                }
            }
            else if (!raceOverlay.IsVisible)
            {
                raceOverlay.Show();
            }
            // Each shown update pushes the race presentation first and then the position from this
            // GPS sample. PerformUpdateCycle also refreshes the position every frame from
            // GPSManager.LastInterpolated.
            raceOverlay.UpdatePresentation(presentation);
            raceOverlay.UpdatePosition(e.Heading, e.BearingToNextWaypoint, e.DistanceToNextWaypoint, StatusManager?.CurrentMotionAttitude);
        }
        else
        {
            // The race is read null-tolerantly here, so a null update reaches the dispose policy
            // with a null race.
            var shouldDispose = RaceWaypointVisibilityPolicy.ShouldDisposeDesktopOverlay(overlayActive, e?.Race);
            if (raceOverlay != null)
            {
                if (raceOverlay.IsVisible)
                    raceOverlay.Hide();
                if (shouldDispose)
                {
                    Trace.TraceInformation("[RaceWaypoint2D] Overlay disposed");
                    raceOverlay.Dispose();
                    raceOverlay = null;
                }
            }
        }
    }

    /// <summary>
    /// For each display, the policy looks at the current screen name and whether a "Race" screen
    /// exists. The switch is only queued and takes effect on the next update cycle.
    /// </summary>
    internal void OnRaceGotoStart(object sender, RaceGotoStartEventArgs e)
    {
        lock (displaysLocker)
        {
            foreach (var display in Displays)
            {
                if (display != null)
                {
                    var currentScreen = display.CurrentScreen?.Name;
                    if (RaceScreenActivationPolicy.ShouldAutoActivateDedicatedRaceScreen(currentScreen, display.Screens.ContainsKey("Race")))
                    {
                        SwitchScreen(display, "Race");
                    }
                }
            }
        }
    }

    /// <summary>
    /// This handles an explicit request. The policy picks a name from whether the display has
    /// "Race" and "GPS" screens, and a null or blank result queues nothing.
    /// </summary>
    internal void ActivateRaceScreen(Display display)
    {
        if (display == null)
            return;

        var targetScreen = RaceScreenActivationPolicy.GetExplicitActivationScreenName(
            display.Screens.ContainsKey("Race"),
            display.Screens.ContainsKey("GPS"));

        if (!string.IsNullOrWhiteSpace(targetScreen))
        {
            SwitchScreen(display, targetScreen);
        }
    }

    public void EnableSteamVROverlay()
    {
        DisplayManager.EnableSteamVROverlay(null);
    }

    public void DisableSteamVROverlay()
    {
        DisplayManager.DisableSteamVROverlay();
    }

    /// <summary>
    /// Registration is synced before enabling, while the disable paths sync after disabling.
    /// ShouldOpenXRApiLayerBeRegistered reads only the saved SteamVRDisplay.IsEnabled option, so
    /// the sync reflects that option, not whether an overlay is running.
    /// </summary>
    public void EnableOpenXROverlay()
    {
        SyncOpenXRApiLayerRegistration();
        DisplayManager.EnableOpenXROverlay(null);
    }

    public void DisableOpenXROverlay()
    {
        DisplayManager.DisableOpenXROverlay();
        SyncOpenXRApiLayerRegistration();
    }

    public void EnableVROverlay()
    {
        SyncOpenXRApiLayerRegistration();
        DisplayManager.EnableVROverlay(null);
    }

    /// <summary>
    /// Builds one key=value line for logs. Target FPS defaults to 30 when unset and is clamped to
    /// at least 1. Missing SteamVR display options give a fallback cadence with n/a fields. The
    /// result has the shape "&lt;cadence&gt;, vrOverlayEnabled=yes, openxrDisplays=1,
    /// steamVrDisplays=0, &lt;runtime summary&gt;", with the counts taken from one DisplayManager
    /// snapshot and formatted invariantly.
    /// </summary>
    internal string BuildVrOverlayOnsetDiagnosticSummary()
    {
        var globalTargetFps = Math.Max(1, Options?.TargetFPS ?? 30);
        var steamVr = Options?.DisplayOptions?.SteamVRDisplay;
        var cadence = steamVr?.DescribeCadenceSettings(globalTargetFps)
            ?? $"globalTargetFps={globalTargetFps.ToString(CultureInfo.InvariantCulture)}, vrDisplayEveryFrame=n/a, runtimePreference=n/a";

        var displayCounts = DisplayManager.SnapshotDisplays(displays => (
            OpenXr: displays.OfType<OpenXR.OpenXRLayerDisplay>().Count(),
            SteamVr: displays.OfType<SteamVRDisplay>().Count()));
        var vrOverlay = VrOverlay as VrOverlayController;
        var runtimeSummary = vrOverlay?.BuildRuntimeDiagnosticSummary() ?? "vrTransformRouting=unavailable";

        return $"{cadence}, " +
               $"vrOverlayEnabled={(DisplayManager.IsVROverlayEnabled() ? "yes" : "no")}, " +
               $"openxrDisplays={displayCounts.OpenXr.ToString(CultureInfo.InvariantCulture)}, " +
               $"steamVrDisplays={displayCounts.SteamVr.ToString(CultureInfo.InvariantCulture)}, " +
               runtimeSummary;
    }

    public void DisableVROverlay()
    {
        DisplayManager.DisableVROverlay();
        SyncOpenXRApiLayerRegistration();
    }

    /// <summary>
    /// Null options or a missing SteamVRDisplay section yield false, which makes
    /// SyncOpenXRApiLayerRegistration remove the registration.
    /// </summary>
    internal static bool ShouldOpenXRApiLayerBeRegistered(EliteG19sOptions? options)
    {
        if (options == null)
            return false;

        return options.DisplayOptions?.SteamVRDisplay?.IsEnabled == true;
    }

    /// <summary>
    /// Called by the VR enable and disable methods, so the registry follows the option each time an
    /// overlay is switched on or off.
    /// </summary>
    internal void SyncOpenXRApiLayerRegistration()
    {
        if (ShouldOpenXRApiLayerBeRegistered(Options))
            RegisterOpenXRApiLayer();
        else
            UnregisterOpenXRApiLayer();
    }

    /// <summary>
    /// With logging disabled, nothing happens and existing listeners stay. Verbose lets every event
    /// through, while the other setting passes only warning and error events.
    /// </summary>
    internal void EnableLog()
    {
        if (Options.Logging.IsEnabled)
        {
            SourceLevels level = Options.Logging.IsVerbose ? SourceLevels.Verbose : SourceLevels.Warning | SourceLevels.Error;
            ScreenManager.CreateLogTracelistener(CurrentVersion, level);
        }
    }

    /// <summary>
    /// Rotates log.txt to log.txt.bak, dropping any older .bak, then makes one file listener the
    /// only Trace listener and returns its path. If rotation throws, for example on a locked file,
    /// the user is told and log.N.txt is tried next; if that file exists, it is rotated the same
    /// way. Example: log.txt locked and log.1.txt absent means output goes to log.1.txt. After nine
    /// fallbacks the last path is used as it is.
    /// </summary>
    public static string? CreateLogTracelistener(Version appVersion, SourceLevels level)
    {
        string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EliteG19s");
        string logPath = Path.Combine(logFolder, "log.txt");
        int attempt = 1;
        while (File.Exists(logPath) && attempt < 10)
        {
            try
            {
                string backupPath = logPath + ".bak";
                File.Delete(backupPath);
                File.Move(logPath, logPath + ".bak");
                // After the Move, log.txt no longer exists, so the loop condition fails and
                // rotation ends.
                File.Delete(logPath);
            }
            catch
            {
                string alternativePath = Path.Combine(logFolder, $"log.{attempt++}.txt");
                MessageBox.Show($"Could not delete existing log file at {logPath}, will try file {alternativePath}.");
                logPath = alternativePath;
            }
        }
        Trace.AutoFlush = true;
        LogTraceListener listener = new LogTraceListener(logPath, "EliteG19s");
        // Clearing drops the default listeners, so trace output goes only to this file. AutoFlush,
        // set above, writes each entry at once.
        Trace.Listeners.Clear();
        Trace.Listeners.Add(listener);
        // The filter is attached through the collection by the listener's name, limiting the file
        // to the levels chosen by the caller.
        Trace.Listeners[listener.Name].Filter = new EventTypeFilter(level);
        Trace.WriteLine("Elite G19s Companion, version " + (appVersion?.ToString() ?? "<unknown>"));
        Trace.WriteLine("Windows version: " + Environment.OSVersion.VersionString);
        Trace.WriteLine($"Startup time: {DateTime.Now:o}");
        return logPath;
    }

    /// <summary>
    /// The check and the clear happen under one lock, so when several callers ask at once, only one
    /// gets true.
    /// </summary>
    internal bool TryAcquireGuidedTourTicket()
    {
        lock (guidedTourLock)
        {
            if (!guidedTourPending)
                return false;

            guidedTourPending = false;
            return true;
        }
    }

    /// <summary>
    /// Only each display's "News" screen is touched, whether it is the color or the mono ticker
    /// type. Displays are walked without displaysLocker.
    /// </summary>
    internal void LocalizeScreens(CultureInfo culture)
    {
        Displays.ForEach((d) =>
        {
            if (d.Screens.TryGetValue("News", out var tickerScreen))
            {
                if (tickerScreen is TickerScreen commonTicker)
                    commonTicker.Localize(culture);
                else if (tickerScreen is MonoScreens.GalnetTickerScreen monoTicker)
                    monoTicker.Localize(culture);
            }
        }
        );
    }

    /// <summary>
    /// Registers the color screen set on one display and returns its menu screen. Large-status,
    /// bass shaker, monitor mirror and camera screens are added only where the display type
    /// supports them. A RegularDisplay gets the guided What's New screen and other displays the
    /// plain one. Options.MonitorMirror, Options.WindowMirror and CameraStreamManager are read, so
    /// services must already be initialised.
    /// </summary>
    internal IMenuScreen InitializeColorScreens(Display display)
    {
        Trace.TraceInformation("Initializing Status screen");
        display.AddScreen(new EliteG19s.Screens.StatusScreen(display));
        if (display is LargeDisplay)
            display.AddScreen(new EliteG19s.Screens.LargeStatusScreen(display));
        if (EliteG19s.Screens.BassShakerTestEffectsScreen.IsSupportedDisplayType(display.GetType()))
            display.AddScreen(new EliteG19s.Screens.BassShakerTestEffectsScreen(display));
        if (EliteG19s.Screens.BassShakerSettingsScreen.IsSupportedDisplayType(display.GetType()))
            display.AddScreen(new EliteG19s.Screens.BassShakerSettingsScreen(display));

        Trace.TraceInformation("Initializing Orrery");
        display.AddScreen(new EliteG19s.Screens.OrreryScreen(display));

        Trace.TraceInformation("Initializing Ticker screen");
        display.AddScreen(new EliteG19s.Screens.TickerScreen(display));

        Trace.TraceInformation("Initializing RssItem screen");
        display.AddScreen(new EliteG19s.Screens.RssItemScreen(display));

        Trace.TraceInformation("Initializing AudioVisualization screens");
        display.AddScreen(new EliteG19s.Screens.AudioVisualizationScreen(display));

        Trace.TraceInformation("Initializing About and donate screens");
        display.AddScreen(new EliteG19s.Screens.AboutScreen(display));
        display.AddScreen(new EliteG19s.Screens.DonateScreen(display));
        display.AddScreen(new EliteG19s.Screens.GPSScreen(display));
        display.AddScreen(new EliteG19s.Screens.RaceScreen(display));

        Trace.TraceInformation("Initializing Motion Telemetry screen");
        display.AddScreen(new EliteG19s.Screens.MotionTelemetryScreen(display));


        if (EliteG19s.Screens.MonitorMirrorScreen.IsSupportedDisplay(display))
        {
            var monitorMirrorScreen = new EliteG19s.Screens.MonitorMirrorScreen(display, Options.MonitorMirror);
            display.AddScreen(monitorMirrorScreen);
        }

        if (EliteG19s.Screens.CameraScreen.IsSupportedDisplay(display))
        {
            display.AddScreen(new EliteG19s.Screens.CameraScreen(display, CameraStreamManager));
        }

        display.AddScreen(new EliteG19s.Screens.WindowMirrorScreen(display, Options.WindowMirror));

        Trace.TraceInformation("Initializing WebView screen");
        display.AddScreen(new EliteG19s.Screens.WebViewScreen(display));

        Trace.TraceInformation("Initializing Menu screen");
        var menu = display.AddScreen(new EliteG19s.Screens.ColorMenuScreen(display));

        Trace.TraceInformation("Initializing What's New screen");
        if (display is RegularDisplay)
            display.AddScreen(new EliteG19s.Screens.GuidedWhatsNewScreen(display));
        else
            display.AddScreen(new EliteG19s.Screens.WhatsNewScreen(display));

        return menu;
    }

    /// <summary>
    /// Picks each display's start screen and queues it. The precedence runs from the global
    /// InitialScreen, to a large display's saved ActiveScreen with its saved parameters, to the
    /// next saved Calbelia entry for other displays. After the wizard, What's New replaces the
    /// choice and receives the chosen name as its options, and the menu starts closed. Unknown
    /// names then fall back to the default.
    /// </summary>
    internal void SwitchToFirstScreens()
    {
        lock (displaysLocker)
        {
            // monoPos counts only non-large displays that consumed a saved Calbelia entry. Saved
            // Calbelia options are therefore matched to displays by their order in the list.
            int monoPos = 0;
            // Null when no Calbelia displays were saved, in which case every non-large display
            // uses the global defaults.
            var ledDisplays = Options.DisplayOptions.CalbeliaDisplays?.ToArray();

            foreach (var display in Displays)
            {
                string initialScreen = Options.DisplayOptions.InitialScreen;
                IEnumerable<string> screenOptions = null;
                bool startWithMenu = Options.DisplayOptions.StartWithMenuOpen;

                if (display is LargeDisplay large)
                {
                    if (large.Options?.ActiveScreen != null)
                    {
                        initialScreen = large.Options.ActiveScreen;
                        if (large.Options.Screens != null && large.Options.Screens.TryGetValue(initialScreen, out var screenSettings))
                        {
                            screenOptions = screenSettings;
                        }
                    }
                }
                else if (ledDisplays != null && ledDisplays.Length > monoPos)
                {
                    var monoOption = ledDisplays[monoPos];
                    // A null saved ActiveScreen falls back to the global default, and saved
                    // parameters are then looked up under that resolved name.
                    initialScreen = monoOption.ActiveScreen ?? Options.DisplayOptions.InitialScreen;
                    if (monoOption.Screens != null && monoOption.Screens.TryGetValue(initialScreen, out var screenSettings))
                    {
                        screenOptions = screenSettings;
                    }
                    monoPos++;
                }

                // If this is the first time running or version changed, force 'What's New'
                if (StartupWizardShown)
                {
                    // The What's New override applies only when the display has a "WhatsNew"
                    // screen that takes string options. Otherwise the screen computed above
                    // stands.
                    if (display.Screens.TryGetValue("WhatsNew", out var whatsNewScreen))
                    {
                        if (whatsNewScreen is IScreen<string> whatsNew)
                        {
                            whatsNew.Options = initialScreen;
                            initialScreen = "WhatsNew";
                            startWithMenu = false;
                        }
                    }
                }

                // A name the display lacks falls back to the global default. That default is not
                // itself checked against the display here.
                if (string.IsNullOrEmpty(initialScreen) || !display.Screens.ContainsKey(initialScreen))
                    initialScreen = Options.DisplayOptions.InitialScreen;

                if ("RssItem" == initialScreen) // this can't show without config
                    initialScreen = "News";

                // Example: a saved ActiveScreen of "WhatsNew" from an earlier session, with no
                // wizard this run, resolves to the global default instead.
                if (!StartupWizardShown && "WhatsNew" == initialScreen)
                    initialScreen = Options.DisplayOptions.InitialScreen;

                // The request is only queued and is applied on the next update cycle. TOptions is
                // inferred as IEnumerable<string>, and screenOptions may be null.
                SwitchScreen(display, initialScreen, screenOptions, startWithMenu);
            }
        }
    }

    /// <summary>
    /// Registers the mono screen set and returns its menu screen. The Galnet ticker is added only
    /// when enabled, and one RssTickerScreen is added per configured ticker using that ticker's
    /// name and URL; an empty list adds none.
    /// </summary>
    internal IMenuScreen InitializeMonoScreens(Display display)
    {
        Trace.TraceInformation("Initializing Status screen");
        display.AddScreen(new MonoScreens.StatusScreen(display));

        Trace.TraceInformation("Initializing Audio Visualization screen");
        display.AddScreen(new MonoScreens.AudioVisualizationScreen(display));

        Trace.TraceInformation("Initializing Ticker screens");
        if (Options.NewsTicker.IsShowGalnetTicker)
            display.AddScreen(new MonoScreens.GalnetTickerScreen(display));

        Trace.TraceInformation("Initializing Rss Tickers");
        var rssTickers = Options.NewsTicker.ScreenTickers;
        if (rssTickers.Any())
        {
            foreach (var rssTicker in rssTickers)
            {
                Trace.TraceInformation("Initializing Ticker: " + rssTicker.Name);
                display.AddScreen(new MonoScreens.RssTickerScreen(display, rssTicker.Name, rssTicker.Url));
            }
        }

        Trace.TraceInformation("Initializing Rss Item Screen");
        display.AddScreen(new MonoScreens.RssItemScreen(display));

        Trace.TraceInformation("Initializing About and donate screens");
        display.AddScreen(new MonoScreens.AboutScreen(display));
        display.AddScreen(new MonoScreens.DonateScreen(display));

        Trace.TraceInformation("Initializing GPS screen");
        display.AddScreen(new MonoScreens.GPSScreen(display));

        Trace.TraceInformation("Initializing Motion Telemetry screen");
        display.AddScreen(new MonoScreens.MotionTelemetryScreen(display));

        Trace.TraceInformation("Initializing Menu screen");
        var menu = display.AddScreen(new MonoScreens.MonoMenuScreen(display));

        Trace.TraceInformation("Initializing What's New screen");
        display.AddScreen(new MonoScreens.WhatsNewScreen(display));

        return menu;
    }

    internal static bool HasCommanderIdentity(
        Commander? commander,
        string? name,
        string? frontierId,
        string? platform)
    {
        // A non-null commander matches only with the same name, frontierId and platform (ordinal),
        // so a different commander on the same platform counts as a new one.
        return commander != null
            && string.Equals(commander.Name, name, StringComparison.Ordinal)
            && string.Equals(commander.FrontierId, frontierId, StringComparison.Ordinal)
            && string.Equals(commander.Platform, platform, StringComparison.Ordinal);
    }

    /// <summary>
    /// Does nothing when the identity is unchanged. Otherwise it updates the saved LastCommander,
    /// the traffic manager's name, the memory record and the journal watcher's current commander,
    /// without stopping any monitoring. SetCommanderName calls it as its first step.
    /// </summary>
    internal void SeedCommanderIdentity(
        string? name,
        string? frontierId,
        string? platform)
    {
        if (HasCommanderIdentity(Options.LastCommander, name, frontierId, platform))
            return;

        var newCommander = new Commander(name, frontierId, platform);
        Options.LastCommander = newCommander;
        SpaceTrafficManager.CommanderName = name;
        MemoryManager.SetCommanderName(name, frontierId, platform);
        JournalWatcherManager.SeedCurrentCommander(newCommander);
    }

    /// <summary>
    /// Runs the full switch in this order: seed identity, stop status monitoring, stop journal
    /// watching only for a non-PC commander, clear status, set the journal watcher's commander,
    /// notify MQTT, test the profile, update location only if the test passed, then restart
    /// monitoring. Example: switching between two PC commanders keeps journal watching running,
    /// while switching to a console commander stops it.
    /// </summary>
    public async Task SetCommanderName(string? name, string? frontierId, string? platform)
    {
        if (HasCommanderIdentity(Options.LastCommander, name, frontierId, platform))
            return;

        var newCommander = new Commander(name, frontierId, platform);

        if (string.IsNullOrEmpty(name))
        {
            Trace.TraceInformation("Switching to an unnamed CMDR profile");
        }
        else
        {
            Trace.TraceInformation("Switching to CMDR " + name + " on " + platform);
        }

        SeedCommanderIdentity(name, frontierId, platform);
        await StatusManager.StopMonitoring();
        if (!newCommander.IsPC)
            await JournalWatcherManager.StopWatching(ExitAppCancellationToken);

        StatusManager.ClearAll();
        await JournalWatcherManager.SetCurrentCommander(newCommander);
        if (MqttManager != null)
            await MqttManager.OnCommanderChanged();

        bool success = await StatusManager.TestProfile(ExitAppCancellationToken);
        if (success)
            await StatusManager.UpdateLocationByProfile(null);

        await StartMonitoring();
    }

    /// <summary>
    /// monitorCAPI is true when the remembered platform is empty or the status commander is not PC.
    /// Polling starts only when market data download is also allowed, but the returned value is
    /// monitorCAPI either way. Example: an empty platform with download disallowed returns true and
    /// starts nothing.
    /// </summary>
    public async Task<bool> StartMonitoring()
    {
        string? platformName = MemoryManager.Memory.Platform;

        bool monitorCAPI = string.IsNullOrEmpty(platformName) || !StatusManager.Commander.IsPC;

        if (monitorCAPI && MemoryManager.Memory.IsMarketDataDownloadAllowed)
        {
            Trace.TraceInformation("Monitor status through CAPI");
            await StatusManager.MonitorCAPI();
        }

        return monitorCAPI;
    }

    public void SimulateButton(Calbelia.CalbeliaButtons button, string displayType, int displayIndex)
    {
        InputController?.SimulateButton(button, displayType, displayIndex, CalbeliaManager);
    }

    /// <summary>
    /// InputController gets the first chance to handle the button. Only when it declines, or is
    /// null, do the volume buttons map to VolumeDown and VolumeUp; other buttons are ignored.
    /// </summary>
    internal void Calbelia_OnButtonDown(object sender, Calbelia.CalbeliaButtonEventArgs e)
    {
        bool inputHandled = InputController?.OnButtonDown(sender, e) ?? false;
        if (inputHandled)
        {
            return;
        }

        switch (e.Button)
        {
            case Calbelia.CalbeliaButtons.VolumeDown:
                VolumeDown();
                break;
            case Calbelia.CalbeliaButtons.VolumeUp:
                VolumeUp();
                break;
        }
    }

    /// <summary>
    /// Only clears isRunning, so the loop ends after its current cycle and calls Stop, while
    /// RequestedStopReason keeps its earlier value.
    /// </summary>
    public void Quit()
    {
        isRunning = false;
    }

    /// <summary>
    /// With displayType null and index 0, FindDisplay returns the first display, so only that one
    /// switches. The all-displays branch runs only when nothing matches, for example an unknown
    /// type "foo" or an index beyond the matching count.
    /// </summary>
    public void SwitchScreen(string screenName, string displayType = null, int displayIndex = 0)
    {
        lock (displaysLocker)
        {
            var display = FindDisplay(displayType, displayIndex);
            if (display != null)
            {
                SwitchScreen(display, screenName);
            }
            else
            {
                foreach (var d in Displays)
                {
                    SwitchScreen(d, screenName);
                }
            }
        }
    }

    internal void SwitchScreen(Display display, string screenName)
    {
        SwitchScreen(display, screenName, ScreenSwitchInitiator.Default);
    }

    /// <summary>
    /// A null display redirects to the name-only overload, which targets the first display. When
    /// the display returns no request, nothing is queued. Otherwise the initiator is stamped on the
    /// request before it is queued.
    /// </summary>
    internal void SwitchScreen(
        Display display,
        string screenName,
        ScreenSwitchInitiator initiator)
    {
        if (display is null)
        {
            SwitchScreen(screenName);
            return;
        }

        var request = display.CreateScreenSwitchRequest(screenName);
        if (request is not null)
        {
            request.Initiator = initiator;
            EnqueueScreenSwitch(request);
        }
    }

    /// <summary>
    /// Follows the same targeting rule as the non-generic name overload and carries the typed
    /// options on each queued request.
    /// </summary>
    public void SwitchScreen<TOptions>(string screenName, string displayType = null, int displayIndex = 0, TOptions options = null) where TOptions : class
    {
        lock (displaysLocker)
        {
            var display = FindDisplay(displayType, displayIndex);
            if (display != null)
            {
                SwitchScreen(display, screenName, options);
            }
            else
            {
                foreach (var d in Displays)
                {
                    SwitchScreen(d, screenName, options);
                }
            }
        }
    }

    /// <summary>
    /// The type is trimmed and lower-cased, so " SteamVR " matches "steamvr". displayIndex counts
    /// only matching displays, in list order: ("regular", 1) is the second RegularDisplay even if
    /// other displays sit between. A null or empty type matches all displays, and an unknown type
    /// matches none, giving null.
    /// </summary>
    internal Display FindDisplay(string displayType, int displayIndex)
    {
        lock (displaysLocker)
        {
            displayType = displayType?.Trim()?.ToLowerInvariant();
            var index = 0;

            foreach (var display in Displays)
            {
                bool isDisplayTypeMatch =
                    displayType switch
                    {
                        null or "" => true,
                        "regular" => display is RegularDisplay,
                        "calbelia" => display is CalbeliaDisplay,
                        "steamvr" => display is SteamVRDisplay,
                        "openxr" => display is OpenXR.OpenXRLayerDisplay,
                        "vr" => display is VRDisplay,
                        _ => false,
                    };

                if (isDisplayTypeMatch)
                {
                    if (index == displayIndex)
                    {
                        return display;
                    }
                    index++;
                }
            }
        }

        return null;
    }

    internal void SwitchScreen<TOptions>(Display display, string screenName, TOptions options = null, bool isInitialScreen = false)
        where TOptions : class
    {
        SwitchScreen(display, screenName, options, isInitialScreen, ScreenSwitchInitiator.Default);
    }

    /// <summary>
    /// Display may be null here. PerformSwitchScreen then applies the request to every display.
    /// </summary>
    internal void SwitchScreen<TOptions>(
        Display display,
        string screenName,
        TOptions options,
        bool isInitialScreen,
        ScreenSwitchInitiator initiator)
        where TOptions : class
    {
        EnqueueScreenSwitch(new ScreenSwitchRequest<TOptions>
        {
            Display = display,
            Name = screenName,
            Options = options,
            IsInitialScreen = isInitialScreen,
            Initiator = initiator,
        });
    }

    /// <summary>
    /// Cycles the first display through flippableScreens. A current screen outside the list counts
    /// as position 4. The result wraps once and is then clamped. Examples: "AudioVisualization" +1
    /// gives "Status", "Status" −1 gives "AudioVisualization", an unlisted screen +1 gives 5−4=1
    /// "Orrery", and "Status" −9 clamps to index 0. The first display is expected to have a current
    /// screen.
    /// </summary>
    public void SwitchScreen(int delta)
    {
        var first = Displays.FirstOrDefault();
        if (first == null)
            return;

        int i = 0;
        for (; i < flippableScreens.Length; i++)
        {
            if (first.CurrentScreen!.Name.Equals(flippableScreens[i], StringComparison.Ordinal))
                break;
        }

        i += delta;
        if (i < 0)
            i = Math.Max(0, flippableScreens.Length + i);
        if (i >= flippableScreens.Length)
            i = Math.Min(flippableScreens.Length - 1, i - flippableScreens.Length);

        SwitchScreen(first, flippableScreens[i]);
    }

    /// <summary>
    /// Called only from the queue drain in PerformUpdateCycle, so switches happen on the loop
    /// thread between frames. A request without a display is applied to each display in turn.
    /// </summary>
    private void PerformSwitchScreen(ScreenSwitchRequest request)
    {
        if (request == null)
        {
            return;
        }

        if (request.Display != null)
        {
            request.Display.PerformSwitchScreen(request);
        }
        else
        {
            foreach (var display in Displays)
            {
                display.PerformSwitchScreen(request);
            }
        }
    }

    /// <summary>
    /// Every switch path ends here. The camera controller hears about the request when it is
    /// queued, before the switch is applied on a later cycle.
    /// </summary>
    private void EnqueueScreenSwitch(ScreenSwitchRequest request)
    {
        if (request is null)
            return;

        _cameraAutoShowController?.NotifyScreenSwitchRequested(request);
        screenSwitchRequests.Enqueue(request);
    }

    /// <summary>
    /// Copies the list under the lock, so callers can enumerate without holding it and without
    /// seeing later changes.
    /// </summary>
    private IReadOnlyCollection<Display> GetDisplaySnapshot()
    {
        lock (displaysLocker)
        {
            return Displays.ToArray();
        }
    }

    /// <summary>
    /// Lets any thread enqueue. The update loop drains it in FIFO order each cycle, after the audio
    /// metadata step.
    /// </summary>
    private readonly ConcurrentQueue<ScreenSwitchRequest> screenSwitchRequests = new();

    public static bool UpdateWebControl()
    {
        return false;
    }

    public Display OpenNewWindow(RegularDisplayOptions options, bool isSwitchToInitialScreen)
    {
        return DisplayManager.OpenNewWindow(options, isSwitchToInitialScreen);
    }

    /// <summary>
    /// Dispatches on the runtime type. A VR display is rebuilt by disabling and re-enabling the
    /// overlay rather than through DisplayManager. Display types not listed here are left as they
    /// are.
    /// </summary>
    internal void RecreateDisplay(Display oldDisplay)
    {
        if (oldDisplay is RegularDisplay regularDisplay)
            RecreateDisplay(regularDisplay);
        else if (oldDisplay is CalbeliaDisplay calbeliaDisplay)
            RecreateDisplay(calbeliaDisplay);
        else if (oldDisplay is VRDisplay)
        {
            VrOverlay.Disable();
            VrOverlay.Enable();
        }
    }

    internal void RecreateDisplay(RegularDisplay oldDisplay)
    {
        DisplayManager.RecreateDisplay(oldDisplay);
    }

    internal void RecreateDisplay(CalbeliaDisplay oldDisplay)
    {
        DisplayManager.RecreateDisplay(oldDisplay);
    }

    internal void RecreateDisplay(VRDisplay oldDisplay)
    {
        DisplayManager.RecreateDisplay(oldDisplay);
    }

    internal void StartOnTopReplica(RegularDisplay display = null)
    {
        DisplayManager.StartOnTopReplica(display);
    }

    internal void OnWindowClosing(RegularDisplay display)
    {
        DisplayManager.OnWindowClosing(display);
    }

    public void RegisterHotKeys(IHotkeyManager hotkeyMgr)
    {
        InputController?.RegisterHotKeys(hotkeyMgr, CalbeliaManager, _remoteControl, GameActionExecutor, JournalWatcherManager, StatusManager, Options);
    }

    public async Task ExecuteDefaultMacroAsync(string macroName)
    {
        if (InputController != null)
        {
            await InputController.ExecuteDefaultMacroAsync(macroName);
        }
        else
        {
            Trace.TraceError($"Cannot execute default macro '{macroName}' because InputController is not initialized.");
        }
    }

    /// <summary>
    /// Brings the first RegularDisplay's window to the front, and does nothing when there is none.
    /// </summary>
    internal void Show()
    {
        RegularDisplay display = Displays.OfType<RegularDisplay>().FirstOrDefault();
        display?.Window.BringToFront();
    }

    internal void OrreryAction(Action<OrreryScreen> action)
    {
        var screens = FindScreens<OrreryScreen>();
        foreach (var screen in screens)
        {
            action(screen);
        }
    }

    /// <summary>
    /// Returns a lazy sequence that walks Displays when enumerated, without taking displaysLocker.
    /// </summary>
    public IEnumerable<TScreenType> FindScreens<TScreenType>()
    {
        return Displays.SelectMany(d => d.Screens.Values.OfType<TScreenType>());
    }

    /// <summary>
    /// Starts the frame loop on a LongRunning task and returns true immediately, then starts key
    /// monitoring and, when configured, VR autostart. TargetFPS is read once, so a later change
    /// does not alter the running loop. Example: a 10,000,000 ticks/s stopwatch at 30 fps gives
    /// 333,333 ticks per frame.
    /// </summary>
    public bool Run()
    {
        EliteG19s.Utilities.TimeProvider.Initialize();

        // Use a high-resolution timer for the update loop
        Timer timer = Timer.StartNew();
        int targetFps = Math.Max(1, Options?.TargetFPS ?? 30);

        try
        {
            // A failure to raise the timer resolution is ignored, and the loop runs with the
            // default resolution.
            timeBeginPeriod(1);
        }
        catch { }

        CancellationToken exitToken = exitAppCancellationTokenSource.Token;

        // Calculate target frame time in stopwatch ticks for spin-wait
        long frameIntervalTicks = (long)(Timer.Frequency / (double)targetFps);

        _ = Task.Factory.StartNew(
            async () =>
            {
                // Create a high-resolution waitable timer ONCE for this thread.
                // This avoids the overhead of create/dispose per iteration which was causing both latency
                // noise and resource leaks. The timer is configured per-iteration via SetDueTime.
                var hrTimer = new EliteG19s.Utilities.HighResolutionWaitableTimer();
                try
                {
                    // The schedule is anchored to absolute ticks and advances by a fixed interval,
                    // so a late frame does not shift later ones. After an overrun, sleepTicks is
                    // zero or negative and the next cycles run without waiting until the schedule
                    // catches up.
                    long nextFrameTick = timer.ElapsedTicks;

                    while (isRunning && !exitToken.IsCancellationRequested)
                    {
                        // Calculate next frame tick based on fixed interval
                        nextFrameTick += frameIntervalTicks;

                        // Use hybrid sleep: high-resolution timer + spin-wait for precision
                        long currentTick = timer.ElapsedTicks;
                        long sleepTicks = nextFrameTick - currentTick;

                        if (sleepTicks > 0)
                        {
                            // Convert stopwatch ticks to 100ns intervals (negative for relative time)
                            long timerInterval = -(sleepTicks * 10000000L / Timer.Frequency);

                            hrTimer.SetDueTime(timerInterval);
                            hrTimer.Wait();
                        }

                        // App time is read after the wait, so each cycle renders with the time it
                        // actually starts.
                        long renderTicks = EliteG19s.Utilities.TimeProvider.NowToAppTicks();
                        await PerformUpdateCycle(renderTicks);
                    }

                    // Every way of ending the loop, whether clearing isRunning or cancelling the
                    // exit token, reaches Stop here on the loop thread.
                    await Stop();
                }
                finally
                {
                    // Clean up the timer when the loop exits (app is closing)
                    try { hrTimer.Cancel(); } catch { }
                    try { hrTimer.Dispose(); } catch { }
                    try { timeEndPeriod(1); } catch { }
                }
            },
            exitToken,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default).ContinueWith(t =>
            {
                if (t.Exception != null)
                    Trace.TraceError("High-resolution loop faulted: " + t.Exception.Flatten().GetErrorMessage());
            });

        // The callback stores the reported modifiers and then reapplies the default Calbelia LED
        // colors.
        InputController?.StartKeyMonitoring(isRunning, Options, mod =>
        {
            bindingModifiers = mod;
            SetCalbeliaLedDefaultColors();
        });

        // Try to initialize VR overlay if SteamVR is configured to autostart
        if (Options.DisplayOptions.SteamVRDisplay.IsEnabled)
        {
            // Fire and forget with retry – SteamVR may not be ready at boot
            DisplayManager.StartVROverlayWithRetryAsync(exitToken).FireAndForget();
        }

        return true;
    }

    /// <summary>
    /// Runs one frame in a fixed order: audio metadata, queued screen switches, PhilipsHueManager,
    /// GPS tick, 2D overlay position, display rendering. Errors are caught here, so one bad frame
    /// does not end the loop; an access violation is the exception, as it stops the app.
    /// </summary>
    private async Task PerformUpdateCycle(long ticks)
    {
        try
        {
            if (isAudioInfoUpdateScheduled)
            {
                // The flag is cleared before the work, so an UpdateAudioInfo call during the push
                // is handled next frame. Several calls between frames collapse into one push.
                isAudioInfoUpdateScheduled = false;

                // Push metadata to Windows Media Controls if device not current and provider exists
                if (systemMediaReporter != null && AudioProvider != windowsMediaAudioProvider && AudioProvider != null)
                {
                    // Metadata goes to the system media controls only when a reporter exists and
                    // the current provider is not windowsMediaAudioProvider. The art snapshot is
                    // disposed right after the push.
                    using (var artSnapshot = AudioProvider.GetCurrentArtSnapshot())
                    {
                        systemMediaReporter.UpdateMetadata(
                            AudioProvider.CurrentTitle,
                            AudioProvider.CurrentArtist,
                            AudioProvider.CurrentAlbum,
                            artSnapshot);
                    }
                }

                var audioVizScreens = Displays.SelectMany(d => d.Screens.Values.OfType<IAudioVisualizationScreen>());
                foreach (var audioVizScreen in audioVizScreens)
                {
                    audioVizScreen.UpdateMetadata();
                }
            }

            // All pending switches are applied before rendering, so this frame already shows the
            // last requested screen.
            while (screenSwitchRequests.TryDequeue(out var request))
            {
                PerformSwitchScreen(request);
            }

            // Called every frame without a null check, so the bootstrapper must have set
            // PhilipsHueManager before Run.
            PhilipsHueManager.Update();

            // Drain GPS update re-dispatch queue
            if (GPSManager != null)
            {
                GPSManager.Tick();
            }

            // Refreshes the visible 2D overlay every frame from the interpolated GPS sample. A
            // negative distance is skipped, and failures are only logged as warnings.
            if (raceOverlay != null && raceOverlay.IsVisible)
            {
                try
                {
                    var current = GPSManager?.LastInterpolated;
                    if (current != null && current.DistanceToNextWaypoint >= 0)
                    {
                        raceOverlay.UpdatePosition(current.Heading, current.BearingToNextWaypoint, current.DistanceToNextWaypoint, StatusManager?.CurrentMotionAttitude);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning($"ScreenManager: failed to update 2D race overlay position: {ex.Message}");
                }
            }

            await DisplayManager.ProcessUpdateCycleAsync(ticks);
        }
        catch (DisplayException disEx)
        {
            Trace.TraceError("Display exception caught: " + disEx.GetErrorMessage());
            Trace.TraceInformation(disEx.ToString());

            // The failing display is stopped. A Direct2D recreate-target error rebuilds it through
            // RecreateDisplay; any other error queues it for removal while the remaining displays
            // keep running.
            var display = disEx.Display;
            display.Stop();
            if (disEx.InnerException is SharpDX.SharpDXException sde && sde.GetErrorMessage().Contains("[D2DERR_RECREATE_TARGET/RecreateTarget]"))
            {
                RecreateDisplay(display);
            }
            else
            {
                DisplayManager.QueueDisplayForRemoval(display);
            }
        }
        catch (AccessViolationException ave)
        {
            // Treated as fatal: the stack is logged and Stop runs from inside the loop. Stop
            // clears isRunning, so the loop then exits, and its own later call to Stop returns at
            // once through isStopped.
            Trace.TraceError("Access Violation Exception in Screenmanager.Run: " + ave.GetErrorMessage());
            // Print stack trace
            var stackTrace = new StackTrace(ave);
            Trace.Write(stackTrace.ToString());
            await Stop();
        }
        catch (Exception ex)
        {
            // Other exceptions are logged with their stack, and the next frame runs normally.
            Trace.TraceError("Exception caught in ScreenManager.Run loop: " + ex.GetErrorMessage());
            var stackTrace = new System.Diagnostics.StackTrace(ex);
            Trace.Write(stackTrace.ToString());
        }
    }

    internal async Task RemoveDisplay(Display display)
    {
        await DisplayManager.RemoveDisplay(display);
    }

    public void SetAudioProvider(AudioProvider newAudioProvider)
    {
        AudioController?.SetAudioProvider(newAudioProvider);
    }

    internal void RaiseAudioProviderChanged(AudioProvider previousProvider, AudioProvider currentProvider)
    {
        AudioProviderChanged?.Invoke(this, new AudioProviderChangedEventArgs(previousProvider, currentProvider));
    }

    public void ChangeVolume(float delta)
    {
        AudioController?.ChangeVolume(delta);
    }

    public void VolumeUp()
    {
        AudioController?.VolumeUp();
    }

    public void VolumeDown()
    {
        AudioController?.VolumeDown();
    }

    /// <summary>
    /// Without an AudioController, only the option value is stored.
    /// </summary>
    public void SetControlWindowsMedia(bool enabled)
    {
        if (AudioController != null)
            AudioController.SetControlWindowsMedia(enabled);
        else
            Options.ControlWindowsMedia = enabled;
    }

    public void Mute()
    {
        AudioController?.Mute();
    }

    public void MuteMicrophone()
    {
        AudioController?.MuteMicrophone();
    }

    internal void OnWindowsMediaPlayStateChanged(object sender, PlayStateChangedEventArgs e)
    {
        AudioController?.OnWindowsMediaPlayStateChanged(sender, e);
    }

    public async Task CheckToStop()
    {
        await CheckToStop(null);
    }

    /// <summary>
    /// Cancellation is checked both before and after the await, so a request cancelled while the
    /// dialog is open does not stop the app. With no displays left, it stops without asking. Only
    /// the ExitApplication choice stops; any other choice keeps running.
    /// </summary>
    internal async Task CheckToStop(ExitConfirmationRequest? cancellationRequest)
    {
        if (cancellationRequest?.IsCancellationRequested == true)
            return;

        if (!DisplayManager.HasDisplays())
        {
            if (cancellationRequest?.IsCancellationRequested != true)
                SignalToStop();
            return;
        }

        ExitConfirmationChoice choice = await PopupManager.AskExitConfirmation(cancellationRequest);
        if (choice == ExitConfirmationChoice.ExitApplication && cancellationRequest?.IsCancellationRequested != true)
            SignalToStop();
    }

    public void SignalToStop()
    {
        SignalToStop(StopReason.NormalExit);
    }

    /// <summary>
    /// The reason is stored before isRunning is cleared, so it is in place by the time the loop
    /// sees the flag and calls Stop.
    /// </summary>
    public void SignalToStop(StopReason reason)
    {
        RequestedStopReason = reason;
        isRunning = false;
    }

    /// <summary>
    /// Stop all daemons and stuff and go nice and smoothly :)
    /// </summary>
    /// <returns></returns>
    public async Task Stop()
    {
        // The first call sets isStopped before any await, and later calls return here.
        if (isStopped)
            return;

        isStopped = true;
        isRunning = false;

        // Status monitoring is stopped synchronously before anything else is torn down.
        StatusManager.StopMonitoring().Wait();

        // Signal key monitoring to stop, then wait for it to finish
        keyMonitorCancellation?.Cancel();
        // Key monitoring is cancelled first and then awaited, and any exception from it is
        // ignored. Both fields are cleared afterwards.
        if (keyMonitorTask != null && !keyMonitorTask.IsCompleted)
        {
            try
            {
                await keyMonitorTask;
            }
            catch { }
        }
        keyMonitorCancellation?.Dispose();
        keyMonitorCancellation = null;
        keyMonitorTask = null;

        PreferenceReader.StopMonitoringBindingPresetChange();
        PictureFolderWatcher?.Stop();

        // Waypoints are saved before the other services stop.
        GPSManager?.SaveWaypoints();
        BassShakerManager?.Stop();
        InputController?.Stop();
        FastFourierCollector?.Stop();
        SpotifyManager?.BeginAppShutdown();

        // A WindowsMediaAudioProvider is left as it is. Any other provider's playback is stopped,
        // and a failure is only logged.
        if (!(AudioProvider is WindowsMediaAudioProvider))
        {
            try
            {
                AudioProvider?.StopPlayback();
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
        }

        // With SaveWindowsOnExit, the regular, Calbelia and VR entries are rebuilt from live
        // displays that ShouldPersistDisplay accepts. Without it, the whole DisplayOptions is
        // dropped.
        lock (displaysLocker)
        {
            if (Options.DisplayOptions.SaveWindowsOnExit)
            {
                // Reset first, so Windows stays null when no regular window qualifies.
                Options.DisplayOptions.Windows = null;

                var savableRegularWindows = Displays.OfType<RegularDisplay>().Where(display => DisplayManager.ShouldPersistDisplay(display));

                //  Option - save active screen
                if (savableRegularWindows.Any())
                {
                    Options.DisplayOptions.Windows = new List<RegularDisplayOptions>();
                    foreach (RegularDisplay display in savableRegularWindows)
                    {
                        var displayOptions = display.Options;
                        // Example: Width 816 with client width 800 gives 8 per side, and Height
                        // 839 with client height 800 gives 839−800−16 = 23 for the title area.
                        var borderWidthPixels = (display.Window.Width - display.Window.ClientSize.Width) / 2; // should be same as borderHeightPixels
                        var borderHeightPixels = display.Window.Height - display.Window.ClientSize.Height - borderWidthPixels * 2;
                        var (scaleX, scaleY) = EliteG19sWindow.GetDpiScaling();

                        displayOptions.WindowState = display.Window.WindowState.ToString();
                        // In Normal state, the location and client size are used. When maximized
                        // or minimized, RestoreBounds minus borders is used, so the saved size is
                        // the restore size: with the borders above, 816×839 becomes 800×800.
                        Rectangle desktopWindowBounds = display.Window.WindowState == FormWindowState.Normal
                            ? new Rectangle(display.Window.Location, display.Window.ClientSize)
                            : new Rectangle(display.Window.RestoreBounds.Location, new Size(display.Window.RestoreBounds.Width - borderWidthPixels * 2,
                            display.Window.RestoreBounds.Height - borderWidthPixels * 2 - borderHeightPixels));
                        // X is shifted left by one side border, while Y is kept. Width and Height
                        // are divided by the DPI scale, so a 1200-wide client at scale 1.5 is
                        // stored as 800.
                        displayOptions.X = desktopWindowBounds.X - borderWidthPixels;
                        displayOptions.Y = desktopWindowBounds.Y;
                        displayOptions.Width = (int)(desktopWindowBounds.Width / scaleX);
                        displayOptions.Height = (int)(desktopWindowBounds.Height / scaleY);
                        displayOptions.ActiveScreen = display.ActiveScreen?.Name;
                        displayOptions.Screens = new Dictionary<string, IEnumerable<string>>();
                        // Each non-menu screen's Stop() is called here, and its returned
                        // parameters are saved under the screen's name only when non-empty.
                        foreach (var screen in display.Screens.Values)
                        {
                            if (screen.Name != "Menu")
                            {
                                var parms = screen.Stop();
                                if (parms != null && parms.Any())
                                    displayOptions.Screens[screen.Name] = parms;
                            }
                        }
                        Options.DisplayOptions.Windows.Add(displayOptions);
                    }
                }

                // The Calbelia list is replaced only when at least one display qualifies.
                // Otherwise the previously saved list is kept, unlike Windows, which is reset.
                var savableCalbeliaWindows = Displays.OfType<CalbeliaDisplay>().Where(display => DisplayManager.ShouldPersistDisplay(display));

                if (savableCalbeliaWindows.Any())
                {
                    Options.DisplayOptions.CalbeliaDisplays = new List<CalbeliaDisplayOptions>();


                    // Calbelia display ids are assigned in enumeration order from 0.
                    // SwitchToFirstScreens reads them back by the same position.
                    var pos = 0;
                    foreach (CalbeliaDisplay display in savableCalbeliaWindows)
                    {
                        var ledDisplaysOptions = new CalbeliaDisplayOptions()
                        {
                            Id = pos++
                        };
                        ledDisplaysOptions.ActiveScreen = display.ActiveScreen?.Name;
                        ledDisplaysOptions.Screens = new Dictionary<string, IEnumerable<string>>();
                        foreach (var screen in display.Screens.Values)
                        {
                            if (screen.Name != "Menu")
                            {
                                var parms = screen.Stop();
                                if (parms != null && parms.Any())
                                    ledDisplaysOptions.Screens[screen.Name] = parms;
                            }
                        }
                        Options.DisplayOptions.CalbeliaDisplays.Add(ledDisplaysOptions);
                    }
                }

                //  Option - save active screen
                var savableVrWindow = Displays.OfType<VRDisplay>().Where(display => DisplayManager.ShouldPersistDisplay(display)).FirstOrDefault();
                // Only the first persistable VRDisplay is saved, into the existing or a new
                // SteamVRDisplay section. With none, SteamVRDisplay becomes null.
                if (savableVrWindow != null)
                {
                    var displayOptions = Options.DisplayOptions.SteamVRDisplay ?? new SteamVRDisplayOptions();
                    displayOptions.ActiveScreen = savableVrWindow.ActiveScreen?.Name;
                    displayOptions.Screens = new Dictionary<string, IEnumerable<string>>();
                    foreach (var screen in savableVrWindow.Screens.Values)
                    {
                        if (screen.Name != "Menu")
                        {
                            var parms = screen.Stop();
                            if (parms != null && parms.Any())
                                displayOptions.Screens[screen.Name] = parms;
                        }
                    }
                    Options.DisplayOptions.SteamVRDisplay = displayOptions;
                }
                else
                {
                    Options.DisplayOptions.SteamVRDisplay = null;
                }
            }
            else
            {
                // With SaveWindowsOnExit off, DisplayOptions is null when Options.Save runs below.
                Options.DisplayOptions = null;
            }
        }

        // RemoveDisplay changes Displays, so a copied array is walked instead.
        var displays = Displays.ToArray();

        try
        {
            foreach (var display in displays)
            {
                await RemoveDisplay(display);
            }
        }
        catch (Exception ex)
        {
            Trace.TraceInformation(ex.ToString());
        }

        // The layer is unregistered once displays are gone, whatever the option says.
        UnregisterOpenXRApiLayer();

        StatusManager?.Stop();
        SetAudioProvider(null);
        CameraStreamManager?.Dispose();
        WebAppManager?.Stop();
        AlarmManager?.Stop();
        if (JournalWatcherManager != null)
        {
            await JournalWatcherManager.Stop();
            JournalWatcherManager.Dispose();
        }
        MemoryManager?.Stop();
        SpotifyManager?.Stop();
        if (MusicPlayer != null)
        {
            MusicPlayer.SaveCachedInfo();
            await MusicPlayer.Stop();
        }

        // Wakes the named pipe host, which was given this event when it was started.
        _killRemoteControl?.Set();
        SpaceTrafficManager?.Stop();
        if (MqttManager != null)
            await MqttManager.Stop();
        ApiManager?.Stop();
        if (WebhookManager != null)
            await WebhookManager.StopAsync();
        AmbilightProvider.Stop();
        CalbeliaManager.Shutdown();
        PhilipsHueManager.Stop();
        DiscordManager.Stop();
        DiscordManager.Dispose();
        _macroHandler?.UnregisterHotKeys();

        // Saved after the services stop, so state written during shutdown, such as window layout
        // or commander, is included.
        Options.Save();

        // Redundant, but as a safety measure, flush the trace listeners to ensure all logs are written out before we potentially terminate the process.
        Trace.Flush();

        // The exit token is cancelled next to last, and OnStop is raised only after that.
        exitAppCancellationTokenSource.Cancel();
        OnStop?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Shows a warning popup and then a modal PasswordForm. With a RegularDisplay, the dialog runs
    /// on that window's UI thread through Invoke and is owned by it; otherwise it runs on the
    /// caller's thread without an owner. OK yields true with the password, while cancel or an
    /// exception yields false with null. The finally block hides messages, including modals.
    /// </summary>
    public bool GetPassword(string prompt, out string password)
    {
        try
        {
            ShowMessage<PopupWarningAnimation, PopupWarningAnimation.Mono>();

            using var dlg = new PasswordForm(DXManager)
            {
                Prompt = prompt
            };

            var window = Displays.OfType<RegularDisplay>().FirstOrDefault()?.Window;
            var dr = window != null
                ? window.Invoke(() => dlg.ShowDialog(window))
                : dlg.ShowDialog();

            if (dr == DialogResult.OK)
            {
                password = dlg.PasswordPlain;
                return true;
            }
            else
            {
                password = null;
                return false;
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError("Error getting password: " + ex.Message);
            password = null;
            return false;
        }
        finally
        {
            HideMessage(true);
        }
    }

    /// <summary>
    /// Uses the same dialog flow, but run on the thread pool. The task completes with the trimmed
    /// code on OK, or with null on cancel or error.
    /// </summary>
    public Task<string> GetUserInput(string message, string title)
    {
        return Task.Run(() =>
        {
            try
            {
                ShowMessage<PopupWarningAnimation, PopupWarningAnimation.Mono>();
                using var dlg = new CompanionConfirmationCodeForm(this);
                dlg.Title += " - " + title;
                dlg.Prompt = message;

                var window = Displays.OfType<RegularDisplay>().FirstOrDefault()?.Window;
                var dr = window != null
                    ? window.Invoke(() => dlg.ShowDialog(window))
                    : dlg.ShowDialog();

                if (dr == DialogResult.OK)
                {
                    return dlg.Code.Trim();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error in GetInput: " + ex.Message);
                Trace.TraceInformation(ex.ToString());
            }
            finally
            {
                HideMessage(true);
            }
            return null;
        });
    }

    /// <summary>
    /// Show a dialog <see cref="CompanionConfirmationCodeForm"/> with a prompt to enter an EDSM API key and OK / Cancel buttons.
    /// </summary>
    public bool GetEdsmApiKey(out string key)
    {
        // The dialog is pre-filled with the stored EDSM key. Cancel is relabelled, and any outcome
        // other than OK yields false with an empty key.
        try
        {
            ShowMessage<PopupWarningAnimation, PopupWarningAnimation.Mono>();
            using var dlg = new CompanionConfirmationCodeForm(this);
            dlg.Title += " - EDSM";
            dlg.Prompt = "Your EDSM API Key (from https://www.edsm.net/settings/api):";
            // The cancel button is moved to 254 px and widened to 200 px to fit the longer label.
            dlg.BtnCancel.Text = "Do not upload to EDSM";
            dlg.BtnCancel.Left = 254;
            dlg.BtnCancel.Width = 200;
            dlg.Code = MemoryManager.Memory.EDSMApiKey;

            var window = Displays.OfType<RegularDisplay>().FirstOrDefault()?.Window;
            var dr = window != null
                ? window.Invoke(() => dlg.ShowDialog(window))
                : dlg.ShowDialog();

            if (dr == DialogResult.OK)
            {
                key = dlg.Code.Trim();
                return true;
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError("Error in GetEdsmApiKey: " + ex.Message);
            Trace.TraceInformation(ex.ToString());
        }
        finally
        {
            HideMessage(true);
        }

        key = string.Empty;
        return false;
    }

    /// <summary>
    /// Show a dialog <see cref="CompanionConfirmationCodeForm"/> with a prompt to enter an Inara API key and OK / Cancel buttons.
    /// </summary>
    public bool GetInaraApiKey(out string key)
    {
        // Uses the same flow as GetEdsmApiKey, with the stored Inara key and its own labels.
        try
        {
            ShowMessage<PopupWarningAnimation, PopupWarningAnimation.Mono>();
            using var dlg = new CompanionConfirmationCodeForm(this);
            dlg.Title += " - Inara";
            dlg.Prompt = "Your Inara.cz API Key (from https://inara.cz/settings-api/):";
            dlg.BtnCancel.Text = "Do not upload to Inara";
            dlg.BtnCancel.Left = 254;
            dlg.BtnCancel.Width = 200;
            dlg.Code = MemoryManager.Memory.InaraApiKey;

            var window = Displays.OfType<RegularDisplay>().FirstOrDefault()?.Window;
            var dr = window != null
                ? window.Invoke(() => dlg.ShowDialog(window))
                : dlg.ShowDialog();

            if (dr == DialogResult.OK)
            {
                key = dlg.Code.Trim();
                return true;
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError("Error in GetInaraApiKey: " + ex.Message);
            Trace.TraceInformation(ex.ToString());
        }
        finally
        {
            HideMessage(true);
        }

        key = string.Empty;
        return false;
    }

    private NamedPipeRemoteControlHost? _namedPipeRemoteControlHost;

    /// <summary>
    /// The RemoteControl is created first and kept even if the pipe host fails, in which case the
    /// failure is only logged. The host receives _killRemoteControl, so the Set in Stop reaches it.
    /// </summary>
    public void StartRemoteControlService()
    {
        _remoteControl = new EliteG19s.Service.RemoteControl(this);

        try
        {
            _namedPipeRemoteControlHost = new NamedPipeRemoteControlHost(this, _killRemoteControl, "BrileRix.EliteG19s.RemoteControl");
            _namedPipeRemoteControlHost.Start();
        }
        catch (Exception ex)
        {
            Trace.TraceError("Error starting named pipe remote control host: " + ex.Message);
        }
    }

    public void ShowMessage(string text)
    {
        PopupManager?.ShowMessage(text);
    }

    public void ShowMessage(string text, double durationInSeconds)
    {
        PopupManager?.ShowMessage(text, durationInSeconds);
    }

    public void ShowMessage<TAnimation, TMonoAnimation>(params object[] args)
        where TAnimation : DisplayAnimation where TMonoAnimation : MonoAnimation
    {
        PopupManager?.ShowMessage<TAnimation, TMonoAnimation>(args);
    }

    internal IEnumerable<Display> GetDisplaysForMessage<TAnimation>() where TAnimation : DisplayAnimation
    {
        return PopupManager?.GetDisplaysForMessage<TAnimation>() ?? Enumerable.Empty<Display>();
    }

    public void HideMessage(bool isHideModals = false)
    {
        PopupManager?.HideMessage(isHideModals);
    }

    public void HideMessage<TMessageType>() where TMessageType : DisplayAnimation
    {
        PopupManager?.HideMessage<TMessageType>();
    }

    internal IEnumerable<TMessageType> GetMessages<TMessageType>() where TMessageType : DisplayAnimation
    {
        return PopupManager?.GetMessages<TMessageType>() ?? Enumerable.Empty<TMessageType>();
    }

    /// <summary>
    /// With no PopupManager, the task completes with null.
    /// </summary>
    public async Task<string?> Ask(Display display, string header, string message, string[] options, double durationSeconds, bool isDropdown = false, Action<string>? onHighlight = null)
    {
        return await (PopupManager?.Ask(display, header, message, options, durationSeconds, isDropdown, onHighlight) ?? Task.FromResult<string?>(null));
    }


    /// <summary>
    /// Set by UpdateAudioInfo from any thread and consumed once at the start of the next update
    /// cycle.
    /// </summary>
    private bool isAudioInfoUpdateScheduled = false;

    public void UpdateAudioInfo()
    {
        isAudioInfoUpdateScheduled = true;
    }

    /// <summary>
    /// These explicit IAudioManager members return the same objects as the public properties.
    /// </summary>
    EliteG19sOptions IAudioManager.Options => Options;

    FastFourierCollector IAudioManager.FastFourierCollector => FastFourierCollector;


    public void UpdateVolumeInfo()
    {
    }

    /// <summary>
    /// An audio provider that plays nothing. All transport calls do nothing, the IsPlaying getter
    /// returns false, and OnActivated and UpdateInfo write false through the base setter. Null is
    /// passed as the first base argument.
    /// </summary>
    internal class NullAudioProvider : AudioProvider
    {
        public NullAudioProvider(ScreenManager screenManager) : base(null, screenManager)
        {
        }

        public override TimeSpan? CurrentTime => default;

        public override bool IsPlaying { get => false; set => base.IsPlaying = value; }

        public override void TogglePause() { }
        public override void Resume() { }
        public override void StopPlayback() { }
        public override void Next() { }
        public override void Previous() { }
        public override void Shuffle() { }
        public override void SkipBack(int seconds) { }
        public override void SkipForward(int seconds) { }
        public override void OnActivated()
        {
            base.OnActivated();
            IsPlaying = false;
        }

        protected override void UpdateInfo(ScreenManager screenManager, AudioMetadata metadata)
        {
            IsPlaying = false;
        }
    }

    #region [Support for OpenXR API Layer]
    // Register our OpenXR API layer JSON so the loader discovers it automatically.
    private string _openXrLayerJsonPath;
    /// <summary>
    /// Serialises registering and unregistering and guards _openXrLayerJsonPath, which holds the
    /// manifest path last written to the registry, or null.
    /// </summary>
    private readonly object _openXrRegistrationLock = new object();

    /// <summary>
    /// The message box blocks the calling thread until it is dismissed. Stop then runs on the
    /// thread pool without being awaited.
    /// </summary>
    internal void ShowFatalError(string message)
    {
        Trace.TraceError("Fatal error reported: " + message);
        MessageBox.Show(message, "Elite Companion App", MessageBoxButtons.OK);
        _ = Task.Run(Stop);
    }

    /// <summary>
    /// Returns silently when the manifest next to the app is missing, its library_path cannot be
    /// read, or the payload file is absent. The payload is validated and logged before the registry
    /// is touched. After a successful registration, later calls return early. The value name is the
    /// manifest path with DWORD data 0. Older values whose names contain "EliteG19s-OpenXR" with
    /// another path are removed. Registry errors are swallowed and leave the path null, so the next
    /// call tries again.
    /// </summary>
    internal void RegisterOpenXRApiLayer()
    {
        // Expect the JSON next to the app assemblies in install folder
        string jsonPath = Path.Combine(AppContext.BaseDirectory, "EliteG19s-OpenXR.json");
        if (!File.Exists(jsonPath))
        {
            return; // nothing to register
        }

        if (!TryGetOpenXRApiLayerPayloadPath(jsonPath, out string resolvedPayloadPath))
        {
            return;
        }

        if (!File.Exists(resolvedPayloadPath))
        {
            return;
        }

        EliteG19s.OpenXR.OpenXRApiLayerPayloadValidator.ValidateAndLog(resolvedPayloadPath);

        // Per the spec:
        // HKEY_LOCAL_MACHINE\SOFTWARE\Khronos\OpenXR\1\ApiLayers\Implicit <- DWORD value path then disabled flag (0)
        // Placed under HKCU for per-user scope.
        lock (_openXrRegistrationLock)
        {
            if (_openXrLayerJsonPath != null)
            {
                return;
            }

            try
            {
                using RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Khronos\OpenXR\1\ApiLayers\Implicit");
                foreach (string name in key.GetValueNames())
                {
                    if (name.Contains("EliteG19s-OpenXR", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(name, jsonPath, StringComparison.OrdinalIgnoreCase))
                    {
                        key.DeleteValue(name, false);
                    }
                }

                key.SetValue(jsonPath, 0, RegistryValueKind.DWord);
                _openXrLayerJsonPath = jsonPath;
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Reads api_layer.library_path from the manifest. A relative value such as layers/layer.dll is
    /// joined to the manifest's folder and then normalised with GetFullPath. A missing property, a
    /// blank value, or any read or parse error gives false with an empty path.
    /// </summary>
    private static bool TryGetOpenXRApiLayerPayloadPath(string manifestPath, out string payloadPath)
    {
        payloadPath = string.Empty;
        try
        {
            using FileStream stream = File.OpenRead(manifestPath);
            using JsonDocument document = JsonDocument.Parse(stream);
            if (!document.RootElement.TryGetProperty("api_layer", out JsonElement apiLayer) ||
                !apiLayer.TryGetProperty("library_path", out JsonElement libraryPath))
            {
                return false;
            }

            string? value = libraryPath.GetString();
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string manifestDirectory = Path.GetDirectoryName(manifestPath) ?? AppContext.BaseDirectory;
            string resolvedPath = Path.IsPathRooted(value) ? value : Path.Combine(manifestDirectory, value);
            payloadPath = Path.GetFullPath(resolvedPath);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes the recorded path's value and any value whose name contains "EliteG19s-OpenXR", so
    /// registrations from other install folders go as well. A missing key leaves nothing to delete
    /// and just clears the path. After an error, the registry is re-read, and the path is kept only
    /// if its value is still present.
    /// </summary>
    internal void UnregisterOpenXRApiLayer()
    {
        lock (_openXrRegistrationLock)
        {
            string expectedManifestPath = _openXrLayerJsonPath;
            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Khronos\OpenXR\1\ApiLayers\Implicit", true);
                if (key == null)
                {
                    _openXrLayerJsonPath = null;
                    return;
                }

                foreach (string name in key.GetValueNames())
                {
                    bool isExpected = expectedManifestPath != null &&
                        string.Equals(name, expectedManifestPath, StringComparison.OrdinalIgnoreCase);
                    if (!isExpected && !name.Contains("EliteG19s-OpenXR", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    key.DeleteValue(name, false);
                }
                _openXrLayerJsonPath = null;
            }
            catch (Exception)
            {
                // Preserve the registered path only if it is actually present after a failed delete.
                _openXrLayerJsonPath = IsOpenXRApiLayerRegistered_NoLock(@"SOFTWARE\Khronos\OpenXR\1\ApiLayers\Implicit", expectedManifestPath)
                    ? expectedManifestPath
                    : null;
            }
        }
    }

    /// <summary>
    /// Expects the caller to hold _openXrRegistrationLock. A blank path gives false, and the key is
    /// opened read-only and compared case-insensitively.
    /// </summary>
    private static bool IsOpenXRApiLayerRegistered_NoLock(string subKey, string? jsonPath)
    {
        if (string.IsNullOrWhiteSpace(jsonPath))
            return false;

        using RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey, writable: false);

        if (key == null)
            return false;

        foreach (string valueName in key.GetValueNames())
        {
            if (string.Equals(valueName, jsonPath, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    #endregion

    #region IDisposable Support
    private bool disposedValue = false; // To detect redundant calls

    // This code added to correctly implement the disposable pattern.
    protected virtual void Dispose(bool disposing)
    {
        // The body runs at most once. The layer is unregistered first, and the orchestrator runs
        // with the disposing flag for both paths. Managed cleanup follows only when disposing. The
        // numbered block runs only when a race overlay exists, while the tail after it runs on
        // every disposing call.
        if (!disposedValue)
        {
            if (disposing)
            {
                UnregisterOpenXRApiLayer();
            }
            _shutdownOrchestrator.Dispose(this, disposing);

            if (disposing)
            {
                // dispose managed state (managed objects).
                if (raceOverlay != null)
                {
                    // Stop monitoring first to unblock background threads waiting on keys
                    isRunning = false;
                    // isRunning is cleared before input stops, so key-monitoring loops see the
                    // exit.
                    InputController?.Stop();

                    // Dispose all managed resources in correct order

                    // 1. Stop audio/visualization first (they may reference other resources)
                    RadioManager?.Dispose();

                    // 2. Stop input handling and Calbelia device
                    CalbeliaManager?.Dispose();

                    // 3. Stop web resources
                    WebAppManager?.Dispose();
                    WebserverManager?.Dispose();
                    ApiManager?.Dispose();

                    // 4. Stop SharpDX rendering resources
                    DXManager?.Dispose();

                    // 5. Stop network and service managers
                    SpaceTrafficManager?.Dispose();
                    JournalWatcherManager?.Dispose();
                    StatusManager?.Dispose();

                    // 6. Unsubscribe from events before disposing GPS
                    if (GPSManager != null)
                        GPSManager.UpdateReceived -= OnGPSUpdate;
                    RaceExperience?.Dispose();

                    if (raceOverlay != null)
                    {
                        raceOverlay.Dispose();
                        raceOverlay = null;
                    }

                    // 7. Dispose audio device manager
                    AudioDeviceManager.Dispose();

                    // 8. Cleanup Windows Media Controls
                    systemMediaReporter?.Dispose();

                    windowsMediaAudioProvider?.Dispose();

                    _cameraAutoShowController?.Dispose();
                    CameraStreamManager?.Dispose();

                    // 9. Dispose IPC/pipe resources
                    try { _namedPipeRemoteControlHost?.Dispose(); } catch { }
                    _killRemoteControl?.Dispose();
                    exitAppCancellationTokenSource?.Dispose();
                    keyMonitorCancellation?.Dispose();
                    keyMonitorCancellation = null;
                }

                // Always dispose shared WebView2 instance (also when app just exits)
                EliteG19s.Screens.SharedWebView.Dispose();

                // This tail runs on every disposing call, whether or not the race-overlay block
                // above ran.
                InputController?.Stop();

                AudioDeviceManager.Dispose();

                systemMediaReporter?.Dispose();

                _cameraAutoShowController?.Dispose();
                CameraStreamManager?.Dispose();

                // Dispose RaceExperience to clear RouteManager event subscriptions
                RaceExperience?.Dispose();

                StatusManager?.Dispose();
                windowsMediaAudioProvider?.Dispose();

                // Dispose IPC/pipe resources only as the tail-end step once main teardown is complete.
                try { _namedPipeRemoteControlHost?.Dispose(); } catch { }
                _killRemoteControl?.Dispose();
                exitAppCancellationTokenSource?.Dispose();
                keyMonitorCancellation?.Dispose();
                keyMonitorCancellation = null;
            }

            disposedValue = true;
        }
    }


    // This code added to correctly implement the disposable pattern.
    public void Dispose()
    {
        // Do not modify this code. Put cleanup code in Dispose(bool disposing) above.
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion
}
