namespace SpaceTrafficControl.AudioFilters
{
    /// <summary>
    /// Represents a resonant peak applied during the KITT voice synthesis.
    /// </summary>
    public class KittResonantPeak
    {
        public KittResonantPeak()
        {
        }

        /// <summary>
        /// No range is checked here; frequency and Q are clamped only when the filters are built.
        /// </summary>
        public KittResonantPeak(float frequencyHz, float gainDb, float q)
        {
            FrequencyHz = frequencyHz;
            GainDb = gainDb;
            Q = q;
        }

        public float FrequencyHz { get; set; }

        public float GainDb { get; set; }

        public float Q { get; set; }
    }
}
