/*
 * Runs a continuous, slowly wandering pink-noise rumble until it is stopped. Play is ignored while
 * a glide is active; otherwise it stops prior work, sets glideActive and starts a background loop.
 * Every 0.6 to 1.6 s the loop picks a random frequency position, gain and smoothed stereo bias and
 * ramps to them over that interval. Stop, the loop condition and the finally block all share
 * glideActive, so clearing it ends the loop, and the finally block clears it again after teardown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave.SampleProviders;
using NAudio.Wave;
using EliteG19s.Utilities;

namespace EliteG19s.BassShakerEffects
{
    public class GlideEffect : BassShakerEffectBase
    {
        private const float MaxStereoBias = 0.12f;

        // BassShaker fields
        private BassShakerOscillator glideRumble;

        private bool glideActive;

        public GlideEffect(IBassShakerContext context) : base(context)
        {
        }

        public bool IsGlideActive => glideActive;

        public void Play(float maxGain)
        {
            if (!context.IsEnabled) return;

            // Repeated Play calls while the rumble runs do nothing, so a held trigger does not
            // restart the ramps.
            if (glideActive) return;

            Stop();            // Ensure no other effect is running
            // Add a small delay to let any pending cancellations complete
            Task.Delay(50).Wait();

            // Set before the task starts, so a Play that arrives during task startup is rejected.
            glideActive = true;

            cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = cancellationTokenSource.Token;

            effectTask = Task.Run(async () =>
            {
                BassShakerOscillator localGenerator = null;
                try
                {
                    var format = context.ShakerFormat;
                    int channels = format?.Channels ?? 2;
                    localGenerator = new BassShakerOscillator(format?.SampleRate ?? 44100, channels);

                    localGenerator.Type = SignalGeneratorType.Pink;

                    var frequencies = context.GetFrequenciesInRange(MaxStereoBias);
                    localGenerator.SetFrequencies(frequencies.Left, frequencies.Right);

                    // Set an initial gain to avoid first-run silence
                    localGenerator.SetGain(context.CompensateGain(maxGain * 0.75f));
                    ApplyStereoBalance(localGenerator, channels, 0f);

                    context.AddMixerInput(localGenerator);

                    // Register for stream recovery
                    context.RegisterGenerator(localGenerator, "glideRumble");
                    glideRumble = localGenerator;

                    // Create a random generator
                    Random rnd = new Random();
                    float stereoBias = 0f;

                    while (!cancellationToken.IsCancellationRequested && glideActive)
                    {
                        // Randomize low-frequency target within the shaker's bass range.
                        float randomFreq = 0.03f + ((float)rnd.NextDouble() * 0.36f);
                        // The position ranges from 0.03 to 0.39 (0.03 + 0.36 × NextDouble), which
                        // keeps the rumble in the low part of the range.
                        var randomFrequencies = context.GetFrequenciesInRange(randomFreq);
                        float randomBalance = ((float)rnd.NextDouble() * 2f - 1f) * MaxStereoBias;
                        // Moves the bias 45% of the way toward a new random target within ±0.12,
                        // so the sway changes gradually. For example, going from 0 toward 0.10
                        // gives 0.045.
                        stereoBias += (randomBalance - stereoBias) * 0.45f;

                        // Randomize the ramp duration (600 ms - 1600 ms)
                        int rampTimeMs = 400 + rnd.Next(200, 1200);
                        // Next(200, 1200) excludes 1200, so the ramp lasts 600 to 1599 ms. The
                        // delay below uses the same value, so each ramp completes before the next
                        // target is chosen.
                        float rampTime = rampTimeMs / 1000f;

                        ApplyStereoBalance(localGenerator, channels, stereoBias);

                        // Update the generator's frequencies and gain with a randomized ramp time.
                        localGenerator.RampFrequencies(randomFrequencies.Left, randomFrequencies.Right, rampTime);
                        float targetGain = context.CompensateGain(maxGain * 0.56f);
                        // Scales the compensated gain by a random factor between 0.8 and 1.2.
                        float randomGain = targetGain * (0.8f + (float)rnd.NextDouble() * 0.4f);
                        localGenerator.RampGain(randomGain, rampTime);
                        context.MarkGeneratorUpdated(localGenerator);

                        // Wait for the ramp to complete.
                        await Task.Delay(rampTimeMs, cancellationToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // this is to be expected when the effect is cancelled
                    return;
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError($"Error in Glide effect: {e.Message}");
                }
                finally
                {
                    if (localGenerator != null)
                    {
                        localGenerator.SetGain(0);
                        context.RemoveMixerInput(localGenerator);
                        context.UnregisterGenerator(localGenerator);
                    }
                    glideRumble = null;
                    // Cleared here as well, so a loop that ends through cancellation or an
                    // exception still allows the next Play.
                    glideActive = false;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Cancels through the base class and clears glideActive, which also ends the loop at its
        /// next condition check.
        /// </summary>
        public override void Stop()
        {
            // Call base to cancel the running task
            base.Stop();
            
            // Explicitly ensure flag is cleared so the effect can be restarted
            glideActive = false;
        }

        /// <summary>
        /// Clamps balance to ±1 and lowers only the opposite side. Balance 0.12 gives left 0.88 and
        /// right 1.0; −0.12 gives left 1.0 and right 0.88. Mono output keeps channel 0 at full
        /// gain.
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
