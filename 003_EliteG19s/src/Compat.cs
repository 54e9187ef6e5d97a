// Members that net48 and Polyfill lack and the code calls as written.
namespace EliteG19s;

internal static class Compat
{
    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    public static TimeSpan Multiply(this TimeSpan span, double factor) => TimeSpan.FromTicks((long)Math.Round(span.Ticks * factor));

    public static string Replace(this string text, string oldValue, string newValue, StringComparison comparison)
    {
        var result = new System.Text.StringBuilder();
        int start = 0, index;
        while (oldValue.Length > 0 && (index = text.IndexOf(oldValue, start, comparison)) >= 0)
        {
            result.Append(text, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }
        return result.Append(text, start, text.Length - start).ToString();
    }
}

internal sealed class ReferenceEqualityComparer : IEqualityComparer<object>
{
    public static ReferenceEqualityComparer Instance { get; } = new();
    public new bool Equals(object x, object y) => ReferenceEquals(x, y);
    public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
}

internal static class MathF
{
    public const float PI = (float)Math.PI;
    public const float Tau = 2 * PI;
    public static float Abs(float x) => Math.Abs(x);
    public static float Acos(float x) => (float)Math.Acos(x);
    public static float Asin(float x) => (float)Math.Asin(x);
    public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
    public static float Cos(float x) => (float)Math.Cos(x);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Pow(float x, float y) => (float)Math.Pow(x, y);
    public static float Round(float x) => (float)Math.Round(x);
    public static float Sin(float x) => (float)Math.Sin(x);
    public static float Sqrt(float x) => (float)Math.Sqrt(x);
}
