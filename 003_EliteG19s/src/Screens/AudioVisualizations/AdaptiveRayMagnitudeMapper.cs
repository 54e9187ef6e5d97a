/*
 * Turns one FFT frame into a ring of per-ray magnitudes, writing three caller-owned arrays in
 * place. The spectrum is first reduced to 32 frequency buckets normalised in decibels. These are
 * resampled around the ring into rawMagnitudes, a seven-tap wrapped blur turns that into
 * localMagnitudes, and adaptiveMagnitudes combines both with a floor and a spreading halo. The
 * halo's reach and strength depend on how sparse the frame is. The stages must run in this order
 * because each one reads the array the previous stage filled.
 */
using EliteG19s.Utilities;
using SharpDX;
using System;

namespace EliteG19s.Screens.AudioVisualizations
{
    internal static class AdaptiveRayMagnitudeMapper
    {
        /// <summary>
        /// Each Dense/Sparse pair is blended by the frame's sparsity (0 = dense, 1 = sparse), so
        /// sparse frames get a slower-decaying, stronger halo and a higher global floor.
        /// </summary>
        private const float DensePropagationDecay = 0.016f;
        private const float SparsePropagationDecay = 0.006f;
        private const float DenseFloorStrength = 0.10f;
        private const float SparseFloorStrength = 0.28f;
        private const float DenseGlobalFloor = 0.008f;
        private const float SparseGlobalFloor = 0.020f;

        /// <summary>
        /// bucketMaxIndexes must hold at least 32 ascending FFT bin indexes, each ending a bucket,
        /// and count is taken from adaptiveMagnitudes.Length; the other two output arrays must be
        /// at least that long.
        /// </summary>
        public static void Populate(
            float[] fftCache,
            int halfFftLength,
            float minDb,
            float maxDb,
            float overallAmplitude,
            int[] bucketMaxIndexes,
            float[] rawMagnitudes,
            float[] localMagnitudes,
            float[] adaptiveMagnitudes)
        {
            if (fftCache == null ||
                bucketMaxIndexes == null ||
                rawMagnitudes == null ||
                localMagnitudes == null ||
                adaptiveMagnitudes == null)
            {
                return;
            }

            int count = adaptiveMagnitudes.Length;
            // When any size precondition fails, the outputs keep whatever they held before, unlike
            // the silent-input case below, which zeroes them.
            if (count == 0 || bucketMaxIndexes.Length < 32 || rawMagnitudes.Length < count || localMagnitudes.Length < count)
            {
                return;
            }

            int available = Math.Min(halfFftLength, fftCache.Length);
            // Silence or an empty spectrum zeroes all three outputs so the rays collapse instead
            // of freezing on the last frame.
            if (available <= 0 || overallAmplitude <= 0.001f)
            {
                Array.Clear(rawMagnitudes, 0, count);
                Array.Clear(localMagnitudes, 0, count);
                Array.Clear(adaptiveMagnitudes, 0, count);
                return;
            }

            // The 0.001 floor keeps the normalising divide finite when maxDb is not above minDb.
            float dbRange = Math.Max(0.001f, maxDb - minDb);
            Span<float> bucketMagnitudes = stackalloc float[32];
            float totalMagnitude = 0f;
            float maxMagnitude = 0f;
            int previousMaxIndex = -1;

            for (int i = 0; i < 32; i++)
            {
                // Each bucket covers the bins after the previous bucket's end up to its own
                // clamped end; if the indexes are not increasing, the bucket falls back to just
                // its end bin.
                int maxIndex = MathUtil.Clamp(bucketMaxIndexes[i], 0, available - 1);
                int minIndex = previousMaxIndex + 1;
                if (minIndex > maxIndex)
                {
                    minIndex = maxIndex;
                }

                float magnitude = 0f;
                int samples = 0;
                for (int j = minIndex; j <= maxIndex; j++)
                {
                    magnitude += fftCache[j];
                    samples++;
                }

                float averageBucketMagnitude = samples > 0 ? magnitude / samples : 0f;
                float normalized = 0f;
                if (averageBucketMagnitude > 0f)
                {
                    // Amplitude to decibels, then mapped linearly onto 0..1; e.g. minDb -90, maxDb
                    // -10 and an average of 0.01 give -40 dB and (50/80) = 0.625.
                    float db = (float)(20 * Math.Log10(averageBucketMagnitude));
                    normalized = MathUtil.Clamp((db - minDb) / dbRange, 0f, 1f);
                }

                bucketMagnitudes[i] = normalized;
                previousMaxIndex = maxIndex;
            }

            for (int i = 0; i < count; i++)
            {
                // Spreads the 32 buckets evenly over count rays; with count 64, ray 3 sits at 1.5
                // and takes the midpoint of buckets 1 and 2.
                float sourcePosition = (i * 32f) / count;
                int index0 = (int)sourcePosition;
                float amount = sourcePosition - index0;
                // Wrapping to bucket 0 lets the last rays blend back into the first bucket, so the
                // ring has no seam.
                int index1 = (index0 + 1) % 32;
                float value = MathUtil.Lerp(bucketMagnitudes[index0], bucketMagnitudes[index1], amount);
                rawMagnitudes[i] = value;
                maxMagnitude = Math.Max(maxMagnitude, value);
                totalMagnitude += value;
            }

            // rawMagnitudes is left as computed here; only the derived arrays are cleared when the
            // frame has no visible energy.
            if (maxMagnitude <= 0.0001f)
            {
                Array.Clear(localMagnitudes, 0, count);
                Array.Clear(adaptiveMagnitudes, 0, count);
                return;
            }

            // A ray counts as present if it reaches 18% of the loudest ray, but never less than
            // 0.06, so faint noise in a quiet frame is not counted.
            float presenceThreshold = Math.Max(0.06f, maxMagnitude * 0.18f);
            int presentCount = 0;
            for (int i = 0; i < count; i++)
            {
                // Symmetric kernel 0.05, 0.10, 0.17, 0.36, 0.17, 0.10, 0.05 summing to 1, so a
                // flat input stays flat; the 0.10 taps reuse DenseFloorStrength's value.
                float value =
                    (GetWrapped(rawMagnitudes, i - 3) * 0.05f) +
                    (GetWrapped(rawMagnitudes, i - 2) * DenseFloorStrength) +
                    (GetWrapped(rawMagnitudes, i - 1) * 0.17f) +
                    (rawMagnitudes[i] * 0.36f) +
                    (GetWrapped(rawMagnitudes, i + 1) * 0.17f) +
                    (GetWrapped(rawMagnitudes, i + 2) * DenseFloorStrength) +
                    (GetWrapped(rawMagnitudes, i + 3) * 0.05f);
                localMagnitudes[i] = value;
                if (rawMagnitudes[i] >= presenceThreshold)
                {
                    presentCount++;
                }
            }

            float averageMagnitude = totalMagnitude / count;
            float presenceRatio = (float)presentCount / count;
            // Sparsity is the larger of the share of absent rays and the crest loss; e.g. max 0.8,
            // average 0.2 and 25% present both give 0.75.
            float crestLoss = 1f - MathUtil.Clamp(averageMagnitude / maxMagnitude, 0f, 1f);
            float sparsity = MathUtil.Clamp(Math.Max(1f - presenceRatio, crestLoss), 0f, 1f);
            // With sparsity 0.75 this yields a decay of 0.0085 per ray, a floor strength of 0.235
            // and a global floor of 0.017, the last two multiplied by overallAmplitude.
            float propagationDecay = MathUtil.Lerp(DensePropagationDecay, SparsePropagationDecay, sparsity);
            float floorStrength = overallAmplitude * MathUtil.Lerp(DenseFloorStrength, SparseFloorStrength, sparsity);
            float globalFloor = overallAmplitude * MathUtil.Lerp(DenseGlobalFloor, SparseGlobalFloor, sparsity);

            for (int i = 0; i < count; i++)
            {
                // Base level: the higher of the raw ray and a slightly damped blur, never below
                // the global floor.
                adaptiveMagnitudes[i] = Math.Max(globalFloor, Math.Max(rawMagnitudes[i], localMagnitudes[i] * 0.92f));
            }

            for (int i = 0; i < count; i++)
            {
                float local = localMagnitudes[i];
                if (local <= 0f)
                {
                    continue;
                }

                // The halo reaches at most half the ring in each direction, and never further than
                // the distance at which the linear decay would reach zero.
                int maxSpread = Math.Min(count / 2, (int)Math.Ceiling(local / propagationDecay));
                for (int spread = 0; spread <= maxSpread; spread++)
                {
                    // Halo strength falls linearly with distance; e.g. local 0.5, decay 0.0085,
                    // floor strength 0.235 gives 0.1175 at the ray itself and stops once it drops
                    // to the global floor 0.017, around 51 rays out.
                    float sample = (local - (spread * propagationDecay)) * floorStrength;
                    if (sample <= globalFloor)
                    {
                        break;
                    }

                    // Neighbours are only raised, never lowered, so overlapping halos keep the
                    // strongest contribution.
                    int before = i - spread;
                    if (before < 0)
                    {
                        before += count;
                    }
                    if (sample > adaptiveMagnitudes[before])
                    {
                        adaptiveMagnitudes[before] = sample;
                    }

                    // Spread 0 is the ray itself, already handled through before, so it is not
                    // written twice.
                    if (spread != 0)
                    {
                        int after = i + spread;
                        if (after >= count)
                        {
                            after -= count;
                        }
                        if (sample > adaptiveMagnitudes[after])
                        {
                            adaptiveMagnitudes[after] = sample;
                        }
                    }
                }
            }

            // The floor and halo terms scale with overallAmplitude, so this clamp keeps every
            // output within 0..1.
            for (int i = 0; i < count; i++)
            {
                adaptiveMagnitudes[i] = MathUtil.Clamp(adaptiveMagnitudes[i], 0f, 1f);
            }
        }

        /// <summary>
        /// Wraps any integer index, including negative ones, onto the array's own length; e.g. -2
        /// on a 64-entry array reads entry 62.
        /// </summary>
        private static float GetWrapped(float[] values, int index)
        {
            int count = values.Length;
            index %= count;
            if (index < 0)
            {
                index += count;
            }

            return values[index];
        }
    }
}
