/*
 * Reads a whole source into memory, removes its mean (DC offset) and rescales it so the largest
 * deviation from that mean reaches a peak level given in decibels. The result is returned as a new
 * in-memory provider with the source's format. The source is drained to its end, so it cannot be
 * read again afterwards.
 */
using NAudio.Wave;
using System;
using System.Collections.Generic;

namespace SpaceTrafficControl.AudioFilters
{
    internal class AmplifyFilter
    {
        /// <summary>
        /// Убирает DC-смещение и приводит пик к newPeakDb.
        /// </summary>
        public static ISampleProvider Filter(ISampleProvider provider, double newPeakDb)
        {
            // 1) читаем всё
            var samplesList = new List<float>(provider.WaveFormat.SampleRate * 5);
            // Reading continues until the source returns 0, so an endless source never lets this
            // method return.
            const int chunk = 4096;
            var buffer = new float[chunk];
            int read;
            while ((read = provider.Read(buffer)) > 0)
            {
                for (int i = 0; i < read; i++)
                    samplesList.Add(buffer[i]);
            }

            var samples = samplesList.ToArray();
            // An empty source yields an empty provider instead of dividing by zero when computing
            // the mean.
            if (samples.Length == 0)
                return new SamplesListSampleProvider(provider.WaveFormat, samples, false);

            // 2) считаем среднее (DC-offset)
            double sum = 0;
            float minSample = float.MaxValue;
            float maxSample = float.MinValue;
            for (int i = 0; i < samples.Length; i++)
            {
                float s = samples[i];
                sum += s;
                if (s < minSample)
                    minSample = s;
                if (s > maxSample)
                    maxSample = s;
            }
            float dcOffset = (float)(sum / samples.Length);

            // 3) ищем пиковое отклонение от DC-offset
            float peakDev = Math.Max(
                Math.Abs(minSample - dcOffset),
                Math.Abs(maxSample - dcOffset)
            );

            // защита от нуля
            if (peakDev < 1e-9f)
            {
                // всё равно фильтруем DC и всё остальное 0
                float zeroGain = 1f;
                // A constant or silent signal has no deviation to scale, so only the offset is
                // removed, which leaves all zeros.
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = (samples[i] - dcOffset) * zeroGain;
                return new SamplesListSampleProvider(
                    provider.WaveFormat,
                    samples, false
                );
            }

            // 4) рассчитываем усиление в линейной шкале
            //    dB = 20 * log10(amp) → amp = 10^(dB/20)
            float gain = (float)(DbToLinear(newPeakDb) / peakDev);

            // 5) убираем DC и умножаем на gain
            for (int i = 0; i < samples.Length; i++)
            {
                // Example: samples from 0.1 to 0.3 with mean 0.2 give peakDev 0.1. At -6 dB the
                // target is about 0.501, so gain is about 5.01 and 0.3 becomes about 0.501.
                samples[i] = (samples[i] - dcOffset) * gain;
            }

            return new SamplesListSampleProvider(provider.WaveFormat, samples, false);
        }

        private static double DbToLinear(double db)
        {
            return Math.Pow(10, db / 20.0);
        }
    }
}
