// Stands in for the outside EliteJournalReader library: follows the game's journal folder and raises typed events.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EliteJournalReader.Events;

namespace EliteJournalReader
{
    public class MessageReceivedEventArgs : EventArgs
    {
        public string EventType { get; set; }
        public JournalEventArgs EventArgs { get; set; }
        public JToken JToken { get; set; }
        public string Json { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Reads the newest Journal.*.log of a folder (the backlog first, then every line the game appends,
    /// moving on to newer journals as they appear) and raises MessageReceived and the typed events.
    /// </summary>
    public class JournalWatcher : IDisposable
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
        private readonly Dictionary<string, JournalEvent> byName = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Type, JournalEvent> byType = new();
        private readonly object fireLock = new(), readLock = new();
        private string currentFile;
        private long position;
        private CancellationTokenSource cts;
        private Task loop;
        private int loopThreadId;

        public JournalWatcher(string path)
        {
            Path = path;
            foreach (var t in typeof(JournalWatcher).Assembly.GetTypes())
            {
                if (t.IsAbstract || !typeof(JournalEvent).IsAssignableFrom(t)) continue;
                var evt = (JournalEvent)Activator.CreateInstance(t);
                byType[t] = evt;
                foreach (var name in evt.EventNames) byName[name] = evt;
            }
        }

        public string Path { get; }
        public bool IsLive { get; protected set; }
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;
        public event EventHandler<ErrorEventArgs> Error;

        public T GetEvent<T>() where T : JournalEvent => (T)byType[typeof(T)];

        /// <summary>Reads the backlog of the newest journal (unless already live), then follows the folder in the background.</summary>
        public virtual Task StartWatching() => Task.Run(() =>
        {
            lock (readLock)
            {
                if (loop != null) return;
                if (!IsLive)
                {
                    ProcessPreviousJournals();
                    IsLive = true;
                }
                var source = cts = new CancellationTokenSource();
                loop = Task.Factory.StartNew(() => Follow(source.Token), source.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
        });

        public virtual void StopWatching()
        {
            var running = CancelLoop();
            if (running != null && loopThreadId != Environment.CurrentManagedThreadId)
                try { running.Wait(); } catch (AggregateException) { }
        }

        public virtual async Task StopWatchingAsync(CancellationToken cancellationToken = default)
        {
            var running = CancelLoop();
            if (running != null && loopThreadId != Environment.CurrentManagedThreadId)
                await Task.WhenAny(running, Task.Delay(Timeout.Infinite, cancellationToken)).ConfigureAwait(false);
        }

        private Task CancelLoop()
        {
            lock (readLock)
            {
                var running = loop;
                cts?.Cancel();
                loop = null;
                return running;
            }
        }

        private void Follow(CancellationToken token)
        {
            loopThreadId = Environment.CurrentManagedThreadId;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    lock (readLock)
                    {
                        if (token.IsCancellationRequested) break;
                        ReadNewLines();
                        var newest = FindJournals().LastOrDefault();
                        if (newest != null && !string.Equals(newest, currentFile, StringComparison.Ordinal)
                            && (currentFile == null || Compare(newest, currentFile) > 0))
                        {
                            currentFile = newest;
                            position = 0;
                            ReadNewLines();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Journal watcher: " + ex.Message);
                    OnError(new ErrorEventArgs(ex));
                }
                token.WaitHandle.WaitOne(PollInterval);
            }
        }

        /// <summary>Processes the newest journal from its start; returns the number of lines read, or -1 when there is none.</summary>
        protected virtual int ProcessPreviousJournals()
        {
            lock (readLock)
            {
                var newest = FindJournals().LastOrDefault();
                if (newest == null) return -1;
                currentFile = newest;
                position = 0;
                return ReadNewLines();
            }
        }

        /// <summary>Processes the complete lines appended to the current journal since the last read.</summary>
        private int ReadNewLines()
        {
            if (currentFile == null || !File.Exists(currentFile)) return 0;
            byte[] bytes;
            using (var fs = new FileStream(currentFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (fs.Length < position) position = 0;
                if (fs.Length == position) return 0;
                fs.Seek(position, SeekOrigin.Begin);
                bytes = new byte[fs.Length - position];
                int read = 0, n;
                while (read < bytes.Length && (n = fs.Read(bytes, read, bytes.Length - read)) > 0) read += n;
                if (read < bytes.Length) Array.Resize(ref bytes, read);
            }
            int end = Array.LastIndexOf(bytes, (byte)'\n') + 1;
            if (end == 0) return 0;
            position += end;
            int count = 0;
            foreach (var line in Encoding.UTF8.GetString(bytes, 0, end).Split('\n'))
                if (ProcessLine(line)) count++;
            return count;
        }

        /// <summary>Processes every journal line of the given text (a journal's content).</summary>
        public void ParseText(string text)
        {
            if (text == null) return;
            foreach (var line in text.Split('\n')) ProcessLine(line);
        }

        private bool ProcessLine(string line)
        {
            line = line.Trim().TrimStart('\uFEFF');
            if (line.Length == 0) return false;
            JObject evt;
            try { evt = JournalJson.ParseLine(line); }
            catch (JsonException ex)
            {
                Trace.TraceWarning($"Journal watcher: skipped unreadable line ({ex.Message}): {line}");
                return false;
            }
            Process(evt, line);
            return true;
        }

        /// <summary>Handles one journal line that was already parsed (file or network).</summary>
        protected void Process(JObject journalEvent, string json)
        {
            var name = journalEvent?.Value<string>("event");
            if (string.IsNullOrEmpty(name)) return;
            Fire(name, journalEvent, json);
        }

        protected void Process(string journalEvent, string json) => ProcessLine(json ?? string.Empty);

        /// <summary>Raises MessageReceived and the typed event registered under the name.</summary>
        protected void FireEvent(string eventName, JObject journalEvent) => Fire(eventName, journalEvent, journalEvent.ToString(Formatting.None));

        private void Fire(string name, JObject evt, string json)
        {
            byName.TryGetValue(name, out var journalEvent);
            JournalEventArgs args;
            try
            {
                args = journalEvent?.Parse(evt) ?? JournalJson.ToArgs(evt, typeof(JournalEventArgs));
                if (args is NavRouteEvent.NavRouteEventArgs { Route: null } route)
                    route.Route = ReadSideFile<NavRouteEvent.NavRouteEventArgs>("NavRoute.json")?.Route;
                if (args is MarketEvent.MarketEventArgs { Items: null } market)
                    market.Items = ReadMarketJson()?.Items;
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"Journal watcher: cannot read {name} event: {ex.Message}");
                return;
            }
            lock (fireLock)
            {
                try
                {
                    MessageReceived?.Invoke(this, new MessageReceivedEventArgs { EventType = name, EventArgs = args, JToken = evt, Json = json, Timestamp = args.Timestamp });
                    journalEvent?.Raise(this, args);
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"Journal watcher: handler of {name} failed: {ex}");
                }
            }
        }

        protected virtual void OnError(ErrorEventArgs e) => Error?.Invoke(this, e);

        /// <summary>Reads the named events from every journal in the folder, oldest first, without raising them.</summary>
        public IEnumerable<object> RetrieveHistoricalEvents(Action<double> progress, params string[] eventNames)
        {
            var journals = FindJournals();
            var wanted = new HashSet<string>(eventNames ?? [], StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < journals.Count; i++)
            {
                List<string> lines;
                try { lines = ReadAllLines(journals[i]); }
                catch (IOException) { continue; }
                foreach (var line in lines)
                {
                    if (!wanted.Any(n => line.IndexOf("\"" + n + "\"", StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                    JObject evt;
                    try { evt = JournalJson.ParseLine(line); } catch (JsonException) { continue; }
                    var name = evt.Value<string>("event");
                    if (name == null || !wanted.Contains(name)) continue;
                    yield return byName.TryGetValue(name, out var je) ? je.Parse(evt) : JournalJson.ToArgs(evt, typeof(JournalEventArgs));
                }
                progress?.Invoke((i + 1) / (double)journals.Count);
            }
        }

        public MarketEvent.MarketEventArgs ReadMarketJson() => ReadSideFile<MarketEvent.MarketEventArgs>("Market.json");
        public CargoEvent.CargoEventArgs ReadCargoJson() => ReadSideFile<CargoEvent.CargoEventArgs>("Cargo.json");

        private T ReadSideFile<T>(string fileName) where T : JournalEventArgs
        {
            var file = System.IO.Path.Combine(Path, fileName);
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    if (!File.Exists(file)) return null;
                    var text = string.Join("\n", ReadAllLines(file)).Trim();
                    return text.Length == 0 ? null : JournalJson.ToArgs<T>(JournalJson.ParseLine(text));
                }
                catch (Exception ex) when (ex is IOException or JsonException)
                {
                    Thread.Sleep(100); // the game may be writing it
                }
            }
            return null;
        }

        internal static List<string> ReadAllLines(string file)
        {
            var lines = new List<string>();
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(fs, Encoding.UTF8);
            string line;
            while ((line = reader.ReadLine()) != null) lines.Add(line);
            return lines;
        }

        /// <summary>The folder's journals, oldest first.</summary>
        private List<string> FindJournals()
        {
            if (string.IsNullOrEmpty(Path) || !Directory.Exists(Path)) return [];
            var files = Directory.GetFiles(Path, "Journal.*.log").ToList();
            files.Sort(Compare);
            return files;
        }

        private static int Compare(string a, string b)
        {
            int c = JournalTime(a).CompareTo(JournalTime(b));
            return c != 0 ? c : string.CompareOrdinal(System.IO.Path.GetFileName(a), System.IO.Path.GetFileName(b));
        }

        /// <summary>The start time in the file name (Journal.yyyy-MM-ddTHHmmss.NN.log or Journal.yyMMddHHmmss.NN.log), else its write time.</summary>
        private static DateTime JournalTime(string file)
        {
            var parts = System.IO.Path.GetFileName(file).Split('.');
            if (parts.Length >= 3 && DateTime.TryParseExact(parts[1], ["yyyy-MM-dd'T'HHmmss", "yyMMddHHmmss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
                return t;
            return File.GetLastWriteTime(file);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing) StopWatching();
        }
    }
}
