namespace CompanionService
{
    public class Ship
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Name_original { get; set; }
        public string StorageSystemName { get; set; }
        public string StorageStationName { get; set; }
    }
}
