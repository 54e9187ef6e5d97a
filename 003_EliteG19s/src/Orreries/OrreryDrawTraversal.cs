/*
 * Builds ordered lists of draw bodies from a tree of OrreryDrawBody nodes linked through Children
 * and Parent. FlattenParentBeforeChild produces the depth-first order that the two selection
 * methods reuse. Each selection method flattens the whole tree and falls back to a full-system
 * selection when the focal body is absent from it. Otherwise it gathers a set of bodies by walking
 * Parent or Children links, then filters the flattened list through that set, so the result keeps
 * the same parent-before-child order.
 */
using System.Collections.Generic;

namespace EliteG19s.Orreries {
    internal static class OrreryDrawTraversal {
        /// <summary>
        /// Iterative pre-order walk: a null root gives an empty list, null children are skipped,
        /// and each body is added before any of its descendants. For a root R whose children are A
        /// then B, with C under A, the result is R, A, C, B.
        /// </summary>
        internal static System.Collections.Generic.List<OrreryDrawBody> FlattenParentBeforeChild(OrreryDrawBody root) {
            System.Collections.Generic.List<OrreryDrawBody> ordered = new System.Collections.Generic.List<OrreryDrawBody>();
            if (root == null) {
                return ordered;
            }
            System.Collections.Generic.Stack<OrreryDrawBody> pending = new System.Collections.Generic.Stack<OrreryDrawBody>();
            pending.Push(root);
            while (pending.Count > 0) {
                OrreryDrawBody current = pending.Pop();
                if (current != null) {
                    ordered.Add(current);
                    System.Collections.Generic.List<OrreryDrawBody> children = current.Children;
                    if (children != null) {
                        // Children are pushed last-to-first so the stack pops them back in list
                        // order.
                        for (int index = children.Count - 1; index >= 0; index--) {
                            if (children[index] != null) {
                                pending.Push(children[index]);
                            }
                        }
                    }
                }
            }
            return ordered;
        }
        internal static OrreryBodySelection SelectNeighborhood(OrreryDrawBody root, OrreryDrawBody focalBody) {
            System.Collections.Generic.List<OrreryDrawBody> ordered = FlattenParentBeforeChild(root);
            // The search compares references, so a body that is not this exact instance in the
            // tree counts as absent and takes the full-system path.
            if (root == null || focalBody == null || !ContainsReference(ordered, focalBody)) {
                return OrreryBodySelection.FullSystem(focalBody, ordered, true);
            }
            System.Collections.Generic.HashSet<OrreryDrawBody> selected = new System.Collections.Generic.HashSet<OrreryDrawBody>();
            AddAncestorChain(selected, focalBody);
            System.Collections.Generic.List<OrreryDrawBody> result;
            // Only when the focal body has no parent, the first non-null child's chain is added,
            // which is that child plus the focal body again, so a parentless focus still yields
            // one level below it. For R over A over C, focusing C selects C, A and R, while
            // focusing R selects R and A.
            if (focalBody.Parent == null && focalBody.Children != null) {
                for (int childIndex = 0; childIndex < focalBody.Children.Count; childIndex++) {
                    if (focalBody.Children[childIndex] != null) {
                        AddAncestorChain(selected, focalBody.Children[childIndex]);
                        break;
                    }
                }
            }
            result = new System.Collections.Generic.List<OrreryDrawBody>(selected.Count);
            for (int index = 0; index < ordered.Count; index++) {
                if (selected.Contains(ordered[index])) {
                    result.Add(ordered[index]);
                }
            }
            return OrreryBodySelection.Neighborhood(focalBody, focalBody.Parent, result);
        }
        internal static OrreryBodySelection SelectFocalSubtreeNeighborhood(OrreryDrawBody root, OrreryDrawBody focalBody) {
            System.Collections.Generic.List<OrreryDrawBody> ordered = FlattenParentBeforeChild(root);
            if (root == null || focalBody == null || !ContainsReference(ordered, focalBody)) {
                return OrreryBodySelection.FullSystem(focalBody, ordered, true);
            }
            System.Collections.Generic.HashSet<OrreryDrawBody> selected = new System.Collections.Generic.HashSet<OrreryDrawBody>();
            System.Collections.Generic.Stack<OrreryDrawBody> pending = new System.Collections.Generic.Stack<OrreryDrawBody>();
            pending.Push(focalBody);
            System.Collections.Generic.List<OrreryDrawBody> result;
            while (pending.Count > 0) {
                OrreryDrawBody current = pending.Pop();
                // selected.Add returns false for a body already collected, so a body reached twice
                // is neither repeated nor expanded again. The push order doesn't matter because
                // the result is re-sorted through the flattened list below.
                if (current != null && selected.Add(current) && current.Children != null) {
                    for (int childIndex = 0; childIndex < current.Children.Count; childIndex++) {
                        if (current.Children[childIndex] != null) {
                            pending.Push(current.Children[childIndex]);
                        }
                    }
                }
            }
            result = new System.Collections.Generic.List<OrreryDrawBody>(selected.Count);
            for (int index = 0; index < ordered.Count; index++) {
                if (selected.Contains(ordered[index])) {
                    result.Add(ordered[index]);
                }
            }
            return OrreryBodySelection.Neighborhood(focalBody, focalBody.Parent, result);
        }
        private static void AddAncestorChain(System.Collections.Generic.HashSet<OrreryDrawBody> selected, OrreryDrawBody body) {
            for (; body != null; body = body.Parent) {
                selected.Add(body);
            }
        }
        private static bool ContainsReference(System.Collections.Generic.IReadOnlyList<OrreryDrawBody> bodies, OrreryDrawBody candidate) {
            for (int index = 0; index < bodies.Count; index++) {
                if (ReferenceEquals(bodies[index], candidate)) {
                    return true;
                }
            }
            return false;
        }
    }
}
