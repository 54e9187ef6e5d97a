/*
 * Holds the user-editable settings, serialized with Newtonsoft.Json, plus the record that reports
 * how one speech request ended. SpaceTrafficControlOptions nests ShipAIOptions and keeps
 * VoiceOptions entries through a custom converter, which writes only entries that differ from
 * their defaults. SpeechDeliveryResult is immutable: FromRequest and WaitingForMike build it,
 * WithOutcome copies it with a new outcome, and its derived flags sort outcomes into delivered,
 * pending, terminal and required-failure groups. Tick values come from
 * System.Diagnostics.Stopwatch, so durations are tick differences divided by Stopwatch.Frequency.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SpaceTrafficControl
{
    /// <summary>
    /// Each property initializer is the default that stays in effect when loaded JSON leaves the
    /// setting out; StartDelay has no initializer, so it defaults to 0.
    /// </summary>
    public class SpaceTrafficControlOptions
    {
        public bool ListenNearStations { get; set; } = false;
        public bool DimMusicWhileTransmitting { get; set; } = false;
        public double StartDelay { get; set; }
        public bool EnableOnStart { get; set; } = true;
        public float Volume { get; set; } = 0.3f;
        public string DefaultVoiceName { get; set; } = "en-US-AvaNeural";
        public double Density { get; set; } = 1;
        public bool UseSoundEffects { get; set; } = true;
        public bool OnlyInSuperCruise { get; set; } = true;
        public bool ShowTrafficSubtitles { get; set; } = true;
        public bool TrafficControlLocalized { get; set; } = true;
        public bool NPCVoicesEnabled { get; set; } = true;
        public float NPCVolume { get; set; } = 0.5f;
        public float CMDRVolume { get; set; } = 0.75f;
        public bool CMDRVoicesEnabled { get; set; } = true;
        public string CMDRVoiceLanguage { get; set; } = "EN";
        /// <summary>
        /// The dictionaries start empty rather than null, so code can read and add entries without
        /// a null check.
        /// </summary>
        public Dictionary<string, bool> CMDRChannels { get; set; } = new Dictionary<string, bool>();
        public Dictionary<string, string> CMDRVoiceOverrides { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> StationVoiceOverrides { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> PinnedStationVoices { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// The converter applies only when this property is written or read, and writing leaves out
        /// entries whose options are all at their defaults.
        /// </summary>
        [JsonConverter(typeof(VoiceOptionsDictionaryConverter))]
        public Dictionary<string, VoiceOptions> VoiceOptions { get; set; } = new Dictionary<string, VoiceOptions>();

        /// <summary>
        /// Maps a language code to an ordered list of locale codes; the "en" list also ends with
        /// bare language codes such as "de" and "fr" alongside full locales.
        /// </summary>
        public Dictionary<string, string[]> PreferredVoiceLocales { get; set; } = new Dictionary<string, string[]>()
        {
            { "en", new[] { "en-AU", "en-CA", "en-GB", "en-HK", "en-IE", "en-IN", "en-KE", "en-NG", "en-NZ", "en-PH", "en-SG", "en-TZ", "en-US", "en-ZA", "nl-NL", "nl-BE",
                                "sv-SE", "da-DK", "nb-NO", "fi-FI", "de-DE", "bg-BG", "cs-CZ", "de-AT", "es-MX", "es-EC", "es-PA", "es-NI", "es-HN", "es-PE", "es-PR", "es-US", "it-IT", "fr-FR", "hr-HR", "pl-PL", "fr-BE", "fr-CA", 

                                "de", "fr", "nl", "it", "pt", "he", "tr", "ru", "es" } },
            { "de", new[] { "de-AT", "de-CH", "de-DE", "nl-NL", "nl-BE", "en-GB" } },
            { "fr", new[] { "fr-BE", "fr-CA", "fr-CH", "fr-FR", "nl-BE", "en-GB" } },
            { "es", new[] { "es-AR", "es-BO", "es-CL", "es-CO", "es-CR", "es-CU", "es-DO", "es-EC", "es-ES", "es-GQ", "es-GT", "es-HN", "es-MX", "es-NI", "es-PA", "es-PE", "es-PR", "es-PY", "es-SV", "es-US", "es-UY", "es-VE", "pt-PT", "pt-BR", "en-GB" } }
        };

        public ShipAIOptions ShipAI { get; set; } = new ShipAIOptions();

        public bool IsTellRandomJoke { get; set; } = true;
    }

    /// <summary>
    /// Settings for the Ship AI voice, nested under SpaceTrafficControlOptions.ShipAI and created
    /// with these defaults when the options object is built.
    /// </summary>
    public class ShipAIOptions
    {
        public bool Enabled { get; set; } = true;
        public string VoiceName { get; set; } = "en-US-AvaNeural"; // Default voice for Ship AI
        public float SpeechRate { get; set; } = 0.25f;
        public float SpeechPitch { get; set; } = 0.0f; // No pitch adjustment by default
        public float SpeechVolume { get; set; } = 0.85f;
        public bool ProvideNavRouteAdvice { get; set; } = true; // Default to true for NavRoute advice
        public bool ProvideMarketInfo { get; set; } = true; // Commodity sale and purchase information
    }

    /// <summary>
    /// Sealed Newtonsoft converter that reads a voice-options dictionary normally but trims default
    /// entries out on write.
    /// </summary>
    public sealed class VoiceOptionsDictionaryConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Matches only the exact dictionary type, not subclasses or other dictionary shapes.
            return objectType == typeof(Dictionary<string, VoiceOptions>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null yields a null dictionary rather than an empty one.
            if (reader.TokenType == JsonToken.Null)
                return null;

            // Reading hands the rest of the token to the serializer's normal dictionary handling,
            // so stored entries come back unchanged.
            return serializer.Deserialize<Dictionary<string, VoiceOptions>>(reader);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            Dictionary<string, VoiceOptions> voiceOptions = (Dictionary<string, VoiceOptions>)value;
            writer.WriteStartObject();
            foreach (KeyValuePair<string, VoiceOptions> entry in voiceOptions)
            {
                // An entry is written if its value is null or reports non-default settings; for
                // example, a voice whose options were never changed is omitted, so the saved file
                // lists only customized voices.
                if (entry.Value == null || entry.Value.HasNonDefaultSettings)
                {
                    writer.WritePropertyName(entry.Key);
                    serializer.Serialize(writer, entry.Value);
                }
            }
            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// Immutable outcome of one speech request, carrying the diagnostic IDs and Stopwatch tick
    /// timestamps copied from the request.
    /// </summary>
    public sealed class SpeechDeliveryResult
    {
        public SpeechDeliveryResult(
            SpeechDeliveryOutcome outcome,
            string requestCorrelationId = null,
            string flightInstanceId = null,
            string planId = null,
            string scenarioSignature = null,
            string stepCorrelationId = null,
            string stepId = null,
            int? stepOrder = null,
            long? enqueuedAtTicks = null,
            long? startedAtTicks = null,
            long? playbackStartedAtTicks = null,
            long? completedAtTicks = null,
            TimeSpan? expectedDuration = null,
            TimeSpan? observedDuration = null,
            string detail = null)
        {
            Outcome = outcome;
            RequestCorrelationId = requestCorrelationId;
            FlightInstanceId = flightInstanceId;
            PlanId = planId;
            ScenarioSignature = scenarioSignature;
            StepCorrelationId = stepCorrelationId;
            StepId = stepId;
            StepOrder = stepOrder;
            EnqueuedAtTicks = enqueuedAtTicks;
            StartedAtTicks = startedAtTicks;
            PlaybackStartedAtTicks = playbackStartedAtTicks;
            CompletedAtTicks = completedAtTicks;
            ExpectedDuration = expectedDuration;
            ObservedDuration = observedDuration;
            Detail = detail;
        }

        public SpeechDeliveryOutcome Outcome { get; }
        public string RequestCorrelationId { get; }
        public string FlightInstanceId { get; }
        public string PlanId { get; }
        public string ScenarioSignature { get; }
        public string StepCorrelationId { get; }
        public string StepId { get; }
        public int? StepOrder { get; }
        public long? EnqueuedAtTicks { get; }
        public long? StartedAtTicks { get; }
        public long? PlaybackStartedAtTicks { get; }
        public long? CompletedAtTicks { get; }
        public TimeSpan? ExpectedDuration { get; }
        public TimeSpan? ObservedDuration { get; }
        public string Detail { get; }

        /// <summary>
        /// Only PlayedToCompletion counts as delivered.
        /// </summary>
        public bool IsDelivered => Outcome == SpeechDeliveryOutcome.PlayedToCompletion;
        public bool IsPending => Outcome == SpeechDeliveryOutcome.WaitingForMike;
        /// <summary>
        /// Every outcome other than WaitingForMike is terminal, including Partial and Cancelled.
        /// </summary>
        public bool IsTerminal => !IsPending;
        /// <summary>
        /// These four outcomes count as failures; any other terminal outcome, such as one outside
        /// this list, is terminal without being a required failure.
        /// </summary>
        public bool IsRequiredFailure =>
            Outcome == SpeechDeliveryOutcome.RejectedBeforeStart ||
            Outcome == SpeechDeliveryOutcome.FailedBeforeCompletion ||
            Outcome == SpeechDeliveryOutcome.Cancelled ||
            Outcome == SpeechDeliveryOutcome.Partial;

        /// <summary>
        /// Succeeds only for a delivered result whose completion tick is set and not earlier than
        /// minimumTicks; a negative minimum throws. Example: completed at 5000 with minimum 4000
        /// returns true and 5000, while minimum 6000 returns false and 0.
        /// </summary>
        internal bool TryGetCommittedCompletionTicks(long minimumTicks, out long completedAtTicks)
        {
            if (minimumTicks < 0)
                throw new ArgumentOutOfRangeException(nameof(minimumTicks));

            completedAtTicks = 0;
            if (!IsDelivered ||
                !CompletedAtTicks.HasValue ||
                CompletedAtTicks.Value < minimumTicks)
            {
                return false;
            }

            completedAtTicks = CompletedAtTicks.Value;
            return true;
        }

        /// <summary>
        /// Copies every diagnostic field into a new result; detail is replaced outright, and
        /// completedAtTicks replaces the old value only when given.
        /// </summary>
        internal SpeechDeliveryResult WithOutcome(
            SpeechDeliveryOutcome outcome,
            string detail,
            long? completedAtTicks = null)
        {
            return new SpeechDeliveryResult(
                outcome,
                RequestCorrelationId,
                FlightInstanceId,
                PlanId,
                ScenarioSignature,
                StepCorrelationId,
                StepId,
                StepOrder,
                EnqueuedAtTicks,
                StartedAtTicks,
                PlaybackStartedAtTicks,
                completedAtTicks ?? CompletedAtTicks,
                ExpectedDuration,
                ObservedDuration,
                detail);
        }

        /// <summary>
        /// A pending result carries only identifiers and detail; all tick and duration fields stay
        /// null because nothing has played yet.
        /// </summary>
        public static SpeechDeliveryResult WaitingForMike(
            string requestCorrelationId = null,
            string flightInstanceId = null,
            string planId = null,
            string scenarioSignature = null,
            string stepCorrelationId = null,
            string stepId = null,
            int? stepOrder = null,
            string detail = null)
        {
            return new SpeechDeliveryResult(
                SpeechDeliveryOutcome.WaitingForMike,
                requestCorrelationId,
                flightInstanceId,
                planId,
                scenarioSignature,
                stepCorrelationId,
                stepId,
                stepOrder,
                detail: detail);
        }

        /// <summary>
        /// Builds a result from the request's diagnostic fields; a null request yields null IDs and
        /// timings but still a completion tick.
        /// </summary>
        public static SpeechDeliveryResult FromRequest(
            SpeechRequest request,
            SpeechDeliveryOutcome outcome,
            string detail = null,
            long? completedAtTicks = null)
        {
            // When no completion tick is given, the current Stopwatch timestamp stands in as the
            // moment of completion.
            long actualCompletionTicks = completedAtTicks ?? System.Diagnostics.Stopwatch.GetTimestamp();
            TimeSpan? observedDuration = null;
            // Observed duration is computed only when playback start is known and not after
            // completion. Example: start 1,000,000, completion 21,000,000, Frequency 10,000,000
            // gives 2 seconds.
            if (request?.DiagnosticPlaybackStartedAtTicks is long started &&
                actualCompletionTicks >= started)
            {
                observedDuration = TimeSpan.FromSeconds(
                    (double)(actualCompletionTicks - started) /
                    System.Diagnostics.Stopwatch.Frequency);
            }

            return new SpeechDeliveryResult(
                outcome,
                request?.DiagnosticCorrelationId,
                request?.Flight?.FlightInstanceId,
                request?.DiagnosticPlanId,
                request?.DiagnosticScenarioSignature,
                request?.DiagnosticStepCorrelationId,
                request?.DiagnosticStepId,
                request?.DiagnosticStepOrder,
                request?.DiagnosticEnqueuedAtTicks,
                request?.DiagnosticStartedAtTicks,
                request?.DiagnosticPlaybackStartedAtTicks,
                actualCompletionTicks,
                request?.DiagnosticExpectedDuration,
                observedDuration,
                detail ?? request?.DiagnosticOutcome);
        }
    }
}
