/*
 * Turns speech announced by the space traffic manager into an animated word cloud drawn over the
 * cover art. Each speech-start event queues the spoken words, each with the tick at which it is
 * due, taken from per-word timing offsets or from a 0.3 s stagger. Every frame DrawWithCoverArt
 * moves due words into the cloud, caps it at 100 words, then updates, prunes and draws them. A
 * repeated word counts up, grows in font tier and scale, and is moved by a fresh spiral search,
 * while a new word joins only if a spiral search from the centre finds free room. Words shrink
 * step by step after 60 s and expire after 120 s unless an upcoming utterance protects them, and
 * the speech handler and the draw loop share both word lists under one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SharpDX;
using EliteG19s.Utilities;
using SpaceTrafficControl;

namespace EliteG19s.Screens.AudioVisualizations
{
    public class WordCloudPlugin : CoverArtPlugin
    {
        /// <summary>
        /// Cap on visible words; each frame, entries beyond it are removed from the front of
        /// _words, which holds the least recently added or re-counted words because touched words
        /// are re-added at the end.
        /// </summary>
        private const int MaxWords = 100;
        /// <summary>
        /// Taken by the speech-start handler, the draw loop and Dispose, so _words and
        /// _pendingWords are changed by one of them at a time.
        /// </summary>
        private readonly object _lock = new();
        private readonly List<WordItem> _words = new();
        private readonly Random _random = new();
        /// <summary>
        /// Words waiting for their ShowAtTicks; the speech handler fills it and DrawWithCoverArt
        /// drains it once the frame ticks reach that time, which keeps the cloud in step with the
        /// speech.
        /// </summary>
        private readonly List<PendingWord> _pendingWords = new();

        // List of words to ignore when displaying in the Word Cloud
        private HashSet<string> _ignoredWords = new(StringComparer.OrdinalIgnoreCase)
        {
            "is","a","an","the","and","or","but","if","then","else","to","of","in","on","for","with","at","by","from","it","its","that","this","these","those"
        };

        public WordCloudPlugin(AudioVisualizationScreen screen) : base(screen, true)
        {
        }

        /// <summary>
        /// One queued occurrence and the app tick at which it becomes due; the same text may be
        /// queued more than once.
        /// </summary>
        private class PendingWord
        {
            public string Text { get; set; }
            public long ShowAtTicks { get; set; }
        }

        public override void UpdateFrequencyIndexes()
        {
        }

        /// <summary>
        /// One visible word with its own text layout, counter, scale and position animations and
        /// lifetime; the plugin calls Update then Draw on it each frame and disposes it when it
        /// expires, is trimmed or cannot be placed.
        /// </summary>
        private class WordItem : IDisposable
        {
            /// <summary>
            /// Count stops at 5, so targetScale peaks at 1 + 4 × 0.15 = 1.6 and the font at Large.
            /// </summary>
            private const int MaxCountForGrowth = 5;
            /// <summary>
            /// Durations are seconds times Stopwatch.Frequency, so they compare directly with the
            /// tick values passed to Update and Draw.
            /// </summary>
            private static readonly long LifeTimeStopwatchTicks = 120 * Stopwatch.Frequency; // 120 seconds
            /// <summary>
            /// Shrinking starts 60 s after the last creation or increment, leaving the remaining 60
            /// s of the lifetime for stepping Count down.
            /// </summary>
            private static readonly long ShrinkDelayStopwatchTicks = 60 * Stopwatch.Frequency; // 60s
            private static readonly long FadeInStopwatchTicks = (long) (0.3 * Stopwatch.Frequency);
            private static readonly long FadeOutStopwatchTicks = 1 * Stopwatch.Frequency;
            private static readonly long ScaleAnimationStopwatchTicks = (long) (0.25 * Stopwatch.Frequency);
            private static readonly long PositionAnimationStopwatchTicks = (long) (0.3 * Stopwatch.Frequency);

            public string Text { get; private set; }
            public int Count { get; private set; }
            public DisplayText DisplayText { get; private set; }
            public Vector2 Position { get; set; }
            private float currentScale = 1f;
            private float targetScale = 1f;
            /// <summary>
            /// Bounds and placement use the larger of the animated and target scales, so a growing
            /// word reserves its final size at once and a shrinking word keeps its larger footprint
            /// until the animation lands.
            /// </summary>
            public float EffectiveScale => Math.Max(currentScale, targetScale);

            private FontSize CurrentFontSize;
            private readonly Display display;
            /// <summary>
            /// Zero means no scale animation is running; Update sets it back to 0 when the
            /// animation completes.
            /// </summary>
            private long scaleAnimationStart = 0;

            // Position animation state (helps push-away moves to appear smoother)
            private Vector2 positionStart;
            private Vector2 positionTarget;
            private long positionAnimationStart = 0;

            /// <summary>
            /// Rectangle used for collision and screen-edge tests: the scaled text box, turned 90°
            /// about the text's centre for vertical words by swapping width and height, plus a
            /// margin. Example: a 100×20 horizontal word at scale 1 gets a 4 px margin and the rect
            /// (X−4, Y−4, 108, 28); the same word vertical is centred on (X+50, Y+10), giving
            /// (X+36, Y−44, 28, 108).
            /// </summary>
            public RectangleF Bounds
            {
                get
                {
                    var s = this.EffectiveScale;
                    var w = this.DisplayText.Metrics.Width * s;
                    var h = this.DisplayText.Metrics.Height * s;
                    var rw = IsVertical ? h : w;
                    var rh = IsVertical ? w : h;
                    var center = new Vector2(Position.X + w * 0.5f, Position.Y + h * 0.5f);
                    // margin between words in pixels (padding)
                    var margin = Math.Max(1f, Math.Min(12f, Math.Max(w, h) * 0.04f));
                    return new RectangleF(center.X - rw * 0.5f - margin, center.Y - rh * 0.5f - margin, rw + margin * 2, rh + margin * 2);
                }
            }

            public bool IsVertical { get; private set; }
            public Vector4 Color { get; private set; }
            public long CreationTicks { get; private set; }
            public bool IsExpired { get; private set; }
            /// <summary>
            /// Tick until which the word may not expire; ProtectUntil only ever raises it.
            /// </summary>
            private long protectedUntilTicks = 0;

            /// <summary>
            /// The layout gets unbounded width and height so its metrics give the word's natural
            /// size; Count and shrinkInitialCount both start at 1, so a new word never shrinks.
            /// </summary>
            public WordItem(Display display, long ticks, string text, FontSize fontSize, Vector4 color, bool isVertical)
            {
                // Accept an explicit font size for this WordItem
                this.display = display;
                Text = text;
                this.CurrentFontSize = fontSize;
                DisplayText = display.CreateText(EliteFont.Sintony, CurrentFontSize, text, float.MaxValue, float.MaxValue, SharpDX.DirectWrite.TextAlignment.Leading);
                Color = color;
                IsVertical = isVertical;
                CreationTicks = ticks;
                IsExpired = false;
                Count = 1; // The first occurrence
                shrinkInitialCount = Count;
            }

            /// <summary>
            /// Called when the word is heard again: raises Count up to 5, rebuilds the text layout
            /// if the font tier changes, starts a 0.25 s scale animation, restarts the lifetime and
            /// flags the word for repositioning.
            /// </summary>
            public void IncrementCount(long ticks)
            {
                if (Count < MaxCountForGrowth)
                    Count++;
                // Center font handling: start with Small, medium at 3, Large at MaxCount (5) only
                var newSize = FontSizeFromCount(Count);
                if (newSize != CurrentFontSize)
                {
                    var currentText = Text;
                    // The old layout is disposed before it is replaced, since this item disposes
                    // whatever DisplayText it holds.
                    DisplayText.Dispose();
                    this.CurrentFontSize = newSize;
                    DisplayText = display.CreateText(EliteFont.Sintony, CurrentFontSize, currentText, float.MaxValue, float.MaxValue, SharpDX.DirectWrite.TextAlignment.Leading);
                }

                // Start scale animation to targetScale
                targetScale = 1f + (Count - 1) * 0.15f;
                this.scaleAnimationStart = ticks;
                // Resetting CreationTicks sets age back to 0, which restarts the 120 s expiry, the
                // shrink delay and the fade-in in Draw, so a repeated word fades in again from
                // zero opacity.
                CreationTicks = ticks; // renew
                shrinkInitialCount = Count;
                IsExpired = false;

                // Mark that this word needs to move slightly (push-away) after enlarging
                NeedsReposition = true;
            }

            // Start a smooth position animation from -> to
            public void StartPositionAnimation(Vector2 from, Vector2 to, long startTicks)
            {
                this.positionStart = from;
                this.positionTarget = to;
                this.positionAnimationStart = startTicks;
                // Position jumps back to the start point at once; Update then eases it toward the
                // target over 0.3 s.
                this.Position = from;
            }

            // Set orientation directly during display (used when a spiral placement fails)
            public void SetOrientation(bool isVertical)
            {
                if (IsVertical == isVertical) return;
                // Only the flag changes; Bounds and Draw read it, so the next placement test and
                // frame use the swapped width and height.
                IsVertical = isVertical;
            }

            // Temporary flag to indicate cloud should attempt to reposition this item
            public bool NeedsReposition { get; private set; } = false;

            public void ClearRepositionFlag()
            {
                this.NeedsReposition = false;
            }

            // Expose current font size so the plugin can try temporarily lowering it when
            // attempting to reposition a potentially-too-large word.
            public FontSize GetCurrentFontSize()
            {
                return this.CurrentFontSize;
            }

            /// <summary>
            /// Swaps the text layout to another font tier and disposes the old one; used both to
            /// undo a failed reposition and by the shrink steps in Update, and Bounds changes with
            /// the new metrics.
            /// </summary>
            public void RestoreFontSize(FontSize size)
            {
                if (size == this.CurrentFontSize) return;
                this.DisplayText?.Dispose();
                this.CurrentFontSize = size;
                this.DisplayText = display.CreateText(EliteFont.Sintony, this.CurrentFontSize, Text, float.MaxValue, float.MaxValue, SharpDX.DirectWrite.TextAlignment.Leading);
            }

            // Protect this word from expiration until the given ticks (e.g., speech end)
            public void ProtectUntil(long ticks)
            {
                // Keeps the later deadline, so a smaller tick cannot shorten protection that is
                // already set.
                if (ticks > protectedUntilTicks)
                    protectedUntilTicks = ticks;
            }

            public bool IsProtected(long currentTicks)
            {
                // Inclusive: the word still counts as protected on the deadline tick itself.
                return currentTicks <= protectedUntilTicks;
            }

            // Map count to FontSize: Small -> Medium at 3 -> Large at MaxCount
            private FontSize FontSizeFromCount(int count)
            {
                // Tiers: counts 1–2 give Small, 3–4 give Medium, 5 gives Large.
                if (count >= MaxCountForGrowth)
                    return FontSize.Large;
                if (count >= 3)
                    return FontSize.Medium;
                return FontSize.Small;
            }

            /// <summary>
            /// Count at the last creation or increment; the shrink schedule divides the time after
            /// the delay into this value minus one steps, and shrinking itself does not change it.
            /// </summary>
            private int shrinkInitialCount = 1;

            public void Update(long currentTicks)
            {
                // Age is measured from CreationTicks, which IncrementCount renews, so a repeated
                // word starts its lifetime over.
                var age = currentTicks - CreationTicks;

                // Step-based shrink: after delay, decrement Count over remaining lifetime
                if (age >= ShrinkDelayStopwatchTicks && shrinkInitialCount > 1)
                {
                    // Example: with shrinkInitialCount 5 there are 4 steps of 60 s / 4 = 15 s; at
                    // age 90 s, 30 s have passed after the delay, giving 2 steps and Count 3
                    // (Medium, targetScale 1.3); by age 120 s Count is 1.
                    var durationAfterDelay = LifeTimeStopwatchTicks - ShrinkDelayStopwatchTicks;
                    var elapsedAfterDelay = age - ShrinkDelayStopwatchTicks;
                    var stepCount = Math.Max(1, shrinkInitialCount - 1);
                    var stepDuration = durationAfterDelay / stepCount;
                    // Math.Max(1L, …) guards the division and Math.Min stops stepsPassed at the
                    // last step, so the computed count never drops below 1.
                    var stepsPassed = (int) Math.Min(stepCount, elapsedAfterDelay / Math.Max(1L, stepDuration));
                    var newCount = Math.Max(1, shrinkInitialCount - stepsPassed);
                    // Acts only when the computed count is below the current one, so the layout
                    // and scale animation restart once per step rather than every frame.
                    if (newCount < Count)
                    {
                        this.Count = newCount;
                        var newSize = FontSizeFromCount(this.Count);
                        if (newSize != CurrentFontSize)
                            RestoreFontSize(newSize);
                        targetScale = 1f + (Count - 1) * 0.15f;
                        scaleAnimationStart = currentTicks;
                    }
                }

                // Expiration: expire after LifeTimeStopwatchTicks unless protected
                if (age > LifeTimeStopwatchTicks && !IsProtected(currentTicks))
                {
                    // The plugin's draw loop disposes and removes expired words; a protected word
                    // stays past 120 s until its protection tick has passed.
                    IsExpired = true;
                }

                // Scale animation
                if (this.scaleAnimationStart > 0)
                {
                    var elapsed = currentTicks - this.scaleAnimationStart;
                    if (elapsed >= ScaleAnimationStopwatchTicks)
                    {
                        this.currentScale = this.targetScale;
                        // Resetting to 0 stops interpolation until the next increment or shrink
                        // step starts a new animation.
                        this.scaleAnimationStart = 0;
                    }
                    else
                    {
                        // Progress runs 0→1 over 0.25 s and is eased with 1 − (1 − p)², fast at
                        // first and slowing toward the end.
                        var progress = (float) elapsed / ScaleAnimationStopwatchTicks;
                        // Smooth ease-out
                        progress = 1f - (1f - progress) * (1f - progress);
                        // Interpolation begins at scale 1, not at the previous currentScale: at p
                        // = 0.5 the eased value is 0.75, so a target of 1.6 gives 1.45.
                        this.currentScale = 1f + (targetScale - 1f) * progress;
                    }
                }

                // Position animation (simple ease-out)
                if (this.positionAnimationStart > 0)
                {
                    var elapsed = currentTicks - this.positionAnimationStart;
                    if (elapsed >= PositionAnimationStopwatchTicks)
                    {
                        this.Position = this.positionTarget;
                        this.positionAnimationStart = 0;
                    }
                    else
                    {
                        // Same ease-out as the scale animation, applied to both axes between
                        // positionStart and positionTarget over 0.3 s.
                        var progress = (float) elapsed / PositionAnimationStopwatchTicks;
                        // Ease-out
                        progress = 1f - (1f - progress) * (1f - progress);
                        this.Position = new Vector2(
                            this.positionStart.X + (this.positionTarget.X - this.positionStart.X) * progress,
                            this.positionStart.Y + (this.positionTarget.Y - this.positionStart.Y) * progress);
                    }
                }
            }

            /// <summary>
            /// Draws the word fading in over the first 0.3 s of its age and out over the last 1 s
            /// of the 120 s lifetime, scaled about the text's centre and rotated 90° when vertical.
            /// </summary>
            public void Draw(Display display, long ticks)
            {
                // Fade in/out
                var age = ticks - CreationTicks;
                var opacity = 1f;
                if (age < FadeInStopwatchTicks)
                {
                    opacity = (float) age / FadeInStopwatchTicks;
                }
                else if (age > LifeTimeStopwatchTicks - FadeOutStopwatchTicks)
                {
                    // Example: at age 119.5 s the word is 0.5 s into the 1 s fade, so opacity is
                    // 0.5.
                    opacity = 1f - (float) (age - (LifeTimeStopwatchTicks - FadeOutStopwatchTicks)) / FadeOutStopwatchTicks;
                }

                // Ages past the lifetime, reached while a word is protected, give negative values
                // here, which the clamp turns into full transparency.
                if (opacity < 0) opacity = 0;
                if (opacity > 1) opacity = 1;

                // A brush is created and disposed per word per frame so each word gets its own
                // colour and opacity.
                using (var brush = display.CreateBrush(Color))
                {
                    brush.Opacity = opacity;

                    // Scale around the center of the text
                    var scale = this.currentScale;
                    // Centre of the scaled text box, the same centre that Bounds uses.
                    var center = new Vector2(Position.X + DisplayText.Metrics.Width * 0.5f * scale, Position.Y + DisplayText.Metrics.Height * 0.5f * scale);

                    // Save current transform
                    var oldTransform = display.RenderTarget.Transform;

                    // Use Pi/2 radians for vertical words (90 degrees clockwise)
                    var rotation = IsVertical ? (float)(Math.PI * 0.5) : 0f;
                    // Scaling then rotation, both about the same centre; the result replaces the
                    // render target's transform instead of composing with it, and the saved
                    // transform is put back after drawing.
                    var transform = Matrix3x2.Scaling(scale, scale, center) * Matrix3x2.Rotation(rotation, center);
                    display.RenderTarget.Transform = transform;

                    // The text is laid out at its unscaled size centred on that point, so the
                    // transform alone supplies growth and rotation.
                    DisplayText.Draw(new Vector2(center.X - DisplayText.Metrics.Width * 0.5f, center.Y - DisplayText.Metrics.Height * 0.5f), brush);

                    // Restore transform
                    display.RenderTarget.Transform = oldTransform;
                }
            }

            public void Dispose()
            {
                DisplayText?.Dispose();
            }
        }

        /// <summary>
        /// Adds one occurrence of text, matched case-insensitively against visible words: a known
        /// word is counted up and moved by a fresh spiral search, a new one gets a random colour
        /// and orientation at Small size and is kept only if the spiral finds room. Its only caller
        /// holds _lock.
        /// </summary>
        private void AddWordToCloud(string text, long ticks)
        {
            // Check if word already exists
            var existingWord = _words.FirstOrDefault(w => string.Equals(w.Text, text, StringComparison.OrdinalIgnoreCase));
            if (existingWord != null)
            {
                // Saved before PlaceWordSpiral overwrites Position while probing, so a successful
                // move can animate from here and a failed one can snap back.
                var oldPosition = existingWord.Position;

                // Remember current font size so we can revert if a reposition attempt fails
                var oldFontSize = existingWord.GetCurrentFontSize();

                // Increment on screen
                existingWord.IncrementCount(ticks);

                // If the word requested repositioning, attempt to move it with a little
                // randomness to reduce collisions.
                if (existingWord.NeedsReposition)
                {
                    // Remove temporarily from the list so IsValidPlacement doesn't consider it
                    _words.Remove(existingWord);

                    // Use spiral placement around previous location for repositioning (prefers parallel extension)
                    var placed = PlaceWordSpiral(existingWord);

                    // If not placed, try toggling the word's orientation and retrying
                    Vector2 toPos = existingWord.Position;
                    // Second attempt in the opposite orientation; swapping the Bounds width and
                    // height can let a long word fit where it did not.
                    if (!placed)
                    {
                        existingWord.SetOrientation(!existingWord.IsVertical);
                        placed = PlaceWordSpiral(existingWord);
                        toPos = existingWord.Position;
                    }

                    // PlaceWordSpiral has already set Position to the found spot;
                    // StartPositionAnimation moves the word back to oldPosition and eases it to
                    // toPos.
                    if (placed)
                    {
                        existingWord.StartPositionAnimation(oldPosition, toPos, ticks);
                    }
                    else
                    {
                        // Revert to old position and restore previous font size if needed
                        existingWord.Position = oldPosition;
                        // Position returns to oldPosition and the font tier to the one saved
                        // before the increment; exceptions from rebuilding the layout are ignored.
                        try
                        {
                            existingWord.RestoreFontSize(oldFontSize);
                        }
                        catch { }
                    }

                    // Re-add regardless of placed result so it stays visible and eligible for future moves
                    _words.Add(existingWord);

                    // Clear the flag so it becomes eligible for future move attempts
                    existingWord.ClearRepositionFlag();
                }
                else
                {
                    // Move to end to keep recency ordering
                    _words.Remove(existingWord);
                    _words.Add(existingWord);
                }
                return;
            }

            // Random elite color
            var color = GetRandomEliteColor();

            // Random orientation (30% chance vertical)
            var isVertical = _random.NextDouble() < 0.3;

            // Initial font size (start small)
            const FontSize initialFontSize = FontSize.Small;

            // Starts at Count 1, Small font and scale 1; it joins _words only if placement
            // succeeds.
            var wordItem = new WordItem(Display, ticks, text, initialFontSize, color, isVertical);

            // Unplaceable words are disposed at once, so a crowded cloud drops new words without
            // any other effect.
            if (PlaceWordSpiral(wordItem))
            {
                _words.Add(wordItem);
            }
            else
            {
                // Couldn't place, dispose
                wordItem.Dispose();
            }
        }

        private FontSize DetermineFontSize(int existingWordCount)
        {
            // More words = larger fonts appear
            if (existingWordCount < 5)
                return FontSize.Large;
            else if (existingWordCount < 15)
                return FontSize.Medium;
            else
                return FontSize.Small;
        }

        /// <summary>
        /// Looks for a free spot for the word: first the search centre, then points along an
        /// Archimedean spiral r = radiusStep × θ turning in a random direction, until
        /// IsValidPlacement accepts one. On success Position holds the spot; on failure it is left
        /// at the last probed point.
        /// </summary>
        private bool PlaceWordSpiral(WordItem word)
        {
            // Centre of the search; subtracting 25 from Height puts it 12.5 px above the middle of
            // the display.
            var center = new Vector2(Display.Width / 2f, (Display.Height - 25) / 2f);
            var scale = word.EffectiveScale;
            var baseW = word.DisplayText.Metrics.Width * scale;
            var baseH = word.DisplayText.Metrics.Height * scale;

            // dynamic margin for bounds sizing
            var margin = Math.Max(2f, Math.Min(18f, Math.Max(baseW, baseH) * 0.08f));

            // Offsets that turn a spiral point into a top-left Position, with sides swapped for
            // vertical words; this margin (2–18 px, 8% of the longer side) is larger than the one
            // in Bounds.
            float rectWForPos = word.IsVertical ? (baseH + margin * 2f) : (baseW + margin * 2f);
            float rectHForPos = word.IsVertical ? (baseW + margin * 2f) : (baseH + margin * 2f);

            // First check center placement
            word.Position = new Vector2(center.X - rectWForPos / 2f, center.Y - rectHForPos / 2f);
            // Passing the word as the one to ignore means a probe is never rejected against the
            // word's own Bounds.
            if (IsValidPlacement(word, word)) return true;

            // Spiral search (Archimedean) - adapt spacing to word size
            var angleStep = 2f;
            // Spiral spacing scales with word size, measured from Bounds at the centre position
            // just probed.
            var avgSize = Math.Max(1f, Math.Max(word.Bounds.Width, word.Bounds.Height));
            // compress the spiral for typically small word sizes so neighbors stack more closely
            var radiusStep = angleStep * Math.Max(1f, avgSize / 50f); // more gradual growth for small words
            var stepRadians = 0.15f;
            // Example: a word whose Bounds are at most 50 px on each side gets radiusStep 2 and
            // maxSteps 120, i.e. 800 probes 0.15 rad apart reaching a radius of 240 px; a 100 px
            // word gets radiusStep 4 and maxSteps 240, 1600 probes out to 960 px, and probes off
            // the screen are rejected by IsValidPlacement.
            var maxSteps = 120f * Math.Max(1f, avgSize / 50f);
            // A random spiral direction lets repeated searches fill either side of the centre.
            var clockwise = _random.NextDouble() < 0.5 ? 1f : -1f;

            for (float step = 0; step < maxSteps; step += stepRadians)
            {
                // The first iteration, step 0, probes the centre point again.
                var r = radiusStep * step;
                var angle = step * clockwise;
                var x = center.X + r * (float)Math.Cos(angle);
                var y = center.Y + r * (float)Math.Sin(angle);
                // Position corresponds to top-left; subtract half of rect size
                word.Position = new Vector2(x - rectWForPos / 2f, y - rectHForPos / 2f);
                if (IsValidPlacement(word, word)) return true;
            }
            return false;
        }

        private bool IsValidPlacement(WordItem word)
        {
            return IsValidPlacement(word, null);
        }

        /// <summary>
        /// Accepts a position only if the word's Bounds lie inside the screen with 25 px reserved
        /// at top and bottom and do not intersect any other word's Bounds grown by 2–12 px (3% of
        /// its longer side).
        /// </summary>
        private bool IsValidPlacement(WordItem word, WordItem ignore)
        {
            var wordRect = word.Bounds;

            // Check if within screen bounds
            if (wordRect.Left < 0 || wordRect.Top < 25 || wordRect.Right > Display.Width || wordRect.Bottom > Display.Height - 25)
                return false;

            // Check overlap with other words (dynamic padding based on object size)
            foreach (var other in _words)
            {
                // Reference comparison; a null ignore skips no word.
                if (other == ignore) continue;

                var otherRect = other.Bounds;
                // Dynamic spacing: minimum 2 px, scale based on object size (to allow small words to stack closely)
                var extraSpace = Math.Max(2f, Math.Min(12f, Math.Max(otherRect.Width, otherRect.Height) * 0.03f));
                var expandedRect = new RectangleF(
                    otherRect.Left - extraSpace,
                    otherRect.Top - extraSpace,
                    otherRect.Width + extraSpace * 2,
                    otherRect.Height + extraSpace * 2
                );

                if (wordRect.Intersects(expandedRect))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Per-frame entry: draws the cover art square centred between the 25 px bands, then, under
        /// _lock, promotes due pending words, trims the cloud to MaxWords, and updates, prunes and
        /// draws each word; the vector argument is not used.
        /// </summary>
        public override void DrawWithCoverArt(Vector2 vector, long ticks)
        {
            // Display album cover in center
            var availableHeight = Display.Height - 50f;
            var availableWidth = Display.Width;
            // The square side is the smaller of the width and the height less 50 px; for a 320×240
            // display it is 190 px at (65, 25).
            var coverSize = Math.Min(availableHeight, availableWidth);
            var coverPos = new Vector2(
                (Display.Width - coverSize) / 2f,
                (Display.Height - 50 - coverSize) / 2f + 25
            );
            DrawCoverArt(coverPos, coverSize, 0.15f); // Semi-transparent background

            lock (_lock)
            {
                // Promote pending words that are due into the visual cloud
                // Only promote words whose ShowAtTicks has arrived (TTS playback sync).
                var due = _pendingWords.Where(p => ticks >= p.ShowAtTicks).ToList();
                if (due.Count > 0)
                {
                    // Grouping by time and case-sensitive text merges only identical entries, and
                    // each group still adds its text Count times, so a word queued twice grows
                    // twice; every addition uses the current frame's ticks, not ShowAtTicks.
                    var grouped = due.GroupBy(p => new { p.ShowAtTicks, p.Text }).Select(g => new { g.Key.ShowAtTicks, g.Key.Text, Count = g.Count() });
                    foreach (var g in grouped)
                    {
                        for (int i = 0; i < g.Count; i++)
                            AddWordToCloud(g.Text, ticks);
                    }

                    // Remove the ones we just consumed (those with ShowAtTicks <= ticks)
                    _pendingWords.RemoveAll(p => ticks >= p.ShowAtTicks);
                }

                // If we've exceeded the maximum number of words, remove the oldest words
                while (_words.Count > MaxWords)
                {
                    // Index 0 holds the word least recently added or counted, because
                    // AddWordToCloud re-appends every word it touches.
                    var w = _words[0];
                    w.Dispose();
                    _words.RemoveAt(0);
                }

                // Update and remove expired
                for (int i = _words.Count - 1; i >= 0; i--)
                {
                    // Walking backwards lets RemoveAt(i) drop expired words without skipping the
                    // next one; surviving words are drawn in reverse list order, so the oldest are
                    // painted last, over newer ones.
                    var word = _words[i];
                    word.Update(ticks);

                    if (word.IsExpired)
                    {
                        word.Dispose();
                        _words.RemoveAt(i);
                    }
                    else
                    {
                        word.Draw(Display, ticks);
                    }
                }
            }
        }

        protected override void OnFftValueUpdatedCore(float[] results)
        {
            // Not used for word cloud
        }

        public override void Initialize()
        {
            // Without a SpaceTrafficManager no speech events arrive and no words are ever queued.
            if (Screen.ScreenManager.SpaceTrafficManager != null)
            {
                Screen.ScreenManager.SpaceTrafficManager.OnSpeechStart += SpaceTrafficManager_OnSpeechStart;
            }
        }

        /// <summary>
        /// Turns one speech-start event into pending words with due times: baseStart is now plus
        /// DelayBeforeSpeech in app ticks, so it can be compared with the frame ticks in
        /// DrawWithCoverArt. Visible words about to be spoken again are protected until their slot
        /// so they do not expire first.
        /// </summary>
        private void SpaceTrafficManager_OnSpeechStart(object sender, SpeechEventArgs e)
        {
            lock (_lock)
            {
                var baseStart = EliteG19s.Utilities.TimeProvider.DateTimeToAppTicks(DateTime.UtcNow + e.DelayBeforeSpeech);

                // Without word timings the text is split on whitespace and each word gets a slot
                // 0.3 s after the previous one; skipped words still use up a slot, keeping later
                // words roughly in step with the speech.
                if (e.WordBoundaries == null || e.WordBoundaries.Count == 0)
                {
                    if (!string.IsNullOrWhiteSpace(e.Text))
                    {
                        // Only whitespace splits words, so attached punctuation stays and "bay."
                        // and "bay" count as different texts.
                        var parts = e.Text.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                        long staggerTicks = 0;
                        foreach (var wordText in parts)
                        {
                            // Words under 3 characters or in _ignoredWords (compared
                            // case-insensitively) are skipped; for "the docking bay", 'the' is
                            // skipped, 'docking' is due at baseStart + 0.3 s and 'bay' at
                            // baseStart + 0.6 s.
                            if (wordText.Length < 3 || _ignoredWords.Contains(wordText))
                            {
                                staggerTicks += (long) (0.3 * Stopwatch.Frequency);
                                continue;
                            }

                            var showAt = baseStart + staggerTicks;
                            _pendingWords.Add(new PendingWord { Text = wordText, ShowAtTicks = showAt });

                            var existing = _words.FirstOrDefault(w => string.Equals(w.Text, wordText, StringComparison.OrdinalIgnoreCase));
                            if (existing != null)
                            {
                                // Protection lasts until this occurrence is due, so the expiry
                                // check in Update waits until that tick has passed.
                                existing.ProtectUntil(showAt);
                            }

                            staggerTicks += (long) (0.3 * Stopwatch.Frequency); // 0.3s spacing between words
                        }
                    }
                    return;
                }

                // With word timings, each word is due at baseStart plus its offset converted from
                // seconds to Stopwatch ticks, with the same length and ignore filters and no
                // stagger.
                foreach (var wb in e.WordBoundaries)
                {
                    if (string.IsNullOrWhiteSpace(wb.Text)) continue;
                    if (wb.Text.Length < 3 || _ignoredWords.Contains(wb.Text)) continue;

                    var offsetTicks = (long) (wb.Offset.TotalSeconds * Stopwatch.Frequency);
                    var wordShowTicks = baseStart + offsetTicks;

                    _pendingWords.Add(new PendingWord { Text = wb.Text, ShowAtTicks = wordShowTicks });

                    var existing = _words.FirstOrDefault(w => string.Equals(w.Text, wb.Text, StringComparison.OrdinalIgnoreCase));
                    if (existing != null)
                    {
                        existing.ProtectUntil(wordShowTicks);
                    }
                }
            }
        }

        /// <summary>
        /// Picks uniformly from seven palette colours; the array is rebuilt on each call.
        /// </summary>
        private Vector4 GetRandomEliteColor()
        {
            var colors = new[]
            {
                EliteColors.Orange,
                EliteColors.Yellow,
                EliteColors.Red,
                EliteColors.Blue,
                EliteColors.LightBlue,
                EliteColors.Green,
                EliteColors.White
            };
            return colors[_random.Next(colors.Length)];
        }

        /// <summary>
        /// Unsubscribes from speech events, then disposes every visible word's text layout under
        /// _lock before the base cleanup runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (Screen.ScreenManager.SpaceTrafficManager != null)
                {
                    Screen.ScreenManager.SpaceTrafficManager.OnSpeechStart -= SpaceTrafficManager_OnSpeechStart;
                }

                lock (_lock)
                {
                    foreach (var word in _words)
                    {
                        word.Dispose();
                    }
                    _words.Clear();
                }
            }
            base.Dispose(disposing);
        }
    }
}
