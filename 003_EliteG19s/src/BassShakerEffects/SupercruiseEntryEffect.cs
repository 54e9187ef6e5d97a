/*
 * Plays a one-shot supercruise-entry swell on its own oscillator. Play stops any running instance,
 * then a background task adds a silent sine and ramps it to 60% of the given gain while raising
 * its position from 0.4 to 0.8. It then holds, fades out, and always removes the oscillator from
 * the mixer afterward.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave.SampleProviders;

namespace EliteG19s.BassShakerEffects
{
    public class SupercruiseEntryEffect : BassShakerEffectBase
    {
        public SupercruiseEntryEffect(IBassShakerContext context)
            : base(context)
        {
        }

        public void Play(float maxGain)
        {
            if (!context.IsEnabled)
                return;

            // Cancels any previous run first, so overlapping calls restart the effect rather than
            // stacking two oscillators.
            Stop();

            cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;

            effectTask = Task.Run(async () =>
            {
                BassShakerOscillator supercruiseEntry = null;
                try
                {
                    var format = context.ShakerFormat;
                    int channels = format?.Channels ?? 2;
                    supercruiseEntry = new BassShakerOscillator(format?.SampleRate ?? 44100, channels);
                    supercruiseEntry.Type = SignalGeneratorType.Sin;

                    var entryFreq = context.GetFrequenciesInRange(0.4f);
                    supercruiseEntry.SetFrequencies(entryFreq.Left, entryFreq.Right);
                    supercruiseEntry.SetGain(0f);

                    if (channels > 1)
                    {
                        supercruiseEntry.SetChannelGains(1f, 1f);
                    }
                    else
                    {
                        supercruiseEntry.SetChannelGain(0, 1f);
                    }

                    context.AddMixerInput(supercruiseEntry);
                    context.RegisterGenerator(supercruiseEntry, "supercruiseEntry");

                    // Gentle buildup ramp of gain and frequency
                    float targetGain = context.CompensateGain(maxGain * 0.6f);
                    var targetFreq = context.GetFrequenciesInRange(0.8f);
                    supercruiseEntry.RampGain(targetGain, 2f);
                    supercruiseEntry.RampFrequencies(targetFreq.Left, targetFreq.Right, 2f);
                    context.MarkGeneratorUpdated(supercruiseEntry);

                    // Let the ramp run for 2 seconds
                    try { await Task.Delay(2000, token); } catch (OperationCanceledException) { return; }

                    // Short pause before fading out
                    try { await Task.Delay(300, token); } catch (OperationCanceledException) { return; }

                    // Fast fade out
                    supercruiseEntry.RampGain(0f, 0.4f);
                    context.MarkGeneratorUpdated(supercruiseEntry);
                    try { await Task.Delay(400, token); } catch (OperationCanceledException) { return; }
                }
                catch (Exception ex)
                {
                    // Other failures are traced with only their message and still reach the
                    // cleanup.
                    Trace.TraceError($"Error in supercruise entry effect: {ex.Message}");
                }
                finally
                {
                    if (supercruiseEntry != null)
                    {
                        // Zeroes the gain before removal so the oscillator leaves the mixer
                        // silent.
                        supercruiseEntry.SetGain(0f);
                        context.RemoveMixerInput(supercruiseEntry);
                        context.UnregisterGenerator(supercruiseEntry);
                    }
                }
            }, token);
        }
    }
}
