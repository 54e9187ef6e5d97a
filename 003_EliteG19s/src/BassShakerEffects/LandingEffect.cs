/*
 * Plays a short pink-noise impact whose strength and frequency follow the given gravity. Play
 * stops earlier work, then a background task computes intensity and frequency position and holds
 * the impact for 200 ms. It then ramps gain to zero over 400 ms and waits for the ramp to finish.
 * The finally block silences, removes and unregisters the oscillator whether the task completes,
 * is cancelled or fails.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave.SampleProviders;
using NAudio.Wave;
using EliteG19s.Utilities;

namespace EliteG19s.BassShakerEffects
{
    public class LandingEffect : BassShakerEffectBase
    {
        public LandingEffect(IBassShakerContext context) : base(context)
        {
        }

        public void Play(float maxGain, double gravity)
        {
            if (!context.IsEnabled) return;

            Stop();

            cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;

            effectTask = Task.Run(async () =>
            {
                BassShakerOscillator landingImpact = null;
                // Intensity is (0.5 + (gravity − 1) × 0.5) × maxGain, capped at maxGain: gravity 1
                // gives half, 2 gives full, and 3 hits the cap. The frequency position 0.7 −
                // (gravity − 1) × 0.15 is clamped to 0.1–0.9, so gravity 1 gives 0.7 and gravity 3
                // gives 0.4.
                try
                {
                    // Calculate intensity based on gravity
                    float intensity = Math.Min(maxGain, (float)(0.5 + (gravity - 1.0) * 0.5) * maxGain);

                    // Fill the bass/mid gap so gravity impacts don't disappear
                    var earlyFrequencies = context.GetFrequenciesInRange(Math.Clamp((float)(0.7 - (gravity - 1.0) * 0.15), 0.1f, 0.9f));

                    var format = context.ShakerFormat;
                    // Falls back to 44100 Hz stereo when the context has no shaker format.
                    landingImpact = new BassShakerOscillator(format?.SampleRate ?? 44100, format?.Channels ?? 2);

                    // Channel configuration
                    if ((format?.Channels ?? 2) > 1)
                    {
                        landingImpact.SetChannelGains(1.0f, 1.0f); // Both channels
                    }
                    else
                    {
                        landingImpact.SetChannelGain(0, 1.0f); // Mono mode
                    }

                    landingImpact.Type = SignalGeneratorType.Pink;
                    landingImpact.SetFrequencies(earlyFrequencies.Left, earlyFrequencies.Right);

                    // Compensated gain for consistent energy
                    float compensatedIntensity = context.CompensateGain(intensity);
                    landingImpact.SetGain(compensatedIntensity);

                    context.AddMixerInput(landingImpact);
                    context.RegisterGenerator(landingImpact, "landingImpact");

                    // Hold the impact before decaying
                    try
                    {
                        await Task.Delay(200, token);
                    }
                    catch (OperationCanceledException)
                    {
                        // Returning here still runs the finally cleanup, which takes the
                        // oscillator out at whatever gain it had reached.
                        return;
                    }

                    const float decayTime = 0.4f; // 400ms decay
                    landingImpact.RampGain(0, decayTime);
                    context.MarkGeneratorUpdated(landingImpact);

                    try
                    {
                        // Waits 20 ms past the 400 ms ramp, so gain reaches zero before the
                        // finally block removes the oscillator.
                        await Task.Delay((int)(decayTime * 1000) + 20, token);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError($"Error in landing effect: {ex.Message}");
                }
                finally
                {
                    if (landingImpact != null)
                    {
                        landingImpact.SetGain(0);
                        context.RemoveMixerInput(landingImpact);
                        context.UnregisterGenerator(landingImpact);
                    }
                }
            }, token);
        }
    }
}
