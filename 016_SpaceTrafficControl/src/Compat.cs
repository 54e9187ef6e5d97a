// Members that net48 (and NAudio 2) lack and the code calls as written.
using NAudio.Wave;

namespace SpaceTrafficControl;

internal static class Compat
{
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>NAudio 3's span Read over NAudio 2's array Read.</summary>
    public static int Read(this ISampleProvider provider, Span<float> buffer)
    {
        float[] array = new float[buffer.Length];
        int read = provider.Read(array, 0, array.Length);
        array.AsSpan(0, read).CopyTo(buffer);
        return read;
    }
}

internal static class MathF
{
    public static float Abs(float x) => Math.Abs(x);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Pow(float x, float y) => (float)Math.Pow(x, y);
    public static float Round(float x) => (float)Math.Round(x);
    public static int Sign(float x) => Math.Sign(x);
}
