using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Calbelia;
using EliteG19s.Fonts;
using EliteG19s.Screens.Buttons;
using SharpDX;
using SharpDX.Direct2D1;
using Bitmap = SharpDX.Direct2D1.Bitmap;
using RectangleF = SharpDX.RectangleF;

namespace EliteG19s.Screens.AudioVisualizations
{
    /// <summary>
    /// Base of the visualization plugins: cover art and track info of the playing audio, beat
    /// detection, and a column of buttons at the right edge. Slot 0 switches to the next
    /// visualization; plugins that draw bars on the cover art also get previous, play/pause and
    /// next in slots 1-3, so subclasses put their own buttons below the slots taken here.
    /// </summary>
    public abstract class CoverArtPlugin : IAudioVisualizationPlugin
    {
        private const int BarCount = 16;
        private readonly bool renderBarsOnCoverart;
        private readonly object coverArtLock = new();
        private readonly int[] barMaxIndexes = new int[BarCount];
        private readonly float[] targetBars = new float[BarCount];
        private readonly float[] currentBars = new float[BarCount];
        private readonly List<InteractiveButton> buttons = new();
        private Bitmap coverArt;
        private RenderTarget coverArtRenderTarget;
        private bool isCoverArtStale = true;
        private DisplayText titleText;
        private DisplayText detailText;
        private int highlightedButton = -1;
        private bool disposed;

        protected CoverArtPlugin(AudioVisualizationScreen screen, bool renderBarsOnCoverart)
        {
            Screen = screen;
            this.renderBarsOnCoverart = renderBarsOnCoverart;
            BeatDetection = new BeatDetectionManager(screen);
            BeatDetection.BeatDetected += OnBeatDetected;

            AddButton(new InteractiveButton(Display, FontAwesome.dashboard, "Next Visualization", ButtonFontSize, screen.SelectNextPlugin), GetButtonSlot(0));
            if (renderBarsOnCoverart)
            {
                AddButton(new InteractiveButton(Display, FontAwesome.fast_backward, "Previous Track", ButtonFontSize, () => Screen.ScreenManager.AudioProvider?.Previous()), GetButtonSlot(1));
                AddButton(new InteractiveButton(Display, FontAwesome.play, "Play / Pause", ButtonFontSize, () => Screen.ScreenManager.AudioProvider?.TogglePause()), GetButtonSlot(2));
                AddButton(new InteractiveButton(Display, FontAwesome.fast_forward, "Next Track", ButtonFontSize, () => Screen.ScreenManager.AudioProvider?.Next()), GetButtonSlot(3));
            }
        }

        protected AudioVisualizationScreen Screen { get; }

        protected Display Display => Screen.Display;

        protected BeatDetectionManager BeatDetection { get; }

        public bool IsDrawFooter { get; protected set; }

        protected float ButtonSize => Math.Max(24f, Display.Height / 12f);

        protected float ButtonMargin => ButtonSize / 8f;

        protected FontSize ButtonFontSize => Display.Height <= 240 ? FontSize.Small : FontSize.Medium;

        private RectangleF GetButtonSlot(int slot) =>
            new RectangleF(Display.Width - ButtonSize - ButtonMargin, Screen.HeaderHeight + 2 + (ButtonSize + ButtonMargin) * slot, ButtonSize, ButtonSize);

        public virtual void Initialize()
        {
        }

        public virtual void UpdateMetadata()
        {
            lock (coverArtLock)
            {
                isCoverArtStale = true;
                titleText?.Dispose();
                detailText?.Dispose();
                titleText = detailText = null;
            }
        }

        public virtual void UpdateFrequencyIndexes() => EqualizerFrequencyBuckets.PopulateIndexes(barMaxIndexes, Screen.GetFrequencyIndex);

        public void OnFftValueUpdated(float[] fftValues)
        {
            BeatDetection.AnalyzeForBeats(fftValues, GetCurrentTicks());
            if (renderBarsOnCoverart && fftValues != null)
            {
                UpdateBars(fftValues);
            }
            OnFftValueUpdatedCore(fftValues);
        }

        protected virtual void OnFftValueUpdatedCore(float[] fftResults)
        {
        }

        protected virtual void OnBeatDetected(object sender, BeatDetectedEventArgs e)
        {
        }

        public void Draw(Vector2 vector, long ticks)
        {
            DrawWithCoverArt(vector, ticks);
            foreach (var button in buttons)
            {
                button.Draw();
            }
        }

        public abstract void DrawWithCoverArt(Vector2 vector, long ticks);

        public virtual void OnActivated(AudioVisualizationScreenOptions options)
        {
            BeatDetection.Reset();
            EqualizerFrequencyBuckets.PopulateIndexes(barMaxIndexes, Screen.GetFrequencyIndex);
            lock (coverArtLock)
            {
                isCoverArtStale = true;
            }
        }

        public virtual void OnDeactivated()
        {
            BeatDetection.Reset();
            foreach (var button in buttons)
            {
                Display.TooltipPresenter.Clear(button);
            }
        }

        protected virtual long GetCurrentTicks() => Utilities.TimeProvider.NowToAppTicks();

        public virtual object GetOptions() => null;

        protected void AddButton(InteractiveButton button, RectangleF rect)
        {
            button.BoundingBox = rect;
            buttons.Add(button);
        }

        public void SetHighlightIndex(int pos)
        {
            if (highlightedButton >= 0 && highlightedButton < buttons.Count)
            {
                buttons[highlightedButton].IsHighlighted = false;
            }

            // -1 clears the highlight; other out-of-range values wrap around.
            highlightedButton = buttons.Count == 0 || pos == -1 ? -1 : pos >= buttons.Count ? 0 : pos < 0 ? buttons.Count - 1 : pos;
            if (highlightedButton >= 0)
            {
                buttons[highlightedButton].IsHighlighted = true;
            }
        }

        public virtual bool OnButton(CalbeliaButtons button)
        {
            switch (button)
            {
                case CalbeliaButtons.Up:
                case CalbeliaButtons.Down:
                    int next = ButtonKeyboardFocus.FindNextVisibleIndex(highlightedButton, buttons.Count, button == CalbeliaButtons.Up ? -1 : 1, i => buttons[i].IsVisible);
                    SetHighlightIndex(next);
                    return buttons.Count > 0;
                case CalbeliaButtons.OK:
                    if (ButtonKeyboardFocus.CanActivate(highlightedButton, buttons.Count, i => buttons[i].IsVisible))
                    {
                        buttons[highlightedButton].HandleClick();
                        return true;
                    }
                    return false;
                default:
                    return false;
            }
        }

        public virtual bool HandleMouseClick(int x, int y)
        {
            foreach (var button in buttons)
            {
                if (button.IsHit(x, y))
                {
                    button.HandleClick();
                    return true;
                }
            }
            return false;
        }

        public virtual bool HandleMouseMove(int x, int y, MouseButtons mouseButtons)
        {
            bool isOver = false;
            foreach (var button in buttons)
            {
                button.OnMouseOver(x, y, mouseButtons);
                isOver |= button.IsHit(x, y);
            }
            return isOver;
        }

        public virtual bool HandleMouseWheel(int delta, int x, int y, Keys modifiers) => false;

        /// <summary>
        /// Draws the cover art of the playing track as a square; with no art only a faint frame
        /// shows. Plugins that asked for it get the spectrum bars across the lower half.
        /// </summary>
        protected void DrawCoverArt(Vector2 position, float size, float opacity)
        {
            var rect = new RectangleF(position.X, position.Y, size, size);
            lock (coverArtLock)
            {
                EnsureCoverArt();
                if (coverArt != null)
                {
                    Display.DrawBitmap(coverArt, rect, opacity, BitmapInterpolationMode.Linear);
                }
                else
                {
                    Display.RenderTarget.DrawRectangle(rect, Display.GetBrush(EliteBrush.BackgroundHighlight));
                }
            }

            if (renderBarsOnCoverart)
            {
                DrawBars(new RectangleF(rect.X, rect.Y + size / 2f, size, size / 2f), opacity);
            }
        }

        /// <summary>
        /// Cover art in the top-left corner with title, artist and album beside it.
        /// </summary>
        protected void DrawTrackInfo(Vector2 vector, long ticks, float coverSize, bool drawPanel)
        {
            var coverPosition = new Vector2(vector.X + 10, vector.Y + 10);
            if (drawPanel)
            {
                Display.RenderTarget.FillRectangle(new RectangleF(0, vector.Y, Display.Width, coverSize + 20), Display.GetBrush(EliteBrush.Background));
            }

            DrawCoverArt(coverPosition, coverSize, 1f);
            lock (coverArtLock)
            {
                EnsureTrackText(Display.Width - coverSize - 30 - ButtonSize - ButtonMargin);
                var textPosition = new Vector2(coverPosition.X + coverSize + 10, coverPosition.Y);
                titleText?.Draw(textPosition, Display.GetBrush(EliteBrush.Orange));
                if (titleText != null && detailText != null)
                {
                    detailText.Draw(new Vector2(textPosition.X, textPosition.Y + titleText.Metrics.Height + 4), Display.GetBrush(EliteBrush.Yellow));
                }
            }
        }

        private void EnsureCoverArt()
        {
            var renderTarget = Display.RenderTarget;
            if (!isCoverArtStale && ReferenceEquals(renderTarget, coverArtRenderTarget))
            {
                return;
            }

            coverArt?.Dispose();
            coverArt = null;
            coverArtRenderTarget = renderTarget;
            isCoverArtStale = false;
            using var snapshot = Screen.ScreenManager.AudioProvider?.GetCurrentArtSnapshot();
            if (snapshot != null && renderTarget != null)
            {
                coverArt = Display.DXManager.LoadBitmap(snapshot, renderTarget);
            }
        }

        private void EnsureTrackText(float maxWidth)
        {
            if (titleText != null || maxWidth <= 0)
            {
                return;
            }

            var audio = Screen.ScreenManager.AudioProvider;
            titleText = Display.CreateText(EliteFont.Sintony, FontSize.Medium, audio?.CurrentSong ?? audio?.CurrentTitle ?? "(no music playing)", maxWidth);
            var details = string.Join("\n", new[] { audio?.CurrentArtist, audio?.CurrentAlbum ?? audio?.CurrentStation }.Where(s => !string.IsNullOrWhiteSpace(s)));
            detailText = details.Length == 0 ? null : Display.CreateText(EliteFont.Sintony, FontSize.Small, details, maxWidth);
        }

        private void UpdateBars(float[] fft)
        {
            int half = Math.Min(fft.Length, Screen.ScreenManager.FastFourierCollector.FftLength / 2);
            int bar = 0;
            float barMax = 0f;
            for (int i = 0; i < half && bar < BarCount; i++)
            {
                barMax = Math.Max(barMax, fft[i]);
                if (i >= barMaxIndexes[bar])
                {
                    targetBars[bar++] = AudioVisualizationScreen.CalcRatio(barMax);
                    barMax = 0f;
                }
            }
        }

        private void DrawBars(RectangleF rect, float opacity)
        {
            float barWidth = rect.Width / BarCount;
            using var brush = Display.CreateBrush(EliteColors.Orange, Math.Max(0.35f, opacity * 0.8f));
            for (int i = 0; i < BarCount; i++)
            {
                // Bars jump up at once and fall back by a third of the gap per frame.
                currentBars[i] = targetBars[i] >= currentBars[i] ? targetBars[i] : currentBars[i] + (targetBars[i] - currentBars[i]) / 3f;
                float height = rect.Height * currentBars[i];
                Display.RenderTarget.FillRectangle(new RectangleF(rect.X + i * barWidth + 1, rect.Bottom - height, barWidth - 2, height), brush);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed || !disposing)
            {
                return;
            }

            disposed = true;
            BeatDetection.BeatDetected -= OnBeatDetected;
            foreach (var button in buttons)
            {
                button.Dispose();
            }
            buttons.Clear();
            lock (coverArtLock)
            {
                coverArt?.Dispose();
                titleText?.Dispose();
                detailText?.Dispose();
                coverArt = null;
                titleText = detailText = null;
            }
        }
    }
}
