/*
 * Holds a title and an author's display name and sort key.
 */
namespace EliteG19s.Music
{
    public sealed class AudiobookResolvedMetadata
    {
        public string Title { get; set; }
        public string AuthorDisplayName { get; set; }
        public string AuthorSortKey { get; set; }
    }
}
