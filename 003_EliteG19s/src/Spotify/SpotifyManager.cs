using System.Diagnostics;
using EliteG19s.Spotify;

namespace EliteG19s
{
    /// <summary>
    /// The music service connection. Playing needs the service's sign-in and player, which this
    /// build cannot reach, so it never signs in: it lists the configured playlists while enabled
    /// and reports that nothing can be played.
    /// </summary>
    public class SpotifyManager
    {
        private readonly ScreenManager screenManager;
        private volatile bool isStarted;

        public SpotifyManager(ScreenManager screenManager)
        {
            this.screenManager = screenManager;
        }

        /// <summary>True while started with the service enabled in the options.</summary>
        public bool IsAvailable => isStarted && screenManager?.Options?.Spotify?.Enabled == true;

        public bool IsLoggedIn => false;

        /// <summary>Name of the playlist playing; null while nothing plays.</summary>
        public string CurrentPlaylist { get; private set; }

        public void Start()
        {
            if (screenManager?.Options?.Spotify?.Enabled != true)
                return;
            isStarted = true;
            Trace.TraceInformation("SpotifyManager: the music service is not signed in; its playlists cannot be played.");
        }

        public void Stop()
        {
            isStarted = false;
            CurrentPlaylist = null;
        }

        public void BeginAppShutdown() => isStarted = false;

        public Task<IEnumerable<SpotifyPlaylist>> GetPlaylists()
            => Task.FromResult<IEnumerable<SpotifyPlaylist>>(screenManager?.Options?.SpotifyPlaylists?.ToList() ?? new List<SpotifyPlaylist>());

        public Task Play(string playlistName)
        {
            Trace.TraceWarning($"SpotifyManager: cannot play '{playlistName}', the music service is not signed in.");
            return Task.CompletedTask;
        }

        public Task StopPlayback()
        {
            CurrentPlaylist = null;
            return Task.CompletedTask;
        }

        /// <summary>No media session belongs to the music service's player while it is not signed in.</summary>
        public bool OwnsInternalMediaSession(string sourceAppUserModelId) => false;
    }
}
