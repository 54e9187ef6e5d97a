/*
 * Parses text conditions and evaluates them against a system context. The context holds the
 * current UTC time and trimmed system attributes, with blanks turned into null.
 * ScriptConditionCatalog splits text such as "kind=value" at its single operator and looks the
 * kind up in a case-insensitive handler registry guarded by a lock. The matching handler builds
 * the condition. Built-in kinds are time, population and three equality kinds that read
 * Allegiance, FactionState and SecurityBucket. Subclasses implement EvaluateCore, and the base
 * IsSatisfied rejects a null context first.
 */
namespace SpaceTrafficControl;

public sealed class ScriptConditionContext
{
    public ScriptConditionContext(
        DateTimeOffset utcNow,
        string? allegiance = null,
        string? factionState = null,
        string? securityBucket = null,
        long? population = null)
    {
        // Any offset is converted to UTC, so conditions always see a zero-offset time.
        UtcNow = utcNow.ToUniversalTime();
        Allegiance = Normalize(allegiance);
        FactionState = Normalize(factionState);
        SecurityBucket = Normalize(securityBucket);
        Population = population;
    }

    public DateTimeOffset UtcNow { get; }
    public string? Allegiance { get; }
    public string? FactionState { get; }
    public string? SecurityBucket { get; }
    public long? Population { get; }

    /// <summary>
    /// Blank attributes become null, so conditions cannot tell an empty value from a missing one.
    /// </summary>
    private static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

public abstract class ScriptCondition
{
    protected ScriptCondition(string kind, string expression, ScriptConditionOperator comparison, string value)
    {
        // Kind, expression and value are stored trimmed, and a blank value for any of them throws
        // ArgumentException.
        Kind = string.IsNullOrWhiteSpace(kind) ? throw new ArgumentException("A condition kind is required.", nameof(kind)) : kind.Trim();
        Expression = string.IsNullOrWhiteSpace(expression) ? throw new ArgumentException("A condition expression is required.", nameof(expression)) : expression.Trim();
        Comparison = comparison;
        Value = string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("A condition value is required.", nameof(value)) : value.Trim();
    }

    public string Kind { get; }
    public string Expression { get; }
    public ScriptConditionOperator Comparison { get; }
    public string Value { get; }

    public bool IsSatisfied(ScriptConditionContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }
        return EvaluateCore(context);
    }

    protected abstract bool EvaluateCore(ScriptConditionContext context);
}

public static class ScriptConditionCatalog
{
    public delegate ScriptCondition ConditionHandler(
        string kind,
        string expression,
        ScriptConditionOperator comparison,
        string value);

    /// <summary>
    /// SyncRoot guards Handlers during registration, lookup and the registered check; the handler
    /// itself is called after the lock is released.
    /// </summary>
    private static readonly object SyncRoot = new();
    private static readonly Dictionary<string, ConditionHandler> Handlers =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["time"] = TimeOfDayScriptCondition.Parse,
            ["population"] = PopulationScriptCondition.Parse,
            ["allegiance"] = EqualityScriptCondition.CreateHandler(context => context.Allegiance),
            ["context"] = EqualityScriptCondition.CreateHandler(context => context.FactionState),
            ["security"] = EqualityScriptCondition.CreateHandler(context => context.SecurityBucket)
        };

    /// <summary>
    /// Kinds are trimmed and compared case-insensitively, so registering "Time" collides with the
    /// built-in "time" unless allowOverride is true.
    /// </summary>
    public static void Register(string kind, ConditionHandler handler, bool allowOverride = false)
    {
        if (string.IsNullOrWhiteSpace(kind))
        {
            throw new ArgumentException("A condition kind is required.", nameof(kind));
        }
        if (handler == null)
        {
            throw new ArgumentNullException(nameof(handler));
        }
        var normalizedKind = kind.Trim();
        lock (SyncRoot)
        {
            if (!allowOverride && Handlers.ContainsKey(normalizedKind))
            {
                throw new InvalidOperationException(
                    $"A script condition handler for '{normalizedKind}' is already registered.");
            }
            Handlers[normalizedKind] = handler;
        }
    }

    public static void RegisterEquality(
        string kind,
        Func<ScriptConditionContext, string> selector,
        bool allowOverride = false)
    {
        Register(kind, EqualityScriptCondition.CreateHandler(selector), allowOverride);
    }

    public static bool IsRegistered(string kind)
    {
        if (string.IsNullOrWhiteSpace(kind))
        {
            return false;
        }
        lock (SyncRoot)
        {
            return Handlers.ContainsKey(kind.Trim());
        }
    }

    /// <summary>
    /// Needs exactly one of '=', '&lt;' or '&gt;' with text on both sides, so "population&gt;1000"
    /// gives kind "population", GreaterThan and "1000", while "=x", "x=" and "a&gt;=b" throw
    /// FormatException.
    /// </summary>
    public static ScriptCondition ParseExpression(string expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
        {
            throw new FormatException("A script condition must not be empty.");
        }

        var source = expression.Trim();
        var operatorIndex = source.IndexOfAny(new[] { '=', '<', '>' });
        if (operatorIndex <= 0 || operatorIndex >= source.Length - 1)
        {
            throw new FormatException(
                $"Script condition '{source}' must use the form kind=value, kind<value, or kind>value.");
        }

        var operatorCharacter = source[operatorIndex];
        if (source.IndexOfAny(new[] { '=', '<', '>' }, operatorIndex + 1) >= 0)
        {
            throw new FormatException($"Script condition '{source}' contains multiple comparison operators.");
        }

        var kind = source.Substring(0, operatorIndex).Trim();
        var value = source.Substring(operatorIndex + 1).Trim();
        if (kind.Length == 0 || value.Length == 0)
        {
            throw new FormatException($"Script condition '{source}' requires a kind and value.");
        }
        var comparison = operatorCharacter switch
        {
            '=' => ScriptConditionOperator.Equal,
            '<' => ScriptConditionOperator.LessThan,
            '>' => ScriptConditionOperator.GreaterThan,
            _ => throw new FormatException($"Script condition '{source}' has an unsupported operator."),
        };
        ConditionHandler handler;
        lock (SyncRoot)
        {
            // An unregistered kind throws FormatException rather than producing a condition that
            // is always false.
            if (!Handlers.TryGetValue(kind, out handler))
            {
                throw new FormatException($"Script condition '{source}' uses an unknown condition kind '{kind}'.");
            }
        }
        // The handler receives the whole trimmed source text as the expression, together with the
        // split parts.
        return handler(kind, source, comparison, value);
    }

    /// <summary>
    /// An optional case-insensitive "when=" prefix is removed, so "when=allegiance=Federation"
    /// parses as "allegiance=Federation"; any other text goes to ParseExpression unchanged.
    /// </summary>
    public static ScriptCondition ParseDirective(string directive)
    {
        if (string.IsNullOrWhiteSpace(directive))
        {
            throw new FormatException("A script condition directive must not be empty.");
        }
        var source = directive.Trim();
        var equals = source.IndexOf('=');
        if (equals > 0 && string.Equals(source.Substring(0, equals).Trim(), "when", StringComparison.OrdinalIgnoreCase))
        {
            return ParseExpression(source.Substring(equals + 1).Trim());
        }
        return ParseExpression(source);
    }
}
