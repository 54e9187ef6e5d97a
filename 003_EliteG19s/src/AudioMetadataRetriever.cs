/*
 * Fills in artist, title, album and cover art for a playing track by querying the iTunes Search
 * API, picking the best fuzzy-scored result and downloading its artwork. UpdateCoverArt blocks on
 * UpdateCoverArtAsync, which checks a small per-instance cache of recent lookups and then takes a
 * static semaphore, so only one network lookup runs at a time across all instances. It checks the
 * cache again, calls RetrieveMetadataAsync and caches the result. RetrieveMetadataAsync scores
 * each result with CalculateMatchScore over Normalize'd strings and moves "(feat. X)" credits from
 * the title to the artist. The metadata object passed in is changed in place, and any failure
 * leaves the supplied placeholder image as the cover.
 */
using System;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Text.Json;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;


using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EliteG19s.Utilities;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SpotifyAPI.Web;

namespace EliteG19s
{
    public class AudioMetadataRetriever : IDisposable
    {
        /// <summary>
        /// Placeholder image supplied by the caller. The same instance is assigned to every
        /// metadata object that ends up without artwork.
        /// </summary>
        private readonly Bitmap noCoverArtImage;
        private readonly string appVersion;
        /// <summary>
        /// Applied case-insensitively to the artist. It matches an artist that is exactly
        /// "targetspot" or "id" followed by digits, or any artist containing "galnet".
        /// </summary>
        private const string knownNonTracks = "^(targetspot|id\\s*[0-9]+)$|galnet";
        private bool disposed;

        // prevent hammering external services
        private static readonly SemaphoreSlim metadataGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Recent lookups keyed by the trimmed artist and title, compared ordinally. Stored entries
        /// are the caller's own metadata instances, so later hits return and mutate that same
        /// object.
        /// </summary>
        private readonly Queue<(string, string, AudioMetadata)> knownMetadata = new Queue<(string, string, AudioMetadata)>();
        /// <summary>
        /// Only the version is read from the options. The placeholder bitmap is kept by reference
        /// and is not disposed by this class.
        /// </summary>
        public AudioMetadataRetriever(EliteG19sOptions options, Bitmap noCoverArtImage)
        {
            this.noCoverArtImage = noCoverArtImage;
            this.appVersion = options.Version;
        }

        // ----- sync wrapper -----
        public AudioMetadata UpdateCoverArt(AudioMetadata metadata)
        {
            try
            {
                // Blocks the calling thread until the lookup finishes. Any exception is traced,
                // and the input is returned, or a fresh empty instance if the input was null.
                return UpdateCoverArtAsync(metadata, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Trace.TraceInformation(e.ToString());
                return metadata ?? new AudioMetadata();
            }
        }

        // ----- async + cancellable -----
        public async Task<AudioMetadata> UpdateCoverArtAsync(AudioMetadata metadata, CancellationToken ct)
        {
            // A null input is replaced so that every caller gets a non-null result to work with.
            if (metadata == null)
                metadata = new AudioMetadata();

            // Existing artwork ends the call at once, with no lookup and no cache entry.
            // Re-submitting already-enriched metadata therefore costs nothing.
            if (metadata.CoverArt != null)
                return metadata;

            string artist = metadata.Artist?.Trim();
            string title = metadata.Title?.Trim();
            // With neither field present there is nothing to search for, so the placeholder is set
            // and nothing is cached.
            if (string.IsNullOrEmpty(artist) && string.IsNullOrEmpty(title))
            {
                metadata.CoverArt = noCoverArtImage;
                return metadata;
            }

            // fast path from cache
            var cached = knownMetadata.FirstOrDefault(t => string.Equals(t.Item1, artist, StringComparison.Ordinal) && string.Equals(t.Item2, title, StringComparison.Ordinal));
            // A default tuple has a null Item3, so a null here means a cache miss. On a hit the
            // shared cached object takes the current caller's station.
            if (cached.Item3 != null)
            {
                cached.Item3.Station = metadata.Station;
                return cached.Item3;
            }

            bool gateTaken = false;
            try
            {
                // The semaphore is static, so concurrent callers on any instance queue up here.
                // Cancellation while waiting throws before gateTaken is set.
                await metadataGate.WaitAsync(ct).ConfigureAwait(false);
                gateTaken = true;

                // Checked again because another caller may have completed the same lookup while
                // this one was waiting for the gate.
                cached = knownMetadata.FirstOrDefault(t => string.Equals(t.Item1, artist, StringComparison.Ordinal) && string.Equals(t.Item2, title, StringComparison.Ordinal));
                if (cached.Item3 != null)
                {
                    cached.Item3.Station = metadata.Station;
                    return cached.Item3;
                }

                // True means a result was accepted and the text fields were overwritten, even if
                // the artwork download then failed. In that case CoverArt stays null, because the
                // placeholder below is only applied when this returns false.
                bool foundViaItunes = await RetrieveMetadataAsync(metadata, artist, title, metadata.Station, ct).ConfigureAwait(false);


                // Final fallback
                if (!foundViaItunes && metadata.CoverArt == null)
                    metadata.CoverArt = noCoverArtImage;
                

                // Checked before enqueueing, so the queue holds at most six entries. At six, one
                // is dequeued and the new one makes six again; at five, nothing is removed.
                // Unmatched lookups are cached too, with their placeholder art.
                if (knownMetadata.Count > 5)
                    knownMetadata.Dequeue();
                knownMetadata.Enqueue((artist, title, metadata));
            }
            catch (OperationCanceledException)
            {
                // Cancelled and failed lookups are not cached, so the same track is tried again on
                // the next call.
                if (metadata.CoverArt == null)
                    metadata.CoverArt = noCoverArtImage;
            }
            catch (Exception e)
            {
                Trace.TraceError("AudioMetadataRetriever: metadata enrichment failed: " + e.Message);
                if (metadata.CoverArt == null)
                    metadata.CoverArt = noCoverArtImage;
            }
            finally
            {
                // Guards Release for the case where WaitAsync was cancelled before the gate was
                // taken. Only the caller that took the gate releases it.
                if (gateTaken)
                    metadataGate.Release();
            }

            return metadata;
        }

        // ===================== iTunes Search API ========================

        private async Task<bool> RetrieveMetadataAsync(
            AudioMetadata m,
            string artist,
            string track,
            string station,
            CancellationToken ct)
        {
            // Every failure path returns false rather than throwing, which lets the caller fall
            // back to the placeholder.
            try
            {
                if (string.IsNullOrEmpty(artist) || string.IsNullOrEmpty(track))
                    return false;

                // avoid obviously bogus queries
                if (Regex.IsMatch(artist, knownNonTracks, RegexOptions.IgnoreCase))
                    return false;

                // avoid polluting with radio station IDs
                if (!string.IsNullOrEmpty(station))
                {
                    // Skips the lookup when the artist or title contains the station name,
                    // compared after upper-casing both. For example, station "ABC" with title "ABC
                    // Jingle" is not searched.
                    string stUpper = station.ToUpperInvariant();
                    if (artist.ToUpperInvariant().Contains(stUpper) || track.ToUpperInvariant().Contains(stUpper))
                        return false;
                }

                // Artist and title go into one free-text term; the API returns up to 25 song
                // results.
                var combined = WebUtility.UrlEncode($"{artist} {track}");
                string url = $"https://itunes.apple.com/search?term={combined}&entity=song&limit=25";

                string json = null;
                // The request and the body read use a linked token, which follows the caller's
                // token.
                using (var cts = new CancellationTokenSource())
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, ct))
                {
                    var resp = await HttpHelper.Client.GetAsync(url, HttpCompletionOption.ResponseContentRead, linked.Token)
                                                      .ConfigureAwait(false);
                    // A non-success status throws here. The outer catch turns that into false.
                    resp.EnsureSuccessStatusCode();
                    json = await resp.Content.ReadAsStringAsync(linked.Token).ConfigureAwait(false);
                }

                if (string.IsNullOrWhiteSpace(json))
                    return false;

                // Malformed JSON throws and is handled by the outer catch. A missing or empty
                // "results" array means no match.
                var root = JObject.Parse(json);
                var results = root["results"] as JArray;
                if (results == null || results.Count == 0)
                    return false;

                // ---------- Fuzzy best-result selection ----------

                string normInA = Normalize(artist).ToUpperInvariant();
                // Both sides go through the same Normalize and upper-casing, so case, "&" versus
                // "and", and spacing do not lower the score.
                string normInT = Normalize(track).ToUpperInvariant();

                MatchResult bestMatch = null;
                // Starting at MinValue lets the first valid result become the leader. The strict
                // comparison below keeps the earlier result on ties, so the API's order breaks
                // them.
                double bestScore = double.MinValue;

                foreach (var r in results.OfType<JObject>())
                {
                    // Results missing either name become empty strings and are skipped.
                    string rArtist = (r["artistName"]?.Value<string>() ?? string.Empty).Trim();
                    string rTrack = (r["trackName"]?.Value<string>() ?? string.Empty).Trim();

                    if (string.IsNullOrEmpty(rArtist) || string.IsNullOrEmpty(rTrack))
                        continue;

                    string normOutA = Normalize(rArtist).ToUpperInvariant();
                    string normOutT = Normalize(rTrack).ToUpperInvariant();

                    // Strip feat from results track when deciding which side to swap
                    string compOutT = normOutT;
                    // The featured credit is stripped only from the string used for scoring.
                    // FinalTrack below still holds the full result title.
                    var featOut = featRegex.Match(rTrack);
                    if (featOut.Success)
                    {
                        string rTrackNoFeat = featRegex.Replace(rTrack, "").Trim();
                        compOutT = Normalize(rTrackNoFeat).ToUpperInvariant();
                    }

                    // The forward score compares artist with artist and title with title.
                    double forwardScore = CalculateMatchScore(normInA, normInT, normOutA, compOutT);
                    // The reverse score compares the input artist with the result title and the
                    // input title with the result artist. The larger of the two is kept, so feeds
                    // that swap the fields can still match.
                    double reverseScore = CalculateMatchScore(normInA, normInT, compOutT, normOutA);

                    bool shouldSwap = reverseScore > forwardScore;
                    double candidateScore = Math.Max(forwardScore, reverseScore);

                    var candidate = new MatchResult
                    {
                        Result = r,
                        Score = candidateScore,
                        ShouldSwap = shouldSwap,
                        FinalArtist = rArtist,
                        FinalTrack = rTrack
                    };

                    if (candidate.Score > bestScore)
                    {
                        bestScore = candidate.Score;
                        bestMatch = candidate;
                    }
                }

                if (bestMatch == null)
                    return false;

                // The maximum score is 560: 150 + 150 similarity, 30 + 30 substring, 100 + 100
                // exact. For example, similarities of 0.7 on both sides with no bonus give 210,
                // which is rejected. An exact artist alone already gives 280, which is accepted.
                const double MIN_ACCEPT_SCORE = 220.0;
                if (bestScore < MIN_ACCEPT_SCORE)
                {
                    return false;
                }

                string finalArtist = bestMatch.FinalArtist;
                string finalTrack = bestMatch.FinalTrack;
                string collectionName = bestMatch.Result["collectionName"]?.Value<string>();
                // A result without an album leaves Album null. A result without artwork leaves the
                // cover untouched.
                string artwork = bestMatch.Result["artworkUrl100"]?.Value<string>();

                // ---------- ft. artist normalization ----------

                string inputFeats = null;
                var featInArtist = featRegex.Match(finalArtist ?? string.Empty);
                var featInTrack = featRegex.Match(finalTrack ?? string.Empty);

                // The title's credit takes precedence; the artist is searched only when the title
                // has none. For example, artist "A" with title "Song (feat. B)" becomes "A Feat.
                // B" and "Song".
                if (featInTrack.Success)
                {
                    inputFeats = featInTrack.Groups["feat"].Value;
                    finalTrack = featRegex.Replace(finalTrack, "").Trim(); // remove from title
                }
                else if (featInArtist.Success)
                {
                    inputFeats = featInArtist.Groups["feat"].Value;
                    finalArtist = featRegex.Replace(finalArtist, "").Trim();
                }

                // The credit is appended only if the artist text does not already contain it,
                // ignoring case.
                if (!string.IsNullOrEmpty(inputFeats) &&
                    !string.IsNullOrEmpty(finalArtist) &&
                    finalArtist.IndexOf(inputFeats, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    finalArtist = $"{finalArtist} Feat. {inputFeats}";
                }

                // The caller's fields are overwritten with the result's spelling, so the cache and
                // display show the iTunes names.
                m.Artist = finalArtist ?? artist;
                m.Title = finalTrack ?? track;
                m.Album = collectionName;

                // ---------- cover art ----------
                if (!string.IsNullOrEmpty(artwork))
                {
                    // Asks for a larger rendition by rewriting the size token. If the URL lacks
                    // "100x100", the original URL is fetched unchanged.
                    string bigUrl = artwork.Replace("100x100", "600x600");

                    try
                    {
                        using (var resp = await HttpHelper.Client.GetAsync(bigUrl, HttpCompletionOption.ResponseContentRead, ct)
                                                                 .ConfigureAwait(false))
                        {
                            resp.EnsureSuccessStatusCode();
                            byte[] artBytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                            if (artBytes != null && artBytes.Length > 0)
                            {
                                using (var msArt = new MemoryStream(artBytes))
                                {
                                    // Copying into a new Bitmap detaches the image from the
                                    // MemoryStream. GDI+ needs the source stream kept alive, and
                                    // this one is disposed at the end of the using block.
                                    m.CoverArt = new Bitmap(Bitmap.FromStream(msArt));
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // ignore; no cover
                    }
                    catch (Exception e)
                    {
                        Trace.TraceInformation("iTunes artwork download failed: " + e.Message);
                    }
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception e)
            {
                Trace.TraceError("Error retrieving iTunes metadata: " + e.Message);
                return false;
            }
        }




        // ===================== Fuzzy match helpers ========================

        // A lightweight helper class to hold match data easily
        private class MatchResult
        {
            /// <summary>
            /// The raw JSON result is kept so that album and artwork can be read only for the
            /// winning candidate.
            /// </summary>
            public JObject Result { get; set; }
            public double Score { get; set; }
            public bool ShouldSwap { get; set; }
            public string FinalArtist { get; set; }
            public string FinalTrack { get; set; }
        }

        /// <summary>
        /// Compute weighted fuzzy score between (inputArtist, inputTrack) and (resultArtist, resultTrack)
        /// High score is better. Uses n-gram cosine + Jaro-Winkler + substring bonus + exact match bonus.
        /// </summary>
        private static double CalculateMatchScore(string inputArtist, string inputTrack, string resultArtist, string resultTrack)
        {
            // The score is a weighted sum: 150 for each similarity, 30 for each substring match
            // and 100 for each exact match. Each similarity is the larger of the trigram cosine
            // and Jaro-Winkler values.
            double score = 0.0;

            double artistSim = 0.0;
            double trackSim = 0.0;

            // An empty string on either side leaves that similarity at 0.
            if (!string.IsNullOrEmpty(inputArtist) && !string.IsNullOrEmpty(resultArtist))
            {
                double cosine = TextUtilities.NGramTfCosineSimilarity(inputArtist, resultArtist, 3);
                double jw = TextUtilities.JaroWinklerSimilarity(inputArtist, resultArtist, 0.1, 4);
                artistSim = Math.Max(cosine, jw);
            }

            if (!string.IsNullOrEmpty(inputTrack) && !string.IsNullOrEmpty(resultTrack))
            {
                double cosine = TextUtilities.NGramTfCosineSimilarity(inputTrack, resultTrack, 3);
                double jw = TextUtilities.JaroWinklerSimilarity(inputTrack, resultTrack, 0.1, 4);
                trackSim = Math.Max(cosine, jw);
            }

            // Weightings
            score += artistSim * 150;
            score += trackSim * 150;

            // substring bonuses
            if (resultArtist.Contains(inputArtist, StringComparison.OrdinalIgnoreCase) ||
                inputArtist.Contains(resultArtist, StringComparison.OrdinalIgnoreCase))
                score += 30;

            // The substring bonus works in either direction. For example, "SONG" against "SONG
            // REMIX" earns 30 even though the strings differ.
            if (resultTrack.Contains(inputTrack, StringComparison.OrdinalIgnoreCase) ||
                inputTrack.Contains(resultTrack, StringComparison.OrdinalIgnoreCase))
                score += 30;

            // exact match bonus
            if (string.Equals(inputArtist, resultArtist, StringComparison.OrdinalIgnoreCase))
                score += 100;
            // Both exact bonuses are stacked on top of the similarity and substring points.
            // Identical inputs therefore reach the 560 maximum.
            if (string.Equals(inputTrack, resultTrack, StringComparison.OrdinalIgnoreCase))
                score += 100;

            return score;
        }

        



        /// <summary>
        /// Matches a parenthesised "(feat. X)" or "(feat X)" in any case and captures X up to the
        /// closing parenthesis. Forms without parentheses, or "ft.", are not matched.
        /// </summary>
        private static readonly Regex featRegex = new Regex(@"\(feat\.? (?<feat>[^\)]+)\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);


        private static readonly Regex multiWhitespace = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Replaces "&amp;" with "and" and collapses runs of whitespace to single spaces. Null or
        /// empty input becomes an empty string, so callers can upper-case the result without a null
        /// check.
        /// </summary>
        private static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Replace & with 'and', then collapse whitespace
            s = s.Replace("&", "and");
            s = multiWhitespace.Replace(s, " ").Trim();
            return s;
        }


        private static int CalcLevenshteinDistance(string a, string b)
        {
            // Empty input gives int.MaxValue rather than a real distance, so any comparison treats
            // it as maximally different.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
                return int.MaxValue;
            return TextUtilities.CalcLevenshteinDistance(a, b);
        }

        // ==================== IDisposable ========================

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only sets the flag. No resources are released, and the placeholder bitmap remains the
        /// caller's to dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        

        
    }
}
