/*
 * Pulses a pink-noise tone up and down until cancelled, swinging a small stereo bias to the other
 * side on each pulse. Play takes no gain argument. Each pulse ramps from silence to a fixed 1.0
 * over 200 ms, waits, ramps back to zero over 200 ms and waits again, giving a 400 ms cycle.
 * Cancellation during a wait breaks the loop rather than throwing, so control reaches the finally
 * block, which silences, removes and unregisters the oscillator.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave.SampleProviders;
using NAudio.Wave;
using EliteG19s.Utilities;

namespace EliteG19s.BassShakerEffects
{
    public class OverheatingEffect : BassShakerEffectBase
    {
        private const float PulseStereoBias = 0.14f;

        // BassShaker fields
        private BassShakerOscillator overheatingPulse;

        public OverheatingEffect(IBassShakerContext context) : base(context)
        {
        }

        public void Play()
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
                    const float pulseDurationSec = 0.2f; // 200ms per ramp
                    const int pulseDurationMs = 200;     // 200ms delay
                    // A fixed peak passed straight to RampGain without CompensateGain, unlike the
                    // other effects shown here.
                    const float maxGain = 1.0f;

                    var format = context.ShakerFormat;
                    int channels = format?.Channels ?? 2;
                    localGenerator = new BassShakerOscillator(format?.SampleRate ?? 44100, channels);
                    localGenerator.Type = SignalGeneratorType.Pink;

                    var frequencies = context.GetFrequenciesInRange(0.7f);
                    localGenerator.SetFrequencies(frequencies.Left, frequencies.Right);
                    // Starting at zero lets the first pulse ramp up from silence instead of
                    // jumping.
                    localGenerator.SetGain(0); // Start silent
                    ApplyStereoBalance(localGenerator, channels, 0f);

                    context.AddMixerInput(localGenerator);
                    context.RegisterGenerator(localGenerator, "overheatingPulse");
                    overheatingPulse = localGenerator;

                    // Flipped after each use, so successive pulses lean to opposite sides.
                    bool favorLeft = true;

                    while (!cancellationToken.IsCancellationRequested)
                    {
                        // Alternates on successive cycles between +0.14 (left 0.86, right 1.0) and
                        // −0.14 (left 1.0, right 0.86).
                        ApplyStereoBalance(localGenerator, channels, favorLeft ? PulseStereoBias : -PulseStereoBias);
                        favorLeft = !favorLeft;

                        // Pulse UP
                        localGenerator.RampGain(maxGain, pulseDurationSec);
                        context.MarkGeneratorUpdated(localGenerator);

                        try
                        {
                            await Task.Delay(pulseDurationMs, cancellationToken);
                        }
                        catch (OperationCanceledException) { break; }
                        // Rechecks the token after a delay that completed normally, so a late
                        // cancellation skips the down ramp.
                        if (cancellationToken.IsCancellationRequested) break;

                        // Pulse DOWN
                        localGenerator.RampGain(0f, pulseDurationSec);
                        context.MarkGeneratorUpdated(localGenerator);

                        try
                        {
                            await Task.Delay(pulseDurationMs, cancellationToken);
                        }
                        catch (OperationCanceledException) { break; }
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError($"Error in overheating effect: {ex.Message}");
                }
                finally
                {
                    if (localGenerator != null)
                    {
                        localGenerator.SetGain(0);
                        context.RemoveMixerInput(localGenerator);
                        context.UnregisterGenerator(localGenerator);
                    }
                    overheatingPulse = null;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Clamps to ±1, then subtracts the positive part from the left gain and the negative part
        /// from the right gain. A mono stream gets channel 0 at full gain.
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
