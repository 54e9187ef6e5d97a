/*
 * Captures everything needed to create one recurring flight as an immutable snapshot, and defines
 * the exception and the candidate wrapper used around that creation. The request copies each
 * incoming collection into a read-only array with nulls removed and deep-copies the voice options,
 * so later changes to the caller's collections or option objects do not reach it. It also records
 * whether cancellation was already requested at capture and derives its attempt identity from the
 * trimmed flight instance id and the session generation. The exception normalizes its code, source
 * list and diagnostics into a bounded message. The candidate holds a Flight that is handed off
 * once, either by detaching it to a new owner or by disposing it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using EDDBInfo.Models.Spansh;
using SpaceTrafficControl.Navigation;

namespace SpaceTrafficControl
{
    internal sealed class RecurringFlightCreationRequest
    {
        /// <summary>
        /// Only the flight instance id and a non-negative generation are validated; every other
        /// reference may be null and is either stored as is or replaced by an empty or default
        /// value.
        /// </summary>
        internal RecurringFlightCreationRequest(
            string flightInstanceId,
            long trafficSessionGeneration,
            StarSystem currentSystem,
            WorldRevision worldRevision,
            SystemNavigationGraph systemNavigationGraph,
            IEnumerable<StationTraffic> regionalStations,
            IEnumerable<StationTraffic> localStations,
            IEnumerable<StationTraffic> nonLocalStations,
            IEnumerable<StarSystem> nonLocalSystems,
            IEnumerable<Script> scripts,
            CallSignGenerator callSignGenerator,
            CultureInfo language,
            IReadOnlyDictionary<string, VoiceOptions> voiceOptions,
            int randomSeed,
            ScriptSecurityBucket securityBucket,
            bool isListening,
            bool listeningConditionSatisfied,
            CancellationToken cancellationToken,
            NavigationSnapshot navigationSnapshot = null,
            bool isEmergencyAllowed = true)
        {
            if (string.IsNullOrWhiteSpace(flightInstanceId))
                throw new ArgumentException("A recurring creation request requires a flight instance identity.", nameof(flightInstanceId));
            if (trafficSessionGeneration < 0)
                throw new ArgumentOutOfRangeException(nameof(trafficSessionGeneration));

            FlightInstanceId = flightInstanceId.Trim();
            TrafficSessionGeneration = trafficSessionGeneration;
            CurrentSystem = currentSystem;
            WorldRevision = worldRevision;
            SystemNavigationGraph = systemNavigationGraph;
            NavigationSnapshot = navigationSnapshot;
            RegionalStations = Freeze(regionalStations);
            LocalStations = Freeze(localStations);
            NonLocalStations = Freeze(nonLocalStations);
            // Systems are frozen after NonLocalStations because they may be derived from those
            // stations.
            NonLocalSystems = FreezeSystems(nonLocalSystems, NonLocalStations);
            Scripts = Freeze(scripts);
            CallSignGenerator = callSignGenerator;
            // A null culture falls back to the neutral English culture.
            Language = language ?? CultureInfo.GetCultureInfo("en");
            VoiceOptions = FreezeVoiceOptions(voiceOptions);
            RandomSeed = randomSeed;
            SecurityBucket = securityBucket;
            IsListening = isListening;
            ListeningConditionSatisfied = listeningConditionSatisfied;
            CancellationToken = cancellationToken;
            // Read once here, so this flag keeps the cancellation state at capture even if the
            // token is cancelled later, while CancellationToken stays live for current checks.
            CancellationRequestedAtCapture = cancellationToken.IsCancellationRequested;
            IsEmergencyAllowed = isEmergencyAllowed;
            // Built from the trimmed id, so the identity matches FlightInstanceId exactly.
            AttemptIdentity = RouteAuthorityCommandIdentity.ForCreationAttempt(FlightInstanceId, TrafficSessionGeneration);
        }

        public string FlightInstanceId { get; }
        public long TrafficSessionGeneration { get; }
        public StarSystem CurrentSystem { get; }
        public WorldRevision WorldRevision { get; }
        public SystemNavigationGraph SystemNavigationGraph { get; }
        public NavigationSnapshot NavigationSnapshot { get; }
        public IReadOnlyList<StationTraffic> RegionalStations { get; }
        public IReadOnlyList<StationTraffic> LocalStations { get; }
        public IReadOnlyList<StationTraffic> NonLocalStations { get; }
        public IReadOnlyList<StarSystem> NonLocalSystems { get; }
        public IReadOnlyList<Script> Scripts { get; }
        public CallSignGenerator CallSignGenerator { get; }
        public CultureInfo Language { get; }
        public IReadOnlyDictionary<string, VoiceOptions> VoiceOptions { get; }
        public int RandomSeed { get; }
        public ScriptSecurityBucket SecurityBucket { get; }
        public bool IsListening { get; }
        public bool ListeningConditionSatisfied { get; }
        public CancellationToken CancellationToken { get; }
        public bool CancellationRequestedAtCapture { get; }
        public bool IsEmergencyAllowed { get; }
        public RouteAuthorityCommandIdentity AttemptIdentity { get; }
        /// <summary>
        /// Null when no current system was captured.
        /// </summary>
        public string Allegiance => CurrentSystem?.Allegiance;

        /// <summary>
        /// Returns a fresh mutable, case-insensitive copy on each call, so a consumer may edit its
        /// options without altering the frozen snapshot.
        /// </summary>
        internal Dictionary<string, VoiceOptions> CreateVoiceOptions()
        {
            return VoiceOptions.ToDictionary(
                pair => pair.Key,
                pair => new VoiceOptions
                {
                    IsEnabled = pair.Value.IsEnabled,
                    MinPitch = pair.Value.MinPitch,
                    MaxPitch = pair.Value.MaxPitch,
                    MinRate = pair.Value.MinRate,
                    MaxRate = pair.Value.MaxRate
                },
                StringComparer.OrdinalIgnoreCase);
        }

        private static IReadOnlyList<StationTraffic> Freeze(IEnumerable<StationTraffic> values)
        {
            // ToArray copies the sequence at construction, so a lazy or later-modified source is
            // not enumerated again; null entries are dropped and a null source gives an empty
            // list.
            return new ReadOnlyCollection<StationTraffic>((values ?? Enumerable.Empty<StationTraffic>())
                .Where(value => value is not null)
                .ToArray());
        }

        private static IReadOnlyList<StarSystem> FreezeSystems(
            IEnumerable<StarSystem> values,
            IReadOnlyList<StationTraffic> compatibilityStations)
        {
            var frozen = (values ?? Enumerable.Empty<StarSystem>())
                .Where(value => value is not null)
                .ToArray();
            // With no explicit systems, the systems of the non-local stations are used instead,
            // skipping stations without one; duplicates stay, so two stations in one system yield
            // that system twice.
            if (frozen.Length == 0)
            {
                frozen = (compatibilityStations ?? Array.Empty<StationTraffic>())
                    .Where(value => value?.System is not null)
                    .Select(value => value.System)
                    .ToArray();
            }
            return new ReadOnlyCollection<StarSystem>(frozen);
        }

        private static IReadOnlyList<Script> Freeze(IEnumerable<Script> values)
        {
            return new ReadOnlyCollection<Script>((values ?? Enumerable.Empty<Script>())
                .Where(value => value is not null)
                .ToArray());
        }

        private static IReadOnlyDictionary<string, VoiceOptions> FreezeVoiceOptions(
            IReadOnlyDictionary<string, VoiceOptions> values)
        {
            var frozen = new Dictionary<string, VoiceOptions>(StringComparer.OrdinalIgnoreCase);
            if (values is not null)
            {
                foreach (var pair in values)
                {
                    // Blank keys and null option objects are dropped; keys differing only by case
                    // collide, and the later entry overwrites the earlier one.
                    if (!string.IsNullOrWhiteSpace(pair.Key) && pair.Value is not null)
                    {
                        // Each entry is a new VoiceOptions with its five fields copied, so the
                        // snapshot shares no option objects with the caller.
                        frozen[pair.Key] = new VoiceOptions
                        {
                            IsEnabled = pair.Value.IsEnabled,
                            MinPitch = pair.Value.MinPitch,
                            MaxPitch = pair.Value.MaxPitch,
                            MinRate = pair.Value.MinRate,
                            MaxRate = pair.Value.MaxRate
                        };
                    }
                }
            }
            return new ReadOnlyDictionary<string, VoiceOptions>(frozen);
        }
    }

    /// <summary>
    /// Raised when recurring creation lacks a required capability; whatever code is passed, the
    /// message built here states the same current-system Nav Beacon boundary requirement.
    /// </summary>
    internal sealed class RecurringFlightCapabilityException : InvalidOperationException
    {
        internal const string RemoteToRemoteBoundaryUnavailable = "remote-to-remote-boundary-unavailable";
        private const int MaximumSourceLocations = 8;
        private const int MaximumDiagnosticContextLength = 3072;

        internal RecurringFlightCapabilityException(string code, IEnumerable<string> sourceLocations, string diagnosticContext)
            : base(BuildMessage(code, sourceLocations, diagnosticContext, out IReadOnlyList<string> normalizedSources))
        {
            // Normalized the same way as in BuildMessage, so Code and the bracketed code in the
            // message agree.
            Code = string.IsNullOrWhiteSpace(code) ? "unknown-capability" : code.Trim();
            SourceLocations = normalizedSources;
        }

        internal string Code { get; }
        internal IReadOnlyList<string> SourceLocations { get; }

        private static string BuildMessage(
            string code,
            IEnumerable<string> sourceLocations,
            string diagnosticContext,
            out IReadOnlyList<string> normalizedSources)
        {
            // Example: the sources " a ", "a", "" and "b" become "a" and "b"; at most the first
            // eight distinct trimmed values are kept, and an empty result prints "<unknown>" in
            // the message.
            normalizedSources = new ReadOnlyCollection<string>((sourceLocations ?? Enumerable.Empty<string>())
                .Where(source => !string.IsNullOrWhiteSpace(source))
                .Select(source => source.Trim())
                .Distinct(StringComparer.Ordinal)
                .Take(MaximumSourceLocations)
                .ToArray());
            var normalizedCode = string.IsNullOrWhiteSpace(code)
                ? "unknown-capability"
                : code.Trim();
            var message = "[" + normalizedCode + "] RemoteToRemote recurring admission " +
                          "requires an exact current-system SystemArrival Nav Beacon boundary; " +
                          "sources=" + (normalizedSources.Count == 0
                              ? "<unknown>"
                              : string.Join(", ", normalizedSources));
            var boundedContext = string.IsNullOrWhiteSpace(diagnosticContext)
                ? null
                : diagnosticContext.Trim();
            // Context longer than 3072 characters after trimming is cut to that length and given a
            // truncation suffix; blank context adds no diagnostics part at all.
            if (boundedContext?.Length > MaximumDiagnosticContextLength)
            {
                boundedContext = boundedContext[..MaximumDiagnosticContextLength] + "...[truncated]";
            }
            return boundedContext is null
                ? message
                : message + "; diagnostics={" + boundedContext + "}";
        }
    }

    /// <summary>
    /// Owns a Flight until it is detached or disposed; the field is swapped atomically, so at most
    /// one caller of Detach or Dispose obtains the flight.
    /// </summary>
    internal sealed class RecurringFlightCreationCandidate : IRouteAuthorityCreationCandidate, IDisposable
    {
        private Flight _flight;

        internal RecurringFlightCreationCandidate(Flight flight, long trafficSessionGeneration)
        {
            if (flight is null)
                throw new ArgumentNullException(nameof(flight));
            if (trafficSessionGeneration < 0)
                throw new ArgumentOutOfRangeException(nameof(trafficSessionGeneration));
            // The identity below needs a plan/scenario identity, so a flight without an activated
            // plan is rejected here with an argument error naming the flight.
            if (flight.CurrentPlanScenarioIdentity is null)
                throw new ArgumentException("A recurring candidate requires an activated plan and scenario.", nameof(flight));

            _flight = flight;
            Identity = RouteAuthorityCommandIdentity.ForFlight(
                flight.FlightInstanceId,
                flight.CurrentPlanScenarioIdentity,
                trafficSessionGeneration);
        }

        public RouteAuthorityCommandIdentity Identity { get; }
        /// <summary>
        /// Also true after Detach, since both Detach and Dispose clear the field.
        /// </summary>
        internal bool IsDisposed => Volatile.Read(ref _flight) is null;
        internal Flight Flight => Volatile.Read(ref _flight);

        internal Flight Detach()
        {
            // Hands the flight to the caller, who then owns its disposal; later Detach or Dispose
            // calls get null and do nothing.
            return Interlocked.Exchange(ref _flight, null);
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _flight, null)?.Dispose();
        }
    }
}
