/*
 * Turns game journal events and status-file snapshots into app state, ship speech, VR overlay
 * placement, external uploads and hardware effects. SetupEventListeners routes every subscribed
 * event through Ctx.QueueEvent to a private or internal handler. OnStatusUpdated is the central
 * path: it compares each new snapshot with the flags still held by StatusManager, so
 * UpdateStatusEffects and every edge check must run before ApplyStatusSnapshot overwrites them. A
 * pending approach body name and a GPS auto-show controller carry state from one status update to
 * the next, and they are cleared on a new first journal file, on main-menu music and on shutdown.
 * Static helpers hold the approach-body, descent and commander-seeding decisions as plain
 * functions of their arguments.
 */
using EliteJournalReader.Events;
using System.Diagnostics;
using System.Threading;
using EDDBInfo.Models.Spansh;
using Station = EDDBInfo.Models.Spansh.Station;
using EliteG19s.Status;
using EliteG19s.Utilities;
using CompanionService;
using Calbelia;

namespace EliteG19s.JournalHandlers;

internal sealed class SystemCoreHandler : JournalHandlerBase
{
    /// <summary>
    /// Colour arrays for the danger LED flash, built once in the constructor so entering danger
    /// does not rebuild them from EliteColors each time.
    /// </summary>
    private readonly float[] _colorRed;
    private readonly float[] _colorDarkRed;
    /// <summary>
    /// Destination name last handled by the carrier-station block in OnStatusUpdated; that block
    /// runs again only when the status destination name differs from this value.
    /// </summary>
    private string? _lastProcessedCarrierDestination;
    /// <summary>
    /// Body name taken from a status update while entering supercruise with no known position or
    /// body. ShouldAnnounceBodyApproach matches it against later status body names; it is cleared
    /// after an approach is handled, when the status body name changes or goes blank, and by the
    /// reset paths.
    /// </summary>
    private string? _pendingStatusApproachBodyName;
    /// <summary>
    /// Remembers which display was switched to GPS and which screen to restore there;
    /// ResetGpsAutoShow clears it on a new journal, on main-menu music and on shutdown.
    /// </summary>
    private readonly GpsAutoShowController gpsAutoShow = new GpsAutoShowController();

    public SystemCoreHandler(IJournalHandlerContext context) : base(context)
    {
        _colorRed = EliteColors.Red.ToArray();
        // Second colour of the flash pair, derived from the same red through ChangeColor so both
        // colours stay in step if EliteColors.Red changes.
        _colorDarkRed = SharpDXManager.ChangeColor(EliteColors.Red, 1f, 1f, 0.15f).ToArray();
    }

    public override void SetupEventListeners(EliteJournalReader.JournalWatcher watcher)
    {
        // Each handler is attached through Ctx.QueueEvent with the sender and arguments, not
        // called inline from the watcher's Fired event.
        watcher.GetEvent<EliteJournalReader.Events.CommanderEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnCommanderEvent);
        watcher.GetEvent<EliteJournalReader.Events.EngineerCraftEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnEngineerCraftEvent);
        watcher.GetEvent<EliteJournalReader.Events.EngineerProgressEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnEngineerProgressEvent);
        watcher.GetEvent<EliteJournalReader.Events.FileheaderEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnFileHeaderEvent);
        watcher.GetEvent<EliteJournalReader.Events.MusicEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnMusicEvent);
        watcher.GetEvent<EliteJournalReader.Events.PowerplayEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnPowerplayEvent);
        watcher.GetEvent<EliteJournalReader.Events.PromotionEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnPromotionEvent);
        watcher.GetEvent<EliteJournalReader.Events.RankEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnRankEvent);
        watcher.GetEvent<EliteJournalReader.Events.ReputationEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnReputationEvent);
        watcher.GetEvent<EliteJournalReader.Events.ShutdownEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnShutdownEvent);
        watcher.GetEvent<EliteJournalReader.Events.StatisticsEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnStatisticsEvent);
        watcher.GetEvent<EliteJournalReader.Events.StatusEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnStatusUpdated);
    }

    /// <summary>
    /// Updates sound effects (CalbeliaManager) and physical effects (BassShaker) based on status flags.
    /// </summary>
    public void UpdateStatusEffects(EliteJournalReader.Events.StatusFlags flags, EliteJournalReader.Events.MoreStatusFlags moreFlags)
    {
        // The previous flags come from StatusManager before this snapshot is applied.
        // OnStatusUpdated calls this method ahead of ApplyStatusSnapshot; called after it,
        // previous and new flags would match and no transition below would fire.
        var prevFlags = Ctx.StatusManager.StatusFlags;
        var prevMoreFlags = Ctx.StatusManager.MoreStatusFlags;

        var prevIsInDanger = prevFlags.HasFlag(EliteJournalReader.Events.StatusFlags.InDanger);
        var isInDanger = flags.HasFlag(EliteJournalReader.Events.StatusFlags.InDanger);
        var prevIsOverheating = prevFlags.HasFlag(EliteJournalReader.Events.StatusFlags.OverHeating);
        var isOverheating = flags.HasFlag(EliteJournalReader.Events.StatusFlags.OverHeating);
        var isBeingInterdicted = flags.HasFlag(EliteJournalReader.Events.StatusFlags.BeingInterdicted);


        // Hue effects are governed by the PhilipsHue PlayEffects option, separately from the
        // Calbelia and bass-shaker switches.
        var deviceControlEnabled = Ctx.ScreenManager.Options.PhilipsHue.PlayEffects;
        // Only the edge into danger acts: the LED flash starts with 1000 passed as its timing
        // argument and the danger shake starts. Later snapshots with InDanger still set do nothing
        // here.
        if (!prevIsInDanger && isInDanger)
        {
            if (Ctx.ScreenManager.Options.CalbeliaSettings.PlayEffects)
            {
                Ctx.ScreenManager.CalbeliaManager.StartFlashLedColor(_colorRed, _colorDarkRed, 1000, false);
            }

            if (Ctx.ScreenManager.Options.BassShaker.IsEnabled)
            {
                Ctx.ScreenManager.BassShakerManager?.PlayDangerEffect();
            }
        }

        // The edge out of danger undoes both effects; restore: true is passed so the LED flash is
        // stopped with restore requested.
        if (prevIsInDanger && !isInDanger)
        {
            if (Ctx.ScreenManager.Options.CalbeliaSettings.PlayEffects)
            {
                Ctx.ScreenManager.CalbeliaManager.StopFlashLedColor(restore: true);
            }

            if (Ctx.ScreenManager.Options.BassShaker.IsEnabled)
            {
                Ctx.ScreenManager.BassShakerManager?.StopDangerEffect();
            }
        }

        // Danger pulse
        try
        {
            // Unlike the edge checks around it, the Hue pulse is level-based: on every update with
            // PlayEffects on and a Hue manager present, Start or Stop is called again according to
            // the current flags.
            if (deviceControlEnabled && Ctx.ScreenManager.PhilipsHueManager != null)
            {
                // Any one of danger, overheating or interdiction keeps the pulse running; it stops
                // only when all three are clear.
                bool shouldPulseDanger = isInDanger || isOverheating || isBeingInterdicted;
                if (shouldPulseDanger)
                {
                    Ctx.ScreenManager.PhilipsHueManager.StartDangerPulse();
                }
                else
                {
                    Ctx.ScreenManager.PhilipsHueManager.StopDangerPulse();
                }
            }
        }
        catch (Exception ex)
        {
            // Hue errors are logged as warnings and swallowed, so the overheating, shield, scoop
            // and deployment effects below still run.
            Trace.TraceWarning($"Error controlling Hue danger pulse: {ex.Message}");
        }

        // Overheating start and end each map to one shaker call; a repeated flag in consecutive
        // snapshots triggers nothing.
        if (!prevIsOverheating && isOverheating)
        {
            Ctx.ScreenManager.BassShakerManager.PlayOverheatingEffect();
        }
        else if (prevIsOverheating && !isOverheating)
        {
            Ctx.ScreenManager.BassShakerManager.StopOverheatingEffect();
        }

        var prevIsBeingInterdicted = prevFlags.HasFlag(EliteJournalReader.Events.StatusFlags.BeingInterdicted);
        var newIsBeingInterdicted = flags.HasFlag(EliteJournalReader.Events.StatusFlags.BeingInterdicted);
        // Interdiction is tracked with its own start and stop edges, separate from the level-based
        // Hue pulse above.
        if (!prevIsBeingInterdicted && newIsBeingInterdicted)
        {
            Ctx.ScreenManager.BassShakerManager.PlayInterdictionEffect();
        }
        else if (prevIsBeingInterdicted && !newIsBeingInterdicted)
        {
            Ctx.ScreenManager.BassShakerManager.StopInterdictionEffect();
        }

        // Shield down
        var prevShieldsUp = prevFlags.HasFlag(EliteJournalReader.Events.StatusFlags.ShieldsUp);
        var currentShieldsUp = flags.HasFlag(EliteJournalReader.Events.StatusFlags.ShieldsUp);
        // Only the drop from shields up to shields down plays an effect; shields coming back up
        // plays nothing.
        if (prevShieldsUp && !currentShieldsUp)
        {
            Ctx.ScreenManager.BassShakerManager.PlayShieldDownEffect();
            Ctx.ScreenManager.PhilipsHueManager.TriggerShieldDownEffect();
        }

        // Fuel scooping
        var prevScooping = prevFlags.HasFlag(EliteJournalReader.Events.StatusFlags.ScoopingFuel);
        var isScooping = flags.HasFlag(EliteJournalReader.Events.StatusFlags.ScoopingFuel);
        // Scoop start plays both effects; scoop end stops them and starts a route reanalysis
        // without awaiting it, as fuel will have changed.
        if (!prevScooping && isScooping)
        {
            Ctx.ScreenManager.BassShakerManager.PlayFuelScoopingEffect();
            Ctx.ScreenManager.PhilipsHueManager.TriggerFuelScoopingEffect(true);
        }
        else if (prevScooping && !isScooping)
        {
            Ctx.ScreenManager.BassShakerManager.StopFuelScoopingEffect();
            Ctx.ScreenManager.PhilipsHueManager.TriggerFuelScoopingEffect(false);

            Ctx.TravelNavigation.ReanalyzeCurrentRoute().FireAndForget();
        }

        var prevOvercharge = prevMoreFlags.HasFlag(EliteJournalReader.Events.MoreStatusFlags.FsdSupercruiseOverCharge);
        var isOvercharge = moreFlags.HasFlag(EliteJournalReader.Events.MoreStatusFlags.FsdSupercruiseOverCharge);
        // The end of supercruise overcharge also starts a route reanalysis without awaiting it.
        if (prevOvercharge && !isOvercharge)
        {
            Ctx.TravelNavigation.ReanalyzeCurrentRoute().FireAndForget();
        }

        // Cargo scoop
        var prevCargoScoopDeployed = prevFlags.HasFlag(EliteJournalReader.Events.StatusFlags.CargoScoopDeployed);
        var newCargoScoopDeployed = flags.HasFlag(EliteJournalReader.Events.StatusFlags.CargoScoopDeployed);
        // Cargo scoop, landing gear and hardpoints compare with != so deploying and retracting
        // both play the same mechanical effect.
        if (prevCargoScoopDeployed != newCargoScoopDeployed)
        {
            Ctx.ScreenManager.BassShakerManager.PlayMechanicalDeploymentEffect();
        }

        // Landing gear
        var prevLandingGearDown = prevFlags.HasFlag(EliteJournalReader.Events.StatusFlags.LandingGearDown);
        var newLandingGearDown = flags.HasFlag(EliteJournalReader.Events.StatusFlags.LandingGearDown);
        if (prevLandingGearDown != newLandingGearDown)
        {
            Ctx.ScreenManager.BassShakerManager.PlayMechanicalDeploymentEffect();
        }

        // Hardpoints
        var prevHardpointsDeployed = prevFlags.HasFlag(EliteJournalReader.Events.StatusFlags.HardpointsDeployed);
        var newHardpointsDeployed = flags.HasFlag(EliteJournalReader.Events.StatusFlags.HardpointsDeployed);
        if (prevHardpointsDeployed != newHardpointsDeployed)
        {
            Ctx.ScreenManager.BassShakerManager.PlayMechanicalDeploymentEffect();
        }

        // Glide
        var prevInGlideMode = prevMoreFlags.HasFlag(EliteJournalReader.Events.MoreStatusFlags.InGlideMode);
        var newInGlideMode = moreFlags.HasFlag(EliteJournalReader.Events.MoreStatusFlags.InGlideMode);
        // Glide uses the MoreStatusFlags InGlideMode flag, with a start edge and a stop edge.
        if (!prevInGlideMode && newInGlideMode)
        {
            Ctx.ScreenManager.BassShakerManager.StartGlideEffect();
        }
        else if (prevInGlideMode && !newInGlideMode)
        {
            Ctx.ScreenManager.BassShakerManager.StopGlideEffect();
        }
    }

    /// <summary>
    /// Announces planet landing conditions including surface gravity and temperature.
    /// </summary>
    public async Task<bool> AnnouncePlanetLanding()
    {
        // Returns false without speaking when not live, cancelled, without a StatusManager, not
        // landed, in an SRV or on foot, without a closest body, or when no message is built; true
        // only after the speech has been awaited.
        if (!Ctx.IsLive || Ctx.CancellationToken.IsCancellationRequested)
            return false;

        if (Ctx.StatusManager == null)
            return false;

        if (!Ctx.StatusManager.IsLanded && !Ctx.StatusManager.IsInSrv && !Ctx.StatusManager.IsOnFoot)
            return false;

        var closestBody = Ctx.StatusManager.ClosestBody;
        if (closestBody == null)
            return false;

        var message = CreateLandingAnnouncement(closestBody);
        if (message is null)
            return false;

        await Ctx.ShipSpeak(message);
        return true;
    }

    /// <summary>
    /// Builds the landing speech from resource keys and arguments: landed-on name, then an optional
    /// parent relationship, gravity and temperature, then volcanism. Example: gravity 0.4567 and
    /// 300 K with Celsius give gravity 0.46 and 300 - 273.15 = 26.85, rounded to 27; with
    /// Fahrenheit, 26.85 * 9 / 5 + 32 = 80.33, rounded to 80.
    /// </summary>
    public CombinedSpeechMessage? CreateLandingAnnouncement(Body body)
    {
        if (body is null)
            return null;

        var cleanName = Speech.CleanGalacticName(body.Name, Ctx.StatusManager.Language);
        var parts = new List<SpeechMessage> {
            new("ShipAI_LandedOnBody", cleanName)
        };

        // The relationship phrase is added only when a parent body resolves and has a non-blank
        // name; isMoon picks the moon or planet wording.
        if (TryResolveParentBody(body, out var parentBody, out var isMoon) &&
            !string.IsNullOrWhiteSpace(parentBody?.Name))
        {
            string key = isMoon ? "ShipAI_LandedMoonRelationship" : "ShipAI_LandedPlanetRelationship";
            parts.Add(new(key, parentBody.Name));
        }

        var gravity = body.Gravity;
        var surfaceTemperature = body.SurfaceTemperature;
        // With Ctx.Options null this is false, so the Celsius keys are used.
        var useFahrenheit = Ctx.Options?.TemperatureUnit == TemperatureUnit.Fahrenheit;

        // When gravity and temperature are both known they share one combined message; otherwise
        // each known value gets its own part.
        if (gravity.HasValue && surfaceTemperature.HasValue)
        {
            var gravityRounded = Math.Round(gravity.Value, 2);
            var gravityWording = Speech.NumberToFamiliarWording(gravityRounded, Ctx.StatusManager.Language);

            var tempCelsius = surfaceTemperature.Value - 273.15;
            var tempFahrenheit = (tempCelsius * 9 / 5) + 32;
            var displayTemp = useFahrenheit ? tempFahrenheit : tempCelsius;
            var tempRounded = Math.Round(displayTemp, 0);
            var tempWording = Speech.NumberToFamiliarWording(tempRounded, Ctx.StatusManager.Language);

            var landingTemperatureResourceKey = useFahrenheit
                ? "ShipAI_LandedTemperatureGravityFahrenheit"
                : "ShipAI_LandedTemperatureGravityCelsius";
            parts.Add(new(landingTemperatureResourceKey, tempWording, gravityWording));
        }
        else
        {
            // Gravity alone uses the same ShipAI_BodyGravity key as the approach chatter, rounded
            // to two decimals.
            if (gravity.HasValue)
            {
                var gravityRounded = Math.Round(gravity.Value, 2);
                var gravityWording = Speech.NumberToFamiliarWording(gravityRounded, Ctx.StatusManager.Language);
                parts.Add(new("ShipAI_BodyGravity", gravityWording));
            }

            if (surfaceTemperature.HasValue)
            {
                var tempCelsius = surfaceTemperature.Value - 273.15;
                var tempFahrenheit = (tempCelsius * 9 / 5) + 32;
                var displayTemp = useFahrenheit ? tempFahrenheit : tempCelsius;
                var tempCelsiusRounded = Math.Round(surfaceTemperature.Value, 0);
                var tempFahrenheitRounded = Math.Round(displayTemp, 0);

                var tempCelsiusWording = Speech.NumberToFamiliarWording(tempCelsiusRounded, Ctx.StatusManager.Language);
                var tempFahrenheitWording = Speech.NumberToFamiliarWording(tempFahrenheitRounded, Ctx.StatusManager.Language);

                var temperatureResourceKey = useFahrenheit ? "ShipAI_SurfaceTemperature_Fahrenheit" : "ShipAI_SurfaceTemperature_Celsius";
                parts.Add(new(temperatureResourceKey, tempCelsiusWording, tempFahrenheitWording));
            }
        }

        // Volcanism
        var volcanism = body.VolcanismType?.Trim();

        // Volcanism is spoken only when non-blank and not containing "no volcanism" or "none",
        // compared in lower case.
        if (!string.IsNullOrWhiteSpace(volcanism))
        {
            var vLower = volcanism.ToLowerInvariant();

            if (!vLower.Contains("no volcanism") && !vLower.Contains("none"))
            {
                // A trailing " volcanism" is cut before translation: "Minor Silicate Vapour
                // Volcanism" loses its last nine characters and is trimmed to "Minor Silicate
                // Vapour".
                if (vLower.EndsWith(" volcanism"))
                    volcanism = volcanism[..^"volcanism".Length].Trim();

                volcanism = Speech.TranslateVolcanism(volcanism, Ctx.StatusManager.Language);
                parts.Add(new("ShipAI_LandedVolcanism", volcanism));
            }
        }
        return new(parts);
    }

    internal void ObserveApproachBody(string? bodyName)
    {
        // Keeps the pending name only when it equals the given body name ignoring case; any other
        // name, including null, drops it.
        _pendingStatusApproachBodyName = PreservePendingStatusApproachBodyName(
            _pendingStatusApproachBodyName,
            bodyName);
    }

    internal void ResetPendingStatusApproachBodyName() => _pendingStatusApproachBodyName = null;

    internal void ResetGpsAutoShow() => gpsAutoShow.Reset();

    /// <summary>
    /// Forces the GUI focus to MainMenu and returns whether it had to change. Callers use a true
    /// result to skip their own VR Refresh; a null StatusManager returns false and changes nothing.
    /// </summary>
    internal static bool ResetStartupGuiFocusToMainMenu(
        StatusManager? statusManager,
        EliteG19s.Status.Location? location)
    {
        if (statusManager == null)
        {
            return false;
        }

        bool guiFocusChanged = statusManager.CurrentGuiFocus != EliteJournalReader.Events.StatusGuiFocus.MainMenu;
        statusManager.CurrentGuiFocus = EliteJournalReader.Events.StatusGuiFocus.MainMenu;

        return guiFocusChanged;
    }

    private void OnFileHeaderEvent(object? sender, FileheaderEvent.FileheaderEventArgs e)
    {
        // Reset state when file starts from the beginning to avoid duplicates
        if (e.Part <= 1)
        {
            // Parts 0 and 1 both reset state and commander, so a replay from the first file does
            // not double-apply events. The queue is kept: it holds the lines that follow this one.
            ResetPendingStatusApproachBodyName();
            // Parts 0 and 1 also clear the GPS auto-show state, the current commander and all
            // StatusManager data before game info is applied again.
            ResetGpsAutoShow();
            Ctx.CurrentCommander = null;
            Ctx.StatusManager.ClearAll();
        }

        // The focus reset runs for every journal part, not only the first, and its result decides
        // below whether the overlay is refreshed.
        bool startupGuiFocusChanged = ResetStartupGuiFocusToMainMenu(
            Ctx.StatusManager,
            Ctx.Location);

        // Update game information in status manager
        Ctx.StatusManager.UpdateGameInfo(e.GameVersion, e.Build, e.Language, null, isLive: false);
        // Ctx.Language is copied from StatusManager after UpdateGameInfo, so both hold the
        // language just read from the header.
        Ctx.Language = Ctx.StatusManager.Language;

        // Only respond to part 1 (the most recent journal file) when watching live logs
        if (Ctx.IsLive && e.Part == 1)
        {
            // Only a live part-1 header touches the overlay and presence; replayed or older parts
            // update state only.
            Ctx.ScreenManager.VrOverlay.Enable();
            // When the focus had to be switched to MainMenu no Refresh is issued here; otherwise
            // the overlay is refreshed keeping its base transform.
            if (!startupGuiFocusChanged)
            {
                Ctx.ScreenManager.VrOverlay.Refresh(
                    VRTransformResetMode.PreserveBaseTransform);
            }
            DiscordPresenceBuilder.UpdatePresence(
                Ctx.ScreenManager.DiscordManager,
                Ctx.StatusManager);
        }
    }

    private void ApplyVesselTransitionVrIntent(VesselTransition transition)
    {
        // Maps the transition to a VR context key: a vessel activation uses the transition's key,
        // a fighter uses the current fighter type and falls back to the launch loadout, and any
        // other effect yields null and returns.
        string? contextKey = transition.Effect switch
        {
            VesselTransitionEffect.ActivateVessel => transition.VrContextKey,
            VesselTransitionEffect.ActivateFighter => Ctx.StatusManager.CurrentFighterType ?? transition.Current.Launch.LaunchLoadout,
            _ => null
        };

        if (contextKey == null)
        {
            return;
        }

        // The overlay is enabled only when live, but the context transform is applied during
        // replay as well.
        if (Ctx.IsLive)
        {
            Ctx.ScreenManager.VrOverlay.Enable();
        }

        Ctx.ScreenManager.VrOverlay.ApplyContextTransform(
            contextKey,
            VRTransformResetMode.PreserveBaseTransform);
    }

    /// <summary>
    /// Handles position tracking, travel navigation, screen transitions, and special effects on hardware (Calbelia, Bass Shaker, Philips Hue).
    /// </summary>
    internal void OnStatusUpdated(object? sender, EliteJournalReader.Events.StatusFileEvent? e)
    {
        // A null status event is ignored before any state is read or changed.
        if (e is null)
            return;

        // Training mode is captured before UpdateTrainingSessionFromStatus so the no-location
        // branch below can detect entering training.
        bool wasInTrainingMode = Ctx.StatusManager.IsTrainingSession;

        bool trainingModeChanged = Ctx.StatusManager.UpdateTrainingSessionFromStatus(e);

        // A zero balance is treated as an empty snapshot and skipped, unless the training-session
        // flag flipped on this update; the skip also leaves LastStatusEvent unchanged.
        if (e.Balance == 0 && !trainingModeChanged)
            return;

        Ctx.SetLastStatusEvent(e);

        // Read before ApplyStatusSnapshot so SynchronizeLocationWithStatus can tell a fresh entry
        // into supercruise from staying in it.
        bool wasInSuperCruise = Ctx.StatusManager.IsInSuperCruise;
        bool approachBody = false;

        // Legal-state speech and every hardware effect need a location; before one exists only
        // position and status bookkeeping run.
        if (Ctx.Location != null)
        {
            // Security detection while in game
            if (Ctx.IsLive)
            {
                var prevLegalState = Ctx.StatusManager.LegalState;
                // Speech fires only on a change away from Clean, so going from Wanted to Hostile
                // says nothing; a state outside the four mapped ones gives a null key and no
                // speech.
                if (prevLegalState != e.LegalState && prevLegalState == EliteJournalReader.LegalState.Clean && e.LegalState != EliteJournalReader.LegalState.Clean)
                {
                    var phraseKey = e.LegalState switch
                    {
                        EliteJournalReader.LegalState.Wanted => "ShipAI_MarkedWanted",
                        EliteJournalReader.LegalState.Hostile => "ShipAI_NowHostile",
                        EliteJournalReader.LegalState.Warrant => "ShipAI_WarrantIssued",
                        EliteJournalReader.LegalState.IllegalCargo => "ShipAI_IllegalCargo",
                        _ => null
                    };

                    if (!string.IsNullOrEmpty(phraseKey))
                    {
                        Ctx.ShipSpeak(phraseKey).FireAndForget();
                    }
                }
            }

            // Update physical effects (BassShaker) and sound effects (CalbeliaManager) based on status flags
            UpdateStatusEffects(e.Flags, e.Flags2);
        }

        // Both positions start from the location's stored position, or UNKNOWN without a location;
        // currentPosition is replaced only when the status carries latitude and longitude.
        var oldPosition = Ctx.Location?.CurrentPosition ?? EliteG19s.GPS.Position.UNKNOWN;
        EliteG19s.GPS.Position currentPosition = Ctx.Location?.CurrentPosition ?? EliteG19s.GPS.Position.UNKNOWN;
        if (e.Flags.HasFlag(EliteJournalReader.Events.StatusFlags.HasLatLong))
        {
            currentPosition = EliteG19s.GPS.Position.Create(
                latitude: e.Latitude,
                longitude: e.Longitude,
                altitude: e.Altitude,
                headingDegrees: e.Heading,
                -1);

            // Descent is measured against the stored position before the new one overwrites it
            // below.
            var isDescending = IsDescending(oldPosition, currentPosition);

            if (Ctx.Location != null)
            {
                Ctx.Location.CurrentPosition = currentPosition;
            }

            // Menus are refreshed only when the position actually changed, not on every status
            // tick.
            if (oldPosition != currentPosition)
            {
                // refresh any active menus
                Ctx.ScreenManager.WithDisplays(d =>
                {
                    if (d.IsShowMenu)
                    {
                        d.MenuScreen.RefreshActiveMenu();
                    }
                });
            }

            // The approach decision is taken here from the old pending name, but it is acted on
            // later, after the location has been updated.
            approachBody = ShouldAnnounceBodyApproach(
                Ctx.Location?.BodyName,
                _pendingStatusApproachBodyName,
                e.BodyName,
                e.Flags.HasFlag(EliteJournalReader.Events.StatusFlags.SupercruiseMode),
                isDescending);

            // The exobiology distance check speaks only when live; nextSpecies and nextDistanceM
            // come from the check, and the distance is rounded to whole metres before wording.
            if (Ctx.IsLive && Ctx.StatusManager.Exobiology.CheckMovedFarEnough(
                Ctx.StatusManager.ClosestBody,
                e.Flags2.HasFlag(EliteJournalReader.Events.MoreStatusFlags.OnFoot),
                e.Flags2.HasFlag(EliteJournalReader.Events.MoreStatusFlags.InSrv),
                Ctx.StatusManager.IsInVessel,
                currentPosition,
                out var nextSpecies,
                out var nextDistanceM))
            {
                Ctx.ShipSpeak("ShipAI_MovedFarEnough", nextSpecies,
                Speech.NumberToFamiliarWording(Math.Round(nextDistanceM, 0), Ctx.StatusManager.Language)).FireAndForget();
            }
        }
        else
        {
            // Without latitude and longitude the stored position becomes UNKNOWN, so the next
            // update with coordinates has no previous altitude and IsDescending returns false for
            // it.
            if (Ctx.Location != null)
            {
                Ctx.Location.CurrentPosition = EliteG19s.GPS.Position.UNKNOWN;
            }
        }

        if (Ctx.Location == null)
        {
            ResetPendingStatusApproachBodyName();
        }
        else
        {
            // Uses oldPosition, not the updated one: entering supercruise from UNKNOWN with no
            // location body but a status body name makes that name pending.
            _pendingStatusApproachBodyName = UpdatePendingStatusApproachBodyName(
                _pendingStatusApproachBodyName,
                oldPosition,
                Ctx.Location.BodyName,
                e.BodyName,
                e.Flags.HasFlag(EliteJournalReader.Events.StatusFlags.SupercruiseMode));
        }

        // The status body name is written when a position was known before or the name is
        // non-blank. With a known position a blank name clears the body; from UNKNOWN a blank name
        // leaves it.
        if (ShouldApplyStatusBodyName(oldPosition, e.BodyName) && Ctx.Location != null)
        {
            Ctx.Location.BodyName = e.BodyName;
        }

        // These reads also happen before ApplyStatusSnapshot, so each "currently" value is a
        // just-entered edge, true only on the update where the flag first appears.
        var wasGliding = Ctx.StatusManager.StatusFlags.HasFlag(EliteJournalReader.Events.StatusFlags.IsGliding);
        var wasInSRV = Ctx.StatusManager.MoreStatusFlags.HasFlag(EliteJournalReader.Events.MoreStatusFlags.InSrv);
        var hadLatLong = Ctx.StatusManager.StatusFlags.HasFlag(EliteJournalReader.Events.StatusFlags.HasLatLong);
        var wasInFighter = Ctx.StatusManager.StatusFlags.HasFlag(EliteJournalReader.Events.StatusFlags.InFighter);
        var currentlyGliding = !wasGliding && e.Flags.HasFlag(EliteJournalReader.Events.StatusFlags.IsGliding);
        var currentlyInSRV = !wasInSRV && e.Flags2.HasFlag(EliteJournalReader.Events.MoreStatusFlags.InSrv);
        var currentlyInFighter = !wasInFighter && e.Flags.HasFlag(EliteJournalReader.Events.StatusFlags.InFighter);
        var currentlyLeftFighter = wasInFighter && !e.Flags.HasFlag(EliteJournalReader.Events.StatusFlags.InFighter);
        // Entering an SRV or starting to glide counts as entering a GPS context for the auto-show
        // check.
        var enteredGpsContext = currentlyInSRV || currentlyGliding;
        // Reset panel tab tracking when entering or leaving a fighter
        if (currentlyInFighter)
        {
            Ctx.StatusManager.RequestPanelTabTrackingReset("entered fighter");
        }
        else if (currentlyLeftFighter)
        {
            Ctx.StatusManager.RequestPanelTabTrackingReset("left fighter");
        }
        // The auto-show decision also receives the ShowGPSInSRV option, and SwitchToGPSScreen
        // checks that option again before switching.
        if (GpsAutoShowController.ShouldTriggerAutoShow(
                Ctx.ScreenManager.Options.GPSOptions.ShowGPSInSRV,
                enteredGpsContext,
                e,
                Ctx.Location))
        {
            SwitchToGPSScreen();
        }

        // Restoring depends on whether the previous snapshot had latitude and longitude and on the
        // new status event.
        if (GpsAutoShowController.ShouldRestoreAutoShowForStatus(hadLatLong, e))
        {
            SwitchBackFromGPSScreen();
        }

        // Only do space traffic if we have a location
        if (Ctx.Location == null)
        {
            // Still apply status changes to StatusManager even if no location yet
            var vesselTransition = Ctx.StatusManager.ApplyStatusSnapshot(e);
            // Vessel transitions still reach the VR overlay when no location exists, so ship and
            // fighter placement is not lost during startup.
            ApplyVesselTransitionVrIntent(vesselTransition);
            Ctx.StatusManager.SyncMotionTelemetryVehicleStateFromStatus();

            // Entering training mode while live with no location enables the overlay and applies
            // the ship's context transform, keeping the base transform.
            if (!wasInTrainingMode &&
                trainingModeChanged &&
                Ctx.IsLive)
            {
                Ctx.ScreenManager.VrOverlay.Enable();
                Ctx.ScreenManager.VrOverlay.ApplyShipContextTransform(
                    Ctx.StatusManager.Ship,
                    VRTransformResetMode.PreserveBaseTransform);
            }

            // Without a location everything below, including mass-lock, FSD charging, carrier and
            // approach handling, is skipped.
            return;
        }

        // Mass lock, FSD charging and glide transitions
        var wasTravelMassLocked = Ctx.StatusManager.StatusFlags.HasFlag(EliteJournalReader.Events.StatusFlags.FsdMassLocked);
        var newNotMassLocked = !e.Flags.HasFlag(EliteJournalReader.Events.StatusFlags.FsdMassLocked);
        // True only on the update where FsdMassLocked goes from set to clear.
        var refreshTravelMassLockAnnouncement = wasTravelMassLocked && newNotMassLocked;
        var wasFsdCharging = Ctx.StatusManager.MoreStatusFlags.HasFlag(EliteJournalReader.Events.MoreStatusFlags.FsdCharging);
        var newFsdCharging = e.Flags2.HasFlag(EliteJournalReader.Events.MoreStatusFlags.FsdCharging);
        var beginFsdCharging = !wasFsdCharging && newFsdCharging;
        // Begin and interrupt are opposite edges of FsdCharging; at most one of them is true on
        // any update.
        var interruptFsdCharging = wasFsdCharging && !newFsdCharging;
        var startedGliding = !Ctx.StatusManager.MoreStatusFlags.HasFlag(EliteJournalReader.Events.MoreStatusFlags.InGlideMode) && e.Flags2.HasFlag(EliteJournalReader.Events.MoreStatusFlags.InGlideMode);
        var wasRequestingNpcRebootRepair = Ctx.StatusManager.MoreStatusFlags.HasFlag(EliteJournalReader.Events.MoreStatusFlags.RequestedNpcRebootRepair);
        var startedNpcRebootRepair = !wasRequestingNpcRebootRepair && e.Flags2.HasFlag(EliteJournalReader.Events.MoreStatusFlags.RequestedNpcRebootRepair);

        // Update general status
        Ctx.IsFsdCharging = newFsdCharging;

        // Show overcharge ready effect
        if (Ctx.IsLive && Ctx.StatusManager.IsInSuperCruiseOvercharge && !e.Flags2.HasFlag(EliteJournalReader.Events.MoreStatusFlags.FsdSupercruiseOverCharge))
        {
            // StatusManager still reports overcharge but the new flags do not, so overcharge has
            // just ended. After GetSCODelay milliseconds the ready line is spoken only if still in
            // supercruise, not overcharging again and not charging the FSD.
            Task.Run(async () =>
            {
                await Task.Delay(GetSCODelay(), Ctx.ScreenManager.ExitAppCancellationToken);
                if (!Ctx.ScreenManager.ExitAppCancellationToken.IsCancellationRequested &&
                    !Ctx.StatusManager.IsInSuperCruiseOvercharge &&
                    Ctx.StatusManager.IsInSuperCruise &&
                    !Ctx.StatusManager.IsFsdCharging)
                {
                    Ctx.ShipSpeak("ShipAI_OverchargeReady").FireAndForget();
                }
            }).FireAndForget();
        }

        // Update position
        Ctx.Location.TimeStamp = e.Timestamp;

        //Apply general status flags
        var vesselTransitionEffects = Ctx.StatusManager.ApplyStatusSnapshot(e);
        // The vessel transition from this snapshot is applied to the VR overlay, as in the
        // no-location branch.
        ApplyVesselTransitionVrIntent(vesselTransitionEffects);

        // Receives the supercruise state captured before ApplyStatusSnapshot, so a body reset
        // happens only on the update that enters supercruise.
        SynchronizeLocationWithStatus(
            Ctx.Location,
            e,
            wasInSuperCruise,
            Ctx.StatusManager.ClosestBody);

        // Detect when destination changes to a different carrier and update system's station cache for SpaceTraffic
        if (e.Destination?.Name != null &&
            e.Destination.Name != _lastProcessedCarrierDestination)
        {
            // The name is stored before any check passes, so a destination that is not a carrier
            // or lies in another system is not looked at again until the name changes.
            _lastProcessedCarrierDestination = e.Destination.Name;
            // A null carrier code means the destination name did not resolve to a carrier, and
            // nothing is added or renamed.
            var (displayName, carrierCode) = StatusManager.CleanFleetCarrierName(
                stationName: "FleetCarrier",
                destinationName: e.Destination.Name);

            if (carrierCode != null)
            {
                // Check if destination is in current system
                var currentSystem = Ctx.StatusManager.CurrentSystem;
                // Only carriers in the current system are cached, matched by the destination's
                // system Id64.
                if (currentSystem?.Stations != null &&
                    currentSystem.Id64 == e.Destination.System)
                {
                    // Look for existing station first.
                    var existingStation = currentSystem.Stations.FirstOrDefault(s =>
                        s.IsFleetCarrier() && s.Name.Equals(carrierCode, StringComparison.OrdinalIgnoreCase));

                    // An existing entry matches when it is a fleet carrier whose name equals the
                    // code ignoring case; only its display name is updated.
                    if (existingStation != null)
                    {
                        // Station already exists - update its display name.
                        if (existingStation.CarrierName != displayName)
                        {
                            existingStation.CarrierName = displayName;
                        }
                    }
                    else
                    {
                        // Station doesn't exist yet - create it with proper code.
                        var newStation = new Station
                        {
                            Name = carrierCode,
                            CarrierName = displayName,
                            Type = "Drake-Class Carrier",
                            DistanceToArrival = 0,
                            System = currentSystem
                        };

                        // The topology snapshot is refreshed after the new station is added so it
                        // includes the carrier.
                        currentSystem.Stations.Add(newStation);
                        currentSystem.RefreshStationTopologySnapshot();

                        // Update SpaceTraffic cache if it's initialized
                        Ctx.ScreenManager.SpaceTrafficManager.AddCarrierStationToSystem(newStation);
                    }
                }
            }
        }

        // Use the helper method to update the position
        Ctx.StatusManager.UpdatePosition(Ctx.Location).Wait();

        // Started gliding - stop space traffic speech
        if (startedGliding)
        {
            // Starting to glide cancels current space-traffic speech without awaiting it.
            Ctx.ScreenManager.SpaceTrafficManager.StopTalking().FireAndForget(); // Cancel current space traffic speech
        }

        // The pending name is cleared even when the ship is not the main vessel, so an approach is
        // handled at most once.
        if (approachBody)
        {
            // Approaching body - describe it.
            if (Ctx.StatusManager.IsInMainShip)
            {
                // Only main ship.
                AddApproachBodyShipChatter();
            }

            _pendingStatusApproachBodyName = null;
        }
        // No longer mass locked
        if (refreshTravelMassLockAnnouncement && Ctx.StatusManager.IsInMainShip && !Ctx.StatusManager.IsDocked)
        {
            // The mass-lock release is spoken only in the main ship and only when not docked.
            Ctx.ShipSpeak("ShipAI_NoLongerMassLocked").FireAndForget();
        }

        // FSD charging effects and external updates
        if (Ctx.IsLive)
        {
            if (beginFsdCharging)
            {
                // FSD charge start runs both effects; navigation is told about the jump only when
                // the destination name differs from the current system name.
                Ctx.ScreenManager.BassShakerManager.StartFSDChargingEffect();
                Ctx.ScreenManager.PhilipsHueManager.TriggerFSDChargingEffect();
                if (e.Flags2.HasFlag(EliteJournalReader.Events.MoreStatusFlags.FsdCharging) && e.Destination?.Name != null && e.Destination.Name != Ctx.Location.SystemName)
                {
                    Ctx.TravelNavigation.OnFSDCharging(e.Destination.System, e.Destination.Name, e.Timestamp).FireAndForget();
                }
            }
            else if (interruptFsdCharging)
            {
                // An interrupted charge stops both effects; the charging speech is cancelled only
                // if no witchspace entry or completed jump has been observed, and arrival speech
                // resumes only when no hyperspace speech release is pending either.
                Ctx.ScreenManager.BassShakerManager.StopFSDChargingEffect();
                Ctx.ScreenManager.PhilipsHueManager.StopFSDChargingEffect();

                if (!Ctx.StatusManager.IsInWitchspace && !Ctx.TravelNavigation.HasObservedHyperspaceJumpCompletion)
                {
                    Ctx.TravelNavigation.CancelFSDChargingSpeech();
                }
                if (!Ctx.StatusManager.IsInWitchspace &&
                    !Ctx.TravelNavigation.IsHyperspaceSpeechReleasePending &&
                    !Ctx.TravelNavigation.HasObservedHyperspaceJumpCompletion)
                {
                    Ctx.ScreenManager.SpaceTrafficManager.ResumeSpeech(SpaceTrafficControl.SpeechType.Arrival);
                }
            }


            // The joke check runs on every live update while the reboot-repair flag is set, and is
            // told whether the request started on this update.
            if (e.Flags2.HasFlag(EliteJournalReader.Events.MoreStatusFlags.RequestedNpcRebootRepair))
            {
                Ctx.ScreenManager.SpaceTrafficManager.CheckForJoke(startedNpcRebootRepair, Ctx.CancellationToken);
            }

            if (Ctx.ScreenManager.MemoryManager.Memory.IsInaraUploadAllowed && !Ctx.ErrorDetected)
            {
                // Credits are pushed from the stored last status event, which was set from this
                // event above.
                Ctx.ExternalAPI.SetCommanderCredits(Ctx.LastStatusEvent);
            }

            // MQTT is notified only when a manager exists and is enabled; the task is not awaited.
            if (Ctx.ScreenManager.MqttManager != null && Ctx.ScreenManager.MqttManager.IsEnabled)
                Ctx.ScreenManager.MqttManager.OnStatusChanged().FireAndForget();
        }
    }

    internal static bool ShouldShortCircuitCommanderEventDuringReplay(
        bool isLive,
        bool isWatcherReplaying,
        EliteJournalReader.Events.CommanderEvent.CommanderEventArgs e)
    {
        // True whenever the handler is not live or the watcher is replaying, provided the event is
        // non-null.
        return (!isLive || isWatcherReplaying) && e != null;
    }

    internal static bool IsDescending(
        EliteG19s.GPS.Position previousPosition,
        EliteG19s.GPS.Position currentPosition)
    {
        // Example: altitude 5000 then 4800 gives true; equal altitudes or either position UNKNOWN
        // give false.
        return previousPosition != EliteG19s.GPS.Position.UNKNOWN &&
               currentPosition != EliteG19s.GPS.Position.UNKNOWN &&
               previousPosition.Altitude > currentPosition.Altitude;
    }

    internal static string? PreservePendingStatusApproachBodyName(
        string? pendingStatusBodyName,
        string? approachBodyName)
    {
        // Case-insensitive match keeps the pending name; any mismatch returns null. Two nulls
        // compare equal, so null stays null.
        return string.Equals(pendingStatusBodyName, approachBodyName, StringComparison.OrdinalIgnoreCase)
            ? pendingStatusBodyName
            : null;
    }

    internal static string? UpdatePendingStatusApproachBodyName(
        string? pendingStatusBodyName,
        EliteG19s.GPS.Position previousPosition,
        string? currentBodyName,
        string? statusBodyName,
        bool isInSuperCruise)
    {
        // Seeds a pending name only when the previous position was UNKNOWN, the location has no
        // body, the status has a body name and supercruise is on.
        if (previousPosition == EliteG19s.GPS.Position.UNKNOWN &&
            string.IsNullOrWhiteSpace(currentBodyName) &&
            !string.IsNullOrWhiteSpace(statusBodyName) &&
            isInSuperCruise)
        {
            return statusBodyName;
        }

        // A blank status body name, or a pending name that differs from it ignoring case, clears
        // the pending name; otherwise it is returned unchanged, including a null one.
        if (string.IsNullOrWhiteSpace(statusBodyName) ||
            (!string.IsNullOrWhiteSpace(pendingStatusBodyName) &&
             !string.Equals(
                 pendingStatusBodyName,
                 statusBodyName,
                 StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        return pendingStatusBodyName;
    }

    internal static bool ShouldAnnounceBodyApproach(
        string? currentBodyName,
        string? pendingStatusBodyName,
        string? statusBodyName,
        bool isInSuperCruise,
        bool isDescending)
    {
        // An approach needs supercruise, falling altitude and a non-blank status body name; any
        // one missing gives false.
        if (!isInSuperCruise || !isDescending || string.IsNullOrWhiteSpace(statusBodyName))
        {
            return false;
        }

        // Then it is announced when the location has no body yet, or when the pending name equals
        // the status body name ignoring case.
        return string.IsNullOrWhiteSpace(currentBodyName) ||
               string.Equals(
                   pendingStatusBodyName,
                   statusBodyName,
                   StringComparison.OrdinalIgnoreCase);
    }

    internal static bool ShouldApplyStatusBodyName(
        EliteG19s.GPS.Position previousPosition,
        string? bodyName)
    {
        // False only when the previous position was UNKNOWN and the body name is blank.
        return previousPosition != EliteG19s.GPS.Position.UNKNOWN ||
               !string.IsNullOrWhiteSpace(bodyName);
    }

    internal static void SynchronizeLocationWithStatus(
        EliteG19s.Status.Location? location,
        EliteJournalReader.Events.StatusFileEvent? statusEvent,
        bool wasInSuperCruise,
        Body? currentBody)
    {
        if (location == null || statusEvent == null)
        {
            return;
        }

        bool isInSuperCruise = statusEvent.Flags.HasFlag(
            EliteJournalReader.Events.StatusFlags.SupercruiseMode);
        // IsInSupercruise is written on every call; the reset below runs only on the update that
        // enters supercruise.
        location.IsInSupercruise = isInSuperCruise;

        if (wasInSuperCruise || !isInSuperCruise)
        {
            return;
        }

        // Entering supercruise takes the body from currentBody, using 0 and nulls when none is
        // known, and clears station, docked and landed state.
        location.BodyID = currentBody?.BodyId ?? 0;
        location.BodyName = currentBody?.Name;
        location.BodyType = currentBody?.Type;
        location.StationName = null;
        location.Station = null;
        location.IsDocked = false;
        location.IsLanded = false;
    }

    internal static bool ShouldSeedCommanderIdentityFromCommanderEvent(
        bool isLive,
        bool isWatcherReplaying,
        EliteG19s.Utilities.Commander? currentCommander,
        CommanderEvent.CommanderEventArgs? e)
    {
        // Seeding is considered only in the replay or non-live case and with a non-blank commander
        // name.
        if (!ShouldShortCircuitCommanderEventDuringReplay(
                isLive,
                isWatcherReplaying,
                e!))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(e!.Name))
        {
            return false;
        }

        // A current commander that is not PC and not empty blocks seeding; a null, PC or empty one
        // allows it.
        if (currentCommander != null &&
            !currentCommander.IsPC &&
            !currentCommander.IsEmpty)
        {
            return false;
        }

        // Finally seeding is needed only when the current commander does not already have this
        // name, FID and the "pc" platform.
        return !ScreenManager.HasCommanderIdentity(currentCommander, e.Name, e.FID, "pc");
    }

    private async Task OnCommanderEvent(object? sender, EliteJournalReader.Events.CommanderEvent.CommanderEventArgs? e)
    {
        // The pending-handler count is paired with the decrement in finally, so a throwing
        // SetCommanderName still releases it. It is held only during a replay: live, a new
        // commander restarts watching, whose go-live waits for that count to reach zero.
        bool isCounted = !Ctx.IsLive;
        if (isCounted)
            Ctx.IncrementPendingAsyncHandlers();
        try
        {
            // Activation replay still needs this event to install the CMDR journal.
            if (Ctx.IsLive || Ctx.StatusManager.Commander.IsPC || Ctx.StatusManager.Commander.IsEmpty)
            {
                // During replay, a commander that is neither PC nor empty keeps its identity;
                // live, the name is always set.
                await Ctx.ScreenManager.SetCommanderName(e.Name, e.FID, "pc");
            }

            // Live commander events reset the overlay's base transform, unlike the header and
            // status paths, which preserve it.
            if (Ctx.IsLive)
            {
                Ctx.ScreenManager.VrOverlay.Enable();
                Ctx.ScreenManager.VrOverlay.Refresh(
                    VRTransformResetMode.ResetBaseTransform);
            }
        }
        finally
        {
            if (isCounted)
                Ctx.DecrementPendingAsyncHandlers();
        }
    }

    private async Task HandleCommanderEventAsync(EliteJournalReader.Events.CommanderEvent.CommanderEventArgs e)
    {
        // Resets the GUI focus first and uses its result: when focus had to change, the live
        // overlay is enabled but not refreshed.
        bool startupGuiFocusChanged = ResetStartupGuiFocusToMainMenu(
            Ctx.StatusManager,
            Ctx.Location);

        // Activation replay still needs this event to install the CMDR journal.
        if (Ctx.IsLive || Ctx.StatusManager.Commander.IsPC || Ctx.StatusManager.Commander.IsEmpty)
        {
            await Ctx.ScreenManager.SetCommanderName(e.Name, e.FID, "pc");
        }

        if (Ctx.IsLive)
        {
            Ctx.ScreenManager.VrOverlay.Enable();
            if (!startupGuiFocusChanged)
            {
                Ctx.ScreenManager.VrOverlay.Refresh(
                    VRTransformResetMode.PreserveBaseTransform);
            }
        }
    }

    private void OnMusicEvent(object? sender, EliteJournalReader.Events.MusicEvent.MusicEventArgs e)
    {
        if (Ctx.IsLive)
        {
            string strTrack = e.MusicTrack;
            // Only the exact "MainMenu" track string, and only when live, runs the main-menu
            // reset.
            if (strTrack == "MainMenu")
            {
                // Main menu music plays when returning to the main menu
                ResetPendingStatusApproachBodyName();
                ResetGpsAutoShow();
                ResetStartupGuiFocusToMainMenu(
                    Ctx.StatusManager,
                    Ctx.Location);
                Ctx.ScreenManager.AudioProvider?.ResetGameEventPauseState();
                // Motion telemetry stops and all shaker effects end when the main menu is reached.
                Ctx.StatusManager.StopMotionTelemetry();

                // Stop Bass Shaker effects when returning to main menu
                Ctx.ScreenManager.BassShakerManager?.StopAllEffects();

                if (Ctx.IsLive)
                {
                    Ctx.ScreenManager.VrOverlay.Enable();
                    Ctx.ScreenManager.VrOverlay.Refresh(
                        VRTransformResetMode.ResetBaseTransform);
                }

                // Position and saved options are written before the game mode switches to Menu;
                // the position update is not awaited.
                Ctx.StatusManager.UpdatePosition().FireAndForget();

                Ctx.Options.Save();
                // Presence is rebuilt after GameMode is set so it reflects the menu.
                Ctx.StatusManager.GameMode = EliteJournalReader.GameMode.Menu;

                DiscordPresenceBuilder.UpdatePresence(
                    Ctx.ScreenManager.DiscordManager,
                    Ctx.StatusManager);

                // Push data to external API while in main menu
                if (!Ctx.IsReplaying && Ctx.ScreenManager.MemoryManager.Memory.IsInaraUploadAllowed && !Ctx.ErrorDetected && !Ctx.StatusManager.ShouldSuppressExternalUploads)
                    Ctx.ExternalAPI.UploadEvents(Ctx.CancellationToken);
            }
        }
    }

    private void OnShutdownEvent(object? sender, EliteJournalReader.Events.ShutdownEvent.ShutdownEventArgs e)
    {
        // Elite Dangerous shutting down
        ResetPendingStatusApproachBodyName();
        // Pending approach and GPS auto-show state are cleared on every shutdown event, replayed
        // or live.
        ResetGpsAutoShow();

        // Stop all Bass Shaker effects
        Ctx.ScreenManager.BassShakerManager?.StopAllEffects();
        Ctx.ScreenManager.VrOverlay.Refresh(
            VRTransformResetMode.PreserveBaseTransform);

        if (Ctx.IsLive)
        {
            // Start everything shutting down
            bool menuFinalCleanup = Ctx.Options.QuitWhenEliteExits;
            // An exit confirmation request is opened only when QuitWhenEliteExits is set, and the
            // finally block ends it even if uploads or CheckToStop throw.
            ExitConfirmationRequest? exitConfirmationRequest = menuFinalCleanup
                ? Ctx.BeginExitConfirmationRequest()
                : null;
            // The shutdown work runs on a task that is not awaited, so the handler returns at
            // once.
            Task.Run(async () =>
            {
                try
                {
                    // The upload suppression flag is read before ClearAll, so the decision uses
                    // the state from before clearing.
                    bool suppressExternalUploads = Ctx.StatusManager.ShouldSuppressExternalUploads;
                    Ctx.StopStatusWatcher();
                    Ctx.StatusManager.ClearAll();
                    if (!suppressExternalUploads &&
                        Ctx.ScreenManager.MemoryManager.Memory.IsInaraUploadAllowed &&
                        !Ctx.ErrorDetected)
                    {
                        Ctx.ExternalAPI.SetCommanderCredits(Ctx.LastStatusEvent);
                        await Ctx.ExternalAPI.UploadEventsAsync(Ctx.CancellationToken);
                    }
                    if (menuFinalCleanup)
                    {
                        await Ctx.ScreenManager.CheckToStop(exitConfirmationRequest);
                    }
                }
                finally
                {
                    if (menuFinalCleanup)
                    {
                        Ctx.EndExitConfirmationRequest(exitConfirmationRequest);
                    }
                }
            });
        }
    }

    private void OnStatisticsEvent(object? sender, EliteJournalReader.Events.StatisticsEvent.StatisticsEventArgs e)
    {
        // Statistics are forwarded live or during replay, and otherwise ignored.
        if (Ctx.IsLive || Ctx.IsReplaying)
        {
            Ctx.ExternalAPI.SetCommanderGameStatistics(e);
        }
    }

    private void OnPromotionEvent(object? sender, EliteJournalReader.Events.PromotionEvent.PromotionEventArgs e)
    {
        // Promotion fields are nullable; a null keeps the rank already held, so one promotion
        // changes only its own category.
        Ctx.StatusManager.CombatRank = e.Combat ?? Ctx.StatusManager.CombatRank;
        Ctx.StatusManager.TradeRank = e.Trade ?? Ctx.StatusManager.TradeRank;
        Ctx.StatusManager.ExplorationRank = e.Explore ?? Ctx.StatusManager.ExplorationRank;
        Ctx.StatusManager.CQCRank = e.CQC ?? Ctx.StatusManager.CQCRank;

        // Update Inara
        if (Ctx.IsLive || Ctx.IsReplaying)
        {
            Ctx.ExternalAPI.SetCommanderRankPilot(e);
        }
    }

    private void OnRankEvent(object? sender, EliteJournalReader.Events.RankEvent.RankEventArgs e)
    {
        // A full rank event overwrites every category, with no null fallback as in
        // OnPromotionEvent.
        Ctx.StatusManager.CombatRank = e.Combat;
        Ctx.StatusManager.TradeRank = e.Trade;
        Ctx.StatusManager.ExplorationRank = e.Explore;
        Ctx.StatusManager.CQCRank = e.CQC;
        Ctx.StatusManager.FederationRank = e.Federation;

        Ctx.StatusManager.FederationRank = e.Federation;
        Ctx.StatusManager.EmpireRank = e.Empire;

        if (Ctx.IsLive || Ctx.IsReplaying)
        {
            Ctx.ExternalAPI.SetCommanderRankPilot(e);
        }
    }


    private void OnReputationEvent(object? sender, EliteJournalReader.Events.ReputationEvent.ReputationEventArgs e)
    {
        // Reputation is forwarded only live or during replay; nothing is stored locally here.
        if (Ctx.IsLive || Ctx.IsReplaying)
        {
            Ctx.ExternalAPI.SetCommanderReputationMajorFaction(e);
        }
    }

    private void OnPowerplayEvent(object? sender, EliteJournalReader.Events.PowerplayEvent.PowerplayEventArgs e)
    {
        // Powerplay rank is forwarded under the same live-or-replay rule.
        if (Ctx.IsLive || Ctx.IsReplaying)
        {
            Ctx.ExternalAPI.SetCommanderRankPower(e);
        }
    }

    private void OnEngineerCraftEvent(object? sender, EliteJournalReader.Events.EngineerCraftEvent.EngineerCraftEventArgs e)
    {
        // Only crafts on the FrameShiftDrive slot update ship info; other slots are ignored.
        if ("FrameShiftDrive" == e.Slot)
        {
            var shipInfo = Ctx.StatusManager.ShipInfo;
            ExtractFSDModifiers(e.Modifiers, shipInfo);
        }
    }

    private void OnEngineerProgressEvent(object? sender, EliteJournalReader.Events.EngineerProgressEvent.EngineerProgressEventArgs e)
    {
        if (Ctx.IsLive || Ctx.IsReplaying)
        {
            // Progress events without a rank are not forwarded.
            if (e.Rank is not null)
            {
                Ctx.ExternalAPI.SetCommanderRankEngineer(e);
            }
        }
    }

    private int GetSCODelay()
    {
        return GetSCODelay(Ctx.StatusManager.Ship);
    }

    internal static int GetSCODelay(string? shipFdName)
    {
        // Example: "Anaconda" matches the set ignoring case and gives 15000 ms; a name outside the
        // set or null gives 10000 ms.
        return shipFdName != null && legacyScoCooldownShips.Contains(shipFdName) ? 15000 : 10000;
    }

    /// <summary>
    /// Ship identifiers compared ignoring case that get the longer overcharge-ready delay in
    /// GetSCODelay.
    /// </summary>
    private static readonly HashSet<string> legacyScoCooldownShips = new(StringComparer.OrdinalIgnoreCase)
        {   "adder", "anaconda", "asp", "asp_scout", "belugaliner", "cobramkiii", "cobramkiv", "cutter",
            "diamondback", "diamondbackxl", "dolphin", "eagle", "empire_courier", "empire_eagle", "empire_trader",
            "federation_corvette", "federation_dropship", "federation_dropship_mkii", "federation_gunship",
            "ferdelance", "hauler", "independant_trader", "krait_light", "krait_mkii", "mamba", "orca", "python",
            "sidewinder", "type6", "type7", "type9", "type9_military", "typex", "typex_2", "typex_3", "viper",
            "viper_mkiv", "vulture"
        };
    private void AddApproachBodyShipChatter()
    {
        // Ship AI only speaks when IsLive is true.
        if (Ctx.IsLive && Ctx.StatusManager.ClosestBody is not null)
        {
            var body = Ctx.StatusManager.ClosestBody;
            var cleanName = Speech.CleanGalacticName(body.Name, Ctx.StatusManager.Language);

            var bodyParts = new List<SpeechMessage> {
                new("ShipAI_ApproachingBody", cleanName)
            };

            // The planet type phrase gets an article from AorAn, and the landable part is empty
            // unless IsLandable is exactly true.
            if (body.IsPlanet && !string.IsNullOrEmpty(body.SubType))
            {
                var bodyTypeString = body.IsMoon ? "moon" : "planet";
                var planetType = Speech.TranslatePlanetType(body.SubType, 1, bodyTypeString, Ctx.StatusManager.Language);
                planetType = $"{Speech.AorAn(planetType, Ctx.StatusManager.Language)} {planetType}";
                var landableResourceKey = body.IsLandable == true ? new SpeechMessage("ShipAI_BodyLandable") : LiteralSpeechMessage.Empty;

                bodyParts.Add(new("ShipAI_BodyType", planetType, landableResourceKey));
            }

            if (body.IsPlanet)
            {
                if (body.Gravity.HasValue)
                {
                    bodyParts.Add(new("ShipAI_BodyGravity", Speech.NumberToFamiliarWording(body.Gravity.Value, Ctx.StatusManager.Language)));
                    // Gravity above 1.0 adds a high-gravity warning after the gravity value.
                    if (body.Gravity.Value > 1.0)
                    {
                        bodyParts.Add(new("ShipAI_HighGravityWarning"));
                    }
                }
            }

            SpeechMessage? atmosphereMsg = null;
            // An atmosphere message is built only when SubType is known and not a gas giant;
            // empty, "no atmosphere" or "none" give the no-atmosphere line.
            if (body.SubType != null && !body.SubType.Contains("Gas Giant", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrEmpty(body.AtmosphereType) ||
                    "no atmosphere".Equals(body.AtmosphereType, StringComparison.OrdinalIgnoreCase) ||
                    "none".Equals(body.AtmosphereType, StringComparison.OrdinalIgnoreCase))
                {
                    atmosphereMsg = new SpeechMessage("ShipAI_NoAtmosphere");
                }
                else
                {
                    atmosphereMsg = new SpeechMessage("ShipAI_AtmosphereType",
                        Speech.AorAn(body.AtmosphereType, Ctx.StatusManager.Language),
                        body.AtmosphereType,
                        cleanName);
                }
            }

            // Volcanism here is matched against exact strings and, when present, is combined with
            // the atmosphere message into one part.
            if (!string.IsNullOrEmpty(body.VolcanismType) &&
                body.VolcanismType != "No volcanism" &&
                body.VolcanismType != "None")
            {
                var volcanismMsg = new SpeechMessage("ShipAI_Volcanism", body.VolcanismType);
                if (atmosphereMsg != null)
                {
                    bodyParts.Add(new CombinedSpeechMessage(atmosphereMsg, volcanismMsg));
                }
                else
                {
                    bodyParts.Add(volcanismMsg);
                }
            }
            else if (atmosphereMsg != null)
            {
                bodyParts.Add(atmosphereMsg);
            }

            if (body.SurfaceTemperature.HasValue)
            {
                var tempCelsius = body.SurfaceTemperature.Value;
                var tempCelsiusValue = body.SurfaceTemperature.Value - 273.15;
                var tempFahrenheitValue = (tempCelsiusValue * 9 / 5) + 32;

                if (Ctx.ScreenManager.Options.TemperatureUnit == TemperatureUnit.Fahrenheit)
                {
                    bodyParts.Add(new(
                        "ShipAI_SurfaceTemperature_Fahrenheit",
                        Speech.NumberToFamiliarWording(tempCelsius, Ctx.StatusManager.Language),
                        Speech.NumberToFamiliarWording(tempFahrenheitValue, Ctx.StatusManager.Language)));
                }
                else
                {
                    bodyParts.Add(new(
                        "ShipAI_SurfaceTemperature_Celsius",
                        Speech.NumberToFamiliarWording(tempCelsius, Ctx.StatusManager.Language),
                        Speech.NumberToFamiliarWording(tempCelsiusValue, Ctx.StatusManager.Language)));
                }
            }

            if (body.Materials != null && body.Materials.Count > 0)
            {
                // Only materials above 20.0 are listed. Example: Iron 21.5 and Nickel 16.2 give
                // one material, so the singular key is added followed by one percentage part for
                // Iron.
                var abundantMaterials = body.Materials.Where(e => e.Value > 20.0).ToList();
                if (abundantMaterials.Count > 0)
                {
                    var materialMessagePrefix = abundantMaterials.Count == 1 ? "ShipAI_AbundantMaterials_Singular" : "ShipAI_AbundantMaterials_Plural";

                    bodyParts.Add(new(materialMessagePrefix));

                    foreach (var mat in abundantMaterials)
                    {
                        bodyParts.Add(new("ShipAI_MaterialPercentage", mat.Key, Speech.NumberToFamiliarWording(mat.Value, Ctx.StatusManager.Language)));
                    }
                }
            }

            Ctx.ShipSpeak(new CombinedSpeechMessage(bodyParts)).FireAndForget();
        }
    }

    /// <summary>
    /// Switches to the GPS screen when entering an SRV. Saves the current screen so it can be restored later.
    /// </summary>
    private void SwitchToGPSScreen()
    {
        // Returns early when GPS-in-SRV is off, even if the auto-show check already passed.
        if (!Ctx.ScreenManager.Options.GPSOptions.ShowGPSInSRV)
        {
            return;
        }

        var displays = Ctx.ScreenManager.DisplayManager.SnapshotDisplays();
        // The controller picks the display and route and records the state needed for restoring; a
        // false result leaves the screens unchanged.
        if (!gpsAutoShow.TryBeginAutoShow(
                displays,
                out var display,
                out var route))
        {
            return;
        }

        // The embedded route only selects the GPS page inside a large status screen and does not
        // switch screens.
        if (route == GpsAutoShowRoute.EmbeddedLargeStatus)
        {
            if (display.ActiveScreen is EliteG19s.Screens.LargeStatusScreen largeStatus)
            {
                largeStatus.TrySelectAutomaticGpsPage();
            }

            return;
        }

        if (route == GpsAutoShowRoute.StandaloneGps)
        {
            Ctx.ScreenManager.SwitchScreen(display, "GPS");
        }
    }

    /// <summary>
    /// Switches back from GPS screen when exiting SRV. Restores the previous screen.
    /// </summary>
    private void SwitchBackFromGPSScreen()
    {
        var displays = Ctx.ScreenManager.DisplayManager.SnapshotDisplays();
        // Restores the remembered screen key on the remembered display only when the controller
        // resolves both from the current displays.
        if (gpsAutoShow.TryResolveRestore(
                displays,
                out var display,
                out var screenKey))
        {
            Ctx.ScreenManager.SwitchScreen(display, screenKey);
        }
    }

    private static bool TryResolveParentBody(Body? body, out Body? parent, out bool isMoon)
    {
        parent = null;
        isMoon = false;

        // Without the system's body list or parent entries there is nothing to resolve, and the
        // method returns false with null parent.
        if (body?.System?.Bodies is null || body.Parents is null)
        {
            return false;
        }

        foreach (EDDBInfo.Models.Edsm.Parent? candidate in body.Parents)
        {
            // Parent entries are walked in order; nulls, negative ids, ids missing from the system
            // and barycentres are skipped, and the first real body wins.
            if (candidate is null || candidate.BodyId < 0)
            {
                continue;
            }

            var candidateId = candidate.BodyId; // used by lambda.
            var candidateBody = body.System.Bodies.FirstOrDefault(b => b.BodyId == candidateId);
            if (candidateBody is null || candidateBody.IsBaryCenter)
            {
                continue;
            }

            parent = candidateBody;
            // isMoon comes from the parent entry's type, not from the resolved body.
            isMoon = candidate.Type == EDDBInfo.Models.Edsm.ParentType.Moon;
            return true;
        }

        return false;
    }

    private static void ExtractFSDModifiers(EliteJournalReader.EngineeringModifiers[]? modifiers, ShipInfo? ship)
    {
        if (modifiers is null || ship is null)
        {
            return;
        }

        // Only three labels are copied to ship info; other labels are ignored, and a repeated
        // label overwrites an earlier value.
        foreach (var mod in modifiers)
        {
            switch (mod.Label)
            {
                case EliteJournalReader.ModuleAttribute.MaxFuelPerJump:
                    ship.MaxFuelPerJump = mod.Value;
                    break;
                case EliteJournalReader.ModuleAttribute.FsdOptimalMassModifier:
                    ship.FsdOptimalMass = mod.Value;
                    break;
                case EliteJournalReader.ModuleAttribute.FuelCapacity:
                    ship.MaxFuel = mod.Value;
                    break;
            }
        }
    }
}
