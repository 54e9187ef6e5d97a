namespace EliteG19s.Options
{
    public class UdpJournalOptions
    {
        public bool IsEnabled { get; set; } = false;
        /// <summary>
        /// Defaults to the loopback address, so only the local machine can reach the listener.
        /// </summary>
        public string ListenAddress { get; set; } = "127.0.0.1";
        public int ListenPort { get; set; } = 31000;
        public bool AutoConfigureElite { get; set; } = true;
    }
}
