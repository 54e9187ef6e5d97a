/*
 * Plays Morse SOS on the bass shaker. Play calls Stop, then starts a background task that creates
 * one sine oscillator, adds it to the context's mixer at zero gain and registers it. The task then
 * switches the gain on and off, with awaited delays counted in unitMs. Dits hold one unit on and
 * dahs three, each followed by one silent unit, and extra delays space the letters and repeats.
 * Cancelling the token ends any pending delay, and once the oscillator exists the finally block
 * silences, removes and unregisters it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave.SampleProviders;

namespace EliteG19s.BassShakerEffects
{
    /// <summary>
    /// Morse code SOS (... --- ...) as a bass shaker effect.
    /// Dits and dahs are sharp ramped bursts; spacing uses silent gaps.
    /// </summary>
    public class SOSMorseEffect : BassShakerEffectBase
    {
        public SOSMorseEffect(IBassShakerContext context) : base(context)
        {
        }

        /// <summary>
        /// If repeatCount is zero or less, the loop never runs, so the oscillator joins and leaves
        /// the mixer silently. One repeat takes 34 units: the two S letters at 6 units each, the O
        /// at 12, two 2-unit letter gaps and a 6-unit word gap. With the default 250 ms unit that
        /// is 8.5 s per repeat, or 25.5 s for three.
        /// </summary>
        public void Play(float maxGain, int repeatCount = 3, int unitMs = 250)
        {
            if (!context.IsEnabled)
            {
                return;
            }

            // Stop runs before cancellationTokenSource and effectTask are reassigned, so it acts
            // on the previous run rather than this one.
            Stop();

            cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;

            effectTask = Task.Run(async () =>
            {
                BassShakerOscillator morse = null;

                try
                {
                    var format = context.ShakerFormat;
                    // Falls back to 44100 Hz stereo when the context has no format; the channel
                    // check below uses the same fallback so the gain setup matches the oscillator.
                    morse = new BassShakerOscillator(format?.SampleRate ?? 44100, format?.Channels ?? 2);

                    if ((format?.Channels ?? 2) > 1)
                    {
                        morse.SetChannelGains(1f, 1f);
                    }
                    else
                    {
                        morse.SetChannelGain(0, 1f);
                    }

                    morse.Type = SignalGeneratorType.Sin;
                    var frequencies = context.GetFrequenciesInRange(0.5f);
                    morse.SetFrequencies(frequencies.Left, frequencies.Right);
                    // Zero gain keeps the oscillator silent from the moment it joins the mixer
                    // until the first dit.
                    morse.SetGain(0f);

                    context.AddMixerInput(morse);
                    context.RegisterGenerator(morse, "morseSOS");

                    // Fast transitions read as Morse-like symbols; longer ramps smooth symbols together.
                    float onGain = context.CompensateGain(maxGain * 0.8f);
                    // The same 20 ms ramp is used for on and off; at the default 250 ms unit that
                    // is 8% of a dit.
                    float rampSec = 0.020f;

                    // A dit is one unit on, then one unit off, which is the gap inside a letter.
                    // The early return only catches a cancel that lands between awaits; a cancel
                    // during a delay throws OperationCanceledException instead.
                    async Task PulseOnAsync()
                    {
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }

                        morse.RampGain(onGain, rampSec);
                        context.MarkGeneratorUpdated(morse);
                        await Task.Delay(unitMs, token);

                        morse.RampGain(0f, rampSec);
                        context.MarkGeneratorUpdated(morse);
                        await Task.Delay(unitMs, token);
                    }

                    // A dah is three units on, followed by the same single silent unit as a dit.
                    async Task PulseLongAsync()
                    {
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }

                        morse.RampGain(onGain, rampSec);
                        context.MarkGeneratorUpdated(morse);
                        await Task.Delay(unitMs * 3, token);

                        morse.RampGain(0f, rampSec);
                        context.MarkGeneratorUpdated(morse);
                        await Task.Delay(unitMs, token);
                    }

                    for (int repeat = 0; repeat < repeatCount; repeat++)
                    {
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }

                        // S: ...
                        await PulseOnAsync();
                        await PulseOnAsync();
                        await PulseOnAsync();

                        // The last dit's trailing silent unit plus these two units makes the
                        // three-unit gap between letters.
                        await Task.Delay(unitMs * 2, token);

                        // O: ---
                        await PulseLongAsync();
                        await PulseLongAsync();
                        await PulseLongAsync();

                        await Task.Delay(unitMs * 2, token);

                        // S: ...
                        await PulseOnAsync();
                        await PulseOnAsync();
                        await PulseOnAsync();

                        // Word gap before the next SOS (trailing unit + 6 = 7 units)
                        await Task.Delay(unitMs * 6, token);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Normal cancellation
                }
                catch (Exception ex)
                {
                    // Other failures are only traced; the finally block still releases the
                    // oscillator.
                    Trace.TraceError("Error in SOS effect: " + ex.Message);
                }
                finally
                {
                    if (morse != null)
                    {
                        morse.SetGain(0f);
                        context.RemoveMixerInput(morse);
                        context.UnregisterGenerator(morse);
                    }
                }
            }, token);
        }
    }
}
