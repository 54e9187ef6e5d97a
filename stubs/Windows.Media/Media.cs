// Stand-in for the WinRT media session APIs: the global media transport session manager (Windows.Media.Control) and
// the system media transport controls of a MediaPlayer (Windows.Media, Windows.Media.Playback). WinRT does not exist
// on this system, so requesting the session manager and creating a MediaPlayer both report "not available".
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Media
{
    public enum MediaPlaybackType { Unknown, Music, Video, Image }

    public enum MediaPlaybackStatus { Closed, Changing, Stopped, Playing, Paused }

    public sealed class MusicDisplayProperties
    {
        public string Title { get; set; } = "";
        public string Artist { get; set; } = "";
        public string AlbumTitle { get; set; } = "";
    }

    public sealed class SystemMediaTransportControlsDisplayUpdater
    {
        internal SystemMediaTransportControlsDisplayUpdater()
        {
        }

        public MediaPlaybackType Type { get; set; }
        public MusicDisplayProperties MusicProperties { get; } = new();
        public RandomAccessStreamReference? Thumbnail { get; set; }
        public void ClearAll() => throw WinRT.NotAvailable(nameof(SystemMediaTransportControls));
        public void Update() => throw WinRT.NotAvailable(nameof(SystemMediaTransportControls));
    }

    public sealed class SystemMediaTransportControls
    {
        internal SystemMediaTransportControls()
        {
        }

        public bool IsEnabled { get; set; }
        public bool IsPlayEnabled { get; set; }
        public bool IsPauseEnabled { get; set; }
        public bool IsNextEnabled { get; set; }
        public bool IsPreviousEnabled { get; set; }
        public MediaPlaybackStatus PlaybackStatus { get; set; }
        public SystemMediaTransportControlsDisplayUpdater DisplayUpdater { get; } = new();
    }
}

namespace Windows.Media.Playback
{
    public sealed class MediaPlaybackCommandManager
    {
        internal MediaPlaybackCommandManager()
        {
        }

        public bool IsEnabled { get; set; }
        public event TypedEventHandler<MediaPlaybackCommandManager, EventArgs>? PlayReceived;
        public event TypedEventHandler<MediaPlaybackCommandManager, EventArgs>? PauseReceived;
        public event TypedEventHandler<MediaPlaybackCommandManager, EventArgs>? NextReceived;
        public event TypedEventHandler<MediaPlaybackCommandManager, EventArgs>? PreviousReceived;
    }

    public sealed class MediaPlayer : IDisposable
    {
        public MediaPlayer() => throw WinRT.NotAvailable(nameof(MediaPlayer));
        public MediaPlaybackCommandManager CommandManager { get; } = new();
        public SystemMediaTransportControls SystemMediaTransportControls { get; } = new();
        public void Dispose()
        {
        }
    }
}

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

    public sealed class CurrentSessionChangedEventArgs
    {
    }

    public sealed class SessionsChangedEventArgs
    {
    }

    public sealed class PlaybackInfoChangedEventArgs
    {
    }

    public sealed class MediaPropertiesChangedEventArgs
    {
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        private GlobalSystemMediaTransportControlsSessionPlaybackInfo()
        {
        }

        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties
    {
        private GlobalSystemMediaTransportControlsSessionTimelineProperties()
        {
        }

        public TimeSpan Position { get; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        private GlobalSystemMediaTransportControlsSessionMediaProperties()
        {
        }

        public string Title { get; } = "";
        public string Artist { get; } = "";
        public string AlbumTitle { get; } = "";
        public MediaPlaybackType? PlaybackType { get; }
        public IRandomAccessStreamReference? Thumbnail { get; }
    }

    public sealed class GlobalSystemMediaTransportControlsSession
    {
        private GlobalSystemMediaTransportControlsSession()
        {
        }

        public string SourceAppUserModelId { get; } = "";
        public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, MediaPropertiesChangedEventArgs>? MediaPropertiesChanged;
        public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, PlaybackInfoChangedEventArgs>? PlaybackInfoChanged;
        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() => throw NotAvailable();
        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() => throw NotAvailable();
        public AsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() => throw NotAvailable();
        public AsyncOperation<bool> TryTogglePlayPauseAsync() => throw NotAvailable();
        public AsyncOperation<bool> TryPlayAsync() => throw NotAvailable();
        public AsyncOperation<bool> TryStopAsync() => throw NotAvailable();
        public AsyncOperation<bool> TrySkipNextAsync() => throw NotAvailable();
        public AsyncOperation<bool> TrySkipPreviousAsync() => throw NotAvailable();
        public AsyncOperation<bool> TryChangePlaybackPositionAsync(long requestedPlaybackPosition) => throw NotAvailable();
        private static PlatformNotSupportedException NotAvailable() => WinRT.NotAvailable("The media session");
    }

    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        private GlobalSystemMediaTransportControlsSessionManager()
        {
        }

        /// <summary>Fails: there is no system media session service here.</summary>
        public static AsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() =>
            new(Task.FromException<GlobalSystemMediaTransportControlsSessionManager>(WinRT.NotAvailable("The system media session manager")));

        public event TypedEventHandler<GlobalSystemMediaTransportControlsSessionManager, CurrentSessionChangedEventArgs>? CurrentSessionChanged;
        public event TypedEventHandler<GlobalSystemMediaTransportControlsSessionManager, SessionsChangedEventArgs>? SessionsChanged;
        public GlobalSystemMediaTransportControlsSession? GetCurrentSession() => null;
        public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions() => Array.Empty<GlobalSystemMediaTransportControlsSession>();
    }
}
