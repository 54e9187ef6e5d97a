/*
 * Flattens an orrery tree depth-first into a list in which every parent precedes its descendants,
 * using an explicit stack instead of recursion. A null root gives an empty list, and null nodes or
 * child lists are skipped.
 */
using System.Collections.Generic;

namespace EliteG19s.Orreries;

public static class OrreryBodyTraversal
{
    public static List<OrreryBody> FlattenParentBeforeChild(OrreryBody root)
    {
        var bodies = new List<OrreryBody>();

        if (root is null)
        {
            return bodies;
        }

        var pendingBodies = new Stack<OrreryBody>();
        pendingBodies.Push(root);

        while (pendingBodies.Count > 0)
        {
            var body = pendingBodies.Pop();

            if (body is null)
            {
                continue;
            }

            bodies.Add(body);

            var children = body.Children;

            if (children is null)
            {
                continue;
            }

            // Children are pushed in reverse so they pop, and appear in the list, in their
            // original order.
            for (var index = children.Count - 1; index >= 0; index--)
            {
                if (children[index] is not null)
                {
                    pendingBodies.Push(children[index]);
                }
            }
        }

        return bodies;
    }
}
