using Newtonsoft.Json;

namespace EliteG19s.Utilities
{
    /// <summary>The commander the game reports; stored as the last commander in the options.</summary>
    public class Commander
    {
        [JsonConstructor]
        public Commander(string name, string frontierId, string platform)
        {
            Name = name;
            FrontierId = frontierId;
            Platform = platform;
        }

        public string Name { get; }
        public string FrontierId { get; }
        /// <summary>"pc", "xbox" or "psn"; empty when unknown.</summary>
        public string Platform { get; }

        [JsonIgnore] public bool IsPC => string.Equals(Platform, "pc", StringComparison.OrdinalIgnoreCase);
        [JsonIgnore] public bool IsEmpty => string.IsNullOrEmpty(Name);

        public override string ToString() => $"{Name} ({Platform})";
    }
}
