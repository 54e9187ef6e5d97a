/*
 * Defines typed-event markers written as {kind:payload} on their own script line, in three kinds:
 * travel, hold and inspection. ScriptTypedEvent validates and normalizes one marker and renders it
 * back as text, and ScriptTypedEventParser turns a line into one or reports why it can't.
 * ScriptTypedEventToken ties a marker to a resolved script step and plan scenario.
 * BoundScriptTypedEvent adds the route target and enforces which kinds may carry one. A marker
 * cannot run by itself; its Execute throws, so it has to be compiled into a timeline first.
 */
using System;
using System.Threading.Tasks;

namespace SpaceTrafficControl
{
    /// <summary>
    /// One immutable script-authored typed-event marker. It participates in compiled
    /// route-progression metadata.
    /// </summary>
    public sealed class ScriptTypedEvent : ScriptElement
    {
        private readonly int? waypointOrdinal;

        /// <summary>
        /// Checks run in this order: the kind must be a defined enum value, the trimmed payload
        /// must be non-empty and free of delimiters, and a travel payload must be exactly
        /// "destination" or "port waypoint". For example, (Travel, " destination ") is stored as
        /// "destination", while (Travel, "Destination") throws because the comparison is ordinal.
        /// </summary>
        public ScriptTypedEvent(ScriptTypedEventKind kind, string payload)
        {
            if (!Enum.IsDefined(typeof(ScriptTypedEventKind), kind))
            {
                throw new ArgumentOutOfRangeException(nameof(kind));
            }

            string normalizedPayload = payload?.Trim();
            if (string.IsNullOrWhiteSpace(normalizedPayload))
            {
                throw new ArgumentException("A typed event payload is required.", nameof(payload));
            }
            // Keeping delimiters out keeps Marker parseable. TryParse splits on a single colon and
            // needs the closing brace at the end, so a payload such as "a:b" would render a marker
            // that TryParse rejects.
            if (normalizedPayload.IndexOfAny(DelimiterCharacters) >= 0)
            {
                throw new ArgumentException(
                    "A typed event payload must not contain braces, colons, or line breaks.",
                    nameof(payload));
            }

            Kind = kind;
            Payload = normalizedPayload;
            waypointOrdinal = null;
            // Checked after Kind and Payload are assigned because IsDestination and IsPortWaypoint
            // read those properties. Hold and inspection accept any payload that passed the
            // earlier checks.
            if (kind == ScriptTypedEventKind.Travel &&
                !(IsDestination || IsPortWaypoint))
            {
                throw new ArgumentException(
                    "A travel event must target 'destination' or 'port waypoint'.",
                    nameof(payload));
            }
        }

        public ScriptTypedEventKind Kind { get; }
        public string Payload { get; }

        public string FlavorTheme
        {
            get
            {
                return Kind switch
                {
                    ScriptTypedEventKind.Travel => "travel",
                    ScriptTypedEventKind.Hold => "hold",
                    ScriptTypedEventKind.Inspection => "inspection",
                    _ => throw new ArgumentOutOfRangeException(nameof(Kind))
                };
            }
        }

        /// <summary>
        /// Travel returns null; hold and inspection return the payload, for example "starport" for
        /// {hold:starport}.
        /// </summary>
        public string FlavorContext
        {
            get
            {
                return Kind switch
                {
                    ScriptTypedEventKind.Hold or ScriptTypedEventKind.Inspection => Payload,
                    _ => null
                };
            }
        }

        public int? WaypointOrdinal => waypointOrdinal;
        public bool IsDestination =>
            Kind == ScriptTypedEventKind.Travel &&
            string.Equals(Payload, "destination", StringComparison.Ordinal);

        public bool IsPortWaypoint =>
            Kind == ScriptTypedEventKind.Travel &&
            string.Equals(Payload, "port waypoint", StringComparison.Ordinal);

        /// <summary>
        /// Payload matches are exact and case-sensitive, so a hold with payload "Starport" is
        /// neither a starport nor a planetary-orbit hold.
        /// </summary>
        public bool IsStarportHold =>
            Kind == ScriptTypedEventKind.Hold &&
            string.Equals(Payload, "starport", StringComparison.Ordinal);

        public bool IsPlanetaryOrbitHold =>
            Kind == ScriptTypedEventKind.Hold &&
            string.Equals(Payload, "planetaryOrbit", StringComparison.Ordinal);

        public bool IsWaypointTarget => false;
        /// <summary>
        /// Example: Hold with payload "starport" renders as "{hold:starport}", which TryParse reads
        /// back to the same kind and payload.
        /// </summary>
        public string Marker => "{" + KindName(Kind) + ":" + Payload + "}";

        public override Task Execute(Flight flight, TrafficManager trafficManager, FlightStatus status)
        {
            throw new InvalidOperationException(
                "ScriptTypedEvent must be compiled into the active timeline before execution.");
        }

        public override string ToString()
        {
            return Marker;
        }

        private static string KindName(ScriptTypedEventKind kind)
        {
            return kind switch
            {
                ScriptTypedEventKind.Travel => "travel",
                ScriptTypedEventKind.Hold => "hold",
                ScriptTypedEventKind.Inspection => "inspection",
                _ => throw new ArgumentOutOfRangeException(nameof(kind))
            };
        }

        /// <summary>
        /// The set includes ';' as well as braces, the colon and line breaks.
        /// </summary>
        private static readonly char[] DelimiterCharacters = { '{', '}', ':', ';', '\r', '\n' };
    }

    /// <summary>Validates strict braced typed-event lines when a caller explicitly needs them.</summary>
    internal static class ScriptTypedEventParser
    {
        /// <summary>
        /// The whole trimmed line must be one braced marker holding exactly one colon after a
        /// non-empty kind. Kind and payload are trimmed separately, so "{ hold : starport }" parses
        /// to Hold with "starport". On false, typedEvent is null and error holds the reason.
        /// </summary>
        internal static bool TryParse(string line, out ScriptTypedEvent typedEvent, out string error)
        {
            typedEvent = null;
            error = null;
            string normalized = line?.Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                error = "A typed event marker must be a non-empty standalone line.";
                return false;
            }
            // Trim strips only outer whitespace, so an inner line break still reaches this check
            // and is rejected.
            if (normalized.IndexOfAny(new[] { '\r', '\n' }) >= 0 ||
                !normalized.StartsWith("{", StringComparison.Ordinal) ||
                !normalized.EndsWith("}", StringComparison.Ordinal))
            {
                error = "A typed event marker must occupy one standalone line surrounded by braces.";
                return false;
            }

            string content = normalized.Substring(1, normalized.Length - 2);
            int separator = content.IndexOf(':');
            // separator <= 0 rejects both a missing colon and an empty kind such as "{:x}"; the
            // second search rejects "{travel:a:b}".
            if (separator <= 0 || content.IndexOf(':', separator + 1) >= 0)
            {
                error = "A typed event marker must contain exactly one event kind and payload separator.";
                return false;
            }
            string kindText = content.Substring(0, separator).Trim();
            string payload = content.Substring(separator + 1).Trim();
            if (!TryParseKind(kindText, out ScriptTypedEventKind kind))
            {
                error = "Unknown typed event kind '" + kindText + "'.";
                return false;
            }

            // Payload rules live in the constructor, whose ArgumentException message becomes the
            // error text.
            try
            {
                typedEvent = new ScriptTypedEvent(kind, payload);
                return true;
            }
            catch (ArgumentException exception)
            {
                error = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Answers true for more text than TryParse accepts: any line starting with "{", a brace
        /// followed later by a colon, or an unbraced "travel:", "hold:" or "inspection:" prefix. So
        /// both "travel:destination" and "{oops" count as marker-like, though neither parses.
        /// </summary>
        internal static bool LooksLikeMarker(string line)
        {
            string normalized = line?.Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }
            if (normalized.StartsWith("{", StringComparison.Ordinal))
            {
                return true;
            }
            int brace = normalized.IndexOf('{');
            if (brace >= 0 && normalized.IndexOf(':', brace + 1) >= 0)
            {
                return true;
            }
            return normalized.StartsWith("travel:", StringComparison.Ordinal) ||
                   normalized.StartsWith("hold:", StringComparison.Ordinal) ||
                   normalized.StartsWith("inspection:", StringComparison.Ordinal);
        }

        /// <summary>
        /// Kind names must be exact lowercase. On false the out value is Travel only because one
        /// must be assigned, and TryParse ignores it.
        /// </summary>
        private static bool TryParseKind(string value, out ScriptTypedEventKind kind)
        {
            switch (value)
            {
                case "travel":
                    kind = ScriptTypedEventKind.Travel;
                    return true;
                case "hold":
                    kind = ScriptTypedEventKind.Hold;
                    return true;
                case "inspection":
                    kind = ScriptTypedEventKind.Inspection;
                    return true;
                default:
                    kind = ScriptTypedEventKind.Travel;
                    return false;
            }
        }
    }

    /// <summary>
    /// Explicit semantic intent for an emitted marker. Equal marker text on separate script lines remains distinct.
    /// </summary>
    public sealed class ScriptTypedEventToken
    {
        /// <summary>
        /// Requires a non-null identity, event and step, a step id that passes RequireIdentity, and
        /// a step order of at least 0. Marker and the normalized StableKey are copied at
        /// construction. There is no Equals override, so two tokens with equal marker text and step
        /// compare by reference and stay distinct.
        /// </summary>
        internal ScriptTypedEventToken(PlanScenarioIdentity identity,
            ScriptTypedEvent typedEvent,
            ResolvedScriptStepDescriptor step)
        {
            Identity = identity ?? throw new ArgumentNullException(nameof(identity));
            TypedEvent = typedEvent ?? throw new ArgumentNullException(nameof(typedEvent));
            Step = step ?? throw new ArgumentNullException(nameof(step));
            StepId = FlightRouteContractValidation.RequireIdentity(step.StepId, nameof(step));
            if (step.Order < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(step));
            }
            Order = step.Order;
            Marker = typedEvent.Marker;
            StableKey = FlightRouteContractValidation.Normalize(step.StableKey);
        }

        public PlanScenarioIdentity Identity { get; }
        public string PlanId => Identity.PlanId;
        public string ScenarioSignature => Identity.ScenarioSignature;
        public ScriptTypedEvent TypedEvent { get; }
        public ResolvedScriptStepDescriptor Step { get; }
        public string StepId { get; }
        public int Order { get; }
        public string Marker { get; }
        public string StableKey { get; }
    }

    /// <summary>
    /// Immutable runtime layout/order dependency resolved from normalized bindings only.
    /// </summary>
    public sealed class BoundScriptTypedEvent
    {
        /// <summary>
        /// Travel and hold need a location and a target kind other than None, and hold must use
        /// ContextualHold. Inspection needs no location, a None target kind and no ordinal. Any
        /// non-null ordinal is rejected, so WaypointOrdinal is always null on a built instance. For
        /// example, an inspection passed a location fails the first check, because
        /// requiresRouteTarget is false while location.HasValue is true.
        /// </summary>
        internal BoundScriptTypedEvent(PlanScenarioIdentity identity,
            ResolvedScriptStepDescriptor step,
            ScriptTypedEvent typedEvent,
            ScriptTypedEventTargetKind targetKind,
            int? waypointOrdinal,
            ScenarioWaypointLocation? location)
        {
            Identity = identity ?? throw new ArgumentNullException(nameof(identity));
            Step = step ?? throw new ArgumentNullException(nameof(step));
            TypedEvent = typedEvent ?? throw new ArgumentNullException(nameof(typedEvent));
            FlightRouteContractValidation.RequireDefined(targetKind, nameof(targetKind));
            // A null ordinal makes this lifted comparison false. Values below 1 throw
            // ArgumentOutOfRangeException here, and other non-null values throw ArgumentException
            // at the later check.
            if (waypointOrdinal < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(waypointOrdinal));
            }
            bool requiresRouteTarget = typedEvent.Kind == ScriptTypedEventKind.Travel ||
                                       typedEvent.Kind == ScriptTypedEventKind.Hold;
            if (requiresRouteTarget != location.HasValue ||
                (requiresRouteTarget && targetKind == ScriptTypedEventTargetKind.None))
            {
                throw new ArgumentException(
                    "Travel and contextual hold events require one concrete selected-plan location.",
                    nameof(location));
            }
            if (!requiresRouteTarget &&
                (targetKind != ScriptTypedEventTargetKind.None || waypointOrdinal.HasValue))
            {
                throw new ArgumentException("Inspection events cannot carry a route target.",
                    nameof(targetKind));
            }
            if (waypointOrdinal.HasValue)
            {
                throw new ArgumentException(
                    "Numeric waypoint ordinals are not valid typed-event bindings.",
                    nameof(waypointOrdinal));
            }
            if (typedEvent.Kind == ScriptTypedEventKind.Hold &&
                targetKind != ScriptTypedEventTargetKind.ContextualHold)
            {
                throw new ArgumentException(
                    "Hold events must use the contextual-hold binding state.",
                    nameof(targetKind));
            }

            TargetKind = targetKind;
            WaypointOrdinal = waypointOrdinal;
            TargetLocation = location;
            // Built last, so a token exists only for a binding that passed every check.
            Token = new ScriptTypedEventToken(identity, typedEvent, step);
        }

        public PlanScenarioIdentity Identity { get; }
        public string PlanId => Identity.PlanId;
        public string ScenarioSignature => Identity.ScenarioSignature;
        public ResolvedScriptStepDescriptor Step { get; }
        public string StepId => Step.StepId;
        public int Order => Step.Order;
        public ScriptTypedEvent TypedEvent { get; }
        public string Marker => TypedEvent.Marker;
        public ScriptTypedEventTargetKind TargetKind { get; }
        public int? WaypointOrdinal { get; }
        public ScriptTypedEventToken Token { get; }
        /// <summary>
        /// These route accessors read TargetLocation, so for an inspection event, which has no
        /// location, they return null or false.
        /// </summary>
        public bool HasRouteTarget => TargetLocation.HasValue;
        public FlightPlanWaypoint TargetWaypoint => TargetLocation?.Waypoint;

        /// <summary>
        /// The same waypoint as TargetWaypoint under another name.
        /// </summary>
        public FlightPlanWaypoint Waypoint => TargetWaypoint;
        public string WaypointId => TargetWaypoint?.Id;
        public FlightPlanWaypointRole? WaypointRole => TargetWaypoint?.Role;
        public int? LegSequence => TargetLocation?.Leg.Sequence;
        public int? WaypointIndex => TargetLocation?.WaypointIndex;
        internal ScenarioWaypointLocation? TargetLocation { get; }
    }

}
