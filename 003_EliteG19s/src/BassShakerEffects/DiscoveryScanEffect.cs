/*
 * Plays a single two-second downward sweep from 90% to 10% of the context's frequency range on all
 * channels equally. The gain rises linearly to a peak 30% of the way in and then falls linearly to
 * zero. The peak is 60% of maxGain after compensation. Play stops any running scan first, and the
 * finally block always removes the oscillator.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace EliteG19s.BassShakerEffects;

public class DiscoveryScanEffect : BassShakerEffectBase
{
    public DiscoveryScanEffect(IBassShakerContext context) : base(context)
    {
    }

    public void Play(float maxGain)
    {
        if (!context.IsEnabled)
            return;
        Stop();

        cancellationTokenSource = new CancellationTokenSource();
        var token = cancellationTokenSource.Token;
        effectTask = Task.Run(async () =>
        {
            BassShakerOscillator honkWave = null;
            try
            {
                var format = context.ShakerFormat;
                honkWave = new BassShakerOscillator(format?.SampleRate ?? 44100, format?.Channels ?? 2);
                if ((format?.Channels ?? 2) > 1)
                {
                    honkWave.SetChannelGains(1.0f, 1.0f);
                }
                else
                {
                    honkWave.SetChannelGain(0, 1.0f);
                }
                honkWave.Type = SignalGeneratorType.Sin;

                var endFrequencies = context.GetFrequenciesInRange(0.9f);
                var startFrequencies = context.GetFrequenciesInRange(0.1f);

                float targetMaxGain = context.CompensateGain(maxGain * 0.6f);
                // The oscillator starts at the high end of the sweep, silent, and the envelope
                // below controls its loudness.
                honkWave.SetFrequencies(endFrequencies.Left, endFrequencies.Right);
                honkWave.SetGain(0.0f);

                context.AddMixerInput(honkWave);
                context.RegisterGenerator(honkWave, "honkWave");

                float totalDuration = 2.0f;

                // The square-root curve front-loads the drop: at p = 0.25 the sweep is already
                // halfway down.
                honkWave.RampFrequencies(startFrequencies.Left, startFrequencies.Right, totalDuration, p => Math.Pow(p, 0.5));

                // Example: p = 0.15 gives half the peak, p = 0.3 gives the full peak, and p = 0.65
                // falls back to half.
                honkWave.PlayGainEnvelope(totalDuration, p =>
                {
                    if (p < 0.3)
                    {
                        double normalized = p / 0.3;
                        return targetMaxGain * normalized;
                    }
                    else
                    {
                        double normalized = (p - 0.3) / 0.7;
                        return targetMaxGain * (1.0 - normalized);
                    }
                });

                try
                {
                    // Waits 2050 ms, which covers the sweep plus a 50 ms margin. Cancellation
                    // falls through to cleanup.
                    await Task.Delay((int)(totalDuration * 1000) + 50, token);
                }
                catch (OperationCanceledException) { }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error in discovery scan effect: {ex.Message}");
            }
            finally
            {
                // The gain is zeroed before the oscillator is removed and unregistered.
                if (honkWave != null)
                {
                    honkWave.SetGain(0f);
                    context.RemoveMixerInput(honkWave);
                    context.UnregisterGenerator(honkWave);
                }
            }
        }, token);
    }
}
