/*
 * Picks a text-to-speech voice for a station. The order is a manual override, then a pinned
 * assignment, then a voice chosen from a seed derived from the station key, and finally a
 * language-only fallback. ResolveAsync fetches the voice lists and the fallback language through
 * TrafficManager and passes them to Resolve, whose result depends only on its arguments. Voices
 * are sorted by name before any lookup or index, so the same station gets the same voice whatever
 * order the voices arrive in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EdgeTTS;
using SpaceTrafficControl.Navigation;

namespace SpaceTrafficControl;

internal static class StationVoiceResolver
{
    public static async Task<StationVoiceResolution> ResolveAsync(
        TrafficManager trafficManager,
        StationVoiceContext stationContext,
        VoiceGender gender)
    {
        // A missing manager is an error, but a missing station context simply yields no
        // resolution.
        if (trafficManager == null)
        {
            throw new ArgumentNullException(nameof(trafficManager));
        }

        if (stationContext == null)
        {
            return StationVoiceResolution.None;
        }

        // The unfiltered list drives overrides and fallback locales. If it is empty, the result is
        // None and no language fallback is attempted.
        IReadOnlyList<AzureVoice> allVoices = await Actor.GetSortedVoicesAsync(
            trafficManager._ttsManager,
            trafficManager,
            VoiceGender.None);

        if (allVoices.Count == 0)
        {
            return StationVoiceResolution.None;
        }

        // If the gender filter leaves nothing, the whole voice list is used so that a voice can
        // still be chosen.
        IReadOnlyList<AzureVoice> deterministicVoices = gender == VoiceGender.None
            ? allVoices
            : await Actor.GetSortedVoicesAsync(trafficManager._ttsManager, trafficManager, gender);
        if (deterministicVoices.Count == 0)
        {
            deterministicVoices = allVoices;
        }

        // This is computed even when a voice will be assigned; Resolve uses it only if every voice
        // step fails.
        System.Globalization.CultureInfo fallbackLanguage = ResolveFallbackLanguage(trafficManager, stationContext, allVoices);

        return Resolve(trafficManager.Options, stationContext, allVoices, deterministicVoices, fallbackLanguage);
    }

    internal static StationVoiceResolution Resolve(
        SpaceTrafficControlOptions options,
        StationVoiceContext stationContext,
        IReadOnlyList<AzureVoice> allVoices,
        IReadOnlyList<AzureVoice> deterministicVoices,
        System.Globalization.CultureInfo fallbackLanguage)
    {
        if (stationContext == null)
        {
            return StationVoiceResolution.None;
        }

        string stationKey = stationContext.StationKey;
        IReadOnlyList<AzureVoice> orderedAllVoices = SortVoices(allVoices);

        // A blank station key skips all voice assignment and goes straight to the language
        // fallback.
        if (!string.IsNullOrWhiteSpace(stationKey))
        {
            // A manual override wins over a pinned assignment. An entry naming a voice that is not
            // in the list is ignored, and the next step is tried.
            if (TryResolveAssignedVoice(options?.StationVoiceOverrides, stationKey, orderedAllVoices, out AzureVoice manualVoice))
            {
                return new StationVoiceResolution(stationKey, manualVoice.ShortName, null, StationVoiceResolutionSource.ManualOverride);
            }

            if (TryResolveAssignedVoice(options?.PinnedStationVoices, stationKey, orderedAllVoices, out AzureVoice pinnedVoice))
            {
                return new StationVoiceResolution(stationKey, pinnedVoice.ShortName, null, StationVoiceResolutionSource.PinnedAssignment);
            }

            // The pool is sorted so the modulo index is stable. For example, a seed of 7 with
            // three voices selects the second voice, index 1.
            IReadOnlyList<AzureVoice> deterministicPool = SortVoices(deterministicVoices.Count > 0 ? deterministicVoices : orderedAllVoices);
            if (deterministicPool.Count > 0)
            {
                int seed = TrafficManager.GenerateDeterministicSeed(stationKey);
                AzureVoice deterministicVoice = deterministicPool[seed % deterministicPool.Count];
                return new StationVoiceResolution(stationKey, deterministicVoice.ShortName, null, StationVoiceResolutionSource.DeterministicAssignment);
            }
        }

        if (fallbackLanguage != null)
        {
            // A fallback carries a language but no voice name, leaving the choice of voice to the
            // consumer.
            return new StationVoiceResolution(stationKey, null, fallbackLanguage, StationVoiceResolutionSource.HeuristicFallback);
        }

        return StationVoiceResolution.None;
    }

    private static System.Globalization.CultureInfo ResolveFallbackLanguage(
        TrafficManager trafficManager,
        StationVoiceContext stationContext,
        IReadOnlyList<AzureVoice> voices)
    {
        // Distinct removes duplicate locales so each is offered once.
        System.Globalization.CultureInfo[] availableLocales = voices
            .Select(v => v?.Locale)
            .Where(v => v != null)
            .Distinct()
            .ToArray();

        // With no locales to choose from, the station's own language is used as is.
        if (availableLocales.Length == 0)
        {
            return stationContext.Language;
        }

        string stationKey = stationContext.StationKey;
        // Without a key, the station name and then the system name seed the random source, so the
        // same station still gets the same heuristic outcome.
        if (string.IsNullOrWhiteSpace(stationKey))
        {
            stationKey = stationContext.StationName ?? stationContext.SystemName;
        }

        Random heuristicRandom = new Random(TrafficManager.GenerateDeterministicSeed(stationKey));
        // If the manager proposes nothing, the station's own language is used.
        return trafficManager.ResolvePreferredVoiceLanguage(
            stationContext.Allegiance,
            stationContext.Government,
            heuristicRandom,
            availableLocales)
            ?? stationContext.Language;
    }

    private static bool TryResolveAssignedVoice(
        IReadOnlyDictionary<string, string> assignments,
        string stationKey,
        IReadOnlyList<AzureVoice> voices,
        out AzureVoice voice)
    {
        voice = null;
        if (assignments == null || string.IsNullOrWhiteSpace(stationKey))
        {
            return false;
        }

        if (!assignments.TryGetValue(stationKey, out string voiceShortName) || string.IsNullOrWhiteSpace(voiceShortName))
        {
            return false;
        }

        // Names match case-insensitively, and the first match in sorted order is taken.
        voice = voices.FirstOrDefault(v => voiceShortName.Equals(v.ShortName, StringComparison.OrdinalIgnoreCase));
        return voice != null;
    }

    private static IReadOnlyList<AzureVoice> SortVoices(IEnumerable<AzureVoice> voices)
    {
        // Nulls are dropped, and each voice is sorted by ShortName, then FriendlyName, then Name,
        // ignoring case. A null input gives an empty array.
        return voices?
            .Where(v => v != null)
            .OrderBy(v => v.ShortName ?? v.FriendlyName ?? v.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToArray() ?? Array.Empty<AzureVoice>();
    }
}
