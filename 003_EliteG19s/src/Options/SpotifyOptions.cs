/*
 * Settings for the SpotifyAPI.Web integration. The PKCE token is ignored by the serializer; a
 * private property named Token only receives a legacy value on read and copies it across.
 */
using SpotifyAPI.Web;


namespace EliteG19s.Options
{
	public class SpotifyOptions
	{
		public bool Enabled { get; set; } = false;
		public bool LoginOnStartup { get; set; } = false;
		public bool UseInternalPlayer { get; set; } = false;
		[Newtonsoft.Json.JsonIgnore]
		public PKCETokenResponse? Token { get; set; }
		[Newtonsoft.Json.JsonProperty("Token")]
		private PKCETokenResponse? LegacyToken { get => null; set => Token = value; }
		public bool LoadOwnPlaylists { get; set; } = true;
	}
}
