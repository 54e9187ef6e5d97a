/*
 * One-pole smoother that moves a caller-held state toward each input by a factor derived from a
 * millisecond time constant and the sample rate. Changing either value recomputes the factor.
 */
using System;

namespace SpaceTrafficControl.AudioFilters
{
    public class EnvelopeDetector
    {
        private float sampleRate;
        private float ms;
        private float coeff;

        public EnvelopeDetector() : this(1, 44100) { }

        public EnvelopeDetector(float ms, float sampleRate)
        {
            this.sampleRate = sampleRate;
            this.ms = ms;

            SetCoef();
        }

        public float TimeConstant
        {
            get { return ms; }
            set
            {
                ms = value;
                SetCoef();
            }
        }

        public float SampleRate
        {
            get { return sampleRate; }
            set
            {
                sampleRate = value;
                SetCoef();
            }
        }

        public void Run(float inValue, ref float state)
        {
            state = inValue + coeff * (state - inValue);
        }

        private void SetCoef()
        {
            // Example: 10 ms at 44100 Hz is 441 samples, so coeff is exp(-1/441), about 0.9977. 0
            // ms gives coeff 0, and the state jumps straight to the input.
            coeff = (float)Math.Exp(-1 / (0.001 * ms * sampleRate));
        }
    }
}
