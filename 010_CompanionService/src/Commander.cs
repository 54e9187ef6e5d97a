namespace CompanionService
{
    public class Commander
    {
        public string Name { get; set; }
        public bool Docked { get; set; }
    }
}
