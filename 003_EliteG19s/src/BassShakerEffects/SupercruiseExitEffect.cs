/*
 * Plays a one-shot supercruise-exit drop on its own oscillator. Play stops any running instance,
 * then a background task starts a sine at 70% of the given gain at position 0.8. It ramps both
 * pitch and gain down to position 0.2 and gain 0 during a 1200 ms wait, then removes the
 * oscillator from the mixer.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave.SampleProviders;

namespace EliteG19s.BassShakerEffects
{
    public class SupercruiseExitEffect : BassShakerEffectBase
    {
        public SupercruiseExitEffect(IBassShakerContext context)
            : base(context)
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
                BassShakerOscillator supercruiseExit = null;
                try
                {
                    var format = context.ShakerFormat;
                    int channels = format?.Channels ?? 2;
                    supercruiseExit = new BassShakerOscillator(format?.SampleRate ?? 44100, channels);
                    supercruiseExit.Type = SignalGeneratorType.Sin;

                    var exitFreq = context.GetFrequenciesInRange(0.8f);
                    supercruiseExit.SetFrequencies(exitFreq.Left, exitFreq.Right);
                    // Unlike the entry effect, the gain is set before joining the mixer, so the
                    // sound starts as soon as AddMixerInput runs.
                    supercruiseExit.SetGain(context.CompensateGain(maxGain * 0.7f));

                    if (channels > 1)
                    {
                        supercruiseExit.SetChannelGains(1f, 1f);
                    }
                    else
                    {
                        supercruiseExit.SetChannelGain(0, 1f);
                    }

                    context.AddMixerInput(supercruiseExit);
                    context.RegisterGenerator(supercruiseExit, "supercruiseExit");

                    var freqLowEnd = context.GetFrequenciesInRange(0.2f);
                    // The pitch and gain ramps share one duration so they end together, matching
                    // the 1200 ms wait.
                    supercruiseExit.RampFrequencies(freqLowEnd.Left, freqLowEnd.Right, 1.2f);
                    supercruiseExit.RampGain(0f, 1.2f);
                    context.MarkGeneratorUpdated(supercruiseExit);

                    // Cancellation returns early, and the finally block still cleans up.
                    try { await Task.Delay(1200, token); } catch (OperationCanceledException) { return; }
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"Error in supercruise exit effect: {ex.Message}");
                }
                finally
                {
                    if (supercruiseExit != null)
                    {
                        // Cleanup also runs after a normal finish, when the gain has already
                        // ramped to 0.
                        supercruiseExit.SetGain(0f);
                        context.RemoveMixerInput(supercruiseExit);
                        context.UnregisterGenerator(supercruiseExit);
                    }
                }
            }, token);
        }
    }
}
