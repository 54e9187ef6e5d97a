/*
 * Builds an FSD charging hum at 20% of the context's frequency range on all channels equally. It
 * rises to maxGain over ten seconds along a raised-cosine curve, then holds at maxGain until Stop
 * cancels it. During the hold it calls MarkGeneratorUpdated every four seconds. The
 * fsdChargingBuzz field points at the live oscillator while the effect runs, and the finally block
 * always silences and removes it.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace EliteG19s.BassShakerEffects;

public class FsdChargingEffect : BassShakerEffectBase
{
    /// <summary>
    /// Set once the oscillator is mixed in, and reset to null when the effect ends.
    /// </summary>
    private BassShakerOscillator fsdChargingBuzz;

    public FsdChargingEffect(IBassShakerContext context) : base(context)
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
                localGenerator.Type = SignalGeneratorType.Sin;
                var startFrequencies = context.GetFrequenciesInRange(0.2f);
                localGenerator.SetFrequencies(startFrequencies.Left, startFrequencies.Right);
                localGenerator.SetGain(0f);
                if (channels > 1)
                    localGenerator.SetChannelGains(1.0f, 1.0f);
                else
                    localGenerator.SetChannelGain(0, 1.0f);
                context.AddMixerInput(localGenerator);
                context.RegisterGenerator(localGenerator, "fsdChargingBuzz");
                fsdChargingBuzz = localGenerator;
                // Fade in over 10 seconds
                localGenerator.RampGain(maxGain, 10f);
                // The raised cosine (1 − cos(pπ))/2 starts and ends with zero slope. At p = 0.5 it
                // gives half of maxGain.
                localGenerator.PlayGainEnvelope(10f, p => {
                    double s = (1 - Math.Cos(p * Math.PI)) / 2;
                    return s * maxGain;
                });
                try
                {
                    // A cancelled wait is swallowed here; the check below then skips the hold
                    // phase.
                    await Task.Delay(10000, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                }
                if (!cancellationToken.IsCancellationRequested)
                {
                    // Pins the gain at maxGain once the fade-in completes.
                    localGenerator.SetGain(maxGain);
                    context.MarkGeneratorUpdated(localGenerator);
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        context.MarkGeneratorUpdated(localGenerator);
                        // Cancelling this delay throws, and the outer catch takes over, ending the
                        // hold loop.
                        await Task.Delay(4000, cancellationToken);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error in FSD charging effect: {ex.Message}");
            }            finally
            {
                if (localGenerator != null)
                {
                    // The gain is zeroed before the oscillator is removed and unregistered.
                    localGenerator.SetGain(0f);
                    context.RemoveMixerInput(localGenerator);
                    context.UnregisterGenerator(localGenerator);
                }
                fsdChargingBuzz = null;
            }
        });
    }

    /// <summary>
    /// Only delegates to the base Stop; the running task clears fsdChargingBuzz itself when it
    /// exits.
    /// </summary>
    public override void Stop()
    {
        base.Stop();
    }
}
