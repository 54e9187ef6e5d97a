/*
 * Plays one shield-collapse thump: pink noise at a low frequency position and 0.9 of maxGain, held
 * for 300 ms and then ramped to zero over 500 ms. Play stops earlier work and runs this on a
 * background task. The task's finally block silences, removes and unregisters the oscillator on
 * completion, cancellation or error. The oscillator lives only in a local variable, so no field
 * tracks it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave.SampleProviders;
using NAudio.Wave;
using EliteG19s.Utilities;

namespace EliteG19s.BassShakerEffects
{
    public class ShieldDownEffect : BassShakerEffectBase
    {
        public ShieldDownEffect(IBassShakerContext context) : base(context)
        {
        }

        public void Play(float maxGain)
        {
            if (!context.IsEnabled) return;

            Stop();

            cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;

            // The same token goes to Task.Run, so a cancel before the task starts means the body
            // never runs and nothing is added to the mixer.
            effectTask = Task.Run(async () =>
            {
                BassShakerOscillator shieldImpact = null;
                try
                {
                    var format = context.ShakerFormat;
                    // Uses 44100 Hz stereo when the context has no shaker format.
                    shieldImpact = new BassShakerOscillator(format?.SampleRate ?? 44100, format?.Channels ?? 2);

                    // Channel configuration
                    if ((format?.Channels ?? 2) > 1)
                    {
                        shieldImpact.SetChannelGains(1.0f, 1.0f); // Both channels
                    }
                    else
                    {
                        shieldImpact.SetChannelGain(0, 1.0f); // Mono mode
                    }

                    shieldImpact.Type = SignalGeneratorType.Pink;
                    var frequencies = context.GetFrequenciesInRange(0.25f);
                    shieldImpact.SetFrequencies(frequencies.Left, frequencies.Right);

                    // Compensated gain for perceptual equality
                    float compensatedIntensity = context.CompensateGain(maxGain * 0.9f);
                    shieldImpact.SetGain(compensatedIntensity);

                    context.AddMixerInput(shieldImpact);
                    context.RegisterGenerator(shieldImpact, "shieldImpact");

                    // Hold the impact before decaying
                    try
                    {
                        await Task.Delay(300, token);
                    }
                    catch (OperationCanceledException)
                    {
                        // The return still passes through finally, so a cancelled hold sets gain
                        // to zero and removes the oscillator straight from full gain.
                        return;
                    }

                    const float decayTime = 0.5f; // 500ms decay
                    shieldImpact.RampGain(0, decayTime);
                    context.MarkGeneratorUpdated(shieldImpact);

                    try
                    {
                        // Waits 520 ms, which is 20 ms beyond the ramp, so the fade completes
                        // before cleanup.
                        await Task.Delay((int)(decayTime * 1000) + 20, token);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError($"Error in shield down effect: {ex.Message}");
                }
                finally
                {
                    if (shieldImpact != null)
                    {
                        shieldImpact.SetGain(0);
                        context.RemoveMixerInput(shieldImpact);
                        context.UnregisterGenerator(shieldImpact);
                    }
                }
            }, token);
        }
    }
}
