using System.Globalization;
using System.Text;
using EDDBInfo.Models.Spansh;

namespace EliteG19s.Orreries;

/// <summary>
/// Value snapshot of the source fields an orrery body reads, so a body changed in place, or
/// replaced by a copy, can be told from one whose content is unchanged.
/// </summary>
internal readonly struct OrrerySourceBodyFingerprint : IEquatable<OrrerySourceBodyFingerprint>
{
    private readonly string content;

    private OrrerySourceBodyFingerprint(string content)
    {
        this.content = content;
    }

    public static OrrerySourceBodyFingerprint Capture(Body body)
    {
        if (body == null)
        {
            return default;
        }

        var text = new StringBuilder(512);
        void Add(object value) => text.Append(value switch
        {
            double number => number.ToString("R", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value
        }).Append('\u001f');
        void AddMap<T>(IDictionary<string, T> map)
        {
            Add(map?.Count ?? -1);
            foreach (var pair in map?.OrderBy(p => p.Key, StringComparer.Ordinal) ?? Enumerable.Empty<KeyValuePair<string, T>>())
            {
                Add(pair.Key);
                Add(pair.Value);
            }
        }
        void AddRings(List<Ring> rings)
        {
            Add(rings?.Count ?? -1);
            foreach (var ring in rings ?? [])
            {
                Add(ring?.Id64); Add(ring?.Name); Add(ring?.Type); Add(ring?.InnerRadius); Add(ring?.OuterRadius); Add(ring?.Mass);
            }
        }

        Add(body.Id64); Add(body.BodyId); Add(body.Name); Add(body.Type); Add(body.SubType); Add(body.MainStar);
        Add(body.DistanceToArrival); Add(body.SolarMasses); Add(body.SolarRadius); Add(body.Radius); Add(body.EarthMasses);
        Add(body.SemiMajorAxis); Add(body.OrbitalPeriod); Add(body.OrbitalEccentricity); Add(body.OrbitalInclination);
        Add(body.ArgOfPeriapsis); Add(body.AxialTilt); Add(body.MeanAnomaly); Add(body.AscendingNode); Add(body.UpdateTime.Ticks);
        Add(body.SurfaceTemperature); Add(body.SurfacePressure); Add(body.Gravity); Add(body.Age); Add(body.AbsoluteMagnitude);
        Add(body.RotationalPeriod); Add(body.RotationalPeriodTidallyLocked); Add(body.IsLandable); Add(body.Luminosity);
        Add(body.SpectralClass); Add(body.TerraformingState); Add(body.VolcanismType); Add(body.ReserveLevel); Add(body.AtmosphereType);
        AddMap(body.AtmosphereComposition);
        AddMap(body.Materials);
        Add(body.Parents?.Count ?? -1);
        foreach (var parent in body.Parents ?? [])
        {
            Add(parent?.Type); Add(parent?.BodyId);
        }

        AddRings(body.Rings);
        AddRings(body.Belts);
        Add(body.Signals?.UpdateTime.Ticks);
        Add(body.Signals?.Genuses == null ? null : string.Join(",", body.Signals.Genuses));
        AddMap(body.Signals?.SignalsMap);
        return new OrrerySourceBodyFingerprint(text.ToString());
    }

    public bool Equals(OrrerySourceBodyFingerprint other) => string.Equals(content, other.content, StringComparison.Ordinal);

    public override bool Equals(object obj) => obj is OrrerySourceBodyFingerprint other && Equals(other);

    public override int GetHashCode() => content == null ? 0 : StringComparer.Ordinal.GetHashCode(content);

    public static bool operator ==(OrrerySourceBodyFingerprint left, OrrerySourceBodyFingerprint right) => left.Equals(right);

    public static bool operator !=(OrrerySourceBodyFingerprint left, OrrerySourceBodyFingerprint right) => !left.Equals(right);
}
