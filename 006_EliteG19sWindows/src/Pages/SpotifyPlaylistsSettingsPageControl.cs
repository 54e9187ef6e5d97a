/*
 * Binds the Spotify playlist page of the settings wizard to the options. LoadFromOptions fills the
 * reorderable list from options.SpotifyPlaylists and hooks its add and edit events, and
 * ApplyToOptions writes the list back. Between those calls the list control holds the rows, so
 * edits in progress live in its items and their order, not in the options. Adding a row goes
 * through CreatingItem, which supplies a placeholder playlist. Editing opens a modal editor whose
 * result decides whether the row is refreshed or flagged for deletion.
 */
using System.Diagnostics;

using EliteG19s.Memories;
using EliteG19s.Spotify;
using EliteG19s.Windows.Controls;
using EliteG19s.Windows.PageBinders;

namespace EliteG19s.Windows.Pages
{
    internal partial class SpotifyPlaylistsSettingsPageControl : UserControl, ISettingsWizardPageBinder
    {
        public SpotifyPlaylistsSettingsPageControl()
        {
            InitializeComponent();
        }

        public InfoControl HelpControl
        {
            get { return this.infoSpotifyHelp; }
        }

        public ReorderableListControl<SpotifyPlaylistListItem, SpotifyPlaylist> SpotifyPlaylistsList
        {
            get { return this.lstSpotifyPlaylists; }
        }

        public void LoadFromOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            try
            {
                // When the options carry no playlist list, an empty one is used so the add and edit
                // handlers below are still set up.
                if (SpotifyPlaylistsList != null)
                {
                    // Each playlist in the options is wrapped in a SpotifyPlaylistListItem by the
                    // factory passed here.
                    SpotifyPlaylistsList.SetItems(
                        options.SpotifyPlaylists,
                        playlist => new SpotifyPlaylistListItem(playlist));

                    SpotifyPlaylistsList.CreatingItem += (s, ea) =>
                    {
                        ea.CreatedItem = new SpotifyPlaylistListItem(new SpotifyPlaylist() { Name = "New Playlist", SpotifyLink = string.Empty });
                    };

                    SpotifyPlaylistsList.EditingItem += (s, ea) =>
                    {
                        SpotifyPlaylistListItem? item = ea.Item;

                        // With no item under edit, the handler returns without setting Handled.
                        if (item == null)
                        {
                            return;
                        }

                        using SpotifyPlaylistEditorForm editor = new(item.Playlist);

                        // The dialog is modal and owned by the form that hosts this page. On OK
                        // the bindings are reset so the edited row redraws with the playlist's
                        // current values.
                        if (editor.ShowDialog(FindForm()) == DialogResult.OK)
                        {
                            SpotifyPlaylistsList.Items.ResetBindings();
                            ea.Handled = true;
                            return;
                        }

                        // A dialog closed other than with OK can still ask for deletion. The
                        // request is passed back on the event args for the list to act on.
                        if (editor.DeleteRequested)
                        {
                            ea.DeleteRequested = true;
                            ea.Handled = true;
                            return;
                        }

                        // Cancelling without deletion is also marked handled, with no change
                        // requested.
                        ea.Handled = true;
                    };
                }
            }
            catch (Exception error)
            {
                // Failures while filling the list are only traced, so LoadFromOptions does not
                // throw.
                Trace.TraceInformation(error.ToString());
            }
        }

        public void ApplyToOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            // An existing list is reused when present. It is emptied and then refilled from the
            // rows in the list's item order, so reordering in the control changes the saved order.
            options.SpotifyPlaylists ??= new List<SpotifyPlaylist>();

            options.SpotifyPlaylists.Clear();

            foreach (SpotifyPlaylistListItem playlistItem in this.SpotifyPlaylistsList.Items)
            {
                // Rows without a playlist are skipped rather than saved as null entries.
                if (playlistItem?.Playlist != null)
                {
                    options.SpotifyPlaylists.Add(playlistItem.Playlist);
                }
            }
        }
    }
}
