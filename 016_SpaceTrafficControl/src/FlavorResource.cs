using System;

namespace SpaceTrafficControl;

/// <summary>
/// One optional background line from a flavor file: its theme, the actor that speaks it, an
/// optional context and the conditions under which it may be spoken.
/// </summary>
internal sealed class FlavorResource
{
    internal FlavorResource(
        string id,
        string theme,
        string text,
        ScriptActors speaker,
        string context,
        string subtitles,
        ScriptConditionSet conditions)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("A flavor resource id is required.", nameof(id));
        Id = id.Trim();
        Theme = NormalizeTheme(theme);
        Text = text ?? string.Empty;
        Speaker = speaker;
        Context = NormalizeContext(context);
        Subtitles = subtitles;
        Conditions = conditions ?? ScriptConditionSet.Unconditional;
    }

    internal string Id { get; }
    internal string Theme { get; }
    internal string Text { get; }
    internal ScriptActors Speaker { get; }
    internal string Context { get; }
    internal string Subtitles { get; }
    internal ScriptConditionSet Conditions { get; }

    /// <summary>Themes compare without case and surrounding spaces; blank means none.</summary>
    internal static string NormalizeTheme(string theme) =>
        string.IsNullOrWhiteSpace(theme) ? null : theme.Trim().ToLowerInvariant();

    internal static string NormalizeContext(string context) =>
        string.IsNullOrWhiteSpace(context) ? null : context.Trim().ToLowerInvariant();
}
