using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EDDBInfo.Models.Spansh;
using EliteG19s.Orreries;
using EliteG19s.Utilities;
using SpaceTrafficControl.Navigation;

namespace SpaceTrafficControl;

// The current system and its stations, flights and their route authority lane, the mike and
// the localized scripts, placeholders and flavor lines.
public partial class TrafficManager
{
    private static readonly TimeSpan MainLoopPeriod = TimeSpan.FromSeconds(1);
    private static readonly Regex TemplateToken = new(@"\{(?<token>[^{}]+)\}", RegexOptions.CultureInvariant);

    private readonly FlightMikeBroker _mikeBroker;
    private readonly RouteAuthorityLane _routeAuthorityLane;
    private readonly RouteHeartbeat _routeHeartbeat;
    private Task _mikeDispatcherTask;
    private readonly ConcurrentDictionary<long, List<Station>> _carrierStationsBySystem = new();
    private readonly object _stationListsLock = new();
    private string _currentSpeakingFlightIdentity;
    private int _terminalRouteLifecycleRequested;
    internal long _trafficSessionGeneration;

    private readonly object flightsLock = new();
    private readonly Dictionary<string, FlightTimelineScheduler> timelineSchedulers = new(StringComparer.Ordinal);
    private double newFlightProbability;
    private int initialFlightAttempts;
    private TrafficPopulationTarget trafficPopulationTarget = TrafficPopulationTarget.Disabled;
    private bool isTrafficControlEnabled;
    private DateTime trafficStartsAtUtc = DateTime.MaxValue;
    private long visualizationVersion;

    private int recurringCreationAdmissionClosed;
    private int recurringCreationAdmissionSuspended = 1;
    private int recurringCreationInFlight;
    private long recurringCreationAttemptCount;
    private readonly object recurringCreationLifecycleLock = new();
    private readonly object recurringCreationStateLock = new();
    private Task recurringCreationTask;
    private DateTime nextRecurringCreationUtc = DateTime.MinValue;

    private readonly object lifecycleGateLock = new();
    private Task lifecycleGateTail = Task.CompletedTask;
    private int disposeStarted;
    private bool disposedValue;

    private readonly ConcurrentDictionary<string, IReadOnlyList<Script>> localizedScripts = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, PlaceholderCatalog> placeholderCatalogs = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, FlavorResourceCatalog> flavorCatalogs = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, WorldRevision> worldRevisions = new(StringComparer.Ordinal);

    internal List<Flight> Flights { get; } = new();
    internal Random FlightRandom { get; private set; }
    internal CallSignGenerator CallSignGenerator { get; private set; }
    internal Func<RecurringFlightCreationRequest, CancellationToken, Task<IRouteAuthorityCreationCandidate>> RecurringFlightCreationOverride { get; set; }
    internal GoodbyeRetentionTimingPolicy GoodbyeRetentionTimingPolicyForTests { get; set; }
    internal long TrafficSessionGenerationForTests => Interlocked.Read(ref _trafficSessionGeneration);

    public StarSystem CurrentSystem { get; private set; }
    public bool IsNewSystem { get; private set; }
    internal WorldRevision CurrentWorldRevision { get; private set; }
    internal SystemNavigationGraph CurrentSystemNavigationGraph { get; private set; }
    internal NavigationSnapshot CurrentNavigationSnapshot { get; private set; }
    internal List<StationTraffic> RegionalStations { get; private set; } = new();
    internal List<StationTraffic> LocalStations { get; private set; } = new();
    internal List<StationTraffic> NonLocalStations { get; private set; } = new();
    internal List<StarSystem> NonLocalSystems { get; private set; } = new();

    public ScriptSelectionMetrics ScriptSelectionMetrics { get; } = new();
    internal IFlavorClock FlavorClock { get; set; } = SystemFlavorClock.Instance;

    internal ScriptSecurityBucket CurrentSecurityBucket => NormalizeSecurityBucket(CurrentSystem?.Security);

    /// <summary>0 for no security, 1 low, 2 medium, 3 high.</summary>
    public int CurrentSecurityLevel => CurrentSecurityBucket switch
    {
        ScriptSecurityBucket.High => 3,
        ScriptSecurityBucket.Medium => 2,
        ScriptSecurityBucket.Low => 1,
        _ => 0
    };

    internal IReadOnlyList<Script> Scripts => GetLocalizedScripts(Language);

    internal FlavorResourceCatalog FlavorResources => flavorCatalogs.GetOrAdd(Language.TwoLetterISOLanguageName, LoadFlavorResources);

    internal bool HasActiveMikeLease => _mikeBroker.HasActiveLease;
    internal bool HasPendingRequiredMikeRequests => _mikeBroker.HasPendingRequiredRequests;

    public string CurrentSpeakingFlightIdentity => Volatile.Read(ref _currentSpeakingFlightIdentity);
    public string CurrentSpeakingFlightInstanceId => Volatile.Read(ref _currentSpeakingFlightIdentity);

    /// <summary>
    /// The commander is in a (new) system: traffic of the old one ends, and the stations, call
    /// signs and controllers of this one are set up. Traffic starts after NewSystemStartDelay.
    /// </summary>
    public async Task UpdateCurrentSystem(StarSystem system)
    {
        if (system == null)
            return;
        bool sameSystem = IsSameSystemIdentity(CurrentSystem, system);
        if (!sameSystem && CurrentSystem != null)
        {
            await BeginNonTerminalRouteCleanupAsync(RouteAuthorityCleanupReason.SystemChanged, FlightRouteCancellationReason.RouteChanged, "system-changed").ConfigureAwait(false);
            Interlocked.Increment(ref _trafficSessionGeneration);
        }

        IsNewSystem = !sameSystem;
        CurrentSystem = system;
        WorldRevision revision = GetOrCreateWorldRevision(system);
        NavigationSnapshot snapshot = TryCreateNavigationSnapshot(system);
        var localStations = new List<StationTraffic>();
        foreach (Station station in system.GetAllStations() ?? Enumerable.Empty<Station>())
        {
            StationTraffic traffic = CreateDeterministicStationTraffic(station, revision, null, snapshot);
            if (traffic != null)
                localStations.Add(traffic);
        }

        lock (_stationListsLock)
        {
            LocalStations = localStations;
            MergeCarrierStations(localStations, system);
            RegionalStations = localStations.ToList();
            CurrentWorldRevision = revision;
            CurrentNavigationSnapshot = snapshot;
            CurrentSystemNavigationGraph = null;
        }

        CallSignGenerator = new CallSignGenerator(GetLocalizedResourceValues("CallsignNames"));
        string controlName = (localStations.FirstOrDefault()?.Name ?? system.Name) + " " +
            trafficControllerSuffixes[GenerateDeterministicSeed(system.Name) % trafficControllerSuffixes.Length];
        var controlRandom = new Random(GenerateDeterministicSeed(system.Name + ":control"));
        Actor control = await RandomActor.Create(this, SpeechType.Traffic, controlName, controlRandom, Language, system.Allegiance, Options.VoiceOptions).ConfigureAwait(false);
        Actor security = await RandomActor.Create(this, SpeechType.Traffic, system.Name + " Security", controlRandom, Language, system.Allegiance, Options.VoiceOptions).ConfigureAwait(false);
        DisposeActorCollection(new[] { Actors.TryGetValue(ScriptActors.Control, out var oldControl) ? oldControl : null, Actors.TryGetValue(ScriptActors.Security, out var oldSecurity) ? oldSecurity : null }, true);
        Actors[ScriptActors.Control] = control;
        Actors[ScriptActors.Security] = security;

        lock (flightsLock)
        {
            FlightRandom = new Random(GenerateDeterministicSeed(system.Name) ^ Environment.TickCount);
            trafficPopulationTarget = TrafficPopulationTargetModel.Calculate(system.Population, Options.Density);
            isTrafficControlEnabled = trafficPopulationTarget.IsEnabled && localStations.Count > 0;
            newFlightProbability = trafficPopulationTarget.PopulationChance;
            initialFlightAttempts = trafficPopulationTarget.LowerAdmissionBound;
            trafficStartsAtUtc = DateTime.UtcNow + TimeSpan.FromMilliseconds(Math.Max(0, NewSystemStartDelay));
        }

        ResetRecurringTrafficCadence();
        OnSystemUpdated?.Invoke(this, new SystemUpdatedEventArgs { NewSystem = system, TrafficControlActor = control, IsTrafficControlEnabled = isTrafficControlEnabled });
        NotifyFlightVisualizationChanged(FlightVisualizationChangeKind.SystemChanged);
        LoadNearbySystemsAsync(system).FireAndForget();
    }

    /// <summary>A fleet carrier seen in a system; it joins that system's stations.</summary>
    public void AddCarrierStationToSystem(Station station)
    {
        if (station?.System == null)
            return;
        List<Station> carriers = _carrierStationsBySystem.GetOrAdd(station.System.Id64, _ => new List<Station>());
        lock (carriers)
        {
            carriers.RemoveAll(known => IsSameStationIdentity(known, station));
            carriers.Add(station);
        }

        if (CurrentSystem != null && IsSameSystemIdentity(CurrentSystem, station.System))
        {
            lock (_stationListsLock)
            {
                MergeCarrierStations(LocalStations, CurrentSystem);
            }
        }
    }

    public IReadOnlyList<FlightVisualizationSnapshot> GetFlightVisualizationSnapshots()
    {
        long version = Interlocked.Read(ref visualizationVersion);
        var snapshots = new List<FlightVisualizationSnapshot>();
        lock (flightsLock)
        {
            foreach (Flight flight in Flights)
            {
                if (FlightVisualizationSnapshot.TryCreateCurrent(flight, version, out var snapshot))
                    snapshots.Add(snapshot);
            }
        }

        return snapshots;
    }

    private void RefreshCurrentSystemTraffic()
    {
        lock (flightsLock)
        {
            trafficStartsAtUtc = DateTime.UtcNow + TimeSpan.FromMilliseconds(Math.Max(0, NewSystemStartDelay));
        }
    }

    private async Task LoadNearbySystemsAsync(StarSystem system)
    {
        if (_orreryProvider == null)
            return;
        try
        {
            IReadOnlyList<StarSystem> nearby = await _orreryProvider.RetrieveNearbyStarSystems(system, 15, _cancellationTokenSource.Token).ConfigureAwait(false);
            var systems = (nearby ?? Array.Empty<StarSystem>()).Where(s => s != null && !IsSameSystemIdentity(s, system) && s.Population > 0).ToList();
            var endpoints = systems.Select(s => StationTraffic.CreateRemoteSystemEndpoint(s, GetOrCreateWorldRevision(s), Language)).ToList();
            if (!IsSameSystemIdentity(CurrentSystem, system))
                return;
            lock (_stationListsLock)
            {
                NonLocalSystems = systems;
                NonLocalStations = endpoints;
            }
        }
        catch (Exception error)
        {
            Trace.TraceWarning("TrafficManager: nearby systems unavailable: " + error.Message);
        }
    }

    /// <summary>Creates the first flights of a system, then keeps the traffic going.</summary>
    private async Task RunMainLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                if (DateTime.UtcNow >= trafficStartsAtUtc && CanStartRecurringCreation(false, false))
                {
                    if (Interlocked.Exchange(ref initialFlightAttempts, Math.Max(0, initialFlightAttempts - 1)) > 0)
                    {
                        Flight flight = await Flight.CreateForInitialPopulation(this).ConfigureAwait(false);
                        if (flight != null)
                            AddFlight(flight);
                    }
                    else
                    {
                        TryStartRecurringFlightCreation();
                    }
                }

                await Task.Delay(MainLoopPeriod, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception error)
            {
                Trace.TraceWarning("TrafficManager: traffic loop error: " + error.Message);
                Trace.TraceInformation(error.ToString());
            }
        }
    }

    private void AddFlight(Flight flight)
    {
        lock (flightsLock)
        {
            Flights.Add(flight);
            timelineSchedulers[flight.FlightInstanceId] = new FlightTimelineScheduler(this, flight, Flights.Count);
        }

        NotifyFlightVisualizationChanged(FlightVisualizationChangeKind.FlightCreated);
    }

    private Task OnRouteHeartbeatAsync(long ticks)
    {
        if (!CanAcceptRouteWork())
            return Task.CompletedTask;
        return _routeAuthorityLane.Submit(new RouteAuthorityRouteTickCommand(ticks, Interlocked.Read(ref _trafficSessionGeneration))).Completion;
    }

    /// <summary>Advances every flight's route and timeline; finished flights leave.</summary>
    private RouteAuthorityCommandExecutionResult ExecuteRouteHeartbeatTick(RouteAuthorityRouteTickCommand command)
    {
        if (command.Identity.TrafficSessionGeneration != Interlocked.Read(ref _trafficSessionGeneration))
            return RouteAuthorityCommandExecutionResult.IgnoredStale("route-tick-session-generation-mismatch");

        bool isAdditionalInterference = _statusManager?.IsAdditionalInterference == true;
        List<Flight> finished = new();
        KeyValuePair<Flight, FlightTimelineScheduler>[] active;
        lock (flightsLock)
        {
            active = Flights.Select(f => new KeyValuePair<Flight, FlightTimelineScheduler>(f, timelineSchedulers.TryGetValue(f.FlightInstanceId, out var s) ? s : null)).ToArray();
        }

        foreach (var pair in active)
        {
            Flight flight = pair.Key;
            try
            {
                if (flight.IsActiveState)
                {
                    flight.AdvanceRoute(command.MonotonicTicks);
                    pair.Value?.Advance(command.MonotonicTicks, isAdditionalInterference);
                }

                if (!flight.IsActiveState && !flight.IsPresentationRetained)
                    finished.Add(flight);
            }
            catch (Exception error)
            {
                StcDebugFlightDiagnostics.LogRuntimeFailure(flight, error, "route-heartbeat");
                flight.DeactivateFromAuthority();
                finished.Add(flight);
            }
        }

        if (finished.Count > 0)
        {
            lock (flightsLock)
            {
                foreach (Flight flight in finished)
                {
                    Flights.Remove(flight);
                    if (timelineSchedulers.TryGetValue(flight.FlightInstanceId, out var scheduler))
                    {
                        timelineSchedulers.Remove(flight.FlightInstanceId);
                        scheduler.Dispose();
                    }
                }
            }

            foreach (Flight flight in finished)
            {
                StcDebugFlightDiagnostics.ForgetFlight(flight.FlightInstanceId);
                flight.Dispose();
            }

            NotifyFlightVisualizationChanged(FlightVisualizationChangeKind.FlightRemoved);
        }

        return RouteAuthorityCommandExecutionResult.Succeeded("route-tick");
    }

    private Flight FindFlight(RouteAuthorityCommandIdentity identity) => FindFlight(identity?.FlightInstanceId);

    private Flight FindFlight(string flightInstanceId)
    {
        lock (flightsLock)
        {
            return Flights.FirstOrDefault(f => string.Equals(f.FlightInstanceId, flightInstanceId, StringComparison.Ordinal));
        }
    }

    private RouteAuthorityCommandExecutionResult ExecuteTimelineMutation(RouteAuthorityTimelineMutationCommand command)
    {
        Flight flight = FindFlight(command.Identity);
        if (flight == null || !flight.MatchesRouteAuthorityIdentity(command.Identity, true))
            return RouteAuthorityCommandExecutionResult.IgnoredStale("timeline-mutation-stale");
        long ticks = command.MonotonicTicks;
        switch (command.Mutation)
        {
            case RouteAuthorityTimelineMutationKind.BeginEntry:
                return flight.BeginTimelineEntryFromAuthority(ticks)
                    ? RouteAuthorityCommandExecutionResult.Succeeded("timeline-begin")
                    : RouteAuthorityCommandExecutionResult.IgnoredStale("timeline-begin-not-ready");
            case RouteAuthorityTimelineMutationKind.MarkSpeechGranted:
                return flight.MarkSpeechGrantedFromAuthority(ticks)
                    ? RouteAuthorityCommandExecutionResult.Succeeded("timeline-mike-granted")
                    : RouteAuthorityCommandExecutionResult.IgnoredStale("timeline-mike-not-current");
            case RouteAuthorityTimelineMutationKind.CompleteTimedEntry:
                return RouteAuthorityCommandExecutionResult.Succeeded("timeline-timed-complete", flight.CompleteDueTimelineEntryFromAuthority(ticks));
            case RouteAuthorityTimelineMutationKind.CompleteNonSpeechEntry:
                return RouteAuthorityCommandExecutionResult.Succeeded("timeline-nonspeech-complete", flight.CompleteNonSpeechEntryFromAuthority(ticks));
            case RouteAuthorityTimelineMutationKind.FailScript:
                flight.FailScriptFromAuthority(ticks);
                return RouteAuthorityCommandExecutionResult.Succeeded("timeline-failed");
            default:
                return RouteAuthorityCommandExecutionResult.IgnoredStale("timeline-mutation-unknown");
        }
    }

    private RouteAuthorityCommandExecutionResult ExecuteSpeechDelivery(RouteAuthoritySpeechDeliveryCommand command)
    {
        Flight flight = FindFlight(command.Identity);
        if (flight == null || !flight.MatchesRouteAuthorityIdentity(command.Identity, false))
            return RouteAuthorityCommandExecutionResult.IgnoredStale("speech-delivery-stale");
        ScriptTimelineProgressResult progress = flight.ApplySpeechDeliveryFromAuthority(command.Delivery, command.IsRequired, command.CompletionTicks, command.ConversationStarted);
        return RouteAuthorityCommandExecutionResult.Succeeded("speech-delivery", progress, command.ConversationStarted);
    }

    private RouteAuthorityCommandExecutionResult ExecuteFlightCancellation(RouteAuthorityFlightCancellationCommand command)
    {
        Flight flight = FindFlight(command.Identity);
        if (flight == null || !flight.MatchesRouteAuthorityIdentity(command.Identity, false))
            return RouteAuthorityCommandExecutionResult.IgnoredStale("flight-cancellation-stale");
        flight.CancelFromAuthority(command.Reason, command.MonotonicTicks);
        NotifyFlightVisualizationChanged(FlightVisualizationChangeKind.FlightStateChanged);
        return RouteAuthorityCommandExecutionResult.Succeeded("flight-cancelled");
    }

    private RouteAuthorityCommandExecutionResult ExecuteCreationCandidateCompleted(RouteAuthorityCreationCandidateCompletedCommand command)
    {
        RouteAuthorityCreationResult result = command.Result;
        if (result.Identity.TrafficSessionGeneration != Interlocked.Read(ref _trafficSessionGeneration))
            return RouteAuthorityCommandExecutionResult.IgnoredStale("creation-session-generation-mismatch");
        if (!result.Succeeded)
        {
            ObserveRecurringCreationFailure(result.Error ?? new InvalidOperationException("no candidate"), "recurring-flight-creation-failed", result.RequestIdentity);
            return RouteAuthorityCommandExecutionResult.Succeeded("creation-failed-observed");
        }

        if (!CanAcceptRouteWork() || result.Candidate is not RecurringFlightCreationCandidate candidate)
            return RouteAuthorityCommandExecutionResult.IgnoredStale("creation-not-admitted");
        Flight flight = candidate.Detach();
        if (flight == null)
            return RouteAuthorityCommandExecutionResult.IgnoredStale("creation-candidate-disposed");
        AddFlight(flight);
        return RouteAuthorityCommandExecutionResult.Succeeded("flight-created");
    }

    private Task<RouteAuthorityCommandExecutionResult> ExecuteLifecycleCleanupAsync(RouteAuthorityLifecycleCleanupCommand command)
    {
        return Task.FromResult(ExecuteLifecycleCleanupBoundary(
            command.Identity.TrafficSessionGeneration,
            command.Reason,
            FlightRouteCancellationReasonFor(command.Reason),
            command.MonotonicTicks));
    }

    private Task<RouteAuthorityCommandExecutionResult> ExecuteShutdownAsync(RouteAuthorityShutdownCommand command)
    {
        Interlocked.Exchange(ref _terminalRouteLifecycleRequested, 1);
        return Task.FromResult(ExecuteLifecycleCleanupBoundary(
            command.Identity.TrafficSessionGeneration,
            RouteAuthorityCleanupReason.ManagerStopping,
            FlightRouteCancellationReason.ExplicitCancellation,
            command.MonotonicTicks));
    }

    private async Task BeginNonTerminalRouteCleanupAsync(RouteAuthorityCleanupReason reason, FlightRouteCancellationReason cancellationReason, string detail)
    {
        long generation = Interlocked.Read(ref _trafficSessionGeneration);
        long ticks = Stopwatch.GetTimestamp();
        RouteAuthoritySubmission submission = _routeAuthorityLane.Submit(new RouteAuthorityLifecycleCleanupCommand(generation, reason, ticks));
        if (submission.Admission != RouteAuthorityAdmissionState.Accepted)
        {
            // Without the lane (stopped or disposed) the cleanup runs here.
            ExecuteLifecycleCleanupBoundary(generation, reason, cancellationReason, ticks);
            return;
        }

        RouteAuthorityCommandCompletion completion = await submission.Completion.ConfigureAwait(false);
        if (completion.State == RouteAuthorityCommandCompletionState.Failed)
            Trace.TraceWarning($"TrafficManager: {detail} cleanup failed: {completion.Error?.Message}");

        // The boundary left the lane stopping; once its consumer has retired it runs again for the next traffic.
        await _routeAuthorityLane.StopAsync().ConfigureAwait(false);
        _routeAuthorityLane.Restart();
    }

    internal Task<RouteAuthorityCommandCompletion> SubmitTimelineMutationAsync(Flight flight, RouteAuthorityTimelineMutationKind mutation, long ticks)
    {
        var identity = RouteAuthorityCommandIdentity.ForFlight(
            flight.FlightInstanceId,
            flight.CurrentPlanScenarioIdentity,
            Interlocked.Read(ref _trafficSessionGeneration),
            flight.CurrentTimelineCueId,
            flight.CurrentTimelineBarrierId,
            flight.CurrentTimelineBarrierToken,
            flight.CurrentTimelineStepId,
            flight.CurrentTimelineStepOrder);
        return _routeAuthorityLane.Submit(new RouteAuthorityTimelineMutationCommand(identity, mutation, ticks)).Completion;
    }

    internal Task<RouteAuthorityCommandCompletion> SubmitSpeechDeliveryAsync(Flight flight, SpeechDeliveryResult delivery, long? completionTicks, bool isRequired, bool conversationStarted)
    {
        var identity = RouteAuthorityCommandIdentity.ForFlight(
            flight.FlightInstanceId,
            flight.CurrentPlanScenarioIdentity,
            Interlocked.Read(ref _trafficSessionGeneration),
            delivery.StepCorrelationId,
            stepId: delivery.StepId,
            stepOrder: delivery.StepOrder);
        return _routeAuthorityLane.Submit(new RouteAuthoritySpeechDeliveryCommand(delivery, identity, completionTicks, isRequired, conversationStarted)).Completion;
    }

    /// <summary>
    /// Hands a cancellation to the lane; Deferred means it will be carried out there.
    /// </summary>
    internal RouteAuthorityCommandCompletion RequestFlightCancellation(Flight flight, FlightRouteCancellationReason reason, long ticks)
    {
        var identity = RouteAuthorityCommandIdentity.ForFlight(flight.FlightInstanceId, flight.CurrentPlanScenarioIdentity, Interlocked.Read(ref _trafficSessionGeneration));
        var command = new RouteAuthorityFlightCancellationCommand(identity, reason, Math.Max(0, ticks));
        RouteAuthoritySubmission submission = _routeAuthorityLane.Submit(command);
        return submission.Admission == RouteAuthorityAdmissionState.Accepted
            ? new RouteAuthorityCommandCompletion(command, RouteAuthorityCommandCompletionState.Deferred, "flight-cancellation-queued")
            : new RouteAuthorityCommandCompletion(command, RouteAuthorityCommandCompletionState.RejectedStopping, "flight-cancellation-rejected");
    }

    internal void CancelMikeRequest(string requestCorrelationId) => _mikeBroker.Cancel(requestCorrelationId);

    internal void RemoveFlightMikeRequests(string flightInstanceId) => _mikeBroker.RemoveFlight(flightInstanceId);

    /// <summary>Grants the mike to one flight at a time and plays what it has to say.</summary>
    private async Task DispatchMikeAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            await _mikeBroker.WaitForWorkAsync(token).ConfigureAwait(false);
            FlightMikeLease lease;
            while ((lease = _mikeBroker.TryGrantNext()) != null)
            {
                FlightMikeRequest request = lease.Request;
                Flight flight = FindFlight(request.FlightInstanceId);
                if (request.IsRequired)
                {
                    FlightTimelineScheduler scheduler;
                    lock (flightsLock)
                        timelineSchedulers.TryGetValue(request.FlightInstanceId, out scheduler);
                    scheduler?.NotifyMikeGranted(request, lease.GrantedAtTicks);
                }
                else
                {
                    flight?.NotifyOptionalMikeGranted(request, lease.GrantedAtTicks);
                }

                SpeechDeliveryResult result;
                try
                {
                    result = await request.DeliverAsync().ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    result = SpeechDeliveryResult.WaitingForMike(request.RequestCorrelationId, request.FlightInstanceId, request.PlanId, request.ScenarioSignature, request.StepCorrelationId, request.StepId, request.StepOrder)
                        .WithOutcome(error is OperationCanceledException ? SpeechDeliveryOutcome.Cancelled : SpeechDeliveryOutcome.FailedBeforeCompletion, error.Message, Stopwatch.GetTimestamp());
                }

                _mikeBroker.Release(lease, result);
            }
        }
    }

    internal Task<SpeechDeliveryResult> SpeakTimelineLineAsync(Flight flight, ScriptLine line, bool isAdditionalInterference, string requestCorrelationId)
    {
        var (text, subtitles) = flight.GetResolvedScriptLineText(line, () => line.GenerateText(flight, this));
        Actor actor = line.ActorType == ScriptActors.Pilot ? flight.Pilot : Actors.TryGetValue(line.ActorType, out var named) ? named : flight.Pilot;
        return RequestMike(flight, actor, text, subtitles, Options.UseSoundEffects, isAdditionalInterference, requestCorrelationId,
            flight.CurrentTimelineCueId, flight.CurrentTimelineStepId, flight.CurrentTimelineStepOrder, true);
    }

    internal Task<SpeechDeliveryResult> SpeakOptionalFlavor(Flight flight, Actor speaker, string text, string subtitles, bool useSoundEffects, bool isAdditionalInterference, string requestCorrelationId)
    {
        ScriptTimelineEntry entry = flight.CurrentTimelineEntry;
        string stepCorrelationId = entry == null ? requestCorrelationId : flight.FlightInstanceId + ":step:" + entry.Order.ToString(CultureInfo.InvariantCulture);
        return RequestMike(flight, speaker, RenderTemplate(flight, speaker, text), subtitles, useSoundEffects, isAdditionalInterference, requestCorrelationId,
            stepCorrelationId, entry?.StepId ?? "flavor", entry?.Order ?? 0, false);
    }

    internal Task<SpeechDeliveryResult> SpeakOptionalGoodbye(Flight flight, Actor speaker, string text, string subtitles, bool useSoundEffects, bool isAdditionalInterference, string requestCorrelationId, string stepCorrelationId, string stepId)
    {
        return RequestMike(flight, speaker, RenderTemplate(flight, speaker, text), subtitles, useSoundEffects, isAdditionalInterference, requestCorrelationId,
            stepCorrelationId, stepId, 0, false);
    }

    /// <summary>Direct transmission of a script line outside the mike arbitration.</summary>
    internal Task<SpeechDeliveryResult> SpeakTraffic(Flight flight, Actor actor, string speakableText, string printableText, bool useSoundEffects, bool isAdditionalInterference)
    {
        var request = new SpeechRequest { Actor = actor, Flight = flight, Text = speakableText, Subtitles = printableText, Volume = Volume, IsUseSoundEffects = useSoundEffects, IsAdditionalInterference = isAdditionalInterference };
        return TransmitAsync(request, speakableText, printableText, _cancellationTokenSource.Token);
    }

    private Task<SpeechDeliveryResult> RequestMike(Flight flight, Actor actor, string text, string subtitles, bool useSoundEffects, bool isAdditionalInterference,
        string requestCorrelationId, string stepCorrelationId, string stepId, int? stepOrder, bool isRequired)
    {
        var speech = new SpeechRequest
        {
            Actor = actor,
            Flight = flight,
            Text = text,
            Subtitles = subtitles,
            Volume = Volume,
            IsUseSoundEffects = useSoundEffects,
            IsAdditionalInterference = isAdditionalInterference,
            DiagnosticCorrelationId = requestCorrelationId,
            DiagnosticPlanId = flight.CurrentPlanId,
            DiagnosticScenarioSignature = flight.CurrentScenarioSignature,
            DiagnosticStepCorrelationId = stepCorrelationId,
            DiagnosticStepId = stepId,
            DiagnosticStepOrder = stepOrder,
            DiagnosticEnqueuedAtTicks = Stopwatch.GetTimestamp(),
        };
        FlightMikeRequest request = null;
        request = new FlightMikeRequest(
            requestCorrelationId,
            flight.FlightInstanceId,
            flight.CurrentPlanId,
            flight.CurrentScenarioSignature,
            stepCorrelationId,
            stepId,
            stepOrder,
            isRequired,
            token => DeliverAsync(speech, token),
            () => flight.IsCurrentMikeRequest(request),
            () => actor?.StopTalking(),
            _cancellationTokenSource.Token);
        return _mikeBroker.Enqueue(request);
    }

    private async Task<SpeechDeliveryResult> DeliverAsync(SpeechRequest speech, CancellationToken token)
    {
        if (speech.Actor == null || string.IsNullOrWhiteSpace(speech.Text))
            return SpeechDeliveryResult.FromRequest(speech, SpeechDeliveryOutcome.SkippedByExplicitPolicy, "nothing-to-say");
        try
        {
            return await TransmitAsync(speech, speech.Text, speech.Subtitles ?? speech.Text, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return SpeechDeliveryResult.FromRequest(speech, SpeechDeliveryOutcome.Cancelled, "cancelled");
        }
    }

    /// <summary>Fills "{token}" placeholders of a flavor template for this flight.</summary>
    private string RenderTemplate(Flight flight, Actor speaker, string template)
    {
        if (string.IsNullOrEmpty(template))
            return template;
        return TemplateToken.Replace(template, match =>
            ScriptTokenCatalog.TryGetPlaceholder(match.Groups["token"].Value, out ScriptLinePlaceholders placeholder)
                ? new ScriptLinePlaceholder(placeholder).GenerateText(flight, this).speakableText
                : match.Value);
    }

    internal SystemNavigationGraph CreateRouteNavigationGraph(
        NavigationSnapshot snapshot,
        WorldRevision revision,
        StationTraffic departure,
        StationTraffic destination,
        SystemNavigationGraph currentGraph)
    {
        if (snapshot == null || revision == null)
            return currentGraph;
        try
        {
            NavigationBodyIdentity? origin = IsSameSystemIdentity(departure?.System, CurrentSystem) ? departure?.ResolvedHostBodyIdentity : null;
            NavigationBodyIdentity? target = IsSameSystemIdentity(destination?.System, CurrentSystem) ? destination?.ResolvedHostBodyIdentity : null;
            return new SystemNavigationGraphGenerator().GenerateDirectRoute(snapshot, origin, target, revision);
        }
        catch (Exception error)
        {
            Trace.TraceInformation("TrafficManager: route graph unavailable: " + error.Message);
            return currentGraph;
        }
    }

    internal ScriptConditionContext BuildScriptConditionContext(StarSystem system)
    {
        return new ScriptConditionContext(
            FlavorClock.UtcNow,
            system?.Allegiance,
            system?.ControllingFaction?.State,
            NormalizeSecurityBucket(system?.Security).ToString(),
            system?.Population);
    }

    /// <summary>A voice language fitting the station's government, from the locales on offer.</summary>
    internal CultureInfo ResolvePreferredVoiceLanguage(string allegiance, string government, Random random, CultureInfo[] availableLocales)
    {
        if (availableLocales == null || availableLocales.Length == 0 || government == null ||
            !governmentVoiceLocalePolicies.TryGetValue(government, out string[] preferred))
        {
            return null;
        }

        CultureInfo[] matches = availableLocales
            .Where(locale => preferred.Any(p => string.Equals(p, locale.Name, StringComparison.OrdinalIgnoreCase) ||
                                                string.Equals(p, locale.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        return matches.Length == 0 ? null : matches[(random ?? new Random()).Next(matches.Length)];
    }

    internal IReadOnlyList<string> GetPlaceholders(string key)
    {
        PlaceholderCatalog catalog = placeholderCatalogs.GetOrAdd(Language.TwoLetterISOLanguageName, LoadPlaceholderCatalog);
        if (catalog.ContainsKey(key))
            return catalog.Resolve(key, BuildScriptConditionContext(CurrentSystem));
        return GetLocalizedResourceValues(key);
    }

    /// <summary>The lines of a placeholder text resource (one phrase per line).</summary>
    internal IReadOnlyList<string> GetLocalizedResourceValues(string key)
    {
        try
        {
            string text = SpaceTrafficControl.Scripts.Placeholders.ResourceManager.GetString(key, Language);
            return (text ?? string.Empty)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .ToArray();
        }
        catch (System.Resources.MissingManifestResourceException)
        {
            return Array.Empty<string>();
        }
    }

    private static string LooseResourcePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts");

    internal IReadOnlyList<Script> GetLocalizedScripts(CultureInfo scriptLanguage)
    {
        string code = (scriptLanguage ?? Language).TwoLetterISOLanguageName;
        return localizedScripts.GetOrAdd(code, LoadScripts);
    }

    private IReadOnlyList<Script> LoadScripts(string languageCode)
    {
        var scripts = new List<Script>();
        IReadOnlyList<TargetResourceText> texts = TargetResourceLoader.LoadScriptResources(LooseResourcePath, typeof(TrafficManager).Assembly, languageCode, null);
        if (texts.Count == 0 && languageCode != "en")
            texts = TargetResourceLoader.LoadScriptResources(LooseResourcePath, typeof(TrafficManager).Assembly, "en", null);
        foreach (TargetResourceText text in texts)
        {
            try
            {
                using var stream = new MemoryStream(Encoding.UTF8.GetBytes(text.Text));
                scripts.AddRange(new ScriptParser().Parse(stream).GetAwaiter().GetResult());
            }
            catch (Exception error)
            {
                Trace.TraceWarning($"TrafficManager: script resource {text.FileName} could not be parsed: {error.Message}");
            }
        }

        return scripts;
    }

    private PlaceholderCatalog LoadPlaceholderCatalog(string languageCode)
    {
        try
        {
            return TargetResourceLoader.ParsePlaceholders(TargetResourceLoader.LoadPlaceholderResourceTexts(LooseResourcePath, typeof(TrafficManager).Assembly, languageCode, null));
        }
        catch (FormatException error)
        {
            Trace.TraceWarning("TrafficManager: placeholders could not be parsed: " + error.Message);
            return PlaceholderCatalog.Empty;
        }
    }

    private FlavorResourceCatalog LoadFlavorResources(string languageCode)
    {
        try
        {
            return TargetResourceLoader.ParseFlavorResources(TargetResourceLoader.LoadFlavorResourceTexts(LooseResourcePath, typeof(TrafficManager).Assembly, languageCode, null));
        }
        catch (FormatException error)
        {
            Trace.TraceWarning("TrafficManager: flavor lines could not be parsed: " + error.Message);
            return FlavorResourceCatalog.Empty;
        }
    }

    internal static ScriptSecurityBucket NormalizeSecurityBucket(string security)
    {
        string value = security?.ToLowerInvariant() ?? string.Empty;
        if (value.Contains("high"))
            return ScriptSecurityBucket.High;
        if (value.Contains("medium"))
            return ScriptSecurityBucket.Medium;
        if (value.Contains("low"))
            return ScriptSecurityBucket.Low;
        return ScriptSecurityBucket.Other;
    }

    private static DateTime? NormalizeTimestamp(DateTime timestamp)
    {
        if (timestamp == default)
            return null;
        return timestamp.Kind == DateTimeKind.Local ? timestamp.ToUniversalTime() : DateTime.SpecifyKind(timestamp, DateTimeKind.Utc);
    }

    private NavigationSnapshot TryCreateNavigationSnapshot(StarSystem system)
    {
        try
        {
            OrrerySystem orrery = _orreryProvider?.GetOrrerySystem(system, true) ?? new OrrerySystem(system);
            return NavigationSourceAdapter.CreateSnapshot(orrery);
        }
        catch (Exception error)
        {
            Trace.TraceInformation("TrafficManager: navigation snapshot unavailable: " + error.Message);
            return null;
        }
    }

    private WorldRevision GetOrCreateWorldRevision(StarSystem system)
    {
        string key = GetSystemIdentityKey(system);
        if (worldRevisions.TryGetValue(key, out WorldRevision known))
            return known;
        NavigationSnapshot snapshot = TryCreateNavigationSnapshot(system);
        WorldRevision revision = snapshot != null
            ? WorldRevision.Create(snapshot)
            : WorldRevision.Create(NavigationSnapshot.Empty(new NavigationEpochMetadata(DateTime.UtcNow, true, "generated"), default));
        return worldRevisions.GetOrAdd(key, revision);
    }

    private StationTraffic CreateDeterministicStationTraffic(Station station, WorldRevision revision, PortRouteBundle routeBundle, NavigationSnapshot snapshot)
    {
        if (station == null || revision == null)
            return null;
        try
        {
            return StationTraffic.TryCreateDeterministic(station, revision, Language, out StationTraffic traffic, out _, routeBundle, snapshot) ? traffic : null;
        }
        catch (Exception error)
        {
            Trace.TraceInformation($"TrafficManager: no traffic for station {station.Name}: {error.Message}");
            return null;
        }
    }

    private bool IsTrafficListeningConditionSatisfied()
    {
        if (_statusManager == null)
            return true;
        if (Options.ListenNearStations && _statusManager.IsNearStation)
            return true;
        return !Options.OnlyInSuperCruise || _statusManager.IsInSuperCruise;
    }

    private bool CanAcceptRouteWork() =>
        _isRunning && !Volatile.Read(ref disposedValue) && Volatile.Read(ref _terminalRouteLifecycleRequested) == 0;

    /// <summary>
    /// A new flight may start while listening in a system with traffic, below its upper admission
    /// bound, and (unless forced) once the cadence allows and the population chance is drawn.
    /// </summary>
    private bool CanStartRecurringCreation(bool force, bool slotClaimed)
    {
        if (!IsListening || !IsTrafficListeningConditionSatisfied() || CurrentSystem == null || CallSignGenerator == null)
            return false;
        lock (flightsLock)
        {
            if (!isTrafficControlEnabled || Flights.Count >= trafficPopulationTarget.UpperAdmissionBound)
                return false;
            if (force || slotClaimed)
                return true;
            if (DateTime.UtcNow < nextRecurringCreationUtc)
                return false;
            nextRecurringCreationUtc = DateTime.UtcNow + TimeSpan.FromSeconds(10);
            return Flights.Count < trafficPopulationTarget.LowerAdmissionBound || (FlightRandom ?? jokeRandom).NextDouble() < Math.Max(0.05, newFlightProbability);
        }
    }

    private void ResetRecurringTrafficCadence()
    {
        lock (flightsLock)
        {
            nextRecurringCreationUtc = DateTime.MinValue;
        }
    }

    private void ObserveRecurringCreationFailure(Exception error, string detail, RouteAuthorityCommandIdentity identity)
    {
        Trace.TraceInformation($"TrafficManager: {detail} ({identity?.FlightInstanceId}): {error?.Message}");
    }

    private void ClearTimelineSchedulers()
    {
        FlightTimelineScheduler[] schedulers;
        lock (flightsLock)
        {
            schedulers = timelineSchedulers.Values.ToArray();
            timelineSchedulers.Clear();
        }

        foreach (FlightTimelineScheduler scheduler in schedulers)
            scheduler.Dispose();
    }

    private void NotifyFlightVisualizationChanged(FlightVisualizationChangeKind kind)
    {
        long version = Interlocked.Increment(ref visualizationVersion);
        OnFlightVisualizationChanged?.Invoke(this, new FlightVisualizationChangedEventArgs(kind, version));
    }

    /// <summary>Lifecycle work runs one caller after the other; the lease ends a caller's turn.</summary>
    private LifecycleGateLease AcquireLifecycleGate()
    {
        var release = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (lifecycleGateLock)
        {
            Task previous = lifecycleGateTail;
            lifecycleGateTail = release.Task;
            return new LifecycleGateLease(previous, release);
        }
    }
}
