// Members that net48 lacks and the code calls as written.
namespace EliteMotionTelemetry;

internal static class MathF
{
    public const float PI = (float)Math.PI;

    public static float Abs(float x) => Math.Abs(x);

    public static float Exp(float x) => (float)Math.Exp(x);
}
