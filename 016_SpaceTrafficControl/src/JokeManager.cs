using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace SpaceTrafficControl;

/// <summary>
/// Jokes the ship AI tells; each joke is its parts, the last one the punchline. English only,
/// other languages get none.
/// </summary>
internal static class JokeManager
{
    private static readonly string[][] EnglishJokes =
    {
        new[] { "Why did the pilot bring a ladder to the station?", "The docking computer said to take it up a level." },
        new[] { "How does a Thargoid organise a party?", "It planets." },
        new[] { "Why don't fuel scoops ever win arguments?", "They always end up with too much heat." },
        new[] { "What do you call a Sidewinder with a full cargo hold?", "Optimistic." },
        new[] { "Why was the navigation computer so calm?", "It had already plotted every possible outcome." },
    };

    private static readonly System.Random Random = new System.Random();

    public static Task<IEnumerable<string>> GetRandomJoke(CultureInfo language)
    {
        if (language != null && language.TwoLetterISOLanguageName != "en")
            return Task.FromResult<IEnumerable<string>>(System.Array.Empty<string>());
        lock (Random)
        {
            return Task.FromResult<IEnumerable<string>>(EnglishJokes[Random.Next(EnglishJokes.Length)]);
        }
    }
}
