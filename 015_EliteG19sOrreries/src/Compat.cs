// Members that net48 lacks and the code calls as written.
namespace EliteG19s.Orreries;

internal static class Compat
{
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
