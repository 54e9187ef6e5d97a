using System.Runtime.CompilerServices;
using EDDBInfo.Models.Spansh;

namespace EliteG19s.Orreries;

/// <summary>
/// Marks source bodies the orrery made up itself (placeholder stars and barycentres). The mark
/// belongs to the instance, not to an equal copy, and does not keep the body alive.
/// </summary>
public static class OrrerySourceBodyMetadata
{
    private static readonly ConditionalWeakTable<Body, object> SyntheticBodies = new();
    private static readonly object Marker = new();

    public static bool IsSynthetic(Body body)
    {
        return body != null && SyntheticBodies.TryGetValue(body, out _);
    }

    public static void MarkSynthetic(Body body)
    {
        if (body != null)
        {
            SyntheticBodies.GetValue(body, _ => Marker);
        }
    }
}
