/*
 * Shows live audio on the mono display either as a bar equalizer built from FFT results or as a
 * phosphor-style waveform, together with a scrolling song-title animation. The constructor maps
 * each bar to an FFT bin index on an exponential frequency scale. The collector's FFT event then
 * writes target bar levels through OnFftValueUpdated, and each frame DrawEqualizer eases the drawn
 * levels toward those targets. Between activation and deactivation the screen requires the
 * collector and routes raw audio buffers to the waveform renderer. _lock guards the bar arrays,
 * the mode state, the subscription flag and the persistence brush across the audio callbacks and
 * drawing.
 */
using AudioVisualization;
using EliteG19s.Animations;
using EliteG19s.Utilities;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using System;

namespace EliteG19s.MonoScreens
{
    public class AudioVisualizationScreen : MonoScreen, IAudioVisualizationScreen
    {
        /// <summary>
        /// This lock is static, so UpdateMetadata's clear-and-add of the title animation is
        /// serialized across every instance of this screen.
        /// </summary>
        private static readonly object metadataLock = new object();
        private readonly object _lock = new object();
        private readonly float[] targetBarValues = new float[MonoAudioVisualizationLayoutPolicy.BarCount];
        private readonly float[] currentBarValues = new float[MonoAudioVisualizationLayoutPolicy.BarCount];
        /// <summary>
        /// Each entry is the last FFT bin index that belongs to a bar. The constructor fills the
        /// first BarCount entries in strictly increasing order.
        /// </summary>
        private readonly int[] barMaxIndexes = new int[MonoAudioVisualizationLayoutPolicy.BarCount + 1];
        private readonly MonoPhosphorWaveformRenderer waveformRenderer = new MonoPhosphorWaveformRenderer();
        private readonly MonoAudioVisualizationModeState modeState = new MonoAudioVisualizationModeState();
        /// <summary>
        /// A slowly tracked floor level. Each FFT update moves it 1% toward the quietest bar's
        /// ratio, and DrawEqualizer divides by (1 - minRatio). For example, with minRatio 0.5 a bar
        /// ratio of 0.4 fills 0.8 of the height.
        /// </summary>
        private float minRatio;
        /// <summary>
        /// CalcRatio maps this dB window linearly onto 0..1, so -70 dB gives 0 and 0 dB gives 1.
        /// </summary>
        public const double minDB = -70;
        public const double maxDB = 0;
        public const double dBRange = maxDB - minDB;
        private RectangleF rect;
        private SolidColorBrush waveformPersistenceBrush;
        private bool audioDataSubscribed;

        private class SongTitleAnimation : LoopingAnimation
        {
            public SongTitleAnimation(Display display, string title) : base(display)
            {
                Scenes.Add(new SongTitleAnimationScene(display, title));
            }

            private class SongTitleAnimationScene: AnimationScene
            {
                private readonly DisplayText titleText;
                private readonly long halfDurationInTicks;
                private readonly RectangleF titleBounds;

                public SongTitleAnimationScene(Display display, string title) : base(display)
                {
                    titleBounds = MonoAudioVisualizationPolicy.GetTitleBounds(display.Width, display.Height);
                    titleText = display.CreateTextNoWrap(MonoFontPolicy.GetFont(MonoFontRole.Compact), FontSize.Mono, title, float.MaxValue, float.MaxValue,
                        TextAlignment.Leading);
                    SetDurationInSeconds(20);
                    // The 20-second scene is split into two 10-second halves: in the first the
                    // title scrolls left, in the second it scrolls back.
                    halfDurationInTicks = this.Duration / 2;
                }

                protected override void Dispose(bool disposing)
                {
                    if (disposing)
                    {
                        titleText.Dispose();
                    }
                    base.Dispose(disposing);
                }

                protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
                {
                    bool forward = ticksInScene < halfDurationInTicks;

                    float displacement = 0;

                    // Handle horizontal scrolling if the text is too wide
                    if (titleText.Metrics.Width > titleBounds.Width)
                    {
                        // The extra 10 pixels leave a gap after the end of the title at the far
                        // point. For example, a 150-wide title in 100-wide bounds travels to -60.
                        var overDisplacement = titleText.Metrics.Width - titleBounds.Width + 10;
                        if (forward)
                        {
                            displacement = EasingFunctions.LinearTween(ticksInScene, 0, -overDisplacement, halfDurationInTicks);
                        }
                        else
                        {
                            // The second half starts at -overDisplacement and adds
                            // +overDisplacement over the half duration, so the title ends back at
                            // offset 0.
                            displacement = EasingFunctions.LinearTween(ticksInScene - halfDurationInTicks, -overDisplacement, overDisplacement, halfDurationInTicks);
                        }
                        // The offset is rounded to whole pixels, so the text is drawn on pixel
                        // boundaries.
                        displacement = Convert.ToInt32(displacement);
                    }

                    // The clip keeps the scrolled text inside the title bounds. The try/finally
                    // pops the clip even if Draw throws, so pushes and pops stay balanced on the
                    // render target.
                    Display.RenderTarget.PushAxisAlignedClip(new(titleBounds.Left, titleBounds.Top, titleBounds.Right, titleBounds.Bottom), AntialiasMode.Aliased);
                    try
                    {
                        titleText.Draw(new Vector2(titleBounds.Left + displacement, titleBounds.Top), Display.GetBrush(EliteBrush.Black));
                    }
                    finally
                    {
                        Display.RenderTarget.PopAxisAlignedClip();
                    }
                    return vector;
                }
            }
        }

        public AudioVisualizationScreen(Display display) : base("AudioVisualization", display)
        {
            //Determine bar indexes moving up exponentially from 110Hz, avoiding duplicates
            var ftt = 110d;
            int i = 0;
            int previous = -1;
            while (i < MonoAudioVisualizationLayoutPolicy.BarCount)
            {
                var low = this.ScreenManager.FastFourierCollector.GetFrequencyIndex(ftt);
                if (low > previous)
                {
                    barMaxIndexes[i++] = low;
                    previous = low;
                }
                ftt *= Math.Pow(2.0, (2.0 / 9.0));
            }

            rect = MonoAudioVisualizationPolicy.GetVisualizationBounds(Display.Width, display.Height);

            // The collector raises this event whether or not the screen is shown. Results are
            // forwarded only while IsActive.
            ScreenManager.FastFourierCollector.OnFftValueUpdated += (s, e) =>
            {
                if (IsActive)
                {
                    OnFftValueUpdated(e.CollapsedFftValues);
                }
            };

            OnActivated += OnScreenActivated;
            OnDeactivated += OnScreenDeactivated;
        }

        protected override object CreateDefaultOptions()
        {
            return null;
        }

        /// <summary>
        /// Zeroing the targets makes the bars decay from their old heights instead of showing stale
        /// levels. The flag keeps repeated activations from subscribing the audio handler more than
        /// once. Require is paired with the Release in OnScreenDeactivated.
        /// </summary>
        private void OnScreenActivated(object sender, EventArgs e)
        {
            lock (_lock)
            {
                for(var i = 0; i < targetBarValues.Length; i++)
                {
                    this.targetBarValues[i] = 0;
                }
                this.waveformRenderer.Activate();

                if (!audioDataSubscribed)
                {
                    ScreenManager.FastFourierCollector.OnDataAvailable += OnAudioDataAvailable;
                    audioDataSubscribed = true;
                }
                EnsureWaveformPersistenceBrush();
                UpdateMetadata();
                ScreenManager.FastFourierCollector.Require(this);
            }
        }

        private void OnScreenDeactivated(object sender, EventArgs e)
        {
            lock (_lock)
            {
                if (audioDataSubscribed)
                {
                    ScreenManager.FastFourierCollector.OnDataAvailable -= OnAudioDataAvailable;
                    audioDataSubscribed = false;
                }
                this.waveformRenderer.Deactivate();
                ScreenManager.FastFourierCollector.Release(this);
            }
        }

        //For the gui thread, called on deactivation
        public override void StopScreen()
        {
            // The handler ignores sender and args, so passing nulls is enough here.
            OnScreenDeactivated(null, null);
        }

        internal MonoAudioVisualizationMode VisualizationMode
        {
            get
            {
                lock (_lock)
                {
                    return modeState.CurrentMode;
                }
            }
        }

        /// <summary>
        /// The mode is changed through Display.ExecuteSynchronized and also under _lock. TrySetMode
        /// returning false leaves changed false, and the redraw is requested only after both have
        /// been released.
        /// </summary>
        internal void SetVisualizationMode(MonoAudioVisualizationMode mode)
        {
            var changed = false;
            Display.ExecuteSynchronized(() =>
            {
                lock (_lock)
                {
                    if (!modeState.TrySetMode(mode))
                    {
                        // This return exits only the lambda, not SetVisualizationMode.
                        return;
                    }

                    waveformRenderer.SetEnabled(modeState.IsWaveformEnabled);
                    changed = true;
                }
            });

            if (changed)
            {
                Display.RequestRedraw();
            }
        }

        /// <summary>
        /// The buffer is passed straight to the renderer together with the collector's current wave
        /// format.
        /// </summary>
        private void OnAudioDataAvailable(ReadOnlySpan<byte> buffer)
        {
            this.waveformRenderer.AppendAudio(ScreenManager.FastFourierCollector.WaveFormat, buffer);
        }
        
        /// <summary>
        /// Replaces any running title animation with one for the current title, or with a
        /// placeholder when no title is available.
        /// </summary>
        public void UpdateMetadata()
        {
            lock (metadataLock)
            {
                AudioProvider audioProvider = this.Display.ScreenManager.AudioProvider;
                this.ClearAnimations();
                
                if (audioProvider.CurrentTitle != null)
                {
                    this.AddAnimation(new SongTitleAnimation(Display, audioProvider.CurrentTitle));
                }
                else
                {
                    this.AddAnimation(new SongTitleAnimation(Display, "(no music playing)"));
                }
            }
        }

        /// <summary>
        /// Walks the FFT bins up to half the FFT length while keeping a running maximum. When i
        /// reaches a bar's boundary index, that maximum becomes the bar's target ratio and is
        /// reset. With boundaries 3, 4 and 6, bar 0 takes the maximum of bins 0 to 3, bar 1 takes
        /// bin 4, and bar 2 takes the maximum of bins 5 and 6.
        /// </summary>
        void OnFftValueUpdated(float[] fftResults)
        {
            lock (_lock)
            {
                int barIndex = 0;
                var barMax = 0f;
                var fractileMax = float.MaxValue;
                int fttHalf = ScreenManager.FastFourierCollector.FftLength / 2;
                for (int i = 0; i < fttHalf && barIndex < MonoAudioVisualizationLayoutPolicy.BarCount; i++)
                {
                    barMax = Math.Max(barMax, fftResults[i]);

                    if (i == this.barMaxIndexes[barIndex])
                    {
                        var ratio = CalcRatio(barMax);
                        // fractileMax ends as the smallest bar ratio of this update and feeds the
                        // minRatio tracking below.
                        fractileMax = Math.Min(fractileMax, ratio);

                        targetBarValues[barIndex++] = ratio;

                        barMax = 0;
                    }
                }

                // minRatio moves 1% of the gap per update. For example, from 0.2 with a quietest
                // bar of 0.6 it becomes 0.204.
                var maxchange = fractileMax - minRatio;
                minRatio += maxchange * 0.01f;
            }
        }

        /// <summary>
        /// 20·log10 converts an amplitude to dB. For example, 0.01 gives -40 dB, which maps to
        /// (−40+70)/70 ≈ 0.43. A value of 0 gives negative infinity, which the clamp turns into 0.
        /// </summary>
        private static float CalcRatio(double value)
        {
            var dB = 20 * Math.Log10(value);
            return MathUtil.Clamp((float)((dB - minDB) / dBRange), 0f, 1f);
        }

        protected override void DrawScreen(Vector2 startPosition, long ticks)
        {
            lock (_lock)
            {
                // Waveform mode replaces the equalizer completely. The early return skips
                // DrawEqualizer, so the current bar values stay frozen while the waveform is
                // shown.
                if (waveformRenderer.IsEnabled)
                {
                    EnsureWaveformPersistenceBrush();
                    waveformRenderer.Draw(Display.RenderTarget, MonoAudioVisualizationPolicy.GetWaveformLaneBounds(Display.Width, Display.Height, 0), Display.GetBrush(EliteBrush.Black), waveformPersistenceBrush);
                    return;
                }

                DrawEqualizer(rect);
            }
        }

        /// <summary>
        /// Bars jump up to their target at once but fall by 30% of the remaining gap each frame.
        /// For example, a bar at 1.0 with target 0 is drawn at 0.7, then 0.49, and so on.
        /// DrawScreen calls this under _lock.
        /// </summary>
        protected void DrawEqualizer(RectangleF rect)
        {
            var layout = MonoAudioVisualizationLayoutPolicy.Measure(rect);
            // The white fill clears the previous frame's bars before the new ones are drawn.
            Display.RenderTarget.FillRectangle(rect, Display.GetBrush(EliteBrush.White));
            for (var i = 0; i < MonoAudioVisualizationLayoutPolicy.BarCount; i++)
            {
                var cur = currentBarValues[i];
                var target = targetBarValues[i];
                var diff = target - cur;
                if (diff < 0)
                {
                    cur += 0.3f * diff;
                }
                else
                {
                    cur = target;
                }

                // Store the updated current value
                currentBarValues[i] = cur;
                
                // Dividing by (1 - minRatio) stretches the bars as the floor rises, and Math.Min
                // caps each bar at the full height.
                float barValue = rect.Height * Math.Min(1.0f, cur / (1 - minRatio));
                var barRect = layout.GetBarBounds(i, barValue);

                Display.RenderTarget.FillRectangle(barRect, Display.GetBrush(EliteBrush.Black));
            }
        }

        /// <summary>
        /// The brush is a resource of the render target, so it is dropped when the target is
        /// recreated. It is rebuilt here only in waveform mode; otherwise
        /// EnsureWaveformPersistenceBrush creates it on the next activation or waveform draw.
        /// </summary>
        protected override void OnRenderTargetRecreated()
        {
            lock (_lock)
            {
                this.waveformPersistenceBrush?.Dispose();
                this.waveformPersistenceBrush = null;
                if (waveformRenderer.IsEnabled)
                {
                    EnsureWaveformPersistenceBrush();
                }
            }
        }

        /// <summary>
        /// Buttons 3, 2 and 8 control playback and are reported as handled. Every other button is
        /// passed to the base class.
        /// </summary>
        public override bool OnButton(CalbeliaButtonEventArgs args)
        {
            switch (args.Button)
            {
                case Calbelia.CalbeliaButtons.BUTTON3:
                    ScreenManager.AudioProvider.Next();
                    return true;
                case Calbelia.CalbeliaButtons.BUTTON2:
                    ScreenManager.AudioProvider.Previous();
                    return true;
                case Calbelia.CalbeliaButtons.BUTTON8:
                    ScreenManager.AudioProvider.TogglePause();
                    return true;
                default:
                    return base.OnButton(args);
            }
        }

        private void EnsureWaveformPersistenceBrush()
        {
            // The brush is recreated when it is missing or already disposed, for example after
            // OnRenderTargetRecreated cleared it.
            if (this.waveformPersistenceBrush == null || this.waveformPersistenceBrush.IsDisposed)
            {
                this.waveformPersistenceBrush = Display.CreateBrush("#000000", 0.28f);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (_lock)
                {
                    // Unsubscribing first stops audio buffers from being routed to the renderer
                    // before it is disposed.
                    if (audioDataSubscribed)
                    {
                        ScreenManager.FastFourierCollector.OnDataAvailable -= OnAudioDataAvailable;
                        audioDataSubscribed = false;
                    }
                    this.waveformRenderer.Dispose();
                    this.waveformPersistenceBrush?.Dispose();
                    this.waveformPersistenceBrush = null;
                }
            }
            base.Dispose(disposing);
        }
    }
}
