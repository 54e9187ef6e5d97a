namespace EliteG19s.GPS;

/// <summary>
/// Identity and world coordinates of a marker on the galaxy-map route panel.
/// </summary>
internal readonly struct GpsPathMarkerHit
{
    /// <summary>
    /// The label is stored as passed; unlike the overlay layout, a null is not replaced.
    /// </summary>
    internal GpsPathMarkerHit(GpsPathMarkerKind kind, Position position, string label)
    {
        Kind = kind;
        Position = position;
        Label = label;
    }

    internal GpsPathMarkerKind Kind { get; }

    internal Position Position { get; }

    /// <summary>Display label.</summary>
    internal string Label { get; }
}
