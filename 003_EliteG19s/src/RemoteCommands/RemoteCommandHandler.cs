/*
 * Defines the contract each remote command handler fulfils and the parameter-reading helpers they
 * share. A handler exposes its command name, an example JSON payload and an asynchronous execute
 * method, which receives the RemoteControl and the command's JSON parameters. The PropAs helpers
 * return the caller's default for a null parameters object or a missing property. They accept both
 * native JSON values and strings that parse to the wanted type.
 */
using System.Linq;
using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands;

public abstract class RemoteCommandHandler
    {
        public abstract string CommandName { get; }
        
        public abstract Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters);

        public virtual string ExamplePayload => "{}";

        protected string PropAsString(JObject parameters, string propName, string defaultValue = "")
        {
            if (parameters == null) return defaultValue;
            if (parameters.TryGetValue(propName, out JToken token))
                return token?.ToString() ?? defaultValue;
            return defaultValue;
        }

        /// <summary>
        /// Integer tokens convert directly and anything else is parsed from its text. So "42" gives
        /// 42, but 4.5 or "4.5" fail to parse and yield the default.
        /// </summary>
        protected int PropAsInt(JObject parameters, string propName, int defaultValue = 0)
        {
            if (parameters == null) return defaultValue;
            if (parameters.TryGetValue(propName, out JToken token))
            {
                if (token.Type == JTokenType.Integer) return token.ToObject<int>();
                if (int.TryParse(token.ToString(), out int res)) return res;
            }
            return defaultValue;
        }

        /// <summary>
        /// Accepts a JSON boolean, the text true or false in any case, or an integer where any
        /// nonzero value means true. For example, 2 gives true, "0" gives false and "yes" gives the
        /// default.
        /// </summary>
        protected bool PropAsBool(JObject parameters, string propName, bool defaultValue = false)
        {
            if (parameters == null) return defaultValue;
            if (parameters.TryGetValue(propName, out JToken token))
            {
                if (token.Type == JTokenType.Boolean) return token.ToObject<bool>();
                if (bool.TryParse(token.ToString(), out bool res)) return res;
                if (int.TryParse(token.ToString(), out int ints)) return ints != 0;
            }
            return defaultValue;
        }

        protected double PropAsDouble(JObject parameters, string propName, double defaultValue = 0.0)
        {
            if (parameters == null) return defaultValue;
            if (parameters.TryGetValue(propName, out JToken token))
            {
                if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer) return token.ToObject<double>();
                if (double.TryParse(token.ToString(), out double res)) return res;
            }
            return defaultValue;
        }

        /// <summary>
        /// Returns the elements of the positional "args" array from startIndex on, as plain
        /// objects. For example, args ["a","b","c"] with startIndex 1 gives ["b","c"]. A missing or
        /// non-array args, or a start past the end, yields an empty array.
        /// </summary>
        protected object[] GetRemainingArgs(JObject parameters, int startIndex)
        {
            if (parameters == null) return new object[0];
            if (parameters.TryGetValue("args", out JToken token))
            {
                if (token is JArray array)
                {
                    if (startIndex >= array.Count) return new object[0];
                    return array.Skip(startIndex).Select(t => t.ToObject<object>()).ToArray();
                }
            }
            return new object[0];
        }
    }
