/*
 * Exposes one read-only Memory instance to whoever holds the provider.
 */
using EliteG19s.Memories;
using HtmlAgilityPack;
using LiteDB;

namespace EliteG19s.Memories
{
    public interface IMemoryProvider
    {
        Memory Memory { get; }
    }
}
