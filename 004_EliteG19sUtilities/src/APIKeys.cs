namespace EliteG19s.Utilities
{
    /// <summary>
    /// Keys of the web services. No key is shipped with the source: the values are empty until
    /// one is configured, and the services then answer with their own "not authorised" errors.
    /// </summary>
    public static class APIKeys
    {
        public static string ClientId { get; } = string.Empty;
    }
}
