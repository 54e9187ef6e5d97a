/*
 * Detects drum-like beats in FFT frames and reacts to each one by raising BeatDetected and playing
 * a matching bass-shaker effect. Each AnalyzeForBeats call averages three low-frequency bands,
 * converts them to 0..1 strengths against a slowly adapting dB range, and compares them with a
 * threshold that follows recent strength. A detected beat opens a 0.2-second window, during which
 * no further beat can fire. The time-dependent queries IsBeatActive, GetBeatProgress and
 * GetBeatIntensity use the ticks passed to the latest AnalyzeForBeats call, so they only advance
 * as frames are analysed.
 */
using EliteG19s.Utilities;
using SharpDX;
using System;
using System.Diagnostics;
using System.Linq;

namespace EliteG19s.Screens.AudioVisualizations
{
    public class BeatDetectionManager
    {
        public event EventHandler<BeatDetectedEventArgs> BeatDetected;

        public bool IsEnabled { get; set; } = true;
        public float BeatSensitivity { get; set; } = 1.0f;

        private readonly AudioVisualizationScreen screen;

        // Beat detection state
        private float minDb = -90f;
        /// <summary>
        /// Starts at 0 and moves slowly toward the loudest bin level, so the first frames normalise
        /// against a -90..0 dB span.
        /// </summary>
        private float maxDb;
        private float lastBeatTarget;
        /// <summary>
        /// Despite the name this holds a 0..1 overall strength, not decibels; it is the baseline
        /// that every beat threshold scales from.
        /// </summary>
        private float lastBeatDb;
        private float beatAverage;
        private long beatStartTicks;
        private long beatEndTicks;
        private long currentTicks;

        // Beat detection history for better analysis
        private readonly float[] beatHistory = new float[10];
        /// <summary>
        /// The history is a ring of the last ten overall strengths, and averageBeatStrength is
        /// their mean, zeros included until the ring has filled.
        /// </summary>
        private int beatHistoryIndex = 0;
        private float averageBeatStrength = 0f;

        public BeatDetectionManager(AudioVisualizationScreen screen)
        {
            this.screen = screen ?? throw new ArgumentNullException(nameof(screen));
        }

        public void AnalyzeForBeats(float[] fftResults, long ticks)
        {
            if (!IsEnabled || fftResults == null || fftResults.Length == 0)
                return;

            this.currentTicks = ticks;

            // Analyze different frequency ranges for beat detection
            float kickDrumStrength = 0f;
            float snareStrength = 0f;
            float bassStrength = 0f;
            int kickSamples = 0;
            int snareSamples = 0;
            int bassSamples = 0;

            // Focus on bass frequencies (kick drum: 40-100 Hz)
            int kickStartIndex = screen.GetFrequencyIndex(40);    // 40 Hz
            int kickEndIndex = screen.GetFrequencyIndex(100);     // 100 Hz
            // The band bounds come from the screen's frequency-to-index mapping, and the length
            // check stops a band that runs past the FFT array; a band with no bins averages to 0.
            for (int i = kickStartIndex; i <= kickEndIndex && i < fftResults.Length; i++)
            {
                kickDrumStrength += fftResults[i];
                kickSamples++;
            }

            // Focus on snare frequencies (snare: 150-300 Hz)
            int snareStartIndex = screen.GetFrequencyIndex(150);  // 150 Hz
            int snareEndIndex = screen.GetFrequencyIndex(300);    // 300 Hz
            for (int i = snareStartIndex; i <= snareEndIndex && i < fftResults.Length; i++)
            {
                snareStrength += fftResults[i];
                snareSamples++;
            }

            // Overall bass frequencies (bass drop, sub-bass: 20-60 Hz)
            int bassStartIndex = screen.GetFrequencyIndex(20);    // 20 Hz
            int bassEndIndex = screen.GetFrequencyIndex(60);      // 60 Hz
            for (int i = bassStartIndex; i <= bassEndIndex && i < fftResults.Length; i++)
            {
                bassStrength += fftResults[i];
                bassSamples++;
            }

            // Calculate average magnitudes
            float avgKickStrength = kickSamples > 0 ? kickDrumStrength / kickSamples : 0f;
            float avgSnareStrength = snareSamples > 0 ? snareStrength / snareSamples : 0f;
            float avgBassStrength = bassSamples > 0 ? bassStrength / bassSamples : 0f;

            // Convert magnitudes to dB with safeguards against log10(0)
            avgKickStrength = avgKickStrength * avgKickStrength;
            avgSnareStrength = avgSnareStrength * avgSnareStrength;
            avgBassStrength = avgBassStrength * avgBassStrength;

            float kickDb = avgKickStrength > 0 ? (float)(10 * Math.Log10(avgKickStrength)) : minDb;
            float snareDb = avgSnareStrength > 0 ? (float)(10 * Math.Log10(avgSnareStrength)) : minDb;
            float bassDb = avgBassStrength > 0 ? (float)(10 * Math.Log10(avgBassStrength)) : minDb;

            // Normalize to 0-1 range
            float kickStrength = MathUtil.Clamp((kickDb - minDb) / (maxDb - minDb), 0f, 1f);
            float snareStrength_norm = MathUtil.Clamp((snareDb - minDb) / (maxDb - minDb), 0f, 1f);
            float bassStrength_norm = MathUtil.Clamp((bassDb - minDb) / (maxDb - minDb), 0f, 1f);

            // Calculate overall beat strength (weighted combination)
            float overallBeatStrength = (kickStrength * 0.5f) + (bassStrength_norm * 0.3f) + (snareStrength_norm * 0.2f);

            // Update dynamic range
            UpdateDynamicRange(fftResults);

            // Calculate dynamic threshold based on recent beat history
            float dynamicThreshold = Math.Max(0.3f, lastBeatDb * 1.4f) * BeatSensitivity;

            // Beat detection conditions
            bool kickBeat = kickStrength > dynamicThreshold && kickStrength > lastBeatDb * 1.3f * BeatSensitivity;
            bool snareBeat = snareStrength_norm > dynamicThreshold * 0.8f && snareStrength_norm > lastBeatDb * 1.2f * BeatSensitivity;
            bool bassBeat = bassStrength_norm > dynamicThreshold && bassStrength_norm > lastBeatDb * 1.5f * BeatSensitivity;

            // Minimum time between beats (prevent rapid-fire detection)
            long timeSinceLastBeat = currentTicks - beatStartTicks;
            // The window check in the next condition already blocks new beats until 0.2 s after
            // the last start, so in practice beats are spaced by at least that.
            bool minTimeElapsed = timeSinceLastBeat > TimeSpan.FromMilliseconds(100).ToAppTicks();

            // A new beat may fire only once the previous beat's window has ended.
            if (!IsBeatActive && minTimeElapsed && (kickBeat || snareBeat || bassBeat))
            {
                // Beat detected!
                beatStartTicks = currentTicks;
                beatEndTicks = currentTicks + TimeSpan.FromSeconds(0.2).ToAppTicks();
                
                // Set beat intensity based on strongest detection
                lastBeatTarget = overallBeatStrength;
                lastBeatDb = overallBeatStrength;
                beatAverage = overallBeatStrength;

                // Determine beat type for specialized visualization
                BeatType beatType = DetermineBeatType(kickStrength, snareStrength_norm, bassStrength_norm);
                
                // Calculate beat intensity relative to average
                float beatIntensity = CalculateBeatIntensity(overallBeatStrength, averageBeatStrength);

                // Fire beat event
                var beatEventArgs = new BeatDetectedEventArgs
                {
                    BeatType = beatType,
                    Intensity = beatIntensity,
                    KickStrength = kickStrength,
                    SnareStrength = snareStrength_norm,
                    BassStrength = bassStrength_norm,
                    OverallStrength = overallBeatStrength,
                    Timestamp = ticks
                };

                BeatDetected?.Invoke(this, beatEventArgs);
                
                // Trigger bass shaker effects for beats
                TriggerBassShakerBeat(kickStrength, snareStrength_norm, bassStrength_norm, overallBeatStrength, beatType, beatIntensity);
            }
            else
            {
                // Update tracking without firing event
                lastBeatDb = Math.Max(overallBeatStrength * 0.5f, lastBeatDb * 0.95f + overallBeatStrength * 0.05f);
            }

            // Update beat history
            beatHistory[beatHistoryIndex] = overallBeatStrength;
            beatHistoryIndex = (beatHistoryIndex + 1) % beatHistory.Length;
            averageBeatStrength = beatHistory.Average();
        }

        /// <summary>
        /// False until the first beat, because Reset and the initial state leave beatEndTicks at 0.
        /// </summary>
        public bool IsBeatActive => beatEndTicks > 0 && currentTicks <= beatEndTicks;

        public float GetBeatProgress()
        {
            if (!IsBeatActive) return 0f;
            
            // Fraction of the 0.2-second window elapsed at the last analysed tick; e.g. 50 ms
            // after the beat gives 0.25.
            float progress = (float)(currentTicks - beatStartTicks) / (beatEndTicks - beatStartTicks);
            return MathUtil.Clamp(progress, 0f, 1f);
        }

        public float GetBeatIntensity()
        {
            if (!IsBeatActive) return 0f;
            return lastBeatTarget;
        }

        private void UpdateDynamicRange(float[] fftResults)
        {
            float minValue = float.MaxValue;
            float maxValue = float.MinValue;

            // Only the first half of the array, capped at 200 bins, is scanned, and zero bins are
            // skipped so log10 never sees 0.
            for (int i = 0; i < Math.Min(fftResults.Length / 2, 200); i++)
            {
                if (fftResults[i] > 0)
                {
                    float powerDensity = fftResults[i] * fftResults[i];
                    float db = (float)(10 * Math.Log10(powerDensity));
                    if (db < minValue) minValue = db;
                    if (db > maxValue) maxValue = db;
                }
            }

            if (minValue != float.MaxValue && maxValue != float.MinValue)
            {
                // Each call moves the bounds 0.1% of the way toward the clamped frame extremes, so
                // the range adapts over many frames; e.g. maxDb 0 and a frame peak of -30 dB
                // (clamped to -12) move maxDb to -0.012.
                minDb += 0.001f * (MathUtil.Clamp(minValue, -100f, -70f) - minDb);
                maxDb += 0.001f * (MathUtil.Clamp(maxValue, -12f, 0f) - maxDb);
            }
        }

        private static BeatType DetermineBeatType(float kickStrength, float snareStrength, float bassStrength)
        {
            float maxStrength = Math.Max(Math.Max(kickStrength, snareStrength), bassStrength);
            
            // Bass is tested first, so ties go to BassDrop; e.g. kick 0.6, snare 0.4, bass 0.5
            // gives KickDrum (0.6 > 0.52), while kick 0.5, snare 0.45 gives Mixed.
            if (bassStrength == maxStrength && bassStrength > 0.7f)
                return BeatType.BassDrop;
            if (kickStrength == maxStrength && kickStrength > snareStrength * 1.3f)
                return BeatType.KickDrum;
            if (snareStrength == maxStrength && snareStrength > kickStrength * 1.2f)
                return BeatType.SnareDrum;
            
            return BeatType.Mixed;
        }

        private static float CalculateBeatIntensity(float currentStrength, float averageStrength)
        {
            // Before any history exists, the raw strength is used as the intensity.
            if (averageStrength <= 0) return currentStrength;
            
            float intensity = currentStrength / Math.Max(0.1f, averageStrength);
            // A strength above the recent average is boosted by half the excess ratio; e.g. 0.6
            // against an average of 0.3 gives 0.5 + 0.6, clamped to 1, while 0.6 against 0.6 stays
            // 0.6.
            return MathUtil.Clamp((intensity - 1f) * 0.5f + currentStrength, 0f, 1f);
        }

        private void TriggerBassShakerBeat(float kickStrength, float snareStrength, float bassStrength, float overallStrength, BeatType beatType, float intensity)
        {
            try
            {
                // The shaker is optional, so a missing screen, screen manager or shaker manager
                // simply skips the effect.
                var bassShakerManager = screen?.ScreenManager?.BassShakerManager;
                if (bassShakerManager == null) return;

                // Trigger different bass shaker effects based on beat type and intensity
                switch (beatType)
                {
                    case BeatType.KickDrum:
                        // Strong kick drum = powerful bass thump
                        if (intensity > 0.8f)
                            bassShakerManager.PlayFSDJumpKick(); // Use powerful FSD jump kick effect
                        else if (intensity > 0.5f)
                            bassShakerManager.PlayDockingEffect();
                        else
                            bassShakerManager.PlayLandingEffect(1.0 + intensity);
                        break;

                    case BeatType.SnareDrum:
                        // Snare = sharp mechanical click
                        if (intensity > 0.7f)
                            bassShakerManager.PlayShieldDownEffect(); // Sharp clicking sound
                        else
                            bassShakerManager.PlayMechanicalDeploymentEffect();
                        break;

                    case BeatType.BassDrop:
                        // Bass drop = deep heavy vibration
                        bassShakerManager.PlayFSDJumpKick();
                        break;

                    case BeatType.Mixed:
                        // Mixed beat = standard docking pulse
                        if (intensity > 0.6f)
                            bassShakerManager.PlayDockingEffect();
                        else
                            bassShakerManager.PlayLandingEffect(0.8 + (intensity * 0.7));
                        break;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error triggering bass shaker beat: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears beat timing, the baseline and the history, but keeps the learned minDb and maxDb.
        /// </summary>
        public void Reset()
        {
            beatStartTicks = 0;
            beatEndTicks = 0;
            lastBeatTarget = 0;
            lastBeatDb = 0;
            beatAverage = 0;
            
            // Clear beat history
            Array.Clear(beatHistory, 0, beatHistory.Length);
            beatHistoryIndex = 0;
            averageBeatStrength = 0f;
        }
    }

    public class BeatDetectedEventArgs : EventArgs
    {
        public BeatType BeatType { get; set; }
        public float Intensity { get; set; }
        public float KickStrength { get; set; }
        public float SnareStrength { get; set; }
        public float BassStrength { get; set; }
        public float OverallStrength { get; set; }
        public long Timestamp { get; set; }
    }
}
