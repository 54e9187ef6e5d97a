/*
 * Scales each sample by one minus a fifth of a noise value that drifts as samples are processed.
 */
using EliteG19s.Utilities;

namespace SpaceTrafficControl.AudioFilters
{
    public class InterferenceFilter
    {
        private readonly OpenSimplexNoise noiseGenerator; // Быстрее чем Perlin
        private double x;

        public InterferenceFilter(long seed)
        {
            noiseGenerator = new OpenSimplexNoise(seed);
        }

        public float Process(float inSample)
        {
            // Zero samples return at once without advancing x, so the noise only moves on while
            // there is signal.
            if (inSample == 0)
                return 0;

            x += 0.1;
            double interference = noiseGenerator.Evaluate(x, 1) / 5;
            float gain = 1f - (float)interference; // Регулируем слышимость сигнала
            return inSample * (gain);
        }
    }
}
