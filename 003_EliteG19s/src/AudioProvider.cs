/*
 * Provides the shared base for audio sources: the current track metadata, the composed display
 * title, volume and mute, and pausing for game events. UpdateInfo hands metadata to a thread-pool
 * task that calls the screen manager's AudioMetadataRetriever. If no newer request has started by
 * then, it applies the result through UpdateTitle and refreshes the screen; UpdateTitle then
 * raises MediaChanged. The mute volume, the locks and the game-event pause reasons are static, so
 * all provider instances share them. Pause reasons are reference-counted, and playback resumes
 * only after the last one clears and only if a game event caused the pause. VideoAudioProvider
 * maps the transport calls onto sources that only expose play/pause and fixed skips.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using EliteG19s.Utilities;


namespace EliteG19s
{
    public class PlayStateChangedEventArgs : EventArgs
    {
        public bool IsPlaying { get; private set; }
        public PlayStateChangedEventArgs(bool isPlaying)
        {
            IsPlaying = isPlaying;
        }
    }

    /// <summary>
    /// Carries the previous and current providers of a provider switch.
    /// </summary>
    public sealed class AudioProviderChangedEventArgs : EventArgs
    {
        public AudioProviderChangedEventArgs(AudioProvider previousProvider, AudioProvider currentProvider)
        {
            PreviousProvider = previousProvider;
            CurrentProvider = currentProvider;
        }

        public AudioProvider PreviousProvider { get; }
        public AudioProvider CurrentProvider { get; }
    }

    public abstract class AudioProvider
    {
        #region variables

        protected readonly ScreenManager screenManager;
        /// <summary>
        /// Together these separators build titles such as "Station: Artist - Title (Chapter)".
        /// </summary>
        private const string SourceSeparator = ": ";
        private const string TitleSeparator = " - ";
        private string sourceName;

        /// <summary>
        /// Static locks, so title and artwork access is serialized across all provider instances,
        /// not just one.
        /// </summary>
        private static readonly object titleLock = new object();
        private static readonly object artLock = new object();

        /// <summary>
        /// Static, so a volume saved when one provider mutes is the volume any provider restores on
        /// unmute. It starts at 1.
        /// </summary>
        private static float unmutedVolume = 1;
        private bool isMuted;
        private static readonly object muteLock = new object();
        private static readonly object pauseReasonLock = new object();
        /// <summary>
        /// Set only when a game event actually paused playback. It decides whether clearing the
        /// reasons should resume.
        /// </summary>
        private static bool isPausedByGameEvent;
        /// <summary>
        /// Counts active pauses per reason, shared by all providers. A reason is removed when its
        /// count drops back to zero.
        /// </summary>
        private static readonly Dictionary<AudioPauseReason, int> activePauseReasons = new Dictionary<AudioPauseReason, int>();

        private float _vol;
        /// <summary>
        /// Increased on every title update, so readers can detect a media change by comparing
        /// numbers.
        /// </summary>
        private long mediaVersion;
        /// <summary>
        /// Number of the most recent UpdateInfo request. Lookups that finish with an older number
        /// are dropped.
        /// </summary>
        private long infoRequestVersion;

        private bool isPlaying;
        private bool isShuffle;

        #endregion

        #region abstracts

        public abstract TimeSpan? CurrentTime { get; }
        public abstract void TogglePause();
        public abstract void Resume();
        public abstract void StopPlayback();
        public abstract void Next();
        public abstract void Previous();
        public abstract void SkipBack(int seconds);
        public abstract void SkipForward(int seconds);
        public abstract void Shuffle();
        /// <summary>The transport buttons' short forms: pause toggles, skips go 30 seconds.</summary>
        public virtual void Pause() => TogglePause();
        public virtual void SkipBack() => SkipBack(30);
        public virtual void SkipForward() => SkipForward(30);
        public event EventHandler<PlayStateChangedEventArgs> PlayStateChanged;
        public event EventHandler<bool> ShuffleChanged;
        public event EventHandler MediaChanged;

        /// <summary>
        /// Starts as EMPTY, and UpdateTitle swaps null for EMPTY, so this is never null.
        /// </summary>
        public AudioMetadata Metadata { get; private set; } = AudioMetadata.EMPTY;

        #endregion

        #region events 



        #endregion

        #region inherited

        protected AudioProvider(string sourceName, ScreenManager screenManager)
        {
            this.sourceName = sourceName;
            this.screenManager = screenManager;
        }

        public bool IsMuted => isMuted;
        
        public float Volume
        {
            get { return _vol; }
            set 
            {
                // The raw slider value is stored, and only the eased value is passed to
                // UpdateVolume.
                _vol = value;

                
                UpdateVolume(CalculateActualVolume(_vol));

            }
        }

        /// <summary>
        /// Values up to 0.1 pass through unchanged. Above that, EaseInSine is called with vol − 0.1
        /// as elapsed time, 0.1 as start, 1.9 as change and 0.9 as span, so a volume of 1.0 uses
        /// the whole span.
        /// </summary>
        protected virtual float CalculateActualVolume(float vol)
        {
            if (vol <= 0.1f)
            {
                return vol;
            }
            else
            {
                return EasingFunctions.EaseInSine(vol - 0.1f, 0.1f, 1.9f, 0.9f);
            }
        }

        public string CurrentSong
        {
            get 
            {
                // With a chapter title the song reads "Title (Chapter)". Without a metadata title
                // it is just the chapter title.
                if (CurrentChapter != null && !string.IsNullOrWhiteSpace(CurrentChapter.Title))
                {
                    if (!string.IsNullOrWhiteSpace(Metadata?.Title))
                    {
                        return Metadata.Title + " (" + CurrentChapter.Title + ")";
                    }
                    return CurrentChapter.Title;
                }
                return Metadata?.Title; 
            }
        }
        public string CurrentArtist { get { return Metadata?.Artist; } }

        /// <summary>
        /// Chapter artwork takes precedence over the track's cover art.
        /// </summary>
        public Bitmap CurrentArt { get { return CurrentChapter?.Artwork ?? Metadata?.CoverArt; } }

        public string CurrentAlbum { get { return Metadata?.Album; } }

        public virtual string CurrentStation { get { return Metadata?.Station; } }

        /// <summary>
        /// Returns an independent GDI+ copy of the current artwork, so the
        /// original can never be disposed out from under an async consumer
        /// (e.g. the browser music server's artwork stream) by metadata
        /// refreshes, chapter swaps, or provider deactivation. Caller owns the
        /// returned Bitmap. Null if there's no current artwork to snapshot.
        /// </summary>
        internal Bitmap GetCurrentArtSnapshot()
        {
            lock (artLock)
            {
                // The copy is made under artLock, the same lock that guards the other artwork
                // readers.
                var source = CurrentArt;
                return source == null ? null : new Bitmap(source);
            }
        }

        public virtual string Source
        {
            get
            {
                // A non-empty station name replaces the provider name given to the constructor.
                if (!string.IsNullOrEmpty(CurrentStation))
                {
                    return CurrentStation;
                }
                return sourceName;
            }
        }

        /// <summary>
        /// Per-provider multiplier applied to the screen burn-in tracker's
        /// max footer scroll speed during playback. 1.0 means "no change".
        /// Return >1 to have this provider's track titles scroll faster than
        /// the default, or &lt;1 to scroll slower.
        /// </summary>
        public virtual double FooterScrollSpeedMultiplier => 1.0;

        public string CurrentTitle { get; private set; }

        public EliteG19s.Music.AudioChapter CurrentChapter { get; private set; }

        public virtual string ShortTitle => CurrentTitle;


        /// <summary>
        /// Interlocked.Read keeps the 64-bit read atomic on 32-bit processes.
        /// </summary>
        internal long MediaVersion => Interlocked.Read(ref mediaVersion);

        public virtual TimeSpan? CurrentDuration { get; } = null;

        /// <summary>
        /// Informs if the media is currently playing (or about to resume playing in case of game events).
        /// </summary>
        public virtual bool IsPlaying
        {
            get => isPlaying;

            set
            {
                var previous = isPlaying;

                isPlaying = value;

                // Starting playback by any means clears the game-event flag. Once the user resumes
                // during a game pause, clearing the reasons later will not trigger a second
                // resume.
                if (value)
                {
                    lock (pauseReasonLock)
                    {
                        isPausedByGameEvent = false;
                    }
                }

                // The event fires only on an actual change, so repeatedly setting the same value
                // is silent. The same holds for ShuffleChanged below.
                if (previous != isPlaying)
                {
                    PlayStateChanged?.Invoke(this, new PlayStateChangedEventArgs(value));
                }
            }
        }

        public virtual bool IsShuffle
        {
            get => isShuffle;

            set
            {
                var previous = isShuffle;
                isShuffle = value;

                if (previous != isShuffle)
                {
                    ShuffleChanged?.Invoke(this, value);
                }
            }
        }

        protected virtual void ResumeAfterGameEvent()
        {
            Resume();
        }

        public virtual void OnActivated()
        {
            // Activation resets the play state and starts an async lookup with empty metadata.
            IsPlaying = false;
            Clear();
        }

        public virtual void OnDeactivated()
        {            
        }

        public void Clear()
        {
            UpdateInfo(null);
        }

        public void UpdateInfo(AudioMetadata metadata)
        {
            UpdateInfo(screenManager, metadata);
        }

        public void UpdateInfo(AudioMetadata metadata, bool isPlaying)
        {
            // The play state is set synchronously, before the async metadata lookup starts.
            IsPlaying = isPlaying;
            UpdateInfo(screenManager, metadata);
        }

        internal bool GetCoverArt(Display display, out SharpDX.Direct2D1.Bitmap bitmap)
        {
            lock (artLock)
            {
                // Reads Metadata.CoverArt directly, so chapter artwork from CurrentArt is not
                // converted here.
                if (Metadata.CoverArt == null)
                {
                    bitmap = null;
                    return false;
                }
               
                bitmap = display.DXManager.ConvertBitmap(Metadata.CoverArt, display.RenderTarget, null);
                return bitmap != null;

            }
        }
        #endregion

        public void Mute(bool isEnabled, float targetVolume = 0)
        {
            lock (muteLock)
            {
                if (isEnabled)
                {
                    // The volume is saved only on the first mute. For example: at 0.8, Mute(true)
                    // saves 0.8 and sets 0; Mute(true, 0.2) keeps 0.8 saved and sets 0.2;
                    // Mute(false) restores 0.8.
                    if (!isMuted)
                        unmutedVolume = Volume;
                    Volume = targetVolume;
                }
                else if (!isEnabled)
                {
                    Volume = unmutedVolume;
                }
                isMuted = isEnabled;
            }
        }

        #region virtual

        protected virtual void UpdateInfo(ScreenManager screenManager, AudioMetadata metadata)
        {
            // The lookup may block on network calls, so it runs on the thread pool. When several
            // updates overlap they can finish in any order, and only the most recent one is applied.
            long request = Interlocked.Increment(ref infoRequestVersion);
            // Each call queues its own task, and the retriever blocks that pool thread during
            // network access. If requests 3 and 4 overlap and 3 finishes last, the counter reads
            // 4, so request 3 is discarded.
            Task.Run(() =>
            {
                if (metadata == null)
                    metadata = AudioMetadata.EMPTY;
                metadata = screenManager.AudioMetadataRetriever.UpdateCoverArt(metadata);

                if (Interlocked.Read(ref infoRequestVersion) != request)
                    return;
                UpdateTitle(metadata);
                screenManager.UpdateAudioInfo();
            });
        }
        protected virtual void UpdateVolume(float newVolume)
        {
            // The base only refreshes the volume display. Subclasses override this to apply the
            // value to the actual player.
            screenManager.UpdateVolumeInfo();
        }

        protected void UpdateTitle(AudioMetadata metadata)
        {
            lock (titleLock)
            {
                if (metadata == null)
                    metadata = AudioMetadata.EMPTY;
                Metadata = metadata;
                // Source already returns the station when one is set, so both choices yield the
                // station name if present.
                string source = CurrentStation ?? Source;
                string title = string.Empty;
                bool artistEmpty = string.IsNullOrEmpty(metadata.Artist);
                bool titleEmpty = string.IsNullOrEmpty(metadata.Title);

                if (!artistEmpty)
                    title = metadata.Artist;

                if (!artistEmpty && !titleEmpty)
                    title += TitleSeparator;

                if (!titleEmpty)
                    title += metadata.Title;

                // Without an artist or title, the title is null even when a chapter is set.
                // Otherwise, with provider "X", artist "A", title "T" and chapter "C", the result
                // is "X: A - T (C)".
                if (string.IsNullOrWhiteSpace(title))
                {
                    title = null;
                    CurrentTitle = null;
                }
                else
                {
                    if (!string.IsNullOrEmpty(source))
                        source += SourceSeparator;

                    var chapter = CurrentChapter == null ? string.Empty : " (" + CurrentChapter.Title + ")";
                    var final = source + title + chapter;
                    CurrentTitle = string.IsNullOrEmpty(final) ? null : final;
                }
            }

            // Done outside the lock, and also when the title ends up null, so listeners see
            // cleared media as a change too.
            Interlocked.Increment(ref mediaVersion);
            MediaChanged?.Invoke(this, EventArgs.Empty);
        }

        internal void SetCurrentChapter(EliteG19s.Music.AudioChapter chapter)
        {
            lock (titleLock)
            {
                CurrentChapter = chapter;
                // Only queues a new lookup, so the lock is not held across the network. The
                // current metadata usually already has art, so the retriever returns it at once.
                UpdateInfo(Metadata);
            }
        }

        internal string GetCoverArtAsDataUrl()
        {
            lock (artLock)
            {
                var img = CurrentArt;
                if (img == null)
                    return null;

                try
                {
                    // Clone to a memory stream
                    using (Bitmap clone = new Bitmap(img))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // Encodes a copy as JPEG inside artLock and returns it as a data URL. Any
                        // encoding error is traced and yields null.
                        clone.Save(ms, ImageFormat.Jpeg);
                        string base64 = Convert.ToBase64String(ms.ToArray());
                        return "data:image/jpeg;base64," + base64;
                    }
                }
                catch (Exception e)
                {
                    Trace.TraceError("Error converting covert art to data url: " + e.Message);
                    return null;
                }
            }
        }

        internal void PauseForGameEvent(AudioPauseReason reason)
        {
            if (reason == AudioPauseReason.None || !IsPauseEnabledFor(reason))
                return;

            lock (pauseReasonLock)
            {
                // A missing reason reads as a count of 0, so the first occurrence stores 1.
                activePauseReasons.TryGetValue(reason, out int count);
                activePauseReasons[reason] = count + 1;

                // Only the first occurrence of a reason pauses, and only while playing. Nested
                // events of the same reason just increase the count.
                bool shouldPause = count == 0 && IsPlaying;
                if (shouldPause)
                    isPausedByGameEvent = true;

                if (shouldPause)
                    TogglePause();
            }
        }

        internal void ResumeForGameEvent(AudioPauseReason reason)
        {
            lock (pauseReasonLock)
            {
                // Reasons that were never counted, including those ignored by PauseForGameEvent,
                // are skipped here, which keeps the counts balanced.
                if (reason == AudioPauseReason.None || !activePauseReasons.TryGetValue(reason, out int count))
                    return;

                if (count == 1)
                    activePauseReasons.Remove(reason);
                else
                    activePauseReasons[reason] = count - 1;

                // Resumes only when no reason of any kind remains and the pause came from a game
                // event, not from the user.
                bool shouldResume = activePauseReasons.Count == 0 && isPausedByGameEvent;
                if (shouldResume)
                    isPausedByGameEvent = false;

                if (shouldResume)
                    ResumeAfterGameEvent();
            }
        }

        internal void ResetGameEventPauseState()
        {
            bool shouldResume;
            lock (pauseReasonLock)
            {
                // Everything is cleared under the lock, but the resume runs after the lock is
                // released.
                shouldResume = isPausedByGameEvent;
                activePauseReasons.Clear();
                isPausedByGameEvent = false;
            }

            if (shouldResume)
                ResumeAfterGameEvent();
        }

        private bool IsPauseEnabledFor(AudioPauseReason reason)
        {
            // Each reason is tied to its music option; None and unlisted reasons never pause.
            return reason switch
            {
                AudioPauseReason.FSDJump => screenManager.Options.Music.PauseOnJump,
                AudioPauseReason.Speech => screenManager.Options.Music.PauseOnSpeech,
                AudioPauseReason.Docked => screenManager.Options.Music.PauseWhileDocked,
                AudioPauseReason.NormalSpace => screenManager.Options.Music.PauseInNormalSpace,
                AudioPauseReason.Danger => screenManager.Options.Music.PauseInDanger,
                AudioPauseReason.InVessel => screenManager.Options.Music.PauseInVessel,
                AudioPauseReason.OnFoot => screenManager.Options.Music.PauseOnFoot,
                AudioPauseReason.Traffic => screenManager.Options.Music.PauseOnTraffic,
                _ => false
            };
        }

        #endregion
    }

    public abstract class VideoAudioProvider : AudioProvider
    {
        protected VideoAudioProvider(string name, ScreenManager screenManager) : base(name, screenManager)
        {
            
        }

        // Video pages only know play/pause and their own skip step.
        public abstract override void Pause();
        public abstract override void SkipBack();
        public abstract override void SkipForward();
        public override void TogglePause() => Pause();
        /// <summary>
        /// Pause toggles on these sources, so it is called only when not already playing to avoid
        /// pausing instead.
        /// </summary>
        public override void Resume()
        {
            if (!IsPlaying)
                Pause();
        }
        /// <summary>
        /// The seconds argument is ignored; the source's own fixed skip step is used.
        /// </summary>
        public override void SkipBack(int seconds) => SkipBack();
        public override void SkipForward(int seconds) => SkipForward();
    }

}
