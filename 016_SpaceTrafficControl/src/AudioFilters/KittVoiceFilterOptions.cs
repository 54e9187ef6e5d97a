namespace SpaceTrafficControl.AudioFilters
{
    /// <summary>
    /// Configuration options controlling the KITT voice effect design.
    /// </summary>
    public class KittVoiceFilterOptions
    {
        public bool EnableLayer1 { get; set; } = false;
        public bool EnableLayer2 { get; set; } = false;
        public bool EnableUpperLayer { get; set; } = false;

        /// <summary>
        /// This is passed to PitchFilter as the wet level of the shifted copy.
        /// </summary>
        public float PitchWetMixDb { get; set; } = 0f;

        public float OutputGainDb { get; set; } = 0f;

        /// <summary>Gain applied to the filtered normal voice layer.</summary>
        public float BaseGainDb { get; set; } = -1.5f;

        /// <summary>Gain applied to the pitch-shifted layer one.</summary>
        public float Layer1GainDb { get; set; } = -4.5f;

        /// <summary>Gain applied to the pitch-shifted layer two.</summary>
        public float Layer2GainDb { get; set; } = -5.0f;

        /// <summary>Semitone offset for pitch-shifted layer one (negative lowers pitch).</summary>
        public float Layer1SemitoneShift { get; set; } = -7.0f;

        /// <summary>Semitone offset for pitch-shifted layer two (negative lowers pitch).</summary>
        public float Layer2SemitoneShift { get; set; } = -9.0f;

        /// <summary>Midrange boost for layer one.</summary>
        public float Layer1MidBoostDb { get; set; } = 3.5f;

        /// <summary>Midrange boost for layer two.</summary>
        public float Layer2MidBoostDb { get; set; } = 5.5f;

        public float HighPassCutoffHz { get; set; } = 180f;

        public float LowPassCutoffHz { get; set; } = 4_100f;

        public float MidFrequencyHz { get; set; } = 1_720f;

        public float MidBoostDb { get; set; } = 8f;

        public float MidQ { get; set; } = 1.25f;

        /// <summary>
        /// The shared default array is created per options instance, so changing one instance's
        /// peaks does not affect another's.
        /// </summary>
        public KittResonantPeak[] ResonantPeaks { get; set; } = new[]
        {
            new KittResonantPeak(520f, 5.4f, 3.2f),
            new KittResonantPeak(1280f, 7.2f, 1.8f),
            new KittResonantPeak(2120f, 5.1f, 2.1f)
        };

        public float PresenceShelfFrequencyHz { get; set; } = 3_000f;

        public float PresenceShelfGainDb { get; set; } = 3.6f;

        public float PresenceShelfSlope { get; set; } = 1.1f;

        /// <summary>
        /// These are passed through unchanged as PitchFilter's WindowSize and OverlapSize.
        /// </summary>
        public float PitchWindowSize { get; set; } = 80.0f;

        public float PitchOverlapSize { get; set; } = 35.0f;

        public float PitchDryMixDb { get; set; } = -120f; // silence the dry component, wet-only pitch-shift

        /// <summary>
        /// The value is converted to whole samples at the stream's rate, with a minimum of one.
        /// </summary>
        public float CombDelayMs { get; set; } = 7.2f;

        /// <summary>
        /// The value is added to the delay line on every pass; the stored sample is clamped, so
        /// values near 1 give a long ringing echo without blowing up.
        /// </summary>
        public float CombFeedback { get; set; } = 0.38f;

        public float CombMix { get; set; } = 0.36f;

        public float TremoloRateHz { get; set; } = 5.6f;

        /// <summary>
        /// A value of zero or less disables the tremolo, and values above 0.9 are capped at 0.9.
        /// </summary>
        public float TremoloDepth { get; set; } = 0.22f;

        /// <summary>
        /// The value is clamped to 0.2–0.99 before use.
        /// </summary>
        public float OutputLimiterThreshold { get; set; } = 0.92f;

        /// <summary>
        /// Values below 0.5 are raised to 0.5; higher values squash the excess harder.
        /// </summary>
        public float LimiterSoftness { get; set; } = 3.5f;

        /// <summary>Semitone offset for the above-center layer (positive raises pitch).</summary>
        public float UpperLayerSemitoneShift { get; set; } = 4.5f;

        /// <summary>Gain applied to the above-center pitch-shifted layer.</summary>
        public float UpperLayerGainDb { get; set; } = -9.0f;

        /// <summary>Midrange boost for the above-center layer.</summary>
        public float UpperLayerMidBoostDb { get; set; } = 6.5f;
    }
}
