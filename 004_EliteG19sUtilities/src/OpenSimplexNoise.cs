/*
 * The seed shuffles 0..255 into a permutation table, so equal seeds give equal noise. Evaluate
 * skews the point onto a triangular grid and finds the three corners of the triangle that holds
 * it. Each corner contributes a radial falloff times the dot product with one of eight gradient
 * directions picked by hashing the corner.
 */
namespace EliteG19s.Utilities
{
    /// <summary>Seeded two-dimensional simplex noise with values in about -1..1.</summary>
    public class OpenSimplexNoise
    {
        private static readonly double F2 = (Math.Sqrt(3) - 1) / 2, G2 = (3 - Math.Sqrt(3)) / 6;
        private static readonly (double X, double Y)[] Gradients =
            Enumerable.Range(0, 8).Select(k => (Math.Cos(k * Math.PI / 4), Math.Sin(k * Math.PI / 4))).ToArray();
        private readonly short[] perm = new short[512];

        public OpenSimplexNoise() : this(0)
        {
        }

        public OpenSimplexNoise(long seed)
        {
            // The 64-bit seed is folded into 32 bits by XOR-ing its high half into its low half.
            var random = new Random(unchecked((int)(seed ^ (seed >> 32))));
            var p = Enumerable.Range(0, 256).Select(v => (short)v).ToArray();
            for (int i = p.Length - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                (p[i], p[j]) = (p[j], p[i]);
            }
            // The table is doubled, so lookups such as ii + 1 + perm[jj + 1], which reach up to
            // 511, need no wrap.
            for (int i = 0; i < perm.Length; i++)
                perm[i] = p[i & 255];
        }

        public double Evaluate(double x, double y)
        {
            double s = (x + y) * F2;
            int i = (int)Math.Floor(x + s), j = (int)Math.Floor(y + s);
            double t = (i + j) * G2;
            double x0 = x - (i - t), y0 = y - (j - t);
            // x0 > y0 puts the point in the lower triangle, whose middle corner is one step along
            // x; otherwise the middle corner is one step along y.
            int i1 = x0 > y0 ? 1 : 0, j1 = 1 - i1;
            double x1 = x0 - i1 + G2, y1 = y0 - j1 + G2;
            double x2 = x0 - 1 + 2 * G2, y2 = y0 - 1 + 2 * G2;
            int ii = i & 255, jj = j & 255;
            double n = Corner(perm[ii + perm[jj]], x0, y0)
                     + Corner(perm[ii + i1 + perm[jj + j1]], x1, y1)
                     + Corner(perm[ii + 1 + perm[jj + 1]], x2, y2);
            // The factor 70 scales the summed corner contributions to roughly −1..1, and the clamp
            // bounds any remainder.
            return Math.Max(-1, Math.Min(1, 70 * n));
        }

        private static double Corner(int hash, double x, double y)
        {
            double t = 0.5 - x * x - y * y;
            // A corner farther than the square root of 0.5 from the point contributes nothing.
            if (t < 0) return 0;
            var g = Gradients[hash & 7];
            t *= t;
            return t * t * (g.X * x + g.Y * y);
        }
    }
}
