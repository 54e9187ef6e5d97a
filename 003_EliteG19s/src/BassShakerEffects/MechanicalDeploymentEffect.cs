/*
 * Plays a brief mechanical thunk on the shaker. First comes a low pink-noise tone at half of
 * maxGain (before compensation) for a 150 ms wind-up, then a 150 ms exponential gain envelope.
 * Play stops earlier work and runs the sequence on a background task. Cancellation during either
 * delay throws into the outer catch, and the finally block silences, removes and unregisters the
 * oscillator on every exit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave.SampleProviders;
using EliteG19s.Utilities;

namespace EliteG19s.BassShakerEffects
{
    public class MechanicalDeploymentEffect : BassShakerEffectBase
    {
        // BassShaker fields
        private BassShakerOscillator mechanicalThunk;

        public MechanicalDeploymentEffect(IBassShakerContext context) : base(context)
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
                    const float minFreq = 0.1f;
                    const float decayMs = 150f;
                    const float rampRate = 6f;

                    var format = context.ShakerFormat;
                    localGenerator = new BassShakerOscillator(format?.SampleRate ?? 44100, format?.Channels ?? 2);

                    if ((format?.Channels ?? 2) > 1)
                    {
                        localGenerator.SetChannelGains(1.0f, 1.0f);
                    }
                    else
                    {
                        localGenerator.SetChannelGain(0, 1.0f);
                    }
                    localGenerator.Type = SignalGeneratorType.Pink;
                    var frequencies = context.GetFrequenciesInRange(minFreq);
                    localGenerator.SetFrequencies(frequencies.Left, frequencies.Right);
                    float targetGain = context.CompensateGain(maxGain * 0.5f);
                    localGenerator.SetGain(targetGain);
                    context.AddMixerInput(localGenerator);
                    context.RegisterGenerator(localGenerator, "mechanicalThunk");
                    // Holds the oscillator only while the task runs; the finally block clears it.
                    mechanicalThunk = localGenerator;

                    // Wait for the "wind-up" phase
                    await Task.Delay(150, cancellationToken);

                    // Play the "squishy mechanic" sound
                    float decay = decayMs / 1000f;
                    // Gain follows targetGain × 0.7^(6p). With p as a 0–1 fraction, it falls to
                    // about 0.34 × targetGain at p = 0.5 and about 0.12 × at p = 1, not to zero.
                    localGenerator.PlayGainEnvelope(decay, p => targetGain * Math.Pow(0.7, p * rampRate));
                    // Reports the envelope change to the context. The task then waits 170 ms (150
                    // + 20), so the envelope ends before cleanup drops the remaining gain to zero.
                    context.MarkGeneratorUpdated(localGenerator);

                    // Wait for the thunk to finish
                    await Task.Delay((int)(decay * 1000) + 20, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError($"Error in mechanical deployment effect: {ex.Message}");
                }
                finally
                {
                    if (localGenerator != null)
                    {
                        localGenerator.SetGain(0);
                        context.RemoveMixerInput(localGenerator);
                        context.UnregisterGenerator(localGenerator);
                    }
                    mechanicalThunk = null;
                }
            }, cancellationToken);
        }
    }
}
