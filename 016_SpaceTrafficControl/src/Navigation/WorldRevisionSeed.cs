/*
 * Turns a world revision, a namespace and any extra values into a stable non-negative int seed.
 * Each piece is encoded with a type tag and a length prefix, the result is hashed with SHA-256,
 * and the first four bytes become the seed. Equal inputs give equal seeds across runs and
 * cultures. A separate simple string hash handles legacy inputs.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SpaceTrafficControl.Navigation;

public static class WorldRevisionSeed
{
    public static int Derive(
        WorldRevision revision,
        string seedNamespace,
        params object?[] semanticParts)
    {
        if (revision == null)
        {
            throw new ArgumentNullException(nameof(revision));
        }

        if (string.IsNullOrWhiteSpace(seedNamespace))
        {
            throw new ArgumentException("A seed namespace is required.", nameof(seedNamespace));
        }

        object?[] parts = semanticParts ?? Array.Empty<object?>();
        string[] encodedParts = new string[parts.Length + 2];
        encodedParts[0] = revision.RevisionId;
        // Trimming and lowercasing make " Traffic " and "traffic" derive the same seed.
        encodedParts[1] = seedNamespace.Trim().ToLowerInvariant();

        for (int index = 0; index < parts.Length; index++)
        {
            // Tags keep the string "5" ("string:5") apart from the int 5 ("type:System.Int32:5").
            encodedParts[index + 2] = FormatSemanticPart(parts[index]);
        }

        string material = BuildMaterial("navigation-seed-v1", encodedParts);
        byte[] hash = ComputeHash(material);
        return ToSeed(hash);
    }

    public static int FromLegacyInput(string? input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return 0;
        }

        int hash = 17;
        foreach (char character in input)
        {
            hash = (hash * 31) + character;
        }

        // Math.Abs(int.MinValue) would throw, so that one value maps to int.MaxValue. Example: "a"
        // gives 17 * 31 + 97 = 624.
        return hash == int.MinValue ? int.MaxValue : Math.Abs(hash);
    }

    internal static string BuildMaterial(string scope, params string[] parts)
    {
        StringBuilder builder = new();
        AppendPart(builder, scope);
        foreach (string part in parts ?? Array.Empty<string>())
        {
            AppendPart(builder, part);
        }

        return builder.ToString();
    }

    internal static string ComputeHashHex(string material)
    {
        return Convert.ToHexString(ComputeHash(material)).ToLowerInvariant();
    }

    private static byte[] ComputeHash(string? material)
    {
        return SHA256.HashData(Encoding.UTF8.GetBytes(material ?? string.Empty));
    }

    private static int ToSeed(byte[] hash)
    {
        uint seed = BitConverter.ToUInt32(hash, 0);
        // Masking the sign bit keeps the seed in 0..int.MaxValue. The four bytes are read in the
        // machine's byte order.
        return (int)(seed & int.MaxValue);
    }

    private static string FormatSemanticPart(object? value)
    {
        if (value == null)
        {
            return "null";
        }

        if (value is string text)
        {
            return "string:" + text;
        }

        if (value is char character)
        {
            return "char:" + ((int)character).ToString(CultureInfo.InvariantCulture);
        }

        if (value is IFormattable formattable)
        {
            return "type:" + value.GetType().FullName + ":" +
                formattable.ToString(null, CultureInfo.InvariantCulture);
        }

        return "type:" + value.GetType().FullName + ":" + value;
    }

    private static void AppendPart(StringBuilder builder, string? value)
    {
        string text = value ?? string.Empty;
        // The length prefix keeps part boundaries distinct: "ab" encodes as "2:ab|", which differs
        // from "a" followed by "b" ("1:a|1:b|"), even when a part contains '|'.
        builder.Append(text.Length.ToString(CultureInfo.InvariantCulture));
        builder.Append(':');
        builder.Append(text);
        builder.Append('|');
    }
}
