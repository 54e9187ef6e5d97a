/*
 * Manages internet radio playback for the screen manager. It keeps a circular list of stations
 * loaded from options, starts and stops streams through an AudioStreamManager, and exposes the
 * result to the rest of the program through a nested AudioProvider. Every Play and StopPlayback
 * bumps a shared generation counter and checks it between steps and inside stream callbacks, so a
 * call overtaken by a newer one stops making changes. One lock guards the current station and the
 * playing flag, and another keeps stream starts and stops from overlapping.
 */
using AudioStreamer;
using EliteG19s.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace EliteG19s.Radio
{
    public class RadioManager : IDisposable
    {
        public delegate void StationPlayingEventHandler(object sender, StationPlayingEventArgs e);
        /// <summary>
        /// Raised after a station is chosen and before its stream starts, and again after a stop
        /// with Station left null.
        /// </summary>
        public event StationPlayingEventHandler? OnStationPlaying;

        private readonly ScreenManager screenManager;
        private readonly AudioStreamManager audioStreamManager;
        private readonly RadioAudioProvider audioProvider;
        /// <summary>
        /// playbackLock guards stationPlaying and the provider's playing flag; streamTransitionLock
        /// keeps StartStream and StopPlayback on the stream manager from running at once.
        /// </summary>
        private readonly object playbackLock = new();
        private readonly object streamTransitionLock = new();

        /// <summary>
        /// Incremented by every Play and StopPlayback; an operation goes on only while the counter
        /// still equals the value it took. For example, Play takes 5, a Stop raises it to 6, and
        /// Play's remaining steps return.
        /// </summary>
        private long playbackGeneration;
        /// <summary>
        /// Node in Stations for the current station, so Next and Previous can step from it; null
        /// when stopped.
        /// </summary>
        private LinkedListNode<RadioStation>? stationPlaying;

        public LinkedList<RadioStation> Stations { get; set; }

        public RadioStation? StationPlaying
        {
            get
            {
                lock (playbackLock)
                {
                    return stationPlaying?.Value;
                }
            }
        }

        public RadioManager(ScreenManager screenManager)
        {
            this.screenManager = screenManager ?? throw new ArgumentNullException(nameof(screenManager));
            audioStreamManager = new AudioStreamManager();
            audioProvider = new RadioAudioProvider(this);
            // Stations are read from options once here; Next and Previous wrap around the ends of
            // this list.
            Stations = new LinkedList<RadioStation>(screenManager.Options.RadioStations);

            audioStreamManager.OnMetadataChanged += AudioStreamManager_OnMetadataChanged;
            audioStreamManager.SetAudioDeviceManager(screenManager.AudioDeviceManager);
        }

        void Play(LinkedListNode<RadioStation> stationNode)
        {
            long generation;
            RadioStation station;

            try
            {
                // Null arrives when Play(RadioStation) finds no matching node, and nothing changes
                // then.
                if (stationNode == null) return;

                station = stationNode.Value;
                generation = Interlocked.Increment(ref playbackGeneration);
                lock (playbackLock)
                {
                    stationPlaying = stationNode;
                }

                // Handlers run synchronously and may start or stop playback themselves, so the
                // generation is checked again afterwards.
                OnStationPlaying?.Invoke(this, new StationPlayingEventArgs { Station = station });
                if (generation != Interlocked.Read(ref playbackGeneration)) return;

                screenManager.SetAudioProvider(audioProvider);
                if (generation != Interlocked.Read(ref playbackGeneration)) return;

                // Shows only the station name until stream metadata supplies song details.
                audioProvider.UpdateInfo(new AudioMetadata { Station = station.Name });

                lock (streamTransitionLock)
                {
                    // Checked inside the lock so that a stop which ran while this call waited is
                    // not undone by starting a stream.
                    if (generation != Interlocked.Read(ref playbackGeneration)) return;
                    audioStreamManager.StartStream(
                        station.Url,
                        station.Name,
                        url =>
                        {
                            // Receives the resolved stream URL, or null on failure, and rewrites
                            // the options entry whose URL matches the station's. For example, A
                            // resolving to B leaves OriginalUrl A and Url B, and a later failure
                            // puts A back and clears OriginalUrl.
                            if (generation != Interlocked.Read(ref playbackGeneration)) return;
                            var dictStation = screenManager.Options.RadioStations
                                .FirstOrDefault(s => s.Url == station.Url);

                            if (dictStation != null)
                            {
                                if (url == null)
                                {
                                    // Restore the original URL if streaming failed.
                                    dictStation.Url = dictStation.OriginalUrl ?? dictStation.Url;
                                    dictStation.OriginalUrl = null;
                                    if (generation == Interlocked.Read(ref playbackGeneration))
                                    {
                                        audioProvider.IsPlaying = false;
                                    }
                                }
                                else
                                {
                                    // Preserve the original URL if not already saved.
                                    dictStation.OriginalUrl ??= dictStation.Url;

                                    // Update station with streaming URL.
                                    dictStation.Url = url;
                                }
                            }
                        },
                        nonMp3Url =>
                        {
                            // If the URL is not MP3, pass to music player.
                            if (generation == Interlocked.Read(ref playbackGeneration))
                            {
                                // Non-MP3 streams go to the music player without awaiting, and
                                // only if this Play is still the newest.
                                screenManager.MusicPlayer.StreamMp3(nonMp3Url, null, station.Name, null).FireAndForget();
                            }
                        }
                    );
                }

                // Marks the radio as playing only if no newer Play or Stop came in while the
                // stream was starting.
                lock (playbackLock)
                {
                    if (generation == Interlocked.Read(ref playbackGeneration))
                    {
                        audioProvider.IsPlaying = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers such as menu toggles never see an
                // exception.
                Trace.TraceError($"Error playing station {stationNode.Value.Name}: {ex.GetErrorMessage()}");
            }
        }

        public void Play(string stationName)
        {
            // Linear search for the first station whose name matches, ignoring case; when nothing
            // matches, nothing happens.
            for (var s = Stations.First; s != null; s = s.Next)
            {
                if (s.Value.Name.Equals(stationName, StringComparison.OrdinalIgnoreCase))
                {
                    Play(s);
                    return;
                }
            }
        }

        public void Play(RadioStation station)
        {
            // RadioStation does not override Equals, so Find matches this exact instance and
            // returns null for any other object.
            Play(Stations.Find(station));
        }

        public void Next()
        {
            LinkedListNode<RadioStation>? node;
            lock (playbackLock)
            {
                node = stationPlaying;
            }

            if (node != null)
            {
                // Wraps to the first station after the last; does nothing when no station is
                // playing.
                var nextStation = node.Next ?? Stations.First;
                Play(nextStation);
            }
        }

        public void Previous()
        {
            LinkedListNode<RadioStation>? node;
            lock (playbackLock)
            {
                node = stationPlaying;
            }

            if (node != null)
            {
                // Wraps to the last station before the first.
                var prevStation = node.Previous ?? Stations.Last;
                Play(prevStation);
            }
        }

        public void Pause()
        {
            if (StationPlaying != null)
            {
                // A stopped stream cannot be unpaused, so the current station is started again
                // instead.
                if (audioStreamManager.PlaybackState == StreamingPlaybackState.Stopped)
                {
                    Play(Stations.Find(StationPlaying));
                }
                else
                {
                    audioStreamManager.TogglePause();
                }
            }
            // Any stream state other than Paused or Stopped counts as playing, whichever branch
            // ran.
            audioProvider.IsPlaying = audioStreamManager.PlaybackState != StreamingPlaybackState.Paused && audioStreamManager.PlaybackState != StreamingPlaybackState.Stopped;
        }

        public void Resume()
        {
            if (StationPlaying != null)
            {
                // A paused stream resumes, a stopped one restarts the current station, and a
                // stream that is already running is left alone.
                if (audioStreamManager.PlaybackState == StreamingPlaybackState.Paused)
                {
                    audioStreamManager.Resume();
                }
                else if (audioStreamManager.PlaybackState == StreamingPlaybackState.Stopped)
                {
                    Play(Stations.Find(StationPlaying));
                }
            }
            audioProvider.IsPlaying = audioStreamManager.PlaybackState != StreamingPlaybackState.Paused && audioStreamManager.PlaybackState != StreamingPlaybackState.Stopped;
        }

        /// <summary>
        /// Stops radio playback, internal method.
        /// </summary>
        public void StopPlayback()
        {
            // Bumping the generation makes any Play still in progress, and its stream callbacks,
            // stop changing state.
            var generation = Interlocked.Increment(ref playbackGeneration);
            lock (streamTransitionLock)
            {
                if (generation == Interlocked.Read(ref playbackGeneration))
                {
                    audioStreamManager.StopPlayback();
                }
            }

            lock (playbackLock)
            {
                // If a Play started after this stop, that Play owns the current station, the info
                // and the event, so nothing is cleared here.
                if (generation != Interlocked.Read(ref playbackGeneration)) return;
                audioProvider.IsPlaying = false;
                audioProvider.UpdateInfo(null);
                stationPlaying = null;
            }

            OnStationPlaying?.Invoke(this, new StationPlayingEventArgs());
        }

        /// <summary>
        /// Called when user stops radio playback from UI (HOTAS button or context menu)
        /// </summary>
        public void Stop()
        {
            StopPlayback();
            // Also detaches the radio provider from the screen manager, which StopPlayback alone,
            // as reached through the provider, leaves attached.
            screenManager.SetAudioProvider(null);
        }

        private void AudioStreamManager_OnMetadataChanged(object? sender, MetadataChangedEventArgs args)
        {
            // Metadata that arrives after a stop, or that has no content, is dropped.
            if (StationPlaying == null || args.Metadata == null) return;
            audioProvider.UpdateInfo(new()
            {
                Station = StationPlaying.Name,
                Title = args.Metadata.SongTitle,
                Artist = args.Metadata.SongArtist,
                Album = args.Metadata.SongAlbum
            });
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            audioStreamManager?.Dispose();
        }

        /// <summary>
        /// Adapts the manager to AudioProvider so the screen manager's shared controls drive the
        /// radio; shuffle and seeking do nothing on a live stream.
        /// </summary>
        private class RadioAudioProvider : AudioProvider
        {
            private readonly RadioManager manager;

            internal RadioAudioProvider(RadioManager manager) : base("Radio", manager.screenManager)
            {
                this.manager = manager;
            }

            protected override void UpdateVolume(float newVolume)
            {
                // The new volume goes to the stream first, then the base implementation runs.
                manager.audioStreamManager.Volume = newVolume;
                base.UpdateVolume(newVolume);
            }

            public override TimeSpan? CurrentTime => null; // Continuous radio streaming has no specified duration.

            public override string ShortTitle
            {
                get
                {
                    // Falls back from the current song to the station name to CurrentTitle. For
                    // example, a station named Jazz with no song metadata yet gives Jazz.
                    var title = CurrentSong;
                    if (string.IsNullOrWhiteSpace(title))
                    {
                        title = manager.StationPlaying?.Name;
                        if (string.IsNullOrWhiteSpace(title))
                        {
                            title = CurrentTitle;
                        }
                    }
                    return title;
                }
            }

            /// <summary>
            /// Uses the live station name, falling back to the base value when stopped.
            /// </summary>
            public override string CurrentStation => manager.StationPlaying?.Name ?? base.CurrentStation;

            public override void Next() => manager.Next();
            public override void TogglePause() => manager.Pause();
            public override void Resume() => manager.Resume();
            public override void Previous() => manager.Previous();
            public override void Shuffle() { /* radio doesn't support shuffle */ }
            public override void StopPlayback() => manager.StopPlayback();
            public override void SkipBack(int seconds) { /* radio stream can't be rewound */ }
            public override void SkipForward(int seconds) { /* can't skip forward on a stream either */ }
        }
    }
}
