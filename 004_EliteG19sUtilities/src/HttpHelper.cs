using System.Net.Http;

namespace EliteG19s.Utilities
{
    public static class HttpHelper
    {
        /// <summary>One shared client for the whole program, so connections are reused.</summary>
        public static HttpClient Client { get; } = CreateClient();

        private static HttpClient CreateClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("EliteG19s/1.0");
            return client;
        }
    }
}
