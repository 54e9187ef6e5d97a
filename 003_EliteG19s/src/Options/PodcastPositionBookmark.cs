using System;

namespace EliteG19s.Options
{
    /// <summary>
    /// Represents a bookmark in a podcast episode with position information
    /// </summary>
    public class PodcastPositionBookmark
    {
        /// <summary>
        /// The title of the podcast episode
        /// </summary>
        public string EpisodeTitle { get; set; }

        /// <summary>
        /// The URL of the podcast episode
        /// </summary>
        public Uri? EpisodeUrl { get; set; }

        /// <summary>
        /// The position in the episode where playback was saved (in milliseconds)
        /// </summary>
        public long Position { get; set; }

        /// <summary>
        /// Timestamp of when the position was saved
        /// </summary>
        public DateTime SavedAt { get; set; }

        /// <summary>
        /// Get the position as a timespan
        /// </summary>
        public TimeSpan GetPosition() => TimeSpan.FromMilliseconds(Position);

        /// <summary>
        /// Set the position from a timespan
        /// </summary>
        public void SetPosition(TimeSpan position) => Position = (long)position.TotalMilliseconds;

        /// <summary>
        /// Optional note/label for the bookmark
        /// </summary>
        public string Note { get; set; }
    }
}
