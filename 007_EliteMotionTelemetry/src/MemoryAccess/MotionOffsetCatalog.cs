namespace EliteMotionTelemetry.MemoryAccess;

/// <summary>
/// Parsed offset table with the source it came from.
/// </summary>
internal sealed class MotionOffsetCatalog
{
    public static MotionOffsetCatalog Empty { get; } = new();

    public string SourceVersion { get; init; } = string.Empty;

    public string? SourceCommitSha { get; init; }

    public DateTimeOffset RetrievedAtUtc { get; init; }

    public MotionOffsetEntry[] Entries { get; init; } = [];
}
