// Members that net48 lacks and the code calls as written.
namespace MeThreeD;

internal static class Compat
{
    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
