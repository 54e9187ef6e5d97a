using NAudio.Wave;
using System;

namespace SpaceTrafficControl.AudioFilters
{
    /// <summary>
    /// The whole input is converted up front. The position never rewinds, so once the end is
    /// reached Read returns 0.
    /// </summary>
    public class ByteArraySampleProvider : ISampleProvider
    {
        private readonly WaveFormat waveFormat;
        private readonly float[] samples;
        private int position = 0;

        /// <summary>
        /// Создает ISampleProvider из байтового массива.
        /// <paramref name="waveFormat"/> – формат аудиоданных (например, 16-бит PCM).
        /// <paramref name="input"/> – массив байтов с аудиоданными.
        /// </summary>
        public ByteArraySampleProvider(WaveFormat waveFormat, byte[] input)
        {
            this.waveFormat = waveFormat;
            // Преобразуем байты в float для удобного чтения
            samples = ConvertToFloatSamples(waveFormat, input);
        }

        public WaveFormat WaveFormat => this.waveFormat;

        public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public int Read(Span<float> buffer)
        {
            int remaining = samples.Length - position;
            int toCopy = Math.Min(buffer.Length, remaining);
            if (toCopy <= 0)
                return 0;

            samples.AsSpan(position, toCopy).CopyTo(buffer);
            position += toCopy;
            return toCopy;
        }

        /// <summary>
        /// Only 16-bit PCM and 32-bit IEEE float are handled. Anything else throws
        /// NotSupportedException from the constructor.
        /// </summary>
        private static float[] ConvertToFloatSamples(WaveFormat format, byte[] input)
        {
            // Реализуем ТОЛЬКО для 16-бит PCM (или 32-бит float, смотря что лежит в input):
            if (format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16)
            {
                // Преобразование из short (16 бит, 2 байта) в [-1..1] (float)
                int bytesPerSample = 2;
                // A trailing odd byte is dropped, and interleaved channels stay interleaved.
                int sampleCount = input.Length / bytesPerSample;
                var floatBuffer = new float[sampleCount];

                for (int i = 0; i < sampleCount; i++)
                {
                    // BitConverter uses machine byte order, while PCM WAV data is little-endian.
                    short sample = BitConverter.ToInt16(input, i * bytesPerSample);
                    // Dividing by 32768 maps -32768 to -1.0 and 32767 to about 0.99997.
                    floatBuffer[i] = sample / 32768f;
                }
                return floatBuffer;
            }
            else if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
            {
                // Если у входного массива уже float-данные в IEEE формате
                int bytesPerSample = 4;
                // Any 1 to 3 trailing bytes are ignored.
                int sampleCount = input.Length / bytesPerSample;
                var floatBuffer = new float[sampleCount];
                for (int i = 0; i < sampleCount; i++)
                {
                    floatBuffer[i] = BitConverter.ToSingle(input, i * bytesPerSample);
                }
                return floatBuffer;
            }
            else
            {
                // Упрощенно: поддерживаем только эти два варианта
                throw new NotSupportedException($"Unsupported format: {format.Encoding}, {format.BitsPerSample} bits");
            }
        }
    }
}
