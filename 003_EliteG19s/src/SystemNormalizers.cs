/*
 * Turns the journal's government, economy and security fields into display text. A non-blank
 * localised value is returned as is. Otherwise the internal token is looked up in an EliteIDs map,
 * or in a fixed list of security tokens. If that fails, it is decoded from its "$Group_Name;" form
 * by NormalizeTokenFallback.
 */
using EDDBInfo;
using System;
using System.Collections.Generic;

namespace EliteG19s;

internal static class SystemNormalizers
{
	internal static string NormalizeGovernment(string localizedValue, string internalToken)
	{
		string normalized = NormalizeTokenValue(localizedValue, internalToken, EliteIDs.Governments);
		// "Engineer" is mapped to "Workshop" whether it came from the localised text or the token
		// map.
		return normalized == "Engineer" ? "Workshop" : normalized;
	}

	internal static string NormalizeEconomy(string localizedValue, string internalToken)
	{
		return NormalizeTokenValue(localizedValue, internalToken, EliteIDs.Economies);
	}

	internal static string NormalizeSecurity(string localizedValue, string internalToken)
	{
		if (!string.IsNullOrWhiteSpace(localizedValue))
		{
			return localizedValue;
		}

		// With both inputs blank, the blank localised value, possibly null, is returned.
		if (string.IsNullOrWhiteSpace(internalToken))
		{
			return localizedValue;
		}

		// Tokens are lower-cased first, so these cases match any capitalisation.
		switch (internalToken.ToLowerInvariant())
		{
			case "$system_security_low;": return "Low";
			case "$system_security_medium;": return "Medium";
			case "$system_security_high;": return "High";
			case "$galaxy_map_info_state_anarchy;": return "Anarchy";
			case "$galaxy_map_info_state_lawless;": return "Lawless";
			default:
				return NormalizeTokenFallback(internalToken);
		}
	}

	internal static string NormalizeTokenValue(string localizedValue, string internalToken, Dictionary<string, string> map)
	{
		if (!string.IsNullOrWhiteSpace(localizedValue))
		{
			return localizedValue;
		}

		if (string.IsNullOrWhiteSpace(internalToken))
		{
			return localizedValue;
		}

		// An exact key lookup is tried first, then a case-insensitive scan of the whole map,
		// before decoding the token.
		if (map.TryGetValue(internalToken, out string exact))
		{
			return exact;
		}

		foreach (KeyValuePair<string, string> kvp in map)
		{
			if (string.Equals(kvp.Key, internalToken, StringComparison.OrdinalIgnoreCase))
			{
				return kvp.Value;
			}
		}

		return NormalizeTokenFallback(internalToken);
	}

	/// <summary>
	/// Example: "$Economy_Tourism;" has its last underscore at index 8 and length 17, so raw =
	/// Substring(9, 7) = "Tourism".
	/// </summary>
	internal static string NormalizeTokenFallback(string token)
	{
		if (string.IsNullOrWhiteSpace(token))
		{
			return token;
		}

		// Typical token format: $Economy_Tourism; or $Government_Prison_Colony;
		if (!token.StartsWith("$", StringComparison.Ordinal) || !token.EndsWith(";", StringComparison.Ordinal))
		{
			return token;
		}

		int lastUnderscore = token.LastIndexOf('_');
		// Returns the token unchanged when there is no underscore or nothing between it and the
		// trailing ";", as in "$Economy_;".
		if (lastUnderscore < 0 || lastUnderscore + 1 >= token.Length - 1)
		{
			return token;
		}

		string raw = token.Substring(lastUnderscore + 1, token.Length - lastUnderscore - 2);
		if (string.IsNullOrWhiteSpace(raw))
		{
			return token;
		}

		// A single-part "PrisonColony" name gets its space restored; other names are only
		// capitalised, so "TOURISM" becomes "Tourism".
		if (raw.Equals("PrisonColony", StringComparison.OrdinalIgnoreCase))
		{
			return "Prison Colony";
		}

		return char.ToUpperInvariant(raw[0]) + raw.Substring(1).ToLowerInvariant();
	}
}
