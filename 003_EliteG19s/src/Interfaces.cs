using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Calbelia;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using InputSimulator;
using AudioStreamer;
using AudioVisualization;
using NAudio.Wave;
using EliteG19s.Animations;
using EliteG19s.Memories;
using EliteG19s.Mqtt;
using EliteG19s.Music;
using EliteG19s.Options;
using EliteG19s.Orreries;
using EliteG19s.Radio;
using Color = SharpDX.Color;
using Point = System.Drawing.Point;

/// <summary>
/// Values are fixed explicitly, so stored or compared integers keep their meaning if members are
/// reordered.
/// </summary>
public enum InterfaceType : int {
    GeneralControls = 0,
    ShipControls = 1,
    SRVControls = 2,
    OnFootControls = 3
}

namespace EliteG19s
{
    // -------------------------------------------------------
    // COMMON INTERFACES
    // -------------------------------------------------------

    public interface ISplashScreen
    {
        void UpdateStatus(string message);
    }

    public interface IStartupMeasurementSession
    {
        bool IsActive { get; }
        bool ShouldSkipInteractiveStartupUi { get; }

        event EventHandler<StartupMeasurementCompletedEventArgs> Completed;

        void SetDataFolder(string dataFolder);
        void MarkCheckpoint(string name, string details = null);
        void NotifyInitialScreensSwitched();
        /// <summary>
        /// Called with the display that produced the first frame the user can use.
        /// </summary>
        void NotifyFirstUsableFrame(Display display);
    }

    /// <summary>
    /// Forward declaration to make AudioProvider happy during startup.
    /// </summary>
    public interface IAudioController
    {
        AudioProvider AudioProvider { get; }
        AudioDeviceManager AudioDeviceManager { get; }
        AudioMetadataRetriever AudioMetadataRetriever { get; }
        FastFourierCollector FastFourierCollector { get; }
        MusicPlayer MusicPlayer { get; }
        SpotifyManager SpotifyManager { get; }
        RadioManager RadioManager { get; }
        void SetAudioProvider(AudioProvider provider);
        void VolumeUp();
        void VolumeDown();
        void ChangeVolume(float delta);
        void Mute();

        void MuteMicrophone();
    }

    /// <summary>
    /// Forward declaration of AudioManager for the AudioProvider.
    /// </summary>
    public interface IAudioManager
    {
        EliteG19sOptions Options { get; }
        FastFourierCollector FastFourierCollector { get; }
        AudioDeviceManager AudioDeviceManager { get; }
    }

    /// <summary>
    /// Forward declaration to allow GameWindow to get the effective status.
    /// </summary>
    public interface IStatusProvider
    {
        EDDBInfo.Models.Spansh.StarSystem CurrentSystem { get; }
        string ShipSize { get; }
        double ShipCurrentJumpRange { get; }
        bool IsInWitchspace { get; }
        bool IsFsdCharging { get; }
        bool IsOverHeating { get; }
        bool IsLowFuel { get; }
        bool IsScoopingFuel { get; }
        bool IsInDanger { get; }
        bool IsBeingInterdicted { get; }
        bool IsDocked { get; }
        bool IsInSuperCruise { get; }
        EDDBInfo.Models.Spansh.Body ClosestBody { get; }
        /// <summary>
        /// isUsePrefetched selects whether prefetched data may be used for the system.
        /// </summary>
        OrrerySystem GetOrrerySystem(EDDBInfo.Models.Spansh.StarSystem system, bool isUsePrefetched);
    }

    /// <summary>
    /// Forward declaration to allow GameWindow to access ClosestBody.
    /// </summary>
    internal interface IBodyScanSink
    {
        OrrerySystem ReconcileLiveScan(EDDBInfo.Models.Spansh.StarSystem system);
        void UpdateClosestBody(EDDBInfo.Models.Spansh.Body body);
        void PublishPositionUpdated(PositionUpdatedEventArgs args);
        void GenerateRacesForClosestBody();
    }

    /// <summary>
    /// Forward declaration to allow ScreenMagager to retrieve the API key.
    /// </summary>
    public interface IScreenManager : IGameContext
    {
        MqttManager MqttManager { get; }
        JournalWatcherManager JournalWatcherManager { get; }
        IVrOverlayBoundary VrOverlay { get; }
        /// <summary>
        /// Returns false when no key is available. The key comes back through the out parameter.
        /// </summary>
        bool GetEdsmApiKey(out string key);
        bool GetInaraApiKey(out string key);
    }

    /// <summary>
    /// Common game context infformation required by ScreenManager, AudioManager, SpotifyManager.
    /// </summary>
    public interface IGameContext
    {
        EliteG19sOptions Options { get; }
        StatusManager StatusManager { get; }
        MemoryManager MemoryManager { get; }
        SpaceTrafficControl.TrafficManager SpaceTrafficManager { get; }
        CancellationToken ExitAppCancellationToken { get; }
    }

    public interface IHotkeyManager
    {
        event EventHandler<WindowsKeyPressedEventArgs> KeyPressed;
        /// <summary>
        /// Registers a systemwide keyboard shortcut.
        /// </summary>
        /// <param name="modifier">The combination of keys to use as a modifier.</param>
        /// <param name="key">The primary key to trigger the event.</param>
        /// <returns>The ID of the keyboard shortcut.</returns>
        int RegisterGlobalHotKey(ModifierKeys modifier, VirtualKeyShort key);
        /// <summary>
        /// Un-registers a systemwide keyboard shortcut.
        /// </summary>
        /// <param name="id">The ID of the keyboard shortcut to remove.</param>
        void UnregisterGlobalHotKey(int id);
    }

    public interface IOptionsProvider
    {
        EliteG19sOptions Options { get; }
    }

    public interface ISpaceTrafficControlProvider
    {
        SpaceTrafficControl.TrafficManager SpaceTrafficManager { get; }
        CancellationToken ExitAppCancellationToken { get; }
    }

    internal interface IAudioVisualizationScreen
    {
        void UpdateMetadata();
        bool IsActive { get; }
    }

    internal interface IBassShakerOutputFactory
    {
        /// <summary>
        /// Try pattern: returns false when no output could be created. On success the device id and
        /// name are filled in alongside the player.
        /// </summary>
        bool TryCreate(IAudioManager audioManager, out IWavePlayer output, out int deviceId, out string friendlyName);
    }

    public interface IUserInteractionProvider
    {
        void ShowMessage(string message, double durationInSeconds);
        /// <summary>
        /// The task completes with the option the user picked. onHighlight, when given, receives
        /// each option as it is highlighted.
        /// </summary>
        Task<string> Ask(Display display, string header, string message, string[] options, double durationSeconds, bool isDropdown = false, Action<string> onHighlight = null);
        /// <summary>
        /// The colour and mono animation types are both supplied because the display decides which
        /// one to create. The arguments are passed on to the animation's constructor.
        /// </summary>
        void ShowMessage<TAnimation, TMonoAnimation>(params object[] args)
            where TAnimation : DisplayAnimation
            where TMonoAnimation : MonoAnimation;
        void HideMessage<TMessageType>() where TMessageType : DisplayAnimation;
    }

    internal interface IVesselKnowledgeStore
    {
        IReadOnlyCollection<VesselIdentity> LoadKnownIdentities();
        bool TryRemember(VesselIdentity identity);
    }

    public interface IVrOverlayBoundary
    {
        bool IsEnabled { get; }
        void Enable();
        void Disable();
        /// <summary>
        /// By default the base transform is kept. Pass another reset mode to discard it.
        /// </summary>
        void Refresh(VRTransformResetMode resetMode = VRTransformResetMode.PreserveBaseTransform);
        void ApplyShipContextTransform(string shipKey, VRTransformResetMode resetMode = VRTransformResetMode.PreserveBaseTransform);
        void ApplyContextTransform(string contextKey, VRTransformResetMode resetMode = VRTransformResetMode.PreserveBaseTransform);
        void ToggleMonitorMode();
        void ExitMonitorMode();
    }

    internal interface IVrOverlayInteractionSink
    {
        void CommitInteractiveTransform(OverlayTransform transform);
    }

    internal interface IVrRedrawActivityProvider
    {
        /// <summary>
        /// When true, the overlay is redrawn every frame. Otherwise RedrawInterval, which may be
        /// null, controls the timing.
        /// </summary>
        bool RequiresContinuousRedraw { get; }
        TimeSpan? RedrawInterval { get; }
    }

    internal interface ISteamVRToolbarHost
    {
        RenderTarget RenderTarget { get; }
        SharpDX.Direct2D1.Factory D2DFactory { get; }
        TextFormat GetTextFormat(EliteFont font, FontSize size);
        TextLayout CreateTextLayout(EliteFont font, FontSize size, string text, float maxWidth, float maxHeight);
        SolidColorBrush CreateSolidColorBrush(Color color);
        SolidColorBrush CreateBrush(Vector4 color);
        int Width { get; }
        int Height { get; }
        int TextureWidth { get; }
        int TextureHeight { get; }
        float TextureBoundsVMin { get; }
        SteamVRInteractionMode ActiveMode { get; }
        bool IsMonitorMode { get; }
        bool IsGrabbing { get; }
        OverlayTransform CurrentTransform { get; }
        Vector3 GetHeadPosition();
        bool SupportsHapticPulse { get; }
        /// <summary>
        /// anchorUV is the texture coordinate where the interaction started. The matching
        /// EndModeInteraction call finishes it.
        /// </summary>
        void BeginModeInteraction(SteamVRInteractionMode mode, uint controllerIndex, Vector2 anchorUV);
        void EndModeInteraction();
        void ResetTransform();
        void RequestEnterMonitorMode();
        void RequestExitMonitorMode();
        void TryHapticPulse();
    }

    // -------------------------------------------------------
    // SCREEN INTERFACES
    // -------------------------------------------------------

    public interface IScreen : IDisposable
    {
        string Name { get; }
        Display Display { get; }
        ScreenManager ScreenManager { get; }
        /// <summary>
        /// Receives the strings produced by Stop, so a screen's state can be saved and then
        /// restored.
        /// </summary>
        void SetOptions(IEnumerable<string> serializedOptions);

        void Activate();
        void Activate(ScreenSwitchRequest request);
        void Deactivate();

        void Draw(long ticks);

        /// <summary>
        /// Handles a click on the screen, translated from a Windows mouse event into the local screen space.
        /// </summary>
        /// <param name="x">The x co-ordinate of the click.</param>
        /// <param name="y">The y co-ordinate of the click.</param>
        /// <returns>True if the click was handled by the screen.</returns>
        bool HandleMouseClick(int x, int y);
        bool HandleMouseMove(Point location, MouseButtons button);
        bool HandleMouseDown(MouseButtons button, Point location);
        bool HandleMouseUp(MouseButtons button, Point location);
        bool HandleMouseWheel(int delta, Point location, Keys modifiers);
        bool HandleHeaderClick(int x, int y);
        bool HandleKeyDown(KeyEventArgs e);
        bool HandleKeyUp(KeyEventArgs e);
        bool HandleKeyPress(KeyPressEventArgs e);

        /// <summary>
        /// Called when an HID button is pressed on the G19 keypad.
        /// </summary>
        /// <param name="button">The button that was pressed.</param>
        /// <returns>False to allow the event to bubble up to the framework level.</returns>
        bool OnButton(CalbeliaButtonEventArgs args);
        /// <summary>
        /// Returns serialized options to persist, in the same format that SetOptions reads.
        /// </summary>
        IEnumerable<string> Stop();
        bool IsModal { get; }
        bool IsAnimationsSuppressed { get; }
        void HandleResize();
        void HandleRenderTargetRecreated();

        ScreenSwitchRequest CreateScreenSwitchRequest();
        /// <summary>
        /// Used to tell whether a switch request targets this screen in its current state.
        /// </summary>
        bool IsEqualToRequest(ScreenSwitchRequest request);
    }

    /// <summary>
    /// A screen that has specific Options settings.
    /// </summary>
    /// <typeparam name="TOptions">The options class for the screen.</typeparam>
    public interface IScreen<TOptions> : IScreen, IDisposable
    {
        TOptions Options { get; set; }
    }
}
namespace EliteG19s
{
    /// <summary>
    /// Serialised to JSON as the member names, so renaming a member breaks existing saved values.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum BassShakerTelemetryVehicleClass
    {
        Unknown = 0,
        MainShip = 1,
        ShipLaunchedFighter = 2,
        ShipLaunchedVessel = 3,
        Srv = 4
    }
}
namespace EliteG19s
{
    internal enum ExitConfirmationChoice
    {
        StayActive = 0,
        ExitApplication = 1
    }
}
namespace EliteG19s
{
    public enum IconSize { Tiny,
        ExtraSmall,
        Small,
        Normal,
        Huge
    }

    public enum EliteFont
    {
        Orbitron,
        Sintony,
        FontAwesome,
        EuroCaps,
        Telegrama,
        Verdana,
        RockSalt,
        CourierNew,
        PixeloidSans,
        PixeloidMono
    }

    public enum EliteBrush {
      Orange,
      DarkOrange,
      Yellow,
      Red,
      DarkRed,
      White,
      Blue,
      LightBlue,
      Green,
      Black,
      Background,
      BackgroundHighlight
    }

    public enum IconType
    {
      Elite,
      Alliance,
      Empire,
      Federation,
      Galnet,
      UniversalCartographics,
      Coriolis,
      Ocellus,
      Orbis,
      Outpost,
      Planet,
      SurfacePort,
      Settlement,
      MegaShip,
      FleetCarrier,
      AsteroidBase,
      Transmission1,
      Transmission2,
      Transmission3,
      StockLevel0,
      StockLevel1,
      StockLevel2,
      StockLevel3,
      DemandLevel0,
      DemandLevel1,
      DemandLevel2,
      DemandLevel3,
      SupplyLevel0,
      SupplyLevel1,
      SupplyLevel2,
      SupplyLevel3,
      Number0,
      Number1,
      Number2,
      Number3,
      Number4,
      Number5,
      Number6,
      Number7,
      Number8,
      Number9,
      LetterA,
      LetterB,
      LetterC,
      LetterD,
      LetterE,
      LetterF,
      LetterG,
      LetterH,
      LetterI,
      LetterJ,
      GasStation,
      Lights,
      ParkingBrake,
      Danger,
      Charging,
      ApexInterstellarTravel,
      Bartender,
      BlackMarket,
      CarrierServices,
      CrewLounge,
      Engineer,
      FrontlineSolutions,
      InterstellarFactors,
      Market,
      Missions,
      Outfitting,
      PioneerSupplies,
      Refuel,
      Repair,
      Restock,
      SearchAndRescue,
      Shipyard,
      UniversalCartographicsService,
      VistaGenomics,
      PowerContact,
      RedemptionOffice,
      SystemColonisation,
      TechnologyBroker,
      RefineryContact,
      Unknown
    }
}
namespace EliteG19s
{
    public enum AudioPauseReason { None, FSDJump, Speech, Docked, NormalSpace, Danger, InVessel, OnFoot, Traffic }
    public enum AlarmType { Module, Ship, Custom }

    public enum IconColor { Blue, Orange, Yellow, Black }
}
namespace EliteG19s
{
    public enum BindingCategory {
      FlightControls,
      BuggyControls,
      Utilities,
      Targeting,
      Fighting,
      Orders,
      FSS,
      SAA,
      Power,
      Interface,
      OnFoot,
      Map
    }

    /// <summary>
    /// Flag values can be combined with a bitwise OR, e.g. LeftShift | RightCtrl = 0x21.
    /// </summary>
    [Flags]
    public enum BindingModifiers
    {
      None = 0x00,
      LeftShift = 0x01,
      LeftAlt = 0x02,
      LeftCtrl = 0x04,
      RightShift = 0x08,
      RightAlt = 0x10,
      RightCtrl = 0x20
    }
}
namespace EliteG19s
{
#if SECOND_COPY // SteamVRInteractionMode.cs holds the copy the callers use.
    internal enum SteamVRInteractionMode {
        ResizeCorner,
        MoveWholePanel,
        BrightnessSlider,
        Click
    }
#endif
}
namespace EliteG19s
{
    public enum FontSize {
      /// <summary>
      /// Mono is the size used for every mono display, chosen in place of the graded colour sizes.
      /// </summary>
      Mono,
      ExtraSmall,
      Small,
      Medium,
      MediumLarge,
      Large,
      ExtraLarge,
      XXLarge
    }
}
