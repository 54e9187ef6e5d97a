using System;

namespace EliteG19s.Music
{
    /// <summary>
    /// Represents a bookmark in a podcast episode
    /// </summary>
    public class PodcastBookmark
    {
        /// <summary>
        /// Position in episode in milliseconds
        /// </summary>
        public long Position { get; set; }

        /// <summary>
        /// User-defined note/label for the bookmark
        /// </summary>
        public string Note { get; set; }

        /// <summary>
        /// When the bookmark was created
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Get the position as a timespan
        /// </summary>
        public TimeSpan GetPosition() => TimeSpan.FromMilliseconds(Position);
    }
}
