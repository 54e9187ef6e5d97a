using System.Diagnostics;
using System.Globalization;
using CompanionService;
using EDDBInfo;
using EDDBInfo.Models.Spansh;
using EliteG19s.Exobiology;
using EliteG19s.GPS;
using EliteG19s.Memories;
using EliteG19s.Orreries;
using EliteG19s.Utilities;
using EliteJournalReader;
using EliteJournalReader.Events;
using EliteMotionTelemetry;
using Newtonsoft.Json.Linq;
using Commander = EliteG19s.Utilities.Commander;
using Location = EliteG19s.Status.Location;
using ScanEventArgs = EliteJournalReader.Events.ScanEvent.ScanEventArgs;

namespace EliteG19s
{
    /// <summary>
    /// The program's live picture of the game: commander, ship, fuel, ranks, the current system,
    /// body and station, the surface position, GUI focus, Status.json flags, the nav route and its
    /// analysis. The journal handlers feed it; screens and services read it and follow its events.
    /// </summary>
    public class StatusManager : IStatusProvider, IBodyScanSink, SpaceTrafficControl.ISuperCruiseChecker, IDisposable
    {
        private readonly ScreenManager screenManager;
        private readonly StarSystemInfoProvider infoProvider;
        internal StarSystemInfoProvider InfoProvider => infoProvider;
        private readonly CachedOrreryProvider orreryProvider;
        private readonly SystemEnricher systemEnricher;
        private readonly NavRouteAnalyzer navRouteAnalyzer;
        private readonly EDSMUploader edsmUploader;
        private readonly EdsmTransientState edsmTransientState = new();
        private readonly SemaphoreSlim positionLock = new(1, 1);
        private readonly object vesselLock = new();
        private VesselClassifier vesselClassifier = new();
        private CompanionServiceConfigurator companionConfigurator;
        private CompanionServiceManager companionService;
        private CompanionAPIMonitor capiMonitor;
        private Task capiMonitorTask;
        private CancellationTokenSource capiCts;
        private CancellationTokenSource navRouteCts;
        private StatusGuiFocus currentGuiFocus = StatusGuiFocus.NoFocus;
        private long modelUpdateVersion;
        private bool motionTrustSuspended;
        private bool? motionVehicleIsSrv;
        private readonly IMotionTelemetryService motionTelemetry;
        private readonly MotionAttitudeEstimator motionAttitude = new();
        private MotionData? motionData;
        private bool disposed;

        // The state the last position event reported, so the next one can tell what changed.
        private long lastSystemAddress;
        private bool wasDocked, wasInSupercruise, wasLanded;
        private Body lastBody;
        private Station lastStation;
        private Position lastPosition = Position.UNKNOWN;

        public StatusManager(ScreenManager screenManager, StarSystemInfoProvider starSystemInfoProvider)
        {
            this.screenManager = screenManager;
            infoProvider = starSystemInfoProvider;
            var merger = new SystemDataMerger();
            systemEnricher = new SystemEnricher(starSystemInfoProvider, merger);
            orreryProvider = new CachedOrreryProvider(starSystemInfoProvider, system =>
            {
                try { merger.MergeSystemScanData(system, screenManager.MemoryManager); }
                catch (Exception ex) { Trace.TraceWarning("Merging scans into the orrery failed: " + ex.Message); }
            });
            orreryProvider.UpdateApplied += OrreryProvider_UpdateApplied;
            navRouteAnalyzer = new NavRouteAnalyzer(screenManager.MemoryManager);
            edsmUploader = new EDSMUploader(screenManager);
            Language = CultureInfo.GetCultureInfo("en-US");
            motionTelemetry = new MotionTelemetryService(screenManager.Options?.MotionTelemetry);
            motionTelemetry.MotionDataUpdated += (_, data) =>
            {
                motionData = data;
                motionAttitude.Update(data);
            };
        }

        // ---- Events ----

        public event EventHandler Live;
        /// <summary>The game's process started (not watched on this platform).</summary>
        public event EventHandler ProcessStarted;
        public event EventHandler<GuiFocusChangedEventArgs> GuiFocusChanged;
        public event EventHandler<PositionUpdatedEventArgs> OnPositionUpdated;
        public event EventHandler<MarketUpdateEventArgs> OnMarketUpdate;
        public event EventHandler<StationPricesUpdatedEventArgs> OnStationPricesUpdated;
        public event EventHandler<NavRouteAnalysis> OnNavRouteAnalysisUpdated;
        public event EventHandler<OrrerySystemChangedEventArgs> OrrerySystemChanged;
        public event EventHandler<PanelTabTrackingResetEventArgs> PanelTabTrackingResetRequested;
        public event EventHandler<ExternalPanelTopologyChangedEventArgs> ExternalPanelTopologyChanged;

        // ---- Commander and game ----

        /// <summary>The commander whose journal is read; never null (an empty commander before the first one is known).</summary>
        public Commander Commander => screenManager.Options?.LastCommander is { } c ? c : new Commander("", null, "");

        public bool IsLive { get; private set; }
        public bool IsInGame => IsLive && CurrentGuiFocus != StatusGuiFocus.MainMenu && GameMode is not (GameMode.MainMenu or GameMode.Menu or GameMode.Unknown);
        public CultureInfo Language { get; set; }
        public GameMode GameMode { get; set; }
        public string GameVersion { get; private set; }
        public string FromGameVersion { get; private set; }
        public string FromGameBuild { get; private set; }
        public bool IsGameInBeta { get; private set; }
        public bool? IsOdyssey { get; private set; }
        public long Credits { get; set; }
        public CombatRank CombatRank { get; set; }
        public TradeRank TradeRank { get; set; }
        public ExplorationRank ExplorationRank { get; set; }
        public FederationRank FederationRank { get; set; }
        public EmpireRank EmpireRank { get; set; }
        public CQCRank CQCRank { get; set; }
        public bool IsTrainingSession { get; private set; }
        public bool IsDiscordRichPresenceEnabled => screenManager.Options?.IsUseDiscordRichPresence == true;
        public bool IsAdditionalInterference => IsInDanger || IsBeingInterdicted || IsInWitchspace;

        /// <summary>Outside services get nothing from training, multicrew or beta sessions.</summary>
        public bool ShouldSuppressExternalUploads => IsTrainingSession || IsInCrew || IsGameInBeta;

        internal ExobiologyState Exobiology { get; } = new();
        public IOrreryProvider OrreryProvider => orreryProvider;

        // ---- Ship ----

        public string Ship { get; set; }
        public string ShipTypeInternal => Ship;
        public string ShipName { get; set; }
        public string ShipIdentification { get; set; }
        public long CurrentShipID { get; set; }
        public ShipInfo ShipInfo { get; set; } = new();
        public string CurrentSRVType { get; set; }
        public string CurrentFighterType { get; set; }
        public double ShipMaxJumpRange { get; set; }
        public double ShipCurrentJumpRange { get; private set; }
        public string ShipSize => ShipInfo?.LandingPadSize ?? screenManager.MemoryManager?.GetShipSizeByFdName(Ship);
        public int ShipCargoSpace => ShipInfo?.CargoCapacity ?? 0;
        public int AssignedLandingPad { get; set; }
        public bool IsCockpitBreached { get; set; }
        public bool HasFuelScoop => ShipInfo?.HasFuelScoop == true;
        public bool HasKnownCurrentFuelLevel => ShipInfo?.HasFuelLevel == true;
        public double CurrentFuelLevel => ShipInfo?.FuelLevel ?? 0;
        public double CurrentFuelCapacity => ShipInfo?.MaxFuel ?? 0;

        public void SetFuelLevel(double fuelLevel) => ShipInfo?.SetFuelLevel(fuelLevel);
        public void ResetFuelLevel() => ShipInfo?.ResetFuelLevel();
        public void SetCurrentCargoCount(int count) { if (ShipInfo != null) ShipInfo.CurrentCargoCount = count; }

        /// <summary>
        /// The jump range with the current fuel and cargo, from the drive's fuel curve:
        /// range = optimal mass / total mass × (max fuel per jump / fuel multiplier)^(1 / fuel power).
        /// Falls back to the maximum range the Loadout reported.
        /// </summary>
        public void CalculateJumpRange()
        {
            var ship = ShipInfo;
            var fsd = screenManager.MemoryManager?.GetFsdBySymbol(ship?.FsdModuleItem);
            double optimalMass = ship?.FsdOptimalMass > 0 ? ship.FsdOptimalMass : fsd?.OptimalMass ?? 0;
            double maxFuelPerJump = ship?.MaxFuelPerJump > 0 ? ship.MaxFuelPerJump : fsd?.MaxFuel ?? 0;
            double mass = (ship?.UnladenMass ?? 0) + (ship?.HasFuelLevel == true ? ship.FuelLevel : ship?.MaxFuel ?? 0) + (ship?.CurrentCargoCount ?? 0);
            if (fsd == null || fsd.FuelMultiplier <= 0 || fsd.FuelPower <= 0 || optimalMass <= 0 || maxFuelPerJump <= 0 || mass <= 0)
            {
                ShipCurrentJumpRange = ShipMaxJumpRange;
                return;
            }
            ShipCurrentJumpRange = optimalMass / mass * Math.Pow(maxFuelPerJump / fsd.FuelMultiplier, 1 / fsd.FuelPower);
        }

        // ---- Status.json ----

        public StatusFlags StatusFlags { get; private set; }
        public MoreStatusFlags MoreStatusFlags { get; private set; }
        public (int system, int engine, int weapons) Pips { get; private set; }
        public int CurrentFiregroup { get; private set; }
        public LegalState LegalState { get; private set; }
        public bool HasLatLong => StatusFlags.HasFlag(StatusFlags.HasLatLong);

        public StatusGuiFocus CurrentGuiFocus
        {
            get => currentGuiFocus;
            set
            {
                var old = currentGuiFocus;
                currentGuiFocus = value;
                if (old != value)
                    GuiFocusChanged?.Invoke(this, new GuiFocusChangedEventArgs(old, value));
            }
        }

        public bool IsDocked => StatusFlags.HasFlag(StatusFlags.Docked);
        public bool IsLanded => StatusFlags.HasFlag(StatusFlags.Landed);
        public bool IsLandingGearDown => StatusFlags.HasFlag(StatusFlags.LandingGearDown);
        public bool IsShieldsUp => StatusFlags.HasFlag(StatusFlags.ShieldsUp);
        public bool IsInSuperCruise => StatusFlags.HasFlag(StatusFlags.SupercruiseMode);
        public bool IsGlideMode => MoreStatusFlags.HasFlag(MoreStatusFlags.InGlideMode);
        public bool IsNearStation => ClosestStation != null && !IsDocked;
        public bool IsInSuperCruiseOvercharge => MoreStatusFlags.HasFlag(MoreStatusFlags.FsdSupercruiseOverCharge);
        public bool IsFlightAssistOff => StatusFlags.HasFlag(StatusFlags.FlightAssistOff);
        public bool IsHardpointsDeployed => StatusFlags.HasFlag(StatusFlags.HardpointsDeployed);
        public bool IsInWing => StatusFlags.HasFlag(StatusFlags.InWing);
        public bool IsLightsOn => StatusFlags.HasFlag(StatusFlags.LightsOn);
        public bool IsCargoScoopDeployed => StatusFlags.HasFlag(StatusFlags.CargoScoopDeployed);
        public bool IsSilentRunning => StatusFlags.HasFlag(StatusFlags.SilentRunning);
        public bool IsScoopingFuel => StatusFlags.HasFlag(StatusFlags.ScoopingFuel);
        public bool IsSrvHandbrake => StatusFlags.HasFlag(StatusFlags.SrvHandbrake);
        public bool IsSrvTurret => StatusFlags.HasFlag(StatusFlags.SrvTurretView);
        public bool IsSrvUnderShip => StatusFlags.HasFlag(StatusFlags.SrvTurretRetracted);
        public bool IsSrvDriveAssist => StatusFlags.HasFlag(StatusFlags.SrvDriveAssist);
        public bool IsFsdMassLocked => StatusFlags.HasFlag(StatusFlags.FsdMassLocked);
        public bool IsFsdCharging => StatusFlags.HasFlag(StatusFlags.FsdCharging) || MoreStatusFlags.HasFlag(MoreStatusFlags.FsdCharging);
        public bool IsFsdCooldown => StatusFlags.HasFlag(StatusFlags.FsdCooldown);
        public bool IsLowFuel => StatusFlags.HasFlag(StatusFlags.LowFuel);
        public bool IsOverHeating => StatusFlags.HasFlag(StatusFlags.OverHeating);
        public bool IsInDanger => StatusFlags.HasFlag(StatusFlags.InDanger);
        public bool IsBeingInterdicted => StatusFlags.HasFlag(StatusFlags.BeingInterdicted);
        public bool IsInMainShip => StatusFlags.HasFlag(StatusFlags.InMainShip) || (StatusFlags == StatusFlags.None && MoreStatusFlags == MoreStatusFlags.None && !string.IsNullOrEmpty(Ship));
        public bool IsInFighter => StatusFlags.HasFlag(StatusFlags.InFighter);
        public bool IsInSrv => StatusFlags.HasFlag(StatusFlags.InSRV);
        public bool IsOnFoot => MoreStatusFlags.HasFlag(MoreStatusFlags.OnFoot);
        public bool IsInTaxi => MoreStatusFlags.HasFlag(MoreStatusFlags.InTaxi);
        public bool IsInCrew => MoreStatusFlags.HasFlag(MoreStatusFlags.InMulticrew);
        public bool IsInActualShip => IsInMainShip && !IsInTaxi && !IsInCrew;

        /// <summary>Flying a player-launched vessel that the classifier recognised.</summary>
        public bool IsInVessel
        {
            get { lock (vesselLock) return vesselClassifier.State.IsInVessel; }
        }

        /// <summary>Set from StartJump (hyperspace) until the jump ends.</summary>
        public bool IsInWitchspace { get; set; }
        public string WitchspaceDestinationSystem { get; set; }

        /// <summary>
        /// Takes a Status.json snapshot: flags, focus, firegroup, pips, legal state and fuel. Returns
        /// what the snapshot means for the launched-vessel classification.
        /// </summary>
        internal VesselTransition ApplyStatusSnapshot(StatusFileEvent e)
        {
            StatusFlags = e.Flags;
            MoreStatusFlags = e.Flags2;
            CurrentFiregroup = e.Firegroup;
            Pips = e.Pips;
            LegalState = e.LegalState;
            if (e.Balance > 0)
                Credits = e.Balance;
            if (e.Fuel != null)
                ShipInfo?.SetFuelLevel(e.Fuel.FuelMain, e.Fuel.FuelReservoir);
            if (e.Destination != null)
                FSDTarget = e.Destination.Name;
            CurrentGuiFocus = e.GuiFocus;
            lock (vesselLock)
                return Adopt(vesselClassifier.OnStatus(IsInSrv, IsInFighter));
        }

        /// <summary>Training sessions show no credit balance; returns true when that state changed.</summary>
        internal bool UpdateTrainingSessionFromStatus(StatusFileEvent e)
        {
            bool training = e.Balance == 0 && e.Flags != StatusFlags.None;
            bool changed = training != IsTrainingSession;
            IsTrainingSession = training;
            return changed;
        }

        internal void ObserveLoadGameForTraining(bool isInSrv, bool isOnFoot, bool isInTaxi, long credits)
        {
            IsTrainingSession = credits == 0 && !isOnFoot && !isInTaxi && !isInSrv;
        }

        /// <summary>Training missions dock at stations whose names are localisation tokens.</summary>
        internal bool ObserveTrainingMission(DockedEvent.DockedEventArgs e)
        {
            if (e?.StationName?.StartsWith("$") == true)
                IsTrainingSession = true;
            return IsTrainingSession;
        }

        // ---- Vessel classification ----

        private VesselTransition Adopt(VesselTransition transition)
        {
            vesselClassifier = vesselClassifier.WithState(transition.Current);
            return transition;
        }

        internal VesselTransition ClearVesselClassification(VesselLifecycleBoundary boundary)
        {
            lock (vesselLock)
                return Adopt(vesselClassifier.Clear(boundary));
        }

        internal VesselTransition OnEmbark(bool srv, bool taxi, long? id)
        {
            lock (vesselLock)
                return Adopt(vesselClassifier.OnEmbark(srv, taxi, id ?? 0));
        }

        internal VesselTransition OnDisembark(bool srv, bool taxi, long? id)
        {
            lock (vesselLock)
                return Adopt(vesselClassifier.OnDisembark(srv, taxi, id ?? 0));
        }

        // ---- Panels ----

        public bool HasExternalPanelTargetTab { get; private set; }

        public void RequestPanelTabTrackingReset(string reason) => PanelTabTrackingResetRequested?.Invoke(this, new PanelTabTrackingResetEventArgs(reason));

        public void SetExternalPanelTargetState(bool hasTargetTab, string reason)
        {
            bool had = HasExternalPanelTargetTab;
            HasExternalPanelTargetTab = hasTargetTab;
            if (had != hasTargetTab)
                ExternalPanelTopologyChanged?.Invoke(this, new ExternalPanelTopologyChangedEventArgs(had, hasTargetTab, reason));
        }

        // ---- Motion telemetry (reads the game's memory; the service runs on Windows only) ----

        public bool IsMotionTelemetryEnabled => screenManager.Options?.MotionTelemetry?.IsEnabled == true;
        public bool IsMotionTelemetryRunning => motionTelemetry.IsRunning;
        public MotionData? CurrentMotionData => IsMotionTelemetryRunning ? motionData : null;
        public MotionData? CurrentAlternateMotionData => motionTelemetry.CurrentAlternateMotionData;
        public MotionAttitude? CurrentMotionAttitude => IsMotionTelemetryRunning ? motionAttitude.Current : null;
        public OpenXR.OpenXRSceneDiagnostics CurrentOpenXRSceneDiagnostics => OpenXR.OpenXRSceneDiagnostics.Unknown;

        internal static bool? ResolveMotionTelemetryExplicitOdysseyFromLoadGame(bool horizons, bool odyssey) => odyssey ? true : horizons ? false : null;
        internal void SetMotionTelemetryVehicleState(bool? isSrv)
        {
            motionVehicleIsSrv = isSrv;
            motionTelemetry.SetVehicleState(isSrv);
        }

        internal void SyncMotionTelemetryVehicleStateFromStatus() => SetMotionTelemetryVehicleState(IsInSrv ? true : IsInMainShip || IsInFighter ? false : null);
        internal void SuspendMotionTelemetryTrust() => motionTrustSuspended = true;
        internal void ResumeMotionTelemetryTrust() => motionTrustSuspended = false;

        internal void StopMotionTelemetry()
        {
            motionVehicleIsSrv = null;
            motionTelemetry.Stop();
        }

        /// <summary>Starts reading the motion of the running game's process when the option is on.</summary>
        internal void StartMotionTelemetry()
        {
            if (!IsMotionTelemetryEnabled || Process.GetProcessesByName("EliteDangerous64").FirstOrDefault() is not { } game)
                return;
            motionTelemetry.SetGameVersion(GameVersion);
            motionTelemetry.SetExplicitOdyssey(IsOdyssey);
            motionTelemetry.Start(game.Id);
        }

        // ---- Position ----

        public Location Location { get; private set; }
        public StarSystem CurrentSystem { get; private set; }
        public Body ClosestBody { get; private set; }
        public EDDBInfo.Models.Spansh.Station ClosestStation { get; set; }
        public Position CurrentPosition => Location?.CurrentPosition ?? Position.UNKNOWN;
        public Position TouchdownLocation { get; private set; } = Position.UNKNOWN;

        internal void UpdateGameInfo(string gameVersion, string build, string language, bool? isOdyssey, bool isLive)
        {
            GameVersion = gameVersion;
            FromGameVersion = gameVersion;
            FromGameBuild = build;
            string v = gameVersion?.ToUpperInvariant() ?? "";
            IsGameInBeta = v.Contains("BETA") || v.Contains("ALPHA") || v.Contains("GAMMA");
            if (isOdyssey.HasValue)
                IsOdyssey = isOdyssey;
            Language = GetLanguage(language) ?? Language;
            if (isLive && !IsLive)
                Trace.TraceInformation($"Game {gameVersion} build {build}, language {language}");
        }

        /// <summary>The culture of a game or voice language ("English/UK", "de-DE"), or null.</summary>
        public CultureInfo GetLanguage(string language)
        {
            if (string.IsNullOrWhiteSpace(language))
                return null;
            string name = language.Split('/')[0].Trim();
            try
            {
                return name switch
                {
                    "English" => CultureInfo.GetCultureInfo("en-US"),
                    "German" => CultureInfo.GetCultureInfo("de-DE"),
                    "French" => CultureInfo.GetCultureInfo("fr-FR"),
                    "Spanish" => CultureInfo.GetCultureInfo("es-ES"),
                    "Russian" => CultureInfo.GetCultureInfo("ru-RU"),
                    "Portuguese" => CultureInfo.GetCultureInfo("pt-BR"),
                    _ => CultureInfo.GetCultureInfo(name)
                };
            }
            catch (CultureNotFoundException)
            {
                return null;
            }
        }

        /// <summary>Going live raises Live once; the watcher leaves live mode while it replays or stops.</summary>
        public Task SetLive(bool isLive)
        {
            bool wasLive = IsLive;
            IsLive = isLive;
            if (isLive && !wasLive)
            {
                Live?.Invoke(this, EventArgs.Empty);
                StartMotionTelemetry();
            }
            return Task.CompletedTask;
        }

        public Task UpdatePosition() => UpdatePosition(Location);

        /// <summary>
        /// Takes the location the journal handlers keep, looks up its system (and the body and
        /// station in it) and raises OnPositionUpdated with what changed since the last update.
        /// </summary>
        public async Task UpdatePosition(Location location, string pendingStarClass = null)
        {
            await positionLock.WaitAsync().ConfigureAwait(false);
            try
            {
                Location = location;
                var token = screenManager.ExitAppCancellationToken;
                bool systemChange = false;
                if (location == null)
                {
                    CurrentSystem = null;
                    ClosestBody = null;
                    ClosestStation = null;
                }
                else if (CurrentSystem == null || CurrentSystem.Id64 != location.SystemAddress || !string.Equals(CurrentSystem.Name, location.SystemName, StringComparison.OrdinalIgnoreCase))
                {
                    systemChange = true;
                    StarSystem system = null;
                    try { system = await systemEnricher.RetrieveStarSystem(location, pendingStarClass, screenManager.MemoryManager, token).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { Trace.TraceWarning("Looking up " + location.SystemName + " failed: " + ex.GetErrorMessage()); }
                    CurrentSystem = system ?? CreateJournalSystem(location);
                    CurrentSystem.UpdateLinks();
                    ClosestBody = null;
                    ClosestStation = null;
                    Exobiology.Reset(location.SystemAddress, location.SystemName);
                    if (IsLive)
                        UploadSystemToEdsm(CurrentSystem, location);
                    // Traffic control sets up the new system's stations and call signs.
                    screenManager.SpaceTrafficManager?.UpdateCurrentSystem(CurrentSystem).FireAndForget();
                }

                if (location != null)
                {
                    if (!string.IsNullOrEmpty(location.BodyName) || location.BodyID > 0)
                        ClosestBody = SystemEnricher.FindBody(CurrentSystem, location.BodyID, location.BodyName, location.BodyType) ?? ClosestBody;
                    else if (location.IsInSupercruise && !location.IsDocked)
                        ClosestBody = null;
                    if (location.Station != null)
                        ClosestStation = SystemEnricher.GetStationInfo(CurrentSystem, location.Station);
                    else if (!string.IsNullOrEmpty(location.StationName))
                        ClosestStation = SystemEnricher.FindStationByName(CurrentSystem, location.StationName) ?? ClosestStation;
                    else if (!location.IsDocked && wasDocked)
                        ClosestStation = null;
                }

                bool docked = location?.IsDocked == true || IsDocked;
                bool supercruise = location?.IsInSupercruise == true || IsInSuperCruise;
                bool landed = location?.IsLanded == true || IsLanded;
                var position = location?.CurrentPosition ?? Position.UNKNOWN;
                if (landed && !wasLanded)
                    TouchdownLocation = position;
                var args = new PositionUpdatedEventArgs
                {
                    StarSystem = CurrentSystem,
                    OrrerySystem = GetOrrerySystem(CurrentSystem, true),
                    CurrentPosition = position,
                    Body = ClosestBody,
                    Station = ClosestStation,
                    IsDocked = docked,
                    IsJustDocked = docked && !wasDocked,
                    IsJustUndocked = !docked && wasDocked,
                    IsJustEnteredSupercruise = supercruise && !wasInSupercruise,
                    IsJustLeftSupercruise = !supercruise && wasInSupercruise,
                    IsJustLanded = landed && !wasLanded,
                    IsJustTakenOff = !landed && wasLanded,
                    IsMovedOnSurface = position != Position.UNKNOWN && lastPosition != Position.UNKNOWN && position != lastPosition,
                    IsSystemChange = systemChange || (location?.SystemAddress ?? 0) != lastSystemAddress,
                    IsNewBody = !Equals(ClosestBody, lastBody),
                    Timestamp = location?.TimeStamp is { Ticks: > 0 } ts ? ts : DateTime.UtcNow,
                    IsLive = IsLive,
                    ModelUpdateVersion = Interlocked.Increment(ref modelUpdateVersion),
                    UpdateSource = OrreryUpdateSource.Unknown,
                    CancellationToken = token
                };
                lastSystemAddress = location?.SystemAddress ?? 0;
                wasDocked = docked;
                wasInSupercruise = supercruise;
                wasLanded = landed;
                lastBody = ClosestBody;
                lastPosition = position;
                bool stationChanged = !ReferenceEquals(lastStation, ClosestStation);
                lastStation = ClosestStation;

                PublishPositionUpdated(args);
                if (stationChanged && ClosestStation != null)
                    OnStationPricesUpdated?.Invoke(this, new StationPricesUpdatedEventArgs { Station = ClosestStation });
                if (args.IsSystemChange && LastNavRoute != null)
                    ReanalyzeNavRoute();
            }
            finally
            {
                positionLock.Release();
            }
        }

        /// <summary>A system built from the journal alone, for when no outside source knows it.</summary>
        private static StarSystem CreateJournalSystem(Location location) => new()
        {
            Id64 = location.SystemAddress,
            Name = location.SystemName,
            Coords = new EDDBInfo.Models.Edsm.StarPosition(location.StarPosition?.ToArray()),
            Allegiance = location.Allegiance,
            Government = location.Government,
            Security = location.Security,
            PrimaryEconomy = location.Economy,
            Population = location.Population,
            Bodies = [],
            Stations = []
        };

        public void PublishPositionUpdated(PositionUpdatedEventArgs args)
        {
            try
            {
                OnPositionUpdated?.Invoke(this, args);
            }
            catch (Exception ex)
            {
                Trace.TraceError("A position update handler failed: " + ex.GetErrorMessage());
                Trace.TraceInformation(ex.StackTrace);
            }
        }

        public void UpdateClosestBody(Body body) => ClosestBody = body;

        public OrrerySystem ReconcileLiveScan(StarSystem system) => GetOrrerySystem(system, true);

        /// <summary>Races on the closest landable body, nearest start first (the races menu offers them).</summary>
        public IReadOnlyList<Race> GeneratedRaces { get; private set; } = [];

        public void GenerateRacesForClosestBody()
        {
            var body = ClosestBody;
            var system = CurrentSystem;
            var gps = screenManager.GPSManager;
            if (body?.IsLandable != true || system == null || gps == null)
            {
                GeneratedRaces = [];
                return;
            }
            var options = screenManager.Options.GPSOptions;
            var regions = gps.GetCachedRaceRegions(system.Id64, body.BodyId, body, options);
            GeneratedRaces = new RaceGenerator(body, options).GenerateRacesFromRegions(system.Id64, body.BodyId, body, regions, CurrentPosition).Take(10).ToList();
        }

        /// <summary>What a converted screenshot records: commander, system, body and the surface position when the game gives one.</summary>
        internal PictureConverter.PictureMetadata GetPictureMetadata()
        {
            var position = HasLatLong ? CurrentPosition : Position.UNKNOWN;
            return new PictureConverter.PictureMetadata
            {
                CommanderName = Commander.Name,
                SystemName = Location?.SystemName,
                BodyName = ClosestBody?.Name ?? Location?.BodyName,
                DateTime = DateTime.UtcNow,
                Latitude = position.IsUnknown ? null : position.Latitude,
                Longitude = position.IsUnknown ? null : position.Longitude
            };
        }

        /// <summary>Forgets the system (after an error), so the next update looks it up again.</summary>
        public void ClearCurrentSystem()
        {
            CurrentSystem = null;
            ClosestBody = null;
            ClosestStation = null;
            lastSystemAddress = 0;
        }

        /// <summary>Forgets everything learned from the journal, as at the start of a new journal.</summary>
        public void ClearAll()
        {
            ClearCurrentSystem();
            Location = null;
            Ship = ShipName = ShipIdentification = CurrentSRVType = CurrentFighterType = null;
            CurrentShipID = 0;
            ShipInfo = new ShipInfo();
            StatusFlags = StatusFlags.None;
            MoreStatusFlags = MoreStatusFlags.None;
            LegalState = LegalState.Clean;
            IsInWitchspace = false;
            WitchspaceDestinationSystem = null;
            LastNavRoute = null;
            CurrentNavRouteAnalysis = null;
            FSDTarget = null;
            AssignedLandingPad = 0;
            IsCockpitBreached = false;
            IsTrainingSession = false;
            TouchdownLocation = Position.UNKNOWN;
            wasDocked = wasInSupercruise = wasLanded = false;
            lastBody = null;
            lastStation = null;
            lastPosition = Position.UNKNOWN;
            lock (vesselLock)
                vesselClassifier = new VesselClassifier();
            orreryProvider.Clear();
        }

        // ---- Systems, bodies, stations ----

        public async Task<StarSystem> RetrieveSystem(long? id64 = null, string systemName = null)
        {
            try
            {
                var system = await infoProvider.RetrieveStarSystem(id64, systemName, screenManager.ExitAppCancellationToken).ConfigureAwait(false);
                system?.UpdateLinks();
                return system;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Trace.TraceWarning($"Looking up {systemName ?? id64?.ToString()} failed: {ex.GetErrorMessage()}");
                return null;
            }
        }

        public OrrerySystem GetOrrerySystem(StarSystem system, bool isUsePrefetched = false)
        {
            try
            {
                return orreryProvider.GetOrrerySystem(system, isUsePrefetched);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Building the orrery failed: " + ex.GetErrorMessage());
                return null;
            }
        }

        public OrrerySystem GetCurrentOrrerySystem() => orreryProvider.GetCurrentOrrerySystem(CurrentSystem);

        private void OrreryProvider_UpdateApplied(object sender, OrreryUpdateAppliedEventArgs e)
        {
            var r = e.UpdateResult;
            if (r?.OrrerySystem == null || r.IsNoOp)
                return;
            OrrerySystemChanged?.Invoke(this, new OrrerySystemChangedEventArgs(r.OrrerySystem, r.AddedBodies, r.UpdatedBodies, r.ReparentedBodies,
                r.TopologyChanged, r.ModelIdentity, r.ModelUpdateVersion, DateTime.UtcNow, r.UpdateSource));
        }

        /// <summary>
        /// Puts a scanned body into the current system (the scan is already in the memory, which the
        /// merge reads) and returns the system's version of it.
        /// </summary>
        public Task<Body> OnBodyScanned(ScanEventArgs scan, CancellationToken token)
        {
            var system = CurrentSystem;
            if (scan == null || system == null || (scan.SystemAddress != 0 && scan.SystemAddress != system.Id64))
                return Task.FromResult<Body>(null);
            try
            {
                new SystemDataMerger().MergeSystemScanData(system, screenManager.MemoryManager);
                system.UpdateLinks();
                GetOrrerySystem(system, true);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Merging the scan of " + scan.BodyName + " failed: " + ex.GetErrorMessage());
            }
            return Task.FromResult(SystemEnricher.FindBody(system, scan.BodyID, scan.BodyName, null));
        }

        public void AddOrUpdateStation(StarSystem system, ApproachSettlementEvent.ApproachSettlementEventArgs approach)
        {
            if (system == null)
                return;
            systemEnricher.AddOrUpdateStation(system, approach);
            system.RefreshStationTopologySnapshot();
        }

        public void AddOrUpdateStation(StarSystem system, string signalType, string signalName)
        {
            if (system == null)
                return;
            systemEnricher.AddOrUpdateStation(system, signalType, signalName);
            system.RefreshStationTopologySnapshot();
        }

        public static (string, string) CleanFleetCarrierName(string stationName, string destinationName) => SystemEnricher.CleanFleetCarrierName(stationName, destinationName);

        public static bool MatchFleetCarrierName(string name, out string carrierCode, out string carrierName) => SystemEnricher.MatchFleetCarrierName(name, out carrierCode, out carrierName);

        // ---- Markets ----

        public void NotifyCargoUpdate() => OnMarketUpdate?.Invoke(this, new MarketUpdateEventArgs { StarSystem = CurrentSystem, IsCargoUpdate = true });

        /// <summary>Tells the market screens that the current station's prices changed.</summary>
        public void NotifyMarketUpdate(bool isMarketDataCleared = false)
        {
            OnMarketUpdate?.Invoke(this, new MarketUpdateEventArgs { StarSystem = CurrentSystem, IsMarketDataCleared = isMarketDataCleared });
            if (ClosestStation != null)
                OnStationPricesUpdated?.Invoke(this, new StationPricesUpdatedEventArgs { Station = ClosestStation });
        }

        /// <summary>
        /// On going live while docked, reads the game's Market.json so the station's prices are
        /// there before the first Market event.
        /// </summary>
        public async Task EnsureCurrentSystemMarketDataAtGoLive()
        {
            var station = ClosestStation;
            if (station == null || CurrentSystem == null || station.Market?.Commodities is { Count: > 0 })
                return;
            try
            {
                UpdateStationMarket(await Task.Run(() => screenManager.JournalWatcherManager?.JournalWatcher?.ReadMarketJson()).ConfigureAwait(false));
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Reading Market.json failed: " + ex.GetErrorMessage());
            }
        }

        /// <summary>Gives the docked station the prices of its market (a Market event or Market.json) and tells the market screens.</summary>
        public void UpdateStationMarket(MarketEvent.MarketEventArgs market)
        {
            var station = ClosestStation;
            if (station == null || market?.Items is not { Count: > 0 } || market.MarketID != station.Id)
                return;
            station.Market ??= new Market();
            station.Market.Commodities = market.Items.Select(i => new Commodity
            {
                CommodityId = i.Id,
                Name = i.Name_Localised ?? i.Name,
                Symbol = i.Name,
                BuyPrice = i.BuyPrice,
                SellPrice = i.SellPrice,
                Supply = i.Stock,
                Demand = i.Demand
            }).ToList();
            station.Market.UpdateTime = market.Timestamp;
            NotifyMarketUpdate();
        }

        // ---- Nav route ----

        public RouteElement[] LastNavRoute { get; private set; }
        public NavRouteAnalysis CurrentNavRouteAnalysis { get; private set; }
        public string FSDTarget { get; set; }
        public int FSDJumpsRemaining { get; set; }
        public int FSDRouteTotalJumps => LastNavRoute is { Length: > 1 } r ? r.Length - 1 : 0;

        /// <summary>True while the current system is a stop of the plotted route (its final system excluded).</summary>
        public bool IsOnNavRoute => LastNavRoute is { Length: > 1 } route && CurrentSystem != null
            && Array.FindIndex(route, r => r.SystemAddress == CurrentSystem.Id64) is int i && i >= 0 && i < route.Length - 1;

        /// <summary>Takes a new route (or none), counts the jumps left and analyses it again.</summary>
        internal void SetNavRoute(RouteElement[] route)
        {
            LastNavRoute = route is { Length: > 0 } ? route : null;
            UpdateJumpsRemaining();
            if (LastNavRoute == null)
            {
                CurrentNavRouteAnalysis = null;
                FSDTarget = null;
                OnNavRouteAnalysisUpdated?.Invoke(this, null);
                return;
            }
            FSDTarget = LastNavRoute[LastNavRoute.Length - 1].StarSystem;
            ReanalyzeNavRoute();
        }

        private void UpdateJumpsRemaining()
        {
            var route = LastNavRoute;
            if (route == null)
            {
                FSDJumpsRemaining = 0;
                return;
            }
            int index = CurrentSystem == null ? -1 : Array.FindIndex(route, r => r.SystemAddress == CurrentSystem.Id64);
            FSDJumpsRemaining = index >= 0 ? route.Length - 1 - index : route.Length - 1;
        }

        /// <summary>Analyses the rest of the route from the current system with the ship's fuel; raises OnNavRouteAnalysisUpdated.</summary>
        internal async Task<NavRouteAnalysis> ReanalyzeNavRoute()
        {
            var route = LastNavRoute;
            UpdateJumpsRemaining();
            if (route == null)
                return null;
            var cts = new CancellationTokenSource();
            Interlocked.Exchange(ref navRouteCts, cts)?.Cancel();
            try
            {
                int index = CurrentSystem == null ? -1 : Array.FindIndex(route, r => r.SystemAddress == CurrentSystem.Id64);
                var remaining = index > 0 ? route.Skip(index).ToArray() : route;
                var analysis = await navRouteAnalyzer.AnalyzeAsync(ShipInfo, remaining, infoProvider, cts.Token).ConfigureAwait(false);
                if (cts.IsCancellationRequested)
                    return null;
                CurrentNavRouteAnalysis = analysis;
                OnNavRouteAnalysisUpdated?.Invoke(this, analysis);
                return analysis;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Trace.TraceWarning("Analysing the nav route failed: " + ex.GetErrorMessage());
                return null;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        // ---- EDSM ----

        private void UploadSystemToEdsm(StarSystem system, Location location)
        {
            var memory = screenManager.MemoryManager?.Memory;
            if (memory == null || !memory.IsEDSMUploadAllowed || ShouldSuppressExternalUploads)
                return;
            // Off the position update: the uploader may first ask the user for the API key.
            Task.Run(() => edsmUploader.UploadSystemToEDSM(system, location, IsGameInBeta, screenManager.ExitAppCancellationToken)).FireAndForget();
        }

        /// <summary>Sends one live journal line to EDSM when the commander allows it.</summary>
        public async Task UploadJournalToEdsmAsync(MessageReceivedEventArgs e)
        {
            var memory = screenManager.MemoryManager?.Memory;
            if (e?.JToken == null || memory == null || !memory.IsEDSMUploadAllowed || !memory.IsJournalUploadAllowed || ShouldSuppressExternalUploads)
                return;
            try
            {
                edsmTransientState.FromGameVersion = FromGameVersion;
                edsmTransientState.FromGameBuild = FromGameBuild;
                await edsmUploader.UploadJournalToEDSMAsync(e.JToken, e.EventType, edsmTransientState, IsGameInBeta, screenManager.ExitAppCancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Trace.TraceWarning("EDSM journal upload failed: " + ex.GetErrorMessage());
            }
        }

        /// <summary>Sends a replayed batch of journal lines to EDSM.</summary>
        public async Task UploadJournalToEdsmAsync(IEnumerable<JToken> batch, CancellationToken token)
        {
            var memory = screenManager.MemoryManager?.Memory;
            if (batch == null || memory == null || !memory.IsEDSMUploadAllowed || !memory.IsJournalUploadAllowed || ShouldSuppressExternalUploads)
                return;
            try
            {
                await edsmUploader.UploadJournalToEDSMAsync(batch, IsGameInBeta, token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Trace.TraceWarning("EDSM journal upload failed: " + ex.GetErrorMessage());
            }
        }

        // ---- Companion API (the game's web profile; for commanders not playing on this PC) ----

        private CompanionServiceManager CompanionService
        {
            get
            {
                if (companionService == null)
                {
                    companionConfigurator = new CompanionServiceConfigurator(screenManager);
                    companionService = new CompanionServiceManager(companionConfigurator);
                }
                return companionService;
            }
        }

        /// <summary>True when the companion API answers with the commander's profile.</summary>
        public async Task<bool> TestProfile(CancellationToken token)
        {
            try
            {
                return await CompanionService.TestProfile(token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Trace.TraceWarning("Companion API not available: " + ex.GetErrorMessage());
                return false;
            }
        }

        public async Task<Profile> GetProfile(bool forceRefresh)
        {
            try
            {
                return await CompanionService.GetProfile(screenManager.ExitAppCancellationToken, forceRefresh).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Trace.TraceWarning("Companion API profile not available: " + ex.GetErrorMessage());
                return null;
            }
        }

        /// <summary>Moves to the system (and station) the companion profile reports.</summary>
        public async Task UpdateLocationByProfile(Profile profile)
        {
            profile ??= await GetProfile(false).ConfigureAwait(false);
            var lastSystem = profile?.LastSystem;
            if (lastSystem == null || string.IsNullOrEmpty(lastSystem.Name))
                return;
            long.TryParse(lastSystem.Id, out long id64);
            var location = Location != null && (Location.SystemAddress == id64 || Location.SystemName == lastSystem.Name)
                ? Location
                : new Location { SystemName = lastSystem.Name, SystemAddress = id64, TimeStamp = profile.Timestamp };
            location.StationName = profile.LastStarport?.Name;
            await UpdatePosition(location).ConfigureAwait(false);
        }

        /// <summary>Follows the companion profile in the background while the commander plays elsewhere.</summary>
        public Task MonitorCAPI()
        {
            if (capiMonitorTask is { IsCompleted: false })
                return Task.CompletedTask;
            capiCts = new CancellationTokenSource();
            _ = CompanionService;
            capiMonitor = new CompanionAPIMonitor(companionConfigurator,
                GetProfile, UpdateLocationByProfile,
                token => Task.CompletedTask,
                () => Commander.IsPC,
                () => screenManager.MemoryManager?.Memory?.IsMarketDataDownloadAllowed == true);
            var token = capiCts.Token;
            capiMonitorTask = Task.Factory.StartNew(() => capiMonitor.RunMonitorLoop(token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            return Task.CompletedTask;
        }

        public async Task StopMonitoring()
        {
            capiMonitor?.Stop();
            capiCts?.Cancel();
            if (capiMonitorTask != null)
                await Task.WhenAny(capiMonitorTask, Task.Delay(5000)).ConfigureAwait(false);
            capiMonitorTask = null;
        }

        public void Stop()
        {
            capiMonitor?.Stop();
            capiCts?.Cancel();
            navRouteCts?.Cancel();
            motionTelemetry.Stop();
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            Stop();
            orreryProvider.UpdateApplied -= OrreryProvider_UpdateApplied;
            companionService?.Dispose();
            companionConfigurator?.Dispose();
            capiCts?.Dispose();
            positionLock.Dispose();
        }
    }
}
