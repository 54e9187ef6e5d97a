/*
 * Shapes the JSON cache of podcast feeds and per-folder playback state, read and written with
 * Newtonsoft.Json. Properties marked Required.Always must be present and non-null in the file or
 * deserialization throws; the others fall back to defaults.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace EliteG19s.Music
{
    public class MusicCache
    {
        [JsonProperty("Podcasts", Required = Required.Always)]
        public List<CachedPodcast> Podcasts { get; set; } = new List<CachedPodcast>();
        /// <summary>
        /// Stored under MusicFolders, not Folders; several JSON names here differ from the property
        /// names, so renaming a property leaves the file format unchanged.
        /// </summary>
        [JsonProperty("MusicFolders", Required = Required.Always)]
        public Dictionary<string, CachedMusicFolder> Folders { get; set; } = new Dictionary<string, CachedMusicFolder>();
    }

    public class CachedPodcast
    {
        [JsonProperty("Url", Required = Required.Always)]
        public Uri Url { get; set; }
        [JsonProperty("Title")]
        public string Title { get; set; }
        [JsonProperty("Folder")]
        public string Folder { get; set; }
        [JsonProperty("LastDownload")]
        public DateTime LastDownloaded { get; set; }
        /// <summary>
        /// Has no initializer, so a file without Episodes leaves this null.
        /// </summary>
        [JsonProperty("Episodes")]
        public List<CachedPodcastEpisode> CachedEpisodes { get; set; }

    }

    public class CachedPodcastEpisode
    {
        [JsonProperty("Url", Required = Required.Always)]
        public Uri Url { get; set; }
        [JsonProperty("Date", Required = Required.Always)]
        public DateTimeOffset Date { get; set; }
        [JsonProperty("Title")]
        public string Title { get; set; }
        [JsonProperty("Path")]
        public string Path { get; set; }
        [JsonProperty("Pos")]
        public long? Position { get; set; }
        [JsonProperty("LastPlayed")]
        public DateTime LastPlayed { get; set; }
    }


    public class CachedMusicFolder
    {
        [JsonProperty("CurrentlyPlaying", Required = Required.Always)]
        public string CurrentlyPlaying { get; set; }

        /// <summary>
        /// Nullable in C#, but Required.Always still rejects a null in the JSON.
        /// </summary>
        [JsonProperty("CurrentPos", Required = Required.Always)]
        public long? CurrentPosition { get; set; }

        [JsonProperty("LastPlayed", Required = Required.Always)]
        public DateTime LastPlayed { get; set; }
    }
}
