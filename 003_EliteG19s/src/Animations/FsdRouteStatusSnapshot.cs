using System;

namespace EliteG19s.Animations;

/// <summary>
/// Where a jump stands on the plotted route, for the jump banner's label and progress bar.
/// </summary>
public sealed class FsdRouteStatusSnapshot
{
    public FsdRouteStatusSnapshot(int currentJump, int totalJumps)
    {
        TotalJumps = Math.Max(0, totalJumps);
        CurrentJump = Math.Max(0, Math.Min(currentJump, TotalJumps));
    }

    public int CurrentJump { get; }
    public int TotalJumps { get; }
    public bool HasRoute => TotalJumps > 0;
    public float ProgressFraction => HasRoute ? (float)CurrentJump / TotalJumps : 0f;

    public string GetStatusLabel() => $"Jump {CurrentJump} of {TotalJumps}";
}
