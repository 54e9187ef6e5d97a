namespace EliteG19s.Exobiology
{
    public static class ExobiologyValues
    {
        /// <summary>
        /// Builds the set of genus codexes that resolution accepts, mapping each key to itself so a
        /// case-insensitive lookup returns the stored casing. For example,
        /// "$CODEX_ENT_OSSEUS_GENUS_NAME;" finds "$Codex_Ent_Osseus_Genus_Name;". It reads
        /// GenusColonyRanges and GenusValueRanges, so it can only run after both are initialized.
        /// </summary>
        private static IReadOnlyDictionary<string, string> BuildCanonicalGenusCodexes()
        {
            Dictionary<string, string> canonicalCodexes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Colony ranges are keyed by journal genus codexes.
            foreach (string genusCodex in GenusColonyRanges.Keys)
            {
                // Indexer assignment rather than Add, so a key found in both tables, or differing
                // only in case, overwrites instead of throwing.
                canonicalCodexes[genusCodex] = genusCodex;
            }

            // Genus value ranges duplicate some codexes currently; include them without disturbing aliases.
            foreach (string genusCodex in GenusValueRanges.Keys)
            {
                // For a key already added from the colony table, this replaces the stored value
                // with this table's spelling. Vents and Ingensradices appear only in the colony
                // table and keep their entries from the first loop.
                canonicalCodexes[genusCodex] = genusCodex;
            }

            return canonicalCodexes;
        }

        /// <summary>
        /// Normalizes a genus codex to the canonical key used by both genus tables, ignoring
        /// surrounding whitespace and letter case. Null, empty or whitespace input returns false
        /// with an empty out value. An unknown codex also returns false, but its out value ends up
        /// null, because each failed TryGetValue writes default.
        /// </summary>
        public static bool TryResolveGenusCodex(string? genusCodex, out string canonicalGenusCodex)
        {
            canonicalGenusCodex = string.Empty;

            if (string.IsNullOrWhiteSpace(genusCodex))
            {
                return false;
            }

            string trimmedCodex = genusCodex.Trim();
            // Aliases are checked first, so the Clepeus spellings and the double-semicolon forms
            // map to the Clypeus key. On a miss the out value is null until the next lookup
            // overwrites it.
            if (GenusAliases.TryGetValue(trimmedCodex, out canonicalGenusCodex!))
            {
                return true;
            }

            // Returns the stored key, not the input, so "$codex_ent_tubus_genus_name;" comes back
            // as "$Codex_Ent_Tubus_Genus_Name;".
            return CanonicalGenusCodexes.TryGetValue(trimmedCodex, out canonicalGenusCodex!);
        }

        /// <summary>
        /// Credits per species codex. No comparer is passed, so keys must match exactly, case
        /// included. Collection initializers call Add, so a repeated key would throw when the class
        /// first initializes and leave every member unusable.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, long> SpeciesValues = new Dictionary<string, long>
        {
            // Aleoids
            { "$Codex_Ent_Aleoids_01_Name;", 7252500 },  // Aleoida Gravis
            { "$Codex_Ent_Aleoids_02_Name;", 6284600 },  // Aleoida Laminiae
            { "$Codex_Ent_Aleoids_03_Name;", 3385200 },  // Aleoida Arcus
            { "$Codex_Ent_Aleoids_04_Name;", 3385200 },  // Aleoida Spica
            { "$Codex_Ent_Aleoids_05_Name;", 12934900 }, // Aleoida Coronamus

            // Bacterial
            { "$Codex_Ent_Bacterial_01_Name;", 1000000 }, // Bacterium Aurasus
            { "$Codex_Ent_Bacterial_02_Name;", 5289900 }, // Bacterium Cerbrus
            { "$Codex_Ent_Bacterial_03_Name;", 4934500 }, // Bacterium Omentum
            { "$Codex_Ent_Bacterial_04_Name;", 1000000 }, // Bacterium Verrata
            { "$Codex_Ent_Bacterial_05_Name;", 1000000 }, // Bacterium Volu
            { "$Codex_Ent_Bacterial_06_Name;", 1658500 }, // Bacterium Alcyoneum
            { "$Codex_Ent_Bacterial_07_Name;", 1949000 },
            { "$Codex_Ent_Bacterial_08_Name;", 8418000 }, // Bacterium ScopuAstrum
            { "$Codex_Ent_Bacterial_09_Name;", 7774700 }, // Bacterium Tela
            { "$Codex_Ent_Bacterial_10_Name;", 1152500 }, // Bacterium Acies
            { "$Codex_Ent_Bacterial_11_Name;", 4638900 }, // Bacterium Nebulus
            { "$Codex_Ent_Bacterial_12_Name;", 1689800 }, // Bacterium Vesicula
            { "$Codex_Ent_Bacterial_13_Name;", 3897000 }, // Bacterium Informem

            // Cactoid
            { "$Codex_Ent_Cactoid_01_Name;", 3667600 },  // Cactoida Peperatis
            { "$Codex_Ent_Cactoid_02_Name;", 2483600 },  // Cactoida Lapis
            { "$Codex_Ent_Cactoid_03_Name;", 16202800 }, // Cactoida Pullulanta
            { "$Codex_Ent_Cactoid_04_Name;", 3667600 },  // Cactoida Vermis
            { "$Codex_Ent_Cactoid_05_Name;", 2483600 },  // Cactoida Cortexum

            // Clypeus
            { "$Codex_Ent_Clypeus_01_Name;", 8418000 },  // Clypeus Speculumi
            { "$Codex_Ent_Clypeus_02_Name;", 11873200 }, // Clypeus Lacrimam
            { "$Codex_Ent_Clypeus_03_Name;", 16202800 }, // Clypeus Margaritus

            // Conchas
            { "$Codex_Ent_Conchas_01_Name;", 4572400 },  // Conchas Aureliae
            { "$Codex_Ent_Conchas_02_Name;", 7774700 },  // Conchas Renibus
            { "$Codex_Ent_Conchas_03_Name;", 2352400 },  // Conchas Biconcavis
            { "$Codex_Ent_Conchas_04_Name;", 16777215 }, // Conchas Eldibus

            // Electricae
            { "$Codex_Ent_Electricae_01_Name;", 6284600 }, // Electricae Pluma
            { "$Codex_Ent_Electricae_02_Name;", 6284600 }, // Electricae Radialem

            // Fonticulus
            { "$Codex_Ent_Fonticulus_01_Name;", 19010800 }, // Fonticulua Campestris
            { "$Codex_Ent_Fonticulus_02_Name;", 1000000 },  // Fonticulua Digitos
            { "$Codex_Ent_Fonticulus_03_Name;", 5727600 },  // Fonticulua Lapida
            { "$Codex_Ent_Fonticulus_04_Name;", 3111000 },  // Fonticulua Segmentatus
            { "$Codex_Ent_Fonticulus_05_Name;", 20000000 }, // Fonticulua Upupam
            { "$Codex_Ent_Fonticulus_06_Name;", 1804100 },  // Fonticulua Fluctus

            // Shrubs
            { "$Codex_Ent_Shrubs_01_Name;", 1808900 },  // Frutexa Flabellum
            { "$Codex_Ent_Shrubs_02_Name;", 7774700 },  // Frutexa Sponsae
            { "$Codex_Ent_Shrubs_03_Name;", 1632500 },  // Frutexa Acus
            { "$Codex_Ent_Shrubs_04_Name;", 10326000 }, // Frutexa Metallicum
            { "$Codex_Ent_Shrubs_05_Name;", 1632500 },  // Frutexa Collum
            { "$Codex_Ent_Shrubs_06_Name;", 5988000 },  // Frutexa Fera
            { "$Codex_Ent_Shrubs_07_Name;", 1639800 },  // Frutexa Flammasis

            // Fumerolas
            { "$Codex_Ent_Fumerolas_01_Name;", 6284600 },  // Fumerola Extremus
            { "$Codex_Ent_Fumerolas_02_Name;", 16202800 }, // Fumerola Nitris
            { "$Codex_Ent_Fumerolas_03_Name;", 7500900 },  // Fumerola Aquatis
            { "$Codex_Ent_Fumerolas_04_Name;", 6284600 },  // Fumerola Carbosis

            // Fungoids
            { "$Codex_Ent_Fungoids_01_Name;", 1670100 }, // Fungoida Bullarum
            { "$Codex_Ent_Fungoids_02_Name;", 2680300 }, // Fungoida Gelata
            { "$Codex_Ent_Fungoids_03_Name;", 3703200 }, // Fungoida Setisis
            { "$Codex_Ent_Fungoids_04_Name;", 3330300 }, // Fungoida Stabitis

            // Osseus
            { "$Codex_Ent_Osseus_01_Name;", 4027800 },  // Osseus Fractus
            { "$Codex_Ent_Osseus_02_Name;", 12934900 }, // Osseus Spiralis
            { "$Codex_Ent_Osseus_03_Name;", 2404700 },  // Osseus Discus
            { "$Codex_Ent_Osseus_04_Name;", 3156300 },  // Osseus Pumice
            { "$Codex_Ent_Osseus_05_Name;", 1483000 },  // Osseus Pellebantus
            { "$Codex_Ent_Osseus_06_Name;", 9739000 },  // Osseus Cornibus

            // Recepta
            { "$Codex_Ent_Recepta_01_Name;", 12934900 }, // Recepta Deltahedronix
            { "$Codex_Ent_Recepta_02_Name;", 16202800 }, // Recepta Conditivus
            { "$Codex_Ent_Recepta_03_Name;", 14313700 }, // Recepta Umbrux

            // Stratum
            { "$Codex_Ent_Stratum_01_Name;", 2448900 },  // Stratum Excutitus
            { "$Codex_Ent_Stratum_02_Name;", 1362000 },  // Stratum Limaxus 
            { "$Codex_Ent_Stratum_03_Name;", 2788300 },  // Stratum Frigus
            { "$Codex_Ent_Stratum_04_Name;", 2448900 },  // Stratum Laminamus
            { "$Codex_Ent_Stratum_05_Name;", 1362000 },  // Stratum Tectonicas
            { "$Codex_Ent_Stratum_06_Name;", 16202800 }, // Stratum Araneamus
            { "$Codex_Ent_Stratum_07_Name;", 19010800 }, // Stratum Paleas
            { "$Codex_Ent_Stratum_08_Name;", 2637500 },  // Stratum Cucumisis

            // Tubus
            { "$Codex_Ent_Tubus_01_Name;", 2415500 },  // Tubus Sororibus
            { "$Codex_Ent_Tubus_02_Name;", 5727600 },  // Tubus Conifer
            { "$Codex_Ent_Tubus_03_Name;", 11873200 }, // Tubus Rosarium
            { "$Codex_Ent_Tubus_04_Name;", 2637500 },  // Tubus Cavas
            { "$Codex_Ent_Tubus_05_Name;", 7774700 },  // Tubus Compagibus

            // Tussocks
            { "$Codex_Ent_Tussocks_01_Name;", 5853800 },  // Tussock Pennatis
            { "$Codex_Ent_Tussocks_02_Name;", 3227700 },  // Tussock Catena
            { "$Codex_Ent_Tussocks_03_Name;", 1849000 },  // Tussock Ventusa
            { "$Codex_Ent_Tussocks_04_Name;", 1766600 },  // Tussock Pilosa
            { "$Codex_Ent_Tussocks_05_Name;", 1766600 },  // Tussock Capillum
            { "$Codex_Ent_Tussocks_06_Name;", 1000000 },  // Tussock Pellis
            { "$Codex_Ent_Tussocks_07_Name;", 4447100 },  // Tussock Cultro
            { "$Codex_Ent_Tussocks_08_Name;", 3252500 },  // Tussock Divisa
            { "$Codex_Ent_Tussocks_09_Name;", 1000000 },  // Tussock Serrati
            { "$Codex_Ent_Tussocks_10_Name;", 1766600 },  // Tussock Albata
            { "$Codex_Ent_Tussocks_11_Name;", 3472400 },  // Tussock Caputus
            { "$Codex_Ent_Tussocks_12_Name;", 7774700 },  // Tussock Stigmasis
            { "$Codex_Ent_Tussocks_13_Name;", 19010800 }, // Tussock Triticum
            { "$Codex_Ent_Tussocks_14_Name;", 14313700 }, // Tussock Virgam
            { "$Codex_Ent_Tussocks_15_Name;", 7025800 },  // Tussock Ignis

            // Sphere
            { "$Codex_Ent_Sphere_Name;", 1499900 },
            { "$Codex_Ent_SphereABCD_01_Name;", 1499900 },
            { "$Codex_Ent_SphereABCD_02_Name;", 1499900 },
            { "$Codex_Ent_SphereABCD_03_Name;", 1499900 },
            { "$Codex_Ent_SphereEFGH_01_Name;", 1499900 },
            { "$Codex_Ent_SphereEFGH_02_Name;", 1499900 },
            { "$Codex_Ent_SphereEFGH_03_Name;", 1499900 },
            { "$Codex_Ent_SphereEFGH_Name;", 1499900 },

            // Seed
            { "$Codex_Ent_Seed_Name;", 1593700 },
            { "$Codex_Ent_SeedABCD_01_Name;", 1593700 },
            { "$Codex_Ent_SeedABCD_02_Name;", 1593700 },
            { "$Codex_Ent_SeedABCD_03_Name;", 1593700 },
            { "$Codex_Ent_SeedEFGH_01_Name;", 1593700 },
            { "$Codex_Ent_SeedEFGH_02_Name;", 1593700 },
            { "$Codex_Ent_SeedEFGH_03_Name;", 1593700 },
            { "$Codex_Ent_SeedEFGH_Name;", 1593700 },

            // Tube
            { "$Codex_Ent_Tube_Name;", 1514500 },
            { "$Codex_Ent_TubeABCD_01_Name;", 1514500 },
            { "$Codex_Ent_TubeABCD_02_Name;", 1514500 },
            { "$Codex_Ent_TubeABCD_03_Name;", 1514500 },
            { "$Codex_Ent_TubeEFGH_01_Name;", 1514500 },
            { "$Codex_Ent_TubeEFGH_02_Name;", 1514500 },
            { "$Codex_Ent_TubeEFGH_03_Name;", 1514500 },
            { "$Codex_Ent_TubeEFGH_Name;", 1514500 },

            // Other
            { "$Codex_Ent_Ground_Struct_Ice_Name;", 1628800 },
            { "$Codex_Ent_Cone_Name;", 1471900 },
            { "$Codex_Ent_Vents_Name;", 1628800 },
            { "$Codex_Ent_Ingensradices_Unicus_Name;", 119037 },
        };

        /// <summary>
        /// Exact lookup with no trimming or alias step. A missing codex returns false with value 0.
        /// </summary>
        public static bool TryGetValue(string speciesCodex, out long value)
        {
            return SpeciesValues.TryGetValue(speciesCodex, out value);
        }

        /// <summary>
        /// Minimum and maximum species value per genus, compared case-insensitively. For example,
        /// Fonticulus spans 1000000 to 20000000, the lowest and highest Fonticulus rows in
        /// SpeciesValues. Entries with equal bounds, such as Electricae at 6284600, describe one
        /// fixed value.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, (long Minimum, long Maximum)> GenusValueRanges = new Dictionary<string, (long Minimum, long Maximum)>(StringComparer.OrdinalIgnoreCase)
        {
            { "$Codex_Ent_Fonticulus_Genus_Name;", (1000000, 20000000) },
            { "$Codex_Ent_Bacterial_Genus_Name;", (1000000, 8418000) },
            { "$Codex_Ent_Cactoid_Genus_Name;", (2483600, 16202800) },
            { "$Codex_Ent_Tussocks_Genus_Name;", (1000000, 19010800) },
            { "$Codex_Ent_Stratum_Genus_Name;", (1362000, 19010800) },
            { "$Codex_Ent_Conchas_Genus_Name;", (2352400, 16777215) },
            { "$Codex_Ent_Clypeus_Genus_Name;", (8418000, 16202800) },
            { "$Codex_Ent_Tubus_Genus_Name;", (2415500, 11873200) },
            { "$Codex_Ent_Osseus_Genus_Name;", (1483000, 12934900) },
            { "$Codex_Ent_Recepta_Genus_Name;", (12934900, 16202800) },
            { "$Codex_Ent_Shrubs_Genus_Name;", (1632500, 10326000) },
            { "$Codex_Ent_Aleoids_Genus_Name;", (3385200, 12934900) },
            { "$Codex_Ent_Electricae_Genus_Name;", (6284600, 6284600) },
            { "$Codex_Ent_Fungoids_Genus_Name;", (1670100, 3703200) },
            { "$Codex_Ent_Fumerolas_Genus_Name;", (6284600, 16202800) },
            { "$Codex_Ent_Sphere_Name;", (1499900, 1499900) },
            { "$Codex_Ent_Brancae_Name;", (1593700, 1593700) },
            { "$Codex_Ent_Tube_Name;", (1514500, 1514500) },
            { "$Codex_Ent_Ground_Struct_Ice_Name;", (1628800, 1628800) },
            { "$Codex_Ent_Cone_Name;", (1471900, 1471900) },
        };

        /// <summary>
        /// Colony range in metres per genus. No comparer is given, so keys are case-sensitive;
        /// lookups go through TryResolveGenusCodex to get the exact stored casing. This table has
        /// two keys the value-range table lacks: Vents and Ingensradices.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, double> GenusColonyRanges = new Dictionary<string, double>
        {
            { "$Codex_Ent_Aleoids_Genus_Name;", 150.0 },
            { "$Codex_Ent_Bacterial_Genus_Name;", 500.0 },
            { "$Codex_Ent_Cactoid_Genus_Name;", 300.0 },
            { "$Codex_Ent_Clypeus_Genus_Name;", 150.0 },
            { "$Codex_Ent_Conchas_Genus_Name;", 150.0 },
            { "$Codex_Ent_Electricae_Genus_Name;", 1000.0 },
            { "$Codex_Ent_Fonticulus_Genus_Name;", 500.0 },
            { "$Codex_Ent_Shrubs_Genus_Name;", 150.0 },
            { "$Codex_Ent_Fumerolas_Genus_Name;", 100.0 },
            { "$Codex_Ent_Fungoids_Genus_Name;", 300.0 },
            { "$Codex_Ent_Osseus_Genus_Name;", 800.0 },
            { "$Codex_Ent_Recepta_Genus_Name;", 150.0 },
            { "$Codex_Ent_Stratum_Genus_Name;", 500.0 },
            { "$Codex_Ent_Tubus_Genus_Name;", 800.0 },
            { "$Codex_Ent_Tussocks_Genus_Name;", 200.0 },
            { "$Codex_Ent_Sphere_Name;", 100.0 },
            { "$Codex_Ent_Brancae_Name;", 100.0 },
            { "$Codex_Ent_Tube_Name;", 100.0 },
            { "$Codex_Ent_Ground_Struct_Ice_Name;", 100.0 },
            { "$Codex_Ent_Cone_Name;", 100.0 },
            { "$Codex_Ent_Vents_Name;", 100.0 },
            { "$Codex_Ent_Ingensradices_Genus_Name;", 100.0 },
        };

        /// <summary>
        /// Static field initializers run in text order, so this field must stay below
        /// GenusValueRanges and GenusColonyRanges. If it were placed above them, the builder would
        /// read null and the type initializer would fail.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> CanonicalGenusCodexes = BuildCanonicalGenusCodexes();

        /// <summary>
        /// Misspelled and doubled-semicolon codexes, mapped to the canonical Clypeus key. They are
        /// compared case-insensitively and checked before the canonical table.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> GenusAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "$Codex_Ent_Clepeus_Genus_Name;", "$Codex_Ent_Clypeus_Genus_Name;" },
            { "$Codex_Ent_Clepeus_Genus_Name;;", "$Codex_Ent_Clypeus_Genus_Name;" },
            { "$Codex_Ent_Clypeus_Genus_Name;;", "$Codex_Ent_Clypeus_Genus_Name;" },
        };

        /// <summary>
        /// Outputs the genus value bounds. Both stay 0 when the codex does not resolve, or when it
        /// resolves to a genus with no range; for example, "$Codex_Ent_Vents_Name;" exists only in
        /// the colony table.
        /// </summary>
        public static bool TryGetGenusValueRange(string? genusCodex, out long minimum, out long maximum)
        {
            minimum = 0;
            maximum = 0;

            if (TryResolveGenusCodex(genusCodex, out string canonicalGenusCodex) && GenusValueRanges.TryGetValue(canonicalGenusCodex, out var range))
            {
                minimum = range.Minimum;
                maximum = range.Maximum;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Outputs the colony range in metres, e.g. 800 for the Osseus genus codex in any casing.
        /// It gives 0 on failure in both cases: the early assignment covers a failed resolve, which
        /// skips the second lookup, and a failed TryGetValue writes 0 itself.
        /// </summary>
        public static bool TryGetColonyRange(string? genusCodex, out double metres)
        {
            metres = 0;
            return TryResolveGenusCodex(genusCodex, out string canonicalGenusCodex) && GenusColonyRanges.TryGetValue(canonicalGenusCodex, out metres);
        }

        /// <summary>
        /// Shortens a credit amount for display. From 10,000,000 it shows whole millions,
        /// truncated; from 1,000,000, millions with one decimal; from 100,000, the amount truncated
        /// to hundreds of thousands. Anything smaller, including negative values, appears as plain
        /// digits.
        /// </summary>
        public static string FormatValue(long credits)
        {
            if (credits >= 10_000_000)
            {
                // Integer division drops the remainder, so 12934900 becomes "12m".
                return $"{(credits / 1_000_000)}m";
            }
            else if (credits >= 1_000_000)
            {
                // Invariant culture keeps the decimal separator a dot, so 1499900 becomes "1.5m".
                // Values just under the upper band round up: 9960000 gives "10.0m".
                return FormattableString.Invariant($"{credits / 1000000.0:F1}m");
            }
            else if (credits >= 100_000)
            {
                // Divides, then multiplies, so only the hundred-thousands digit survives: 119037
                // becomes "100k" and 999999 becomes "900k".
                return $"{(credits / 100_000) * 100}k";
            }

            // No suffix below 100,000, so 99999 prints as "99999".
            return credits.ToString();
        }
    }
}
