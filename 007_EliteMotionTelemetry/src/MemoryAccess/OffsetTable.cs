/*
 * Turns a motion offset XML catalog into offset entries for each branch and vehicle, then picks
 * the entries that fit a running game version. ParseCatalog walks the Horizons and Odyssey
 * sections and splits each field element into a pointer chain plus a final field offset. It feeds
 * these to builders grouped by branch and vehicle, and each complete builder becomes one entry
 * stamped with the catalog's source version. SelectEntries filters by branch and vehicle, matches
 * by version prefix with a same-build revision fallback, and keeps only the longest prefix. The
 * Describe helpers render selections and entries as one-line diagnostic text.
 */
using System.Globalization;
using System.Xml.Linq;
using System.Diagnostics;

namespace EliteMotionTelemetry.MemoryAccess;

/// <summary>
/// Board/branch identity for a motion-field offset set.
/// </summary>
internal enum MotionTelemetryBranch
{
    /// <summary>
    /// Matched case-insensitively against XML section names by TryParseBranch.
    /// </summary>
    Horizons,
    Odyssey
}

/// <summary>
/// Runtime vehicle profile used for the cockpit base chain.
/// </summary>
internal enum MotionTelemetryVehicle
{
    /// <summary>
    /// Ship is the default. A field element whose name starts with SRV_ is assigned SRV.
    /// </summary>
    Ship,
    SRV
}

/// <summary>
/// Holds no state. The public lookups read the catalog from MotionOffsetSource.LoadCatalog() on
/// each call, while the internal helpers take a catalog parameter so they can run against any
/// parsed table.
/// </summary>
internal static class OffsetTable
{
    /// <summary>
    /// Known motion data offset versions. Newest first.
    /// </summary>
    public static MotionOffsetEntry[] KnownVersions
    {
        get
        {
            // Calls LoadCatalog on every access and returns its Entries array in catalog order.
            return MotionOffsetSource.LoadCatalog().Entries;
        }
    }

    /// <summary>
    /// Find an offset entry matching the game version (startsWith matching).
    /// </summary>
    public static MotionOffsetEntry? FindEntry(string gameVersion, bool? isSrv = null, bool? isOdyssey = null)
    {
        // Takes the first of the ordered candidates: the longest matching version prefix, then the
        // lowest version text, then the lowest chain text. Returns null when nothing matches.
        var entries = FindEntries(gameVersion, isSrv, isOdyssey);
        return entries.Length > 0 ? entries[0] : null;
    }

    /// <summary>
    /// Find all offset entries matching the game version (startsWith matching, longest prefix wins).
    /// </summary>
    public static MotionOffsetEntry[] FindEntries(string gameVersion, bool? isSrv = null, bool? isOdyssey = null)
    {
        // A null vehicle hint is treated as Ship on this path, so SelectEntries' guard against a
        // null hint never rejects calls made through here.
        var vehicleHint = isSrv == null ? false : isSrv.Value;
        return SelectEntries(MotionOffsetSource.LoadCatalog(), gameVersion, vehicleHint, isOdyssey);
    }

    /// <summary>
    /// Builds one diagnostic line for a selection attempt. It always reports the catalog, the
    /// edition and vehicle hints and the resolved branch, and it spells out at most the first three
    /// candidates.
    /// </summary>
    internal static string DescribeSelection(MotionOffsetCatalog catalog, string gameVersion, bool? isSrv, MotionOffsetEntry[]? entries, bool? isOdyssey = null)
    {
        var preferredEdition = ResolvePreferredBranch(gameVersion, isOdyssey);
        var catalogDescription = DescribeCatalog(catalog);
        var editionHint = DescribeExplicitEdition(isOdyssey);
        var vehicleHint = DescribeVehicleHint(isSrv);

        if (entries == null || entries.Length == 0)
            return $"game={DescribeGameVersion(gameVersion)}, {catalogDescription}, editionHint={editionHint}, preferredBranch={preferredEdition}, vehicleHint={vehicleHint}, candidates=none";

        // Candidates are numbered from 1. With five candidates the text ends with '#1 …; #2 …; #3
        // …; +2 more'.
        var details = entries.Take(3).Select((entry, index) => $"#{index + 1} {DescribeEntry(entry)}");
        var suffix = entries.Length > 3 ? $"; +{entries.Length - 3} more" : string.Empty;
        return $"game={DescribeGameVersion(gameVersion)}, {catalogDescription}, editionHint={editionHint}, preferredBranch={preferredEdition}, vehicleHint={vehicleHint}, " +
               $"candidates={entries.Length} [{string.Join("; ", details)}{suffix}]";
    }

    internal static string DescribeEntry(MotionOffsetEntry? entry)
    {
        if (entry == null)
            return "entry=(null)";

        // Fields that share an identical chain are merged, so an entry whose seven fields all use
        // one chain prints a single chain= item.
        var chainDescription = DescribePointerChains(entry);

        return $"branch={entry.Branch}, vehicle={entry.Vehicle}, version={DescribeGameVersion(entry.GameVersion)}, {chainDescription}";
    }

    internal static string DescribeVehicleHint(bool? isSrv)
    {
        if (isSrv == null)
            return "Unknown";

        return isSrv.Value ? "SRV" : "Ship";
    }

    internal static string DescribeExplicitEdition(bool? isOdyssey)
    {
        if (isOdyssey == null)
            return "Unknown";

        return isOdyssey.Value ? "Odyssey" : "Horizons";
    }

    /// <summary>
    /// Parse the upstream motion offset XML format into the in-memory table format.
    /// </summary>
    internal static MotionOffsetCatalog ParseCatalog(string xml, string sourceVersion, string? sourceCommitSha = null, DateTimeOffset? retrievedAtUtc = null)
    {
        // Blank XML or a blank source version yields the shared Empty catalog instead of throwing.
        // DescribeCatalog recognizes that instance by reference.
        if (string.IsNullOrWhiteSpace(xml) || string.IsNullOrWhiteSpace(sourceVersion))
            return MotionOffsetCatalog.Empty;

        // Any error inside this block discards the whole catalog, not just the bad element. That
        // includes an OverflowException from a field offset outside int range.
        try
        {
            var document = XDocument.Parse(xml, LoadOptions.None);
            if (document.Root == null)
                return MotionOffsetCatalog.Empty;

            // Builders are grouped by branch and vehicle. A group holds several builders when a
            // field appears more than once with different chains or offsets.
            var builders = new Dictionary<(MotionTelemetryBranch Branch, MotionTelemetryVehicle Vehicle), List<MotionOffsetBuilder>>();

            // Only root children named Horizons or Odyssey, in any case, are read. Other sections
            // are skipped.
            foreach (var section in document.Root.Elements())
            {
                if (!TryParseBranch(section.Name.LocalName, out var branch))
                    continue;

                foreach (var pointerElement in section.Elements())
                {
                    // Elements without a valid Offsets count and hex Offset_n attributes are
                    // skipped silently.
                    if (!TryParsePointerSpec(pointerElement, out var offsets))
                        continue;

                    var fieldName = pointerElement.Name.LocalName;
                    var vehicle = MotionTelemetryVehicle.Ship;

                    // The SRV_ prefix moves the field to the SRV vehicle and is stripped, so
                    // SRV_Roll parses as Roll for SRV.
                    if (fieldName.StartsWith("SRV_", StringComparison.OrdinalIgnoreCase))
                    {
                        vehicle = MotionTelemetryVehicle.SRV;
                        fieldName = fieldName[4..];
                    }

                    // Unknown field names are skipped.
                    if (!TryParseField(fieldName, out var field))
                        continue;

                    var key = (branch, vehicle);
                    if (!builders.TryGetValue(key, out var pendingBuilders))
                    {
                        pendingBuilders = [];
                        builders[key] = pendingBuilders;
                    }

                    // A null builder means the spec had only one offset. A field needs at least
                    // one chain step plus its own offset, so such elements are dropped.
                    var builder = FindOrCreateBuilder(pendingBuilders, offsets, field, sourceVersion, branch, vehicle);
                    builder?.Capture(offsets, field);
                }
            }

            var entries = new List<MotionOffsetEntry>(builders.Count);
            foreach (var group in builders.Values)
            {
                foreach (var builder in group)
                {
                    // A builder missing any field other than Speed is dropped, with a trace
                    // warning.
                    if (builder.TryBuild(out var entry))
                    {
                        entries.Add(entry);
                    }
                }
            }

            // Every entry gets GameVersion set to sourceVersion, so one parsed catalog describes a
            // single game version across all branches and vehicles.
            return new MotionOffsetCatalog
            {
                SourceVersion = sourceVersion,
                SourceCommitSha = sourceCommitSha,
                RetrievedAtUtc = retrievedAtUtc ?? DateTimeOffset.UtcNow,
                Entries = entries.ToArray()
            };
        }
        catch (Exception ex)
        {
            // Logs the message as a warning and the full exception as information, then returns
            // Empty just as for blank input.
            Trace.TraceWarning($"Motion telemetry offset parser failed: {ex.Message}");
            Trace.TraceInformation(ex.ToString());
            return MotionOffsetCatalog.Empty;
        }
    }

    internal static MotionOffsetEntry[] SelectEntries(MotionOffsetCatalog? catalog, string gameVersion, bool? isSrv = null, bool? isOdyssey = null)
    {
        // Returns an empty array when the catalog has no entries, the game version is blank, or no
        // vehicle hint is given.
        if (catalog?.Entries == null || catalog.Entries.Length == 0 || string.IsNullOrWhiteSpace(gameVersion) || isSrv == null)
            return [];

        // An explicit edition overrides the branch derived from the version.
        var preferredEdition = ResolvePreferredBranch(gameVersion, isOdyssey);

        var vehicle = isSrv.Value ? MotionTelemetryVehicle.SRV : MotionTelemetryVehicle.Ship;

        var matches = new List<MotionOffsetEntry>(catalog.Entries.Length);

        foreach (var entry in catalog.Entries)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.GameVersion))
                continue;

            // Branch and vehicle must match exactly. Neither pass falls back to another branch or
            // vehicle.
            if (entry.Branch != preferredEdition || entry.Vehicle != vehicle)
                continue;

            // Prefix match on the entry's version. Game '4.0.0.1801' matches entries '4.0.0.1801'
            // and '4.0', but not '4.0.0.1802'.
            if (!gameVersion.StartsWith(entry.GameVersion, StringComparison.OrdinalIgnoreCase))
                continue;

            matches.Add(entry);
        }

        // The fallback runs only when the prefix pass found nothing. It accepts entries from the
        // same major.minor.build with a different revision, for example game 4.0.0.1802 against
        // entry 4.0.0.1801.
        if (matches.Count == 0 && catalog.Entries != null)
        {
            foreach (var entry in catalog.Entries)
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.GameVersion))
                    continue;

                if (entry.Branch != preferredEdition || entry.Vehicle != vehicle)
                    continue;

                if (!IsRevisionFallbackMatch(gameVersion, entry.GameVersion))
                    continue;

                matches.Add(entry);
            }
        }

        if (matches.Count == 0)
            return [];

        // Only the longest version strings survive, so '4.0.0.1801' beats '4.0'. In the fallback
        // pass this favours revisions with more digits.
        var longestVersionPrefix = matches.Max(entry => entry.GameVersion.Length);

        // Ties are ordered by version text and then by the formatted representative chain, both
        // ignoring case, so the first element is stable for a given catalog.
        return matches
            .Where(entry => entry.GameVersion.Length == longestVersionPrefix)
            .OrderBy(entry => entry.GameVersion, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => FormatPointerChain(entry.PointerChain), StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Both versions must parse with all four components. Version.TryParse rejects text with more
    /// than four parts or with non-numeric parts, and a three-part version has Revision -1, so each
    /// of these cases returns false.
    /// </summary>
    private static bool IsRevisionFallbackMatch(string gameVersion, string entryVersion)
    {
        if (!Version.TryParse(gameVersion, out var gameParsed) || gameParsed.Revision < 0)
            return false;
        if (!Version.TryParse(entryVersion, out var entryParsed) || entryParsed.Revision < 0)
            return false;

        return gameParsed.Major == entryParsed.Major
            && gameParsed.Minor == entryParsed.Minor
            && gameParsed.Build == entryParsed.Build
            && gameParsed.Revision != entryParsed.Revision;
    }

    /// <summary>
    /// Case-insensitive. Horizons is the out value on failure, and ParseCatalog skips the section
    /// when this returns false.
    /// </summary>
    private static bool TryParseBranch(string sectionName, out MotionTelemetryBranch branch)
    {
        if (sectionName.Equals("Horizons", StringComparison.OrdinalIgnoreCase))
        {
            branch = MotionTelemetryBranch.Horizons;
            return true;
        }

        if (sectionName.Equals("Odyssey", StringComparison.OrdinalIgnoreCase))
        {
            branch = MotionTelemetryBranch.Odyssey;
            return true;
        }

        branch = MotionTelemetryBranch.Horizons;
        return false;
    }

    private static MotionTelemetryBranch ResolvePreferredBranch(string gameVersion, bool? isOdyssey = null)
    {
        if (isOdyssey != null)
        {
            return isOdyssey.Value ? MotionTelemetryBranch.Odyssey : MotionTelemetryBranch.Horizons;
        }

        return TryParseVersionPrefix(gameVersion, out var version)
            && version.Major >= 4
            ? MotionTelemetryBranch.Odyssey
            : MotionTelemetryBranch.Horizons;
    }

    private static string DescribeCatalog(MotionOffsetCatalog? catalog)
    {
        // A reference comparison, so only null or the shared Empty instance prints as unavailable.
        if (catalog == null || ReferenceEquals(catalog, MotionOffsetCatalog.Empty))
            return "table=unavailable";

        if (string.IsNullOrWhiteSpace(catalog.SourceCommitSha))
            return $"table={DescribeGameVersion(catalog.SourceVersion)}";

        return $"table={DescribeGameVersion(catalog.SourceVersion)} ({catalog.SourceCommitSha})";
    }

    private static string DescribeGameVersion(string? gameVersion)
    {
        return string.IsNullOrWhiteSpace(gameVersion) ? "<unknown>" : gameVersion;
    }

    /// <summary>
    /// Offsets print as uppercase hex, so [16, 680] becomes '0x10 -&gt; 0x2A8'. A negative long
    /// prints as its 16-digit two's-complement form.
    /// </summary>
    private static string FormatPointerChain(long[]? pointerChain)
    {
        if (pointerChain == null || pointerChain.Length == 0)
            return "<none>";

        return string.Join(" -> ", pointerChain.Select(offset => $"0x{offset:X}"));
    }

    /// <summary>
    /// A field without its own chain falls back to the entry's representative PointerChain. Speed
    /// is listed only when it has an offset.
    /// </summary>
    private static string DescribePointerChains(MotionOffsetEntry entry)
    {
        var groups = new List<(long[] Chain, List<string> Fields)>();

        AddPointerChainGroup(groups, entry.RollPointerChain ?? entry.PointerChain, "Roll");
        AddPointerChainGroup(groups, entry.PitchPointerChain ?? entry.PointerChain, "Pitch");
        AddPointerChainGroup(groups, entry.YawPointerChain ?? entry.PointerChain, "Yaw");
        if (entry.SpeedOffset.HasValue)
            AddPointerChainGroup(groups, entry.SpeedPointerChain ?? entry.PointerChain, "Speed");
        AddPointerChainGroup(groups, entry.SurgePointerChain ?? entry.PointerChain, "Surge");
        AddPointerChainGroup(groups, entry.SwayPointerChain ?? entry.PointerChain, "Sway");
        AddPointerChainGroup(groups, entry.HeavePointerChain ?? entry.PointerChain, "Heave");

        // One group prints as chain=…. Several groups print as Fields@chain items, for example
        // 'chains=Roll/Pitch/Yaw@0x10 -> 0x20; Surge/Sway/Heave@0x10 -> 0x30'.
        if (groups.Count <= 1)
        {
            var chain = groups.Count == 1
                ? groups[0].Chain
                : entry.PointerChain;

            return $"chain={FormatPointerChain(chain)}";
        }

        return "chains=" + string.Join("; ", groups.Select(group =>
            $"{string.Join("/", group.Fields)}@{FormatPointerChain(group.Chain)}"));
    }

    private static void AddPointerChainGroup(
        List<(long[] Chain, List<string> Fields)> groups,
        long[] pointerChain,
        string fieldName)
    {
        // A linear search keeps groups in first-seen field order. Chains are compared by content,
        // not by reference.
        for (var index = 0; index < groups.Count; index++)
        {
            if (PointerChainsEqual(groups[index].Chain, pointerChain))
            {
                groups[index].Fields.Add(fieldName);
                return;
            }
        }

        groups.Add((pointerChain, [fieldName]));
    }

    private static bool PointerChainsEqual(long[]? left, long[]? right)
    {
        // The same reference counts as equal, including both being null.
        if (ReferenceEquals(left, right))
            return true;

        if (left == null || right == null || left.Length != right.Length)
            return false;

        for (var index = 0; index < left.Length; index++)
        {
            if (left[index] != right[index])
                return false;
        }

        return true;
    }

    private static bool TryParseVersionPrefix(string gameVersion, out Version? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(gameVersion))
            return false;

        var normalizedVersion = gameVersion;
        var parts = gameVersion.Split('.');
        if (parts.Length > 4)
            normalizedVersion = string.Join(".", parts.Take(4));

        return Version.TryParse(normalizedVersion, out version);
    }

    /// <summary>
    /// Expects an Offsets attribute holding a positive decimal count, plus Offset_0 to Offset_(n-1)
    /// in hex without a 0x prefix. One missing or bad attribute rejects the whole element.
    /// Offsets="3" Offset_0="10" Offset_1="20" Offset_2="8" gives [0x10, 0x20, 0x8].
    /// </summary>
    private static bool TryParsePointerSpec(XElement element, out long[] offsets)
    {
        offsets = [];

        if (!int.TryParse(element.Attribute("Offsets")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var chainLength)
            || chainLength <= 0)
        {
            return false;
        }

        var values = new long[chainLength];

        for (var index = 0; index < chainLength; index++)
        {
            var attribute = element.Attribute($"Offset_{index}");
            // HexNumber reads a 16-digit value with its top bit set as a negative long.
            if (attribute == null || !long.TryParse(attribute.Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var offset))
                return false;

            values[index] = offset;
        }

        offsets = values;
        return true;
    }

    private static bool TryParseField(string fieldName, out MotionTelemetryField field)
    {
        // Case-insensitive through ToUpperInvariant. Roll is only a placeholder out value when the
        // name is unknown.
        switch (fieldName.ToUpperInvariant())
        {
            case "ROLL":
                field = MotionTelemetryField.Roll;
                return true;
            case "PITCH":
                field = MotionTelemetryField.Pitch;
                return true;
            case "YAW":
                field = MotionTelemetryField.Yaw;
                return true;
            case "SPEED":
                field = MotionTelemetryField.Speed;
                return true;
            case "SURGE":
                field = MotionTelemetryField.Surge;
                return true;
            case "SWAY":
                field = MotionTelemetryField.Sway;
                return true;
            case "HEAVE":
                field = MotionTelemetryField.Heave;
                return true;
            default:
                field = MotionTelemetryField.Roll;
                return false;
        }
    }

    /// <summary>
    /// Returns the first builder in the group whose slot for this field is empty or already holds
    /// the same chain and offset. Otherwise it adds a new builder seeded with this chain. Given
    /// Roll A, Pitch, then Roll B, Roll B opens a second builder, which becomes an entry only if
    /// later repeats complete it.
    /// </summary>
    private static MotionOffsetBuilder? FindOrCreateBuilder(
        List<MotionOffsetBuilder> builders,
        long[] offsets,
        MotionTelemetryField field,
        string sourceVersion,
        MotionTelemetryBranch branch,
        MotionTelemetryVehicle vehicle)
    {
        var pointerChain = MotionOffsetBuilder.GetPointerChain(offsets);
        if (pointerChain == null)
            return null;

        // The last offset becomes the field offset and the rest form the chain. The checked cast
        // throws OverflowException when the value does not fit in int.
        var fieldOffset = checked((int)offsets[offsets.Length - 1]);

        foreach (var builder in builders)
        {
            if (builder.CanCapture(field, pointerChain, fieldOffset))
                return builder;
        }

        var builderInstance = new MotionOffsetBuilder(sourceVersion, branch, vehicle, pointerChain);
        builders.Add(builderInstance);
        return builderInstance;
    }

    private enum MotionTelemetryField
    {
        Roll,
        Pitch,
        Yaw,
        Speed,
        Surge,
        Sway,
        Heave
    }

    /// <summary>
    /// Collects one pointer chain and one field offset per motion field for a single branch and
    /// vehicle. Capture fills the slots, CanCapture decides whether another element belongs here,
    /// and TryBuild turns a complete set into an entry.
    /// </summary>
    private sealed class MotionOffsetBuilder
    {
        private readonly string _sourceVersion;
        private readonly MotionTelemetryBranch _branch;
        private readonly MotionTelemetryVehicle _vehicle;
        /// <summary>
        /// Holds the chain passed at construction, or else the first chain captured. It is the last
        /// fallback for the representative chain.
        /// </summary>
        private long[]? _pointerChain;

        private long[]? _rollPointerChain;
        private long[]? _pitchPointerChain;
        private long[]? _yawPointerChain;
        private long[]? _speedPointerChain;
        private long[]? _surgePointerChain;
        private long[]? _swayPointerChain;
        private long[]? _heavePointerChain;

        private int? _rollOffset;
        private int? _pitchOffset;
        private int? _yawOffset;
        private int? _speedOffset;
        private int? _surgeOffset;
        private int? _swayOffset;
        private int? _heaveOffset;

        public MotionOffsetBuilder(string sourceVersion, MotionTelemetryBranch branch, MotionTelemetryVehicle vehicle)
            : this(sourceVersion, branch, vehicle, null)
        {
        }

        public MotionOffsetBuilder(string sourceVersion, MotionTelemetryBranch branch, MotionTelemetryVehicle vehicle, long[]? pointerChain)
        {
            _sourceVersion = sourceVersion;
            _branch = branch;
            _vehicle = vehicle;
            _pointerChain = pointerChain;
        }

        /// <summary>
        /// A later capture of the same field overwrites the slot. FindOrCreateBuilder routes a
        /// repeat here only when it is identical, so such an overwrite changes nothing.
        /// </summary>
        public void Capture(long[] offsets, MotionTelemetryField field)
        {
            var pointerChain = GetPointerChain(offsets);

            if (pointerChain == null)
                return;

            if (_pointerChain == null)
                _pointerChain = pointerChain;

            var fieldOffset = checked((int)offsets[offsets.Length - 1]);

            switch (field)
            {
                case MotionTelemetryField.Roll:
                    _rollPointerChain = pointerChain;
                    _rollOffset = fieldOffset;
                    break;
                case MotionTelemetryField.Pitch:
                    _pitchPointerChain = pointerChain;
                    _pitchOffset = fieldOffset;
                    break;
                case MotionTelemetryField.Yaw:
                    _yawPointerChain = pointerChain;
                    _yawOffset = fieldOffset;
                    break;
                case MotionTelemetryField.Speed:
                    _speedPointerChain = pointerChain;
                    _speedOffset = fieldOffset;
                    break;
                case MotionTelemetryField.Surge:
                    _surgePointerChain = pointerChain;
                    _surgeOffset = fieldOffset;
                    break;
                case MotionTelemetryField.Sway:
                    _swayPointerChain = pointerChain;
                    _swayOffset = fieldOffset;
                    break;
                case MotionTelemetryField.Heave:
                    _heavePointerChain = pointerChain;
                    _heaveOffset = fieldOffset;
                    break;
            }
        }

        public bool CanCapture(MotionTelemetryField field, long[] pointerChain, int fieldOffset)
        {
            return field switch
            {
                MotionTelemetryField.Roll => IsFieldCompatible(_rollPointerChain, _rollOffset, pointerChain, fieldOffset),
                MotionTelemetryField.Pitch => IsFieldCompatible(_pitchPointerChain, _pitchOffset, pointerChain, fieldOffset),
                MotionTelemetryField.Yaw => IsFieldCompatible(_yawPointerChain, _yawOffset, pointerChain, fieldOffset),
                MotionTelemetryField.Speed => IsFieldCompatible(_speedPointerChain, _speedOffset, pointerChain, fieldOffset),
                MotionTelemetryField.Surge => IsFieldCompatible(_surgePointerChain, _surgeOffset, pointerChain, fieldOffset),
                MotionTelemetryField.Sway => IsFieldCompatible(_swayPointerChain, _swayOffset, pointerChain, fieldOffset),
                MotionTelemetryField.Heave => IsFieldCompatible(_heavePointerChain, _heaveOffset, pointerChain, fieldOffset),
                _ => false
            };
        }

        /// <summary>
        /// Drops the last element, so [0x10, 0x20, 0x8] gives the chain [0x10, 0x20]. A new array
        /// is returned, so the builder keeps no reference to the caller's offsets array.
        /// </summary>
        public static long[]? GetPointerChain(long[] offsets)
        {
            if (offsets == null || offsets.Length < 2)
                return null;

            var result = new long[offsets.Length - 1];
            Array.Copy(offsets, result, result.Length);
            return result;
        }

        /// <summary>
        /// Speed is optional. Every other field must have been captured, or the builder yields no
        /// entry.
        /// </summary>
        public bool TryBuild(out MotionOffsetEntry? entry)
        {
            entry = null;

            if (_pointerChain == null
                || !_rollOffset.HasValue
                || !_pitchOffset.HasValue
                || !_yawOffset.HasValue
                || !_surgeOffset.HasValue
                || !_swayOffset.HasValue
                || !_heaveOffset.HasValue)
            {
                Trace.TraceWarning($"Motion telemetry entry incomplete for {_branch}/{_vehicle} ({_sourceVersion}).");
                return false;
            }

            // Roll is required above, and Capture sets its chain together with its offset, so here
            // this resolves to the Roll chain.
            var representativePointerChain = _rollPointerChain ?? _pitchPointerChain ?? _yawPointerChain ?? _speedPointerChain
                ?? _surgePointerChain ?? _swayPointerChain ?? _heavePointerChain ?? _pointerChain;

            var speedPointerChain = _speedOffset.HasValue ? _speedPointerChain : null;

            entry = new MotionOffsetEntry
            {
                GameVersion = _sourceVersion,
                Branch = _branch,
                Vehicle = _vehicle,
                PointerChain = representativePointerChain,
                RollPointerChain = _rollPointerChain,
                PitchPointerChain = _pitchPointerChain,
                YawPointerChain = _yawPointerChain,
                SpeedPointerChain = speedPointerChain,
                SurgePointerChain = _surgePointerChain,
                SwayPointerChain = _swayPointerChain,
                HeavePointerChain = _heavePointerChain,
                RollOffset = _rollOffset.Value,
                PitchOffset = _pitchOffset.Value,
                YawOffset = _yawOffset.Value,
                SpeedOffset = _speedOffset,
                SurgeOffset = _surgeOffset.Value,
                SwayOffset = _swayOffset.Value,
                HeaveOffset = _heaveOffset.Value,
                PointerChainKey = MotionOffsetEntry.ComputePointerChainKey(representativePointerChain),
                RollPointerChainKey = MotionOffsetEntry.ComputePointerChainKey(_rollPointerChain),
                PitchPointerChainKey = MotionOffsetEntry.ComputePointerChainKey(_pitchPointerChain),
                YawPointerChainKey = MotionOffsetEntry.ComputePointerChainKey(_yawPointerChain),
                SpeedPointerChainKey = MotionOffsetEntry.ComputePointerChainKey(speedPointerChain),
                SurgePointerChainKey = MotionOffsetEntry.ComputePointerChainKey(_surgePointerChain),
                SwayPointerChainKey = MotionOffsetEntry.ComputePointerChainKey(_swayPointerChain),
                HeavePointerChainKey = MotionOffsetEntry.ComputePointerChainKey(_heavePointerChain)
            };

            return true;
        }

        /// <summary>
        /// An empty slot accepts any chain. A filled slot accepts only the same offset with an
        /// element-wise equal chain.
        /// </summary>
        private static bool IsFieldCompatible(long[]? existingChain, int? existingOffset, long[] candidateChain, int candidateOffset)
        {
            if (existingOffset == null)
                return true;

            return existingOffset.Value == candidateOffset && PointerChainsEqual(existingChain, candidateChain);
        }
    }
}
