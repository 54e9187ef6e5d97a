/*
 * Builds one text key for a script from its normalized labels, its resolved category and a
 * recursive serialization of its element chain. Literal text is normalized before use: whitespace
 * is collapsed, case is lowered, punctuation becomes spaces and synonym phrases map to one form.
 * Scripts that differ only in such wording, in label order or in the order of alternative lines
 * therefore get the same key. Recursion keeps the set of elements on the current path to print
 * "cycle" instead of looping. Random groups serialize their branches up to a shared continuation,
 * which then follows once.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SpaceTrafficControl;

public static class ScriptCanonicalIdentity
{
    /// <summary>
    /// Applied in array order as whole-word, case-insensitive replacements; for example "roger go
    /// to pad" becomes "ack proceed to pad".
    /// </summary>
    private static readonly (string Phrase, string Replacement)[] PhraseReplacements =
    {
        ("roger", "ack"),
        ("received", "ack"),
        ("acknowledged", "ack"),
        ("copy", "ack"),
        ("navigate to", "proceed to"),
        ("go to", "proceed to"),
        ("fly to", "proceed to"),
        ("continue to", "proceed to"),
        ("switch to", "contact"),
        ("transfer to", "contact")
    };

    public static string Create(Script script)
    {
        var resolution = ScriptCategoryResolver.Resolve(script);
        // A null script or null labels give an empty conditions part, and ordinal sorting makes
        // the key independent of label order.
        var conditions = string.Join(",", (script?.Labels ?? new List<string>())
            .Select(NormalizeLiteral)
            .OrderBy(label => label, StringComparer.Ordinal));
        // When the resolver returns no category, for example for an ambiguous legacy script, the
        // part reads "invalid".
        var category = resolution.Category?.ToString().ToLowerInvariant() ?? "invalid";
        var structure = SerializeElement(script?.FirstElement, null, new HashSet<ScriptElement>());
        return $"conditions:{conditions}|category:{category}|structure:{structure}";
    }

    /// <summary>
    /// stop marks where a random branch body ends so the body does not also print the continuation;
    /// active holds only elements on the current path and is cleared in finally, so an element
    /// reached along two branches is printed both times and only a real loop yields "cycle".
    /// </summary>
    private static string SerializeElement(ScriptElement? element, ScriptElement? stop, ISet<ScriptElement> active)
    {
        if (element == null || ReferenceEquals(element, stop))
        {
            return "end";
        }

        if (!active.Add(element))
        {
            return "cycle";
        }

        try
        {
            switch (element)
            {
                case ScriptLine line:
                    return $"line:{line.ActorType}:{SerializeLine(line)}>{SerializeElement(line.NextElement, stop, active)}";
                case ScriptAlternativeLines alternatives:
                    // Alternative lines are sorted ordinally, so their order in the script does
                    // not change the key.
                    return "alternatives:" +
                        string.Join("~", alternatives.Lines
                            .Select(SerializeLine)
                            .OrderBy(value => value, StringComparer.Ordinal)) +
                        ">" + SerializeElement(alternatives.NextElement, stop, active);
                case ScriptRandom random:
                    return SerializeRandom(random, stop, active);
                default:
                    // Other element kinds fall back to their type name and normalized ToString
                    // text before the next element.
                    return $"{element.GetType().Name}:{NormalizeLiteral(element.ToString())}>{SerializeElement(element.NextElement, stop, active)}";
            }
        }
        finally
        {
            active.Remove(element);
        }
    }

    private static string SerializeRandom(ScriptRandom random, ScriptElement? stop, ISet<ScriptElement> active)
    {
        // Every branch body is cut at this continuation, and the continuation is serialized once
        // after the group.
        var continuation = ScriptElementGraph.GetContinuation(random.LastRandomElement);
        // A single non-else branch prints as "random:weight:body"; any other shape prints as a
        // random-group.
        if (random.Branches.Count == 1 && !random.Branches[0].IsElse)
        {
            var branch = random.Branches[0];
            var body = SerializeElement(branch.FirstElement, continuation, active);
            // The weight is formatted with the invariant culture, like the formatting used below.
            var weight = branch.Probability.ToString("0.####", CultureInfo.InvariantCulture);
            return $"random:{weight}:{body}>{SerializeElement(continuation, stop, active)}";
        }

        var branches = random.Branches
            .Select(branch =>
            {
                // Else branches print "else" in place of a weight; 0.25 prints "0.25" and one
                // third prints "0.3333".
                var weight = branch.IsElse
                    ? "else"
                    : branch.Probability.ToString("0.####", CultureInfo.InvariantCulture);
                var body = SerializeElement(branch.FirstElement, continuation, active);
                return weight + ":" + body;
            })
            .ToArray();
        // Branches keep their declared order here, unlike alternative lines, so reordering
        // branches changes the key.
        return "random-group:" + string.Join("|", branches) + ">" + SerializeElement(continuation, stop, active);
    }

    private static string SerializeLine(ScriptLine line)
    {
        if (line == null)
        {
            return "none";
        }
        return $"{line.ActorType}:{string.Join(",", line.Elements.Select(SerializeLineElement))}";
    }

    private static string SerializeLineElement(ScriptLineElement element)
    {
        if (element is ScriptLinePlaceholder placeholder)
        {
            return $"placeholder:{placeholder.Type}";
        }
        return "literal:" + NormalizeLiteral(element?.ToString());
    }

    private static string NormalizeLiteral(string? value)
    {
        // Trace for "  Copy,  TRANSFER to Tower. ": collapse, trim and lowercase give "copy,
        // transfer to tower.", punctuation gives "copy  transfer to tower ", phrases give "ack
        // contact tower ", and the final collapse gives "ack contact tower".
        var text = Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim().ToLowerInvariant();
        text = Regex.Replace(text, "[,.!?;:]+", " ");
        foreach (var (phrase, replacement) in PhraseReplacements)
        {
            text = ReplacePhrase(text, phrase, replacement);
        }
        return Regex.Replace(text, @"\s+", " ").Trim();
    }

    private static string ReplacePhrase(string text, string phrase, string replacement)
    {
        // The \b anchors keep a phrase from matching inside a longer word, so "copying" is left
        // unchanged.
        return Regex.Replace(
            text,
            @"\b" + Regex.Escape(phrase) + @"\b",
            replacement,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
