/*
 * Runs the manager's lifecycle work: tearing down live flights, scheduling recurring flight
 * creation, clearing traffic state, merging fleet carriers into a station list, telling occasional
 * jokes and disposing resources. Recurring creation takes a single in-flight slot. It copies
 * current state under each owning lock, builds a candidate on a background task, and hands it to
 * the route authority lane, which either takes ownership or rejects it, in which case the
 * candidate is disposed here. Cleanup is tied to a session generation, so a request from an older
 * session does nothing. Disposal closes creation first, then stops, cancels and frees resources
 * under a lifecycle gate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AudioStreamer;
using EDDBInfo.Models.Spansh;
using EliteG19s.Utilities;
using SpaceTrafficControl.Navigation;

namespace SpaceTrafficControl;

// Route cleanup, recurring flight creation, carrier station merging, jokes and disposal.
public partial class TrafficManager : IDisposable
{
    /// <summary>
    /// Three fixed suffix words, shared by every instance.
    /// </summary>
    private static readonly string[] trafficControllerSuffixes = new string[] { "Control", "Traffic", "Center" };

    /// <summary>
    /// Maps a government type to candidate culture codes, matched case-insensitively on the key.
    /// The codes mix neutral cultures such as "ru" with specific ones such as "en-GB".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> governmentVoiceLocalePolicies =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Communism"] = new string[] { "ru", "es" },
            ["Corporate"] = new string[] { "en", "de", "fr", "nl" },
            ["Feudal"] = new string[] { "en-GB", "fr", "de", "it" },
            ["Patronage"] = new string[] { "es", "pt", "it", "fr" },
            ["Theocracy"] = new string[] { "en-GB", "fr-FR", "it-IT", "he", "tr" },
            ["Dictatorship"] = new string[] { "af-ZA", "az-AZ", "bs-BA", "bg-BG", "hr-HR", "cs-CZ", "kk-KZ", "lv-LV", "lt-LT", "mk-MK", "mn-MN", "pl-PL", "ru-RU" }
        };

    /// <summary>
    /// GetCultureInfo returns cached read-only cultures; all four entries here are neutral
    /// cultures.
    /// </summary>
    private static readonly CultureInfo[] supportedLanguages = new CultureInfo[]
    {
        CultureInfo.GetCultureInfo("en"),
        CultureInfo.GetCultureInfo("es"),
        CultureInfo.GetCultureInfo("de"),
        CultureInfo.GetCultureInfo("fr")
    };

    /// <summary>
    /// Keys are lower-case ship type identifiers and use the default comparer, so lookups are
    /// case-sensitive; several keys can share one manufacturer.
    /// </summary>
    private static readonly Dictionary<string, string> shipManufacturers = new Dictionary<string, string>()
    {
        { "adder", "Zorgon Peterson" },
        { "anaconda", "Faulcon DeLacy" },
        { "asp", "Lakon" },
        { "asp_scout", "Lakon" },
        { "belugaliner", "Saud Kruger" },
        { "cobramkiii", "Faulcon DeLacy" },
        { "cobramkiv", "Faulcon DeLacy" },
        { "cobramkv", "Faulcon DeLacy" },
        { "cutter", "Gutamaya" },
        { "diamondback", "Lakon" },
        { "diamondbackxl", "Lakon" },
        { "dolphin", "Saud Kruger" },
        { "eagle", "Core Dynamics" },
        { "empire_courier", "Gutamaya" },
        { "empire_eagle", "Gutamaya" },
        { "empire_fighter", "Gutamaya" },
        { "empire_trader", "Gutamaya" },
        { "empire_corsair", "Gutamaya" },
        { "federation_corvette", "Core Dynamics" },
        { "federation_dropship", "Core Dynamics" },
        { "federation_dropship_mkii", "Core Dynamics" },
        { "federation_gunship", "Core Dynamics" },
        { "federation_fighter", "Core Dynamics" },
        { "explorer_nx", "Zorgon Peterson" },
        { "ferdelance", "Zorgon Peterson" },
        { "hauler", "Zorgon Peterson" },
        { "independant_trader", "Lakon" },
        { "krait_light", "Faulcon DeLacy" },
        { "krait_mkii", "Faulcon DeLacy" },
        { "mamba", "Zorgon Peterson" },
        { "mandalay", "Zorgon Peterson" },
        { "orca", "Saud Kruger" },
        { "python", "Faulcon DeLacy" },
        { "python_nx", "Faulcon DeLacy" },
        { "sidewinder", "Faulcon DeLacy" },
        { "type6", "Lakon" },
        { "type7", "Lakon" },
        { "type8", "Lakon" },
        { "type9", "Lakon" },
        { "type9_military", "Lakon" },
        { "typex", "Lakon" },
        { "typex_2", "Lakon" },
        { "typex_3", "Lakon" },
        { "viper", "Faulcon DeLacy" },
        { "viper_mkiv", "Faulcon DeLacy" },
        { "vulture", "Core Dynamics" }
    };

    /// <summary>
    /// Tears down every current flight for the given generation. The list is copied under the lock,
    /// and the flights are then cancelled and disposed outside it. Only the copied flights are
    /// removed afterwards, so a flight added after the copy survives. The call succeeds even when
    /// there was nothing to cancel.
    /// </summary>
    private RouteAuthorityCommandExecutionResult ExecuteLifecycleCleanupBoundary(
        long generation,
        RouteAuthorityCleanupReason cleanupReason,
        FlightRouteCancellationReason cancellationReason,
        long ticks)
    {
        // A generation from an earlier session is ignored, and no state is touched.
        if (generation != Interlocked.Read(ref _trafficSessionGeneration))
        {
            return RouteAuthorityCommandExecutionResult.IgnoredStale("route-authority-cleanup-session-generation-mismatch");
        }

        Flight[] flights;
        lock (flightsLock)
        {
            // Zeroing the spawn probability in the same lock as the copy keeps new flights from
            // being scheduled while the copy is torn down.
            newFlightProbability = 0d;
            flights = Flights.ToArray();
        }

        // Cadence, mike broker and timeline schedulers are reset before any flight is cancelled,
        // so nothing queued can restart a flight that is being removed.
        ResetRecurringTrafficCadence();
        _mikeBroker.CancelAll();
        ClearTimelineSchedulers();

        bool cancelledAny = false;
        // Distinct, using Flight's default equality, keeps a flight listed twice from being
        // cancelled and disposed twice.
        foreach (Flight flight in flights.Distinct())
        {
            if (flight == null)
            {
                continue;
            }

            // Any non-null entry counts, so a snapshot holding only nulls produces no removal and
            // no visualization notice.
            cancelledAny = true;
            flight.CancelForLifecycleFromAuthority(cancellationReason, ticks);
            StcDebugFlightDiagnostics.ForgetFlight(flight.FlightInstanceId);
            flight.Dispose();
        }

        if (cancelledAny)
        {
            lock (flightsLock)
            {
                foreach (Flight flight in flights)
                {
                    Flights.Remove(flight);
                }
            }

            // A system change is reported separately; every other cleanup reason is reported as a
            // plain clear.
            NotifyFlightVisualizationChanged(
                cleanupReason == RouteAuthorityCleanupReason.SystemChanged
                    ? FlightVisualizationChangeKind.SystemChanged
                    : FlightVisualizationChangeKind.Cleared);
        }

        return RouteAuthorityCommandExecutionResult.Succeeded("route-authority-cleanup-complete", null, null);
    }

    /// <summary>
    /// SystemChanged becomes RouteChanged, and every other cleanup reason becomes
    /// ExplicitCancellation.
    /// </summary>
    private static FlightRouteCancellationReason FlightRouteCancellationReasonFor(RouteAuthorityCleanupReason reason)
    {
        if (reason != RouteAuthorityCleanupReason.SystemChanged)
        {
            return FlightRouteCancellationReason.ExplicitCancellation;
        }

        return FlightRouteCancellationReason.RouteChanged;
    }

    /// <summary>
    /// Sets both the closed and suspended flags under the lifecycle lock.
    /// TryStartRecurringFlightCreation reads either one and refuses to start.
    /// </summary>
    private void CloseRecurringCreationAdmission()
    {
        lock (recurringCreationLifecycleLock)
        {
            Interlocked.Exchange(ref recurringCreationAdmissionClosed, 1);
            Interlocked.Exchange(ref recurringCreationAdmissionSuspended, 1);
            ResetRecurringTrafficCadence();
        }
    }

    private void TryStartRecurringFlightCreation()
    {
        // Cheap flag and permission checks come before the compare-exchange. The slot is therefore
        // claimed only when creation is allowed, and at most one creation runs at a time.
        if (Volatile.Read(ref recurringCreationAdmissionClosed) != 0 ||
            Volatile.Read(ref recurringCreationAdmissionSuspended) != 0 ||
            !CanAcceptRouteWork() ||
            !CanStartRecurringCreation(false, false) ||
            Interlocked.CompareExchange(ref recurringCreationInFlight, 1, 0) != 0)
        {
            return;
        }

        // A second permission check runs after the slot is claimed. A failure here must give the
        // slot back, or creation would stay blocked.
        if (!CanStartRecurringCreation(false, true))
        {
            Interlocked.Exchange(ref recurringCreationInFlight, 0);
            return;
        }

        // The count rises before capture, so it is at least one whenever it is used as a fallback
        // seed.
        Interlocked.Increment(ref recurringCreationAttemptCount);
        try
        {
            RecurringFlightCreationRequest request = CaptureRecurringFlightCreationRequest();
            // Once the task starts, its own finally block releases the in-flight slot. The catch
            // below releases it only when capture or Task.Run throws.
            Task creationTask = Task.Run(() => RunRecurringFlightCreationAsync(request));
            lock (recurringCreationStateLock)
            {
                recurringCreationTask = creationTask;
            }
        }
        catch (Exception error)
        {
            ObserveRecurringCreationFailure(error, "recurring-flight-creation-capture-failed", null);
            Interlocked.Exchange(ref recurringCreationInFlight, 0);
        }
    }

    /// <summary>
    /// Builds an immutable request from copies of live state, each read under its owning lock, so
    /// the background build never touches shared lists. A null list becomes an empty array. Scripts
    /// are empty when there is no call sign generator.
    /// </summary>
    private RecurringFlightCreationRequest CaptureRecurringFlightCreationRequest()
    {
        StarSystem currentSystem;
        WorldRevision worldRevision;
        SystemNavigationGraph navigationGraph;
        NavigationSnapshot navigationSnapshot;
        StationTraffic[] regionalStations;
        StationTraffic[] localStations;
        StationTraffic[] nonLocalStations;
        StarSystem[] nonLocalSystems;
        lock (_stationListsLock)
        {
            currentSystem = CurrentSystem;
            worldRevision = CurrentWorldRevision;
            navigationGraph = CurrentSystemNavigationGraph;
            navigationSnapshot = CurrentNavigationSnapshot;
            regionalStations = RegionalStations?.ToArray() ?? Array.Empty<StationTraffic>();
            localStations = LocalStations?.ToArray() ?? Array.Empty<StationTraffic>();
            nonLocalStations = NonLocalStations?.ToArray() ?? Array.Empty<StationTraffic>();
            nonLocalSystems = NonLocalSystems?.ToArray() ?? Array.Empty<StarSystem>();
        }

        CultureInfo scriptLanguage;
        lock (languageLock)
        {
            scriptLanguage = language;
        }

        CallSignGenerator callSignGenerator = CallSignGenerator;
        IReadOnlyList<Script> scripts = callSignGenerator == null
            ? Array.Empty<Script>()
            : (GetLocalizedScripts(scriptLanguage) ?? new List<Script>()).ToArray();

        int seed;
        lock (flightsLock)
        {
            // Random is not thread-safe, so it is read under the flights lock. Without
            // FlightRandom the attempt count is used: on the third attempt the seed is 3.
            seed = FlightRandom?.Next() ?? (int)Interlocked.Read(ref recurringCreationAttemptCount);
        }

        // A null current system passes a null security value to the normalizer.
        ScriptSecurityBucket securityBucket = NormalizeSecurityBucket(currentSystem?.Security);
        // The generation is read at capture time and carried into the candidate, so work from a
        // superseded session can be recognised later.
        return new RecurringFlightCreationRequest(
            Flight.CreateFlightInstanceId(),
            Interlocked.Read(ref _trafficSessionGeneration),
            currentSystem,
            worldRevision,
            navigationGraph,
            regionalStations,
            localStations,
            nonLocalStations,
            nonLocalSystems,
            scripts,
            callSignGenerator,
            scriptLanguage,
            Options?.VoiceOptions,
            seed,
            securityBucket,
            IsListening,
            IsTrafficListeningConditionSatisfied(),
            _cancellationTokenSource.Token,
            navigationSnapshot,
            true);
    }

    /// <summary>
    /// Builds a candidate and always submits a completion command, even on failure, so the route
    /// authority lane sees every attempt. Construction errors travel inside the result and are not
    /// thrown. The finally block frees the in-flight slot whatever happens.
    /// </summary>
    private async Task RunRecurringFlightCreationAsync(RecurringFlightCreationRequest request)
    {
        IRouteAuthorityCreationCandidate candidate = null;
        try
        {
            Exception constructionError = null;
            try
            {
                // A cancellation raised here is caught below and reported as a construction error,
                // not lost.
                request.CancellationToken.ThrowIfCancellationRequested();
                candidate = await CreateRecurringFlightCandidateAsync(request).ConfigureAwait(false);
                if (candidate == null)
                {
                    constructionError = new InvalidOperationException("Recurring flight construction produced no candidate.");
                }
            }
            catch (Exception error)
            {
                constructionError = error;
            }

            // When there is no candidate, the attempt identity stands in as the result identity.
            var command = new RouteAuthorityCreationCandidateCompletedCommand(
                new RouteAuthorityCreationResult(
                    candidate?.Identity ?? request.AttemptIdentity,
                    candidate,
                    constructionError,
                    request.AttemptIdentity));
            // The lane's completion state decides ownership. On rejection or coalescing the
            // candidate was not taken and is disposed here.
            RouteAuthorityCommandCompletion completion = await _routeAuthorityLane.Submit(command).Completion.ConfigureAwait(false);
            if (candidate != null && IsCreationSubmissionRejected(completion.State))
            {
                candidate.Dispose();
            }
        }
        catch (Exception error)
        {
            // If submission itself throws, the candidate has no owner, so it is disposed before
            // the failure is recorded.
            candidate?.Dispose();
            ObserveRecurringCreationFailure(error, "recurring-flight-creation-handoff-failed", request?.AttemptIdentity);
        }
        finally
        {
            // Releasing the slot last lets a new attempt start only after this one's diagnostics
            // are gone.
            StcDebugFlightDiagnostics.ForgetAttempt(request?.AttemptIdentity?.FlightInstanceId);
            Interlocked.Exchange(ref recurringCreationInFlight, 0);
        }
    }

    /// <summary>
    /// An installed override replaces normal construction completely. Otherwise a null flight
    /// yields null, which the caller turns into an error.
    /// </summary>
    private async Task<IRouteAuthorityCreationCandidate> CreateRecurringFlightCandidateAsync(RecurringFlightCreationRequest request)
    {
        Func<RecurringFlightCreationRequest, CancellationToken, Task<IRouteAuthorityCreationCandidate>> creationOverride = RecurringFlightCreationOverride;
        if (creationOverride != null)
        {
            return await creationOverride(request, request.CancellationToken).ConfigureAwait(false);
        }

        Flight flight = await Flight.CreateRecurring(this, request).ConfigureAwait(false);
        if (flight == null)
        {
            return null;
        }

        try
        {
            // If wrapping throws, the flight has no owner yet, so it is disposed before the
            // exception is rethrown.
            return new RecurringFlightCreationCandidate(flight, request.TrafficSessionGeneration);
        }
        catch
        {
            flight.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Capacity, stopping, disposed and coalesced outcomes mean the lane kept nothing. Every other
    /// state is treated as having taken ownership.
    /// </summary>
    private static bool IsCreationSubmissionRejected(RouteAuthorityCommandCompletionState state)
    {
        return state == RouteAuthorityCommandCompletionState.RejectedCapacity ||
               state == RouteAuthorityCommandCompletionState.RejectedStopping ||
               state == RouteAuthorityCommandCompletionState.RejectedDisposed ||
               state == RouteAuthorityCommandCompletionState.Coalesced;
    }

    /// <summary>
    /// Reports whether any ordinary traffic state exists. Flight and spawn fields are read under
    /// the flights lock, and metadata is read outside it.
    /// </summary>
    private bool HasOrdinaryTrafficState()
    {
        lock (flightsLock)
        {
            if (Flights.Count > 0 ||
                _mikeBroker.HasState ||
                newFlightProbability != 0d ||
                initialFlightAttempts != 0 ||
                isTrafficControlEnabled ||
                trafficPopulationTarget.IsEnabled)
            {
                return true;
            }
        }

        return CallSignGenerator != null ||
               CurrentWorldRevision != null ||
               CurrentSystemNavigationGraph != null ||
               Actors.ContainsKey(ScriptActors.Control) ||
               Actors.ContainsKey(ScriptActors.Security);
    }

    /// <summary>
    /// Skips cleanup when there is nothing to clear. Otherwise it awaits route cleanup before
    /// wiping metadata, so no flight outlives its stations.
    /// </summary>
    private async Task ClearTrafficStateIfPresent()
    {
        if (!HasOrdinaryTrafficState())
        {
            return;
        }

        await BeginNonTerminalRouteCleanupAsync(
            RouteAuthorityCleanupReason.ListeningStopped,
            FlightRouteCancellationReason.ExplicitCancellation,
            "traffic-state-cleared").ConfigureAwait(false);
        ClearOrdinaryTrafficMetadata();
    }

    /// <summary>
    /// Does nothing once terminal lifecycle has been requested. Otherwise it blocks the caller
    /// until the asynchronous cleanup finishes, then wipes metadata.
    /// </summary>
    private void ClearOrdinaryTrafficState()
    {
        if (Volatile.Read(ref _terminalRouteLifecycleRequested) != 0)
        {
            return;
        }

        BeginNonTerminalRouteCleanupAsync(
            RouteAuthorityCleanupReason.TrafficStateCleared,
            FlightRouteCancellationReason.ExplicitCancellation,
            "traffic-state-cleared").GetAwaiter().GetResult();
        ClearOrdinaryTrafficMetadata();
    }

    /// <summary>
    /// Spawn settings are reset under the flights lock and station lists under their own lock. The
    /// lists are replaced with new empty ones, so anyone holding an old list keeps its contents.
    /// </summary>
    private void ClearOrdinaryTrafficMetadata()
    {
        lock (flightsLock)
        {
            newFlightProbability = 0d;
            initialFlightAttempts = 0;
            isTrafficControlEnabled = false;
            FlightRandom = null;
            trafficPopulationTarget = TrafficPopulationTarget.Disabled;
        }

        lock (_stationListsLock)
        {
            RegionalStations = new List<StationTraffic>();
            LocalStations = new List<StationTraffic>();
            NonLocalStations = new List<StationTraffic>();
            NonLocalSystems = new List<StarSystem>();
        }

        CallSignGenerator = null;
        Actors.Remove(ScriptActors.Control);
        Actors.Remove(ScriptActors.Security);
        CurrentWorldRevision = null;
        CurrentSystemNavigationGraph = null;
        CurrentNavigationSnapshot = null;
    }

    /// <summary>
    /// Collects fleet carriers for the system from the LocalStations property and the per-system
    /// cache, and keeps one record per identity key. Each kept carrier either refreshes the carrier
    /// name of a matching entry in the given list or is added to that list as new traffic.
    /// </summary>
    private void MergeCarrierStations(List<StationTraffic> localStations, StarSystem system)
    {
        if (localStations == null || system is null)
        {
            return;
        }

        List<Station> carriers = LocalStations
            .Where(stationTraffic => stationTraffic?.Station?.System?.Id64 == system.Id64)
            .Select(stationTraffic => stationTraffic.Station)
            .Where(station => station is not null && station.IsFleetCarrier())
            .ToList();
        if (_carrierStationsBySystem.TryGetValue(system.Id64, out var knownCarriers))
        {
            carriers.AddRange(knownCarriers);
        }

        // Keep the most recently updated record for each carrier identity.
        IEnumerable<Station> latestCarriers = carriers
            .Where(station => station is not null && !string.IsNullOrWhiteSpace(station.Name))
            .GroupBy(GetStationIdentityKey, StringComparer.Ordinal)
            .Select(group => group
                .OrderByDescending(station => NormalizeTimestamp(station.UpdateTime) ?? DateTime.MinValue)
                .ThenBy(station => station.CarrierName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(station => station.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .First());

        foreach (Station station in latestCarriers)
        {
            // A carrier adopts the target system object only if it has none or the same identity;
            // a carrier from another system keeps its own.
            if (station.System is null || IsSameSystemIdentity(station.System, system))
            {
                station.System = system;
            }

            StationTraffic existing = localStations.FirstOrDefault(s => IsSameStationIdentity(s?.Station, station));
            if (existing != null)
            {
                existing.Station.CarrierName = station.CarrierName;
            }
            else
            {
                // Creation can return null, and then nothing is added.
                StationTraffic stationTraffic = CreateDeterministicStationTraffic(station, GetOrCreateWorldRevision(system), null, null);
                if (stationTraffic != null)
                {
                    localStations.Add(stationTraffic);
                }
            }
        }
    }

    /// <summary>
    /// A positive station Id wins, so Id 42 gives "id:42". Otherwise the key joins the system part
    /// and the normalized name: system Id64 7 with name " Alpha  Hub" gives "id64:7|name:alpha
    /// hub". A missing Name falls back to DisplayName.
    /// </summary>
    private static string GetStationIdentityKey(Station station)
    {
        if (station is null)
        {
            return "unknown";
        }

        if (station.Id > 0L)
        {
            return "id:" + station.Id.ToString(CultureInfo.InvariantCulture);
        }

        string systemKey = station.System?.Id64 > 0L
            ? "id64:" + station.System.Id64.ToString(CultureInfo.InvariantCulture)
            : "name:" + NormalizeIdentity(station.System?.Name);
        return systemKey + "|name:" + NormalizeIdentity(station.Name ?? station.DisplayName);
    }

    /// <summary>
    /// Either side null gives false, even when both are null.
    /// </summary>
    private static bool IsSameStationIdentity(Station left, Station right)
    {
        return left is not null &&
               right is not null &&
               string.Equals(GetStationIdentityKey(left), GetStationIdentityKey(right), StringComparison.Ordinal);
    }

    /// <summary>
    /// Same scheme as station keys: a positive Id64 gives "id64:…", otherwise the normalized name;
    /// a null system gives "unknown-system".
    /// </summary>
    private static string GetSystemIdentityKey(StarSystem system)
    {
        if (system is null)
        {
            return "unknown-system";
        }

        if (system.Id64 > 0L)
        {
            return "id64:" + system.Id64.ToString(CultureInfo.InvariantCulture);
        }

        return "name:" + NormalizeIdentity(system.Name);
    }

    /// <summary>
    /// Names are compared only when neither side has a positive Id64. If only one side has an id
    /// the result is false, even when the names match. Ids 5 and 5 match; ids 0 and 0 with names
    /// "Sol" and " sol" match too.
    /// </summary>
    private static bool IsSameSystemIdentity(StarSystem left, StarSystem right)
    {
        if (left is null || right is null)
        {
            return false;
        }

        if (left.Id64 <= 0L && right.Id64 <= 0L)
        {
            return string.Equals(NormalizeIdentity(left.Name), NormalizeIdentity(right.Name), StringComparison.Ordinal);
        }

        return left.Id64 > 0L && right.Id64 > 0L && left.Id64 == right.Id64;
    }

    /// <summary>
    /// A non-positive or missing Id64 becomes null, leaving the name to identify the system.
    /// </summary>
    private static NavigationSystemIdentity GetNavigationSystemIdentity(StationTraffic station)
    {
        long? id64 = station?.System?.Id64 > 0L ? station.System.Id64 : null;
        return new NavigationSystemIdentity(id64, station?.System?.Name);
    }

    /// <summary>
    /// A null separator splits on whitespace, and empty entries are dropped, so "  Alpha   Hub "
    /// becomes "alpha hub" and null becomes an empty string.
    /// </summary>
    private static string NormalizeIdentity(string value)
    {
        return string.Join(" ", (value ?? string.Empty).Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
    }

    private void AudioDeviceManager_OnDeviceNumberChanged(object sender, AudioDeviceNumberChangedEventArgs e)
    {
        Trace.TraceInformation($"TrafficManager: Audio device number updated to {e.NewDeviceNumber}");
    }

    /// <summary>
    /// Maybe tells a joke, with odds that rise with the seconds since the last one. The curve takes
    /// elapsed seconds with the values 0, 1 and 120. NextDouble lies in [0, 1), so a result of 0 or
    /// below never passes and 1 or above always does.
    /// </summary>
    public void CheckForJoke(bool reset, CancellationToken cancellationToken)
    {
        if (reset)
        {
            // A reset restarts the timer even when jokes are off or speech is playing.
            lastJokeTime = DateTime.UtcNow;
        }

        if (!Options.IsTellRandomJoke || IsSpeaking)
        {
            return;
        }

        double jokeChance = EasingFunctions.EaseInCubic((float)(DateTime.UtcNow - lastJokeTime).TotalSeconds, 0f, 1f, 120f);
        if (jokeRandom.NextDouble() >= jokeChance)
        {
            return;
        }

        // The timer resets before the background task starts, so the next call begins again from
        // low odds.
        lastJokeTime = DateTime.UtcNow;
        Task.Run(async () =>
        {
            IEnumerable<string> jokeParts = await JokeManager.GetRandomJoke(Language);
            if (jokeParts == null || !jokeParts.Any())
            {
                return;
            }

            await AddShipChatter(new SpeechMessage("ShipAI_JokeIntro"), cancellationToken);
            // Blank parts are dropped. The pause comes only before the last part, and only when
            // there are at least two.
            List<string> parts = jokeParts.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            for (int i = 0; i < parts.Count; i++)
            {
                if (i > 0 && i == parts.Count - 1)
                {
                    // Short pause before the punchline.
                    await Task.Delay(750);
                }

                await AddShipChatter(new LiteralSpeechMessage(parts[i]), cancellationToken);
            }
        }).FireAndForget();
    }

    /// <summary>
    /// On the finalizer path only the flag is set, and no managed object is touched. The managed
    /// path runs under the lifecycle gate. After waiting, disposedValue and disposeStarted are
    /// checked again so that one caller does the work, and the lease is always released.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposedValue)
        {
            return;
        }

        if (!disposing)
        {
            Volatile.Write(ref disposedValue, true);
            return;
        }

        LifecycleGateLease lease = AcquireLifecycleGate();
        try
        {
            lease.Wait();
            if (Volatile.Read(ref disposedValue) || Interlocked.Exchange(ref disposeStarted, 1) != 0)
            {
                return;
            }

            // Creation is closed first so that no new background build can start during teardown.
            CloseRecurringCreationAdmission();
            StopCore();
            // The main task gets a second stop when still running. It is waited on for up to one
            // second, and any exception is ignored.
            if (_mainTask != null)
            {
                if (_isRunning)
                {
                    StopCore();
                }

                _isRunning = false;
                try
                {
                    _mainTask?.Wait(1000);
                }
                catch
                {
                }
            }

            // Cancelling here reaches every captured creation request, whose token came from this
            // source.
            _cancellationTokenSource.Cancel();
            _mikeBroker.Shutdown();
            _routeHeartbeat.Dispose();
            _routeAuthorityLane.Dispose();

            // Actors sitting in queues may not be in any dictionary, so they are gathered before
            // the dictionaries are disposed and cleared.
            Actor[] queuedActors = _speechQueue
                .Concat(_starSystemSpeechQueue)
                .Concat(_pausedRequests)
                .Select(request => request?.Actor)
                .Where(actor => actor != null)
                .ToArray();
            DisposeActorCollection(Actors.Values, true);
            DisposeActorCollection(_npcActors.Values, true);
            DisposeActorCollection(_npcPersistentActors.Values, true);
            DisposeActorCollection(_cmdrActors.Values, true);
            DisposeActorCollection(queuedActors, true);

            // Wait for any holder of the flights lock to leave before clearing.
            lock (flightsLock)
            {
            }

            // Collections are emptied only after their actors have been disposed.
            Actors.Clear();
            _npcActors.Clear();
            _npcPersistentActors.Clear();
            _cmdrActors.Clear();
            while (_speechQueue.TryDequeue(out _))
            {
            }
            while (_starSystemSpeechQueue.TryDequeue(out _))
            {
            }
            while (_pausedRequests.TryDequeue(out _))
            {
            }

            // Unsubscribing with the stored handler keeps the device manager from calling back
            // into a disposed manager.
            if (_audioDeviceManager is not null && _audioDeviceNumberChangedHandler != null)
            {
                _audioDeviceManager.OnDeviceNumberChanged -= _audioDeviceNumberChangedHandler;
                _audioDeviceNumberChangedHandler = null;
            }

            CurrentTalker = null;
            Interlocked.Exchange(ref _currentSpeakingFlightIdentity, null);

            // A dispatcher that ended only by cancellation is logged as information. Any other
            // failure is logged as a warning, and disposal continues.
            try
            {
                _mikeDispatcherTask?.Wait(1000);
            }
            catch (AggregateException error)
            {
                if (error.InnerExceptions.All(inner => inner is OperationCanceledException))
                {
                    Trace.TraceInformation("TrafficManager: mike broker dispatcher stopped during disposal.");
                }
                else
                {
                    Trace.TraceWarning("TrafficManager: mike broker dispatcher wait failed: " + error.Message);
                    Trace.TraceInformation(error.ToString());
                }
            }
            catch (Exception error)
            {
                Trace.TraceWarning("TrafficManager: mike broker dispatcher wait failed: " + error.Message);
                Trace.TraceInformation(error.ToString());
            }

            // The broker and token source are disposed only after the dispatcher wait, so the
            // dispatcher still sees a valid token while stopping.
            _mikeBroker.Dispose();
            _cancellationTokenSource.Dispose();
            try
            {
                _speechQueueSignal?.Dispose();
            }
            catch
            {
            }

            _speechQueueProcessor = null;
            try
            {
                _starSystemSpeechQueueSignal?.Dispose();
            }
            catch
            {
            }

            _starSystemSpeechProcessor = null;
            // The flag is set last. A caller that was waiting on the gate then returns early and
            // never repeats the work.
            Volatile.Write(ref disposedValue, true);
        }
        finally
        {
            lease.Release();
        }
    }

    /// <summary>
    /// Runs managed disposal and suppresses finalization, so the finalizer path never runs
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
