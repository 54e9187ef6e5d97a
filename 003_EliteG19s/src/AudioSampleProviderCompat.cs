// NAudio 3's span Read over NAudio 2's array Read, for the bass shaker's sample providers.
using NAudio.Wave;

namespace EliteG19s;

internal static class AudioSampleProviderCompat
{
    public static int Read(this ISampleProvider provider, Span<float> buffer)
    {
        float[] array = new float[buffer.Length];
        int read = provider.Read(array, 0, array.Length);
        array.AsSpan(0, Math.Max(0, read)).CopyTo(buffer);
        return read;
    }
}
