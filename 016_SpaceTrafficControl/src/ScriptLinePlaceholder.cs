using System;
using System.Globalization;
using System.Linq;

namespace SpaceTrafficControl
{
	/// <summary>
	/// A line element filled in per flight: call signs, stations, systems, route fixes, or a
	/// phrase drawn from a placeholder list (greetings, goodbyes, ...). A drawn value is kept
	/// for the whole flight.
	/// </summary>
	public class ScriptLinePlaceholder : ScriptLineElement
	{
		public ScriptLinePlaceholder(ScriptLinePlaceholders type)
		{
			Type = type;
		}

		public ScriptLinePlaceholders Type { get; }

		public override (string speakableText, string printableText) GenerateText(Flight flight, TrafficManager trafficManager)
		{
			return GenerateText(flight, trafficManager, ScriptActors.Pilot);
		}

		public override (string speakableText, string printableText) GenerateText(Flight flight, TrafficManager trafficManager, ScriptActors actorType)
		{
			CultureInfo language = trafficManager?.Language ?? CultureInfo.GetCultureInfo("en");
			switch (Type)
			{
				case ScriptLinePlaceholders.CallSign:
					return (flight?.CallSign?.Name + " " + Number(flight, language), flight?.CallSign?.FlightCode);
				case ScriptLinePlaceholders.AbbreviatedCallSign:
					return (Number(flight, language), flight?.CallSign?.FlightCode?.Split('-').LastOrDefault());
				case ScriptLinePlaceholders.TrafficControl:
					string control = trafficManager != null && trafficManager.Actors.TryGetValue(ScriptActors.Control, out Actor actor) ? actor.Name : null;
					return Same(control ?? (flight?.DestinationStation?.Name ?? flight?.DepartureStation?.Name) + " Control");
				case ScriptLinePlaceholders.SystemSecurity:
					return Same(flight?.CurrentSystem?.Security);
				case ScriptLinePlaceholders.DestinationStation:
					return Same(flight?.DestinationStation?.Name);
				case ScriptLinePlaceholders.DestinationSystem:
					return Same(flight?.DestinationStation?.System?.Name);
				case ScriptLinePlaceholders.DepartureStation:
					return Same(flight?.DepartureStation?.Name);
				case ScriptLinePlaceholders.DepartureSystem:
					return Same(flight?.DepartureStation?.System?.Name);
				case ScriptLinePlaceholders.FullRoute:
					return Same(flight?.DepartureStation?.Name + " - " + flight?.DestinationStation?.Name);
				case ScriptLinePlaceholders.DistanceToStar:
					double? ls = flight?.DestinationStation?.DistanceToStar ?? flight?.DepartureStation?.DistanceToStar;
					return Same(ls.HasValue ? Math.Round(ls.Value).ToString("N0", language) + " ls" : string.Empty);
				case ScriptLinePlaceholders.SquawkCode:
					return Same(flight?.SquawkCode);
				case ScriptLinePlaceholders.GreekSymbol:
					return Same(flight?.GreekSymbol);
				case ScriptLinePlaceholders.CurrentSystem:
					return Same(flight?.CurrentSystem?.Name);
				case ScriptLinePlaceholders.Frequency:
				case ScriptLinePlaceholders.Channel:
					return Same(flight?.DestinationStation?.Frequency ?? flight?.GetFlightPlaceholder(Type, r => r.Next(100, 999).ToString(CultureInfo.InvariantCulture)));
				case ScriptLinePlaceholders.Username:
					return Same(trafficManager?.CommanderName);
				case ScriptLinePlaceholders.SystemArrivalFix:
					return Same(Waypoint(flight, FlightPlanWaypointRole.SystemArrival));
				case ScriptLinePlaceholders.MainStarTransitFix:
					return Same(Waypoint(flight, FlightPlanWaypointRole.MainStarTransit));
				case ScriptLinePlaceholders.DepartureGate:
					return Same(Waypoint(flight, FlightPlanWaypointRole.DepartureGate));
				case ScriptLinePlaceholders.TransitMidpoint:
					return Same(Waypoint(flight, FlightPlanWaypointRole.TransitMidpoint));
				case ScriptLinePlaceholders.ArrivalGate:
					return Same(Waypoint(flight, FlightPlanWaypointRole.ArrivalGate));
				case ScriptLinePlaceholders.PortWaypoint:
					return Same(Waypoint(flight, FlightPlanWaypointRole.PortWaypoint) ?? flight?.DestinationStation?.PortWaypoint);
				default:
					string key = ResourceKey(Type);
					return Same(flight?.GetFlightPlaceholder(Type, _ => flight.GetRandomPlaceholder(key)) ?? string.Empty);
			}
		}

		/// <summary>The placeholder list behind each phrase placeholder.</summary>
		internal static string ResourceKey(ScriptLinePlaceholders type) => type switch
		{
			ScriptLinePlaceholders.Greeting or ScriptLinePlaceholders.PilotGreeting or ScriptLinePlaceholders.ControlGreeting => "Greetings",
			ScriptLinePlaceholders.Goodbye or ScriptLinePlaceholders.PilotGoodbye or ScriptLinePlaceholders.ControlGoodbye => "Goodbyes",
			ScriptLinePlaceholders.Welcome => "Welcomes",
			ScriptLinePlaceholders.Enjoy => "Enjoys",
			ScriptLinePlaceholders.Thanks => "Thanks",
			ScriptLinePlaceholders.TravelTo => "TravelTos",
			ScriptLinePlaceholders.DepartedFrom => "DepartedFroms",
			ScriptLinePlaceholders.ArrivedFrom => "ArrivedFroms",
			ScriptLinePlaceholders.Roger => "Rogers",
			ScriptLinePlaceholders.Inspection => "Inspections",
			ScriptLinePlaceholders.Accident => "Accidents",
			ScriptLinePlaceholders.AccidentCleanup => "AccidentCleanups",
			ScriptLinePlaceholders.DelayReason => "Delays",
			ScriptLinePlaceholders.HeavyTraffic => "HeavyTrafficReasons",
			ScriptLinePlaceholders.GrumpyResponses => "GrumpyResponses",
			ScriptLinePlaceholders.GrumpySecurityResponses => "GrumpySecurityResponses",
			ScriptLinePlaceholders.FSD => "FSDs",
			_ => type.ToString()
		};

		private static string Number(Flight flight, CultureInfo language)
		{
			string number = flight?.CallSign?.FlightCode?.Split('-').LastOrDefault() ?? string.Empty;
			return EliteG19s.Utilities.NATOPhoneticAlphabet.TranslateWord(number, language);
		}

		private static string Waypoint(Flight flight, FlightPlanWaypointRole role) =>
			flight?.FlightPlan?.Legs?.SelectMany(leg => leg.Waypoints).FirstOrDefault(w => w.Role == role)?.Name;

		private static (string, string) Same(string text) => (text ?? string.Empty, text ?? string.Empty);
	}
}
