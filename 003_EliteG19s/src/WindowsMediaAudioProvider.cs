/*
 * Mirrors whatever media another app is playing through the Windows global system media transport
 * controls into the AudioProvider base, and forwards transport commands back to that app. Once the
 * session manager arrives asynchronously after construction, its events rerun session selection.
 * Selection prefers the system's current session, otherwise takes the first playing one, and skips
 * sessions owned by this program or by the Spotify manager's internal session. The chosen
 * session's events then push metadata through UpdateInfo and the playing state through IsPlaying.
 * One lock guards the manager, the attached session and the disposed flag, so disposal and late
 * async completions cannot leave handlers subscribed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace EliteG19s
{
    public class WindowsMediaAudioProvider : AudioProvider, IDisposable
    {
        /// <summary>
        /// Null until RequestAsync completes in InitializeAsync, and again after disposal;
        /// EvaluateSessions returns early while it is null.
        /// </summary>
        private GlobalSystemMediaTransportControlsSessionManager? sessionManager;
        /// <summary>
        /// The session whose events are subscribed; only AttachToSession and Dispose change it,
        /// both under sessionLock. Transport commands and CurrentTime act on it and do nothing when
        /// it is null.
        /// </summary>
        private GlobalSystemMediaTransportControlsSession? currentSession;
        private readonly object sessionLock = new();
        /// <summary>
        /// Set once by Dispose and checked under the lock by every path that would subscribe or
        /// attach, so work finishing after disposal exits without touching the manager.
        /// </summary>
        private bool disposed;

        public WindowsMediaAudioProvider(ScreenManager screenManager) : base("Windows Media", screenManager)
        {
            // Not awaited: the constructor returns before the manager exists, and failures are
            // only traced inside InitializeAsync.
            InitializeAsync();
        }

        /// <summary>
        /// async void so it can start from the constructor; the catch block is what keeps
        /// exceptions from escaping, since no caller can observe them.
        /// </summary>
        private async void InitializeAsync()
        {
            try
            {
                GlobalSystemMediaTransportControlsSessionManager manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
                lock (sessionLock)
                {
                    // Disposal may happen while RequestAsync is pending; returning here prevents
                    // subscribing handlers that Dispose would never remove.
                    if (disposed) { return; }
                    this.sessionManager = manager;
                    this.sessionManager.CurrentSessionChanged += SessionManager_CurrentSessionChanged;
                    this.sessionManager.SessionsChanged += SessionManager_SessionsChanged;
                }
                // Runs outside the lock because EvaluateSessions takes the lock itself and
                // AttachToSession takes it again.
                EvaluateSessions();
            }
            catch (Exception ex)
            {
                Trace.TraceError($"WindowsMediaAudioProvider: Failed to initialize GSMTC: {ex}");
            }
        }

        /// <summary>
        /// Both manager events ignore their arguments and rerun the full selection, so a focus
        /// change and an added or removed session are handled the same way.
        /// </summary>
        private void SessionManager_CurrentSessionChanged(GlobalSystemMediaTransportControlsSessionManager sender, CurrentSessionChangedEventArgs args)
        {
            EvaluateSessions();
        }

        private void SessionManager_SessionsChanged(GlobalSystemMediaTransportControlsSessionManager sender, SessionsChangedEventArgs args)
        {
            EvaluateSessions();
        }

        /// <summary>
        /// Example: if the system's current session is this program's own, it is discarded and the
        /// list is scanned; with sessions A paused and B playing, B is chosen; if none is playing,
        /// null is passed on and the display is cleared.
        /// </summary>
        private void EvaluateSessions()
        {
            try
            {
                GlobalSystemMediaTransportControlsSessionManager? manager;
                lock (sessionLock)
                {
                    if (disposed) { return; }
                    // Copied under the lock so the null check and GetCurrentSession use the same
                    // reference even if Dispose clears the field.
                    manager = sessionManager;
                }
                if (manager == null) { return; }

                GlobalSystemMediaTransportControlsSession? newSession = manager.GetCurrentSession();

                // Own sessions are excluded so the program does not display its own playback as
                // external media.
                if (newSession != null && IsMySession(newSession))
                {
                    newSession = null;
                }

                if (newSession == null)
                {
                    foreach (GlobalSystemMediaTransportControlsSession session in sessionManager.GetSessions())
                    {
                        if (IsMySession(session)) { continue; }
                        GlobalSystemMediaTransportControlsSessionPlaybackInfo playbackInfo = session.GetPlaybackInfo();
                        // Paused or stopped sessions are skipped in the fallback; the first
                        // Playing one in enumeration order wins.
                        if (playbackInfo != null && playbackInfo.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
                        {
                            newSession = session;
                            break;
                        }
                    }
                }

                // Called even when the choice is unchanged; AttachToSession then unsubscribes and
                // resubscribes the same session and refreshes its data.
                AttachToSession(newSession);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"WindowsMediaAudioProvider: Error evaluating sessions: {ex}");
            }
        }

        /// <summary>
        /// A null session counts as not ours. Matching is a case-insensitive substring test on the
        /// app id, then a check with the Spotify manager, which yields false when that manager is
        /// null.
        /// </summary>
        private bool IsMySession(GlobalSystemMediaTransportControlsSession session)
        {
            if (session == null)
            {
                return false;
            }

            // A null app id becomes empty so Contains does not throw.
            string sourceAppUserModelId = session.SourceAppUserModelId ?? string.Empty;
            if (sourceAppUserModelId.Contains("EliteG19s", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return screenManager.SpotifyManager?.OwnsInternalMediaSession(sourceAppUserModelId) ?? false;
        }

        private void AttachToSession(GlobalSystemMediaTransportControlsSession? session)
        {
            lock (sessionLock)
            {
                if (disposed) { return; }

                // Handlers are removed before the field is replaced, so events from a previously
                // followed app stop reaching this provider.
                if (currentSession != null)
                {
                    currentSession.MediaPropertiesChanged -= Session_MediaPropertiesChanged;
                    currentSession.PlaybackInfoChanged -= Session_PlaybackInfoChanged;
                    currentSession = null;
                }

                if (session != null)
                {
                    try
                    {
                        string appId = session.SourceAppUserModelId;
                        currentSession = session;
                        currentSession.MediaPropertiesChanged += Session_MediaPropertiesChanged;
                        currentSession.PlaybackInfoChanged += Session_PlaybackInfoChanged;

                        // Pulls current metadata and playback state right away, because the
                        // subscribed events fire only on later changes.
                        UpdateSessionInfo(currentSession);
                        UpdatePlaybackInfo(currentSession);

                        // Returning skips the reset at the end, which is reserved for the
                        // no-session case.
                        return;
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError($"WindowsMediaAudioProvider: Error attaching to session: {ex}");
                        // A failure is only traced; the reset below is skipped, so the display is
                        // not cleared by this path.
                        return;
                    }
                }

                // If we reach here, no suitable session found
                UpdateInfo(screenManager, AudioMetadata.EMPTY);
                // The playing flag is reset along with the empty metadata sent just above.
                IsPlaying = false;
            }
        }

        /// <summary>
        /// Reads from the sender passed by the event rather than from currentSession.
        /// </summary>
        private void Session_PlaybackInfoChanged(GlobalSystemMediaTransportControlsSession sender, PlaybackInfoChangedEventArgs args)
        {
            UpdatePlaybackInfo(sender);
        }

        private void Session_MediaPropertiesChanged(GlobalSystemMediaTransportControlsSession sender, MediaPropertiesChangedEventArgs args)
        {
            UpdateSessionInfo(sender);
        }

        private void UpdatePlaybackInfo(GlobalSystemMediaTransportControlsSession? session)
        {
            if (session == null) { return; }

            try
            {
                GlobalSystemMediaTransportControlsSessionPlaybackInfo playbackInfo = session.GetPlaybackInfo();
                if (playbackInfo != null)
                {
                    bool playing = playbackInfo.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
                    // Assigns only on a change, so repeated events with the same status leave
                    // IsPlaying untouched.
                    if (IsPlaying != playing)
                    {
                        IsPlaying = playing;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"WindowsMediaAudioProvider: Error getting playback info: {ex}");
            }
        }

        /// <summary>
        /// async void because it is started from event handlers and from inside AttachToSession's
        /// lock; control returns to the caller at the first await, so the lock is not held while
        /// properties load.
        /// </summary>
        private async void UpdateSessionInfo(GlobalSystemMediaTransportControlsSession? session)
        {
            if (session == null) { return; }

            try
            {
                GlobalSystemMediaTransportControlsSessionMediaProperties mediaProperties = await session.TryGetMediaPropertiesAsync();
                // Drops results for a session replaced while the request was pending, so a slow
                // reply from a previous app cannot overwrite the newer one's metadata.
                if (currentSession != session) { return; }

                if (mediaProperties != null)
                {
                    Bitmap? coverArt = null;
                    // Cover art is optional; a thumbnail that fails to open or decode is traced
                    // and the metadata is still sent without an image.
                    if (mediaProperties.Thumbnail != null)
                    {
                        try
                        {
                            using (IRandomAccessStreamWithContentType thumbnailStream = await mediaProperties.Thumbnail.OpenReadAsync())
                            using (Stream stream = thumbnailStream.AsStreamForRead())
                            {
                                coverArt = new Bitmap(stream);
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceInformation(ex.ToString());
                        }
                    }

                    // Station shows the playback type name, or "Media" when the app reports none.
                    AudioMetadata audioMetadata = new()
                    {
                        Station = mediaProperties.PlaybackType?.ToString() ?? "Media",
                        Title = mediaProperties.Title,
                        Artist = mediaProperties.Artist,
                        Album = mediaProperties.AlbumTitle,
                        CoverArt = coverArt,
                        FormatVerified = true
                    };

                    UpdateInfo(screenManager, audioMetadata);
                    // Playback state is refreshed after metadata so the playing flag matches the
                    // newly shown item.
                    UpdatePlaybackInfo(session);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"WindowsMediaAudioProvider: Error updating info: {ex}");
            }
        }

        /// <summary>
        /// Position from the attached session's timeline; null when no session is attached or the
        /// read throws.
        /// </summary>
        public override TimeSpan? CurrentTime
        {
            get
            {
                try
                {
                    return currentSession?.GetTimelineProperties()?.Position;
                }
                catch (Exception e)
                {
                    Trace.TraceInformation(e.ToString());
                    return null;
                }
            }
        }

        /// <summary>
        /// The returned async operations here and in the other commands are not awaited; each call
        /// returns at once and its outcome is ignored.
        /// </summary>
        public override void TogglePause()
        {
            currentSession?.TryTogglePlayPauseAsync();
        }

        public override void Resume()
        {
            currentSession?.TryPlayAsync();
        }

        public override void StopPlayback()
        {
            currentSession?.TryStopAsync();
        }

        public override void Next()
        {
            currentSession?.TrySkipNextAsync();
        }

        public override void Previous()
        {
            currentSession?.TrySkipPreviousAsync();
        }

        /// <summary>
        /// Example: at 1:30 with seconds = 10 the requested position is 1:20, passed in ticks.
        /// Nothing is sent when no position is known.
        /// </summary>
        public override void SkipBack(int seconds)
        {
            TimeSpan? currentTime = CurrentTime;
            if (currentTime.HasValue)
            {
                currentSession?.TryChangePlaybackPositionAsync(currentTime.Value.Subtract(TimeSpan.FromSeconds(seconds)).Ticks);
            }
        }

        /// <summary>
        /// Adds the seconds instead; 1:30 plus 10 requests 1:40.
        /// </summary>
        public override void SkipForward(int seconds)
        {
            TimeSpan? currentTime = CurrentTime;
            if (currentTime.HasValue)
            {
                currentSession?.TryChangePlaybackPositionAsync(currentTime.Value.Add(TimeSpan.FromSeconds(seconds)).Ticks);
            }
        }

        public override void Shuffle()
        {
        }

        /// <summary>
        /// Unsubscribes all handlers so the manager and session stop calling into this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (sessionLock)
                {
                    // Set first, under the same lock, so any initialization or attach that takes
                    // the lock afterward sees it and backs out.
                    disposed = true;
                    if (sessionManager != null)
                    {
                        sessionManager.CurrentSessionChanged -= SessionManager_CurrentSessionChanged;
                        sessionManager.SessionsChanged -= SessionManager_SessionsChanged;
                        sessionManager = null;
                    }
                    if (currentSession != null)
                    {
                        currentSession.MediaPropertiesChanged -= Session_MediaPropertiesChanged;
                        currentSession.PlaybackInfoChanged -= Session_PlaybackInfoChanged;
                        currentSession = null;
                    }
                }
            }
        }
    }
}
