/*
 * Maps the four check boxes of the Spotify settings page to options.Spotify in both directions.
 * LoadFromOptions reads the flags into the boxes, and ApplyToOptions writes the boxes back,
 * creating the SpotifyOptions object when it is absent. The "Use Spotify App" box is the inverse
 * of UseInternalPlayer, so checking it stores false. Errors in either direction are traced rather
 * than thrown.
 */
using System.Diagnostics;

using EliteG19s.Memories;
using EliteG19s.Options;
using EliteG19s.Windows.Controls;
using EliteG19s.Windows.PageBinders;

namespace EliteG19s.Windows.Pages
{
    internal partial class SpotifySettingsPageControl : UserControl, ISettingsWizardPageBinder
    {
        public SpotifySettingsPageControl()
        {
            InitializeComponent();
        }

        public InfoControl HelpControl
        {
            get { return this.infoSpotifyHelp2; }
        }

        public EliteCheckBox SpotifyEnabledCheckBox
        {
            get { return this.chkSpotifyEnabled; }
        }

        public EliteCheckBox SpotifyLoginOnStartupCheckBox
        {
            get { return this.chkSpotifyLoginOnStartup; }
        }

        public EliteCheckBox UseExternalSpotifyAppCheckBox
        {
            get { return this.chkUseExternalSpotifyApp; }
        }

        public EliteCheckBox SpotifyRetrievePlaylistsCheckBox
        {
            get { return this.chkSpotifyRetrievePlaylists; }
        }

        public void LoadFromOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            try
            {
                // When there is no Spotify section, each box reads as unchecked.
                SpotifyEnabledCheckBox.Checked = options.Spotify?.Enabled ?? false;
                SpotifyLoginOnStartupCheckBox.Checked = options.Spotify?.LoginOnStartup ?? false;
                // The comparison is with == false, so a missing section leaves the external-app
                // box unchecked, which ApplyToOptions turns back into UseInternalPlayer = true.
                UseExternalSpotifyAppCheckBox.Checked = options.Spotify?.UseInternalPlayer == false;
                SpotifyRetrievePlaylistsCheckBox.Checked = options.Spotify?.LoadOwnPlaylists ?? false;
            }
            catch (Exception error)
            {
                Trace.TraceInformation(error.ToString());
            }
        }

        public void ApplyToOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            try
            {
                // Example: loading with no section and applying unchanged yields Enabled false,
                // LoginOnStartup false, UseInternalPlayer true and LoadOwnPlaylists false.
                options.Spotify ??= new SpotifyOptions();
                options.Spotify.Enabled = SpotifyEnabledCheckBox.Checked;
                options.Spotify.LoginOnStartup = SpotifyLoginOnStartupCheckBox.Checked;
                // Negating here undoes the inversion made at load, so a round trip keeps the
                // stored value.
                options.Spotify.UseInternalPlayer = !UseExternalSpotifyAppCheckBox.Checked;
                options.Spotify.LoadOwnPlaylists = SpotifyRetrievePlaylistsCheckBox.Checked;
            }
            catch (Exception error)
            {
                Trace.TraceInformation(error.ToString());
            }
        }
    }
}
