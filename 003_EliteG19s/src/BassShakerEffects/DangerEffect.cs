/*
 * Plays a repeating siren that sweeps between 20% and 70% of the context's frequency range. Each
 * direction takes two seconds, and the loop runs until Stop cancels it. On stereo outputs the
 * sound leans slightly right on the way up and slightly left on the way down. The gain is a
 * constant 30% of maxGain after compensation. The dangerWhoop field points at the live oscillator
 * while the loop runs and is cleared in the finally block.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace EliteG19s.BassShakerEffects;

public class DangerEffect : BassShakerEffectBase
{
    /// <summary>
    /// Stereo lean applied by ApplyStereoBalance; the sign chooses the side.
    /// </summary>
    private const float SweepStereoBias = 0.12f;

    /// <summary>
    /// Set only while a sweep loop is active and reset to null when it ends.
    /// </summary>
    private BassShakerOscillator dangerWhoop;
    public DangerEffect(IBassShakerContext context) : base(context)
    {
    }

    public void Play(float maxGain)
    {
        if (!context.IsEnabled)
            return;
        Stop();

        cancellationTokenSource = new CancellationTokenSource();
        var cancellationToken = cancellationTokenSource.Token;

        effectTask = Task.Run(async () =>
        {
            BassShakerOscillator localDangerWhoop = null;
            try
            {
                var format = context.ShakerFormat;
                int channels = format?.Channels ?? 2;
                localDangerWhoop = new BassShakerOscillator(format?.SampleRate ?? 44100, channels);
                localDangerWhoop.SetGain(context.CompensateGain(maxGain * 0.3f));
                var startFrequencies = context.GetFrequenciesInRange(0.2f);
                localDangerWhoop.SetFrequencies(startFrequencies.Left, startFrequencies.Right);
                localDangerWhoop.Type = SignalGeneratorType.Sin;
                // Sets the initial lean toward the right before the first upward sweep.
                ApplyStereoBalance(localDangerWhoop, channels, SweepStereoBias);

                context.RegisterGenerator(localDangerWhoop, "dangerWhoop");
                context.AddMixerInput(localDangerWhoop);
                dangerWhoop = localDangerWhoop;

                var endFrequencies = context.GetFrequenciesInRange(0.7f);
                float sweepDuration = 2.0f;
                int sweepDurationMs = (int)(sweepDuration * 1000);

                while (!cancellationToken.IsCancellationRequested)
                {
                    ApplyStereoBalance(localDangerWhoop, channels, SweepStereoBias);
                    localDangerWhoop.RampFrequencies(endFrequencies.Left, endFrequencies.Right, sweepDuration);
                    context.MarkGeneratorUpdated(localDangerWhoop);
                    // Task.Delay throws when cancelled, which exits through the catch below. The
                    // following check only matters if cancellation lands just as the delay
                    // completes.
                    await Task.Delay(sweepDurationMs, cancellationToken);
                    if (cancellationToken.IsCancellationRequested) break;

                    // The downward sweep flips the lean so the left side dominates.
                    ApplyStereoBalance(localDangerWhoop, channels, -SweepStereoBias);
                    localDangerWhoop.RampFrequencies(startFrequencies.Left, startFrequencies.Right, sweepDuration);
                    context.MarkGeneratorUpdated(localDangerWhoop);
                    await Task.Delay(sweepDurationMs, cancellationToken);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Trace.TraceError($"Error in Danger effect: {ex.Message}");
            }
            finally
            {
                // Silences, unmixes and unregisters the oscillator however the loop ends.
                if (localDangerWhoop != null)
                {
                    localDangerWhoop.SetGain(0f);
                    context.RemoveMixerInput(localDangerWhoop);
                    context.UnregisterGenerator(localDangerWhoop);
                }
                dangerWhoop = null;
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Only delegates to the base Stop; the running loop clears dangerWhoop itself when it exits.
    /// </summary>
    public override void Stop()
    {
        base.Stop();
    }

    /// <summary>
    /// Positive balance lowers the left channel and negative balance lowers the right, with values
    /// clamped to ±1. Example: 0.12 gives left 0.88 and right 1.0, and −0.12 gives left 1.0 and
    /// right 0.88. Mono outputs always get unity gain.
    /// </summary>
    private static void ApplyStereoBalance(BassShakerOscillator generator, int channels, float balance)
    {
        if (channels > 1)
        {
            float clampedBalance = Math.Max(-1.0f, Math.Min(1.0f, balance));
            float left = 1.0f - Math.Max(0.0f, clampedBalance);
            float right = 1.0f + Math.Min(0.0f, clampedBalance);
            generator.SetChannelGains(left, right);
        }
        else
        {
            generator.SetChannelGain(0, 1.0f);
        }
    }
}
