/*
 * Keeps a process-wide set of registered mirror device identifiers. Registering an identifier
 * succeeds once until it is unregistered. Also holds the JSON-serializable settings for mirroring
 * one monitor.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace EliteG19s.Screens
{
    /// <summary>Process-wide registry of mirror devices.</summary>
    public static class MirrorRegistry
    {
        private static readonly System.Collections.Generic.HashSet<string> active = new();

        /// <summary>
        /// The check and the insert run under one lock, so two threads registering the same
        /// identifier cannot both get true; null or empty identifiers are refused.
        /// </summary>
        public static bool TryRegister(string deviceId)
        {
            lock (active)
            {
                if (string.IsNullOrEmpty(deviceId)) return false;
                if (active.Contains(deviceId)) return false;
                active.Add(deviceId);
                return true;
            }
        }

        public static void Unregister(string deviceId)
        {
            lock (active)
            {
                if (string.IsNullOrEmpty(deviceId)) return;
                active.Remove(deviceId);
            }
        }

        public static bool IsActive(string deviceId)
        {
            lock (active)
                return !string.IsNullOrEmpty(deviceId) && active.Contains(deviceId);
        }
    }

    public class MonitorMirrorOptions
    {
        /// <summary>
        /// GDI device name (e.g. \\.\DISPLAY2) of the monitor to mirror.
        /// </summary>
        public string? DeviceName { get; set; }

        public int TargetFps { get; set; } = 30;

        /// <summary>
        /// Quality is written to JSON as the enum member's name rather than its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public MirrorQuality Quality { get; set; } = MirrorQuality.Medium;
    }
}
