/*
 * Generates an endless signal close to Gain that dips with the magnitude of noise sampled along a
 * line at steps of 0.01 per sample. Each Read fills the whole buffer.
 */
using NAudio.Wave;
using EliteG19s.Utilities;
using System;

namespace SpaceTrafficControl.AudioFilters
{
    public class InterferenceGenerator : ISampleProvider
    {
        private readonly WaveFormat waveFormat;

        public float Gain { get; set; } = 1;

        private readonly OpenSimplexNoise noise = new OpenSimplexNoise();

        private long position;

        public InterferenceGenerator(WaveFormat waveFormat)
        {
            this.waveFormat = waveFormat;
        }

        public WaveFormat WaveFormat => waveFormat;

        public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public int Read(Span<float> buffer)
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                // Шум дает что-то в диапазоне [-1..1].
                double x = position++ / 100.0;

                // Для звучания интерферренции отнимаем от 1, например:
                double interValue = 1 - Math.Abs(noise.Evaluate(x, 1) / 20);

                // The position counter belongs to the instance, so consecutive reads continue the
                // noise curve instead of restarting it. At 44100 Hz, x advances by 441 per second.
                buffer[i] = Gain * (float)interValue;
            }
            return buffer.Length;
        }
    }
}
