/*
 * Decides which kinds of instruction each script speaker may give, sorts a script line into
 * actions by keyword matching, and detects handoffs between services. GetService maps an actor to
 * a service, and CanIssue holds the permission table for each service. Classify scans lower-cased
 * literal text for phrases and calls TryGetHandoffService, while LooksLikePilotReadback checks a
 * pilot line against the service named in a handoff. The metadata, diagnostic and result classes
 * are read-only carriers for these outcomes. All matching is ordinal substring search, so a phrase
 * also matches inside longer words.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpaceTrafficControl
{
    /// <summary>
    /// Permission follows the service, not the actor. Actors that map to the same service get
    /// identical CanIssue answers.
    /// </summary>
    public sealed class ScriptAuthorityMetadata
    {
        internal ScriptAuthorityMetadata(ScriptActors actor, ScriptService service)
        {
            Actor = actor;
            Service = service;
        }

        public ScriptActors Actor { get; }

        public ScriptService Service { get; }

        public bool CanIssue(ScriptAuthorityAction action) => ScriptAuthorityCatalog.CanIssue(Service, action);
    }

    /// <summary>
    /// Describes the handoff found in a conversation. An InstructionLineIndex of -1 with no
    /// readback index, as in None, means no handoff.
    /// </summary>
    public sealed class ScriptHandoffMetadata
    {
        internal ScriptHandoffMetadata(
            bool isEndpoint,
            ScriptService receivingService,
            int instructionLineIndex,
            int? pilotReadbackLineIndex,
            bool hasReceivingReply,
            bool hasPostReadbackContent)
        {
            IsEndpoint = isEndpoint;
            ReceivingService = receivingService;
            InstructionLineIndex = instructionLineIndex;
            PilotReadbackLineIndex = pilotReadbackLineIndex;
            HasReceivingReply = hasReceivingReply;
            HasPostReadbackContent = hasPostReadbackContent;
        }

        /// <summary>
        /// Shared instance used whenever no handoff was found or a null handoff is passed to a
        /// result.
        /// </summary>
        public static ScriptHandoffMetadata None { get; } = new ScriptHandoffMetadata(
            false,
            ScriptService.None,
            -1,
            null,
            false,
            false);

        public bool IsEndpoint { get; }

        public ScriptService ReceivingService { get; }

        public int InstructionLineIndex { get; }

        public int? PilotReadbackLineIndex { get; }

        public bool PilotReadbackObserved => PilotReadbackLineIndex.HasValue;

        public bool HasReceivingReply { get; }

        public bool HasPostReadbackContent { get; }

        /// <summary>
        /// True only for an endpoint handoff whose pilot readback was seen, with no reply from the
        /// receiving service and nothing after the readback. For example, an endpoint with a
        /// readback followed by a receiving reply gives false.
        /// </summary>
        public bool ConversationEndsAtHandoff => IsEndpoint && PilotReadbackObserved
            && !HasReceivingReply && !HasPostReadbackContent;
    }

    public sealed class ScriptAuthorityDiagnostic
    {
        /// <summary>
        /// A null line leaves Actor null and Service set to None, so a diagnostic can be raised
        /// without a line.
        /// </summary>
        internal ScriptAuthorityDiagnostic(
            ScriptAuthorityDiagnosticCode code,
            int lineIndex,
            ScriptLine line,
            ScriptAuthorityAction? action,
            string message)
        {
            Code = code;
            LineIndex = lineIndex;
            Actor = line?.ActorType;
            Service = line?.Service ?? ScriptService.None;
            Action = action;
            Message = message;
        }

        public ScriptAuthorityDiagnosticCode Code { get; }

        public int LineIndex { get; }

        public ScriptActors? Actor { get; }

        public ScriptService Service { get; }

        public ScriptAuthorityAction? Action { get; }

        public string Message { get; }
    }

    public sealed class ScriptAuthorityValidationResult
    {
        internal ScriptAuthorityValidationResult(
            IEnumerable<ScriptAuthorityDiagnostic> diagnostics,
            ScriptHandoffMetadata handoff)
        {
            // Copies the sequence into an array, so later changes to the source do not affect the
            // result. Null becomes empty, which makes the result valid.
            Diagnostics = diagnostics?.ToArray() ?? Array.Empty<ScriptAuthorityDiagnostic>();
            Handoff = handoff ?? ScriptHandoffMetadata.None;
        }

        public IReadOnlyList<ScriptAuthorityDiagnostic> Diagnostics { get; }

        public ScriptHandoffMetadata Handoff { get; }

        public bool IsValid => Diagnostics.Count == 0;
    }

    public static class ScriptAuthorityCatalog
    {
        /// <summary>
        /// Any actor not listed maps to None, and CanIssue returns false for None, so such actors
        /// may issue nothing.
        /// </summary>
        public static ScriptService GetService(ScriptActors actor)
        {
            return actor switch
            {
                ScriptActors.Control => ScriptService.SystemControl,
                ScriptActors.Security => ScriptService.SystemSecurity,
                ScriptActors.Pilot => ScriptService.Pilot,
                ScriptActors.ShipComputer => ScriptService.ShipComputer,
                _ => ScriptService.None
            };
        }

        public static ScriptAuthorityMetadata GetMetadata(ScriptActors actor) => new ScriptAuthorityMetadata(actor, GetService(actor));

        /// <summary>
        /// TrafficInformation is allowed for every control and security service but not for Pilot
        /// or ShipComputer. ShipComputer may issue InternalEstimate only.
        /// </summary>
        public static bool CanIssue(ScriptService service, ScriptAuthorityAction action)
        {
            return service switch
            {
                ScriptService.SystemControl => action is
                    ScriptAuthorityAction.TrafficInformation or
                    ScriptAuthorityAction.RouteClearance or
                    ScriptAuthorityAction.HyperspaceClearance or
                    ScriptAuthorityAction.DepartureInstruction or
                    ScriptAuthorityAction.FixAssignment or
                    ScriptAuthorityAction.PortApproachInstruction or
                    ScriptAuthorityAction.ApproachInstruction or
                    ScriptAuthorityAction.ServiceTransfer or
                    ScriptAuthorityAction.HoldInstruction,
                ScriptService.ApproachControl => action is
                    ScriptAuthorityAction.TrafficInformation or
                    ScriptAuthorityAction.FixAssignment or
                    ScriptAuthorityAction.HoldInstruction or
                    ScriptAuthorityAction.ApproachInstruction or
                    ScriptAuthorityAction.PortApproachInstruction or
                    ScriptAuthorityAction.ServiceTransfer,
                ScriptService.PortControl => action is
                    ScriptAuthorityAction.TrafficInformation or
                    ScriptAuthorityAction.DepartureInstruction or
                    ScriptAuthorityAction.PortApproachInstruction or
                    ScriptAuthorityAction.ServiceTransfer or
                    ScriptAuthorityAction.DockingInstruction or
                    ScriptAuthorityAction.LandingInstruction,
                ScriptService.SystemSecurity => action is
                    ScriptAuthorityAction.TrafficInformation or
                    ScriptAuthorityAction.InspectionInstruction or
                    ScriptAuthorityAction.EscortInstruction or
                    ScriptAuthorityAction.ThreatWarning or
                    ScriptAuthorityAction.EmergencyAssistance,
                ScriptService.Pilot => action is
                    ScriptAuthorityAction.Request or
                    ScriptAuthorityAction.Readback or
                    ScriptAuthorityAction.StatusReport or
                    ScriptAuthorityAction.EmergencyDeclaration,
                ScriptService.ShipComputer => action == ScriptAuthorityAction.InternalEstimate,
                _ => false
            };
        }

        /// <summary>
        /// Classify does not check permission; callers compare its actions with CanIssue.
        /// Placeholders are left out of the text, and literals are joined with no separator, so
        /// words from neighbouring literals can run together.
        /// </summary>
        internal static IReadOnlyList<ScriptAuthorityAction> Classify(ScriptLine line)
        {
            if (line == null)
            {
                return Array.Empty<ScriptAuthorityAction>();
            }

            string text = string.Concat(line.Elements
                .Where(element => element is not ScriptLinePlaceholder)
                .Select(element => element?.ToString() ?? string.Empty))
                .ToLowerInvariant();
            List<ScriptAuthorityAction> actions = new List<ScriptAuthorityAction>();

            // A pilot line can carry several actions. For example, "mayday, requesting vectors"
            // gives EmergencyDeclaration and Request. A pilot line that matches no phrase becomes
            // a StatusReport.
            if (line.Service == ScriptService.Pilot)
            {
                if (ContainsAny(text, "mayday", "pan-pan"))
                {
                    actions.Add(ScriptAuthorityAction.EmergencyDeclaration);
                }

                if (ContainsAny(text, "request", "requesting", "need permission", "may i"))
                {
                    actions.Add(ScriptAuthorityAction.Request);
                }

                if (ContainsAny(text, "proceeding", "contacting", "squawking", "holding", "wilco", "readback"))
                {
                    actions.Add(ScriptAuthorityAction.Readback);
                }

                if (actions.Count == 0)
                {
                    actions.Add(ScriptAuthorityAction.StatusReport);
                }

                return actions;
            }

            // Every ship-computer line is an internal estimate, whatever its text says.
            if (line.Service == ScriptService.ShipComputer)
            {
                actions.Add(ScriptAuthorityAction.InternalEstimate);
                return actions;
            }

            if (ContainsAny(text, "inspection", "inspect", "manifest", "customs"))
            {
                actions.Add(ScriptAuthorityAction.InspectionInstruction);
            }

            if (ContainsAny(text, "escort", "escorting"))
            {
                actions.Add(ScriptAuthorityAction.EscortInstruction);
            }

            if (ContainsAny(text, "threat", "restricted area", "restricted-zone", "restricted zone"))
            {
                actions.Add(ScriptAuthorityAction.ThreatWarning);
            }

            if (ContainsAny(text, "emergency", "immediate assistance", "mayday", "pan-pan"))
            {
                actions.Add(ScriptAuthorityAction.EmergencyAssistance);
            }

            // Handoff detection reads TemplateText, not the literal-only text built above.
            if (TryGetHandoffService(line, out _))
            {
                actions.Add(ScriptAuthorityAction.ServiceTransfer);
            }

            if (ContainsAny(text, "hyperspace", "frameshift", "jump", "fsd"))
            {
                actions.Add(ScriptAuthorityAction.HyperspaceClearance);
            }

            if (ContainsAny(text, "departure fix", "depart", "departure"))
            {
                actions.Add(ScriptAuthorityAction.DepartureInstruction);
            }

            // "port approach" also contains "approach", so such a line gets both
            // PortApproachInstruction and ApproachInstruction.
            if (ContainsAny(text, "port approach", "port-approach", "portapproach"))
            {
                actions.Add(ScriptAuthorityAction.PortApproachInstruction);
            }

            if (ContainsAny(text, "approach"))
            {
                actions.Add(ScriptAuthorityAction.ApproachInstruction);
            }

            if (ContainsAny(text, "dock", "docking"))
            {
                actions.Add(ScriptAuthorityAction.DockingInstruction);
            }

            if (ContainsAny(text, "land", "landing"))
            {
                actions.Add(ScriptAuthorityAction.LandingInstruction);
            }

            if (ContainsAny(text, "hold", "holding pattern"))
            {
                actions.Add(ScriptAuthorityAction.HoldInstruction);
            }

            // For a SystemSecurity line that already carries a security action, clearance and fix
            // keywords are ignored. "proceed to inspection" from security gives only
            // InspectionInstruction, while the same text from system control also gives
            // RouteClearance.
            bool security = line.Service == ScriptService.SystemSecurity;
            bool securityInstruction = security && actions.Any(action =>
                action is ScriptAuthorityAction.InspectionInstruction or
                    ScriptAuthorityAction.EscortInstruction or
                    ScriptAuthorityAction.ThreatWarning or
                    ScriptAuthorityAction.EmergencyAssistance);
            if (!securityInstruction && ContainsAny(text, "squawk", "report", "proceed", "navigate", "cleared", "clearance"))
            {
                actions.Add(ScriptAuthorityAction.RouteClearance);
            }

            if (!securityInstruction && ContainsAny(text, "fix", "waypoint", "arrival gate", "departure gate"))
            {
                actions.Add(ScriptAuthorityAction.FixAssignment);
            }

            // Controller lines that match no phrase default to traffic information.
            if (actions.Count == 0)
            {
                actions.Add(ScriptAuthorityAction.TrafficInformation);
            }

            return actions.Distinct().ToArray();
        }

        /// <summary>
        /// Pilot and ship-computer lines never hand off. The line must mention "contact", and
        /// services are tested in a fixed order: port control, approach, system control, security.
        /// So "contact port control approach" gives PortControl, and "contact" naming no service
        /// returns false.
        /// </summary>
        internal static bool TryGetHandoffService(ScriptLine line, out ScriptService receivingService)
        {
            receivingService = ScriptService.None;
            if (line == null || line.Service is ScriptService.Pilot or ScriptService.ShipComputer)
            {
                return false;
            }

            string text = line.TemplateText.ToLowerInvariant();
            if (!ContainsAny(text, "contact"))
            {
                return false;
            }

            if (ContainsAny(text, "port control", "portcontrol"))
            {
                receivingService = ScriptService.PortControl;
            }
            else if (ContainsAny(text, "approach"))
            {
                receivingService = ScriptService.ApproachControl;
            }
            else if (ContainsAny(text, "system control", "trafficcontrol"))
            {
                receivingService = ScriptService.SystemControl;
            }
            else if (ContainsAny(text, "security"))
            {
                receivingService = ScriptService.SystemSecurity;
            }

            return receivingService != ScriptService.None;
        }

        /// <summary>
        /// A pilot line counts as a readback when it uses a contact or proceed verb and names the
        /// receiving service. For SystemControl a bare "control" is enough, so "contacting port
        /// control" also counts as a readback to system control.
        /// </summary>
        internal static bool LooksLikePilotReadback(ScriptLine line, ScriptService receivingService)
        {
            if (line == null || line.Service != ScriptService.Pilot)
            {
                return false;
            }

            string text = line.TemplateText.ToLowerInvariant();
            if (!ContainsAny(text, "contact", "contacting", "proceed", "proceeding"))
            {
                return false;
            }

            return receivingService switch
            {
                ScriptService.ApproachControl => ContainsAny(text, "approach"),
                ScriptService.PortControl => ContainsAny(text, "port control", "portcontrol"),
                ScriptService.SystemControl => ContainsAny(text, "system control", "trafficcontrol", "control"),
                ScriptService.SystemSecurity => ContainsAny(text, "security"),
                _ => false
            };
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive. Callers lower-case the text first, and
        /// every keyword is written in lower case.
        /// </summary>
        private static bool ContainsAny(string text, params string[] values)
        {
            return values.Any(value => text.Contains(value, StringComparison.Ordinal));
        }
    }
}
