// Stand-in for the AudioStreamer library's sample aggregator (library not served): collects samples into a
// Hann-windowed block and raises the FFT of each full block, computed with NAudio.Dsp.
using NAudio.Dsp;

namespace AudioStreamer
{
    public class FftEventArgs : EventArgs
    {
        public FftEventArgs(Complex[] result) => Result = result;
        public Complex[] Result { get; }
    }

    public class SampleAggregator
    {
        private readonly Complex[] buffer;
        private readonly int fftLength;
        private readonly int m;
        private int position;

        public event EventHandler<FftEventArgs> FftCalculated;

        public bool PerformFFT { get; set; }

        public SampleAggregator(int fftLength = 1024)
        {
            if (fftLength < 2 || (fftLength & (fftLength - 1)) != 0) throw new ArgumentException("The FFT length must be a power of two.", nameof(fftLength));
            this.fftLength = fftLength;
            m = (int)Math.Log(fftLength, 2.0);
            buffer = new Complex[fftLength];
        }

        public void Add(float value)
        {
            if (!PerformFFT || FftCalculated == null) return;
            buffer[position].X = (float)(value * FastFourierTransform.HannWindow(position, fftLength));
            buffer[position].Y = 0;
            if (++position < fftLength) return;
            position = 0;
            FastFourierTransform.FFT(true, m, buffer);
            FftCalculated(this, new FftEventArgs(buffer));
        }
    }
}
