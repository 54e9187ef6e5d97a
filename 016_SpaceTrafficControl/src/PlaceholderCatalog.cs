/*
 * Stores placeholder values under case-insensitive keys. Resolving a key returns the distinct
 * values of every block for that key whose conditions hold in a given context. PlaceholderBlock
 * trims its key and values on construction. PlaceholderCatalog groups the blocks by key once, so
 * several blocks may share a key, each contributing values under its own conditions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;

namespace SpaceTrafficControl;

public sealed class PlaceholderBlock
{
    public PlaceholderBlock(
        string key,
        IEnumerable<string> values,
        ScriptConditionSet conditions = null)
    {
        Key = NormalizeKey(key);
        // Values are trimmed and blanks are dropped. For example, [" a ", "", null] yields ["a"].
        // If nothing is left, the constructor throws.
        string[] normalizedValues = (values ?? Array.Empty<string>())
            .Select(value => value?.Trim())
            .Where(value => !string.IsNullOrEmpty(value))
            .ToArray();
        if (normalizedValues.Length == 0)
        {
            throw new ArgumentException(
                "A placeholder block requires at least one value.",
                nameof(values));
        }

        Values = new ReadOnlyCollection<string>(normalizedValues);
        Conditions = conditions ?? ScriptConditionSet.Unconditional;
    }

    public string Key { get; }

    public IReadOnlyList<string> Values { get; }

    public ScriptConditionSet Conditions { get; }

    internal static string NormalizeKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("A placeholder key is required.", nameof(value));
        }

        return value.Trim();
    }
}

public sealed class PlaceholderCatalog
{
    private readonly IReadOnlyDictionary<string, PlaceholderBlock[]> blocksByKey;

    public PlaceholderCatalog(IEnumerable<PlaceholderBlock> blocks)
    {
        if (blocks == null)
        {
            throw new ArgumentNullException(nameof(blocks));
        }

        PlaceholderBlock[] materialized = blocks.ToArray();
        if (materialized.Any(block => block == null))
        {
            throw new ArgumentException(
                "Placeholder blocks cannot be null.",
                nameof(blocks));
        }

        // Keys that differ only in case, such as "Callsign" and "callsign", land in one group. The
        // dictionary entry takes the spelling of the first block seen.
        blocksByKey = materialized
            .GroupBy(block => block.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.ToArray(),
                StringComparer.OrdinalIgnoreCase);
    }

    public static PlaceholderCatalog Empty { get; } =
        new PlaceholderCatalog(Array.Empty<PlaceholderBlock>());

    public bool ContainsKey(string key)
    {
        // Lookup trims the key and ignores case, matching how keys were normalized and grouped.
        return !string.IsNullOrWhiteSpace(key) && blocksByKey.ContainsKey(key.Trim());
    }

    public IReadOnlyList<string> Resolve(string key, ScriptConditionContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        if (string.IsNullOrWhiteSpace(key) ||
            !blocksByKey.TryGetValue(key.Trim(), out PlaceholderBlock[] blocks))
        {
            return Array.Empty<string>();
        }

        // The ordinal set removes values duplicated across blocks but keeps values that differ
        // only in case. The output order follows the set's enumeration, not block order.
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (PlaceholderBlock block in blocks)
        {
            if (!block.Conditions.IsSatisfied(context))
            {
                continue;
            }

            foreach (string value in block.Values)
            {
                result.Add(value);
            }
        }

        // When no value survives, the shared empty array is returned rather than an empty
        // immutable array.
        return result.Count == 0
            ? Array.Empty<string>()
            : result.ToImmutableArray();
    }
}
