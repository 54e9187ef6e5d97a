/*
 * Looks up album details and cover art for a playing track through MusicBrainz, and keeps a short
 * queue of recent results. In UpdateCoverArt, lookups run one at a time behind an AutoResetEvent
 * and repeats are answered from the queue. On a miss it calls RetrieveMetadata, which skips
 * unsuitable names, picks the release closest by Levenshtein distance and fetches its front cover.
 * A newer caller raises a shared cancel flag while it waits, so the running lookup does not cache
 * its result. When nothing is found the placeholder image is set, so that metadata is not searched
 * again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using MetaBrainz.MusicBrainz;
using System.Drawing;
using System.Drawing.Imaging;

namespace EliteG19s
{
    public class GracenoteClient
    {
        /// <summary>
        /// Starts signaled so the first caller passes at once; each lookup holds it from WaitOne
        /// until the finally block sets it again.
        /// </summary>
        private readonly AutoResetEvent gracenoteActive = new AutoResetEvent(true);
        private readonly Bitmap noCoverArtImage;
        /// <summary>
        /// Keyed by the trimmed artist and title as they were before the search; the stored
        /// AudioMetadata objects are the ones handed back, so a hit returns that shared instance.
        /// </summary>
        private readonly Queue<(string Artist, string Track, AudioMetadata Metadata)> knownMetadata = new Queue<(string artist, string track, AudioMetadata metadata)>();

        /// <summary>
        /// Cleared by the waiting caller once it holds the event, so it only affects the lookup
        /// that was running while that caller waited.
        /// </summary>
        private bool isCancelSearch = false;
        private readonly string appName;
        private readonly string appVersion;
        private readonly Uri contactUri = new Uri("https://contact.example/EliteG19s");
        private const string knownNonTracks = @"^(targetspot|id\s*[0-9]+)$|galnet";

        public GracenoteClient(EliteG19sOptions options, Bitmap noCoverArtImage)
        {
            this.noCoverArtImage = noCoverArtImage;
            this.appName = EliteG19sOptions.AppName;
            this.appVersion = options.Version;
        }

        /// <summary>
        /// Returns metadata with CoverArt set, or the input unchanged when artist and title are
        /// both null; the result can be a cached instance rather than the argument, so callers must
        /// use the return value.
        /// </summary>
        public AudioMetadata UpdateCoverArt(AudioMetadata metadata)
        {
            if (metadata == null)
            {
                metadata = new AudioMetadata();
            }
            if (metadata.CoverArt != null)
            {
                return metadata;
            }

            try
            {
                // Cancel any active retrievals
                this.isCancelSearch = true;
                this.gracenoteActive.WaitOne();
                this.isCancelSearch = false;

                string artist = metadata.Artist?.Trim();
                string track = metadata.Title?.Trim();

                if (artist == null && track == null)
                {
                    return metadata;
                }

                // Ordinal, case-sensitive match; a miss yields a default tuple whose Metadata is
                // null.
                var knownMeta = this.knownMetadata.FirstOrDefault(t =>
                    string.Equals(t.Artist, artist, StringComparison.Ordinal) &&
                    string.Equals(t.Track, track, StringComparison.Ordinal));
                if (knownMeta.Metadata == null)
                {
                    if (string.IsNullOrEmpty(artist) ||
                        string.IsNullOrEmpty(track))
                    {
                        if (metadata.CoverArt == null)
                        {
                            metadata.CoverArt = noCoverArtImage;
                        }
                    }
                    else
                    {
                        // May overwrite Artist, Title and Album with the matched release's values,
                        // while the cache key stays the original pair.
                        RetrieveMetadata(metadata, artist, track, metadata.Station);
                        if (metadata.CoverArt == null)
                        {
                            metadata.CoverArt = noCoverArtImage;
                        }
                    }
                    if (!this.isCancelSearch)
                    {
                        // Dequeues before enqueueing once more than five entries exist, so the
                        // queue tops out at six: at six, one is dropped and the new entry makes
                        // six again.
                        if (this.knownMetadata.Count > 5)
                        {
                            this.knownMetadata.Dequeue();
                        }
                        this.knownMetadata.Enqueue((artist, track, metadata));
                    }
                }
                else
                {
                    // Prevent endless circles where we reuse old metadata for a different station...
                    knownMeta.Metadata.Station = metadata.Station;
                    // The caller's object is replaced by the cached one, which now carries the
                    // caller's station.
                    metadata = knownMeta.Metadata;
                }
            }
            finally
            {
                this.gracenoteActive.Set();
            }
            return metadata;
        }

        /// <summary>
        /// Writes match data into m; returns true when the input is skipped or a release is chosen,
        /// and false when no release passes the score limit or the search throws.
        /// </summary>
        private bool RetrieveMetadata(AudioMetadata m, string artist, string track, string station)
        {
            try
            {
                if (string.IsNullOrEmpty(artist) ||
                    string.IsNullOrEmpty(track))
                {
                    return true; // Nothing useful for us to find
                }
                if (Regex.IsMatch(artist, knownNonTracks, RegexOptions.IgnoreCase))
                {
                    return true; // Don't bother looking for meaningless data
                }
                if (!string.IsNullOrEmpty(station))
                {
                    station = station.ToUpperInvariant();
                    if (artist.ToUpperInvariant().Contains(station) ||
                        track.ToUpperInvariant().Contains(station))
                    {
                        return true; // Bogus, don't retrieve cover-art based on this
                    }
                }

                var query = new Query(this.appName, this.appVersion, this.contactUri);
                var search = query.FindReleases(track + " " + artist, limit: 25);
                if (search.Results.Any())
                {
                    string t = track.ToUpperInvariant();
                    string a = artist.ToUpperInvariant();

                    int bestResultIdx = -1;
                    // Scores are long because an empty string scores int.MaxValue, and adding two
                    // such scores would overflow int.
                    long bestScore = int.MaxValue;
                    var releases = search.Results;
                    for (int i = 0; i < releases.Count; ++i)
                    {
                        var hit = releases[i].Item;
                        string hitTitle = hit.Title.ToUpperInvariant();
                        string hitArtist = string.Join("", hit.ArtistCredit?.Select(n => n.Name + n.JoinPhrase)).ToUpperInvariant();
                        int distA = CalcLevenshteinDistance(a, hitArtist);
                        int distT = CalcLevenshteinDistance(t, hitTitle);
                        int distAT = CalcLevenshteinDistance(a, hitTitle);
                        int distTA = CalcLevenshteinDistance(t, hitArtist);
                        // The lower of the straight and swapped pairings wins, so reversed tags
                        // still match: artist WATERLOO with title ABBA, against a release WATERLOO
                        // by ABBA, scores 0 through the swapped pair.
                        long scoreTotal = Math.Min((long)distA + distT, (long)distAT + distTA);
                        // A hit counts only if its score is under half its combined title and
                        // artist length: title WATERLOO (8) plus artist ABBA (4) needs a score
                        // under 6.
                        if (scoreTotal < bestScore && scoreTotal < (hitTitle.Length + hitArtist.Length) / 2)
                        {
                            bestResultIdx = i;
                            bestScore = scoreTotal;
                        }
                    }

                    if (bestResultIdx >= 0)
                    {
                        var release = releases[bestResultIdx].Item;
                        
                        m.Artist = string.Join("", release.ArtistCredit?.Select(n => n.Name + n.JoinPhrase));
                        m.Album = release.ReleaseGroup?.Title;
                        m.Title = release.Title;
#pragma warning disable CA1416
                        var cover = new MetaBrainz.MusicBrainz.CoverArt.CoverArt(this.appName, this.appVersion, this.contactUri);
                        try
                        {
                            // Cover failures are only traced; the match still returns true without
                            // CoverArt, and the caller then assigns the placeholder.
                            var image = cover.FetchFront(release.Id);
                            if (image != null)
                            {
                                m.CoverArt = new Bitmap(image.Decode());
                            }
                        }
                        catch (Exception e)
                        {
                            Trace.TraceInformation("Error retrieving cover image for " + m.Title + " by " + m.Artist + ": " + e.Message);
                        }
#pragma warning restore CA1416

                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Error retrieving MetaBrainz data: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Sums upper-cased artist and title distances, crediting a shared prefix: ABC against ABD
        /// has distance 1 and a two-character common prefix, giving max(0, 1 - 2) = 0.
        /// </summary>
        private static int CalcDistance(string artist, string hitArtist, string title, string hitTitle)
        {
            artist = artist.ToUpperInvariant();
            hitArtist = hitArtist.ToUpperInvariant();
            title = title.ToUpperInvariant();
            hitTitle = hitTitle.ToUpperInvariant();

            int distA = CalcLevenshteinDistance(artist, hitArtist);
            if (distA > 0)
            {
                distA -= CountInitialCharactersAlike(artist, hitArtist);
                distA = Math.Max(0, distA);
            }

            int distT = CalcLevenshteinDistance(title, hitTitle);
            if (distT > 0)
            {
                distT -= CountInitialCharactersAlike(title, hitTitle);
                distT = Math.Max(0, distT);
            }

            return distA + distT;
        }

        private static int CountInitialCharactersAlike(string x, string y)
        {
            int i = 0;
            for (int l = Math.Min(x.Length, y.Length); i < l && x[i] == y[i]; ++i)
                ;
            return i;
        }

        /// <summary>
        /// Edit distance counting single-character inserts, deletes and substitutions (KITTEN to
        /// SITTING is 3); an empty or null argument returns int.MaxValue, so an empty field never
        /// looks close.
        /// </summary>
        private static int CalcLevenshteinDistance(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return int.MaxValue;

            int lengthA = a.Length;
            int lengthB = b.Length;
            var distances = new int[lengthA + 1, lengthB + 1];
            for (int i = 0; i <= lengthA; distances[i, 0] = i++)
                ;
            for (int j = 0; j <= lengthB; distances[0, j] = j++)
                ;

            for (int i = 1; i <= lengthA; i++)
                for (int j = 1; j <= lengthB; j++)
                {
                    int cost = b[j - 1] == a[i - 1] ? 0 : 1;
                    distances[i, j] = Math.Min
                        (
                        Math.Min(distances[i - 1, j] + 1, distances[i, j - 1] + 1),
                        distances[i - 1, j - 1] + cost
                        );
                }
            return distances[lengthA, lengthB];
        }
    }
}
