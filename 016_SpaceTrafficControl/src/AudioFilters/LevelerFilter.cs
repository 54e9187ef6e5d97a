/*
 * Reshapes sample amplitude through a fixed piecewise-linear curve with six amplitude ranges, each
 * having its own slope and offset. It works one sample at a time and keeps no state between calls.
 * The constructor inserts the silence threshold as the second range limit and derives the offsets
 * once. Process then runs the curve the configured number of times.
 */
namespace SpaceTrafficControl.AudioFilters
{
    public class LevelerFilter
    {
        private readonly int mNumPasses;  // number of leveler passes to apply
        private readonly float mDbSilenceThreshold;
        /// <summary>
        /// Size of the three per-range arrays; LevelOneFrame tests the ranges in index order, and
        /// the first limit at or above the magnitude wins.
        /// </summary>
        private const int LEVELER_FACTORS = 6;
        // Amplitude limits of the leveler ranges
        private readonly float[] gLimit = new float[LEVELER_FACTORS]
        {
            0.0001f,
            0.0f,      	// Placeholder for the silence threshold
            0.1f,
            0.3f,
            0.5f,
            1.0f
        };

        // Adjusted limits of the leveler ranges
        private readonly float[] gAdjLimit = new float[LEVELER_FACTORS];
        
        // Offsets added per leveler range
        private readonly float[] gAddOnValue = new float[LEVELER_FACTORS];
        
        // Gain factors per leveler range
        private static readonly float[] gAdjFactor = new float[LEVELER_FACTORS]
        {
            0.8f,
            1.0f,    // Silence threshold range
            1.2f,
            1.2f,
            1.0f,
            0.8f
        };

        /// <summary>
        /// Defaults to two passes and a -70 dB threshold, which Db2Signal maps to 0.000316.
        /// </summary>
        public LevelerFilter() : this(2, -70) { }

        public LevelerFilter(int numPasses, int dB)
        {
            mNumPasses = numPasses;
            mDbSilenceThreshold = Db2Signal(dB);
            CalcLevellerFactors();
        }

        /// <summary>
        /// Looks up dB values in 5 dB steps from -20 to -80; any other value yields 0, which puts
        /// the threshold at zero.
        /// </summary>
        private float Db2Signal(int dB)
        {
            return dB switch
            {
                -20 => 0.1f,
                -25 => 0.0562f,
                -30 => 0.0316f,
                -35 => 0.0178f,
                -40 => 0.0100f,
                -45 => 0.00562f,
                -50 => 0.00316f,
                -55 => 0.00178f,
                -60 => 0.0010f,
                -65 => 0.000562f,
                -70 => 0.000316f,
                -75 => 0.000178f,
                -80 => 0.0001f,
                _ => 0.0f
            };
        }

        // CalcLevellerFactors
        private void CalcLevellerFactors()
        {
            // Each offset is chosen so a range starts where the previous one ended, which keeps
            // the curve continuous. With the default threshold the adjusted limits come out near
            // 0.00008, 0.000296, 0.12, 0.36, 0.56 and 0.96. The offsets of the top two ranges are
            // about 0.06 and 0.16.
            int i;

            /*----------------------------------------------------------
             * Calculates the adjusted limit and the add-on value
             * for each of the six leveler factors.
             *----------------------------------------------------------*/

            gLimit[1] = mDbSilenceThreshold;
            gAddOnValue[0] = 0;

            const int firstGFactor = 0;
            float localAdjFactor = gAdjFactor[firstGFactor];

            float firstLimit = gLimit[firstGFactor] * localAdjFactor;
            gAdjLimit[firstGFactor] = firstLimit;

            for (i = 1; i < LEVELER_FACTORS; i++)
            {
                int prevGFactor = i - 1;
                localAdjFactor = gAdjFactor[i];
                float prevLimit = gLimit[prevGFactor];
                float currentLimit = gLimit[i];
                float addOnValue = gAdjLimit[prevGFactor] - (localAdjFactor * prevLimit);
                gAddOnValue[i] = addOnValue;
                gAdjLimit[i] = localAdjFactor * currentLimit + addOnValue;
            } /* for i */
        } /* CalcLevellerFactors */

        /// <summary>
        /// Each pass feeds the previous output back through the curve; with two passes, 0.4 becomes
        /// about 0.46 and then about 0.52.
        /// </summary>
        public float Process(float inSample)
        {
            float frameOut = inSample;

            for (int i = 0; i < mNumPasses; i++)
            {
                frameOut = LevelOneFrame(frameOut);
            }

            return frameOut;
        }

        private float LevelOneFrame(float frameInBuffer)
        {
            float localFrame = frameInBuffer;

            // check for negative sample
            float signMultiplier = localFrame < 0 ? -1 : 1;

            float absVal = localFrame * signMultiplier;

            int i;
            // The matching range's factor is applied and its offset added with the sample's sign;
            // for example, 0.4 falls in the 0.5 range and becomes 0.4 + 0.06.
            for (i = 0; i < LEVELER_FACTORS; i++)
            {
                if (absVal <= gLimit[i])
                {
                    localFrame *= gAdjFactor[i];
                    localFrame += gAddOnValue[i] * signMultiplier;
                    return localFrame;
                }
            }

            // Samples beyond full scale are held just below it, keeping their sign
            return 0.99f * signMultiplier;
        } /* LevelOneFrame */
    }
}
