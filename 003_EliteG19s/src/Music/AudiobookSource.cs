namespace EliteG19s.Music
{
    /// <summary>
    /// Filesystem candidate produced before format/tag extraction. Keeping this model
    /// separate from Track lets the scanner be unit-testable without opening audio files,
    /// and lets the UI show a stable "not yet indexed" state while metadata loading is
    /// still in progress.
    /// </summary>
    public sealed class AudiobookSource
    {
        /// <summary>
        /// Id is the full file or folder path, so it is unique within one scan.
        /// </summary>
        public string Id { get; set; }
        public AudiobookSourceType SourceType { get; set; }
        public string RootPath { get; set; }
        /// <summary>
        /// Defaults to empty, never null. A folder source lists its files in playback order.
        /// </summary>
        public IReadOnlyList<string> PlayableFiles { get; set; } = Array.Empty<string>();
    }
}
