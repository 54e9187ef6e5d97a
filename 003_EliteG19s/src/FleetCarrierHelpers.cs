using System.Text.RegularExpressions;

namespace EliteG19s
{
    /// <summary>
    /// Splits a carrier's name as the game shows it ("MY CARRIER X9X-X9X", "Fleet Carrier X9X-X9X" or
    /// just the call sign) into the name part and the call sign (three letters or digits, a dash, three more).
    /// </summary>
    public static class FleetCarrierHelpers
    {
        private static readonly Regex CarrierName = new(@"^(.*?)\s*\b([A-Z0-9]{3}-[A-Z0-9]{3})\s*$", RegexOptions.Compiled);

        /// <summary>False, with a null code and the name unchanged, when the name carries no call sign.</summary>
        public static bool MatchFleetCarrierName(string name, out string carrierCode, out string carrierName)
        {
            var match = name == null ? Match.Empty : CarrierName.Match(name);
            carrierCode = match.Success ? match.Groups[2].Value : null;
            carrierName = match.Success ? match.Groups[1].Value.Trim() : name;
            return match.Success;
        }

        /// <summary>(name without the call sign, call sign); the code is null when there is none.</summary>
        public static (string, string) MatchFleetCarrierName(this string name)
        {
            MatchFleetCarrierName(name, out var code, out var carrierName);
            return (carrierName, code);
        }

        /// <summary>Squadron carriers carry their call sign the same way.</summary>
        public static (string, string) MatchSquadronCarrierName(string carrierName) => MatchFleetCarrierName(carrierName);
    }
}
