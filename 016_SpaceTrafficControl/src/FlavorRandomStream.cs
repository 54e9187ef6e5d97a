using System;
using System.Diagnostics;
using System.Text;

namespace SpaceTrafficControl;

/// <summary>
/// A deterministic random stream for optional lines, derived from the flight's seed and
/// identities so the same flight always makes the same choices.
/// </summary>
internal sealed class FlavorRandomStream
{
    private readonly Random random;

    private FlavorRandomStream(int seed)
    {
        random = new Random(seed);
    }

    internal static FlavorRandomStream Create(
        int seed,
        string flightInstanceId,
        string planId,
        string scenarioSignature,
        string discriminator = null)
    {
        // FNV-1a over the seed and the identities; stable across runs and processes.
        uint hash = 2166136261;
        foreach (byte b in Encoding.UTF8.GetBytes(string.Join("\u001f", seed.ToString(System.Globalization.CultureInfo.InvariantCulture), flightInstanceId, planId, scenarioSignature, discriminator)))
        {
            hash = unchecked((hash ^ b) * 16777619);
        }

        return new FlavorRandomStream(unchecked((int)hash));
    }

    internal int NextIndex(int count)
    {
        if (count <= 0)
            throw new ArgumentOutOfRangeException(nameof(count));
        return random.Next(count);
    }

    internal double NextUnitDouble() => random.NextDouble();

    /// <summary>
    /// A Stopwatch-tick deadline between start + minimum and start + maximum.
    /// </summary>
    internal long SampleDeadlineTicks(long startTicks, TimeSpan minimum, TimeSpan maximum)
    {
        if (maximum < minimum)
            throw new ArgumentOutOfRangeException(nameof(maximum));
        double seconds = minimum.TotalSeconds + (maximum - minimum).TotalSeconds * random.NextDouble();
        return startTicks + (long)(seconds * Stopwatch.Frequency);
    }
}
