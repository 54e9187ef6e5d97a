using System.Diagnostics;
using AudioVisualization;
using EliteG19s.Options;
using NAudio.Wave.SampleProviders;

namespace EliteG19s.BassShakerEffects;

/// <summary>
/// Remaps the bass of what the computer plays onto the shaker: the loudest spectrum bin between
/// 20 and 120 Hz drives a low rumble tone, and sudden rises of that level add a burst of band-pass
/// noise. Its type name tells the FFT collector to capture for the remapper.
/// </summary>
internal sealed class BassRemappingEffect : BassShakerEffectBase
{
    private const float RumblePosition = 0.18f;
    private const float BurstPosition = 0.62f;
    private readonly Func<FastFourierCollector> collectorProvider;
    private readonly Func<BassShakerOptions> options;
    private FastFourierCollector collector;
    private volatile float[] spectrum;

    public BassRemappingEffect(IBassShakerContext context, Func<FastFourierCollector> collectorProvider, Func<BassShakerOptions> options)
        : base(context)
    {
        this.collectorProvider = collectorProvider;
        this.options = options;
    }

    public void Start()
    {
        var fft = collectorProvider?.Invoke();
        if (!context.IsEnabled || IsActive || fft == null)
            return;
        collector = fft;

        cancellationTokenSource = new CancellationTokenSource();
        var token = cancellationTokenSource.Token;
        // The update interval is read once; a change takes effect at the next start.
        int intervalMs = Math.Max(10, options()?.UpdateIntervalMs ?? 100);
        fft.OnFftValueUpdated += Collector_OnFftValueUpdated;
        fft.Require(this);

        effectTask = Task.Run(async () =>
        {
            BassShakerOscillator rumble = null;
            VolumeSampleProvider burst = null;
            try
            {
                var format = context.ShakerFormat;
                rumble = new BassShakerOscillator(format.SampleRate, format.Channels) { Type = SignalGeneratorType.Sin };
                var rumbleFrequencies = context.GetFrequenciesInRange(RumblePosition);
                rumble.SetFrequencies(rumbleFrequencies.Left, rumbleFrequencies.Right);
                rumble.SetGain(0f);
                var burstFrequencies = context.GetFrequenciesInRange(BurstPosition);
                burst = new VolumeSampleProvider(new BandPassNoiseProvider(format, burstFrequencies.Left, 0.8f, burstFrequencies.Right, 0.8f)) { Volume = 0f };
                context.AddMixerInput(rumble);
                context.RegisterGenerator(rumble, "bassRemapRumble");
                context.AddMixerInput(burst);
                context.RegisterGenerator(burst, "bassRemapBurst");

                float previousLevel = 0f;
                while (!token.IsCancellationRequested)
                {
                    var settings = options();
                    float maxGain = settings?.MaxGain ?? 1f;
                    float rumbleGain = Math.Min(maxGain, maxGain * Math.Clamp(0.1f * (4f + Math.Max(0f, settings?.BassRemapRumbleMultiplier ?? 0f)), 0f, 1f));
                    float level = GetBassLevel();
                    rumble.RampGain(context.CompensateGain(rumbleGain * level), intervalMs / 1000.0);
                    burst.Volume = context.CompensateGain(rumbleGain * Math.Min(1f, Math.Max(0f, level - previousLevel) * 4f));
                    previousLevel = level;
                    context.MarkGeneratorUpdated(rumble);
                    await Task.Delay(intervalMs, token);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Trace.TraceError($"Error in bass remapping effect: {ex.Message}");
            }
            finally
            {
                fft.OnFftValueUpdated -= Collector_OnFftValueUpdated;
                fft.Release(this);
                foreach (var generator in new NAudio.Wave.ISampleProvider[] { rumble, burst })
                {
                    if (generator == null) continue;
                    context.RemoveMixerInput(generator);
                    context.UnregisterGenerator(generator);
                }
                spectrum = null;
            }
        }, token);
    }

    private void Collector_OnFftValueUpdated(object sender, FftValueUpdatedEventArgs e) => spectrum = e.FftValues;

    /// <summary>0..1: the strongest bin from 20 to 120 Hz; a full-scale windowed tone gives about 0.25.</summary>
    private float GetBassLevel()
    {
        var values = spectrum;
        if (values == null || values.Length == 0)
            return 0f;
        int low = Math.Min(collector.GetFrequencyIndex(20), values.Length - 1);
        int high = Math.Min(collector.GetFrequencyIndex(120), values.Length - 1);
        float peak = 0f;
        for (int i = low; i <= high; i++)
            peak = Math.Max(peak, Math.Abs(values[i]));
        return Math.Min(1f, peak * 4f);
    }
}
