#nullable enable
using System.Collections.ObjectModel;

namespace SpaceTrafficControl;

/// <summary>
/// Defensive read-only copies for the scenario contracts, so later changes to the caller's lists
/// never reach a contract.
/// </summary>
internal static class ScenarioContractCopy
{
    /// <summary>A copy of a list that must be present and hold no null entry.</summary>
    internal static IReadOnlyList<T> Required<T>(IEnumerable<T>? values, string parameterName)
    {
        if (values is null)
            throw new ArgumentNullException(parameterName);
        var copy = values.ToList();
        if (copy.Any(value => value is null))
            throw new ArgumentException("Null entries are not allowed.", parameterName);
        return new ReadOnlyCollection<T>(copy);
    }

    /// <summary>A trimmed copy of identities that must be present and not blank.</summary>
    internal static IReadOnlyList<string> RequiredStrings(IEnumerable<string>? values, string parameterName)
    {
        if (values is null)
            throw new ArgumentNullException(parameterName);
        var copy = values.Select(value => FlightRouteContractValidation.RequireIdentity(value, parameterName)).ToList();
        return new ReadOnlyCollection<string>(copy);
    }

    /// <summary>A copy of an optional list; null gives an empty list and null entries are dropped.</summary>
    internal static IReadOnlyList<T> Copy<T>(IEnumerable<T>? values)
    {
        return new ReadOnlyCollection<T>(values?.Where(value => value is not null).ToList() ?? new List<T>());
    }
}
