/*
 * Exposes the current UTC time behind an interface, so a clock can be injected.
 */
using System;

namespace EliteG19s.Orreries
{
    public interface IOrreryClock
    {
        DateTime UtcNow { get; }
    }
}
