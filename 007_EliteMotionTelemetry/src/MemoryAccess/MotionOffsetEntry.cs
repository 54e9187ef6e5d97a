namespace EliteMotionTelemetry.MemoryAccess;

/// <summary>
/// Pointer chains and field offsets of the motion fields for one version, branch and vehicle.
/// </summary>
internal sealed class MotionOffsetEntry
{
    public string GameVersion { get; init; } = string.Empty;
    public MotionTelemetryBranch Branch { get; init; }
    public MotionTelemetryVehicle Vehicle { get; init; }

    public long[] PointerChain { get; init; } = [];
    public long[]? RollPointerChain { get; init; }
    public long[]? PitchPointerChain { get; init; }
    public long[]? YawPointerChain { get; init; }
    public long[]? SpeedPointerChain { get; init; }
    public long[]? SurgePointerChain { get; init; }
    public long[]? SwayPointerChain { get; init; }
    public long[]? HeavePointerChain { get; init; }

    public string? PointerChainKey { get; init; }
    public string? RollPointerChainKey { get; init; }
    public string? PitchPointerChainKey { get; init; }
    public string? YawPointerChainKey { get; init; }
    public string? SpeedPointerChainKey { get; init; }
    public string? SurgePointerChainKey { get; init; }
    public string? SwayPointerChainKey { get; init; }
    public string? HeavePointerChainKey { get; init; }

    public int RollOffset { get; init; }
    public int PitchOffset { get; init; }
    public int YawOffset { get; init; }
    public int? SpeedOffset { get; init; }
    public int SurgeOffset { get; init; }
    public int SwayOffset { get; init; }
    public int HeaveOffset { get; init; }

    /// <summary>
    /// Text key of a chain, e.g. [0x10, 0x20] gives "10/20"; null for no chain. Fields with equal
    /// keys resolve to the same base address.
    /// </summary>
    public static string? ComputePointerChainKey(long[]? pointerChain)
    {
        return pointerChain == null || pointerChain.Length == 0
            ? null
            : string.Join("/", pointerChain.Select(offset => offset.ToString("X")));
    }
}
