/*
 * Holds one chapter's title, optional time and byte bounds, artwork and link, and wraps a chapter
 * in event arguments so a chapter change can be raised as an event.
 */
namespace EliteG19s.Music
{
    using System.Drawing;

    public class AudioChapter
    {
        public string Id { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Every bound is nullable, so a chapter may carry time bounds, byte bounds, both or
        /// neither.
        /// </summary>
        public long? StartMilliseconds { get; set; }
        public long? EndMilliseconds { get; set; }
        public long? StartByteOffset { get; set; }
        public long? EndByteOffset { get; set; }
        public Bitmap Artwork { get; set; }
        public string ArtworkCachePath { get; set; }
        public string Url { get; set; }
    }

    public class ChapterChangedEventArgs : EventArgs
    {
        public AudioChapter Chapter { get; }

        public ChapterChangedEventArgs(AudioChapter chapter)
        {
            Chapter = chapter;
        }
    }
}
