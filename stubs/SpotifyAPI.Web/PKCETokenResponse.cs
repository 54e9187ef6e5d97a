// Stand-in for the music service's web API client library (not served): only the sign-in token the options keep.
// Nothing signs in on this machine, so no token is ever issued; a token read from an older options file is kept as is.
namespace SpotifyAPI.Web
{
    public class PKCETokenResponse
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }
}
