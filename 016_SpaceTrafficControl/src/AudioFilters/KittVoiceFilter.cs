/*
 * Turns a whole source ISampleProvider into a processed voice effect during construction, then
 * streams the result back out. The constructor reads the source to its end into one array.
 * DesignKittVoice builds an equalized base layer plus up to three optional pitch-shifted layers
 * and mixes them. The mix then goes through resonant peaks, a high shelf, a comb delay, tremolo
 * and a soft limiter, in that order. Every stage works in place on interleaved samples and keeps
 * separate filter state for each channel. Read copies from the finished buffer and advances a
 * single position that never rewinds.
 */
using System.Buffers;
using System.Numerics;
using NAudio.Dsp;
using NAudio.Wave;

namespace SpaceTrafficControl.AudioFilters
{
    /// <summary>
    /// KITT voice effect as an ISampleProvider.
    /// The source is read completely and processed up front, then played back from the processed buffer.
    /// </summary>
    public class KittVoiceFilter : ISampleProvider
    {
        /// <summary>
        /// Taken unchanged from the source, so the output keeps the source's sample rate and
        /// channel count.
        /// </summary>
        private readonly WaveFormat waveFormat;
        /// <summary>
        /// The complete interleaved output, built once in the constructor; it is empty when the
        /// source produced no samples.
        /// </summary>
        private readonly float[] processedSamples;
        /// <summary>
        /// Index of the next sample Read will hand out; it only grows, so the provider plays
        /// through once.
        /// </summary>
        private int position;

        /// <summary>
        /// All processing happens here, synchronously, so construction time and memory grow with
        /// the length of the source. A null options argument falls back to the default option
        /// values.
        /// </summary>
        public KittVoiceFilter(ISampleProvider sourceProvider, KittVoiceFilterOptions? options = null)
        {
            ArgumentNullException.ThrowIfNull(sourceProvider);
            options ??= new KittVoiceFilterOptions();

            waveFormat = sourceProvider.WaveFormat;

            float[] rawSamples = ReadAllSamples(sourceProvider);
            // An empty source skips the whole pipeline, so the first Read returns 0.
            if (rawSamples.Length == 0)
            {
                processedSamples = Array.Empty<float>();
                return;
            }

            processedSamples = DesignKittVoice(rawSamples, waveFormat, options);
        }

        public WaveFormat WaveFormat => waveFormat;

        /// <summary>
        /// AsSpan throws ArgumentOutOfRangeException when offset and count fall outside the array.
        /// </summary>
        public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        /// <summary>
        /// Copies the smaller of the requested and remaining counts. For example, with 1000 samples
        /// left and a 4096-sample buffer, it copies 1000 and the next call returns 0, which marks
        /// the end of the stream.
        /// </summary>
        public int Read(Span<float> buffer)
        {
            int available = processedSamples.Length - position;
            if (available <= 0)
            {
                return 0;
            }

            int samplesToCopy = Math.Min(buffer.Length, available);
            // A zero-length buffer returns 0 without moving the position.
            if (samplesToCopy <= 0)
            {
                return 0;
            }

            processedSamples.AsSpan(position, samplesToCopy).CopyTo(buffer);
            position += samplesToCopy;
            return samplesToCopy;
        }

        /// <summary>
        /// Pulls from the provider until Read returns 0, clamping each sample as it is stored. The
        /// rented buffer holds one second of audio or at least 1024 floats; at 44100 Hz stereo that
        /// is 88200. Rent may hand back a longer array, and its whole length is offered to Read.
        /// </summary>
        private static float[] ReadAllSamples(ISampleProvider provider)
        {
            var samples = new List<float>();
            int channels = provider.WaveFormat.Channels;
            int sampleRate = provider.WaveFormat.SampleRate;
            int bufferLength = sampleRate * channels;
            var pool = ArrayPool<float>.Shared;
            float[] buffer = pool.Rent(Math.Max(1024, bufferLength));
            int read;
            while ((read = provider.Read(buffer.AsSpan())) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    samples.Add(SanitizeSample(buffer[i]));
                }
            }
            pool.Return(buffer);

            return samples.ToArray();
        }

        private static float[] DesignKittVoice(float[] inputSamples, WaveFormat format, KittVoiceFilterOptions options)
        {
            // The base layer is equalized in place on a copy, because every pitch layer below must
            // start from the unmodified input.
            float[] bodySource = new float[inputSamples.Length];
            Array.Copy(inputSamples, bodySource, inputSamples.Length);
            ApplyEqualization(
                bodySource,
                format,
                options.HighPassCutoffHz,
                options.LowPassCutoffHz,
                options.MidFrequencyHz,
                options.MidBoostDb,
                options.MidQ);

            // Each layer keeps its own gain in dB, which MixLayers converts and applies while
            // summing.
            var renderedLayers = new List<(float[] Samples, float GainDb)>
            {
                (bodySource, options.BaseGainDb)
            };

            if (options.EnableLayer1)
            {
                renderedLayers.Add((
                    RenderPitchLayer(inputSamples, format, options.Layer1SemitoneShift, options, options.Layer1MidBoostDb),
                    options.Layer1GainDb));
            }

            if (options.EnableLayer2)
            {
                renderedLayers.Add((
                    RenderPitchLayer(inputSamples, format, options.Layer2SemitoneShift, options, options.Layer2MidBoostDb),
                    options.Layer2GainDb));
            }

            if (options.EnableUpperLayer)
            {
                renderedLayers.Add((
                    RenderPitchLayer(inputSamples, format, options.UpperLayerSemitoneShift, options, options.UpperLayerMidBoostDb),
                    options.UpperLayerGainDb));
            }

            // The post-mix stages run in a fixed order, each modifying the output array in place:
            // peaks, shelf, comb, tremolo, then limiter and output gain.
            float[] output = MixLayers(renderedLayers.ToArray());

            ApplyResonantPeaks(output, format, options);
            ApplyPresenceShelf(output, format, options);
            ApplyCombResonance(output, format, options);
            ApplyTremolo(output, format, options);
            ApplyLimiterAndGain(output, options);
            return output;
        }

        /// <summary>
        /// Shifts smaller than 0.001 semitone skip PitchFilter and only equalize a copy of the
        /// source. Otherwise the source is wrapped in SamplesListSampleProvider, passed through
        /// PitchFilter with the window, overlap and mix settings, and read out in full. Only the
        /// mid boost differs per layer; the high-pass, low-pass, mid frequency and Q come from the
        /// shared options.
        /// </summary>
        private static float[] RenderPitchLayer(float[] source, WaveFormat format, float semitoneShift, KittVoiceFilterOptions options, float midBoostDb)
        {
            if (Math.Abs(semitoneShift) < 0.001f)
            {
                float[] dry = new float[source.Length];
                Array.Copy(source, dry, source.Length);
                ApplyEqualization(dry, format, options.HighPassCutoffHz, options.LowPassCutoffHz, options.MidFrequencyHz, midBoostDb, options.MidQ);
                return dry;
            }

            var listProvider = new SamplesListSampleProvider(format, source, true);
            var pitchFilter = new PitchFilter(listProvider, 0f, 0f)
            {
                PitchAdjustSemitones = semitoneShift,
                PitchAdjustCents = 0f,
                PitchAdjustOctaves = 0f,
                WindowSize = options.PitchWindowSize,
                OverlapSize = options.PitchOverlapSize,
                WetMixDb = options.PitchWetMixDb,
                DryMixDb = options.PitchDryMixDb,
            };

            float[] shifted = ReadAllSamples(pitchFilter);
            ApplyEqualization(shifted, format, options.HighPassCutoffHz, options.LowPassCutoffHz, options.MidFrequencyHz, midBoostDb, options.MidQ);

            return shifted;
        }

        /// <summary>
        /// The mix is as long as the longest layer, and shorter layers add nothing past their own
        /// end. Each layer is scaled by its linear gain and summed, Vector&lt;float&gt;.Count
        /// samples at a time, with a scalar loop for the remainder. The sum can exceed full scale
        /// and is clamped at the end; for example, two layers at 0.8 with 0 dB gain sum to 1.6,
        /// which becomes 1.0.
        /// </summary>
        private static float[] MixLayers(params (float[] Samples, float GainDb)[] layers)
        {
            int maxLength = layers.Max(l => l.Samples.Length);
            float[] mixed = new float[maxLength];

            int vectorSize = Vector<float>.Count;
            foreach (var layer in layers)
            {
                var source = layer.Samples;
                float gain = DbToLinear(layer.GainDb);
                Vector<float> vecGain = new Vector<float>(gain);

                int i = 0;
                int length = source.Length;
                for (; i <= length - vectorSize; i += vectorSize)
                {
                    Vector<float> vecSrc = new Vector<float>(source, i);
                    Vector<float> vecMixed = new Vector<float>(mixed, i);
                    Vector<float> result = vecMixed + (vecSrc * vecGain);
                    result.CopyTo(mixed, i);
                }
                for (; i < length; i++)
                {
                    mixed[i] += source[i] * gain;
                }
            }
            SanitizeInPlace(mixed);
            return mixed;
        }

        /// <summary>
        /// A fresh filter chain is built for every channel on every call, so filter state never
        /// carries over between layers or channels. The high-pass uses a fixed Q of 1.2 and the
        /// low-pass a fixed Q of 0.8.
        /// </summary>
        private static void ApplyEqualization(float[] samples, WaveFormat format, float highPass, float lowPass, float midFreq, float midBoostDb, float midQ)
        {
            int channels = format.Channels;
            var chainChannels = new FilterChain[channels];
            for (int ch = 0; ch < channels; ch++)
            {
                chainChannels[ch] = FilterChain.Create(
                    BiQuadFilter.HighPassFilter(format.SampleRate, highPass, 1.2f),
                    BiQuadFilter.LowPassFilter(format.SampleRate, lowPass, 0.8f),
                    BiQuadFilter.PeakingEQ(format.SampleRate, midFreq, midQ, midBoostDb)
                );
            }

            // The outer loop steps one interleaved frame at a time; the index check stops on a
            // trailing partial frame.
            for (int i = 0; i < samples.Length; i += channels)
            {
                for (int ch = 0; ch < channels; ch++)
                {
                    int index = i + ch;
                    if (index >= samples.Length)
                    {
                        break;
                    }

                    samples[index] = chainChannels[ch].Transform(samples[index]);
                }
            }
        }

        /// <summary>
        /// Gains within 0.001 dB of zero are skipped. Otherwise the array is multiplied in vector
        /// blocks with a scalar tail, then clamped to [-1, 1].
        /// </summary>
        private static void ApplyGain(float[] samples, float gainDb)
        {
            if (Math.Abs(gainDb) < 0.001f)
            {
                return;
            }

            float multiplier = DbToLinear(gainDb);
            Vector<float> vecMul = new Vector<float>(multiplier);
            int vectorSize = Vector<float>.Count;
            int i = 0;
            for (; i <= samples.Length - vectorSize; i += vectorSize)
            {
                Vector<float> vec = new Vector<float>(samples, i) * vecMul;
                vec.CopyTo(samples, i);
            }
            for (; i < samples.Length; i++)
            {
                samples[i] *= multiplier;
            }
            SanitizeInPlace(samples);
        }

        /// <summary>
        /// A feedback comb filter with one circular delay line per channel. The delay is converted
        /// from milliseconds to samples and is at least 1; for example, 7.2 ms at 48000 Hz gives
        /// (int)345.6 = 345. The output blends dry and delayed samples by CombMix. The delay line
        /// receives the dry sample plus CombFeedback times the delayed one, so each echo repeats
        /// scaled by the feedback.
        /// </summary>
        private static void ApplyCombResonance(float[] samples, WaveFormat format, KittVoiceFilterOptions options)
        {
            int channels = format.Channels;
            int delaySamples = Math.Max(1, (int)((options.CombDelayMs * format.SampleRate) / 1000f));

            var delayLines = new float[channels][];
            int[] delayIndex = new int[channels];
            for (int ch = 0; ch < channels; ch++)
            {
                delayLines[ch] = new float[delaySamples];
            }

            for (int i = 0; i < samples.Length; i += channels)
            {
                for (int ch = 0; ch < channels; ch++)
                {
                    int index = i + ch;
                    if (index >= samples.Length)
                    {
                        break;
                    }

                    var delay = delayLines[ch];
                    int currentIndex = delayIndex[ch];

                    float delayed = delay[currentIndex];
                    float dry = samples[index];

                    float outValue = dry * (1f - options.CombMix) + delayed * options.CombMix;
                    float toBuffer = dry + delayed * options.CombFeedback;

                    // Clamping the value written back keeps the recirculating feedback within [-1,
                    // 1].
                    delay[currentIndex] = SanitizeSample(toBuffer);
                    delayIndex[ch] = (currentIndex + 1) % delaySamples;
                    samples[index] = SanitizeSample(outValue);
                }
            }
        }

        /// <summary>
        /// Leaves the samples untouched when no peaks are configured. Otherwise each channel gets
        /// its own series of peaking filters, applied in array order. The frequency has a floor of
        /// 40 Hz and Q is clamped to [0.1, 12], while the gain is passed through as given.
        /// </summary>
        private static void ApplyResonantPeaks(float[] samples, WaveFormat format, KittVoiceFilterOptions options)
        {
            var peaks = options.ResonantPeaks;
            if (peaks == null || peaks.Length == 0)
            {
                return;
            }

            int channels = format.Channels;
            var filterChains = new BiQuadFilter[channels][];

            for (int ch = 0; ch < channels; ch++)
            {
                var chain = new BiQuadFilter[peaks.Length];
                for (int p = 0; p < peaks.Length; p++)
                {
                    var peak = peaks[p];
                    float frequency = MathF.Max(40f, peak.FrequencyHz);
                    float q = MathF.Max(0.1f, MathF.Min(12f, peak.Q));
                    chain[p] = BiQuadFilter.PeakingEQ(format.SampleRate, frequency, q, peak.GainDb);
                }

                filterChains[ch] = chain;
            }

            for (int i = 0; i < samples.Length; i += channels)
            {
                for (int ch = 0; ch < channels; ch++)
                {
                    int index = i + ch;
                    if (index >= samples.Length)
                    {
                        break;
                    }

                    float value = samples[index];
                    foreach (var filter in filterChains[ch])
                    {
                        value = filter.Transform(value);
                    }

                    samples[index] = SanitizeSample(value);
                }
            }

            SanitizeInPlace(samples);
        }

        /// <summary>
        /// Skipped when the shelf gain is within 0.001 dB of zero. The frequency has a floor of 200
        /// Hz and the slope is clamped to [0.1, 4] before one high-shelf filter is built per
        /// channel.
        /// </summary>
        private static void ApplyPresenceShelf(float[] samples, WaveFormat format, KittVoiceFilterOptions options)
        {
            if (Math.Abs(options.PresenceShelfGainDb) < 0.001f)
            {
                return;
            }

            float frequency = MathF.Max(200f, options.PresenceShelfFrequencyHz);
            float slope = MathF.Max(0.1f, MathF.Min(4f, options.PresenceShelfSlope));
            int channels = format.Channels;

            var shelfChains = new BiQuadFilter[channels];
            for (int ch = 0; ch < channels; ch++)
            {
                shelfChains[ch] = BiQuadFilter.HighShelf(format.SampleRate, frequency, slope, options.PresenceShelfGainDb);
            }

            for (int i = 0; i < samples.Length; i += channels)
            {
                for (int ch = 0; ch < channels; ch++)
                {
                    int index = i + ch;
                    if (index >= samples.Length)
                    {
                        break;
                    }

                    samples[index] = SanitizeSample(shelfChains[ch].Transform(samples[index]));
                }
            }

            SanitizeInPlace(samples);
        }

        /// <summary>
        /// Skipped when depth or rate is zero or negative. Depth is capped at 0.9, and the gain
        /// swings between 1 - depth and 1; with the default 0.22 it moves between 0.78 and 1.0.
        /// </summary>
        private static void ApplyTremolo(float[] samples, WaveFormat format, KittVoiceFilterOptions options)
        {
            if (options.TremoloDepth <= 0 || options.TremoloRateHz <= 0)
            {
                return;
            }

            float depth = MathF.Max(0f, MathF.Min(0.9f, options.TremoloDepth));
            double rate = options.TremoloRateHz;
            double phase = 0;
            double phaseStep = 2 * Math.PI * rate / format.SampleRate;

            int channels = format.Channels;
            for (int i = 0; i < samples.Length; i += channels)
            {
                // One modulation value is computed per frame and applied to every channel, so the
                // phase advances once per frame rather than once per sample.
                double modulation = 1 - depth + depth * (0.5 * (Math.Sin(phase) + 1));
                for (int ch = 0; ch < channels; ch++)
                {
                    int index = i + ch;
                    if (index >= samples.Length)
                    {
                        break;
                    }

                    samples[index] = SanitizeSample((float)(samples[index] * modulation));
                }

                phase += phaseStep;
                // Wrapping the phase keeps it small, so the sine argument does not grow without
                // bound on long inputs.
                if (phase > 2 * Math.PI)
                {
                    phase -= 2 * Math.PI;
                }
            }
        }

        /// <summary>
        /// A soft knee above the threshold, which is clamped to [0.2, 0.99], with softness at least
        /// 0.5. The excess over the threshold is divided by 1 + softness * excess. With threshold
        /// 0.92, softness 3.5 and input 1.0: the excess is 0.08, which becomes 0.08 / 1.28 =
        /// 0.0625, giving 0.9825.
        /// </summary>
        private static void ApplyLimiterAndGain(float[] samples, KittVoiceFilterOptions options)
        {
            float threshold = MathF.Max(0.2f, MathF.Min(0.99f, options.OutputLimiterThreshold));
            float softness = MathF.Max(0.5f, options.LimiterSoftness);

            for (int i = 0; i < samples.Length; i++)
            {
                float value = samples[i];
                float magnitude = MathF.Abs(value);
                if (magnitude > threshold)
                {
                    float excess = magnitude - threshold;
                    float attenuated = threshold + excess / (1f + softness * excess);
                    value = MathF.Sign(value) * attenuated;
                }

                samples[i] = SanitizeSample(value);
            }

            // Output gain is applied after limiting, so a positive gain can push samples back up
            // to the clamp at 1.0.
            ApplyGain(samples, options.OutputGainDb);

            float peakAfterGain = samples.Length == 0 ? 0f : samples.Max(x => MathF.Abs(x));
            // When the peak exceeds 0.999, the whole buffer is scaled so its largest magnitude
            // becomes exactly 0.999.
            if (peakAfterGain > 0.999f)
            {
                float normalize = 0.999f / peakAfterGain;
                for (int i = 0; i < samples.Length; i++)
                {
                    samples[i] = SanitizeSample(samples[i] * normalize);
                }
            }

            SanitizeInPlace(samples);
        }

        /// <summary>
        /// Converts decibels to an amplitude factor as 10^(dB/20); for example, -6 dB gives about
        /// 0.501.
        /// </summary>
        private static float DbToLinear(float db) => (float)Math.Pow(10, db / 20.0);

        /// <summary>
        /// NaN and infinity become silence; every other value is clamped to [-1, 1].
        /// </summary>
        private static float SanitizeSample(float sample)
        {
            if (float.IsNaN(sample) || float.IsInfinity(sample))
            {
                return 0f;
            }

            return MathF.Min(1f, MathF.Max(-1f, sample));
        }

        /// <summary>
        /// Clamps the whole array to [-1, 1], using vector blocks and then a scalar loop for the
        /// remaining samples.
        /// </summary>
        private static void SanitizeInPlace(float[] samples)
        {
            int vectorSize = Vector<float>.Count;
            Vector<float> vecMax = new Vector<float>(1.0f);
            Vector<float> vecMin = new Vector<float>(-1.0f);

            int i = 0;
            for (; i <= samples.Length - vectorSize; i += vectorSize)
            {
                Vector<float> vec = new Vector<float>(samples, i);
                vec = Vector.Min(vecMax, Vector.Max(vecMin, vec));
                vec.CopyTo(samples, i);
            }

            for (; i < samples.Length; i++)
            {
                samples[i] = SanitizeSample(samples[i]);
            }
        }

        /// <summary>
        /// Holds the high-pass, low-pass and peaking filters for one channel. BiQuadFilter is a
        /// class, so the filter state lives in those shared instances rather than in copies of this
        /// struct. Transform applies the three filters in that order and clamps the result.
        /// </summary>
        private readonly struct FilterChain
        {
            private readonly BiQuadFilter highPass;
            private readonly BiQuadFilter lowPass;
            private readonly BiQuadFilter midBoost;

            private FilterChain(BiQuadFilter hp, BiQuadFilter lp, BiQuadFilter mid)
            {
                highPass = hp;
                lowPass = lp;
                midBoost = mid;
            }

            public static FilterChain Create(BiQuadFilter hp, BiQuadFilter lp, BiQuadFilter mid) => new FilterChain(hp, lp, mid);

            public float Transform(float sample)
            {
                sample = highPass.Transform(sample);
                sample = lowPass.Transform(sample);
                sample = midBoost.Transform(sample);
                return SanitizeSample(sample);
            }
        }
    }
}
