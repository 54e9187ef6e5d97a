/*
 * Holds a podcast list and string-keyed music folders, both starting empty so neither is null.
 */
using System.Collections.Generic;
using LiteDB;

namespace EliteG19s.Memories
{
    public class LegacyMusicCache
    {
        public List<EliteG19s.Music.Podcast> Podcasts { get; set; } = new List<EliteG19s.Music.Podcast>();
        /// <summary>
        /// Json.NET reads and writes this property under the key MusicFolders.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("MusicFolders")]
        public Dictionary<string, EliteG19s.Music.MusicFolder> Folders { get; set; } = new Dictionary<string, EliteG19s.Music.MusicFolder>();
    }
}
