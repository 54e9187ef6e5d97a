/*
 * Lazily enumerates, breadth first, every ScriptLine reachable from a script's first element. It
 * follows next elements, the lines of alternative groups and the first element of each random
 * branch. The visited set yields each element once and makes cycles end; a null script or a null
 * first element yields nothing.
 */
namespace SpaceTrafficControl;

internal static class ScriptElementWalker
{
    public static IEnumerable<ScriptLine> EnumerateLines(Script script)
    {
        if (script?.FirstElement == null)
        {
            yield break;
        }

        var pending = new Queue<ScriptElement>();
        var visited = new HashSet<ScriptElement>();
        pending.Enqueue(script.FirstElement);
        while (pending.Count > 0)
        {
            var element = pending.Dequeue();
            if (!visited.Add(element))
            {
                continue;
            }

            // Alternative lines are queued as elements and are yielded here when their turn comes.
            if (element is ScriptLine line)
            {
                yield return line;
            }

            if (element.NextElement != null)
            {
                pending.Enqueue(element.NextElement);
            }

            if (element is ScriptAlternativeLines alternatives)
            {
                foreach (var alternative in alternatives.Lines)
                {
                    pending.Enqueue(alternative);
                }
            }

            // Branch bodies are queued from their first element, and their later elements are
            // reached through NextElement.
            if (element is ScriptRandom random)
            {
                foreach (var branch in random.Branches)
                {
                    if (branch.FirstElement != null)
                    {
                        pending.Enqueue(branch.FirstElement);
                    }
                }
            }
        }
    }
}
