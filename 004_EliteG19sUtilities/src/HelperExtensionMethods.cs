using System.Diagnostics;
using System.Text;
using Newtonsoft.Json;

namespace EliteG19s.Utilities
{
    public static class HelperExtensionMethods
    {
        /// <summary>Message of the exception and of every inner exception, joined with " -> ".</summary>
        public static string GetErrorMessage(this Exception exception)
        {
            if (exception == null)
                return string.Empty;
            if (exception is AggregateException aggregate && aggregate.InnerExceptions.Count > 0)
                return string.Join(" | ", aggregate.Flatten().InnerExceptions.Select(GetErrorMessage));
            var builder = new StringBuilder($"{exception.GetType().Name}: {exception.Message}");
            for (var inner = exception.InnerException; inner != null; inner = inner.InnerException)
                builder.Append($" -> {inner.GetType().Name}: {inner.Message}");
            return builder.ToString();
        }

        /// <summary>Lets the task run on; a fault is traced instead of being lost. Cancellation is not an error.</summary>
        public static void FireAndForget(this Task task)
        {
            task?.ContinueWith(t => Trace.TraceError("Background task failed: " + t.Exception.GetErrorMessage()),
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        /// <summary>Application ticks of a time span (the 100 ns ticks that TimeProvider counts in).</summary>
        public static long ToAppTicks(this TimeSpan span) => span.Ticks;

        /// <summary>JSON text of the object, or null when it cannot be serialized.</summary>
        public static string TrySerialize(this object value)
        {
            try { return value == null ? null : JsonConvert.SerializeObject(value); }
            catch (Exception e) { Trace.TraceWarning("Serialize failed: " + e.GetErrorMessage()); return null; }
        }

        /// <summary>Object read from JSON text, or default when the text cannot be read.</summary>
        public static T TryDeserialize<T>(this string json)
        {
            try { return string.IsNullOrEmpty(json) ? default : JsonConvert.DeserializeObject<T>(json); }
            catch (Exception e) { Trace.TraceWarning("Deserialize failed: " + e.GetErrorMessage()); return default; }
        }

        /// <summary>A restored copy of the object: serialized and read back as <typeparamref name="T"/>.</summary>
        public static T TryDeserialize<T>(this object value) => value.TrySerialize().TryDeserialize<T>();
    }
}
