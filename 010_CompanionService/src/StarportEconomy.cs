using Newtonsoft.Json;

namespace CompanionService
{
    public class StarportEconomy
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("proportion")]
        public double Proportion { get; set; }
    }
}
