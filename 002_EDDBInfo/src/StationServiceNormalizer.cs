/*
 * Maps station service names from several sources onto one vocabulary using a case-insensitive
 * alias table built once when the type is first used. NormalizeName resolves one name, Normalize
 * applies it to a list and removes repeats, NormalizeCapiServices first keeps only services whose
 * status is "ok", and NormalizeSystemStations rewrites the Services list of every station on a
 * system and on its bodies.
 */
using System;
using System.Collections.Generic;
using EDDBInfo.Models.Spansh;

namespace EDDBInfo
{
    /// <summary>
    /// Normalizes station service names into one canonical vocabulary.
    /// </summary>
    public static class StationServiceNormalizer
    {
        /// <summary>
        /// Keys compare ignoring case, so "COMMODITIES" and "commodities" both resolve to "Market".
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> canonicalNames = CreateCanonicalNames();

        /// <summary>
        /// Blank or null input returns null. Otherwise the trimmed name is looked up, and unknown
        /// names come back trimmed but otherwise unchanged: "  crewlounge " becomes "Crew Lounge"
        /// while "Docking Bay" stays "Docking Bay".
        /// </summary>
        public static string? NormalizeName(string? serviceName)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                return null;
            }

            string normalized = serviceName.Trim();
            return canonicalNames.TryGetValue(normalized, out string? canonicalName)
                ? canonicalName
                : normalized;
        }

        /// <summary>
        /// Null input gives an empty array. Keeps first-seen order and drops blank entries; repeats
        /// are judged on the canonical form ignoring case, so ["Rearm", "restock", "Foo", "FOO"]
        /// gives ["Restock", "Foo"].
        /// </summary>
        public static IReadOnlyList<string> Normalize(IEnumerable<string>? serviceNames)
        {
            if (serviceNames == null)
            {
                return Array.Empty<string>();
            }

            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string serviceName in serviceNames)
            {
                string? canonical = NormalizeName(serviceName);
                if (!string.IsNullOrEmpty(canonical) && seen.Add(canonical))
                {
                    result.Add(canonical);
                }
            }

            return result;
        }

        /// <summary>
        /// Only entries whose value equals "ok" ignoring case are kept; any other or null status
        /// drops the service. Keys are then normalized, so {"commodities": "ok", "shipyard":
        /// "unavailable"} yields ["Market"].
        /// </summary>
        public static IReadOnlyList<string> NormalizeCapiServices(IEnumerable<KeyValuePair<string, string>>? serviceStatuses)
        {
            if (serviceStatuses == null)
            {
                return Array.Empty<string>();
            }

            var result = new List<string>();
            foreach (KeyValuePair<string, string> serviceStatus in serviceStatuses)
            {
                if (string.Equals(serviceStatus.Value, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(serviceStatus.Key);
                }
            }

            return Normalize(result);
        }

        /// <summary>
        /// Edits the system in place; a null system, null station list, null body list or null body
        /// is skipped without error.
        /// </summary>
        public static void NormalizeSystemStations(StarSystem? system)
        {
            if (system == null)
            {
                return;
            }

            if (system.Stations != null)
            {
                foreach (Station station in system.Stations)
                {
                    NormalizeStation(station);
                }
            }

            if (system.Bodies == null)
            {
                return;
            }

            foreach (Body body in system.Bodies)
            {
                if (body?.Stations == null)
                {
                    continue;
                }

                foreach (Station station in body.Stations)
                {
                    NormalizeStation(station);
                }
            }
        }

        /// <summary>
        /// Replaces Services with a new normalized list instead of editing the old one; a null
        /// station or null Services is left as is.
        /// </summary>
        private static void NormalizeStation(Station? station)
        {
            if (station?.Services != null)
            {
                station.Services = new List<string>(Normalize(station.Services));
            }
        }

        /// <summary>
        /// Because the dictionary ignores case, lowercase aliases such as "bartender" land on the
        /// same key as their canonical name and simply overwrite it with the same value.
        /// </summary>
        private static IReadOnlyDictionary<string, string> CreateCanonicalNames()
        {
            // Known aliases are mapped once here instead of being repeated by each client.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            AddAliases(result, "Apex Interstellar", "Apex Interstellar Transport", "apexinterstellar");
            AddAliases(result, "Autodock");
            AddAliases(result, "Bartender", "bartender");
            AddAliases(result, "Black Market");
            AddAliases(result, "Construction Services", "Construction services");
            AddAliases(result, "Contacts", "contacts");
            AddAliases(result, "Crew Lounge", "Crew lounge", "crewlounge");
            AddAliases(result, "Dock", "dock");
            AddAliases(result, "Fleet Carrier Fuel");
            AddAliases(result, "Fleet Carrier Management", "Fleet carrier administration", "Fleet carrier services", "Fleet carrier vendor");
            AddAliases(result, "Flight Controller");
            AddAliases(result, "Frontline Solutions", "frontlinesolutions");
            AddAliases(result, "Interstellar Factors Contact", "Interstellar factors");
            AddAliases(result, "Livery", "livery");
            AddAliases(result, "Market", "Commodity market", "commodities");
            AddAliases(result, "Missions");
            AddAliases(result, "Missions Generated");
            AddAliases(result, "Outfitting", "outfitting");
            AddAliases(result, "Pioneer Supplies", "pioneersupplies");
            AddAliases(result, "Powerplay", "powerplay", "Power contact");
            AddAliases(result, "Redemption Office", "Redemption office");
            AddAliases(result, "Refinery Contact", "Refinery contact");
            AddAliases(result, "Refuel", "refuel");
            AddAliases(result, "Repair", "repair");
            AddAliases(result, "Restock", "Rearm", "rearm");
            AddAliases(result, "Search and Rescue", "Search and rescue", "searchrescue");
            AddAliases(result, "Shipyard", "shipyard");
            AddAliases(result, "Shop", "shop");
            AddAliases(result, "Social Space", "socialspace");
            AddAliases(result, "Squadron Bank");
            AddAliases(result, "Station Menu", "stationmenu");
            AddAliases(result, "Station Operations");
            AddAliases(result, "System Colonisation", "System colonisation", "registeringcolonisation");
            AddAliases(result, "Technology Broker", "Technology broker");
            AddAliases(result, "Tuning", "engineer");
            AddAliases(result, "Universal Cartographics", "exploration");
            AddAliases(result, "Vista Genomics", "vistagenomics");
            AddAliases(result, "Workshop");

            return result;
        }

        /// <summary>
        /// The canonical name always maps to itself. Aliases are trimmed and blank ones skipped,
        /// and the indexer overwrites rather than throws, so a key registered by a later call wins.
        /// </summary>
        private static void AddAliases(IDictionary<string, string> result, string canonicalName, params string[] aliases)
        {
            result[canonicalName] = canonicalName;
            foreach (string alias in aliases)
            {
                if (!string.IsNullOrWhiteSpace(alias))
                {
                    result[alias.Trim()] = canonicalName;
                }
            }
        }
    }
}
