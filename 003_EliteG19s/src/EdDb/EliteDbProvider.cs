/*
 * Fetches a JavaScript data file over HTTP or reads it from disk, pulls out the object literal
 * assigned to eddb, rewrites it into parseable JSON and returns it as a JObject; RunAsync then
 * hands that object to EdDbImporter. JsToJsonConverter does the rewrite in three passes: strip
 * comments, drop trailing commas, then evaluate divisions of two number literals. Each pass uses
 * its own StringTracker, so characters inside quoted strings are copied unchanged. If the
 * normalized text fails to parse, the raw extracted text is tried instead.
 */
using EliteG19s.Memories;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Text;

namespace EliteG19s.EdDb
{
    public static class EdDbImportRunner
    {
        /// <summary>
        /// Download + parse + import into MemoryManager.
        /// </summary>
        /// <param name="memoryManager">MemoryManager instance to write ships/FSDs to</param>
        /// <param name="saveJsonPath">Optional path to save extracted JSON (e.g., AppDataPath/EDDB.json)</param>
        /// <param name="token">Cancellation token</param>
        public static async Task RunAsync(MemoryManager memoryManager, string saveJsonPath = null, CancellationToken token = default)
        {
            if (memoryManager == null) throw new ArgumentNullException(nameof(memoryManager));

            // Download, extraction and parse errors propagate from here, so the importer runs only
            // on a parsed object.
            JObject eddbJObject = await ParseEdDbAsync(saveJsonPath, token).ConfigureAwait(false);

            var importer = new EdDbImporter(memoryManager);
            importer.ImportFromEdDbJObject(eddbJObject);
        }

        /// <summary>
        /// Downloads and parses eddb.js from GitHub and returns a JObject with ship/module maps.
        /// </summary>
        public static async Task<JObject> ParseEdDbAsync(string saveJsonPath = null, CancellationToken token = default)
        {
            // A client is created per call and disposed when parsing is done.
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(60);

                string jsText;
                try
                {
                    // download text
                    jsText = await client.GetStringAsync("https://raw.githubusercontent.com/example-user/EDSY/refs/heads/master/eddb.js")
                                         .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Trace.TraceError("EdDbImportRunner: failed to download eddb.js: " + ex.Message);
                    // The error is traced and rethrown, so callers still see the failure.
                    throw;
                }

                if (string.IsNullOrWhiteSpace(jsText))
                {
                    throw new InvalidOperationException("Downloaded eddb.js is empty");
                }

                // Extract JSON object assigned to var eddb = ...;
                var jObj = ExtractAndParseEdDbJson(jsText);

                // Optionally save extracted JSON to file
                if (!string.IsNullOrEmpty(saveJsonPath))
                {
                    // Writes the parsed object serialized again, not the original script text,
                    // replacing any existing file.
                    File.WriteAllText(saveJsonPath, jObj.ToString());
                }

                return jObj;
            }
        }

        /// <summary>
        /// Parse from a local .js file (same behavior as download path but without web)
        /// </summary>
        public static Task<JObject> ParseFromFileAsync(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) throw new ArgumentNullException(nameof(filePath));
            var jsText = File.ReadAllText(filePath);
            var result = ExtractAndParseEdDbJson(jsText);
            // The work runs synchronously; file and parse errors are thrown from the call itself
            // rather than through the returned task.
            return Task.FromResult(result);
        }

        /// <summary>
        /// Extract the JSON literal after "var eddb = " in the file and parse to JObject.
        /// The eddb.js file is JavaScript, but in practice it contains a JSON-like object literal.
        /// </summary>
        private static JObject ExtractAndParseEdDbJson(string jsText)
        {
            // Find "var eddb =" then capture the object literal up to the last "}" followed by ";"
            var idxRegex = new Regex(@"var\s+eddb\s*=\s*(\{.*\})\s*;", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            // The greedy .* with Singleline spans newlines, so the capture runs from the first '{'
            // after the assignment to the last '}' that is followed by optional whitespace and
            // ';'.
            var m = idxRegex.Match(jsText);
            string jsonText;
            if (m.Success)
            {
                jsonText = m.Groups[1].Value.Trim();
            }
            else
            {
                // Fallback: try locating the "var eddb =" and then take rest of doc.
                var pos = jsText.IndexOf("var eddb =", StringComparison.OrdinalIgnoreCase);
                // The fallback looks for the literal text with single spaces; if it is absent, the
                // whole trimmed document is treated as the JSON.
                if (pos < 0)
                {
                    jsonText = jsText.Trim();
                }
                else
                {
                    // Example: "var eddb = {x:1};" gives '=' at 9, start 10 and lastSemi 16, so
                    // Substring(10, 7) trimmed is "{x:1};", with the semicolon included.
                    var start = jsText.IndexOf('=', pos) + 1;
                    // find last ';' in the text
                    var lastSemi = jsText.LastIndexOf(';');
                    // Also covers a missing ';' (-1), in which case the slice runs to the end of
                    // the text.
                    if (lastSemi <= start) lastSemi = jsText.Length - 1;
                    jsonText = jsText.Substring(start, lastSemi - start + 1).Trim();
                }
            }

            try
            {
                // Normalize JS-only constructs (comments, trailing commas, numeric divisions) before parsing
                var normalized = JsToJsonConverter.Normalize(jsonText);
                // Normalizing first lets script-only syntax parse as JSON.
                return JObject.Parse(normalized);
            }
            catch (Exception e)
            {
                // After tracing, the raw text is parsed; if that also fails, the exception reaches
                // the caller.
                Trace.TraceInformation(e.ToString());
                // Fallback: parse the extracted text as it is
                return JObject.Parse(jsonText);
            }
        }
    }

    public static class JsToJsonConverter
    {
        /// <summary>
        /// Tracks, one character at a time, whether the scan is inside a quoted string. Each
        /// character must be passed in order, including the quotes themselves.
        /// </summary>
        private class StringTracker
        {
            public bool InString { get; private set; }
            private char _stringChar;
            private bool _escape;

            /// <summary>
            /// After the opening quote InString is already true, so that quote is copied as string
            /// content; after the closing quote it is false, so the caller handles the closing
            /// quote as ordinary text, which every pass simply appends.
            /// </summary>
            public void Update(char c)
            {
                if (InString)
                {
                    // The character after a backslash is consumed here, so an escaped quote such
                    // as \" does not end the string.
                    if (_escape)
                    {
                        _escape = false;
                    }
                    else if (c == '\\')
                    {
                        _escape = true;
                    }
                    else if (c == _stringChar)
                    {
                        InString = false;
                        _stringChar = '\0';
                    }
                }
                else
                {
                    // Double, single and backtick quotes all open a string, which only the same
                    // quote character closes.
                    if (c == '"' || c == '\'' || c == '`')
                    {
                        InString = true;
                        _stringChar = c;
                    }
                }
            }
        }

        public static string Normalize(string js)
        {
            if (string.IsNullOrEmpty(js)) return js;

            // 1. Remove comments (non-destructive for strings)
            string result = RemoveComments(js);

            // 2. Remove trailing commas
            result = RemoveTrailingCommas(result);

            // 3. Replace numeric division
            result = ReplaceNumericDivisions(result);

            return result;
        }

        /// <summary>
        /// Comment state is checked before the tracker is updated, so quotes inside comments never
        /// open a string, and "//" inside a string is kept.
        /// </summary>
        private static string RemoveComments(string js)
        {
            var sb = new StringBuilder(js.Length);
            var tracker = new StringTracker();
            bool inLineComment = false;
            bool inBlockComment = false;

            for (int i = 0; i < js.Length; i++)
            {
                char c = js[i];

                if (inLineComment)
                {
                    // The line break that ends a line comment is kept, so line structure survives.
                    if (c == '\n' || c == '\r')
                    {
                        inLineComment = false;
                        sb.Append(c);
                    }
                    continue;
                }

                if (inBlockComment)
                {
                    if (c == '*' && i + 1 < js.Length && js[i + 1] == '/')
                    {
                        inBlockComment = false;
                        i++;
                    }
                    continue;
                }

                tracker.Update(c);

                if (tracker.InString)
                {
                    sb.Append(c);
                    continue;
                }

                if (c == '/' && i + 1 < js.Length)
                {
                    char next = js[i + 1];
                    if (next == '/')
                    {
                        inLineComment = true;
                        i++;
                        continue;
                    }

                    if (next == '*')
                    {
                        inBlockComment = true;
                        i++;
                        continue;
                    }
                }

                sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Example: "[1, 2, ]" becomes "[1, 2 ]"; only the comma is dropped and the whitespace
        /// after it is kept. Running after comment removal means a comment between comma and
        /// bracket no longer hides the bracket.
        /// </summary>
        private static string RemoveTrailingCommas(string input)
        {
            var sb = new StringBuilder(input.Length);
            var tracker = new StringTracker();

            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                tracker.Update(c);

                if (tracker.InString)
                {
                    sb.Append(c);
                    continue;
                }

                if (c == ',')
                {
                    int nextIdx = i + 1;
                    while (nextIdx < input.Length && char.IsWhiteSpace(input[nextIdx]))
                    {
                        nextIdx++;
                    }

                    // A comma followed only by whitespace to the end of the text is kept.
                    if (nextIdx < input.Length && (input[nextIdx] == '}' || input[nextIdx] == ']'))
                    {
                        continue;
                    }
                }

                sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Replaces a division of two numeric literals with its computed quotient. For example,
        /// "x: 1 / 2" becomes "x: 0.5". Operands are runs of digits and dots only, so a sign or
        /// exponent is not part of the match.
        /// </summary>
        private static string ReplaceNumericDivisions(string input)
        {
            var sb = new StringBuilder(input.Length);
            var tracker = new StringTracker();

            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                tracker.Update(c);

                if (tracker.InString)
                {
                    sb.Append(c);
                    continue;
                }

                // The right operand is read from the input but the left from the output builder,
                // so a quotient already written can become the left operand of a chained division:
                // "1/2/4" becomes 0.5, then 0.125.
                if (c == '/')
                {
                    // Look ahead for numeric literal
                    int fwdIdx = i + 1;
                    while (fwdIdx < input.Length && char.IsWhiteSpace(input[fwdIdx])) fwdIdx++;
                    
                    int rightBound = fwdIdx;
                    while (fwdIdx < input.Length && (char.IsDigit(input[fwdIdx]) || input[fwdIdx] == '.')) fwdIdx++;
                    
                    // Look back for numeric literal
                    int backIdx = sb.Length - 1;
                    while (backIdx >= 0 && char.IsWhiteSpace(sb[backIdx])) backIdx--;
                    
                    // leftEnd is the last non-space character already written; a letter or brace
                    // there stops the scan at once, so leftStart passes leftEnd and no left
                    // operand is found.
                    int leftEnd = backIdx;
                    while (backIdx >= 0 && (char.IsDigit(sb[backIdx]) || sb[backIdx] == '.')) backIdx--;
                    int leftStart = backIdx + 1;

                    bool leftMatch = leftEnd >= leftStart && leftStart >= 0 && leftStart < sb.Length && 
                                     (char.IsDigit(sb[leftStart]) || sb[leftStart] == '.');

                    // The right operand needs at least one digit or dot right after the skipped
                    // whitespace; otherwise the '/' is copied as it is.
                    bool rightMatch = rightBound <= fwdIdx - 1 && rightBound < input.Length && 
                                      (char.IsDigit(input[rightBound]) || input[rightBound] == '.');
                    
                    if (leftMatch && rightMatch)
                    {
                        string leftText = sb.ToString(leftStart, leftEnd - leftStart + 1);
                        string rightText = input.Substring(rightBound, fwdIdx - rightBound);
                        double leftValue, rightValue;
                        // Truncating at leftStart removes the left operand and the whitespace
                        // after it before the result is written.
                        sb.Length = leftStart;
                        if (double.TryParse(leftText, NumberStyles.Float, CultureInfo.InvariantCulture, out leftValue) &&
                            double.TryParse(rightText, NumberStyles.Float, CultureInfo.InvariantCulture, out rightValue))
                            sb.Append((leftValue / rightValue).ToString("R", CultureInfo.InvariantCulture));
                        else
                            sb.Append('0');
                        // Resumes after the right operand; those skipped digits, dots and spaces
                        // contain no quotes, so the tracker state stays correct.
                        i = fwdIdx - 1;
                        continue;
                    }
                }

                sb.Append(c);
            }

            return sb.ToString();
        }
    }
}
