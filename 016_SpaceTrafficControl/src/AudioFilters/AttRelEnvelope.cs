/*
 * Follows a signal level with separate rise and fall speeds. A value above the current state is
 * tracked with the attack detector and anything else with the release detector. The caller owns
 * the state passed by reference between calls.
 */
namespace SpaceTrafficControl.AudioFilters
{
    public class AttRelEnvelope
    {
        protected const float DC_OFFSET = 1.0E-25f;

        private readonly EnvelopeDetector attack;
        private readonly EnvelopeDetector release;

        public AttRelEnvelope(float attackMilliseconds, float releaseMilliseconds, float sampleRate)
        {
            attack = new EnvelopeDetector(attackMilliseconds, sampleRate);
            release = new EnvelopeDetector(releaseMilliseconds, sampleRate);
        }

        public float Attack
        {
            get { return attack.TimeConstant; }
            set { attack.TimeConstant = value; }
        }

        public float Release
        {
            get { return release.TimeConstant; }
            set { release.TimeConstant = value; }
        }

        public float SampleRate
        {
            get { return attack.SampleRate; }
            // Both detectors must share one rate, so setting it recomputes both coefficients.
            set { attack.SampleRate = release.SampleRate = value; }
        }

        public void Run(float inValue, ref float state)
        {
            if (inValue > state)
                attack.Run(inValue, ref state);
            else
                release.Run(inValue, ref state);
        }
    }
}
