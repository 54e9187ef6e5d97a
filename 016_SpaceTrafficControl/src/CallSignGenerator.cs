using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EliteG19s.Utilities;

namespace SpaceTrafficControl;

/// <summary>
/// Makes call signs from the localized operator names (the CallsignNames placeholder list); the
/// flight code is two letters of the name and a three-digit number.
/// </summary>
public class CallSignGenerator
{
    private readonly IReadOnlyList<string> names;

    public CallSignGenerator(IEnumerable<string> names)
    {
        this.names = (names ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToArray();
        if (this.names.Count == 0)
            this.names = new[] { "Sidewinder" };
    }

    public CallSign Generate(System.Random random, CultureInfo language)
    {
        string name = names[random.Next(names.Count)];
        string letters = new string(name.Where(char.IsLetter).Select(char.ToUpperInvariant).ToArray());
        string prefix = letters.Length >= 2 ? new string(new[] { letters[0], letters[random.Next(1, letters.Length)] }) : (letters + "X").Substring(0, 2);
        string number = random.Next(100, 1000).ToString(CultureInfo.InvariantCulture);
        string code = prefix + "-" + number;
        return new CallSign(name, code, NATOPhoneticAlphabet.TranslateWord(prefix + number, language));
    }
}
