using System;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave.SampleProviders;
using EliteG19s.Utilities;

namespace EliteG19s.BassShakerEffects
{
    /// <summary>
    /// Loops a gulp cycle until it is stopped. Each cycle is a 150 ms ramp up, a 350 ms decay and a
    /// 300 ms pause, so 800 ms per gulp, and the stereo lean alternates on each gulp.
    /// </summary>
    public class FuelScoopingEffect : BassShakerEffectBase
    {
        // Scooping is mostly a felt cue through the chair, so keep a little stereo
        // motion but avoid calling it definitely left or right.
        private const float GulpStereoBias = 0.10f;

        // BassShaker fields
        private BassShakerOscillator fuelScoopingFlow;

        public FuelScoopingEffect(IBassShakerContext context) : base(context)
        {
        }

        public void Play(float maxGain)
        {
            if (!context.IsEnabled) return;

            Stop();

            cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = cancellationTokenSource.Token;

            effectTask = Task.Run(async () =>
            {
                BassShakerOscillator localGenerator = null;
                try
                {
                    // Define control parameters for the gulping effect
                    const float rampUpTime = 0.15f;      // Quick ramp up to gulp (150ms)
                    const float decayTime = 0.35f;       // Slower decay for pressure release (350ms)
                    const float pauseTime = 0.3f;        // Pause between gulps (300ms)
                    const float maxFreq = 0.6f;          // Start frequency (higher for gulp)
                    const float minFreq = 0.4f;          // End frequency (lower for smooth flow)

                    var format = context.ShakerFormat;
                    int channels = format?.Channels ?? 2;
                    localGenerator = new BassShakerOscillator(format?.SampleRate ?? 44100, channels);

                    localGenerator.Type = SignalGeneratorType.Pink;

                    var frequencies = context.GetFrequenciesInRange(maxFreq);
                    localGenerator.SetFrequencies(frequencies.Left, frequencies.Right);

                    // Set initial gain (start with decay phase)
                    float targetGain = context.CompensateGain(maxGain * GulpStereoBias);
                    localGenerator.SetGain(targetGain);
                    // The generator starts centred at base gain (10% of maxGain, compensated) and
                    // is only attached to the mixer after that.
                    ApplyStereoBalance(localGenerator, channels, 0f);

                    context.AddMixerInput(localGenerator);
                    context.RegisterGenerator(localGenerator, "fuelScoopingFlow");
                    fuelScoopingFlow = localGenerator;

                    bool favorLeft = true;

                    // Targets are recomputed on every pass rather than cached, so the compensated
                    // gains and frequencies follow any change the context makes between gulps.
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        // Ramp up gain and frequency to simulate scooping gulp
                        float rampTarget = context.CompensateGain(maxGain * 0.8f);          // Peak gain
                        float decayTarget = context.CompensateGain(maxGain * GulpStereoBias);  // Base/decay gain
                        var rampFreqs = context.GetFrequenciesInRange(maxFreq);
                        var decayFreqs = context.GetFrequenciesInRange(minFreq);

                        // Leans 0.10 toward one side and flips every gulp. With a bias of +0.10,
                        // the left channel drops to 0.9 and the right stays at 1.0.
                        ApplyStereoBalance(
                            localGenerator,
                            channels,
                            favorLeft ? GulpStereoBias : -GulpStereoBias);
                        favorLeft = !favorLeft;

                        // Set initial position before ramp
                        localGenerator.SetFrequencies(rampFreqs.Left, rampFreqs.Right);

                        localGenerator.RampGain(rampTarget, rampUpTime);
                        // The frequency sweep from 0.6 down to 0.4 spans both the ramp and the
                        // decay, 500 ms in total, while the gain only rises for the first 150 ms.
                        localGenerator.RampFrequencies(decayFreqs.Left, decayFreqs.Right, rampUpTime + decayTime);
                        context.MarkGeneratorUpdated(localGenerator);

                        try
                        {
                            await Task.Delay((int)(rampUpTime * 1000), cancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                            return; // Exit on cancellation during ramp up delay
                        }

                        // Ramp down gain to simulate pressure release
                        localGenerator.RampGain(decayTarget, decayTime);
                        context.MarkGeneratorUpdated(localGenerator);

                        try
                        {
                            await Task.Delay((int)(decayTime * 1000), cancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                            return; // Exit on cancellation during decay delay
                        }

                        // Recentres the balance for the pause, so the lean only lasts for the
                        // audible gulp.
                        ApplyStereoBalance(localGenerator, channels, 0f);

                        // Pause before next gulp
                        try
                        {
                            await Task.Delay((int)(pauseTime * 1000), cancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                            return; // Exit on cancellation during pause delay
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Expected when effect is stopped via cancellation
                    return;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError($"Error in fuel scooping effect: {ex.Message}");
                }
                finally
                {
                    if (localGenerator != null)
                    {
                        localGenerator.SetGain(0);
                        context.RemoveMixerInput(localGenerator);
                        context.UnregisterGenerator(localGenerator);
                    }
                    fuelScoopingFlow = null;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Balance is clamped to [-1, 1]. Only the side opposite the lean is attenuated. For
        /// example, 0.25 gives L = 0.75 and R = 1.0, and -0.25 gives L = 1.0 and R = 0.75. Mono
        /// output always gets unity gain.
        /// </summary>
        private static void ApplyStereoBalance(BassShakerOscillator generator, int channels, float balance)
        {
            if (channels > 1)
            {
                float inputBalance = Math.Max(-1f, Math.Min(1f, balance));
                float leftGain = 1.0f - Math.Max(0f, inputBalance);
                float rightGain = 1.0f + Math.Min(0f, inputBalance);
                generator.SetChannelGains(leftGain, rightGain);
                return;
            }

            generator.SetChannelGain(0, 1.0f);
        }
    }
}
