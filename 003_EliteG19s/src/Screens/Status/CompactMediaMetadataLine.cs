/*
 * Renders one media metadata line on a Direct2D display: text that fits the available width is
 * drawn in place, while wider text scrolls once and then settles on an ellipsis-truncated version
 * measured to fit. CompactMediaMetadataLine owns the DirectWrite text layouts and hands timing to
 * CompactMediaMetadataScrollState, which turns a tick count into a horizontal offset. The scroll
 * state can be captured as a snapshot and passed to a new line, so a rebuilt line continues from
 * the saved progress instead of starting over. CompactMediaPlayerScrollState groups such snapshots
 * for four lines, and CompactMediaPlayerCommands wraps an AudioProvider's transport actions.
 */
using System;
using EliteG19s.Utilities;
using SharpDX;
using SharpDX.DirectWrite;
using SharpDX.Direct2D1;

namespace EliteG19s.Screens.Status;

/// <summary>
/// Reusable artist/title renderer that keeps short text static and scrolls only
/// when the measured text is wider than the bounded text area. The separated
/// scrolling text and a measured ellipsis fallback let the caller apply this
/// line's dedicated text clip without clipping transport buttons.
/// </summary>
internal sealed class CompactMediaMetadataLine : IDisposable {
    private readonly Display display;
    private readonly EliteFont font;
    private readonly FontSize fontSize;
    private readonly float availableWidth;
    private readonly bool scrollingEnabled;
    /// <summary>
    /// Full text laid out on one line; its metrics supply ContentWidth and Height. It is disposed
    /// and set to null once the scroll completes, and later draws of an overflowing line use the
    /// ellipsis layout instead.
    /// </summary>
    private DisplayText scrollingText;
    /// <summary>
    /// Stays null unless the text overflows, because building it runs a series of measurement
    /// layouts.
    /// </summary>
    private DisplayText ellipsisText;
    private readonly CompactMediaMetadataScrollState scrollState;
    private bool disposed;

    internal CompactMediaMetadataLine(
        Display display,
        EliteFont font,
        FontSize fontSize,
        string value,
        float availableWidth,
        CompactMediaMetadataScrollSnapshot? scrollSnapshot = null,
        bool enableScrolling = true) {
        this.display = display;
        this.font = font;
        this.fontSize = fontSize;
        // Negative widths clamp to zero, so any text with a non-zero measured width then counts as
        // overflowing.
        this.availableWidth = Math.Max(0f, availableWidth);
        this.scrollingEnabled = enableScrolling;
        // Null or whitespace-only input becomes empty, and trimming keeps leading and trailing
        // spaces out of the measured width.
        Value = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        // Maximal layout bounds let the metrics report the natural single-line width instead of a
        // width limited by the area.
        scrollingText = display.CreateTextNoWrap(
            font,
            fontSize,
            Value,
            float.MaxValue,
            float.MaxValue,
            TextAlignment.Leading);
        ContentWidth = scrollingText.Metrics.Width;
        Height = scrollingText.Metrics.Height;
        IsOverflowing = ContentWidth > this.availableWidth;
        scrollState = new CompactMediaMetadataScrollState(
            ContentWidth,
            this.availableWidth,
            scrollSnapshot);

        if (IsOverflowing) {
            ellipsisText = display.CreateTextNoWrap(
                font,
                fontSize,
                CreateMeasuredEllipsisText(),
                float.MaxValue,
                float.MaxValue,
                TextAlignment.Leading);
        }
    }

    internal string Value { get; }
    internal float ContentWidth { get; }
    internal float Height { get; }
    internal bool IsOverflowing { get; }
    /// <summary>
    /// True when scrolling is off and the text is too wide, or once the one-shot scroll has
    /// finished.
    /// </summary>
    internal bool IsStaticEllipsis =>
        (!scrollingEnabled && IsOverflowing) || scrollState.IsComplete;
    internal bool RequiresContinuousRedraw => scrollingEnabled && scrollState.RequiresContinuousRedraw;

    internal CompactMediaMetadataScrollSnapshot CaptureScrollState() => scrollState.Capture();

    internal void Draw(Vector2 position, RectangleF bounds, Brush brush, long ticks) {
        if (disposed || brush == null || brush.IsDisposed || bounds.Width <= 0 || bounds.Height <= 0) {
            return;
        }

        // Text that fits is drawn unmoved; overflowing text with scrolling disabled shows the
        // ellipsis version at once.
        if (!IsOverflowing || !scrollingEnabled) {
            if (IsOverflowing) {
                ellipsisText?.Draw(position, brush, DrawTextOptions.None);
            } else {
                scrollingText.Draw(position, brush, DrawTextOptions.None);
            }
            return;
        }

        // GetOffset is the call that sets IsComplete, so it must run before the check below; on
        // the frame where the scroll finishes, the ellipsis is already drawn.
        var offset = scrollState.GetOffset(ticks);
        if (scrollState.IsComplete) {
            // The full layout is not needed after completion; IsComplete never resets, so every
            // later draw of this line comes back to this branch.
            scrollingText?.Dispose();
            scrollingText = null;
            ellipsisText?.Draw(position, brush, DrawTextOptions.None);
            return;
        }

        // The offset from the scroll state shifts only X; confining the moving text to the line's
        // area is left to the caller's clip.
        var textPosition = new Vector2(position.X + offset, position.Y);
        scrollingText.Draw(textPosition, brush, DrawTextOptions.None);
    }

    /// <summary>
    /// Safe to call more than once; after disposal Draw returns early.
    /// </summary>
    public void Dispose() {
        if (disposed) {
            return;
        }

        disposed = true;
        scrollingText?.Dispose();
        ellipsisText?.Dispose();
        scrollingText = null;
        ellipsisText = null;
    }

    /// <summary>
    /// Binary search for the longest prefix whose FormatEllipsis result fits availableWidth. For a
    /// 10-character value, the first probe is prefix 5 (FormatEllipsis with 6); if that fits,
    /// bestPrefix becomes 5 and the next probe is 8, otherwise the next probe is 2. If nothing
    /// fits, bestPrefix stays 0.
    /// </summary>
    private string CreateMeasuredEllipsisText() {
        if (string.IsNullOrEmpty(Value)) {
            return "…";
        }

        var low = 0;
        var high = Value.Length;
        var bestPrefix = 0;
        while (low <= high) {
            var prefix = low + (high - low) / 2;
            var candidate = CompactMediaMetadata.FormatEllipsis(Value, prefix + 1);
            // Each probe layout is disposed at the end of its iteration.
            using var measured = display.CreateTextNoWrap(
                font,
                fontSize,
                candidate,
                float.MaxValue,
                float.MaxValue,
                TextAlignment.Leading);
            if (measured.Metrics.Width <= availableWidth) {
                bestPrefix = prefix;
                low = prefix + 1;
            } else {
                high = prefix - 1;
            }
        }

        return CompactMediaMetadata.FormatEllipsis(Value, bestPrefix + 1);
    }
}

/// <summary>
/// Holds one line's one-shot scroll timing independently from any Direct2D
/// resource so scroll behavior can be tested without a live graphics device.
/// </summary>
internal sealed class CompactMediaMetadataScrollState {
    private readonly float contentWidth;
    private readonly float availableWidth;
    /// <summary>
    /// Total scroll duration from ScrollHelper; zero for text that fits.
    /// </summary>
    private readonly long oneShotTicks;
    private long scrollStartTicks;
    private long lastTicks;
    private bool scrollStarted;
    /// <summary>
    /// Set only for a restored in-progress scroll whose start tick is still relative to zero.
    /// </summary>
    private bool rebasePending;

    internal CompactMediaMetadataScrollState(
        float contentWidth,
        float availableWidth,
        CompactMediaMetadataScrollSnapshot? snapshot = null) {
        this.contentWidth = NormalizeWidth(contentWidth);
        this.availableWidth = NormalizeWidth(availableWidth);
        IsOverflowing = this.contentWidth > this.availableWidth;
        oneShotTicks = IsOverflowing
            ? ScrollHelper.PingPongHorizontalOneShotTicks(this.contentWidth, this.availableWidth)
            : 0L;

        // Without a snapshot, or when either the current text or the saved one fits, the state
        // starts fresh.
        if (!snapshot.HasValue || !IsOverflowing || !snapshot.Value.IsOverflowing) {
            return;
        }

        // A snapshot taken after completion goes straight to the finished state without scrolling
        // again.
        IsComplete = snapshot.Value.IsComplete;
        if (snapshot.Value.HasStarted && !IsComplete) {
            scrollStarted = true;
            // A restored scroll starts ElapsedTicks before zero with lastTicks at 0, and the first
            // GetOffset call rebases it onto that call's tick count, so the saved progress is
            // treated as already elapsed and resumes there instead of restarting.
            scrollStartTicks = -snapshot.Value.ElapsedTicks;
            lastTicks = 0L;
            rebasePending = true;
        }
    }

    internal CompactMediaMetadataScrollState(float contentWidth, float availableWidth)
        : this(contentWidth, availableWidth, null) {
    }

    internal bool IsOverflowing { get; }
    internal bool IsComplete { get; private set; }
    internal bool RequiresContinuousRedraw => IsOverflowing && !IsComplete;

    /// <summary>
    /// A restored state captured before its first GetOffset still gives its saved progress:
    /// lastTicks 0 minus a start of -500 yields 500.
    /// </summary>
    internal CompactMediaMetadataScrollSnapshot Capture() {
        var elapsedTicks = scrollStarted
            ? Math.Max(0L, lastTicks - scrollStartTicks)
            : 0L;
        return new CompactMediaMetadataScrollSnapshot(
            IsOverflowing,
            IsComplete,
            scrollStarted,
            elapsedTicks);
    }

    internal float GetOffset(long ticks) {
        if (!IsOverflowing || IsComplete) {
            return 0f;
        }

        // The first call only records the start and returns 0, so the scroll begins at rest.
        if (!scrollStarted) {
            scrollStarted = true;
            scrollStartTicks = ticks;
            lastTicks = ticks;
            return 0f;
        }

        if (rebasePending) {
            rebasePending = false;
            // Example: saved elapsed 500 gives a start of -500; a first call at tick 10000 moves
            // the start to 9500, so this call sees 500 elapsed.
            scrollStartTicks = ticks + scrollStartTicks;
            lastTicks = ticks;
        }

        // When the tick source goes backwards, restart the scroll from rest
        // instead of visually jumping to the elapsed animation position.
        if (ticks < lastTicks) {
            scrollStartTicks = ticks;
            lastTicks = ticks;
            return 0f;
        }

        lastTicks = ticks;
        // Elapsed time is clamped so it is never negative.
        var elapsed = ticks < scrollStartTicks ? 0 : ticks - scrollStartTicks;
        // Reaching the duration marks completion; every later call then returns 0 from the first
        // check.
        if (elapsed >= oneShotTicks) {
            IsComplete = true;
            return 0f;
        }

        return CompactMediaMetadata.GetScrollOffset(contentWidth, availableWidth, elapsed);
    }

    /// <summary>
    /// NaN and infinite widths count as zero, and negative widths clamp to zero.
    /// </summary>
    private static float NormalizeWidth(float value) {
        return float.IsNaN(value) || float.IsInfinity(value)
            ? 0f
            : Math.Max(0f, value);
    }
}

/// <summary>
/// Independent one-pass scroll state for the bounded compact player metadata lines.
/// </summary>
internal sealed class CompactMediaPlayerScrollState {
    /// <summary>
    /// A null entry means no saved progress for that line, which the scroll state treats as a fresh
    /// start.
    /// </summary>
    internal CompactMediaMetadataScrollSnapshot? Title { get; init; }
    internal CompactMediaMetadataScrollSnapshot? AlbumOrChapter { get; init; }
    internal CompactMediaMetadataScrollSnapshot? Artist { get; init; }
    internal CompactMediaMetadataScrollSnapshot? Source { get; init; }
}

/// <summary>
/// Compact media transport commands routed through the shared audio provider.
/// </summary>
internal sealed class CompactMediaPlayerCommands {
    internal Action Previous { get; init; }
    internal Action TogglePlayPause { get; init; }
    internal Action Next { get; init; }
    internal Action SkipBack { get; init; }
    internal Action SkipForward { get; init; }

    /// <summary>
    /// A null provider leaves every action null, so callers must check before invoking; the skip
    /// actions pass 30 to the provider's SkipBack and SkipForward.
    /// </summary>
    internal static CompactMediaPlayerCommands FromProvider(AudioProvider provider) {
        return new CompactMediaPlayerCommands {
            Previous = provider == null ? null : provider.Previous,
            TogglePlayPause = provider == null ? null : provider.TogglePause,
            Next = provider == null ? null : provider.Next,
            SkipBack = provider == null ? null : () => provider.SkipBack(30),
            SkipForward = provider == null ? null : () => provider.SkipForward(30),
        };
    }
}
