/*
 * Tracks the one audio source that is active and switches between sources: it stops and unhooks
 * the old one, falls back to the Windows media provider or a null provider when none is given, and
 * mirrors play and shuffle state to every regular display and to the system media transport
 * reporter. Provider changes run under one lock, and the change event is raised only after that
 * lock is released. The Windows media provider is created lazily, shared with the screen manager,
 * and can take over when it starts playing while another source is active. Volume, mute and
 * microphone commands act on the active provider and the audio device manager.
 */
using EliteG19s.Animations;
using EliteG19s.Music;
using EliteG19s.Utilities;
using NAudio.CoreAudioApi;
using System;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;

namespace EliteG19s
{
    internal class AudioController : IAudioController
    {
        private readonly ScreenManager _screenManager;
        /// <summary>
        /// Guards AudioProvider and windowsMediaAudioProvider during switches; Monitor locks are
        /// reentrant, so methods that hold it can still call SetAudioProvider.
        /// </summary>
        private readonly object audioproviderLock = new object();
        /// <summary>
        /// The single Windows media provider, also published as the screen manager's
        /// windowsMediaAudioProvider; EnsureWindowsMediaProvider creates it and
        /// DisposeWindowsMediaProvider clears both references.
        /// </summary>
        private WindowsMediaAudioProvider windowsMediaAudioProvider;
        private SystemMediaTransportReporter systemMediaReporter;
        public AudioProvider AudioProvider { get; private set; }
        public AudioStreamer.AudioDeviceManager AudioDeviceManager { get; internal set; }
        public AudioMetadataRetriever AudioMetadataRetriever { get; internal set; }
        public AudioVisualization.FastFourierCollector FastFourierCollector { get; internal set; }
        public MusicPlayer MusicPlayer { get; internal set; }
        public SpotifyManager SpotifyManager { get; internal set; }
        public EliteG19s.Radio.RadioManager RadioManager { get; internal set; }

        public AudioController(ScreenManager screenManager)
        {
            _screenManager = screenManager ?? throw new ArgumentNullException(nameof(screenManager));
        }

        /// <summary>
        /// The handlers read AudioProvider when the event fires, so transport buttons follow later
        /// provider switches; they are not removed here. Play calls Resume while Pause toggles
        /// pause.
        /// </summary>
        internal void SetSystemMediaReporter(SystemMediaTransportReporter reporter)
        {
            systemMediaReporter = reporter;
            if (systemMediaReporter != null)
            {
                systemMediaReporter.PlayRequested += (s, e) => AudioProvider?.Resume();
                systemMediaReporter.PauseRequested += (s, e) => AudioProvider?.TogglePause();
                systemMediaReporter.NextRequested += (s, e) => AudioProvider?.Next();
                systemMediaReporter.PreviousRequested += (s, e) => AudioProvider?.Previous();
            }
        }

        /// <summary>
        /// Installs a provider built elsewhere and takes ownership of it: when Windows media
        /// control is off it is disposed at once. If the old Windows media provider was active, a
        /// null provider is switched in first so the old one is unhooked and deactivated before
        /// disposal; then SetAudioProvider(null) falls back to the Windows media provider again,
        /// which is the new one or, if null was passed, a freshly created one.
        /// </summary>
        internal void InitializeWindowsMediaProvider(WindowsMediaAudioProvider provider)
        {
            lock (audioproviderLock)
            {
                if (!_screenManager.Options.ControlWindowsMedia)
                {
                    provider?.Dispose();
                    return;
                }

                // Passing the provider already held does nothing, so it is neither disposed nor
                // subscribed twice.
                if (ReferenceEquals(windowsMediaAudioProvider, provider)) return;

                bool wasActive = windowsMediaAudioProvider != null && ReferenceEquals(AudioProvider, windowsMediaAudioProvider);
                if (wasActive)
                    SetAudioProvider(new ScreenManager.NullAudioProvider(_screenManager));

                DisposeWindowsMediaProvider();

                windowsMediaAudioProvider = provider;
                _screenManager.windowsMediaAudioProvider = provider;

                if (windowsMediaAudioProvider != null)
                {
                    windowsMediaAudioProvider.PlayStateChanged += OnWindowsMediaPlayStateChanged;
                }

                if (wasActive)
                    SetAudioProvider(null);
            }
        }

        /// <summary>
        /// Makes the given provider active, deactivates the old one, updates the system media
        /// reporter, applies the stored volume and pushes the new state to the displays.
        /// </summary>
        public void SetAudioProvider(AudioProvider newAudioProvider)
        {
            AudioProvider? oldProvider;
            lock (audioproviderLock)
            {
                // Store old provider for change event notification
                oldProvider = AudioProvider;

                // Setting the provider that is already active returns before any cleanup and
                // without raising the change event.
                if (AudioProvider != null && ReferenceEquals(AudioProvider, newAudioProvider))
                {
                    return; // Already set to this provider - no notification needed
                }
                // Handle cleanup of previous provider
                if (AudioProvider != null)
                {
                    // The Windows media provider is not told to stop; like every old provider it
                    // is still unhooked and deactivated.
                    if (AudioProvider is not WindowsMediaAudioProvider)
                        AudioProvider.StopPlayback();
                    AudioProvider.PlayStateChanged -= AudioProvider_PlayStateChanged;
                    AudioProvider.ShuffleChanged -= AudioProvider_ShuffleChanged;
                    AudioProvider.OnDeactivated();
                }

                // Handle null provider or Windows Media provider
                if (newAudioProvider == null)
                {
                    // A null request falls back to the Windows media provider when that option is
                    // on and to a fresh null provider otherwise, so this method never leaves
                    // AudioProvider null.
                    newAudioProvider = _screenManager.Options.ControlWindowsMedia
                        ? EnsureWindowsMediaProvider()
                        : new ScreenManager.NullAudioProvider(_screenManager);
                }
                // The reporter is turned off for the Windows media provider and for a null
                // provider; the check is by type name, so any class named NullAudioProvider
                // counts. For other providers it receives title, artist, album, art and play
                // state.
                if (ReferenceEquals(newAudioProvider, windowsMediaAudioProvider) || newAudioProvider?.GetType().Name == "NullAudioProvider")
                {
                    systemMediaReporter?.SetEnabled(false);
                }
                else
                {
                    systemMediaReporter?.SetEnabled(true);
                    // The art snapshot is disposed when the else block ends, after the reporter
                    // has been given it.
                    using var art = newAudioProvider.GetCurrentArtSnapshot();
                    systemMediaReporter?.UpdateMetadata(
                        newAudioProvider.CurrentTitle,
                        newAudioProvider.CurrentArtist,
                        newAudioProvider.CurrentAlbum,
                        art);
                    systemMediaReporter?.UpdatePlaybackState(newAudioProvider.IsPlaying);
                }

                AudioProvider = newAudioProvider;
                _screenManager.AudioProvider = newAudioProvider;

                // The stored initial volume is clamped to [0, 1] before it is applied: 1.3 becomes
                // 1.0 and -0.2 becomes 0.
                AudioProvider.Volume = Math.Min(1f, Math.Max(0f, _screenManager.Options.InitialVolume));

                AudioProvider.OnActivated();
                // The handlers are called directly once so the displays and reporter show the new
                // provider's state straight away rather than at its next change.
                AudioProvider_PlayStateChanged(AudioProvider, new PlayStateChangedEventArgs(AudioProvider.IsPlaying));
                AudioProvider_ShuffleChanged(AudioProvider, AudioProvider.IsShuffle);

                // Removing before adding leaves exactly one subscription of each handler, even if
                // this provider was subscribed before.
                AudioProvider.PlayStateChanged -= AudioProvider_PlayStateChanged;
                AudioProvider.PlayStateChanged += AudioProvider_PlayStateChanged;
                AudioProvider.ShuffleChanged -= AudioProvider_ShuffleChanged;
                AudioProvider.ShuffleChanged += AudioProvider_ShuffleChanged;
            }
            // Notify listeners of provider change (outside lock to prevent deadlock)
            _screenManager.RaiseAudioProviderChanged(oldProvider, AudioProvider);
        }

        /// <summary>
        /// Stores the option and applies it at once. Turning it off moves an active Windows media
        /// provider aside to a null provider before disposing it; turning it on creates the
        /// provider if needed and makes it active only when nothing or a null provider is active,
        /// so another active source keeps playing.
        /// </summary>
        internal void SetControlWindowsMedia(bool enabled)
        {
            lock (audioproviderLock)
            {
                _screenManager.Options.ControlWindowsMedia = enabled;

                if (!enabled)
                {
                    if (ReferenceEquals(AudioProvider, windowsMediaAudioProvider))
                        SetAudioProvider(new ScreenManager.NullAudioProvider(_screenManager));
                    DisposeWindowsMediaProvider();
                    return;
                }

                EnsureWindowsMediaProvider();
                if (AudioProvider == null || AudioProvider is ScreenManager.NullAudioProvider)
                    SetAudioProvider(null);
            }
        }

        /// <summary>
        /// Creates the Windows media provider on first use, publishes it to the screen manager and
        /// subscribes to its play state; later calls return the same instance. Both callers hold
        /// the lock.
        /// </summary>
        private WindowsMediaAudioProvider EnsureWindowsMediaProvider()
        {
            if (windowsMediaAudioProvider == null)
            {
                windowsMediaAudioProvider = new WindowsMediaAudioProvider(_screenManager);
                _screenManager.windowsMediaAudioProvider = windowsMediaAudioProvider;
                windowsMediaAudioProvider.PlayStateChanged += OnWindowsMediaPlayStateChanged;
            }
            return windowsMediaAudioProvider;
        }

        /// <summary>
        /// Unsubscribes before disposing so the old provider cannot trigger a takeover, and clears
        /// the screen manager's reference only if it still points to this provider.
        /// </summary>
        private void DisposeWindowsMediaProvider()
        {
            if (windowsMediaAudioProvider == null)
                return;

            windowsMediaAudioProvider.PlayStateChanged -= OnWindowsMediaPlayStateChanged;
            WindowsMediaAudioProvider provider = windowsMediaAudioProvider;
            windowsMediaAudioProvider = null;
            if (ReferenceEquals(_screenManager.windowsMediaAudioProvider, provider))
                _screenManager.windowsMediaAudioProvider = null;
            provider.Dispose();
        }

        /// <summary>
        /// Pushes the shuffle flag to the window of each regular display.
        /// </summary>
        private void AudioProvider_ShuffleChanged(object sender, bool shuffle)
        {
            foreach (var d in _screenManager.Displays.OfType<RegularDisplay>())
            {
                d.Window.IsShuffle = shuffle;
            }
        }

        /// <summary>
        /// Lets Windows media take over when it starts playing while another source is active.
        /// Events from a provider that is no longer the current Windows media one are ignored; the
        /// active source is paused with TogglePause and then replaced.
        /// </summary>
        internal void OnWindowsMediaPlayStateChanged(object sender, PlayStateChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, windowsMediaAudioProvider)) return;
            if (!ShouldExternalMediaTakeOver(_screenManager.Options.ControlWindowsMedia, e.IsPlaying, AudioProvider, windowsMediaAudioProvider)) return;

            // Pause the active provider before handing control to Windows Media.
            if (e.IsPlaying && AudioProvider != null && !ReferenceEquals(AudioProvider, windowsMediaAudioProvider))
            {
                AudioProvider.TogglePause();
                SetAudioProvider(windowsMediaAudioProvider);
            }
        }

        /// <summary>
        /// Decision used by the handler above: true only when control is on, playback has started,
        /// a provider is active and that provider is not the Windows media one. Example: control
        /// on, playing, a music player active gives true; the same with the Windows media provider
        /// active gives false.
        /// </summary>
        internal static bool ShouldExternalMediaTakeOver(
            bool controlWindowsMedia,
            bool isPlaying,
            AudioProvider? activeProvider,
            AudioProvider windowsMediaProvider)
        {
            return controlWindowsMedia
                && isPlaying
                && activeProvider != null
                && !ReferenceEquals(activeProvider, windowsMediaProvider);
        }

        /// <summary>
        /// When the active provider is a null provider, judged by type name, every regular display
        /// disables its audio buttons whatever the event says; otherwise the displays show the
        /// event's playing flag.
        /// </summary>
        private void AudioProvider_PlayStateChanged(object sender, PlayStateChangedEventArgs args)
        {
            bool isNull = AudioProvider?.GetType().Name == "NullAudioProvider";
            foreach (var d in _screenManager.Displays.OfType<RegularDisplay>())
            {
                if (isNull)
                    d.Window.SetAllAudioButtonsDisabled();
                else
                    d.Window.IsAudioPlaying = args.IsPlaying;
            }
            // Forward playback state to Windows SMTC, except when the Windows
            // Media transport is itself the provider.
            if (AudioProvider != null && !ReferenceEquals(AudioProvider, windowsMediaAudioProvider))
            {
                systemMediaReporter?.UpdatePlaybackState(args.IsPlaying);
            }
        }

        /// <summary>
        /// While muted, a volume press only unmutes, resumes traffic listening and shows the mute
        /// message, leaving the level as it was. Otherwise the new level comes from the stored
        /// initial volume, not the provider's, clamped to [0, 1] and rounded to two places, then
        /// stored and applied. Example: 0.95 + 0.1 gives 1.0; 0.05 - 0.01 gives 0.04.
        /// </summary>
        public void ChangeVolume(float delta)
        {
            if (AudioProvider.IsMuted)
            {
                AudioProvider.Mute(false, 0);
                _screenManager.SpaceTrafficManager.SetListening(true);
                _screenManager.ShowMessage<SoundMutedAnimation, SoundMutedAnimation.Mono>();
                return;
            }
            float volume = (float)Math.Round(Math.Min(1, Math.Max(0, _screenManager.Options.InitialVolume + delta)),2);
            _screenManager.Options.InitialVolume = volume;
            AudioProvider.Volume = volume;

            _screenManager.ShowMessage<VolumeChangedAnimation, VolumeChangedAnimation.Mono>(volume, "Media Volume");
        }

        /// <summary>
        /// Steps by 0.01 below 0.1 and by 0.1 from there up, judged from the provider's rounded
        /// volume. Example: 0.09 goes to 0.10, and 0.10 goes to 0.20.
        /// </summary>
        public void VolumeUp()
        {
            float volume = (float)Math.Round(AudioProvider.Volume,2);
            float delta = volume < 0.1f ? 0.01f : 0.1f;
            ChangeVolume(delta);
        }

        /// <summary>
        /// Uses &lt;= where VolumeUp uses &lt;, so 0.10 steps down by 0.01 to 0.09 and 0.20 steps
        /// down by 0.1 to 0.10, letting the two directions retrace each other around 0.1.
        /// </summary>
        public void VolumeDown()
        {
            float volume = (float)Math.Round(AudioProvider.Volume, 2);
            float delta = volume <= 0.1f ? 0.01f : 0.1f;
            ChangeVolume(-delta);
        }

        /// <summary>
        /// Toggles the provider's mute and, separately, the space traffic listening state, then
        /// shows the mute message.
        /// </summary>
        public void Mute()
        {
            AudioProvider.Mute(!AudioProvider.IsMuted);
            _screenManager.SpaceTrafficManager.ToggleListening();
            _screenManager.ShowMessage<SoundMutedAnimation, SoundMutedAnimation.Mono>();
        }

        /// <summary>
        /// Flips each device role's microphone mute from that role's own current state, so roles
        /// that differ before the call still differ after it.
        /// </summary>
        public void MuteMicrophone()
        {
            foreach (Role role in Enum.GetValues<Role>())
            {
                AudioDeviceManager.MuteMicrophone(role, !AudioDeviceManager.IsMicrophoneMuted(role));
            }
        }
    }
}
