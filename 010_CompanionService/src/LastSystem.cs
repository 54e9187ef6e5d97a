namespace CompanionService
{
    public class LastSystem
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
