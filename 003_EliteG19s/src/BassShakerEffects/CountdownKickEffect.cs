/*
 * Plays one sine kick at 20% of the context's frequency range. It holds the compensated full gain
 * for 0.54 s, then fades linearly to zero by 0.86 s. On stereo outputs the louder side alternates
 * between calls. Play stops any running kick first, and the finally block always removes the
 * oscillator, whether the kick completes, is cancelled or fails.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace EliteG19s.BassShakerEffects;

public class CountdownKickEffect : BassShakerEffectBase
{
    /// <summary>
    /// Atomically incremented per stereo kick; odd counts lean left, so the first kick leans left.
    /// </summary>
    private int stereoKickCount;
    public CountdownKickEffect(IBassShakerContext context) : base(context)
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
            BassShakerOscillator countdownKick = null;
            try
            {
                var format = context.ShakerFormat;
                countdownKick = new BassShakerOscillator(format?.SampleRate ?? 44100, format?.Channels ?? 2);
                if ((format?.Channels ?? 2) > 1)
                {
                    bool kickLeft = (Interlocked.Increment(ref stereoKickCount) & 1) == 1;
                    countdownKick.SetChannelGains(kickLeft ? 1.15f : 0.85f,
                                               kickLeft ? 0.85f : 1.15f);
                }
                else
                {
                    countdownKick.SetChannelGain(0, 1.0f);
                }
                countdownKick.Type = SignalGeneratorType.Sin;
                var startFrequencies = context.GetFrequenciesInRange(0.2f);
                countdownKick.SetFrequencies(startFrequencies.Left, startFrequencies.Right);
                
                // Compensation is applied once up front, and the envelope returns multiples of
                // this value.
                float targetGain = context.CompensateGain(maxGain);
                countdownKick.SetGain(targetGain);

                context.AddMixerInput(countdownKick);
                context.RegisterGenerator(countdownKick, "countdownKick");

                float totalDurationSec = 0.86f;
                float fadeOutStartSec = 0.54f;

                // Maps envelope progress p to seconds. Example: p = 0.8 is 0.688 s, which is
                // 0.148/0.32 ≈ 0.46 into the fade, so the gain is about 0.54 × targetGain.
                countdownKick.PlayGainEnvelope(totalDurationSec, p => 
                {
                    float currentSec = (float)p * totalDurationSec;
                    if (currentSec < fadeOutStartSec)
                    {
                        return targetGain;
                    }
                    else
                    {
                        float fadeOutP = (currentSec - fadeOutStartSec) / (totalDurationSec - fadeOutStartSec);
                        return targetGain * (1 - fadeOutP);
                    }
                });

                context.MarkGeneratorUpdated(countdownKick);

                try
                {
                    // Waits 880 ms, which covers the envelope plus a 20 ms margin. Cancellation
                    // simply falls through to cleanup.
                    await Task.Delay((int)(totalDurationSec * 1000) + 20, token);
                }
                catch (OperationCanceledException) { }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error in countdown kick effect: {ex.Message}");
            }
            finally
            {
                // The gain is zeroed before the oscillator is removed and unregistered.
                if (countdownKick != null)
                {
                    countdownKick.SetGain(0f);
                    context.RemoveMixerInput(countdownKick);
                    context.UnregisterGenerator(countdownKick);
                }
            }
        }, token);
    }
}
