namespace EliteG19s.Options
{
    /// <summary>
    /// Configuration for the local-network API. Off by default.
    /// </summary>
    public class ApiOptions
    {
        public bool IsEnabled { get; set; } = false;
        /// <summary>
        /// BindAddress and ApiKey below default to empty strings, not null.
        /// </summary>
        public int Port { get; set; } = 9120;

        /// <summary>
        /// Host/IP to bind. Empty by default.
        /// </summary>
        public string BindAddress { get; set; } = "";

        /// <summary>
        /// Shared secret for API requests. Empty by default; the API makes one up when it starts
        /// without one.
        /// </summary>
        public string ApiKey { get; set; } = "";
    }
}
