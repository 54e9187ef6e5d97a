/*
 * Defines the identity stamped on route-authority commands and the commands that carry it. An
 * identity holds optional flight, plan/scenario, cue, step and barrier keys plus a session
 * generation; blank strings become null and the rest are trimmed. Three factories fill it at
 * session, creation-attempt and flight scope. Commands validate their kind and require an
 * identity. The speech-delivery command also checks that its delivery result does not contradict
 * that identity and that a finished delivery carries a completion tick.
 */
using System;

namespace SpaceTrafficControl
{
    internal sealed class RouteAuthorityCommandIdentity
    {
        internal RouteAuthorityCommandIdentity(
            string flightInstanceId,
            PlanScenarioIdentity planScenarioIdentity,
            string cueId,
            string barrierId,
            string barrierToken,
            long trafficSessionGeneration,
            string stepId = null,
            int? stepOrder = null)
        {
            if (trafficSessionGeneration < 0)
                throw new ArgumentOutOfRangeException(nameof(trafficSessionGeneration));
            // A null stepOrder passes the pattern check; only a present negative value is
            // rejected.
            if (stepOrder is < 0)
                throw new ArgumentOutOfRangeException(nameof(stepOrder));
            // Setting a plan/scenario identity without a flight instance id is rejected; the
            // reverse is allowed, and ForCreationAttempt relies on that.
            if (planScenarioIdentity is not null && string.IsNullOrWhiteSpace(flightInstanceId))
                throw new ArgumentException("A plan/scenario identity requires a flight instance identity.", nameof(flightInstanceId));
            // Whitespace-only or empty optional values become null, so a blank argument and a
            // missing one look the same afterwards.
            FlightInstanceId = NormalizeOptional(flightInstanceId);
            PlanScenarioIdentity = planScenarioIdentity;
            CueId = NormalizeOptional(cueId);
            StepId = NormalizeOptional(stepId);
            StepOrder = stepOrder;
            BarrierId = NormalizeOptional(barrierId);
            BarrierToken = NormalizeOptional(barrierToken);
            TrafficSessionGeneration = trafficSessionGeneration;
        }

        /// <summary>
        /// Session scope: only the generation is set, as used by route tick commands.
        /// </summary>
        internal static RouteAuthorityCommandIdentity ForSession(long trafficSessionGeneration)
        {
            return new RouteAuthorityCommandIdentity(
                null,
                null,
                null,
                null,
                null,
                trafficSessionGeneration);
        }

        internal static RouteAuthorityCommandIdentity ForCreationAttempt(
            string flightInstanceId,
            long trafficSessionGeneration)
        {
            // Checks the flight id here as well, because the constructor accepts a null flight id
            // when no plan is given.
            if (string.IsNullOrWhiteSpace(flightInstanceId))
                throw new ArgumentException("A creation attempt requires a flight instance identity.", nameof(flightInstanceId));
            return new RouteAuthorityCommandIdentity(
                flightInstanceId,
                null,
                null,
                null,
                null,
                trafficSessionGeneration);
        }

        internal static RouteAuthorityCommandIdentity ForFlight(
            string flightInstanceId,
            PlanScenarioIdentity planScenarioIdentity,
            long trafficSessionGeneration,
            string cueId = null,
            string barrierId = null,
            string barrierToken = null,
            string stepId = null,
            int? stepOrder = null)
        {
            // Flight scope requires both a flight id and a plan/scenario identity; the cue,
            // barrier and step fields stay optional.
            if (planScenarioIdentity is null)
                throw new ArgumentNullException(nameof(planScenarioIdentity));
            if (string.IsNullOrWhiteSpace(flightInstanceId))
                throw new ArgumentException("A flight instance identity is required.", nameof(flightInstanceId));
            return new RouteAuthorityCommandIdentity(
                flightInstanceId,
                planScenarioIdentity,
                cueId,
                barrierId,
                barrierToken,
                trafficSessionGeneration,
                stepId,
                stepOrder);
        }

        public string FlightInstanceId { get; }
        public PlanScenarioIdentity PlanScenarioIdentity { get; }
        /// <summary>
        /// Both derive from PlanScenarioIdentity and are null when none is set, which lets the
        /// speech validation skip those comparisons.
        /// </summary>
        public string PlanId => PlanScenarioIdentity?.PlanId;
        public string ScenarioSignature => PlanScenarioIdentity?.ScenarioSignature;
        public string CueId { get; }
        public string StepId { get; }
        public int? StepOrder { get; }
        public string BarrierId { get; }
        public string BarrierToken { get; }
        public long TrafficSessionGeneration { get; }

        private static string NormalizeOptional(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }

    internal abstract class RouteAuthorityCommand : IRouteAuthorityCommand
    {
        protected RouteAuthorityCommand(
            RouteAuthorityCommandKind kind,
            RouteAuthorityCommandIdentity identity)
        {
            // Enum.IsDefined rejects integers cast to the enum type that match no declared member.
            if (!Enum.IsDefined(kind))
                throw new ArgumentOutOfRangeException(nameof(kind));
            Kind = kind;
            Identity = identity ?? throw new ArgumentNullException(nameof(identity));
        }

        public RouteAuthorityCommandKind Kind { get; }
        public RouteAuthorityCommandIdentity Identity { get; }
    }

    internal sealed class RouteAuthorityRouteTickCommand : RouteAuthorityCommand
    {
        internal RouteAuthorityRouteTickCommand(
            long monotonicTicks,
            long trafficSessionGeneration,
            long? schedulingCycleId = null)
            : base(RouteAuthorityCommandKind.RouteTick,
                RouteAuthorityCommandIdentity.ForSession(trafficSessionGeneration))
        {
            if (monotonicTicks < 0)
                throw new ArgumentOutOfRangeException(nameof(monotonicTicks));
            // Null means no scheduling cycle; only negative values are rejected.
            if (schedulingCycleId is < 0)
                throw new ArgumentOutOfRangeException(nameof(schedulingCycleId));
            MonotonicTicks = monotonicTicks;
            SchedulingCycleId = schedulingCycleId;
        }

        public long MonotonicTicks { get; }
        public long? SchedulingCycleId { get; }
    }

    internal sealed class RouteAuthoritySpeechDeliveryCommand : RouteAuthorityCommand
    {
        internal RouteAuthoritySpeechDeliveryCommand(
            SpeechDeliveryResult delivery,
            RouteAuthorityCommandIdentity identity,
            long? completionTicks = null,
            bool isRequired = true,
            bool conversationStarted = true)
            : base(RouteAuthorityCommandKind.SpeechDeliveryResult, identity)
        {
            Delivery = delivery ?? throw new ArgumentNullException(nameof(delivery));
            ValidateDeliveryIdentity(delivery, identity);
            // An explicit completion tick overrides the one in the delivery result. Example:
            // passing 700 when the delivery reports 650 stores 700, and passing null stores 650.
            CompletionTicks = completionTicks ?? delivery.CompletedAtTicks;
            // A delivery that is no longer pending needs a completion tick from one of the two
            // sources, while a pending one may have none.
            if (!delivery.IsPending && CompletionTicks is null)
                throw new ArgumentException(
                    "A terminal speech delivery command requires a monotonic completion timestamp.",
                    nameof(completionTicks));
            if (CompletionTicks is < 0)
                throw new ArgumentOutOfRangeException(nameof(completionTicks));
            IsRequired = isRequired;
            ConversationStarted = conversationStarted;
        }

        public SpeechDeliveryResult Delivery { get; }
        public long? CompletionTicks { get; }
        public bool IsRequired { get; }
        public bool ConversationStarted { get; }

        private static void ValidateDeliveryIdentity(
            SpeechDeliveryResult delivery,
            RouteAuthorityCommandIdentity identity)
        {
            ValidateMatch(delivery.FlightInstanceId, identity.FlightInstanceId, "FlightInstanceId");
            ValidateMatch(delivery.PlanId, identity.PlanId, "PlanId");
            ValidateMatch(delivery.ScenarioSignature, identity.ScenarioSignature, "ScenarioSignature");
            // The delivery's step correlation id is compared against the identity's cue id.
            ValidateMatch(delivery.StepCorrelationId, identity.CueId, "StepCorrelationId");
            ValidateMatch(delivery.StepId, identity.StepId, "StepId");
            ValidateMatch(delivery.StepOrder, identity.StepOrder, "StepOrder");
        }

        /// <summary>
        /// Only a real conflict throws: if either side is null or blank the check passes, so an
        /// identity without plan fields accepts any plan in the delivery.
        /// </summary>
        private static void ValidateMatch(string value, string expected, string name)
        {
            if (!string.IsNullOrWhiteSpace(value)
                && !string.IsNullOrWhiteSpace(expected)
                && !string.Equals(value, expected, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "The speech result " + name + " does not match the command identity.",
                    nameof(value));
            }
        }

        /// <summary>
        /// The same rule holds for step order: a missing value on either side is not a mismatch.
        /// </summary>
        private static void ValidateMatch(int? value, int? expected, string name)
        {
            if (value.HasValue && expected.HasValue && value != expected)
            {
                throw new ArgumentException(
                    "The speech result " + name + " does not match the command identity.",
                    nameof(value));
            }
        }
    }
}
