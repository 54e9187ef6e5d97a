/*
 * Adapts a SpotifyPlaylist to a reorderable list, passing Name reads and writes through so a
 * rename in the list edits the wrapped playlist directly.
 */
using EliteG19s.Spotify;

namespace EliteG19s.Windows.Controls
{
    public class SpotifyPlaylistListItem : IReorderableListItem<SpotifyPlaylist>
    {
        public SpotifyPlaylist Playlist { get; set; }

        public SpotifyPlaylistListItem()
        {
            Playlist = new SpotifyPlaylist();
        }

        public SpotifyPlaylistListItem(SpotifyPlaylist pl)
        {
            // A null argument is replaced by a new SpotifyPlaylist, so the wrapper starts with a
            // playlist.
            Playlist = pl ?? new SpotifyPlaylist();
        }

        public string Name
        {
            get => Playlist?.Name;
            // Writes are ignored if Playlist has been set to null.
            set { if (Playlist != null) Playlist.Name = value; }
        }

        public SpotifyPlaylist Value => Playlist;

        public override string ToString() => Name ?? base.ToString();
    }
}
