/*
 * Plays a docking thump at 30% of the context's frequency range on all channels equally. It starts
 * at the compensated full gain, holds for 500 ms, then ramps to silence over 0.5 s. Play stops any
 * running thump first, and the finally block always removes the oscillator.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace EliteG19s.BassShakerEffects;

public class DockingEffect : BassShakerEffectBase
{
    public DockingEffect(IBassShakerContext context) : base(context)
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
            BassShakerOscillator dockingThump = null;
            try
            {
                var format = context.ShakerFormat;
                dockingThump = new BassShakerOscillator(format?.SampleRate ?? 44100, format?.Channels ?? 2);
                if ((format?.Channels ?? 2) > 1)
                {
                    dockingThump.SetChannelGains(1.0f, 1.0f);
                }
                else
                {
                    dockingThump.SetChannelGain(0, 1.0f);
                }
                dockingThump.Type = SignalGeneratorType.Sin;
                var startFrequencies = context.GetFrequenciesInRange(0.3f);
                dockingThump.SetFrequencies(startFrequencies.Left, startFrequencies.Right);
                
                float targetGain = context.CompensateGain(maxGain);
                // There is no attack ramp: the thump starts at full gain as soon as it joins the
                // mixer.
                dockingThump.SetGain(targetGain);

                context.AddMixerInput(dockingThump);
                context.RegisterGenerator(dockingThump, "dockingThump");

                try
                {
                    await Task.Delay(500, token);
                }
                catch (OperationCanceledException)
                {
                    // Returning from inside the try still runs the finally block, so a cancelled
                    // thump is silenced and removed at once without the fade.
                    return;
                }

                float holdDuration = 0.5f;
                // RampGain produces the fade, and MarkGeneratorUpdated then tells the context the
                // oscillator changed.
                dockingThump.RampGain(0f, holdDuration);
                context.MarkGeneratorUpdated(dockingThump);
                try
                {
                    // Waits 520 ms, which covers the fade plus a 20 ms margin, before cleanup.
                    await Task.Delay((int)(holdDuration * 1000) + 20, token);
                }
                catch (OperationCanceledException) { }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error in docking effect: {ex.Message}");
            }
            finally
            {
                if (dockingThump != null)
                {
                    dockingThump.SetGain(0f);
                    context.RemoveMixerInput(dockingThump);
                    context.UnregisterGenerator(dockingThump);
                }
            }
        }, token);
    }
}
