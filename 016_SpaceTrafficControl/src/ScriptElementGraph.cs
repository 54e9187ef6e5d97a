/*
 * Walks the linked chain of script elements. GetStructuralTail follows NextElement to the last
 * element, stopping at a random element's LastRandomElement when one is set, while GetContinuation
 * returns only the next link.
 */
namespace SpaceTrafficControl;

internal static class ScriptElementGraph
{
    internal static ScriptElement GetStructuralTail(ScriptElement element)
    {
        if (element == null)
        {
            return null;
        }

        if (element is ScriptRandom randomElement &&
            randomElement.LastRandomElement != null)
        {
            return randomElement.LastRandomElement;
        }

        return element.NextElement == null
            ? element
            : GetStructuralTail(element.NextElement);
    }

    internal static ScriptElement GetContinuation(ScriptElement element)
    {
        return element?.NextElement;
    }
}
