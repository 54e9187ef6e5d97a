namespace EliteG19s.Spotify
{
    /// <summary>
    /// A music service playlist or album offered in the menus: the name shown and its link
    /// (a service URI or web URL).
    /// </summary>
    public class SpotifyPlaylist
    {
        public string Name { get; set; }
        public string SpotifyLink { get; set; }
    }
}
