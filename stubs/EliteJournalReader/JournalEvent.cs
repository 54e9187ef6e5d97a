// Stands in for the outside EliteJournalReader library: event base types, JSON settings and enum helpers.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EliteJournalReader
{
    /// <summary>Arguments of every journal event: the line's timestamp and the parsed line itself.</summary>
    public class JournalEventArgs : EventArgs
    {
        public DateTime Timestamp { get; set; }
        /// <summary>The parsed journal line. A field, so that stores mapping the properties (LiteDB) leave it out.</summary>
        [JsonIgnore] public JObject OriginalEvent;
    }

    /// <summary>One journal event type; its names are the "event" values it handles.</summary>
    public abstract class JournalEvent
    {
        protected JournalEvent(params string[] eventNames)
        {
            var name = GetType().Name;
            EventNames = eventNames is { Length: > 0 } ? eventNames : [name.EndsWith("Event") ? name.Substring(0, name.Length - 5) : name];
        }
        internal IReadOnlyList<string> EventNames { get; }
        internal abstract JournalEventArgs Parse(JObject evt);
        internal abstract void Raise(object sender, JournalEventArgs args);
    }

    public abstract class JournalEvent<TArgs> : JournalEvent where TArgs : JournalEventArgs
    {
        protected JournalEvent(params string[] eventNames) : base(eventNames) { }

        public event EventHandler<TArgs> Fired;
        internal override JournalEventArgs Parse(JObject evt) => JournalJson.ToArgs<TArgs>(evt);
        internal override void Raise(object sender, JournalEventArgs args) => Fired?.Invoke(sender, (TArgs)args);
    }

    /// <summary>Turns journal JSON into typed arguments (property names are the journal keys).</summary>
    internal static class JournalJson
    {
        public static readonly JsonSerializerSettings Settings = new()
        {
            MissingMemberHandling = MissingMemberHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            Converters = { new LenientEnumConverter() },
            Error = (s, e) => e.ErrorContext.Handled = true,
        };
        public static readonly JsonSerializer Serializer = JsonSerializer.Create(Settings);

        public static JObject ParseLine(string line)
        {
            using var reader = new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.None };
            return JObject.Load(reader);
        }

        public static T ToArgs<T>(JObject evt) where T : JournalEventArgs => (T)ToArgs(evt, typeof(T));

        public static JournalEventArgs ToArgs(JObject evt, Type argsType)
        {
            var args = (JournalEventArgs)(evt.ToObject(argsType, Serializer) ?? Activator.CreateInstance(argsType));
            args.OriginalEvent = evt;
            return args;
        }
    }

    /// <summary>Reads enums from journal strings (by name or [EnumMember] value, any case) or numbers; unknown values give the default.</summary>
    internal sealed class LenientEnumConverter : JsonConverter
    {
        public override bool CanWrite => false;
        public override bool CanConvert(Type t) => (Nullable.GetUnderlyingType(t) ?? t).IsEnum;
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();

        public override object ReadJson(JsonReader reader, Type t, object existing, JsonSerializer serializer)
        {
            var enumType = Nullable.GetUnderlyingType(t) ?? t;
            var token = JToken.Load(reader);
            if (token.Type == JTokenType.Null) return t == enumType ? Activator.CreateInstance(enumType) : null;
            if (token.Type == JTokenType.Integer) return Enum.ToObject(enumType, token.Value<long>());
            return EnumHelpers.Parse(enumType, token.ToString()) ?? Activator.CreateInstance(enumType);
        }
    }

    public static class EnumHelpers
    {
        private static readonly ConcurrentDictionary<Type, Dictionary<string, object>> byText = new();

        /// <summary>The journal text of an enum value: its [EnumMember] value, else its name.</summary>
        public static string StringValue(this Enum value)
        {
            if (value == null) return null;
            var field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<EnumMemberAttribute>()?.Value ?? value.ToString();
        }

        internal static object Parse(Type enumType, string text)
        {
            var map = byText.GetOrAdd(enumType, et =>
            {
                var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in et.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    if (f.GetCustomAttribute<EnumMemberAttribute>()?.Value is { } v) d[v] = f.GetValue(null);
                    if (!d.ContainsKey(f.Name)) d[f.Name] = f.GetValue(null);
                }
                return d;
            });
            text = text?.Trim();
            if (string.IsNullOrEmpty(text)) return null;
            if (map.TryGetValue(text, out var r)) return r;
            if (text.IndexOf(',') >= 0 && enumType.IsDefined(typeof(FlagsAttribute), false))
            {
                long bits = 0;
                foreach (var part in text.Split(','))
                    if (map.TryGetValue(part.Trim(), out var p)) bits |= Convert.ToInt64(p);
                return Enum.ToObject(enumType, bits);
            }
            return long.TryParse(text, out var n) ? Enum.ToObject(enumType, n) : null;
        }
    }
}
