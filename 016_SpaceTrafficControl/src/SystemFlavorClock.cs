using System;

namespace SpaceTrafficControl;

/// <summary>The real clock for flavor conditions.</summary>
internal sealed class SystemFlavorClock : IFlavorClock
{
    internal static SystemFlavorClock Instance { get; } = new SystemFlavorClock();

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
