/*
 * Plays one short onset cue. Play calls Stop, then a background task creates a sine oscillator at
 * position 0.2 of the context's frequency range. It sets the oscillator straight to 40% of
 * maxGain, compensated, and then adds it to the mixer. The task holds that level for 100 ms, ramps
 * to zero over 250 ms and waits out the ramp. Whether the cue finishes, is cancelled or fails, the
 * finally block silences, removes and unregisters the oscillator.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave.SampleProviders;

namespace EliteG19s.BassShakerEffects
{
    /// <summary>
    /// Short low continuous burst for a strong new signal (onset only, no repeats).
    /// Meant for a clear start cue, not an ongoing rumble.
    /// </summary>
    public class SignalDetectedEffect : BassShakerEffectBase
    {
        public SignalDetectedEffect(IBassShakerContext context) : base(context)
        {
        }

        public void Play(float maxGain)
        {
            if (!context.IsEnabled)
            {
                return;
            }

            // Stop runs before the fields are reassigned, so it acts on the previous run.
            Stop();

            cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;

            effectTask = Task.Run(async () =>
            {
                BassShakerOscillator signalPing = null;

                try
                {
                    var format = context.ShakerFormat;

                    signalPing = new BassShakerOscillator(format?.SampleRate ?? 44100, format?.Channels ?? 2);
                    if ((format?.Channels ?? 2) > 1)
                    {
                        signalPing.SetChannelGains(1f, 1f);
                    }
                    else
                    {
                        signalPing.SetChannelGain(0, 1f);
                    }

                    signalPing.Type = SignalGeneratorType.Sin;
                    var frequencies = context.GetFrequenciesInRange(0.2f);
                    signalPing.SetFrequencies(frequencies.Left, frequencies.Right);

                    // The gain is set before AddMixerInput, with no ramp in, so the burst starts
                    // at full level.
                    float targetGain = context.CompensateGain(maxGain * 0.4f);
                    signalPing.SetGain(targetGain);

                    context.AddMixerInput(signalPing);

                    context.RegisterGenerator(signalPing, "signalPing");

                    // Hold the burst at full gain before fading out.
                    await Task.Delay(100, token);

                    float sustainSec = 0.25f;
                    signalPing.RampGain(0f, sustainSec);
                    context.MarkGeneratorUpdated(signalPing);

                    // Waits 270 ms, 20 ms past the ramp time, so the fade can finish before the
                    // finally block forces the gain to zero; Math.Max keeps the delay at least 1
                    // ms.
                    await Task.Delay(Math.Max(1, (int)(sustainSec * 1000f) + 20), token);
                }
                catch (OperationCanceledException)
                {
                    // Canceled - clean up and exit
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error in signal detection effect: " + ex.Message);
                }
                finally
                {
                    if (signalPing != null)
                    {
                        signalPing.SetGain(0f);
                        context.RemoveMixerInput(signalPing);
                        context.UnregisterGenerator(signalPing);
                    }
                }
            }, token);
        }
    }
}
