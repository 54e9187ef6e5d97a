using System;
using System.Collections.Generic;
using System.Linq;

namespace SpaceTrafficControl;

/// <summary>
/// All flavor lines of one language, looked up by theme and context.
/// </summary>
internal sealed class FlavorResourceCatalog
{
    internal static FlavorResourceCatalog Empty { get; } = new FlavorResourceCatalog(new List<FlavorResource>());

    private readonly IReadOnlyList<FlavorResource> resources;

    internal FlavorResourceCatalog(List<FlavorResource> resources)
    {
        this.resources = (resources ?? new List<FlavorResource>()).Where(r => r != null).ToArray();
    }

    internal int Count => resources.Count;

    /// <summary>
    /// Lines of the theme whose context is unset or equals the given one. With a condition context
    /// only lines whose conditions hold are returned; without one conditions are not checked.
    /// </summary>
    internal IReadOnlyList<FlavorResource> Resolve(string theme, string context = null, ScriptConditionContext conditionContext = null)
    {
        string normalizedTheme = FlavorResource.NormalizeTheme(theme);
        string normalizedContext = FlavorResource.NormalizeContext(context);
        if (normalizedTheme == null)
            return Array.Empty<FlavorResource>();

        return resources
            .Where(r => string.Equals(r.Theme, normalizedTheme, StringComparison.Ordinal))
            .Where(r => r.Context == null || string.Equals(r.Context, normalizedContext, StringComparison.Ordinal))
            .Where(r => conditionContext == null || r.Conditions.IsSatisfied(conditionContext))
            .ToArray();
    }
}
