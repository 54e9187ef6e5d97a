/*
 * Turns semantic keys for waypoints into deterministic IDs and short codes, and renders those
 * codes for speech. Semantic keys are built from order-independent body-pair keys or from port
 * keys. IDs hash a key together with a WorldRevision ID, while codes come from a seed the revision
 * derives from the key. CreateDeterministicIdentifier alternates consonant and vowel alphabets
 * chosen per profile. WaypointIdentifier.GetSpeechCode then decides whether a code is quoted as a
 * word or translated phonetically.
 */
using EliteG19s.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace SpaceTrafficControl.Navigation;

/// <summary>
/// Pairs a generated code with the profile that produced it. The profile, not the code's length,
/// decides how GetSpeechCode renders it.
/// </summary>
public readonly struct WaypointIdentifier
{
    internal WaypointIdentifier(string code, WaypointNamingProfile profile)
    {
        Code = code;
        Profile = profile;
    }

    public string Code { get; }

    public WaypointNamingProfile Profile { get; }

    /// <summary>
    /// Five-letter profiles come back lowercased in double quotes, so BADEK becomes "badek".
    /// Three-letter and SmallDwd codes go through NATOPhoneticAlphabet.TranslateWord for the given
    /// language. Any other profile returns the code unchanged.
    /// </summary>
    public string GetSpeechCode(CultureInfo language)
    {
        return Profile switch
        {
            WaypointNamingProfile.AllegianceFiveLetterCvcvc or WaypointNamingProfile.BigCvcvc => $"\"{Code.ToLowerInvariant()}\"",
            WaypointNamingProfile.IndependentThreeLetterCvc or WaypointNamingProfile.SmallDwd => NATOPhoneticAlphabet.TranslateWord(Code, language),
            _ => Code,
        };
    }
}

public static class WaypointNaming
{
    /// <summary>
    /// Ten letters, used for the consonant positions of Big codes and as the replacement letter for
    /// all-digit Small codes.
    /// </summary>
    private const string SmallDisplayLetterAlphabet = "BDFKLMPRST";
    /// <summary>
    /// Ten letters plus ten digits, so the consonant positions of Small codes can hold digits.
    /// </summary>
    private const string SmallConsonantAlphabet = "BDFKLMPRST0123456789";
    /// <summary>
    /// Five vowels plus ten digits for the middle position of Small codes.
    /// </summary>
    private const string SmallVowelAlphabet = "AEIOU0123456789";

    /// <summary>
    /// Collapses whitespace and lowercases, then restores title case for the three recognised
    /// allegiances. Other values stay lowercased, and blank input gives null. "  EMPIRE " becomes
    /// "Empire".
    /// </summary>
    public static string? NormalizeAllegiance(string? allegiance)
    {
        if (string.IsNullOrWhiteSpace(allegiance))
        {
            return null;
        }

        var normalized = string.Join(" ", allegiance.Trim().Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries))
            .ToLowerInvariant();
        return normalized switch
        {
            "federation" => "Federation",
            "empire" => "Empire",
            "alliance" => "Alliance",
            _ => normalized,
        };
    }

    /// <summary>
    /// Only the three recognised allegiances get five-letter codes; null, blank and any other value
    /// fall to the three-letter profile.
    /// </summary>
    public static WaypointNamingProfile GetProfile(string? allegiance)
    {
        return string.Equals(NormalizeAllegiance(allegiance), "Federation", StringComparison.Ordinal)
            || string.Equals(NormalizeAllegiance(allegiance), "Empire", StringComparison.Ordinal)
            || string.Equals(NormalizeAllegiance(allegiance), "Alliance", StringComparison.Ordinal)
                ? WaypointNamingProfile.AllegianceFiveLetterCvcvc
                : WaypointNamingProfile.IndependentThreeLetterCvc;
    }

    public static IReadOnlyDictionary<string, WaypointIdentifier> CreateIdentifiers(WorldRevision revision, IEnumerable<string> semanticKeys)
    {
        if (revision is null)
        {
            throw new ArgumentNullException(nameof(revision));
        }

        // Trimming before Distinct makes "a" and " a " share one entry, which also keeps
        // Dictionary.Add below from throwing on a duplicate.
        var orderedKeys = (semanticKeys ?? Enumerable.Empty<string>())
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Select(key => key.Trim())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(key => key, StringComparer.Ordinal)
            .ToArray();
        var identifiers = new Dictionary<string, WaypointIdentifier>(StringComparer.Ordinal);

        // Each code depends only on its own key and the revision. The sort fixes the dictionary's
        // insertion order but not the codes.
        foreach (var key in orderedKeys)
        {
            identifiers.Add(key, CreateIdentifier(revision, key));
        }

        return identifiers;
    }

    /// <summary>
    /// Both argument orders produce the same "smaller|larger" string, for example "body:3|id64:7".
    /// Throws when either identity is unknown or both give the same key.
    /// </summary>
    public static string CreateCanonicalBodyPairKey(NavigationBodyIdentity firstBody, NavigationBodyIdentity secondBody)
    {
        var first = CreateBodyIdentityKey(firstBody, nameof(firstBody));
        var second = CreateBodyIdentityKey(secondBody, nameof(secondBody));
        if (string.Equals(first, second, StringComparison.Ordinal))
        {
            throw new ArgumentException("A Big waypoint requires two different bodies.", nameof(secondBody));
        }

        return string.CompareOrdinal(first, second) < 0
            ? first + "|" + second
            : second + "|" + first;
    }

    public static string CreateBigSemanticKey(
        NavigationBodyIdentity firstBody,
        NavigationBodyIdentity secondBody,
        int slotOrdinal)
    {
        // Rejects only ordinals below 1; no upper bound is applied here.
        ValidateSlotOrdinal(slotOrdinal);
        return WorldRevisionSeed.BuildMaterial(
            "big-waypoint-semantic-v2",
            CreateCanonicalBodyPairKey(firstBody, secondBody),
            slotOrdinal.ToString(CultureInfo.InvariantCulture));
    }

    public static WaypointIdentifier CreateBigIdentifier(
        WorldRevision revision,
        NavigationBodyIdentity firstBody,
        NavigationBodyIdentity secondBody,
        int slotOrdinal)
    {
        return CreateBigIdentifier(revision, CreateBigSemanticKey(firstBody, secondBody, slotOrdinal));
    }

    /// <summary>
    /// The ID includes the revision ID, while the semantic key does not. The same body pair and
    /// ordinal keep their key across revisions but get a new ID whenever the revision ID changes.
    /// </summary>
    public static string CreateBigWaypointId(
        WorldRevision revision,
        NavigationBodyIdentity firstBody,
        NavigationBodyIdentity secondBody,
        int slotOrdinal)
    {
        if (revision is null)
        {
            throw new ArgumentNullException(nameof(revision));
        }

        var material = WorldRevisionSeed.BuildMaterial(
            "big-waypoint-id-v2",
            revision.RevisionId,
            CreateBigSemanticKey(firstBody, secondBody, slotOrdinal));
        return $"big-waypoint-{WorldRevisionSeed.ComputeHashHex(material)}";
    }

    /// <summary>
    /// The role enters the key as its enum name, so renaming an enum member changes every Small
    /// key, ID and code for that role.
    /// </summary>
    public static string CreateSmallSemanticKey(
        NavigationPortIdentity portIdentity,
        PortRoutePointRole role)
    {
        var portKey = CreatePortIdentityKey(portIdentity);
        return WorldRevisionSeed.BuildMaterial(
            "small-waypoint-semantic-v2",
            portKey,
            role.ToString());
    }

    /// <summary>
    /// Defaults to PortWaypoint, giving the same key as passing that role explicitly.
    /// </summary>
    public static string CreateSmallSemanticKey(NavigationPortIdentity portIdentity)
    {
        return CreateSmallSemanticKey(portIdentity, PortRoutePointRole.PortWaypoint);
    }

    public static WaypointIdentifier CreateSmallIdentifier(
        WorldRevision revision,
        NavigationPortIdentity portIdentity,
        PortRoutePointRole role)
    {
        if (revision is null)
        {
            throw new ArgumentNullException(nameof(revision));
        }

        return CreateSmallIdentifier(revision, CreateSmallSemanticKey(portIdentity, role));
    }

    public static WaypointIdentifier CreateSmallIdentifier(
        WorldRevision revision,
        NavigationPortIdentity portIdentity)
    {
        if (revision is null)
        {
            throw new ArgumentNullException(nameof(revision));
        }

        return CreateSmallIdentifier(revision, CreateSmallSemanticKey(portIdentity));
    }

    /// <summary>
    /// Built like the Big ID: revision ID plus semantic key, hashed and prefixed with
    /// "small-waypoint-".
    /// </summary>
    public static string CreateSmallWaypointId(
        WorldRevision revision,
        NavigationPortIdentity portIdentity,
        PortRoutePointRole role)
    {
        if (revision is null)
        {
            throw new ArgumentNullException(nameof(revision));
        }

        var material = WorldRevisionSeed.BuildMaterial(
            "small-waypoint-id-v2",
            revision.RevisionId,
            CreateSmallSemanticKey(portIdentity, role));
        return $"small-waypoint-{WorldRevisionSeed.ComputeHashHex(material)}";
    }

    public static string CreateSmallWaypointId(
        WorldRevision revision,
        NavigationPortIdentity portIdentity)
    {
        return CreateSmallWaypointId(revision, portIdentity, PortRoutePointRole.PortWaypoint);
    }

    /// <summary>
    /// General semantic keys use the legacy scheme, whose code length follows the revision's
    /// allegiance profile.
    /// </summary>
    public static WaypointIdentifier CreateIdentifier(WorldRevision revision, string semanticKey)
    {
        return CreateLegacyIdentifier(revision, semanticKey);
    }

    /// <summary>
    /// Treats the last space-separated word as the code and keeps the text before it: "Waypoint
    /// BADEK" with BigCvcvc becomes Waypoint "badek". A single word is converted whole. Blank names
    /// and the None profile return the input untouched, surrounding whitespace included.
    /// </summary>
    public static string RenderSpeech(string name, WaypointNamingProfile profile, CultureInfo language)
    {
        if (string.IsNullOrWhiteSpace(name) || profile == WaypointNamingProfile.None)
        {
            return name;
        }

        var trimmed = name.Trim();
        var lastSpace = trimmed.LastIndexOf(' ');
        var codeStart = lastSpace > 0 && lastSpace < trimmed.Length - 1 ? lastSpace + 1 : 0;
        var code = trimmed.Substring(codeStart);
        var speech = new WaypointIdentifier(code, profile).GetSpeechCode(language);
        return codeStart == 0 ? speech : trimmed.Substring(0, lastSpace) + " " + speech;
    }

    private static WaypointIdentifier CreateLegacyIdentifier(WorldRevision revision, string semanticKey)
    {
        // A revision with no profile falls back to three-letter codes. Consonants here are 21
        // letters and vowels are AEIOU.
        var profile = revision.NamingProfile == WaypointNamingProfile.None
            ? WaypointNamingProfile.IndependentThreeLetterCvc
            : revision.NamingProfile;
        return CreateDeterministicIdentifier(revision, semanticKey, profile, "identifier-v2", "BCDFGHJKLMNPQRSTVWXYZ", "AEIOU");
    }

    /// <summary>
    /// Big codes always take five characters from the ten-letter alphabet and AEIOU. That gives
    /// 10·5·10·5·10 = 25,000 possible codes, so different keys can share a code.
    /// </summary>
    private static WaypointIdentifier CreateBigIdentifier(WorldRevision revision, string semanticKey)
    {
        return CreateDeterministicIdentifier(
            revision,
            semanticKey,
            WaypointNamingProfile.BigCvcvc,
            "big-cvcvc-v2",
            SmallDisplayLetterAlphabet,
            "AEIOU");
    }

    /// <summary>
    /// Small codes take three characters from the digit-extended alphabets, giving 20·15·20 = 6,000
    /// combinations before the all-digit adjustment.
    /// </summary>
    private static WaypointIdentifier CreateSmallIdentifier(WorldRevision revision, string semanticKey)
    {
        return CreateDeterministicIdentifier(
            revision,
            semanticKey,
            WaypointNamingProfile.SmallDwd,
            "small-dwd-v2",
            SmallConsonantAlphabet,
            SmallVowelAlphabet);
    }

    private static WaypointIdentifier CreateDeterministicIdentifier(
        WorldRevision revision,
        string semanticKey,
        WaypointNamingProfile profile,
        string identifierVersion,
        string consonants,
        string vowels)
    {
        if (revision is null)
        {
            throw new ArgumentNullException(nameof(revision));
        }

        if (string.IsNullOrWhiteSpace(semanticKey))
        {
            throw new ArgumentException("A waypoint semantic key is required.", nameof(semanticKey));
        }

        // The namespace and version string keep name seeds apart from placement seeds. The key is
        // trimmed so surrounding whitespace does not change the code.
        var seed = revision.GetSeed("waypoint-names", identifierVersion, semanticKey.Trim());
        // Reinterprets the signed seed as unsigned so the modulo arithmetic below never sees a
        // negative value.
        var value = unchecked((uint)seed);
        // BigCvcvc and the allegiance five-letter profile get five characters; every other profile gets three.
        var characters = new char[profile == WaypointNamingProfile.BigCvcvc || profile == WaypointNamingProfile.AllegianceFiveLetterCvcvc ? 5 : 3];
        // Reads the value as a mixed-radix number, with consonants at even positions and vowels at
        // odd ones. For a Big code with value 1234: 1234%10=4 gives L, 123%5=3 gives O, 24%10=4
        // gives L, 2%5=2 gives I, and 0 gives B, so the code is LOLIB.
        for (var index = 0; index < characters.Length; index++)
        {
            var alphabet = index % 2 == 0 ? consonants : vowels;
            characters[index] = alphabet[(int)(value % (uint)alphabet.Length)];
            value /= (uint)alphabet.Length;
        }

        // Small codes made only of digits get a letter in the first position.
        if (profile == WaypointNamingProfile.SmallDwd
            && !characters.Any(character => char.IsLetter(character)))
        {
            // The replacement letter is taken from the original seed, not from the reduced value.
            // Only position 0 changes; later digits stay.
            characters[0] = SmallDisplayLetterAlphabet[(int)(unchecked((uint)seed) % (uint)SmallDisplayLetterAlphabet.Length)];
        }

        return new WaypointIdentifier(new string(characters), profile);
    }

    /// <summary>
    /// Uses the same Id64, body ID, name precedence as the generator's key, but an unknown identity
    /// throws instead of becoming a placeholder.
    /// </summary>
    private static string CreateBodyIdentityKey(NavigationBodyIdentity identity, string parameterName)
    {
        if (!identity.IsKnown)
        {
            throw new ArgumentException("A known body identity is required.", parameterName);
        }

        if (identity.Id64.HasValue)
        {
            return "id64:" + identity.Id64.Value.ToString(CultureInfo.InvariantCulture);
        }

        if (identity.BodyId.HasValue)
        {
            return "body:" + identity.BodyId.Value.ToString(CultureInfo.InvariantCulture);
        }

        return "name:" + NormalizeIdentityName(identity.Name);
    }

    /// <summary>
    /// Station ID takes precedence over name; names are normalised the same way as body names.
    /// </summary>
    private static string CreatePortIdentityKey(NavigationPortIdentity identity)
    {
        if (!identity.IsKnown)
        {
            throw new ArgumentException("A known port identity is required.", nameof(identity));
        }

        if (identity.StationId.HasValue)
        {
            return "station:" + identity.StationId.Value.ToString(CultureInfo.InvariantCulture);
        }

        return "name:" + NormalizeIdentityName(identity.Name);
    }

    /// <summary>
    /// Null becomes empty; runs of whitespace collapse to one space and the result is lowercased.
    /// </summary>
    private static string NormalizeIdentityName(string? name)
    {
        return string.Join(" ", (name ?? string.Empty).Trim()
            .Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
    }

    private static void ValidateSlotOrdinal(int slotOrdinal)
    {
        if (slotOrdinal < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(slotOrdinal));
        }
    }
}
