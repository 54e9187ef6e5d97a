/*
 * Plays a short train of sine pulses on the shaker, one per genus and at most five. Each pulse
 * sweeps from 20% to 50% of the context's frequency range over 0.3 s under a half-sine gain
 * envelope. Each pulse is then removed from the mixer before a 150 ms gap. On stereo outputs the
 * louder side alternates pulse by pulse, and the starting side alternates between calls. Play
 * first stops any running sequence, then runs the loop on the thread pool until it finishes or
 * Stop cancels it.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace EliteG19s.BassShakerEffects;

public class BiologicalDiscoveryEffect : BassShakerEffectBase
{
    /// <summary>
    /// Incremented atomically on each call; an odd count starts the sequence on the left.
    /// </summary>
    private int stereoSequenceCount;
    public BiologicalDiscoveryEffect(IBassShakerContext context) : base(context)
    {
    }

    public void Play(float maxGain, int genusCount)
    {
        if (!context.IsEnabled)
            return;
        Stop();

        cancellationTokenSource = new CancellationTokenSource();
        var token = cancellationTokenSource.Token;
        effectTask = Task.Run(async () =>
        {
            try
            {
                // Clamps the pulse count to 1–5, so 0 genera still gives one pulse and 7 give
                // five.
                int pulseCount = Math.Min(5, Math.Max(1, genusCount));
                bool startLeft = (Interlocked.Increment(ref stereoSequenceCount) & 1) == 1;

                for (int pulse = 0; pulse < pulseCount && !token.IsCancellationRequested; pulse++)
                {
                    BassShakerOscillator bioPulse = null;
                    try
                    {
                        var format = context.ShakerFormat;
                        bioPulse = new BassShakerOscillator(format?.SampleRate ?? 44100, format?.Channels ?? 2);
                        // A missing shaker format is treated as stereo at 44100 Hz.
                        if ((format?.Channels ?? 2) > 1)
                        {
                            // Even-numbered pulses lean to the starting side and odd-numbered
                            // pulses lean to the other.
                            bool pulseLeft = (pulse & 1) == 0 ? startLeft : !startLeft;
                            bioPulse.SetChannelGains(pulseLeft ? 1.15f : 0.85f,
                                                   pulseLeft ? 0.85f : 1.15f);
                        }
                        else
                        {
                            bioPulse.SetChannelGain(0, 1.0f);
                        }
                        bioPulse.Type = SignalGeneratorType.Sin;
                        var startFrequencies = context.GetFrequenciesInRange(0.2f);
                        bioPulse.SetFrequencies(startFrequencies.Left, startFrequencies.Right);
                        // The pulse starts silent; its loudness comes entirely from the envelope
                        // set below.
                        bioPulse.SetGain(0.0f);

                        context.AddMixerInput(bioPulse);
                        context.RegisterGenerator(bioPulse, $"bioPulse_{pulse}");

                        float pulseDuration = 0.3f;
                        // The peak is half of maxGain. Each envelope value passes through
                        // CompensateGain separately.
                        float pulseGain = maxGain * 0.5f;
                        var endFrequencies = context.GetFrequenciesInRange(0.5f);
                        bioPulse.RampFrequencies(endFrequencies.Left, endFrequencies.Right, pulseDuration);
                        // sin(p·π) rises from 0 at the start to 1 at the midpoint and back to 0,
                        // so each pulse fades in and out.
                        bioPulse.PlayGainEnvelope(pulseDuration, p => context.CompensateGain(pulseGain * (float)Math.Sin(p * Math.PI)));
                        context.MarkGeneratorUpdated(bioPulse);

                        try
                        {
                            // Waits 20 ms past the pulse length before tearing the oscillator
                            // down, and breaks out if cancelled.
                            await Task.Delay((int)(pulseDuration * 1000) + 20, token);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                    }
                    finally
                    {
                        // Runs for every pulse, even on cancellation or an exception. It silences,
                        // unmixes and unregisters that pulse's oscillator.
                        if (bioPulse != null)
                        {
                            bioPulse.SetGain(0f);
                            context.RemoveMixerInput(bioPulse);
                            context.UnregisterGenerator(bioPulse);
                        }
                    }
                    // No gap follows the last pulse.
                    if (pulse < pulseCount - 1)
                    {
                        try
                        {
                            await Task.Delay(150, token);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error in biological discovery effect: {ex.Message}");
            }
        }, token);
    }
}
