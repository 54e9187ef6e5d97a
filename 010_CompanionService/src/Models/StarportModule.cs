namespace CompanionService.Models
{
    /// <summary>An outfitting module from /shipyard.</summary>
    public class StarportModule
    {
        public long Id { get; set; }
        public string Category { get; set; }
        public string Name { get; set; }
        public long Cost { get; set; }
        public string Sku { get; set; }
    }
}
