/*
 * Holds what is known about the current track or stream, offers a shared empty instance, and gives
 * value equality over artist, title, album and station.
 */
using EliteG19s.Music;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime;
using System.Security.Authentication.ExtendedProtection;
using Windows.Media;
using static Newtonsoft.Json.Linq.JEnumerable<Newtonsoft.Json.Linq.JToken>;

namespace EliteG19s
{
    public class AudioMetadata
    {
        /// <summary>
        /// One shared instance whose properties are settable, so a change to it is seen by every
        /// user.
        /// </summary>
        public static readonly AudioMetadata EMPTY = new();

        public List<AudioChapter> Chapters { get; set; } = [];
        public AudioMetadata() { }

        public AudioMetadata(string artist, string title, string station)
        {
            Artist = artist;
            Title = title;
            Station = station;
        }

        public string Station { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public string Title { get; set; }
        public Bitmap CoverArt { get; set; }
        public bool FormatVerified { get; set; }

        public override bool Equals(object obj) => Equals(obj as AudioMetadata);

        /// <summary>
        /// Cover art, chapters and FormatVerified are not compared, so entries that differ only in
        /// those are equal.
        /// </summary>
        public bool Equals(AudioMetadata that) =>
                that != null
                && that.Artist == Artist
                && that.Title == Title
                && that.Album == Album
                && that.Station == Station
                ;

        /// <summary>
        /// Uses the same four fields as Equals, so equal objects hash alike. Each field multiplies
        /// the running value by 31 plus its hash, a null field giving a factor of 31, and unchecked
        /// lets the product wrap. Example: all four null gives 23*31^4 = 21240983.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked // Overflow is fine
            {
                int hash = 23;
                hash *= 31 + (Artist?.GetHashCode() ?? 0);
                hash *= 31 + (Title?.GetHashCode() ?? 0);
                hash *= 31 + (Album?.GetHashCode() ?? 0);
                hash *= 31 + (Station?.GetHashCode() ?? 0);
                return hash;
            }
        }

    }
}
