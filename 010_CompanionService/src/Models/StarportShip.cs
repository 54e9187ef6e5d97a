namespace CompanionService.Models
{
    public class StarportShip
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long Basevalue { get; set; }
        public string Sku { get; set; }
    }
}
