/*
 * Turns a line-based script language into Script objects holding linked element chains, and
 * separately checks the same text for errors with source line and column positions. Parse calls
 * ParseScript repeatedly. ParseScript skips blank and '-' lines, folds '@' continuations,
 * dispatches each line by its first character through ParseScriptLine, and links the returned
 * elements into a chain, while '#' and '%' lines change the Script itself. ParseWithDiagnostics
 * splits the text into blank-line-separated blocks, runs the DiagnoseBlock checks on each,
 * reparses only blocks without findings, then adds route metadata, category and optional semantic
 * findings. Lines read from the stream pass through FixUnicodeCorruption before they are
 * interpreted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EDDBInfo.Models.Spansh;

namespace SpaceTrafficControl
{
    /// <summary>
    /// The script parser that parses scripts from the given stream
    /// </summary>
    public class ScriptParser
    {
        /// <summary>
        /// Regex for extracting the actor part of a script line
        /// </summary>
        public Regex regexActor = new Regex(actorMatcher, RegexOptions.Singleline);

        /// <summary>
        /// The matcher for splitting a script line into the message actor and its text
        /// </summary>
        public const string actorMatcher= "^(?<actor>[a-z]+): (?<text>.*)$";

        /// <summary>
        /// Regex for extracting the text part of a script line
        /// </summary>
        public Regex regexText = new Regex(textMatcher, RegexOptions.Singleline);
        /// <summary>
        /// The matcher for parsing script text lines
        /// </summary>
        public const string textMatcher = "^(?<literal>[^{]*)?({(?<placeholder>[^}]+)})?(?<text>.*)$";
        /// <summary>
        /// Looser than regexActor: it accepts upper-case actors and no space after the colon.
        /// DiagnoseSpeech can therefore match such lines and report UnknownActor or
        /// MalformedSpeech, where ParseSpeech would simply drop them.
        /// </summary>
        private static readonly Regex speechLineMatcher = new(@"^(?<actor>[A-Za-z]+):(?<text>.*)$", RegexOptions.Singleline);
        /// <summary>
        /// Matches unsigned digit strings only, so "-5", "7.5" or "50%" count as malformed; the 0
        /// to 100 range is checked separately after the match.
        /// </summary>
        private static readonly Regex probabilityMatcher = new(@"^(?<probability>\d+)$", RegexOptions.Singleline);
        /// <summary>
        /// Looked up after IsRemovedRouteMetadataDirective strips '-', '_' and whitespace from the
        /// key, ignoring case. Such lines are reported by diagnostics and ignored by
        /// ParseConditional, which adds neither a condition nor a label for them.
        /// </summary>
        private static readonly HashSet<string> RemovedRouteMetadataDirectiveKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            "routefamily",
            "family",
            "routepath",
            "path",
            "choice",
            "routechoice",
            "routeneutralchoice",
            "branch"
        };

        /// <summary>
        /// Parse a text stream that contains scripts
        /// </summary>
        /// <param name="stream">the stream of scripts</param>
        /// <returns>a list of scripts</returns>
        public async Task<List<Script>> Parse(Stream stream)
        {
            List<Script> ret = new List<Script>();
            // StreamReader disposes the stream it wraps, so the caller's stream is closed once
            // Parse returns or throws.
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                // Any exception aborts the whole stream, including unknown actors or placeholders
                // thrown inside ParseSpeech and OverflowException from digit parsing. Scripts
                // already parsed are discarded, and the caller gets only the wrapping
                // FormatException.
                try
                {
                    // Each ParseScript call consumes any leading blank or '-' lines plus one
                    // blank-line-terminated script. A null result, for end of stream or a block
                    // without elements, is skipped.
                    while (!reader.EndOfStream)
                    {
                        var script = await ParseScript(reader);
                        if (script != null)
                        {
                            ret.Add(script);
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.TraceError("Error parsing script: " + e.Message);
                    Trace.TraceInformation(e.StackTrace);
                    // Keeps the original exception as InnerException so the cause survives the
                    // rewrap.
                    throw new FormatException("Error parsing script: " + e.Message, e);
                }
                finally
                {
                    // Runs on success and on error alike, before the using block disposes the
                    // reader again.
                    reader.Close();
                }
            }
            return ret;
        }

        /// <summary>
        /// Parse a Script definition stream while retaining source-file and block line provenance.
        /// </summary>
        public async Task<List<Script>> Parse(Stream stream, string sourceName)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            // With no name there is nothing to stamp on the scripts, so this falls back to a plain
            // parse with no provenance.
            if (string.IsNullOrWhiteSpace(sourceName))
            {
                return await Parse(stream);
            }

            // The text is read twice, once to parse and once to split into blocks, so it is
            // buffered into a byte array first. The using statement disposes the caller's stream.
            byte[] sourceBytes;
            using (stream)
            using (MemoryStream sourceCopy = new())
            {
                await stream.CopyToAsync(sourceCopy);
                sourceBytes = sourceCopy.ToArray();
            }

            using MemoryStream parseStream = new(sourceBytes);
            List<Script> scripts = await Parse(parseStream);

            using MemoryStream sourceStream = new(sourceBytes);
            IReadOnlyList<ScriptSourceBlock> blocks = await ReadSourceBlocks(sourceStream);
            // Pairs the i-th script with the i-th block by position, so the provenance is right
            // only while each block yields exactly one script in order. Math.Min keeps either list
            // from being indexed past the other's end; for example, 3 blocks and 2 scripts stamp
            // only the first 2.
            int blockCount = Math.Min(scripts.Count, blocks.Count);
            for (int blockIndex = 0; blockIndex < blockCount; blockIndex++)
            {
                scripts[blockIndex].SetSourceLocation(sourceName, blocks[blockIndex].FirstLineNumber);
            }

            return scripts;
        }

        /// <summary>
        /// Parse and diagnose a Script definition stream with 1-based source line numbers.
        /// </summary>
        public Task<ScriptParseResult> ParseWithDiagnostics(Stream stream, bool validateEnglish)
        {
            // A null source name ends up as "<stream>" in every diagnostic.
            return ParseWithDiagnostics(stream, null, validateEnglish);
        }

        /// <summary>
        /// Parse and diagnose a Script definition stream.
        /// </summary>
        public async Task<ScriptParseResult> ParseWithDiagnostics(
            Stream stream,
            string? sourceName = null,
            bool validateEnglish = false)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            string resolvedSourceName = string.IsNullOrWhiteSpace(sourceName) ? "<stream>" : sourceName;
            List<Script> scripts = new();
            List<ScriptParserDiagnostic> diagnostics = new();
            // ReadSourceBlocks reads the caller's stream to the end and disposes it through its
            // reader.
            IReadOnlyList<ScriptSourceBlock> blocks = await ReadSourceBlocks(stream);

            foreach (ScriptSourceBlock block in blocks)
            {
                // Collected separately so this block's own findings decide whether it gets parsed.
                List<ScriptParserDiagnostic> blockDiagnostics = new();
                DiagnoseBlock(block, resolvedSourceName, blockDiagnostics);
                diagnostics.AddRange(blockDiagnostics);
                // A block with any finding is not parsed, so its script is missing from the
                // result. This also keeps Parse from throwing on that block's legacy syntax,
                // unknown actors or unknown placeholders.
                if (blockDiagnostics.Count > 0)
                {
                    continue;
                }

                using MemoryStream blockStream = new(Encoding.UTF8.GetBytes(BuildBlockText(block)));
                // Each clean block is reparsed on its own text, so a failure cannot hide the other
                // blocks. Parse can still throw FormatException for problems DiagnoseBlock does
                // not check, and that aborts this whole call.
                List<Script> parsed = await Parse(blockStream);
                scripts.AddRange(parsed);
                foreach (Script script in parsed)
                {
                    // Uses the line number of the block's first non-blank line as the script's
                    // source line.
                    script.SetSourceLocation(resolvedSourceName, block.FirstLineNumber);
                    // ParseScript stores a route metadata error on the script instead of throwing;
                    // it is reported here at the block's first line.
                    if (!string.IsNullOrWhiteSpace(script.RouteMetadataError))
                    {
                        AddDiagnostic(
                            diagnostics,
                            ScriptParserDiagnosticCode.InvalidRouteMetadata,
                            script.RouteMetadataError!,
                            resolvedSourceName,
                            block.FirstLineNumber);
                    }
                }

                // Category checks run per script, each reported at its block's first line.
                if (validateEnglish)
                {
                    foreach (Script script in parsed)
                    {
                        AddEnglishDiagnostics(script, block.FirstLineNumber, resolvedSourceName, diagnostics);
                    }
                }
            }

            // Semantic validation runs once over all scripts from clean blocks, and only when
            // validateEnglish is set and at least one script exists. RequireExplicitCategory is
            // false here because AddEnglishDiagnostics has already checked each script with an
            // explicit category required.
            var validation = validateEnglish && scripts.Count > 0
                ? new ScriptValidator().Validate(scripts, new ScriptValidationOptions { ValidateEnglish = true, RequireExplicitCategory = false, IncludeIntentionalBaselineFindings = false })
                : null;
            if (validation != null)
            {
                foreach (ScriptSemanticDiagnostic finding in validation.Errors)
                {
                    // Codes without a parser equivalent are left out of diagnostics, but they stay
                    // in the validation result that is returned.
                    ScriptParserDiagnosticCode? code = MapSemanticDiagnosticCode(finding.Code);
                    if (code == null)
                    {
                        continue;
                    }

                    // The base is the script's recorded source line. It falls back to 1 when the
                    // finding has no script or the recorded line is 0 or less.
                    int lineNumber = (finding.Script?.SourceLineNumber ?? 0) > 0
                        ? finding.Script!.SourceLineNumber
                        : 1;
                    if (finding.LineIndex.HasValue)
                    {
                        lineNumber += finding.LineIndex.Value;
                    }

                    AddDiagnostic(diagnostics, code.Value, finding.Message, resolvedSourceName, lineNumber);
                }
            }

            return new ScriptParseResult(scripts, diagnostics, validation);
        }

        /// <summary>
        /// Maps each listed validator code to the parser code of the same name. Any other code
        /// yields null, and callers skip it.
        /// </summary>
        private static ScriptParserDiagnosticCode? MapSemanticDiagnosticCode(ScriptSemanticDiagnosticCode code)
        {
            return code switch
            {
                ScriptSemanticDiagnosticCode.MissingFullCallsign => ScriptParserDiagnosticCode.MissingFullCallsign,
                ScriptSemanticDiagnosticCode.MissingPilotReadback => ScriptParserDiagnosticCode.MissingPilotReadback,
                ScriptSemanticDiagnosticCode.UnauthorizedInstruction => ScriptParserDiagnosticCode.UnauthorizedInstruction,
                ScriptSemanticDiagnosticCode.MissingRouteRole => ScriptParserDiagnosticCode.MissingRouteRole,
                ScriptSemanticDiagnosticCode.MissingHoldFix => ScriptParserDiagnosticCode.MissingHoldFix,
                ScriptSemanticDiagnosticCode.MissingHoldPattern => ScriptParserDiagnosticCode.MissingHoldPattern,
                ScriptSemanticDiagnosticCode.MissingHoldExitCondition => ScriptParserDiagnosticCode.MissingHoldExitCondition,
                ScriptSemanticDiagnosticCode.MissingServiceTransferTarget => ScriptParserDiagnosticCode.MissingServiceTransferTarget,
                ScriptSemanticDiagnosticCode.MissingServiceTransferChannel => ScriptParserDiagnosticCode.MissingServiceTransferChannel,
                ScriptSemanticDiagnosticCode.IncompleteHandoff => ScriptParserDiagnosticCode.IncompleteHandoff,
                ScriptSemanticDiagnosticCode.EmergencyMissingCallsign => ScriptParserDiagnosticCode.EmergencyMissingCallsign,
                ScriptSemanticDiagnosticCode.EmergencyMissingLocation => ScriptParserDiagnosticCode.EmergencyMissingLocation,
                ScriptSemanticDiagnosticCode.EmergencyMissingProblem => ScriptParserDiagnosticCode.EmergencyMissingProblem,
                ScriptSemanticDiagnosticCode.EmergencyMissingRequest => ScriptParserDiagnosticCode.EmergencyMissingRequest,
                ScriptSemanticDiagnosticCode.EmergencyCallNotRepeated => ScriptParserDiagnosticCode.EmergencyCallNotRepeated,
                ScriptSemanticDiagnosticCode.ControllerFreeViolation => ScriptParserDiagnosticCode.ControllerFreeViolation,
                ScriptSemanticDiagnosticCode.DuplicateCanonicalBody => ScriptParserDiagnosticCode.DuplicateCanonicalBody,
                ScriptSemanticDiagnosticCode.MissingRouteFamilyContext => ScriptParserDiagnosticCode.MissingRouteFamilyContext,
                ScriptSemanticDiagnosticCode.RouteFamilyCountBelowTarget => ScriptParserDiagnosticCode.RouteFamilyCountBelowTarget,
                ScriptSemanticDiagnosticCode.SecurityBudgetOutOfRange => ScriptParserDiagnosticCode.SecurityBudgetOutOfRange,
                ScriptSemanticDiagnosticCode.InvalidSecurityBudget => ScriptParserDiagnosticCode.InvalidSecurityBudget,
                _ => null
            };
        }

        /// <summary>
        /// Splits the text into blocks at whitespace-only lines, keeping 1-based line numbers.
        /// Blank lines are counted too, so the numbers match the file. Example: lines "a", "", "",
        /// "b", "c" give a block [1:a] and a block [4:b, 5:c].
        /// </summary>
        private async Task<List<ScriptSourceBlock>> ReadSourceBlocks(Stream stream)
        {
            List<ScriptSourceBlock> blocks = new();
            List<ScriptSourceLine> currentLines = new();
            int lineNumber = 0;

            using StreamReader reader = new(stream, Encoding.UTF8);
            while (true)
            {
                string? line = await reader.ReadLineAsync();
                if (line == null)
                {
                    break;
                }

                lineNumber++;
                // Repaired before the blank test, so what is tested and stored matches what the
                // parser sees.
                line = FixUnicodeCorruption(line);
                if (string.IsNullOrWhiteSpace(line))
                {
                    // A run of blank lines closes at most one block and never creates an empty
                    // one.
                    if (currentLines.Count > 0)
                    {
                        blocks.Add(new ScriptSourceBlock(currentLines));
                        currentLines = new List<ScriptSourceLine>();
                    }

                    continue;
                }

                currentLines.Add(new ScriptSourceLine(lineNumber, line));
            }

            // Adds the last block even when no blank line follows it.
            if (currentLines.Count > 0)
            {
                blocks.Add(new ScriptSourceBlock(currentLines));
            }

            return blocks;
        }

        /// <summary>
        /// Two newlines follow the last line because ParseScript stops, without processing, on a
        /// line whose read leaves the reader at end of stream. Without them, the block's last line
        /// would be lost, and a one-line block would give no script.
        /// </summary>
        private static string BuildBlockText(ScriptSourceBlock block)
        {
            return string.Join('\n', block.Lines.Select(line => line.Text)) + "\n\n";
        }

        /// <summary>
        /// Checks one block without building elements, following the parser's dispatch order. It
        /// tracks the open random group, the lines of category directives, and whether the previous
        /// speech line ended with '@'.
        /// </summary>
        private static void DiagnoseBlock(
            ScriptSourceBlock block,
            string sourceName,
            ICollection<ScriptParserDiagnostic> diagnostics)
        {
            RandomBlockState? randomBlock = null;
            List<int> categoryLines = new();
            bool continuationActive = false;

            foreach (ScriptSourceLine sourceLine in block.Lines)
            {
                string line = sourceLine.Text.Trim();
                // Blank lines and '-' comment lines are ignored, as in ParseScript.
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("-", StringComparison.Ordinal))
                {
                    continue;
                }

                // A line after one ending in '@' is joined to the previous speech by the parser,
                // so only its placeholders are checked. Columns count from the start of the
                // trimmed line, and the chain continues while each line ends with '@'.
                if (continuationActive)
                {
                    DiagnosePlaceholders(line, sourceLine, sourceName, 1, diagnostics);
                    continuationActive = EndsWithContinuation(line);
                    continue;
                }

                // Parse would throw on these lines; reporting them here gets the block skipped
                // instead.
                if (line == "." || line.StartsWith("$", StringComparison.Ordinal))
                {
                    AddDiagnostic(diagnostics, ScriptParserDiagnosticCode.UnsupportedInteractiveSyntax, "Legacy interactive script syntax is no longer supported.", sourceName, sourceLine.LineNumber);
                    continue;
                }

                // Every line starting with '|' is a random marker here, whether "|", "||" or "|N".
                if (line.StartsWith("|", StringComparison.Ordinal))
                {
                    randomBlock = DiagnoseRandomMarker(line, sourceLine, sourceName, randomBlock, diagnostics);
                    continue;
                }

                // Any other line, including directives and '%' lines, counts as content for the
                // current random branch.
                if (randomBlock != null)
                {
                    randomBlock.HasContent = true;
                }

                // Typed events are tried before the first-character checks, so a valid one is
                // accepted whatever character it starts with.
                if (ScriptTypedEventParser.TryParse(line, out _, out string? typedEventError))
                {
                    continue;
                }
                // Text that fails to parse but still looks like a typed-event marker is reported
                // with the parser's error text when one is given.
                if (ScriptTypedEventParser.LooksLikeMarker(line))
                {
                    AddDiagnostic(diagnostics, ScriptParserDiagnosticCode.MalformedTypedEvent, typedEventError ?? "The typed event marker is invalid.", sourceName, sourceLine.LineNumber);
                    continue;
                }

                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    DiagnoseDirective(line, sourceLine, sourceName, categoryLines, diagnostics);
                    continue;
                }

                // The checked value is the text after '%', so "%70" checks "70".
                if (line.StartsWith("%", StringComparison.Ordinal))
                {
                    DiagnoseProbability(line[1..], sourceLine, sourceName, diagnostics);
                    continue;
                }

                // The catalog decides what is a known macro here, while ParseMacro itself expands
                // only "[greeting]".
                if (line.StartsWith("[", StringComparison.Ordinal))
                {
                    if (!ScriptTokenCatalog.IsKnownMacro(line))
                    {
                        AddDiagnostic(diagnostics, ScriptParserDiagnosticCode.UnknownMacro, $"Unknown script macro '{line}'.", sourceName, sourceLine.LineNumber);
                    }

                    continue;
                }

                // Delay lines are not checked; ParseDelay drops any that do not match "!min-max".
                if (line.StartsWith("!", StringComparison.Ordinal))
                {
                    continue;
                }

                // Anything left must be speech. Only speech lines can start a continuation chain.
                DiagnoseSpeech(line, sourceLine, sourceName, diagnostics);
                continuationActive = EndsWithContinuation(line);
            }

            // A group still open at the end of the block is reported at the line of its opening
            // marker.
            if (randomBlock != null)
            {
                AddDiagnostic(diagnostics, ScriptParserDiagnosticCode.UnclosedRandomBlock, "Random block is missing its closing '|'.", sourceName, randomBlock.LineNumber);
            }

            for (int categoryIndex = 1; categoryIndex < categoryLines.Count; categoryIndex++)
            {
                AddDiagnostic(diagnostics, ScriptParserDiagnosticCode.MultipleCategories, "A script must declare exactly one category.", sourceName, categoryLines[categoryIndex]);
            }
        }

        /// <summary>
        /// Advances the random-group state for one '|' marker and returns it, with null meaning no
        /// group is open. "|" opens a group or closes the open one, "||" starts the ELSE branch,
        /// and "|N" opens a weighted group or starts the next weighted branch.
        /// </summary>
        private static RandomBlockState? DiagnoseRandomMarker(
            string line,
            ScriptSourceLine sourceLine,
            string sourceName,
            RandomBlockState? randomBlock,
            ICollection<ScriptParserDiagnostic> diagnostics)
        {
            if (line == "||")
            {
                if (randomBlock == null)
                {
                    AddDiagnostic(diagnostics, ScriptParserDiagnosticCode.MalformedRandomBlock, "ELSE marker '||' must appear inside a random branch group.", sourceName, sourceLine.LineNumber);
                    return null;
                }

                // A second ELSE is reported, but the state carries on so later lines are still
                // checked.
                if (randomBlock.HasElse)
                {
                    AddDiagnostic(diagnostics, ScriptParserDiagnosticCode.MalformedRandomBlock, "A random branch group can contain only one ELSE marker.", sourceName, sourceLine.LineNumber);
                }

                if (!randomBlock.HasContent)
                {
                    AddDiagnostic(diagnostics, ScriptParserDiagnosticCode.MalformedRandomBlock, "Random branch must contain at least one script element before ELSE.", sourceName, sourceLine.LineNumber);
                }

                randomBlock.HasElse = true;
                // Cleared so the new branch must get its own content before the next marker.
                randomBlock.HasContent = false;
                return randomBlock;
            }

            if (line == "|")
            {
                if (randomBlock == null)
                {
                    // A plain opening "|" creates the state with 1 as its second argument.
                    return new RandomBlockState(sourceLine.LineNumber, 1);
                }

                if (!randomBlock.HasContent)
                {
                    AddDiagnostic(diagnostics, ScriptParserDiagnosticCode.MalformedRandomBlock, "Random branch must contain at least one script element.", sourceName, sourceLine.LineNumber);
                }

                // Returns null even after reporting an empty branch, so the next '|' opens a new
                // group.
                return null;
            }

            Match match = probabilityMatcher.Match(line[1..]);
            if (!match.Success)
            {
                AddDiagnostic(diagnostics, ScriptParserDiagnosticCode.MalformedRandomBlock, "Random block opening marker must be '|' or '|0' through '|100'.", sourceName, sourceLine.LineNumber);
                // Keeps a group open, a new one with 0 if none was open, so a later closing "|"
                // pairs with it instead of being read as a new opening.
                return randomBlock ?? new RandomBlockState(sourceLine.LineNumber, 0);
            }

            // Digit strings too large for int fail TryParse and leave probability at 0. Values
            // over 100 are reported but still used below.
            if (!int.TryParse(match.Groups["probability"].Value, out int probability) || probability > 100)
            {
                AddDiagnostic(diagnostics, ScriptParserDiagnosticCode.InvalidProbability, "Random block probability must be between 0 and 100.", sourceName, sourceLine.LineNumber);
            }

            if (randomBlock == null)
            {
                // A new group from an opening weighted marker; for example, "|40" passes 0.4.
                return new RandomBlockState(sourceLine.LineNumber, probability / 100d);
            }

            if (randomBlock.HasElse)
            {
                AddDiagnostic(diagnostics, ScriptParserDiagnosticCode.MalformedRandomBlock, "Weighted branches cannot follow the ELSE branch.", sourceName, sourceLine.LineNumber);
            }

            if (!randomBlock.HasContent)
            {
                AddDiagnostic(diagnostics, ScriptParserDiagnosticCode.MalformedRandomBlock, "Random branch must contain at least one script element before the next branch.", sourceName, sourceLine.LineNumber);
            }

            // Each later weighted marker adds its percentage. Percentages are never negative, so
            // once the running total passes 100, this marker and every later weighted marker in
            // the group are reported.
            randomBlock.TotalProbability += probability;
            if (randomBlock.TotalProbability > 100)
            {
                AddDiagnostic(diagnostics, ScriptParserDiagnosticCode.InvalidProbability, "Weighted random branch probabilities cannot total more than 100.", sourceName, sourceLine.LineNumber);
            }

            randomBlock.HasContent = false;
            return randomBlock;
        }

        /// <summary>
        /// Checks one '#' line in this order: removed route metadata keys, then category
        /// declarations, then the catalog of known directives.
        /// </summary>
        private static void DiagnoseDirective(
            string line,
            ScriptSourceLine sourceLine,
            string sourceName,
            ICollection<int> categoryLines,
            ICollection<ScriptParserDiagnostic> diagnostics)
        {
            // Checked first, so for example "#route-family local" is reported as unsupported
            // rather than as an unknown directive.
            if (IsRemovedRouteMetadataDirective(line))
            {
                AddDiagnostic(
                    diagnostics,
                    ScriptParserDiagnosticCode.UnsupportedRouteMetadataDirective,
                    $"Explicit route metadata directive '{line}' is no longer supported. Route family is inferred from the local/remote departure and destination conditions.",
                    sourceName,
                    sourceLine.LineNumber);
                return;
            }

            if (ScriptCategoryDirective.TryParse(line, out string? categoryText))
            {
                // Recorded even when the category is unknown, so DiagnoseBlock can still report
                // duplicate declarations.
                categoryLines.Add(sourceLine.LineNumber);
                // A null category text is looked up as the empty string.
                if (!ScriptCategoryResolver.TryParse(
                    categoryText ?? string.Empty,
                    out _))
                {
                    AddDiagnostic(
                        diagnostics,
                        ScriptParserDiagnosticCode.InvalidCategory,
                        $"Unknown script category '{categoryText}'.",
                        sourceName,
                        sourceLine.LineNumber);
                }

                return;
            }

            // The catalog is given the text after '#'.
            if (!ScriptTokenCatalog.IsKnownDirective(line[1..]))
            {
                AddDiagnostic(diagnostics, ScriptParserDiagnosticCode.UnknownDirective, $"Unknown script directive '{line}'.", sourceName, sourceLine.LineNumber);
            }
        }

        /// <summary>
        /// Examples: "70" passes, "7.5" is MalformedProbability, and "150" is InvalidProbability.
        /// </summary>
        private static void DiagnoseProbability(string value, ScriptSourceLine sourceLine, string sourceName, ICollection<ScriptParserDiagnostic> diagnostics)
        {
            Match match = probabilityMatcher.Match(value);
            if (!match.Success)
            {
                AddDiagnostic(diagnostics, ScriptParserDiagnosticCode.MalformedProbability, "Script probability must be a whole-number percentage.", sourceName, sourceLine.LineNumber);
                return;
            }

            if (!int.TryParse(match.Groups["probability"].Value, out int probability) || probability > 100)
            {
                AddDiagnostic(diagnostics, ScriptParserDiagnosticCode.InvalidProbability, "Script probability must be between 0 and 100.", sourceName, sourceLine.LineNumber);
            }
        }

        private static void DiagnoseSpeech(string line, ScriptSourceLine sourceLine, string sourceName, ICollection<ScriptParserDiagnostic> diagnostics)
        {
            Match match = speechLineMatcher.Match(line);
            if (!match.Success)
            {
                AddDiagnostic(diagnostics, ScriptParserDiagnosticCode.MalformedSpeech, "Speech line must start with a known actor followed by ': '.", sourceName, sourceLine.LineNumber);
                return;
            }

            // The actor is checked against the catalog while speech text is still examined, so one
            // line can get several findings.
            string actorValue = match.Groups["actor"].Value;
            if (!ScriptTokenCatalog.TryGetActor(actorValue, out _))
            {
                AddDiagnostic(diagnostics, ScriptParserDiagnosticCode.UnknownActor, $"Unknown actor '{actorValue}'.", sourceName, sourceLine.LineNumber);
            }

            string text = match.Groups["text"].Value;
            // The text must start with the space of ": " and contain more than whitespace, so
            // "c:hello" and "c: " both fail.
            if (!text.StartsWith(" ", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(text))
            {
                AddDiagnostic(diagnostics, ScriptParserDiagnosticCode.MalformedSpeech, "Speech line must contain text after ': '.", sourceName, sourceLine.LineNumber);
            }

            // Gives the 1-based column where the text starts. In "c: hi {x" the text " hi {x"
            // starts at index 2, so column 3, and the '{' at text index 4 is reported at column 7.
            DiagnosePlaceholders(text, sourceLine, sourceName, line.IndexOf(text, StringComparison.Ordinal) + 1, diagnostics);
        }

        /// <summary>
        /// Scans left to right for '{...}' pairs and checks each name against the catalog. The
        /// column is textColumn plus the index of the '{'.
        /// </summary>
        private static void DiagnosePlaceholders(
            string text,
            ScriptSourceLine sourceLine,
            string sourceName,
            int textColumn,
            ICollection<ScriptParserDiagnostic> diagnostics)
        {
            int searchIndex = 0;
            while ((searchIndex = text.IndexOf('{', searchIndex)) >= 0)
            {
                // Takes the next '}' after the '{', so an inner '{' becomes part of the name being
                // checked.
                int close = text.IndexOf('}', searchIndex + 1);
                if (close < 0)
                {
                    AddDiagnostic(diagnostics, ScriptParserDiagnosticCode.MalformedPlaceholder, "Placeholder is missing its closing '}'.", sourceName, sourceLine.LineNumber, textColumn + searchIndex);
                    // An unclosed brace ends the scan, so no placeholder after it on this line is
                    // checked.
                    return;
                }

                string placeholder = text[(searchIndex + 1)..close];
                if (!ScriptTokenCatalog.TryGetPlaceholder(placeholder, out _))
                {
                    AddDiagnostic(diagnostics, ScriptParserDiagnosticCode.UnknownPlaceholder, $"Unknown placeholder '{placeholder}'.", sourceName, sourceLine.LineNumber, textColumn + searchIndex);
                }

                searchIndex = close + 1;
            }
        }

        /// <summary>
        /// Runs the category validator on one parsed script with an explicit category required. It
        /// maps three codes, drops the rest, and reports all of them at the given line.
        /// </summary>
        private static void AddEnglishDiagnostics(
            Script script,
            int lineNumber,
            string sourceName,
            ICollection<ScriptParserDiagnostic> diagnostics)
        {
            ScriptCategoryValidator validator = new();
            foreach (ScriptCategoryDiagnostic diagnostic in validator.Validate(script, requireExplicitCategory: true).Diagnostics)
            {
                ScriptParserDiagnosticCode? code = diagnostic.Code switch
                {
                    ScriptCategoryDiagnosticCode.MissingCategory => ScriptParserDiagnosticCode.MissingCategory,
                    ScriptCategoryDiagnosticCode.ConflictingCategory => ScriptParserDiagnosticCode.ConflictingCategory,
                    ScriptCategoryDiagnosticCode.AmbiguousLegacyCategory => ScriptParserDiagnosticCode.AmbiguousCategory,
                    _ => null
                };
                if (code != null)
                {
                    AddDiagnostic(diagnostics, code.Value, diagnostic.Message, sourceName, lineNumber);
                }
            }
        }

        /// <summary>
        /// The column defaults to 1 for findings that concern the whole line.
        /// </summary>
        private static void AddDiagnostic(
            ICollection<ScriptParserDiagnostic> diagnostics,
            ScriptParserDiagnosticCode code,
            string message,
            string sourceName,
            int lineNumber,
            int columnNumber = 1)
        {
            diagnostics.Add(new ScriptParserDiagnostic(code, message, sourceName, lineNumber, columnNumber));
        }

        /// <summary>
        /// Parse one script from the given stream reader
        /// </summary>
        /// <param name="reader">the stream reader</param>
        /// <returns>a script or null (when no more script is available)</returns>
        public async Task<Script?> ParseScript(StreamReader reader)
        {
            string? line = null;
            // Skips blank lines and '-' comment lines before the script. It stops at the first
            // other line or at end of stream.
            do
            {
                line = await reader.ReadLineAsync();
                if (line != null)
                {
                    line = FixUnicodeCorruption(line);
                }
            }
            while (!reader.EndOfStream && (string.IsNullOrWhiteSpace(line) || line[0] == '-'));

            // If the stream ends during the skip, this returns null even when the line just read
            // has content, so a script must be followed by at least one more line.
            if (reader.EndOfStream)
            {
                return null;
            }

            Script script = new Script();
            ScriptElement? lastElement = null;
            ScriptRandom? previousRandom = null;
            // Reads until a blank line. A line whose read leaves the reader at end of stream is
            // not processed (see BuildBlockText).
            while (!reader.EndOfStream && !string.IsNullOrWhiteSpace(line))
            {
                line = FixUnicodeCorruption(line.Trim());
                (line, bool blockEnded) = await FoldContinuationLines(line, reader);
                // Directive and '%' lines change the script and return null, so they leave the
                // chain unchanged.
                var element = await ParseScriptLine(line, reader, script);
                if (element != null)
                {
                    if (lastElement != null)
                    {
                        // The new element follows the previous tail. If the previous element was a
                        // random group, the group is also given the new element as its
                        // continuation.
                        lastElement.NextElement = element;
                        previousRandom?.SetContinuation(element);
                    }
                    else
                    {
                        script.FirstElement = element;
                    }
                    // An element may already be a chain (the greeting macro gives speech, delay,
                    // speech), so the next element attaches to its structural tail rather than its
                    // head.
                    lastElement = ScriptElementGraph.GetStructuralTail(element);
                    // Only the element just added counts, so any non-random element clears this.
                    previousRandom = element as ScriptRandom;
                }
                if (blockEnded)
                {
                    break;
                }
                line = await reader.ReadLineAsync();
                if (line != null)
                {
                    line = FixUnicodeCorruption(line);
                }
            }
            // A script with no elements, such as one holding only directives, gives null, and its
            // directives are discarded.
            if (script.FirstElement == null)
            {
                return null;
            }

            // Route metadata is derived from the finished script. On failure the error is stored,
            // and ParseWithDiagnostics reports it.
            if (ScriptRouteMetadataParser.TryCreate(script, out ScriptRouteMetadata? metadata, out string error))
            {
                script.SetRouteMetadata(metadata);
            }
            else
            {
                script.SetRouteMetadata(null, error);
            }

            return script;
        }

        /// <summary>
        /// Joins lines while the text so far ends with '@', appending a space and the next trimmed
        /// line. The '@' is kept and later splits alternatives; for example, "c: Roger. @" then
        /// "Copy that." becomes "c: Roger. @ Copy that.".
        /// </summary>
        private async Task<(string Line, bool BlockEnded)> FoldContinuationLines(string? line, StreamReader reader)
        {
            if (line == null || !EndsWithContinuation(line))
            {
                // Null or a line without a trailing '@' is returned unchanged, with no block end.
                return (line, false);
            }

            StringBuilder builder = new(line);
            while (EndsWithContinuation(builder.ToString()) && !reader.EndOfStream)
            {
                string? next = await reader.ReadLineAsync();
                if (next == null)
                {
                    break;
                }

                next = FixUnicodeCorruption(next).Trim();
                // A blank line, which is consumed here, ends both the fold and the script;
                // BlockEnded tells the caller.
                if (next.Length == 0)
                {
                    return (builder.ToString(), true);
                }

                builder.Append(' ').Append(next);
            }

            return (builder.ToString(), false);
        }

        private static bool EndsWithContinuation(string text)
        {
            // Trailing whitespace is ignored, so "text @  " still continues; null gives false.
            return text != null && text.TrimEnd().EndsWith("@", StringComparison.Ordinal);
        }

        /// <summary>
        /// Fix Unicode corruption in script text
        /// </summary>
        /// <param name="text">The text to fix</param>
        /// <returns>The corrected text</returns>
        private static string FixUnicodeCorruption(string text)
        {
            // Null or empty text is returned as is. The whole-word replacements run before the
            // single-character ones, so a word gets its own accented letters before the generic
            // pass rewrites the remaining fragments.
            if (string.IsNullOrEmpty(text))
                return text;

            // Fix corrupted accent characters
            text = text.Replace("re�u", "reçu");
            text = text.Replace("accord�e", "accordée");
            // Must run after the "accordée" replacement, because its pattern is a prefix of that
            // one and would consume it first.
            text = text.Replace("accord�", "accordé");
            text = text.Replace("intercept�", "intercepté");
            text = text.Replace("s�curit�", "sécurité");
            text = text.Replace("d�p�chez-vous", "dépêchez-vous");
            text = text.Replace("�conomiser", "économiser");
            text = text.Replace("�nergie", "énergie");
            text = text.Replace("�quipe", "équipe");
            text = text.Replace("m�dicale", "médicale");
            text = text.Replace("d�tourne", "détourne");
            // Must run after the "détourne" replacement, because its pattern is a prefix of that
            // one.
            text = text.Replace("d�tour", "détour");

            // Fix common single character corruptions
            text = text.Replace("�", "à");
            text = text.Replace("�", "é");
            text = text.Replace("�", "è");
            text = text.Replace("�", "ç");
            text = text.Replace("�", "ê");
            text = text.Replace("�", "ô");
            text = text.Replace("�", "ù");
            text = text.Replace("�", "û");
            text = text.Replace("�", "î");
            text = text.Replace("�", "ï");
            text = text.Replace("�", "ë");

            return text;
        }

        /// <summary>
        /// Parse a line from a script that can be a directive, a conditional, a speaker line, a random line branch etc.
        /// </summary>
        /// <param name="line">the line to parse</param>
        /// <param name="reader">the stream reader, to read e.g. random lines</param>
        /// <param name="script">the current script</param>
        /// <returns>the corresponding script element or null for directives and conditionals.</returns>
        protected async Task<ScriptElement?> ParseScriptLine(string line, StreamReader reader, Script script)
        {
            // Dispatches on the first character. Callers pass a trimmed line that is not empty.
            ScriptElement? ret = null;
            switch (line[0])
            {
                // Directives change the script's conditions, labels or categories and yield no
                // element.
                case '#':
                    ParseConditional(line, script);
                    break;
                case '$':
                case '.':
                    // Parse stops reading the whole stream and reports this as a FormatException;
                    // ParseWithDiagnostics avoids reaching it because DiagnoseBlock reports these
                    // lines and the block is skipped.
                    throw new FormatException("Legacy interactive script syntax is no longer supported.");
                case '!':
                    ret = ParseDelay(line);
                    break;
                // Sets the script's own probability and yields no element.
                case '%':
                    ParseProbabilityModifier(line, script);
                    break;
                case '[':
                    ret = ParseMacro(line);
                    break;
                // Yields null when the typed event does not parse.
                case '{':
                    ret = ParseTypedEvent(line);
                    break;
                // Reads the rest of the group, up to its closing "|", from the reader itself.
                case '|':
                    ret = await ParseRandom(line, reader, script);
                    break;
                case '-' :
                    // skip lines starting with '-' as they are comments
                    break;
                // Any other line is treated as speech, and lines that do not match regexActor give
                // null and vanish.
                default:
                    ret = ParseSpeech(line);
                    break;
            }
            return ret;
        }

        private static bool IsRemovedRouteMetadataDirective(string line)
        {
            // Takes the key before the first '=', ':', space or tab, strips '-', '_' and
            // whitespace, and compares it ignoring case. For example, "#Route_Family: local" gives
            // "RouteFamily", which matches.
            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }

            string trimmed = line.Trim();
            if (!trimmed.StartsWith("#", StringComparison.Ordinal))
            {
                return false;
            }

            trimmed = trimmed[1..].Trim();
            if (trimmed.Length == 0)
            {
                return false;
            }

            int separatorIndex = trimmed.IndexOfAny(new[] { '=', ':', ' ', '\t' });
            string key = separatorIndex < 0 ? trimmed : trimmed[..separatorIndex];
            key = new string(key.Where(character => character != '-' && character != '_' && !char.IsWhiteSpace(character)).ToArray());
            return RemovedRouteMetadataDirectiveKeys.Contains(key);
        }

        /// <summary>
        /// Parse conditional scripts
        /// </summary>
        /// <param name="line">the script line</param>
        /// <param name="script">the current script</param>
        protected void ParseConditional(string line, Script script)
        {
            // Removed route metadata directives are ignored completely and not even added as a
            // label.
            if (IsRemovedRouteMetadataDirective(line))
            {
                return;
            }

            // Category declarations are recorded on the script and are not added as labels.
            if (ScriptCategoryDirective.TryParse(line, out string? category))
            {
                script.AddCategoryDeclaration(category);
                return;
            }

            // Only exact, case-sensitive names add a condition; each is a predicate over the
            // flight and the controller's system. "#LocalDestination" adds no condition but is
            // still labelled below.
            switch (line)
            {
                case "#localDestination":
                    // condition is true if the destination of the flight is also the current controller position
                    script.AddCondition((Flight f, StarSystem s) => f.DestinationStation != null && f.DestinationStation.System.Equals(s) && !f.DepartureStation.Equals(f.DestinationStation));
                    break;
                case "#remoteDestination":
                    // condition is true if the destination of the flight is not at the current controller
                    script.AddCondition((Flight f, StarSystem s) => f.DestinationStation != null && f.DestinationStation.System.Id64 != s.Id64);
                    break;
                case "#localDeparture":
                    // condition is true if the flight departs from the current controller position
                    script.AddCondition((Flight f, StarSystem s) => f.DepartureStation != null && f.DepartureStation.System.Equals(s));
                    break;
                case "#remoteDeparture":
                    // condition is true if the flight does not depart from the current controller position
                    script.AddCondition((Flight f, StarSystem s) => f.DepartureStation != null && !f.DepartureStation.System.Equals(s));
                    break;
                case "#emptySystem":
                    // condition is true if the system we talk is empty
                    script.AddCondition((Flight f, StarSystem s) => TrafficEligibility.IsControllerFreeEmptySystemEligible(s));
                    break;
                case "#nonEmptySystem":
                    // condition is true if the system we talk is NOT empty
                    script.AddCondition((Flight f, StarSystem s) => TrafficEligibility.IsOrdinaryTrafficEligible(s));
                    break;
                case "#distanceKnown":
                    // condition is true if the destination has a known distance to star
                    script.AddCondition((Flight f, StarSystem s) => f.DestinationStation != null && f.DestinationStation.DistanceToStar.HasValue);
                    break;
                case "#spaceDestination":
                    // condition is true if the flight ends in space (no planet)
                    script.AddCondition((Flight f, StarSystem s) => f.DestinationStation != null && !f.DestinationStation.IsPlanetary);
                    break;
                case "#planetDestination":
                    // condition is true if the flight ends in a planetary port
                    script.AddCondition((Flight f, StarSystem s) => f.DestinationStation != null && f.DestinationStation.IsPlanetary);
                    break;
                case "#emergency":
                    // condition is true if an emergency is allowed
                    script.AddCondition((Flight f, StarSystem s) => f.IsEmergencyAllowed);
                    break;
                case "#newsystem":
                    // condition is true if arriving in a new system. used as a filter for greeting
                    script.AddCondition((Flight f, StarSystem s) => f.TrafficManager.IsNewSystem);
                    break;
                case "#securityPresent":
                    // condition is true if the system has sufficient security present to scare illegal aggressors
                    script.AddCondition((Flight f, StarSystem s) => f.TrafficManager.CurrentSecurityLevel > 0);
                    break;
                case "#faction-boom":
                    // condition is true if the system's supporting faction is currently in a "Boom" state
                    script.AddCondition((Flight f, StarSystem s) => f.IsFactionState("Boom"));
                    break;
                case "#faction-bust":
                    // condition is true if the system's supporting faction is currently in a "Bust" state
                    script.AddCondition((Flight f, StarSystem s) => f.IsFactionState("Bust"));
                    break;
                case "#faction-war":
                    // condition is true if the system's supporting faction is currently in a "War" or "Civil War" state
                    script.AddCondition((Flight f, StarSystem s) => f.IsFactionState("War") || f.IsFactionState("CivilWar"));
                    break;
                case "#faction-famine":
                    // condition is true if the system's supporting faction is currently in a "Famine" state
                    script.AddCondition((Flight f, StarSystem s) => f.IsFactionState("Famine"));
                    break;
                case "#faction-outbreak":
                    // condition is true if the system's supporting faction is currently in an "Outbreak" state
                    script.AddCondition((Flight f, StarSystem s) => f.IsFactionState("Outbreak"));
                    break;
                case "#faction-lockdown":
                    // condition is true if the system's supporting faction is currently in a "Lockdown" state
                    script.AddCondition((Flight f, StarSystem s) => f.IsFactionState("Lockdown"));
                    break;
                case "#passengerLiner":
                    // condition is true if the Flight is a Passenger Liner operation
                    script.AddCondition((Flight f, StarSystem s) => f is PassengerLinerFlight);
                    break;
            }
            // Every other '#' line, whether or not it added a condition, is also kept as a label.
            script.AddLabel(line);
        }

        /// <summary>
        /// Parse a macro expansion. Macro match between square brackets, e.g. <c>[greeting]</c> expands into GenerateGreeting().
        /// </summary>
        /// <param name="line">the script line</param>
        /// <returns>the macro element</returns>
        protected ScriptElement? ParseMacro(string line)
        {
            // Only "[greeting]" expands, in any letter case; any other macro gives null and adds
            // no element.
            return line.ToLowerInvariant() switch
            {
                "[greeting]" => GenerateGreeting(),
                _ => null
            };
        }

        /// <summary>
        /// Generate greeting macro.
        /// </summary>
        /// <returns>the script element that corresponds to the greeting.</returns>
        protected ScriptElement GenerateGreeting()
        {
            // Returns the head of a three-element chain with a 5 to 10 pause in the middle;
            // ParseScript finds its end through GetStructuralTail.
            var ret = ParseSpeech("p: {ctrl}. {ME}. {pilot greeting}.");
            ret.NextElement = ParseDelay("!5-10");
            ret.NextElement.NextElement = ParseSpeech("c: {ME}. {ctrl}. {control greeting}.");
            return ret;
        }

        /// <summary>
        /// Parse a pause delay introduced with a '!', e.g '!5-10'
        /// </summary>
        /// <param name="line">the the corresponding script line with the delay</param>
        /// <returns>a delay script element or null</returns>
        protected ScriptElement? ParseDelay(string line)
        {
            // The pattern is anchored, so there is at most one match; "!5" or "!5-" give null.
            Regex rx = new Regex(@"^!(?<min>\d+)-(?<max>\d+)$",
                RegexOptions.Singleline);
            foreach (Match m in rx.Matches(line))
            {
                if (m.Success)
                {
                    // Digit strings too large for int throw OverflowException here, which Parse
                    // reports as a FormatException.
                    int min = int.Parse(m.Groups["min"].Value, CultureInfo.InvariantCulture);
                    int max = int.Parse(m.Groups["max"].Value, CultureInfo.InvariantCulture);
                    // For example, "!5-10" gives ScriptDelay(5, 10).
                    return new ScriptDelay(min, max);
                }
            }
            return null;
        }

        protected ScriptElement? ParseTypedEvent(string line)
        {
            // The parse error text is discarded here; DiagnoseBlock reports it instead.
            return ScriptTypedEventParser.TryParse(line, out ScriptTypedEvent? typedEvent, out _)
                ? typedEvent
                : null;
        }

        /// <summary>
        /// Parse a probability modifier directive introduced with a '%', e.g '%70'
        /// </summary>
        /// <param name="line">the the corresponding script line with the probability</param>
        protected void ParseProbabilityModifier(string line, Script script)
        {
            // For example, "%70" sets 0.7. A line that does not match leaves the probability
            // unchanged, and when there are several '%' lines the last one wins.
            Regex rx = new Regex(@"^%(?<modifier>\d+)$",
                RegexOptions.Singleline);
            foreach (Match m in rx.Matches(line))
            {
                if (m.Success)
                {
                    // Digit strings too large for int throw OverflowException, which Parse reports
                    // as a FormatException.
                    double modifier = int.Parse(m.Groups["modifier"].Value, CultureInfo.InvariantCulture) / 100.0;
                    script.Probability = modifier;
                }
            }
        }

        /// <summary>
        /// Parse a random lines script. Random line elements start with '|' followed until an element '|'
        /// contains a list of lines enclosed in |
        /// e.g.
        /// |  1..10
        /// | 20..30
        /// | 40..50
        /// |
        /// Three lines in random order will be generated from 1..10, 20..30 and 40..50.
        /// Other elements may be set in the branch.
        /// A line preceding this script element may start with a number, e.g. '|50' to define the probability
        /// </summary>
        /// <param name="line">the current script line</param>
        /// <param name="reader">the stream reader to read following lines</param>
        /// <param name="script">the current script</param>
        /// <returns>the script element for the random element</returns>
        /// <exception cref="Exception">when something goes wrong</exception>
        protected async Task<ScriptElement?> ParseRandom(string line, StreamReader reader, Script script)
        {
            // The opening line sets the group's probability: "|25" gives 0.25, while "|" or any
            // other text gives 1.0.
            var match = Regex.Match(line, @"^\|(?<modifier>\d+)$");
            double probability = match.Success
                ? int.Parse(match.Groups["modifier"].Value, CultureInfo.InvariantCulture) / 100.0
                : 1.0;

            ScriptRandom randomElt = new ScriptRandom(probability);
            bool isComplete = false;

            // Reads until the closing "|" or end of stream. The group is returned either way.
            while (!isComplete && !reader.EndOfStream)
            {
                line = await reader.ReadLineAsync();
                if (line == null)
                {
                    break;
                }

                line = FixUnicodeCorruption(line.Trim());
                if (line.Length == 0)
                {
                    // Blank lines inside the group are skipped, so here a group can cross a blank
                    // line, though ReadSourceBlocks splits blocks there.
                    continue;
                }

                if (line == "|")
                {
                    isComplete = true;
                    continue;
                }

                if (line == "||")
                {
                    // "||" starts the ELSE branch with weight 0.
                    randomElt.StartBranch(0, isElse: true);
                    continue;
                }

                // "|N" inside the group starts a weighted branch; for example, "|30" gives 0.3.
                var weightedMatch = Regex.Match(line, @"^\|(?<modifier>\d+)$");
                if (weightedMatch.Success)
                {
                    double weightedProbability = int.Parse(weightedMatch.Groups["modifier"].Value, CultureInfo.InvariantCulture) / 100.0;
                    randomElt.StartBranch(weightedProbability, false);
                    continue;
                }

                ScriptElement? subElt = null;
                // Continuations are folded as at the top level. If a blank line ended the fold,
                // the group is closed.
                var (continuedLine, randomBlockEnded) = await FoldContinuationLines(line, reader);
                line = continuedLine;
                subElt = await ParseScriptLine(line, reader, script);
                if (subElt != null)
                {
                    // Directive and '%' lines give null here too, so inside a branch they still
                    // change the script rather than the branch.
                    randomElt.SetNextRandomElement(subElt);
                }

                if (randomBlockEnded)
                {
                    isComplete = true;
                }
            }

            return randomElt;
        }

        /// <summary>
        /// Parse a script line that seems to be a speaker line, e.g. "p: Hello tower.". Optionally spoken lines
        /// may render placeholders such as <c>{ctrl}</c> into actual information
        /// </summary>
        /// <param name="line">the current script line</param>
        /// <returns>The script element which renders the speech</returns>
        /// <exception cref="Exception">on unknown types or actors</exception>
        protected ScriptElement? ParseSpeech(string line)
        {
            // Check if line matches the actor matching regex
            Match actorMatch = regexActor.Match(line);
            // Speech needs a lower-case actor followed by ": ", so "P: hi" or "c:hi" give null.
            if (!actorMatch.Success)
            {
                // If actor cannot be parsed, the line does not seem to be a speech
                return null;
            }

            return ParseSpeechActor(actorMatch, regexText);
        }

        /// <summary>
        /// Builds one ScriptLine for each '@'-separated part of the text. It returns that line
        /// alone when there is a single alternative, and the container otherwise.
        /// </summary>
        private ScriptElement ParseSpeechActor(Match match, Regex regexText)
        {
            string actor = match.Groups["actor"].Value;
            string text = match.Groups["text"].Value;

            // Throws on an unknown actor, which aborts Parse.
            var actorType = ParseActorType(actor);

            // Check for alternative lines marked with '@'
            var textParts = text.Split('@');

            // Parts are trimmed once, so spaces inside a part stay in its literals.
            ScriptAlternativeLines alternatives = new ScriptAlternativeLines();

            foreach (var part in textParts)
            {
                var scriptLine = new ScriptLine(actorType);
                var textPart = part?.Trim();
                // Each pass takes the literal up to the first '{' and at most one placeholder,
                // then continues with the rest. "Hello {ctrl}, go" gives "Hello ", then ctrl, then
                // ", go".
                while (!string.IsNullOrWhiteSpace(textPart))
                {
                    var textMatch = regexText.Match(textPart);
                    if (textMatch.Success)
                    {
                        textPart = ParseSpeechText(textMatch, scriptLine);
                    }
                    else
                    {
                        textPart = null; // let's do nothing on the text part
                    }
                }
                // Parts that give no elements, such as an empty part after a trailing '@', are not
                // kept as alternatives.
                if (scriptLine.Elements.Count > 0)
                {
                    alternatives.Lines.Add(scriptLine);
                }
            }

            // If there's only one alternative, return it directly instead of the alternatives container
            if (alternatives.Lines.Count == 1)
            {
                return alternatives.Lines.Single();
            }

            return alternatives;
        }

        /// <summary>
        /// Given the current speech line and a harvested text part, sets the script line for the corresponding speaker.
        /// The text line may be split up into parts that are not rendered and parts that shall be filled with value provides,
        /// such as the status of the destination system.
        /// </summary>
        /// <param name="lineMatch">the match for the text part</param>
        /// <param name="scriptLine">the script line speech which is to be rendered</param>
        private string ParseSpeechText(Match lineMatch, ScriptLine scriptLine)
        {
            // The literal is the text before the first '{', the placeholder is the name inside the
            // braces, and the text is whatever follows.
            string literal = lineMatch.Groups["literal"].Value;
            string placeholder = lineMatch.Groups["placeholder"].Value;
            string text = lineMatch.Groups["text"].Value;

            if (!string.IsNullOrEmpty(literal))
            {
                var scriptLineLiteral = new ScriptLineLiteral(literal);
                scriptLine.Elements.Add(scriptLineLiteral);
            }

            // An unknown placeholder name throws from ParsePlaceholderType.
            if (!string.IsNullOrWhiteSpace(placeholder))
            {
                var placeholderType = ParsePlaceholderType(placeholder);
                var scriptLinePlaceholder = new ScriptLinePlaceholder(placeholderType);
                scriptLine.Elements.Add(scriptLinePlaceholder);
            }

            // The remainder is returned for the caller's next pass; an empty remainder ends its
            // loop.
            return text;
        }

        /// <summary>
        /// Parse the placeholder type from the given string literal.
        /// </summary>
        private ScriptLinePlaceholders ParsePlaceholderType(string placeholder)
        {
            if (!ScriptTokenCatalog.TryGetPlaceholder(placeholder, out ScriptLinePlaceholders placeholderType))
            {
                // Thrown during parsing, this stops the stream and Parse reports it as a
                // FormatException.
                throw new Exception("Unknown placeholder: " + placeholder);
            }

            return placeholderType;
        }

        /// <summary>
        /// Parse actor from the given string literal.
        /// </summary>
        private ScriptActors ParseActorType(string actor)
        {
            // The same catalog lookup DiagnoseSpeech uses; a failure here aborts Parse with a
            // FormatException.
            if (!ScriptTokenCatalog.TryGetActor(actor, out ScriptActors actorType))
            {
                throw new Exception("Unknown actor: " + actor);
            }

            return actorType;
        }
    }
}
