/*
 * Plays one pink-noise kick of about 1.5 seconds on the shaker. Play stops any running effect and
 * starts a background task with a fresh cancellation token. The task builds an oscillator that
 * matches the shaker format, adds it to the mixer and registers it, then lets a gain envelope hold
 * and fade it. Its finally block silences, removes and unregisters the oscillator on every exit
 * path, including cancellation and errors.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave.SampleProviders;
using NAudio.Wave;
using EliteG19s.Utilities;

namespace EliteG19s.BassShakerEffects
{
    public class FsdJumpEffect : BassShakerEffectBase
    {
        // BassShaker fields
        private BassShakerOscillator fsdJumpKick;

        public FsdJumpEffect(IBassShakerContext context) : base(context)
        {
        }

        public void Play(float maxGain)
        {
            if (!context.IsEnabled) return;

            // Called before the token source is replaced, so the new run gets its own token.
            Stop();

            cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = cancellationTokenSource.Token;

            effectTask = Task.Run(async () =>
            {
                BassShakerOscillator localGenerator = null;
                try
                {
                    var format = context.ShakerFormat;
                    // Falls back to 44100 Hz stereo when the context has no shaker format.
                    localGenerator = new BassShakerOscillator(format?.SampleRate ?? 44100, format?.Channels ?? 2);

                    if ((format?.Channels ?? 2) > 1)
                    {
                        localGenerator.SetChannelGains(1.0f, 1.0f); // Both channels
                    }
                    else
                    {
                        localGenerator.SetChannelGain(0, 1.0f); // Mono mode
                    }

                    localGenerator.Type = SignalGeneratorType.Pink;

                    var frequencies = context.GetFrequenciesInRange(0.5f);
                    localGenerator.SetFrequencies(frequencies.Left, frequencies.Right);

                    // Compensated gain for perceptual equality (applied once, outside loop)
                    float targetGain = context.CompensateGain(maxGain);
                    localGenerator.SetGain(targetGain);

                    context.AddMixerInput(localGenerator);
                    context.RegisterGenerator(localGenerator, "fsdJumpKick");
                    fsdJumpKick = localGenerator;

                    // The callback treats p as a fraction of the 1.5 s duration. For example, p =
                    // 0.8 gives 1.2 s and decay progress (1.2 − 0.8) / 0.7 ≈ 0.57, so gain ≈ 0.43
                    // × targetGain; p = 1 reaches zero.
                    localGenerator.PlayGainEnvelope(1.50f, p => 
                    {
                        // Decay starts at 0.8s
                        float p_float = (float)p * 1.50f;
                        const float decayStart = 0.8f;
                        
                        if (p_float < decayStart) 
                        {
                            return targetGain;
                        }
                        // Linear decay to 0 over remaining 0.7s (1.5 - 0.8)
                        float decayDuration = 1.50f - decayStart;
                        float decayProgress = (p_float - decayStart) / decayDuration;
                        return targetGain * (1.0f - decayProgress);
                    });

                    try 
                    {
                        // Waits 50 ms longer than the envelope, so the envelope finishes before
                        // the finally block sets gain to zero and removes the oscillator.
                        await Task.Delay(1550, cancellationToken);
                    }
                    catch (OperationCanceledException) 
                    {
                        return;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Expected when effect is stopped
                    return;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError($"Error in FSD jump effect: {ex.Message}");
                }
                finally
                {
                    if (localGenerator != null)
                    {
                        localGenerator.SetGain(0);
                        context.RemoveMixerInput(localGenerator);
                        context.UnregisterGenerator(localGenerator);
                    }
                    // Cleared after cleanup, so the field does not keep pointing at an oscillator
                    // that has left the mixer.
                    fsdJumpKick = null;
                }
            }, cancellationToken);
        }
    }
}
