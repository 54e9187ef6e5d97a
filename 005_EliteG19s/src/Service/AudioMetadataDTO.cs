/*
 * Plain holder for now-playing details, filled by GetWhatsPlaying from the host's JSON result.
 */
namespace EliteG19s.Service
{
    public class AudioMetadataDTO
    {
        public string Station { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public string Title { get; set; }
        public byte[] CoverArt { get; set; }
    }
}
