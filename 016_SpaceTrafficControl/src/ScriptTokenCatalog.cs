/*
 * Resolves the short tokens of the script language to enum values and checks names against fixed
 * lists: single-letter actor codes, placeholder names, condition directives and one macro. Every
 * table uses ordinal, case-sensitive keys, so casing is part of each token; only the macro check
 * ignores case. Several placeholder spellings, with a space or run together, map to the same
 * value.
 */
using System;
using System.Buffers;
using System.Collections.Generic;

namespace SpaceTrafficControl
{
    internal static class ScriptTokenCatalog
    {
        /// <summary>
        /// Actor codes are single lowercase letters, so "P" or "pilot" resolve to nothing.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, ScriptActors> Actors =
            new Dictionary<string, ScriptActors>(StringComparer.Ordinal)
            {
                ["p"] = ScriptActors.Pilot,
                ["c"] = ScriptActors.Control,
                ["s"] = ScriptActors.Security,
                ["x"] = ScriptActors.ShipComputer
            };

        /// <summary>
        /// Case separates tokens here: "ME" gives CallSign while "me" gives AbbreviatedCallSign,
        /// and "Me" matches neither. Multi-word keys hold exactly one space, so "pilot  greeting"
        /// with two spaces is unknown, while "pilot greeting", "pilotgreeting" and "pilot hello"
        /// all give PilotGreeting.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, ScriptLinePlaceholders> Placeholders =
            new Dictionary<string, ScriptLinePlaceholders>(StringComparer.Ordinal)
            {
                ["ME"] = ScriptLinePlaceholders.CallSign,
                ["me"] = ScriptLinePlaceholders.AbbreviatedCallSign,
                ["ctrl"] = ScriptLinePlaceholders.TrafficControl,
                ["dep"] = ScriptLinePlaceholders.DepartureStation,
                ["dep system"] = ScriptLinePlaceholders.DepartureSystem,
                ["dest"] = ScriptLinePlaceholders.DestinationStation,
                ["dest system"] = ScriptLinePlaceholders.DestinationSystem,
                ["fullRoute"] = ScriptLinePlaceholders.FullRoute,
                ["ls"] = ScriptLinePlaceholders.DistanceToStar,
                ["greek"] = ScriptLinePlaceholders.GreekSymbol,
                ["squawk"] = ScriptLinePlaceholders.SquawkCode,
                ["security"] = ScriptLinePlaceholders.SystemSecurity,
                ["system"] = ScriptLinePlaceholders.CurrentSystem,
                ["greeting"] = ScriptLinePlaceholders.Greeting,
                ["pilot greeting"] = ScriptLinePlaceholders.PilotGreeting,
                ["pilotgreeting"] = ScriptLinePlaceholders.PilotGreeting,
                ["pilot hello"] = ScriptLinePlaceholders.PilotGreeting,
                ["control greeting"] = ScriptLinePlaceholders.ControlGreeting,
                ["controlgreeting"] = ScriptLinePlaceholders.ControlGreeting,
                ["control hello"] = ScriptLinePlaceholders.ControlGreeting,
                ["welcome"] = ScriptLinePlaceholders.Welcome,
                ["enjoy"] = ScriptLinePlaceholders.Enjoy,
                ["freq"] = ScriptLinePlaceholders.Frequency,
                ["channel"] = ScriptLinePlaceholders.Channel,
                ["goodbye"] = ScriptLinePlaceholders.Goodbye,
                ["pilot goodbye"] = ScriptLinePlaceholders.PilotGoodbye,
                ["pilotgoodbye"] = ScriptLinePlaceholders.PilotGoodbye,
                ["pilot farewell"] = ScriptLinePlaceholders.PilotGoodbye,
                ["control goodbye"] = ScriptLinePlaceholders.ControlGoodbye,
                ["controlgoodbye"] = ScriptLinePlaceholders.ControlGoodbye,
                ["control farewell"] = ScriptLinePlaceholders.ControlGoodbye,
                ["system arrival"] = ScriptLinePlaceholders.SystemArrivalFix,
                ["system arrival fix"] = ScriptLinePlaceholders.SystemArrivalFix,
                ["systemarrival"] = ScriptLinePlaceholders.SystemArrivalFix,
                ["main star transit"] = ScriptLinePlaceholders.MainStarTransitFix,
                ["main star transit fix"] = ScriptLinePlaceholders.MainStarTransitFix,
                ["mainstartransit"] = ScriptLinePlaceholders.MainStarTransitFix,
                ["departure gate"] = ScriptLinePlaceholders.DepartureGate,
                ["departuregate"] = ScriptLinePlaceholders.DepartureGate,
                ["transit midpoint"] = ScriptLinePlaceholders.TransitMidpoint,
                ["transitmidpoint"] = ScriptLinePlaceholders.TransitMidpoint,
                ["arrival gate"] = ScriptLinePlaceholders.ArrivalGate,
                ["arrivalgate"] = ScriptLinePlaceholders.ArrivalGate,
                ["port waypoint"] = ScriptLinePlaceholders.PortWaypoint,
                ["thanks"] = ScriptLinePlaceholders.Thanks,
                ["roger"] = ScriptLinePlaceholders.Roger,
                ["travelto"] = ScriptLinePlaceholders.TravelTo,
                ["departedfrom"] = ScriptLinePlaceholders.DepartedFrom,
                ["arrivedfrom"] = ScriptLinePlaceholders.ArrivedFrom,
                ["inspection"] = ScriptLinePlaceholders.Inspection,
                ["accident"] = ScriptLinePlaceholders.Accident,
                ["accidentcleanup"] = ScriptLinePlaceholders.AccidentCleanup,
                ["delayreason"] = ScriptLinePlaceholders.DelayReason,
                ["heavytraffic"] = ScriptLinePlaceholders.HeavyTraffic,
                ["grumpy"] = ScriptLinePlaceholders.GrumpyResponses,
                ["grumpysecurity"] = ScriptLinePlaceholders.GrumpySecurityResponses,
                ["FSD"] = ScriptLinePlaceholders.FSD
            };

        /// <summary>
        /// Directive names keep the exact mix of camelCase, all-lowercase and hyphenated forms
        /// listed here; "newsystem" is known but "newSystem" is not.
        /// </summary>
        private static readonly ISet<string> Directives = new HashSet<string>(StringComparer.Ordinal)
        {
            "localDestination",
            "remoteDestination",
            "localDeparture",
            "remoteDeparture",
            "emptySystem",
            "nonEmptySystem",
            "distanceKnown",
            "spaceDestination",
            "planetDestination",
            "emergency",
            "newsystem",
            "securityPresent",
            "faction-boom",
            "faction-bust",
            "faction-war",
            "faction-famine",
            "faction-outbreak",
            "faction-lockdown",
            "passengerLiner",
            "test"
        };

        /// <summary>
        /// Null is looked up as the empty string because Dictionary.TryGetValue throws on a null
        /// key; no key is empty, so null returns false. On false, actor holds default(ScriptActors)
        /// and carries no meaning.
        /// </summary>
        public static bool TryGetActor(string value, out ScriptActors actor)
        {
            return Actors.TryGetValue(value ?? string.Empty, out actor);
        }

        /// <summary>
        /// Same null handling and meaningless default on false as TryGetActor, applied to the
        /// placeholder table.
        /// </summary>
        public static bool TryGetPlaceholder(string value, out ScriptLinePlaceholders placeholder)
        {
            return Placeholders.TryGetValue(value ?? string.Empty, out placeholder);
        }

        /// <summary>
        /// Null is mapped to the empty string as in the lookups, so it reports false.
        /// </summary>
        public static bool IsKnownDirective(string value) => Directives.Contains(value ?? string.Empty);

        /// <summary>
        /// The only macro is "[Greeting]" with its brackets. "[greeting]" also matches, but
        /// "Greeting" without brackets does not, and the macro is separate from the case-sensitive
        /// "greeting" placeholder.
        /// </summary>
        public static bool IsKnownMacro(string value)
        {
            return string.Equals(value, "[Greeting]", StringComparison.OrdinalIgnoreCase);
        }
    }

}
