using System;
using SharpDX;
using RectangleF = SharpDX.RectangleF;

namespace EliteG19s.Screens.AudioVisualizations
{
    /// <summary>
    /// Bar equalizer. Mode 0 shows the track info above the bars, mode 1 fills the screen with
    /// bars, and mode 2 shows the cover art full height with the bars drawn across it.
    /// </summary>
    public class EqualizerPlugin : CoverArtPlugin
    {
        private const int BarCount = 32;
        private readonly int mode;
        private readonly bool outline;
        private readonly object barLock = new();
        private readonly int[] barMaxIndexes = new int[BarCount];
        private readonly float[] targetBarValues = new float[BarCount];
        private readonly float[] currentBarValues = new float[BarCount];
        private float minRatio;
        private float beatBoost;

        public EqualizerPlugin(AudioVisualizationScreen screen, int mode, bool outline)
            : base(screen, mode == 2)
        {
            this.mode = mode;
            this.outline = outline;
            IsDrawFooter = mode != 1;
        }

        public override void UpdateFrequencyIndexes()
        {
            base.UpdateFrequencyIndexes();
            lock (barLock)
            {
                EqualizerFrequencyBuckets.PopulateIndexes(barMaxIndexes, Screen.GetFrequencyIndex);
            }
        }

        public override void OnActivated(AudioVisualizationScreenOptions options)
        {
            base.OnActivated(options);
            UpdateFrequencyIndexes();
            SetHighlightIndex(0);
        }

        protected override void OnBeatDetected(object sender, BeatDetectedEventArgs e) => beatBoost = Math.Min(0.25f, e.Intensity * 0.15f);

        protected override void OnFftValueUpdatedCore(float[] fftResults)
        {
            if (fftResults == null)
            {
                return;
            }

            lock (barLock)
            {
                int half = Math.Min(fftResults.Length, Screen.ScreenManager.FastFourierCollector.FftLength / 2);
                int bar = 0;
                float barMax = 0f, quietest = float.MaxValue;
                for (int i = 0; i < half && bar < BarCount; i++)
                {
                    barMax = Math.Max(barMax, fftResults[i]);
                    if (i >= barMaxIndexes[bar])
                    {
                        var ratio = AudioVisualizationScreen.CalcRatio(barMax);
                        quietest = Math.Min(quietest, ratio);
                        targetBarValues[bar++] = ratio;
                        barMax = 0f;
                    }
                }

                // The floor follows the quietest bar slowly, so a constant noise level does not
                // keep every bar raised.
                if (quietest != float.MaxValue)
                {
                    minRatio += (quietest - minRatio) * 0.01f;
                }
            }
        }

        public override void DrawWithCoverArt(Vector2 vector, long ticks)
        {
            float top = Screen.HeaderHeight;
            float bottom = Display.Height - (IsDrawFooter ? 25 : 0);
            switch (mode)
            {
                case 1:
                    DrawEqualizer(new RectangleF(10, top + 10, Display.Width - 30 - ButtonSize, bottom - top - 20));
                    break;
                case 2:
                    float size = Math.Min(bottom - top - 20, Display.Width - 20);
                    DrawCoverArt(new Vector2((Display.Width - size) / 2f, top + 10), size, 1f);
                    break;
                default:
                    float coverSize = Display.Height <= 240 ? 60 : (bottom - top) / 3f;
                    DrawTrackInfo(vector, ticks, coverSize, false);
                    float eqTop = vector.Y + coverSize + 30;
                    DrawEqualizer(new RectangleF(10, eqTop, Display.Width - 30 - ButtonSize, bottom - eqTop - 10));
                    break;
            }
        }

        protected virtual void DrawEqualizerBackground(RectangleF rect)
        {
            Display.RenderTarget.FillRectangle(rect, Display.GetBrush(EliteBrush.Background));
        }

        protected void DrawEqualizer(RectangleF rect)
        {
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                return;
            }

            DrawEqualizerBackground(rect);
            float barWidth = rect.Width / BarCount;
            float boost = beatBoost;
            beatBoost = Math.Max(0f, beatBoost - 0.02f);
            lock (barLock)
            {
                for (int i = 0; i < BarCount; i++)
                {
                    // Bars jump up at once and fall 30% of the remaining gap per frame.
                    float cur = currentBarValues[i], diff = targetBarValues[i] - cur;
                    currentBarValues[i] = cur = diff < 0 ? cur + 0.3f * diff : targetBarValues[i];
                    float value = Math.Min(1f, Math.Max(0f, (cur - minRatio) / Math.Max(0.01f, 1f - minRatio)) + boost);
                    var barRect = new RectangleF(rect.X + i * barWidth + 1, rect.Bottom - rect.Height * value, Math.Max(1f, barWidth - 2), rect.Height * value);
                    Display.RenderTarget.FillRectangle(barRect, Display.GetBrush(outline ? EliteBrush.DarkOrange : EliteBrush.Orange));
                    if (outline)
                    {
                        Display.RenderTarget.DrawRectangle(barRect, Display.GetBrush(EliteBrush.Orange));
                    }
                }
            }
        }
    }
}
