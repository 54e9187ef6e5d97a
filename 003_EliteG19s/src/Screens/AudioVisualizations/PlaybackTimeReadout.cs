/*
 * Works out an elapsed/duration pair for playback display and formats it as a clock string. When
 * the current chapter has a usable start, times are measured within that chapter. The end of the
 * chapter comes from its own end time, otherwise the next chapter's start, otherwise the file
 * duration. Without a usable chapter the track values are returned unchanged.
 */
using System;
using System.Collections.Generic;
using EliteG19s.Music;

namespace EliteG19s.Screens.AudioVisualizations
{
    /// <summary>
    /// A null member means the value is unknown, and Format shows it as "--:--".
    /// </summary>
    internal readonly struct PlaybackTimeValue
    {
        internal PlaybackTimeValue(TimeSpan? elapsed, TimeSpan? duration)
        {
            Elapsed = elapsed;
            Duration = duration;
        }

        internal TimeSpan? Elapsed { get; }
        internal TimeSpan? Duration { get; }
    }

    internal static class MediaPlaybackTime
    {
        internal static PlaybackTimeValue Resolve(AudioProvider audioProvider)
        {
            if (audioProvider == null)
            {
                return new PlaybackTimeValue(null, null);
            }

            return Resolve(
                audioProvider.CurrentTime,
                audioProvider.CurrentDuration,
                audioProvider.CurrentChapter,
                audioProvider.Metadata?.Chapters);
        }

        internal static PlaybackTimeValue Resolve(
            TimeSpan? trackTime,
            TimeSpan? trackDuration,
            AudioChapter chapter,
            IList<AudioChapter> chapters)
        {
            long? chapterStart = chapter?.StartMilliseconds;
            // Track values pass through unchanged when the time or the chapter start is missing,
            // or the start is negative.
            if (!trackTime.HasValue || !chapterStart.HasValue || chapterStart.Value < 0)
            {
                return new PlaybackTimeValue(trackTime, trackDuration);
            }

            long elapsedMs = Math.Max(0L, (long)trackTime.Value.TotalMilliseconds);
            // Track at 95,000 ms with a chapter starting at 60,000 ms gives 35,000 ms of progress.
            long progressMs = Math.Max(0L, elapsedMs - chapterStart.Value);

            // The chapter's own end counts only if it is after the start; otherwise the earliest
            // later chapter start is used.
            long? chapterEnd = chapter.EndMilliseconds is long end && end > chapterStart.Value
                ? end
                : FindNextChapterStart(chapters, chapterStart.Value);
            if (!chapterEnd.HasValue && trackDuration.HasValue)
            {
                long fileDuration = Math.Max(0L, (long)trackDuration.Value.TotalMilliseconds);
                if (fileDuration > chapterStart.Value)
                {
                    chapterEnd = fileDuration;
                }
            }

            if (chapterEnd.HasValue && chapterEnd.Value > chapterStart.Value)
            {
                // Progress is capped at the chapter length, so it cannot exceed the duration
                // shown.
                progressMs = Math.Min(progressMs, chapterEnd.Value - chapterStart.Value);
                return new PlaybackTimeValue(
                    TimeSpan.FromMilliseconds(progressMs),
                    TimeSpan.FromMilliseconds(chapterEnd.Value - chapterStart.Value));
            }

            // The end is unknown, so only progress is reported.
            return new PlaybackTimeValue(TimeSpan.FromMilliseconds(progressMs), null);
        }

        internal static string Format(TimeSpan? time)
        {
            if (!time.HasValue) return "--:--";

            // Negative times are shown as zero.
            TimeSpan value = time.Value < TimeSpan.Zero ? TimeSpan.Zero : time.Value;
            // The "hh" format shows the hours component (0–23), so whole days are dropped.
            return value.TotalHours >= 1
                ? value.ToString(@"hh\:mm\:ss")
                : value.ToString(@"mm\:ss");
        }

        /// <summary>
        /// Returns the smallest start strictly after chapterStart, skipping null chapters and null
        /// starts, so the list need not be sorted.
        /// </summary>
        private static long? FindNextChapterStart(IList<AudioChapter> chapters, long chapterStart)
        {
            if (chapters == null) return null;

            long? next = null;
            foreach (AudioChapter chapter in chapters)
            {
                long? start = chapter?.StartMilliseconds;
                if (!start.HasValue || start.Value <= chapterStart) continue;
                if (!next.HasValue || start.Value < next.Value)
                {
                    next = start;
                }
            }

            return next;
        }
    }
}
