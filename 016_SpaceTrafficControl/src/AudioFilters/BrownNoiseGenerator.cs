/*
 * Generates endless brown noise as a bounded random walk scaled by Gain. Each Read fills the whole
 * buffer, and the walk position carries across calls.
 */
using NAudio.Wave;
using System;

namespace SpaceTrafficControl.AudioFilters
{
    public class BrownNoiseGenerator : ISampleProvider
    {
        private readonly WaveFormat waveFormat;

        public float Gain { get; set; } = 1;

        private double brown;
        private readonly Random rnd = new Random();

        public BrownNoiseGenerator(WaveFormat waveFormat)
        {
            this.waveFormat = waveFormat;
        }

        public WaveFormat WaveFormat => waveFormat;

        public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public int Read(Span<float> buffer)
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                // Шаг случайного блуждания
                double white = rnd.NextDouble() - 0.5;
                // Each step is in [-0.5, 0.5). A step that would take the walk outside ±8 is
                // undone, so the walk stays in that range and the scaled sample stays within ±0.5
                // before Gain.
                brown += white;

                // Простейшее ограничение амплитуды (чтобы не улетало)
                if (brown < -8 || brown > 8) brown -= white;

                // Нормируем и выводим
                float sample = (float)(brown * 0.0625); // чтобы примерно скорректировать громкость

                buffer[i] = Gain * sample;
            }
            return buffer.Length;
        }
    }
}
