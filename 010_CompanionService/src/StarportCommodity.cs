namespace CompanionService
{
    /// <summary>
    /// One market line. The brackets arrive as a number or as "" and are kept as sent.
    /// </summary>
    public class StarportCommodity
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Name_original { get; set; }
        public string LocName { get; set; }
        public string Categoryname { get; set; }
        public string Categoryname_original { get; set; }
        public long BuyPrice { get; set; }
        public long SellPrice { get; set; }
        public long MeanPrice { get; set; }
        public long Demand { get; set; }
        public long Stock { get; set; }
        public dynamic DemandBracket { get; set; }
        public dynamic StockBracket { get; set; }
        public string[] StatusFlags { get; set; }
        public string Legality { get; set; }
    }
}
