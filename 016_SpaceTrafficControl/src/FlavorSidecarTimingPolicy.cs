using System;

namespace SpaceTrafficControl;

/// <summary>
/// How long after a step's window opens its optional background line may start.
/// </summary>
internal sealed class FlavorSidecarTimingPolicy
{
    internal FlavorSidecarTimingPolicy(TimeSpan minimumDelay, TimeSpan maximumDelay)
    {
        if (minimumDelay < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(minimumDelay));
        if (maximumDelay < minimumDelay)
            throw new ArgumentOutOfRangeException(nameof(maximumDelay));
        MinimumDelay = minimumDelay;
        MaximumDelay = maximumDelay;
    }

    internal TimeSpan MinimumDelay { get; }

    internal TimeSpan MaximumDelay { get; }

    internal static FlavorSidecarTimingPolicy Default { get; } = new(TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(20));
}
