using System.Diagnostics;

namespace EliteG19s
{
    /// <summary>Writes trace output to the log file (its folder is created), one line per event with its local time and level.</summary>
    public class LogTraceListener(string path, string name) : TextWriterTraceListener(CreateFolder(path), name)
    {
        private static string CreateFolder(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            return path;
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            if (Filter == null || Filter.ShouldTrace(eventCache, source, eventType, id, message, null, null, null))
                WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{eventType}] {message}");
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args) =>
            TraceEvent(eventCache, source, eventType, id, args?.Length > 0 ? string.Format(format, args) : format);
    }
}
