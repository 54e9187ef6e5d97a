/*
 * Produces a chaotic, fast-shifting pink-noise rumble that runs until cancelled. After Play stops
 * earlier work and builds the oscillator, each loop pass picks a random frequency position across
 * the whole range, a random gain and a smoothed stereo bias. It ramps to them over 50 to 149 ms
 * and waits that long before choosing again. The first loop pass sets the gain through its ramp,
 * and the finally block tears the oscillator down however the task ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave.SampleProviders;
using NAudio.Wave;
using EliteG19s.Utilities;

namespace EliteG19s.BassShakerEffects
{
    public class InterdictionEffect : BassShakerEffectBase
    {
        private const float MaxStereoBias = 0.18f;

        // BassShaker fields
        private BassShakerOscillator interdictionChaos;

        public InterdictionEffect(IBassShakerContext context) : base(context)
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
                    var format = context.ShakerFormat;
                    int channels = format?.Channels ?? 2;
                    localGenerator = new BassShakerOscillator(format?.SampleRate ?? 44100, channels);
                    localGenerator.Type = SignalGeneratorType.Pink;

                    var frequencies = context.GetFrequenciesInRange(0.6f);
                    localGenerator.SetFrequencies(frequencies.Left, frequencies.Right);

                    ApplyStereoBalance(localGenerator, channels, 0f);
                    context.AddMixerInput(localGenerator);
                    context.RegisterGenerator(localGenerator, "interdictionChaos");
                    interdictionChaos = localGenerator;

                    var random = new Random();
                    float stereoBias = 0f;

                    while (!cancellationToken.IsCancellationRequested)
                    {
                        // NextDouble spans 0 to just under 1, so any part of the frequency range
                        // can be chosen.
                        float randomFreq = (float)random.NextDouble();
                        var randomFrequencies = context.GetFrequenciesInRange(randomFreq);
                        // Before CompensateGain is applied, the gain lies between 0.6 and 1.0 of
                        // maxGain.
                        float randomGain = context.CompensateGain(maxGain * (0.6f + (float)random.NextDouble() * 0.4f));
                        float randomBalance = ((float)random.NextDouble() * 2f - 1f) * MaxStereoBias;
                        // Moves 60% of the way toward a new random target within ±0.18. For
                        // example, going from 0 toward 0.18 gives 0.108.
                        stereoBias += (randomBalance - stereoBias) * 0.6f;

                        // Next(100) yields 0 to 99, so each ramp lasts 50 to 149 ms.
                        int rampTimeMs = 50 + random.Next(100);
                        float rampTime = rampTimeMs / 1000f;

                        ApplyStereoBalance(localGenerator, channels, stereoBias);
                        localGenerator.RampFrequencies(randomFrequencies.Left, randomFrequencies.Right, rampTime);
                        localGenerator.RampGain(randomGain, rampTime);
                        context.MarkGeneratorUpdated(localGenerator);

                        // Waits out the ramp. Cancellation throws here and leaves through the
                        // outer catch and the finally cleanup.
                        await Task.Delay(rampTimeMs, cancellationToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError($"Error in interdiction effect: {ex.Message}");
                }
                finally
                {
                    if (localGenerator != null)
                    {
                        localGenerator.SetGain(0);
                        context.RemoveMixerInput(localGenerator);
                        context.UnregisterGenerator(localGenerator);
                    }
                    interdictionChaos = null;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Keeps full gain on the side the bias leans toward and reduces the other side by the
        /// bias. For example, 0.108 gives left 0.892 and right 1.0.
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
