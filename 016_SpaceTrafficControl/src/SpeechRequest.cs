/*
 * Describes one piece of traffic-control speech: who speaks, for which flight, the text or message
 * to say, playback flags and correlation and timing fields for diagnostics. ToList splits a
 * request into child copies, one per part of a combined message, and each copy links back to this
 * request through its parent correlation id. Resolve then turns the message, or the output of
 * DynamicTextFunc, into spoken text and subtitles. It does this through the static
 * ResolveSpeechMessagePair overloads, which recurse through literal, combined and resource-keyed
 * messages. Resolve changes the request in place (Text, Message, IsUseCache, SpeechAudioTask,
 * Subtitles), so it should run before audio is prepared from Text.
 */
using EliteG19s.Utilities;
using SpaceTrafficControl.Scripts;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SpaceTrafficControl
{
	public class SpeechRequest
    {
		public Actor Actor { get; set; }
		public Flight Flight { get; set; }
		public string Text { get; set; }
		/// <summary>
		/// Each instance gets its own id, "speech:" followed by a 32-digit hex GUID. Copies made by
		/// CopyFor get a new id and keep this one as their parent.
		/// </summary>
		public string DiagnosticCorrelationId { get; internal set; } = $"speech:{Guid.NewGuid():N}";
		public string DiagnosticParentCorrelationId { get; internal set; }
		public string DiagnosticStepCorrelationId { get; internal set; }
		public long? DiagnosticEnqueuedAtTicks { get; internal set; }
		public long? DiagnosticStartedAtTicks { get; internal set; }
		public long? DiagnosticPlaybackStartedAtTicks { get; internal set; }
		public long? DiagnosticEndedAtTicks { get; internal set; }
		public TimeSpan? DiagnosticExpectedDuration { get; internal set; }
		public SpeechDeliveryOutcome? DiagnosticDeliveryOutcome { get; internal set; }
		public string DiagnosticOutcome { get; internal set; }
		public string DiagnosticPlanId { get; internal set; }
		public string DiagnosticScenarioSignature { get; internal set; }
		public string DiagnosticStepId { get; internal set; }
		public int? DiagnosticStepOrder { get; internal set; }
		internal bool DiagnosticEnqueueRecorded { get; set; }
		public string Subtitles { get; set; }
		public SpeechMessage Message { get; set; }
		public Func<SpeechMessage> DynamicTextFunc { get; set; }
		public Task<SpeechAudio> SpeechAudioTask { get; set; }
		public float Volume { get; set; }
		public bool IsAdditionalInterference { get; set; }
		public bool IsUseSoundEffects { get; set; }
		public bool IsUseQuindarTone { get; set; }
		public bool IsUseCache { get; set; }
		public bool IsUseSpellCheck { get; set; }
		public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        public TimeSpan TimeOut { get; set; } = TimeSpan.MaxValue;
        public CancellationToken CancellationToken { get; set; } = CancellationToken.None;

        /// <summary>
        /// Builds a child request that speaks one given line and keeps Message and Subtitles. The
        /// timing and outcome fields are not copied, so the child starts its diagnostics fresh.
        /// </summary>
        internal SpeechRequest CopyFor(string line)
        {
            return new SpeechRequest
            {
                Actor = Actor,
                Flight = Flight,
                Text = line,
				DiagnosticParentCorrelationId = DiagnosticCorrelationId,
				DiagnosticStepCorrelationId = DiagnosticStepCorrelationId,
				DiagnosticPlanId = DiagnosticPlanId,
				DiagnosticScenarioSignature = DiagnosticScenarioSignature,
				DiagnosticStepId = DiagnosticStepId,
				DiagnosticStepOrder = DiagnosticStepOrder,
				Subtitles = Subtitles,
                Message = Message,
                DynamicTextFunc = DynamicTextFunc,
                Volume = Volume,
                IsAdditionalInterference = IsAdditionalInterference,
                IsUseSoundEffects = IsUseSoundEffects,
				IsUseCache = IsUseCache,
                TimeOut = TimeOut,
                Timestamp = Timestamp,
                CancellationToken = CancellationToken,
                IsUseSpellCheck = this.IsUseSpellCheck
            };
        }

		/// <summary>
		/// Text and Subtitles are cleared so that Resolve on the copy derives both from the given
		/// message.
		/// </summary>
		internal SpeechRequest CopyFor(SpeechMessage speechMessage)
		{
			if (speechMessage == null)
			{
				throw new ArgumentNullException("speechMessage");
			}
			return new SpeechRequest
			{
				Actor = Actor,
				Flight = Flight,
				Text = null,
				DiagnosticParentCorrelationId = DiagnosticCorrelationId,
				DiagnosticStepCorrelationId = DiagnosticStepCorrelationId,
				DiagnosticPlanId = DiagnosticPlanId,
				DiagnosticScenarioSignature = DiagnosticScenarioSignature,
				DiagnosticStepId = DiagnosticStepId,
				DiagnosticStepOrder = DiagnosticStepOrder,
				Subtitles = null,
				Message = speechMessage,
				DynamicTextFunc = DynamicTextFunc,
				Volume = Volume,
				IsAdditionalInterference = IsAdditionalInterference,
				IsUseSoundEffects = IsUseSoundEffects,
				IsUseCache = IsUseCache,
				TimeOut = TimeOut,
				Timestamp = Timestamp,
				CancellationToken = CancellationToken,
				IsUseSpellCheck = IsUseSpellCheck
			};
		}

		/// <summary>
		/// Converts the <see cref="SpeechRequest"/> instance into a list of <see cref="SpeechRequest"/> instances, one for each part of a combined message.
		/// </summary>
		/// <returns>A collection of <see cref="SpeechRequest"/> instances.</returns>
		internal List<SpeechRequest> ToList()
        {
			// If the message is a combined message, convert it to a list of speech requests for each part.
			if (Message != null && Message is CombinedSpeechMessage combinedMessage)
			{
				// A combined message with no parts produces an empty list, so nothing is spoken
				// for it.
				if (combinedMessage.Messages == null || !combinedMessage.Messages.Any())
				{
					return new List<SpeechRequest>();
				}
				// Each part goes through CopyFor(SpeechMessage), so every part becomes its own
				// request with its own correlation id.
				return combinedMessage.Messages.ToList().ConvertAll(CopyFor);
			}
			if (Message != null && Message is LiteralSpeechMessage literalMessage)
			{
				return new List<SpeechRequest>
				{
					CopyFor(literalMessage)
				};
			}
			// Any other message, or no message at all, returns this same instance rather than a
			// copy.
			return new List<SpeechRequest>
			{
				this
			};
		}

		public string Resolve(CultureInfo language)
		{
			// A dynamic factory takes priority: each call rebuilds Message and clears Text, so
			// earlier text is always replaced.
			if (DynamicTextFunc != null)
			{
				Text = null;
				Message = DynamicTextFunc();
			}
			// Resolution happens only when no text is set. A request built with CopyFor(string)
			// keeps its line as it is.
			if (string.IsNullOrEmpty(Text) && Message != null)
			{
				SpeechSubtitlePair resolvedSpeech = ResolveSpeechMessagePair(Message, language);
				var speechMessage = resolvedSpeech.Speech;
				if (!string.IsNullOrEmpty(speechMessage) && speechMessage != Text)
				{
					Text = speechMessage;
					// Output can be cached only when it cannot vary with arguments. A key with
					// Args {"Alpha"} is not cached unless the message is a CachedSpeechMessage.
					IsUseCache = (Message == null) || 
								 (Message.Args == null) || 
								 (Message.Args.Length == 0) || 
								 Message is CachedSpeechMessage;
					// The text has just changed, so any audio prepared earlier is dropped and must
					// be produced again.
					SpeechAudioTask = null;
				}
				// Subtitles set by the caller are kept. Only a null value is filled from the
				// resolved pair.
				if (Subtitles == null)
				{
					Subtitles = resolvedSpeech.Subtitle;
				}
			}
			return Text;
		}

		public static string ResolveSpeechMessage(LiteralSpeechMessage message, CultureInfo language)
		{
			// Convenience overload that returns only the spoken half of the pair.
			return ResolveSpeechMessagePair(message, language).Speech;
		}

		public static string ResolveSpeechMessage(CombinedSpeechMessage combinedMessage, CultureInfo language)
		{
			return ResolveSpeechMessagePair(combinedMessage, language).Speech;
		}

		public static SpeechSubtitlePair ResolveSpeechMessagePair(LiteralSpeechMessage message, CultureInfo language)
		{
			return new SpeechSubtitlePair(message.LiteralText, message.LiteralText);
		}

		public static SpeechSubtitlePair ResolveSpeechMessagePair(CombinedSpeechMessage combinedMessage, CultureInfo language)
		{
			// Single-line messages join parts with spaces and others with newlines. After
			// normalization both forms become one single-spaced string, so "Cleared" and "to land"
			// give "Cleared to land".
			bool isSingleLine = combinedMessage is SingleLineCombinedSpeechMessage;
			StringBuilder speechBuilder = new StringBuilder();
			StringBuilder subtitleBuilder = new StringBuilder();
			foreach (SpeechMessage message in combinedMessage.Messages)
			{
				SpeechSubtitlePair resolved = ResolveSpeechMessagePair(message, language);
				// Empty parts are skipped, so they add no stray separator.
				if (!string.IsNullOrEmpty(resolved.Speech))
				{
					if (isSingleLine) speechBuilder.Append(resolved.Speech + " ");
					else speechBuilder.AppendLine(resolved.Speech);
				}
				if (!string.IsNullOrEmpty(resolved.Subtitle))
				{
					if (isSingleLine) subtitleBuilder.Append(resolved.Subtitle + " ");
					else subtitleBuilder.AppendLine(resolved.Subtitle);
				}
			}
			return new SpeechSubtitlePair(NormalizeCombinedText(speechBuilder), NormalizeCombinedText(subtitleBuilder));
		}
		
		private static string NormalizeCombinedText(StringBuilder builder)
		{
			// Collapses every run of whitespace, including line breaks, into one space, and Trim
			// removes the separator after the last part.
			return Regex.Replace(builder.ToString(), @"\s+", " ").Trim();
		}

		public static string ResolveSpeechMessage(SpeechMessage message, CultureInfo language)
		{
			return ResolveSpeechMessagePair(message, language).Speech;
		}

		public static SpeechSubtitlePair ResolveSpeechMessagePair(SpeechMessage message, CultureInfo language)
		{
			// If its a literal message return the literal text as it is.
			if (message is LiteralSpeechMessage literalMessage)
			{
				return ResolveSpeechMessagePair(literalMessage, language);
			}

			// If its a combined message, resolve each message and combine the results.
			if (message is CombinedSpeechMessage combinedMessage)
			{
				return ResolveSpeechMessagePair(combinedMessage, language);
			}

			// Otherwise, resolve the speech message from the resource manager.
			var messageText = Placeholders.ResourceManager.GetString(message.Key, language);
			if (string.IsNullOrEmpty(messageText))
			{
				Trace.TraceError("TrafficManager: could not retrieve Ship AI message for language " + language.TwoLetterISOLanguageName + " and key " + message.Key);
				// When no template is found, the key itself is used for both speech and subtitle,
				// so something is still said.
				return new SpeechSubtitlePair(message.Key, message.Key);
			}

			try
			{
				// Just leave it if there are no arguments.
				if (message.Args == null || message.Args.Length == 0)
				{
					return new SpeechSubtitlePair(messageText, messageText);
				}

				// Resolve dynamic arguments if any.
				object[] speechArgs = new object[message.Args.Length];
				object[] subtitleArgs = new object[message.Args.Length];
				// Speech and subtitle arguments are built separately so that nested messages or
				// pairs can differ. For example, template "Runway {0}" with pair ("niner", "9")
				// gives the speech "Runway niner" and the subtitle "Runway 9".
				for (var i = 0; i < message.Args.Length; i++)
				{
					if (message.Args[i] is SpeechSubtitlePair pair)
					{
						speechArgs[i] = pair.Speech;
						subtitleArgs[i] = pair.Subtitle;
					}
					else if (message.Args[i] is SpeechMessage msg)
					{
						// Nested messages are resolved recursively in the same language before
						// formatting.
						var argPair = ResolveSpeechMessagePair(msg, language);
						speechArgs[i] = argPair.Speech;
						subtitleArgs[i] = argPair.Subtitle;
					}
					else
					{
						speechArgs[i] = message.Args[i];
						subtitleArgs[i] = message.Args[i];
					}
				}
				// string.Format throws FormatException when the template refers to a missing
				// argument, such as "{1}" with a single argument.
				return new SpeechSubtitlePair(string.Format(messageText, speechArgs), string.Format(messageText, subtitleArgs));
			}
			catch (FormatException e)
			{
				// On a format error, the unformatted template is returned for both speech and
				// subtitle, with its placeholders still in it.
				Trace.TraceError("TrafficManager: format error for Ship AI message key " + message.Key + ": " + e.Message);
				return new SpeechSubtitlePair(messageText, messageText);
			}
		}
	}
}
