using System.Windows.Forms;
using EliteG19s.Spotify;

namespace EliteG19s.Windows
{
    internal class SpotifyPlaylistEditorForm : EditorFormBase
    {
        private readonly SpotifyPlaylist playlist;
        private readonly TextBox txtName;
        private readonly TextBox txtLink;

        public SpotifyPlaylistEditorForm(SpotifyPlaylist playlist) : base("Edit playlist")
        {
            this.playlist = playlist;
            txtName = AddField("Name", playlist.Name);
            txtLink = AddField("Playlist link", playlist.SpotifyLink);
        }

        protected override void Apply()
        {
            playlist.Name = txtName.Text;
            playlist.SpotifyLink = txtLink.Text.Trim();
        }
    }
}
