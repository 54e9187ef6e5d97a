/*
 * An immutable conjunction of conditions parsed from expression or directive strings. A null or
 * empty input returns the shared Unconditional instance. IsSatisfied needs every condition to
 * hold, so an empty set is always satisfied.
 */
namespace SpaceTrafficControl;

public sealed class ScriptConditionSet
{
    public static ScriptConditionSet Unconditional { get; } =
        new ScriptConditionSet(Array.Empty<ScriptCondition>());

    private readonly ScriptCondition[] conditions;

    private ScriptConditionSet(ScriptCondition[] conditions)
    {
        this.conditions = conditions;
    }

    public IReadOnlyList<ScriptCondition> Conditions => conditions;
    public bool HasConditions => conditions.Length != 0;

    public static ScriptConditionSet CreateExpressions(IEnumerable<string> expressions)
    {
        return Create(expressions, ScriptConditionCatalog.ParseExpression);
    }

    public static ScriptConditionSet CreateDirectives(IEnumerable<string> directives)
    {
        return Create(directives, ScriptConditionCatalog.ParseDirective);
    }

    public bool IsSatisfied(ScriptConditionContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }
        // Conditions are tested in input order, and testing stops at the first one that fails.
        for (var i = 0; i < conditions.Length; i++)
        {
            if (!conditions[i].IsSatisfied(context))
            {
                return false;
            }
        }
        return true;
    }

    private static ScriptConditionSet Create(
        IEnumerable<string> values,
        Func<string, ScriptCondition> parse)
    {
        if (values == null)
        {
            return Unconditional;
        }
        // Every string is parsed at once, so one malformed entry throws from the catalog parser
        // and no set is built.
        var parsed = values.Select(parse).ToArray();
        return parsed.Length == 0 ? Unconditional : new ScriptConditionSet(parsed);
    }
}
