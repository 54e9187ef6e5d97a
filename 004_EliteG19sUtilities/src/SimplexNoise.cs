/*
 * Produces repeatable one-dimensional noise from a shuffled table of the byte values 0 to 255.
 * Setting Seed rebuilds that shared static table, so every later sample depends on it. Calc1D
 * samples evenly spaced points. Each sample adds the weighted gradients of the two whole-number
 * points on either side of x.
 */
namespace EliteG19s.Utilities
{
    /// <summary>Seeded one-dimensional simplex (gradient) noise.</summary>
    public static class SimplexNoise
    {
        private static int seed;
        private static byte[] perm = CreatePermutation(0);

        /// <summary>Seed of the noise; the same seed gives the same values.</summary>
        public static int Seed
        {
            get => seed;
            // The table is rebuilt on every set, so values already returned are not changed.
            set { seed = value; perm = CreatePermutation(value); }
        }

        /// <summary>Noise values in -1..1 at the points 0, scale, 2*scale, ... (<paramref name="width"/> values).</summary>
        public static float[] Calc1D(int width, float scale)
        {
            // A negative or zero width gives an empty array. For example, width 4 and scale 0.5
            // sample the points 0, 0.5, 1 and 1.5.
            var values = new float[Math.Max(0, width)];
            for (int i = 0; i < values.Length; i++)
                values[i] = Generate(i * scale);
            return values;
        }

        private static float Generate(float x)
        {
            int i0 = (int)Math.Floor(x);
            float x0 = x - i0, x1 = x0 - 1;
            // Whole-number points always give 0: x0 is 0 and x1 is -1, so both weights vanish. The
            // sum is scaled by 0.395 and clamped to -1..1.
            return Math.Max(-1f, Math.Min(1f, 0.395f * (Contribution(i0, x0) + Contribution(i0 + 1, x1))));
        }

        private static float Contribution(int i, float x)
        {
            float t = 1 - x * x;
            t *= t;
            // The weight (1 - x²)⁴ falls to 0 at distance 1. The `& 0xff` wraps any i, including
            // negative values, into the table.
            return t * t * Gradient(perm[i & 0xff], x);
        }

        private static float Gradient(int hash, float x)
        {
            int h = hash & 15;
            // The slope runs from 1 to 8, and bit 8 flips its sign. For example, hash 13 gives
            // -6x.
            float grad = 1 + (h & 7);
            return ((h & 8) != 0 ? -grad : grad) * x;
        }

        private static byte[] CreatePermutation(int seed)
        {
            var random = new Random(seed);
            var p = Enumerable.Range(0, 256).Select(v => (byte)v).ToArray();
            // A Fisher-Yates shuffle, driven by Random seeded with the given value.
            for (int i = p.Length - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                (p[i], p[j]) = (p[j], p[i]);
            }
            return p;
        }
    }
}
