namespace CompanionService
{
    /// <summary>The /me answer.</summary>
    public class UserProfile
    {
        public string Platform { get; set; }
    }
}
