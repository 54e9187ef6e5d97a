using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace SpaceTrafficControl
{
	/// <summary>
	/// Script element that represents one spoken radio line from a non-pilot actor.
	///
	/// The element itself gathers raw text from authored line parts; actor-specific glyph substitution happens later in
	/// the speech pipeline, at the point where TTS actually renders the line.
	/// </summary>
	public class ScriptLine : ScriptElement
	{
		// Legacy Spansh actor roles normalize onto shared service authorities here.
		private readonly ScriptActors actorType;
		public ScriptActors ActorType => actorType;
		public ScriptService Service => ScriptAuthorityCatalog.GetService(actorType);
		public ScriptAuthorityMetadata Authority => ScriptAuthorityCatalog.GetMetadata(actorType);
		/// <summary>
		/// List order is the order the parts are spoken and printed.
		/// </summary>
		public List<ScriptLineElement> Elements { get; set; }
		/// <summary>
		/// Author-facing template text for script warehouse audits.
		///
		/// This intentionally preserves actor glyph markup and <c>[...]</c> random alternatives instead of one runtime
		/// realization. Provider-specific substitutions stay downstream in TTS preparation.
		/// </summary>
		public string TemplateText => string.Concat(Elements.Select(element => element?.ToString() ?? string.Empty));
		public ScriptLine(ScriptActors actor)
		{
			actorType = actor;
			Elements = new List<ScriptLineElement>();
		}
		public (string speakableText, string printableText) GenerateText(Flight flight, TrafficManager trafficManager)
		{
			// The generator is passed as a callback so the flight's resolver decides whether to
			// build text. A null flight or a null result falls back to building it directly.
			return flight?.GetResolvedScriptLineText(this, () => GenerateTextCore(flight, trafficManager))
				?? GenerateTextCore(flight, trafficManager);
		}

		private (string speakableText, string printableText) GenerateTextCore(Flight flight, TrafficManager trafficManager)
		{
			StringBuilder speakableText = new StringBuilder();
			StringBuilder printableText = new StringBuilder();
			foreach (ScriptLineElement lineElement in Elements)
			{
				// Passing actorType reaches the actor-aware overload. Elements that don't override
				// it use the two-argument version.
				var (speakablePart, printablePart) = lineElement.GenerateText(flight, trafficManager, actorType);
				// Append in order
				speakableText.Append(speakablePart);
				printableText.Append(printablePart);
			}
			return (speakableText.ToString(), printableText.ToString());
		}

		public override async Task Execute(Flight flight, TrafficManager trafficManager, FlightStatus status)
		{
			var (speakableText, printableText) = GenerateText(flight, trafficManager);

			// Handle MTF/ATC dialog specifically, since:
			// 1) it should happen in parallel with the other script lines
			// 2) it uses a different voice (NOT completely based on Personality)
			Actor actor = actorType == ScriptActors.Default ? flight.Pilot : trafficManager.Actors[actorType];
			try
			{
				status.SpeechDelivery = await trafficManager.SpeakTraffic(flight, actor, speakableText, printableText, trafficManager.Options.UseSoundEffects, status.IsAdditionalInterference);
			}
			catch (Exception ex)
			{
				Trace.TraceError($"Exception while executing script speech: {ex.Message}");
				Trace.TraceInformation(ex.StackTrace);
				// Any speech exception is recorded as Unavailable rather than rethrown, tagged
				// with the exception type name and the flight's current timeline context.
				status.SpeechDelivery = new SpeechDeliveryResult(
					SpeechDeliveryOutcome.Unavailable,
					flightInstanceId: flight?.FlightInstanceId,
					planId: flight?.CurrentPlanId,
					scenarioSignature: flight?.CurrentScenarioSignature,
					stepCorrelationId: flight?.CurrentTimelineCueId,
					stepId: flight?.CurrentTimelineStepId,
					stepOrder: flight?.CurrentTimelineStepOrder,
					detail: $"script-speech-exception={ex.GetType().Name}");
			}
		}

		public override string ToString()
		{
			if (Elements == null || Elements.Count == 0)
			{
				return "Empty script line";
			}
			// Parts are joined with spaces here, unlike TemplateText, which concatenates them
			// unchanged. This string is therefore not the authored template.
			return "Line: " + string.Join(" ", Elements.Select(e => e.ToString()));
		}
	}
}
