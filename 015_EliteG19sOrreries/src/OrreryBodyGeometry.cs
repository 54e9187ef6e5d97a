/*
 * Resolves a body's radius in kilometres, preferring the given radius and otherwise converting
 * solar radii (695,700 km each), and returns null when neither is a positive finite value.
 */
using EDDBInfo.Models.Spansh;

namespace EliteG19s.Orreries;

public static class OrreryBodyGeometry
{
    public const double KilometresPerLightSecond = 299_792.458;

    public static double? ResolveBodyRadiusKilometres(Body sourceBody)
    {
        if (IsPositiveFinite(sourceBody?.Radius))
        {
            return sourceBody.Radius!.Value;
        }

        if (!IsPositiveFinite(sourceBody?.SolarRadius))
        {
            return null;
        }

        var radius = sourceBody.SolarRadius!.Value * 695_700;

        return double.IsFinite(radius) && radius > 0
            ? radius
            : null;
    }

    private static bool IsPositiveFinite(double? value)
    {
        return value is not null && double.IsFinite(value.Value) && value.Value > 0;
    }
}
