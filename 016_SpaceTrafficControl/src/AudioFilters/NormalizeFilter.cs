/*
 * Peak-normalizes samples to a target level in dB and can remove DC offset; Analyse computes both
 * factors, which Process then applies per sample.
 */
namespace SpaceTrafficControl.AudioFilters
{
    internal class NormalizeFilter
    {
        private float multi;
        private float offset;
        private readonly float ratio;

        private readonly bool isRemoveDC = true;
        private readonly bool isApplyGain = true;

        public NormalizeFilter(bool isRemoveDC, float level)
        {
            this.isRemoveDC = isRemoveDC;

            if (isApplyGain) ratio = (float)Math.Pow(10.0, level / 20.0);
            else ratio = 1.0f;
        }

        /// <summary>
        /// Must run before Process, whose multiplier stays zero until then; for example, a -6 dB
        /// level with a 0.5 peak gives a multiplier of about 1.0.
        /// </summary>
        public bool Analyse(float[] samples)
        {
            float min = samples.Min();
            float max = samples.Max();

            float abs = Math.Max(Math.Abs(min), Math.Abs(max));

            multi = abs > 0 && isApplyGain ? ratio / abs : 1;
            offset = isRemoveDC ? -samples.Average() : 0;

            return true;
        }

        public float Process(float sample) => (sample + offset) * multi;
    }
}
