/*
 * Holds an access token with its type, expiry and refresh token; the commander name, platform and
 * validity flag are excluded from JSON.
 */
using System;
using Newtonsoft.Json;

namespace CompanionService
{
    public class AuthorizationInfo
    {
        public string AccessToken { get; set; }
        public string TokenType { get; set; }
        public DateTime ExpiresAt { get; set; }
        public string RefreshToken { get; set; }
        [JsonIgnore]
        public string Name { get; set; }
        [JsonIgnore]
        public string Platform { get; set; }
        [JsonIgnore]
        public bool HasValidAccessToken { get { return !string.IsNullOrEmpty(AccessToken) && ExpiresAt > DateTime.UtcNow; } }

        /// <summary>
        /// Afterwards HasValidAccessToken is false because AccessToken is null.
        /// </summary>
        public void Clear()
        {
            this.AccessToken = null;
            this.TokenType = null;
            this.ExpiresAt = DateTime.Now;
            this.RefreshToken = null;
        }


    }
}
