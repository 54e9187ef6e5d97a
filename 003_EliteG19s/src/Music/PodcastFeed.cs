/*
 * In-memory podcast feed: the URL is given at construction, with title, cache folder and download
 * time, and the episode list starts empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using EliteG19s.Utilities;
using Newtonsoft.Json;

namespace EliteG19s.Music
{
    public class PodcastFeed
    {
        public Uri Url { get; set; }
        public string Title { get; set; }
        public string CacheFolder { get; set; }
        public DateTime LastDownloaded { get; set; }
        public List<PodcastEpisode> Episodes { get; set; } = new List<PodcastEpisode>();

        public PodcastFeed(Uri url)
        {
            this.Url = url;
        }
    }
}
