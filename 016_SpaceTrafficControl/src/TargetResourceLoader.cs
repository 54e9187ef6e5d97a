/*
 * Loads language-specific text resources for scripts, flavor lines and placeholders, and parses
 * flavor and placeholder text into catalogs. Loading prefers loose files in a directory and falls
 * back to embedded assembly resources whose names sit after a ".Scripts." segment, both matched by
 * a prefix and a "-lang.txt" suffix. Parsing splits each text on blank lines into blocks;
 * placeholder blocks are read line by line here, while flavor blocks go through ScriptParser and
 * ScriptLineGraph. Malformed content raises FormatException naming the file and 1-based block
 * number, while unreadable files are logged through Trace and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace SpaceTrafficControl
{
    /// <summary>
    /// Pairs a resource's file name with its text; the name is required and trimmed, and null text
    /// becomes an empty string.
    /// </summary>
    internal sealed class TargetResourceText
    {
        internal TargetResourceText(string fileName, string text)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentException("A resource filename is required.", nameof(fileName));
            FileName = fileName.Trim();
            Text = text ?? string.Empty;
        }

        internal string FileName { get; }
        internal string Text { get; }
    }

    internal static class TargetResourceLoader
    {
        /// <summary>
        /// Captures theme and two-letter language from flavor file names, case-insensitively.
        /// Example: "flavor-docking-en.txt" gives theme "docking"; because the theme group is
        /// greedy, "flavor-a-b-en.txt" gives theme "a-b".
        /// </summary>
        private static readonly Regex FlavorFileName = new Regex(
            @"^flavor-(?<theme>.+)-(?<language>[a-z]{2})\.txt$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Embedded resource names are cut after the last occurrence of this segment to recover the
        /// file name.
        /// </summary>
        private const string EmbeddedScriptsMarker = ".Scripts.";

        /// <summary>
        /// Script resources use the "script-" prefix with the shared loose-then-embedded lookup.
        /// </summary>
        internal static IReadOnlyList<TargetResourceText> LoadScriptResources(
            string loosePath,
            Assembly assembly,
            string languageCode,
            Func<string, string> readLooseFile)
        {
            return LoadResourceTexts(loosePath, assembly, "script-", languageCode, readLooseFile);
        }

        /// <summary>
        /// Flavor resources use the "flavor-" prefix; their names must also fit FlavorFileName when
        /// parsed.
        /// </summary>
        internal static IReadOnlyList<TargetResourceText> LoadFlavorResourceTexts(
            string loosePath,
            Assembly assembly,
            string languageCode,
            Func<string, string> readLooseFile)
        {
            return LoadResourceTexts(loosePath, assembly, "flavor-", languageCode, readLooseFile);
        }

        /// <summary>
        /// Returns at most one placeholder text: the loose file "placeholders-{lang}.txt" if it
        /// exists and reads, otherwise the first matching embedded resource in case-insensitive
        /// name order, otherwise an empty array.
        /// </summary>
        internal static IReadOnlyList<TargetResourceText> LoadPlaceholderResourceTexts(
            string loosePath,
            Assembly assembly,
            string languageCode,
            Func<string, string> readLooseFile)
        {
            if (string.IsNullOrWhiteSpace(languageCode))
                throw new ArgumentException("A language code is required.", nameof(languageCode));

            string normalizedLanguage = languageCode.Trim().ToLowerInvariant();
            string placeholderFileName = "placeholders-" + normalizedLanguage + ".txt";
            // A caller-supplied reader replaces direct UTF-8 file reads for loose files only;
            // embedded resources are always read from their streams.
            Func<string, string> readText = readLooseFile ?? (path => File.ReadAllText(path, Encoding.UTF8));

            if (!string.IsNullOrWhiteSpace(loosePath))
            {
                string loosePlaceholderPath = Path.Combine(loosePath, placeholderFileName);
                if (File.Exists(loosePlaceholderPath))
                {
                    try
                    {
                        return new[]
                        {
                            new TargetResourceText(placeholderFileName, readText(loosePlaceholderPath))
                        };
                    }
                    catch (Exception ex)
                    {
                        // A loose file that exists but fails to read is logged, and the search
                        // falls through to the embedded resources.
                        Trace.TraceWarning("Placeholder resource '" + loosePlaceholderPath + "' could not be read: " + ex.Message);
                        Trace.TraceInformation(ex.ToString());
                    }
                }
            }

            if (assembly == null)
                return Array.Empty<TargetResourceText>();

            // Unlike the loose lookup, the embedded match accepts any name starting with
            // "placeholders-" and ending in "-{lang}.txt", so "placeholders-en.txt" and
            // "placeholders-extra-en.txt" both qualify and the first in sorted order wins.
            string suffixForEmbedded = "-" + normalizedLanguage + ".txt";

            foreach (string resourceName in assembly.GetManifestResourceNames()
                .Where(name => TryGetTargetFileName(name, "placeholders-", suffixForEmbedded, out _))
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
            {
                // The filter above already matched, but the call is repeated to get the extracted
                // file name.
                if (!TryGetTargetFileName(resourceName, "placeholders-", suffixForEmbedded, out string fileName))
                    continue;

                try
                {
                    using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        if (stream == null)
                            continue;

                        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                        {
                            return new[]
                            {
                                new TargetResourceText(fileName, reader.ReadToEnd())
                            };
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed embedded read is logged and the loop moves to the next candidate
                    // instead of returning.
                    Trace.TraceWarning("Embedded placeholder resource '" + resourceName + "' could not be read: " + ex.Message);
                    Trace.TraceInformation(ex.ToString());
                }
            }

            return Array.Empty<TargetResourceText>();
        }

        /// <summary>
        /// Collects blocks from all texts in the given order; the block index restarts at 0 for
        /// each file so error messages number blocks per file.
        /// </summary>
        internal static PlaceholderCatalog ParsePlaceholders(IEnumerable<TargetResourceText> resourceTexts)
        {
            if (resourceTexts == null)
                throw new ArgumentNullException(nameof(resourceTexts));

            List<PlaceholderBlock> blocks = new List<PlaceholderBlock>();
            foreach (TargetResourceText resourceText in resourceTexts)
            {
                int blockIndex = 0;
                foreach (string rawBlock in SplitBlocks(resourceText.Text))
                {
                    PlaceholderBlock block = ParsePlaceholderBlock(rawBlock, resourceText.FileName, blockIndex);
                    if (block != null)
                        blocks.Add(block);
                    // The index advances even when a block yields null, keeping error numbers
                    // aligned with the block's position in the file.
                    blockIndex++;
                }
            }

            return new PlaceholderCatalog(blocks);
        }

        /// <summary>
        /// Lines are trimmed; blank lines and lines starting with "--" or "##" are skipped, "#"
        /// lines are directives that must all come before the first phrasing, and other lines are
        /// phrasings.
        /// </summary>
        private static PlaceholderBlock ParsePlaceholderBlock(string block, string resourceName, int blockIndex)
        {
            string[] lines = block.Replace("\r\n", "\n").Split('\n');
            string key = null;
            List<string> directives = new List<string>();
            List<string> phrasings = new List<string>();
            bool phrasingStarted = false;
            bool lastPhrasingContinues = false;

            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                if (line.Length == 0 ||
                    line.StartsWith("--", StringComparison.Ordinal) ||
                    line.StartsWith("##", StringComparison.Ordinal))
                {
                    continue;
                }

                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    if (phrasingStarted)
                    {
                        throw new FormatException(
                            $"Placeholder resource '{resourceName}' block {blockIndex + 1} must declare all directives before its phrasings.");
                    }
                    ParsePlaceholderDirective(line, resourceName, blockIndex, ref key, directives);
                    continue;
                }

                phrasingStarted = true;
                // A trailing "@" is stripped and the rest kept as its own phrasing; for example
                // "Hello there @" stores "Hello there". A line of only "@" adds nothing but still
                // counts as ending with "@".
                lastPhrasingContinues = line.EndsWith("@", StringComparison.Ordinal);
                string phrasing = lastPhrasingContinues
                    ? line.Substring(0, line.Length - 1).TrimEnd()
                    : line;
                if (phrasing.Length > 0)
                    phrasings.Add(phrasing);
            }

            // The last phrasing line of a block must not end with "@".
            if (lastPhrasingContinues)
            {
                throw new FormatException(
                    $"Placeholder resource '{resourceName}' block {blockIndex + 1} ends with a dangling '@' continuation.");
            }

            // A block holding only comments yields null, which the caller skips without error.
            if (key == null && phrasings.Count == 0 && directives.Count == 0)
                return null;

            // A block with directives or phrasings must have a #category line and at least one
            // phrasing.
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new FormatException(
                    $"Placeholder resource '{resourceName}' block {blockIndex + 1} must declare #category=key.");
            }

            if (phrasings.Count == 0)
            {
                throw new FormatException(
                    $"Placeholder resource '{resourceName}' block {blockIndex + 1} must contain at least one phrasing.");
            }

            ScriptConditionSet conditions;
            try
            {
                // The non-category directives are validated together here, and any format error is
                // rethrown with the file and block number.
                conditions = ScriptConditionSet.CreateDirectives(directives);
            }
            catch (FormatException ex)
            {
                throw new FormatException(
                    $"Placeholder resource '{resourceName}' block {blockIndex + 1} has an invalid condition: {ex.Message}");
            }

            return new PlaceholderBlock(key, phrasings, conditions);
        }

        /// <summary>
        /// Handles one "#" line: "#category=" (any case) sets the block key once, and any other
        /// directive is stored without its "#" and trimmed, so "# foo" becomes "foo".
        /// </summary>
        private static void ParsePlaceholderDirective(string line, string resourceName, int blockIndex, ref string key, List<string> directives)
        {
            if (line.StartsWith("#category=", StringComparison.OrdinalIgnoreCase))
            {
                if (key != null)
                {
                    throw new FormatException(
                        $"Placeholder resource '{resourceName}' block {blockIndex + 1} may declare only one #category.");
                }
                string value = line.Substring("#category=".Length).Trim();
                // Category values are trimmed and may not be empty or contain braces, colons or
                // line breaks.
                if (value.Length == 0 || value.IndexOfAny(new[] { '{', '}', ':', '\r', '\n' }) >= 0)
                {
                    throw new FormatException(
                        $"Placeholder resource '{resourceName}' block {blockIndex + 1} has an invalid #category value.");
                }
                key = value;
                return;
            }
            directives.Add(line.Substring(1).Trim());
        }

        /// <summary>
        /// Turns each flavor file into FlavorResource entries, one per spoken line; the theme comes
        /// from the file name, so a badly named file throws before any block is parsed.
        /// </summary>
        internal static FlavorResourceCatalog ParseFlavorResources(IEnumerable<TargetResourceText> resourceTexts)
        {
            if (resourceTexts == null)
                throw new ArgumentNullException(nameof(resourceTexts));

            List<FlavorResource> resources = new List<FlavorResource>();
            foreach (TargetResourceText resourceText in resourceTexts)
            {
                string theme = GetFlavorTheme(resourceText.FileName);
                int blockIndex = 0;
                foreach (string rawBlock in SplitBlocks(resourceText.Text))
                {
                    // Each block is parsed on its own and must produce exactly one script.
                    List<Script> parsedScripts = ParseFlavorBlock(rawBlock);
                    if (parsedScripts.Count != 1)
                    {
                        throw new FormatException(
                            $"Flavor resource '{resourceText.FileName}' block {blockIndex + 1} must contain exactly one parseable block.");
                    }

                    Script script = parsedScripts[0];
                    // The block must state its category explicitly as Flavor; a category that is
                    // only inferred is rejected.
                    if (script.Category.GetValueOrDefault() != ScriptCategory.Flavor || !script.CategoryMetadata.IsExplicit)
                    {
                        throw new FormatException(
                            $"Flavor resource '{resourceText.FileName}' block {blockIndex + 1} must declare #category=Flavor.");
                    }

                    string context = GetContext(script, resourceText.FileName, blockIndex);
                    ScriptConditionSet conditions = GetConditions(script, resourceText.FileName, blockIndex);
                    // The script is expanded through ScriptLineGraph, and a block that yields no
                    // lines is an error.
                    IReadOnlyList<ScriptLine> scriptLines = ScriptLineGraph.Create(script).Lines;
                    if (scriptLines.Count == 0)
                    {
                        throw new FormatException(
                            $"Flavor resource '{resourceText.FileName}' block {blockIndex + 1} must contain speech.");
                    }

                    for (int lineIndex = 0; lineIndex < scriptLines.Count; lineIndex++)
                    {
                        ScriptLine scriptLine = scriptLines[lineIndex];
                        // Each line gets an ID of file name, block number and line number, all
                        // 1-based; for example "flavor-docking-en.txt#2:3" is the third line of
                        // the second block. Context and conditions are shared by every line of the
                        // block.
                        resources.Add(new FlavorResource(
                            $"{resourceText.FileName}#{blockIndex + 1}:{lineIndex + 1}",
                            theme,
                            scriptLine.TemplateText,
                            scriptLine.ActorType,
                            context,
                            null,
                            conditions));
                    }
                    blockIndex++;
                }
            }

            return new FlavorResourceCatalog(resources);
        }

        /// <summary>
        /// Loose files and embedded resources are never mixed: if any loose file loads, embedded
        /// resources are ignored, and only when none loads are all matching embedded resources
        /// returned.
        /// </summary>
        private static IReadOnlyList<TargetResourceText> LoadResourceTexts(
            string loosePath,
            Assembly assembly,
            string filePrefix,
            string languageCode,
            Func<string, string> readLooseFile)
        {
            if (string.IsNullOrWhiteSpace(languageCode))
                throw new ArgumentException("A language code is required.", nameof(languageCode));

            string languageCodeLower = languageCode.Trim().ToLowerInvariant();
            Func<string, string> readText = readLooseFile ?? (path => File.ReadAllText(path, Encoding.UTF8));
            List<TargetResourceText> looseResources = new List<TargetResourceText>();

            if (!string.IsNullOrWhiteSpace(loosePath) && Directory.Exists(loosePath))
            {
                try
                {
                    // The search pattern is prefix, wildcard, then "-{lang}.txt", for example
                    // "script-*-en.txt", in the top directory only, sorted case-insensitively by
                    // file name.
                    foreach (string path in Directory.EnumerateFiles(
                        loosePath,
                        filePrefix + "*-" + languageCodeLower + ".txt",
                        SearchOption.TopDirectoryOnly)
                        .OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase))
                    {
                        try
                        {
                            looseResources.Add(new TargetResourceText(Path.GetFileName(path), readText(path)));
                        }
                        catch (Exception ex)
                        {
                            // One unreadable file is logged and skipped while the rest still load.
                            Trace.TraceWarning("Target resource '" + path + "' could not be read: " + ex.Message);
                            Trace.TraceInformation(ex.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If enumerating the directory fails, it is logged and handled like an empty
                    // directory, so the embedded fallback applies.
                    Trace.TraceWarning("Target resource directory '" + loosePath + "' could not be enumerated: " + ex.Message);
                    Trace.TraceInformation(ex.ToString());
                }
            }

            if (looseResources.Count > 0)
                return looseResources;

            if (assembly == null)
                return Array.Empty<TargetResourceText>();

            List<TargetResourceText> resources = new List<TargetResourceText>();
            string languageSuffix = "-" + languageCodeLower + ".txt";

            foreach (string resourceName in assembly.GetManifestResourceNames()
                .Where(name => TryGetTargetFileName(name, filePrefix, languageSuffix, out _))
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
            {
                if (!TryGetTargetFileName(resourceName, filePrefix, languageSuffix, out string fileName))
                    continue;

                try
                {
                    using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        if (stream == null)
                            continue;

                        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                        {
                            // Unlike the placeholder lookup, every matching embedded resource is
                            // collected, in sorted resource-name order.
                            resources.Add(new TargetResourceText(fileName, reader.ReadToEnd()));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("Embedded target resource '" + resourceName + "' could not be read: " + ex.Message);
                    Trace.TraceInformation(ex.ToString());
                }
            }

            return resources;
        }

        /// <summary>
        /// Takes the text after the last ".Scripts." segment and accepts it if it has the prefix
        /// and language suffix, ignoring case. Example: "Root.Scripts.script-docking-en.txt" gives
        /// "script-docking-en.txt", while "Root.Scripts.Sub.script-a-en.txt" fails because "Sub."
        /// precedes the prefix.
        /// </summary>
        private static bool TryGetTargetFileName(
            string resourceName,
            string filePrefix,
            string languageSuffix,
            out string fileName)
        {
            fileName = null;
            if (string.IsNullOrWhiteSpace(resourceName))
                return false;

            int markerIndex = resourceName.LastIndexOf(EmbeddedScriptsMarker, StringComparison.OrdinalIgnoreCase);
            if (markerIndex < 0)
                return false;

            string candidate = resourceName.Substring(markerIndex + EmbeddedScriptsMarker.Length);
            if (!candidate.StartsWith(filePrefix, StringComparison.OrdinalIgnoreCase) ||
                !candidate.EndsWith(languageSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            fileName = candidate;
            return true;
        }

        /// <summary>
        /// Returns the theme group of FlavorFileName and throws for any name that does not fit the
        /// pattern.
        /// </summary>
        private static string GetFlavorTheme(string fileName)
        {
            Match match = FlavorFileName.Match(fileName ?? string.Empty);
            if (!match.Success)
                throw new FormatException("Flavor resource '" + fileName + "' must use flavor-[theme]-[lang].txt naming.");
            return match.Groups["theme"].Value;
        }

        private static List<Script> ParseFlavorBlock(string block)
        {
            // SplitBlocks trims the blank lines that separated blocks, so two newlines are
            // appended to end the text the way a block boundary would; the async parse is waited
            // on synchronously.
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(block + "\n\n")))
            {
                return new ScriptParser().Parse(stream).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Looks for one "#context=value" label; a missing label gives null, and a second label or
        /// any other "#context..." form is rejected.
        /// </summary>
        private static string GetContext(Script script, string resourceName, int blockIndex)
        {
            string[] contextLabels = script.Labels
                .Where(label => label.StartsWith("#context", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (contextLabels.Length > 1)
                throw new FormatException($"Flavor resource '{resourceName}' block {blockIndex + 1} may declare only one #context.");
            if (contextLabels.Length == 0)
                return null;

            string label = contextLabels[0];
            if (!label.StartsWith("#context=", StringComparison.OrdinalIgnoreCase))
                throw new FormatException($"Flavor resource '{resourceName}' block {blockIndex + 1} must use #context=value.");

            string context = label.Substring("#context=".Length);
            // Unlike #category, the context value is not trimmed: leading or trailing whitespace
            // is an error, as are braces, colons and line breaks.
            if (string.IsNullOrWhiteSpace(context) ||
                !string.Equals(context, context.Trim(), StringComparison.Ordinal) ||
                context.IndexOfAny(new[] { '{', '}', ':', '\r', '\n' }) >= 0)
            {
                throw new FormatException($"Flavor resource '{resourceName}' block {blockIndex + 1} has an invalid #context value.");
            }

            return context;
        }

        /// <summary>
        /// Gathers every "#when=" label into a clause list, so several #when lines all apply
        /// together; with none, the block is unconditional.
        /// </summary>
        private static ScriptConditionSet GetConditions(Script script, string resourceName, int blockIndex)
        {
            List<string> clauses = new List<string>();
            foreach (string label in script.Labels)
            {
                if (label == null ||
                    !label.StartsWith("#when", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!label.StartsWith("#when=", StringComparison.OrdinalIgnoreCase))
                {
                    throw new FormatException(
                        $"Flavor resource '{resourceName}' block {blockIndex + 1} must use #when=condition.");
                }

                string clause = label.Substring("#when=".Length).Trim();
                if (clause.Length == 0)
                {
                    throw new FormatException(
                        $"Flavor resource '{resourceName}' block {blockIndex + 1} has an empty #when value.");
                }

                clauses.Add(clause);
            }

            if (clauses.Count == 0)
                return ScriptConditionSet.Unconditional;

            try
            {
                return ScriptConditionSet.CreateExpressions(clauses);
            }
            catch (FormatException ex)
            {
                throw new FormatException(
                    $"Flavor resource '{resourceName}' block {blockIndex + 1} has an invalid #when condition: {ex.Message}");
            }
        }

        private static IEnumerable<string> SplitBlocks(string text)
        {
            // Newlines are normalized first, then the text is split wherever a line holds only
            // whitespace; several blank lines act as one separator, blocks are trimmed and empty
            // ones dropped. Example: "a\n  \n\nb" gives "a" and "b".
            return Regex.Split((text ?? string.Empty).Replace("\r\n", "\n"), @"\n\s*\n")
                .Select(block => block.Trim())
                .Where(block => block.Length > 0);
        }
    }
}
