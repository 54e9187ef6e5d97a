/*
 * Supplies endless silence in a given format. Each Read zeroes the whole requested buffer and
 * reports all of it as read, so it never signals an end.
 */
using NAudio.Wave;
using System;

namespace SpaceTrafficControl.AudioFilters
{
    public class FastSilenceProvider : IWaveProvider
    {
        public FastSilenceProvider(WaveFormat wf)
        {
            this.WaveFormat = wf;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return Read(buffer.AsSpan(offset, count));
        }

        public int Read(Span<byte> buffer)
        {
            buffer.Clear();
            return buffer.Length;
        }

        public WaveFormat WaveFormat { get; private set; }
    }
}
