/*
 * Holds one immutable event window for flavor speech. It carries the event and script-step
 * identities, a theme and context passed through FlavorResource normalization, the step order and
 * a start/end tick range. The constructor checks everything up front, so every instance has
 * trimmed non-blank identities, a non-negative order and start, and an end no earlier than its
 * start.
 */
using System;

namespace SpaceTrafficControl;

internal sealed class FlavorEventWindow
{
    internal FlavorEventWindow(
        string eventId,
        string theme,
        string context,
        string stepCorrelationId,
        string stepId,
        int stepOrder,
        long startTicks,
        long endTicks)
    {
        EventId = RequireIdentity(eventId, nameof(eventId));
        Theme = FlavorResource.NormalizeTheme(theme);
        Context = FlavorResource.NormalizeContext(context);
        StepCorrelationId = RequireIdentity(stepCorrelationId, nameof(stepCorrelationId));
        StepId = RequireIdentity(stepId, nameof(stepId));
        if (stepOrder < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(stepOrder));
        }

        if (startTicks < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(startTicks));
        }

        // An end equal to the start is accepted, which gives a zero-length window.
        if (endTicks < startTicks)
        {
            throw new ArgumentOutOfRangeException(nameof(endTicks));
        }

        StepOrder = stepOrder;
        StartTicks = startTicks;
        EndTicks = endTicks;
    }

    internal string EventId { get; }

    internal string Theme { get; }

    internal string Context { get; }

    internal string StepCorrelationId { get; }

    internal string StepId { get; }

    internal int StepOrder { get; }

    internal long StartTicks { get; }

    internal long EndTicks { get; }

    /// <summary>
    /// Trimming lets identities match exactly under the ordinal comparisons used elsewhere. Null,
    /// empty or whitespace-only input throws, naming the caller's parameter.
    /// </summary>
    private static string RequireIdentity(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("A non-empty identity is required.", parameterName);
        }

        return value.Trim();
    }
}
