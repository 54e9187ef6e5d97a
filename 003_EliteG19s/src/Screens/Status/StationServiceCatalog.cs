/*
 * Turns one station's service data into a deduplicated, ordered list of StationServiceEntry
 * values, then picks which of them get icons. GetServices passes each reported service name
 * through AddService, then adds synthetic "Market", "Shipyard" and "Outfitting" names when the
 * station carries those objects. AddService normalizes each name, drops it if it is in the ignore
 * set, and resolves it to a catalog definition through a case-insensitive alias dictionary built
 * once from the static table. It also skips any canonical name already seen. The result puts
 * Market, Shipyard and Outfitting first, with everything else in arrival order, and GetIconEntries
 * later keeps one entry per icon type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EDDBInfo;
using EDDBInfo.Models.Spansh;

namespace EliteG19s.Screens.Status
{
    internal static class StationServiceCatalog
    {
        /// <summary>
        /// Used as the fallback priority for names with no definition and as the threshold for the
        /// last StationServiceEntry argument: only defined services below 9 set that flag.
        /// </summary>
        private const int DefaultPriority = 9;

        /// <summary>
        /// Each entry gives the canonical name, icon, tooltip and priority, then the aliases it is
        /// matched by; every entry lists its canonical name among its aliases. Several entries
        /// share an icon type (Tuning and Workshop both use Engineer, five use Unknown), so
        /// GetIconEntries shows only the first of each group.
        /// </summary>
        private static readonly IReadOnlyList<Definition> definitions = new[]
        {
            new Definition("Market", IconType.Market, "Market", 0, "Market", "Commodity market"),
            new Definition("Shipyard", IconType.Shipyard, "Shipyard", 4, "Shipyard"),
            new Definition("Outfitting", IconType.Outfitting, "Outfitting", 4, "Outfitting"),
            new Definition("Restock", IconType.Restock, "Restock", 2, "Restock", "Rearm"),
            new Definition("Bartender", IconType.Bartender, "Bartender", DefaultPriority, "Bartender"),
            new Definition("Concourse", IconType.Unknown, "Concourse", DefaultPriority, "Concourse"),
            new Definition("Contacts", IconType.Unknown, "Contacts", DefaultPriority, "Contacts"),
            new Definition("Crew Lounge", IconType.CrewLounge, "Crew lounge", DefaultPriority, "Crew Lounge", "Crew lounge"),
            new Definition("Fleet Carrier Management", IconType.CarrierServices, "Fleet Carrier Management", DefaultPriority, "Fleet Carrier Management", "Fleet carrier administration", "Fleet carrier services", "Fleet carrier vendor"),
            new Definition("Frontline Solutions", IconType.FrontlineSolutions, "Frontline Solutions", DefaultPriority, "Frontline Solutions"),
            new Definition("Material trader", IconType.Unknown, "Material trader", 3, "Material trader"),
            new Definition("Missions", IconType.Missions, "Missions", DefaultPriority, "Missions"),
            new Definition("Pioneer Supplies", IconType.PioneerSupplies, "Pioneer Supplies", DefaultPriority, "Pioneer Supplies"),
            new Definition("Powerplay", IconType.PowerContact, "Powerplay", DefaultPriority, "Powerplay", "Power contact"),
            new Definition("Redemption Office", IconType.RedemptionOffice, "Redemption office", DefaultPriority, "Redemption Office", "Redemption office"),
            new Definition("Refuel", IconType.Refuel, "Refuel", 2, "Refuel"),
            new Definition("Repair", IconType.Repair, "Repair", 2, "Repair"),
            new Definition("Search and Rescue", IconType.SearchAndRescue, "Search and rescue", DefaultPriority, "Search and Rescue", "Search and rescue"),
            new Definition("System Colonisation", IconType.SystemColonisation, "System colonisation", DefaultPriority, "System Colonisation", "System colonisation"),
            new Definition("Construction Services", IconType.Unknown, "Construction services", DefaultPriority, "Construction Services", "Construction services"),
            new Definition("Refinery Contact", IconType.RefineryContact, "Refinery contact", DefaultPriority, "Refinery Contact", "Refinery contact"),
            new Definition("Technology Broker", IconType.TechnologyBroker, "Technology broker", 3, "Technology Broker", "Technology broker"),
            new Definition("Tuning", IconType.Engineer, "Tuning", DefaultPriority, "Tuning"),
            new Definition("Universal Cartographics", IconType.UniversalCartographicsService, "Universal Cartographics", 4, "Universal Cartographics"),
            new Definition("Vendors", IconType.Unknown, "Vendors", DefaultPriority, "Vendors"),
            new Definition("Vista Genomics", IconType.VistaGenomics, "Vista Genomics", 4, "Vista Genomics"),
            new Definition("Workshop", IconType.Engineer, "Workshop", 5, "Workshop"),
            new Definition("Black Market", IconType.BlackMarket, "Black Market", 4, "Black Market"),
            new Definition("Apex Interstellar", IconType.ApexInterstellarTravel, "Apex Interstellar", DefaultPriority, "Apex Interstellar", "Apex Interstellar Transport"),
            new Definition("Interstellar Factors Contact", IconType.InterstellarFactors, "Interstellar Factors Contact", 3, "Interstellar Factors Contact", "Interstellar factors"),
        };

        /// <summary>
        /// Must stay declared after definitions: static field initializers run in textual order, so
        /// moving this above would make CreateDefinitionsByAlias iterate a null table.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, Definition> definitionsByAlias = CreateDefinitionsByAlias();

        /// <summary>
        /// Matched against the normalized name, ignoring case; an ignored name is dropped before it
        /// can claim an identity in the seen set.
        /// </summary>
        private static readonly ISet<string> ignoredServices = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Dock",
            "Autodock",
            "Flight Controller",
            "Livery",
            "Missions Generated",
            "Shop",
            "Squadron Bank",
            "Station Operations",
            "Station Menu",
        };

        /// <summary>
        /// Returns an empty array for a null station. sourceOrder counts every candidate, including
        /// ones AddService drops, so gaps are possible; only relative order matters for the final
        /// sort.
        /// </summary>
        internal static IReadOnlyList<StationServiceEntry> GetServices(Station station)
        {
            if (station is null)
            {
                return Array.Empty<StationServiceEntry>();
            }

            var services = new List<StationServiceEntry>();
            // Holds canonical names, so different aliases of one service, such as "Rearm" and
            // "Restock", count as one identity.
            var seenIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sourceOrder = 0;

            if (station.Services is not null)
            {
                foreach (var service in station.Services)
                {
                    AddService(services, seenIdentities, service, sourceOrder++);
                }
            }

            // The synthetic names come after the reported list, so a "Market" already reported
            // keeps its earlier sourceOrder and this one is discarded as a duplicate.
            if (station.Market is not null)
            {
                AddService(services, seenIdentities, "Market", sourceOrder++);
            }

            if (station.Shipyard is not null)
            {
                AddService(services, seenIdentities, "Shipyard", sourceOrder++);
            }

            if (station.Outfitting is not null)
            {
                AddService(services, seenIdentities, "Outfitting", sourceOrder++);
            }

            // Example: reported ["Refuel", "Outfitting", "Market"] gets source orders 0, 1, 2 and
            // primary ranks 3, 2, 0, so the result is Market, Outfitting, Refuel.
            return services.OrderBy(GetPrimaryServiceOrder).ThenBy(service => service.SourceOrder).ToArray();
        }

        /// <summary>
        /// Ranks by icon type rather than by name; unrecognised names get IconType.Unknown and fall
        /// into rank 3 with every other service.
        /// </summary>
        private static int GetPrimaryServiceOrder(StationServiceEntry service)
        {
            return service.IconType switch
            {
                IconType.Market => 0,
                IconType.Shipyard => 1,
                IconType.Outfitting => 2,
                _ => 3,
            };
        }

        internal static IReadOnlyList<IconType> GetIconTypes(IReadOnlyList<StationServiceEntry> services)
        {
            return GetIconEntries(services).Select(service => service.IconType).ToArray();
        }

        internal static IReadOnlyList<StationServiceEntry> GetIconEntries(IReadOnlyList<StationServiceEntry> services)
        {
            // Null or empty input yields an empty array rather than null.
            if (services is null || services.Count == 0)
            {
                return Array.Empty<StationServiceEntry>();
            }

            var entries = new List<StationServiceEntry>();
            var unknownEntries = new List<StationServiceEntry>();
            var addedTypes = new HashSet<IconType>();
            for (var i = 0; i < services.Count; i++)
            {
                var service = services[i];
                // addedTypes.Add returns false for a repeated icon type, so only the first entry
                // of each type survives, and this includes Unknown. For entries that all report
                // HasIcon, the input [Market, Tuning, Workshop, Vendors, Contacts] gives Market,
                // Tuning, Vendors.
                if (service is not null && service.HasIcon && addedTypes.Add(service.IconType))
                {
                    if (service.IconType == IconType.Unknown)
                    {
                        unknownEntries.Add(service);
                    }
                    else
                    {
                        entries.Add(service);
                    }
                }
            }

            // The single surviving Unknown entry, if any, is moved behind all known icons, while
            // the others keep their input order.
            return entries.Concat(unknownEntries).ToArray();
        }

        private static IReadOnlyDictionary<string, Definition> CreateDefinitionsByAlias()
        {
            var result = new Dictionary<string, Definition>(StringComparer.OrdinalIgnoreCase);
            foreach (var definition in definitions)
            {
                foreach (var alias in definition.Aliases)
                {
                    // Blank aliases are skipped and the rest are trimmed. A later alias that
                    // matches an earlier one, ignoring case, overwrites it, which is harmless
                    // within one definition such as "Crew Lounge" and "Crew lounge".
                    if (!string.IsNullOrWhiteSpace(alias))
                    {
                        result[alias.Trim()] = definition;
                    }
                }
            }

            return result;
        }

        private static void AddService(
            ICollection<StationServiceEntry> services,
            ISet<string> seenIdentities,
            string serviceName,
            int sourceOrder)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                return;
            }

            // The ignore check and the alias lookup both use the normalized form, so both lists
            // must contain names as NormalizeName produces them.
            var normalizedName = StationServiceNormalizer.NormalizeName(serviceName);
            if (ignoredServices.Contains(normalizedName))
            {
                return;
            }

            // On a miss, definition stays null and the entry falls back to the normalized name,
            // Unknown icon, the name as its tooltip, and DefaultPriority.
            definitionsByAlias.TryGetValue(normalizedName, out var definition);
            var canonicalName = definition?.CanonicalName ?? normalizedName;
            // The first occurrence wins and keeps its sourceOrder; for ["Rearm", "Restock"], one
            // Restock entry with order 0 is added.
            if (!seenIdentities.Add(canonicalName))
            {
                return;
            }

            // For the last argument, Market (0) and Refuel (2) get true, while Bartender (9) and
            // any unknown name get false.
            services.Add(new StationServiceEntry(
                definition?.CanonicalName ?? normalizedName,
                definition?.IconType ?? IconType.Unknown,
                definition?.Tooltip ?? normalizedName,
                definition?.Priority ?? DefaultPriority,
                sourceOrder,
                definition is not null && definition.Priority < DefaultPriority));
        }

        private sealed class Definition
        {
            internal Definition(
                string canonicalName,
                IconType iconType,
                string tooltip,
                int priority,
                params string[] aliases)
            {
                CanonicalName = canonicalName;
                IconType = iconType;
                Tooltip = tooltip;
                Priority = priority;
                // The params array is null only if a caller passes null explicitly; the fallback
                // keeps the alias loop in CreateDefinitionsByAlias from throwing.
                Aliases = aliases ?? Array.Empty<string>();
            }

            internal string CanonicalName { get; }

            internal IconType IconType { get; }

            internal string Tooltip { get; }

            internal int Priority { get; }

            internal IReadOnlyList<string> Aliases { get; }
        }
    }
}
