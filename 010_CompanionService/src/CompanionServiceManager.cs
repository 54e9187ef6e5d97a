/*
 * Keeps a signed-in session with a remote companion web service and turns its responses into
 * profile, market, shipyard and journal data. Login gets or refreshes OAuth tokens, runs the
 * browser sign-in through the configurator when needed, and then checks that the commander and
 * platform the service reports match the stored authorization. Data requests go through
 * GetRequest, which logs in again whenever CurrentState is not READY and spaces profile calls at
 * least ten seconds apart, then through GetResponse and ParseResponse, which turn network failures
 * into null. GetProfile caches a merged profile for thirty seconds behind a static lock, so every
 * instance shares one download at a time. The identity check leaves a downloaded profile behind,
 * and the next GetProfile uses it instead of downloading again.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EliteG19s.Utilities;

[assembly: InternalsVisibleTo( "CompanionService.UniTest" )]

namespace CompanionService
{
    /// <summary>
    /// Holds the session state, the token flow and the profile caches for one configurator. The
    /// locks and the HTTP client are static, so several managers in one process queue behind each
    /// other.
    /// </summary>
    public class CompanionServiceManager : IDisposable
    {
        /// <summary>
        /// Session status used by GetRequest and the retry paths: only READY lets data requests go
        /// out without a new login.
        /// </summary>
        public enum State
        {
            UNAVAILABLE = 0,
            LOGGEDOUT = 1,
            READY = 2
        }

        /// <summary>
        /// Maps the category names the service sends to the names shown to users. The key "Waste "
        /// includes its trailing space. A null value empties the category, and the commodity filter
        /// in GetProfile then drops the entry.
        /// </summary>
        private static readonly Dictionary<string, string> categoryTranslations = new Dictionary<string, string>
            {
                { "Narcotics", "Legal Drugs" },
                { "Slaves", "Slavery" },
                { "Waste ", "Waste" },
                { "NonMarketable", null }
            };

        /// <summary>
        /// Scope string sent with the browser sign-in request. WebUtility.UrlEncode turns its space
        /// into '+'.
        /// </summary>
        private const string AuthorizationScopes = "auth capi";

        /// <summary>Sign-in service address; the setting ELITEG19S_CAPI_AUTH_URL points it elsewhere (e.g. a stand-in on this machine).</summary>
        public static string AUTH_URL { get; set; } = Environment.GetEnvironmentVariable( "ELITEG19S_CAPI_AUTH_URL" ) ?? "https://auth.frontierstore.net";

        private const string AUTH_URL_AUTH = "/auth";

        private const string AUTH_URL_TOKEN = "/token";

        private const string AUTH_URL_ME = "/me";

        /// <summary>Companion API address; the setting ELITEG19S_CAPI_URL points it elsewhere.</summary>
        public static string BASE_URL { get; set; } = Environment.GetEnvironmentVariable( "ELITEG19S_CAPI_URL" ) ?? "https://companion.orerve.net";

        /// <summary>
        /// GetRequest also matches this suffix with EndsWith to decide which calls fall under the
        /// ten-second spacing.
        /// </summary>
        private const string PROFILE_URL = "/profile";

        private const string MARKET_URL = "/market";

        private const string SHIPYARD_URL = "/shipyard";

        /// <summary>
        /// This is static, so all instances share a single login at a time.
        /// </summary>
        private static readonly SemaphoreSlim loginLock = new SemaphoreSlim( 1, 1 );

        /// <summary>
        /// Serializes GetProfile across all instances. TestProfile takes it without waiting so a
        /// test does not run in the middle of a download.
        /// </summary>
        private static readonly SemaphoreSlim profileLock = new SemaphoreSlim( 1, 1 );

        /// <summary>
        /// Shared client for every request sent through GetResponse. Token and sign-in calls build
        /// their own HttpClient, so the settings here do not apply to them.
        /// </summary>
        private static readonly HttpClient httpClient = CreateHttpClient();

        private readonly ICompanionServiceConfigurator configurator;

        /// <summary>
        /// Result of the last successful GetProfile, returned unchanged until
        /// cachedProfileExpirationDate passes.
        /// </summary>
        private Profile cachedProfile;

        /// <summary>
        /// Compared with local DateTime.Now, not UTC. DateTime.MinValue makes the cache count as
        /// expired.
        /// </summary>
        private DateTime cachedProfileExpirationDate = DateTime.MinValue;

        /// <summary>
        /// Profile left by the identity check during login. The next non-forced GetProfile uses it
        /// once and clears it, which saves a second /profile call.
        /// </summary>
        private Profile downloadedProfile;

        /// <summary>
        /// Raw JSON of downloadedProfile. It is set only when RetrieveBasicInfo fully succeeds and
        /// is used just for the summary trace.
        /// </summary>
        private string downloadedProfileJson;

        /// <summary>
        /// Earliest UTC time for the next /profile request. GetRequest moves it ten seconds ahead
        /// on each such call.
        /// </summary>
        private DateTime nextAllowedCall = DateTime.MinValue;

        /// <summary>
        /// Starport from the last full profile processing. A later non-forced profile at the same
        /// starport Id reuses it and skips the market and shipyard downloads.
        /// </summary>
        private Starport lastStarport;

        /// <summary>
        /// Shared limit for three retry paths: the 4xx retries in DownloadInformation, the profile
        /// retries in GetProfile, and the per-day requests in AppendToJournal.
        /// </summary>
        private readonly int MAX_FAILED_ATTEMPTS = 5;

        /// <summary>
        /// Consecutive failed profile reads. GetProfile resets it after any successful read.
        /// </summary>
        private int failedAttempts;

        public State CurrentState { get; set; }

        private static HttpClient CreateHttpClient()
        {
            // Redirects are not followed, so a 3xx answer reaches the caller as-is. Compressed
            // bodies are inflated by the handler before ParseResponse reads them.
            var httpClientHandler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                AllowAutoRedirect = false
            };
            // The 100-second timeout is an upper bound only; GetResponse cancels each send after
            // 10 seconds through a linked token.
            return new HttpClient( httpClientHandler ) { Timeout = TimeSpan.FromSeconds( 100 ) };
        }

        public CompanionServiceManager( ICompanionServiceConfigurator configurator )
        {
            this.configurator = configurator;
            // A new manager starts LOGGEDOUT, so its first data request goes through Login.
            this.CurrentState = State.LOGGEDOUT;
        }

        /// <summary>
        /// Drops all cached and preloaded profile data and resets both timers, so the next profile
        /// call downloads at once without waiting out the ten-second spacing. The stored tokens in
        /// the configurator are left alone.
        /// </summary>
        public void Logout()
        {
            this.cachedProfile = null;
            this.downloadedProfile = null;
            this.downloadedProfileJson = null;
            this.CurrentState = State.LOGGEDOUT;
            this.nextAllowedCall = DateTime.MinValue;
            this.cachedProfileExpirationDate = DateTime.MinValue;
        }

        public async Task<bool> Login( AuthorizationInfo auth, CancellationToken token )
        {
            // Stays false through the checks below and is set by each step of the token flow; its
            // final value decides READY or UNAVAILABLE.
            var newUser = false;

            // Token from settings and the user is downloading
            if ( this.configurator.IsProfileDownloadAllowed )
            {
                // if we don't have some auth information then ask the configurator
                auth = auth ?? this.configurator.GetCurrentAuthorizationInfo();
                if ( auth == null )
                {
                    // Configurator doesn't know what you logged in with
                    this.CurrentState = State.UNAVAILABLE;
                    return false;
                }
            }

            else
            {
                // no profile configurator is unavailable
                this.CurrentState = State.UNAVAILABLE;
                return false;
            }

            // Fast path without the lock: a still-valid token needs only the identity check. A
            // failed check leaves LOGGEDOUT, not UNAVAILABLE.
            if ( auth.HasValidAccessToken )
            {
                return ( this.CurrentState = await this.UpdateAuthorizationInfo( auth, token ) ? State.READY : State.LOGGEDOUT ) == State.READY;
            }

            // Waits without the cancellation token, so a caller blocked behind another login
            // cannot stop waiting. Cancellation is checked only once the lock is held.
            await loginLock.WaitAsync();
            try
            {
                this.CurrentState = State.LOGGEDOUT;

                if ( token.IsCancellationRequested )
                {
                    this.CurrentState = State.UNAVAILABLE;
                    return false;
                }

                // Checked again inside the lock because a login that held the lock while this call
                // waited may already have stored a fresh token in the same auth object.
                if ( auth.HasValidAccessToken )
                {
                    return ( this.CurrentState = await this.UpdateAuthorizationInfo( auth, token ) ? State.READY : State.LOGGEDOUT ) == State.READY;
                }

                // The refresh token is tried first. If it is missing or the refresh fails, the
                // full browser sign-in in Authorize runs instead.
                if ( !newUser && !string.IsNullOrEmpty( auth.RefreshToken ) )
                {
                    newUser = await this.RefreshAuthorization( auth, token );
                }

                if ( newUser == false )
                {
                    newUser = await this.Authorize( this.configurator, auth, token );
                }

                // New tokens still have to pass the identity check. For example, a refresh that
                // succeeds for a different commander ends the login as UNAVAILABLE.
                if ( newUser )
                {
                    newUser = await this.UpdateAuthorizationInfo( auth, token );
                }

                return ( this.CurrentState = newUser ? State.READY : State.UNAVAILABLE ) == State.READY;
            }

            catch ( Exception ex )
            {
                // Any exception in the token flow clears the tokens and hands a null name and
                // platform to the configurator, so the next attempt starts from a full sign-in.
                Trace.TraceError( "Error logging in to Companion API: " + ex.Message );
                this.CurrentState = State.UNAVAILABLE;
                auth.Clear();
                this.configurator.UpdateAuthorizationInfo( null, null, auth );
                return false;
            }
            finally
            {
                loginLock.Release();
            }
        }

        /// <summary>
        /// RetrieveBasicInfo reports every failure as a non-empty warning. The warning is logged
        /// and the method returns false without touching auth or the configurator.
        /// </summary>
        private async Task<bool> UpdateAuthorizationInfo( AuthorizationInfo auth, CancellationToken token )
        {
            var ( commanderName, platform, profile, warning ) = await this.RetrieveBasicInfo( auth, token );

            if ( !string.IsNullOrWhiteSpace( warning ) )
            {
                Trace.TraceWarning( warning );
                return false;
            }

            return this.ApplyRetrievedAuthorizationInfo( auth, commanderName, platform, profile );
        }

        /// <summary>
        /// Internal so tests can drive the three outcomes directly. An empty stored Name or
        /// Platform matches any retrieved value, so the first login accepts whatever identity the
        /// service reports.
        /// </summary>
        internal bool ApplyRetrievedAuthorizationInfo( AuthorizationInfo auth, string commanderName, string platform, Profile profile )
        {
            var retrievedIdentity = !string.IsNullOrWhiteSpace( commanderName ) &&
                                    !string.IsNullOrWhiteSpace( platform );
            var platformMatches = string.IsNullOrEmpty( auth.Platform ) ||
                                  auth.Platform.Equals( platform );
            var commanderMatches = string.IsNullOrEmpty( auth.Name ) ||
                                   auth.Name.Equals( commanderName );
            var identityMatches = platformMatches && commanderMatches;
            // Match: the downloaded profile is kept for the next GetProfile, and the configurator
            // receives the reported name and platform.
            if ( identityMatches )
            {
                Trace.TraceInformation( $"Updating CAPI authorization for {auth.Name} on {auth.Platform}." );
                this.downloadedProfile = profile;
            }
            else if ( !retrievedIdentity )
            {
                this.downloadedProfileJson = null;
                Trace.TraceWarning( $"CAPI returned incomplete CMDR identity while validating {auth.Name} on {auth.Platform}. Keeping the existing authorization." );
                return false;
            }
            else
            {
                // A real mismatch, for example stored "pc" against a retrieved "xbox". The tokens
                // are cleared and the cleared auth is still saved, together with the new identity.
                this.downloadedProfileJson = null;
                Trace.TraceError( $"CAPI reported different CMDR. Expected {auth.Name} on {auth.Platform}, but got {commanderName} on {platform}." );
                auth.Clear();
            }

            this.configurator.UpdateAuthorizationInfo( commanderName, platform, auth );
            this.configurator.Save();
            return identityMatches;
        }

        private async Task<bool> RefreshAuthorization( AuthorizationInfo auth, CancellationToken token )
        {
            // Standard OAuth refresh_token grant; the client id comes from APIKeys.
            var data = new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = auth.RefreshToken,
                ["client_id"] = APIKeys.ClientId
            };
            return await this.CallAuthorization( auth, data, token );
        }

        /// <summary>
        /// Sends the form to the token endpoint and copies the new tokens into auth in place. A
        /// non-success status returns false and leaves auth as it was.
        /// </summary>
        private async Task<bool> CallAuthorization( AuthorizationInfo auth, Dictionary<string, string> data, CancellationToken token )
        {
            var client = new HttpClient();
            var content = new FormUrlEncodedContent( data );
            var response = await client.PostAsync( AUTH_URL + AUTH_URL_TOKEN, content, token );
            if ( !response.IsSuccessStatusCode )
            {
                return false;
            }

            var json = JObject.Parse( await response.Content.ReadAsStringAsync() );
            auth.AccessToken = json.Value<string>( "access_token" );
            auth.RefreshToken = json.Value<string>( "refresh_token" );
            auth.TokenType = json.Value<string>( "token_type" );
            var expires = json.Value<long>( "expires_in" );
            // Expiry is set 60 seconds early so a token is renewed before the server rejects it.
            // For example, expires_in 7200 makes the token expire 7140 seconds from now.
            auth.ExpiresAt = DateTime.UtcNow.AddSeconds( expires - 60 );
            return true;
        }

        private async Task<bool> Authorize( ICompanionServiceConfigurator configurator, AuthorizationInfo auth, CancellationToken token )
        {
            // PKCE sign-in: 32 random bytes become the verifier and another 32 become the state
            // value that ties the redirect back to this request.
            var code_verifier_bytes = new byte[32];
            var state_in_bytes = new byte[32];
            RandomNumberGenerator.Fill( code_verifier_bytes );
            RandomNumberGenerator.Fill( state_in_bytes );

            // Base64url without padding: 32 bytes give 44 Base64 characters ending in one '=',
            // which is removed, leaving 43.
            var codeVerifier = Convert.ToBase64String( code_verifier_bytes ).Replace( '+', '-' ).Replace( '/', '_' ).Replace( "=", "" );
            var stateIn = Convert.ToBase64String( state_in_bytes ).Replace( '+', '-' ).Replace( '/', '_' ).Replace( "=", "" );
            using ( var crypt = SHA256.Create() )
            {
                var verifierData = Encoding.UTF8.GetBytes( codeVerifier );
                var hash = crypt.ComputeHash( verifierData );
                // The challenge is the same base64url form of the SHA-256 hash of the verifier's
                // text. The server later checks the verifier sent in the token request against it.
                var codeChallenge = Convert.ToBase64String( hash ).Replace( '+', '-' ).Replace( '/', '_' ).Replace( "=", "" );
                var client = new HttpClient();
                var request = new Dictionary<string, string>
                {
                    { "response_type", "code" },
                    { "redirect_uri", configurator.RedirectUri },
                    { "client_id", APIKeys.ClientId },
                    { "code_challenge", codeChallenge },
                    { "code_challenge_method", "S256" },
                    { "state", stateIn },
                    { "audience", "all" },
                    { "scope", AuthorizationScopes }
                };
                var url = AUTH_URL + AUTH_URL_AUTH + "?" + string.Join( "&", request.Select( x => x.Key + "=" + WebUtility.UrlEncode( x.Value ) ) );

                // The configurator shows the sign-in page and returns the redirect URI. A null URI
                // means the user finished nothing that can be used.
                var returnUri = await configurator.Authenticate( url );
                if ( returnUri == null )
                {
                    Trace.TraceWarning( $"Frontier authentication failed (no uri)" );
                    return false;
                }

                var args = HttpUtilities.ParseQueryString( returnUri.Query );

                // A missing code, a missing state or a state that differs from ours fails the
                // sign-in. The server's error fields are logged when present.
                if ( !args.TryGetValue( "code", out var code ) || !args.TryGetValue( "state", out var returnedState ) ||
                     !stateIn.Equals( returnedState ) )
                {
                    args.TryGetValue( "error", out var error );
                    args.TryGetValue( "error_description", out var error_description );
                    if ( error != null )
                    {
                        Trace.TraceWarning( $"Frontier auth failed: " + WebUtility.UrlDecode( error ) + " - " +
                                            WebUtility.UrlDecode( error_description ) );
                    }
                    else
                    {
                        Trace.TraceWarning( $"Frontier auth failed: " + returnUri.Query );
                    }

                    return false;
                }

                // Exchanges the code for tokens with the same verifier and redirect URI.
                // CallAuthorization stores the result in auth.
                var data = new Dictionary<string, string>
                {
                    ["grant_type"] = "authorization_code",
                    ["client_id"] = APIKeys.ClientId,
                    ["code_verifier"] = codeVerifier,
                    ["code"] = code,
                    ["redirect_uri"] = configurator.RedirectUri
                };

                return await this.CallAuthorization( auth, data, token );
            }
        }

        /// <summary>
        /// Asks /me for the platform and then /profile for the commander name. It never throws:
        /// every failure becomes a warning string, and partial results travel with it.
        /// </summary>
        private async Task<(string commanderName, string platform, Profile profile, string warning)> RetrieveBasicInfo(
            AuthorizationInfo auth,
            CancellationToken token )
        {
            try
            {
                if ( !auth.HasValidAccessToken )
                {
                    // Thrown rather than returned so the outer catch logs it and turns it into the
                    // generic warning.
                    throw new UnauthorizedAccessException( "no valid access token to CAPI" );
                }

                // NOTE DownloadedProfile might not be the actual downloaded profile, but just
                // the last stored downloaded profile in the settings manager.
                this.downloadedProfileJson = null;

                string commanderName = null, platform = null, profileJson = null;
                Profile profile = null;
                var authName = auth?.Name ?? "<unknown commander>";
                var authPlatform = auth?.Platform ?? "<unknown platform>";

                // to get commander name and platform:
                using ( var request = this.PrepareUncheckedRequest( AUTH_URL + AUTH_URL_ME, auth ) )
                {
                    using ( var response = await this.GetResponse( request, token ) )
                    {
                        if ( response == null )
                        {
                            return (null, null, null, $"CAPI /me did not return a response while validating {authName} on {authPlatform}.");
                        }

                        if ( !response.IsSuccessStatusCode )
                        {
                            return (null, null, null, $"CAPI /me returned HTTP {DescribeStatus( response )} while validating {authName} on {authPlatform}.");
                        }

                        var json = await this.ParseResponse( response, token );
                        if ( string.IsNullOrWhiteSpace( json ) )
                        {
                            return (null, null, null, $"CAPI /me returned an empty response while validating {authName} on {authPlatform}.");
                        }

                        UserProfile userProfile;
                        try
                        {
                            userProfile = JsonConvert.DeserializeObject<UserProfile>( json );
                        }
                        catch ( JsonException ex )
                        {
                            Trace.TraceInformation( ex.ToString() );
                            return (null, null, null, $"CAPI /me returned malformed JSON while validating {authName} on {authPlatform}.");
                        }

                        if ( string.IsNullOrWhiteSpace( userProfile?.Platform ) )
                        {
                            return (null, null, null, $"CAPI /me did not include platform information while validating {authName} on {authPlatform}.");
                        }

                        // The two desktop store values listed collapse to "pc"; any other platform
                        // string passes through unchanged.
                        platform = userProfile.Platform switch
                        {
                            "steam" or "frontier" => "pc",
                            _ => userProfile.Platform,
                        };
                    }
                }

                // to get commander name:
                using ( var request = this.PrepareUncheckedRequest( BASE_URL + PROFILE_URL, auth ) )
                {
                    using ( var response = await this.GetResponse( request, token ) )
                    {
                        if ( response == null )
                        {
                            return (null, platform, null, $"CAPI /profile did not return a response while validating {auth.Name} on {auth.Platform}.");
                        }

                        // The body is read before the status is checked so that a failed request
                        // can still report its length in the warning.
                        profileJson = await this.ParseResponse( response, token );
                        if ( !response.IsSuccessStatusCode )
                        {
                            return (null, platform, null, $"CAPI /profile returned HTTP {DescribeStatus( response )} with {profileJson?.Length ?? 0} bytes while validating {auth.Name} on {auth.Platform}. Keeping the existing authorization.");
                        }

                        if ( string.IsNullOrWhiteSpace( profileJson ) )
                        {
                            return (null, platform, null, $"CAPI /profile returned an empty response while validating {auth.Name} on {auth.Platform}. Keeping the existing authorization.");
                        }

                        try
                        {
                            profile = JsonConvert.DeserializeObject<Profile>( profileJson );
                        }
                        catch ( JsonException ex )
                        {
                            Trace.TraceInformation( ex.ToString() );
                            return (null, platform, null, $"CAPI /profile returned malformed JSON while validating {auth.Name} on {auth.Platform}. Keeping the existing authorization.");
                        }

                        // The name is trimmed before comparison, so surrounding spaces from the
                        // service do not cause a mismatch in ApplyRetrievedAuthorizationInfo.
                        commanderName = profile?.Commander?.Name?.Trim();
                        if ( string.IsNullOrWhiteSpace( commanderName ) )
                        {
                            // The parsed profile is still returned with the warning, but
                            // UpdateAuthorizationInfo ignores it once a warning is present.
                            return (null, platform, profile, $"CAPI /profile returned an incomplete commander identity while validating {auth.Name} on {auth.Platform}. Keeping the existing authorization.");
                        }

                        this.downloadedProfileJson = profileJson;
                    }
                }

                return (commanderName, platform, profile, null);
            }
            catch ( Exception ex )
            {
                Trace.TraceError( $"Error retrieving user profile from CAPI: {ex.Message}" );
                Trace.TraceInformation( ex.ToString() );
                return (null, null, null, "Unexpected error while retrieving the CAPI identity. Keeping the existing authorization.");
            }
        }

        private async Task<string> GetProfileAsJsonAsync( AuthorizationInfo auth, CancellationToken token )
        {
            return await this.DownloadInformation( BASE_URL + PROFILE_URL, auth, token );
        }

        /// <summary>
        /// On any 4xx answer the access token is dropped and the state set to LOGGEDOUT, so the
        /// recursive call's GetRequest logs in again. Attempts 0 to 4 retry, so up to six requests
        /// go out and the sixth answer is parsed whatever its status.
        /// </summary>
        private async Task<string> DownloadInformation( string url, AuthorizationInfo auth, CancellationToken token, int attempt = 0 )
        {
            try
            {
                var request = await this.GetRequest( url, auth, token );
                using ( var response = await this.GetResponse( request, token ) )
                {
                    // A missing response counts as 500: it is not retried, and ParseResponse then
                    // returns null for it.
                    var statusCode = ( int )( response?.StatusCode ?? HttpStatusCode.InternalServerError );
                    if ( statusCode > 399 && statusCode < 500 && attempt < MAX_FAILED_ATTEMPTS )
                    {
                        this.CurrentState = State.LOGGEDOUT;
                        auth.AccessToken = null;
                        return await this.DownloadInformation( url, auth, token, attempt + 1 );
                    }

                    return await this.ParseResponse( response, token );
                }
            }
            catch ( Exception ex )
            {
                Trace.TraceError( "Error retrieving Companion API profile: " + ex.Message );
                return null;
            }
        }

        /// <summary>
        /// Returns null when cancelled or when there is no response. Otherwise it returns the whole
        /// body for any status, so callers must check the status themselves.
        /// </summary>
        private async Task<string> ParseResponse( HttpResponseMessage response, CancellationToken token )
        {
            if ( token.IsCancellationRequested || response == null )
            {
                return null;
            }

            using ( var stream = await response.Content.ReadAsStreamAsync( token ) )
            using ( var reader = new StreamReader( stream, Encoding.UTF8 ) )
            {
                var json = await reader.ReadToEndAsync();
                if ( ( int )response.StatusCode >= 400 && ( int )response.StatusCode < 500 && !string.IsNullOrWhiteSpace( json ) )
                {
                    // Error bodies are logged up to 512 characters. A 2000-character body logs its
                    // first 512 followed by "...".
                    var bounded = json.Length <= 512 ? json : json.Substring( 0, 512 ) + "...";
                    Trace.TraceWarning( "Companion API " + DescribeStatus( response ) + " response body: " + bounded );
                }
                return json;
            }
        }

        /// <summary>
        /// Gives "401 (Unauthorized)" when a reason phrase is present and just "401" when it is
        /// blank.
        /// </summary>
        private static string DescribeStatus( HttpResponseMessage response )
        {
            if ( response == null )
            {
                return "no response";
            }

            return string.IsNullOrWhiteSpace( response.ReasonPhrase )
                ? ( ( int )response.StatusCode ).ToString( CultureInfo.InvariantCulture )
                : $"{( int )response.StatusCode} ({response.ReasonPhrase})";
        }


        private async Task<string> GetMarketAsJsonAsync( AuthorizationInfo auth, CancellationToken token )
        {
            Trace.TraceInformation( "Downloading Market data from API" );
            return await this.DownloadInformation( BASE_URL + MARKET_URL, auth, token );
        }

        private async Task<string> GetShipyardAsJsonAsync( AuthorizationInfo auth, CancellationToken token )
        {
            Trace.TraceInformation( "Downloading Shipyard data from API" );
            return await this.DownloadInformation( BASE_URL + SHIPYARD_URL, auth, token );
        }

        public async Task<Profile> GetProfile( CancellationToken token )
        {
            return await this.GetProfile( token, false );
        }

        public async Task<Profile> GetProfile( CancellationToken token, bool forceRefresh )
        {
            // Public entry point: no download permission or a cancelled token gives null before
            // any authorization is looked up.
            if ( !this.configurator.IsProfileDownloadAllowed || token.IsCancellationRequested )
            {
                return null;
            }

            var auth = this.configurator.GetCurrentAuthorizationInfo();

            return auth == null ? null : await this.GetProfile( auth, token, forceRefresh );
        }

        /// <summary>
        /// Order of work: serve the 30-second cache, use the login's preloaded profile or download
        /// one, reuse or refresh the starport data, clean up commodities and ship names, then
        /// cache. The lock is released before any retry.
        /// </summary>
        private async Task<Profile> GetProfile( AuthorizationInfo auth, CancellationToken token, bool forceRefresh )
        {
            if ( !this.configurator.IsProfileDownloadAllowed || token.IsCancellationRequested )
            {
                return null;
            }

            var retry = false;
            string profileJson = null, marketJson = null, shipyardJson = null;
            var profileSource = forceRefresh ? "fresh" : "preloaded-or-fresh";

            await profileLock.WaitAsync();

            try
            {
                // forceRefresh skips the cache and also ignores the preloaded profile and the
                // saved starport below.
                if ( !forceRefresh && this.cachedProfileExpirationDate > DateTime.Now )
                {
                    // cache
                    return this.cachedProfile;
                }

                if ( token.IsCancellationRequested )
                {
                    return null;
                }

                var profile = forceRefresh ? null : this.downloadedProfile;
                var preloadedProfileJson = forceRefresh ? null : this.downloadedProfileJson;
                // The preloaded profile is consumed even on a forced refresh, so it can never be
                // served twice.
                this.downloadedProfile = null;
                this.downloadedProfileJson = null;
                this.cachedProfile = null;
                if ( profile != null )
                {
                    profileSource = "preloaded";
                }

                if ( profile == null )
                {
                    try
                    {
                        profileJson = await this.GetProfileAsJsonAsync( auth, token );
                        if ( string.IsNullOrEmpty( profileJson ) )
                        {
                            Trace.TraceInformation( "Profile not retrieved from CAPI" );
                            this.CurrentState = State.UNAVAILABLE;
                            return null;
                        }

                        profile = JsonConvert.DeserializeObject<Profile>( profileJson );
                        profile.JsonLength = profileJson.Length;
                        profileSource = "fresh";
                    }
                    catch ( Exception ex )
                    {
                        Trace.TraceError( "Error parsing CAPI profile: " + ex.Message );
                        Trace.TraceInformation( ex.ToString() );
                        this.CurrentState = State.UNAVAILABLE;
                        return null;
                    }
                }

                if ( profile == null )
                {
                    return null;
                }

                // Same starport Id as the last full read: the saved starport replaces the new one,
                // and the market and shipyard downloads and the name cleanup below are all
                // skipped.
                if ( !forceRefresh && this.lastStarport != null && profile.LastStarport != null && profile.LastStarport.Id == this.lastStarport.Id )
                {
                    profile.LastStarport = this.lastStarport;
                }
                else
                {
                    try
                    {
                        Trace.TraceInformation( "Retrieved profile and deserialized" );

                        // Market data is fetched only while docked at a starport whose
                        // "commodities" service is "ok".
                        if ( profile.LastStarport?.Services?.TryGetValue( "commodities", out var commodities ) == true && commodities == "ok" && profile.Commander.Docked )
                        {
                            marketJson = await this.GetMarketAsJsonAsync( auth, token );
                            if ( !string.IsNullOrEmpty( marketJson ) && profile.LastStarport != null )
                            {
                                // PopulateObject merges the market JSON into the existing starport
                                // object. Collections the answer leaves null are then replaced
                                // with empty ones so later code can enumerate them.
                                JsonConvert.PopulateObject( marketJson, profile.LastStarport );
                                if ( profile.LastStarport.Prohibited == null )
                                {
                                    profile.LastStarport.Prohibited = new Dictionary<string, string>();
                                }

                                if ( profile.LastStarport.Economies == null )
                                {
                                    profile.LastStarport.Economies = new Dictionary<string, StarportEconomy>();
                                }

                                if ( profile.LastStarport.Imported == null )
                                {
                                    profile.LastStarport.Imported = new Dictionary<string, string>();
                                }

                                if ( profile.LastStarport.Exported == null )
                                {
                                    profile.LastStarport.Exported = new Dictionary<string, string>();
                                }

                                if ( profile.LastStarport.Services == null )
                                {
                                    profile.LastStarport.Services = new Dictionary<string, string>();
                                }
                            }
                        }

                        string shipyardAvailable = null;
                        string outfittingAvailable = null;
                        var downloadShipyard = profile.LastStarport?.Services?.TryGetValue( "shipyard", out shipyardAvailable ) == true &&
                                               "ok" == shipyardAvailable;
                        var downloadOutfitting = profile.LastStarport?.Services?.TryGetValue( "outfitting", out outfittingAvailable ) == true &&
                                                 "ok" == outfittingAvailable;

                        // A single shipyard request covers both services, sent when docked and
                        // either "shipyard" or "outfitting" is "ok".
                        if ( profile.Commander.Docked && ( downloadOutfitting || downloadShipyard ) )
                        {
                            shipyardJson = await this.GetShipyardAsJsonAsync( auth, token );
                            if ( !string.IsNullOrEmpty( shipyardJson ) && profile.LastStarport != null )
                            {
                                JsonConvert.PopulateObject( shipyardJson, profile.LastStarport );
                            }
                        }
                    }
                    catch ( Exception ex )
                    {
                        profile = null;
                        Trace.TraceError( "Exception reading profile json: " + ex.Message );
                        Trace.TraceInformation( ex.ToString() );
                        // A failure while reading station data marks the whole read for the retry
                        // after the lock is released.
                        retry = true;
                    }

                    if ( profile?.LastStarport?.Commodities != null )
                    {
                        foreach ( var commodity in profile.LastStarport.Commodities )
                        {
                            // The raw values are kept before translation, and the filter below
                            // tests the original category.
                            commodity.Name_original = commodity.Name;
                            commodity.Categoryname_original = commodity.Categoryname;
                            if ( categoryTranslations.TryGetValue( commodity.Categoryname, out var newCategoryName ) )
                            {
                                commodity.Categoryname = newCategoryName;
                            }
                        }

                        Trace.TraceInformation( "Commodity cleanup on profile completed" );

                        // Keeps commodities that have a category and a name, were not originally
                        // "NonMarketable", have a non-zero demand or stock bracket, and have no
                        // Legality text. An entry with both brackets at 0, for example, is
                        // dropped.
                        profile.LastStarport.Commodities = profile.LastStarport.Commodities.Where( c => !string.IsNullOrEmpty( c.Categoryname ) )
                            .Where( c => !string.IsNullOrEmpty( c.Name ) )
                            .Where( c => c.Categoryname_original != "NonMarketable" )
                            .Where( c => c.DemandBracket != 0 || c.StockBracket != 0 )
                            .Where( c => string.IsNullOrEmpty( c.Legality ) )
                            .ToArray();

                        Trace.TraceInformation( "Filtering commodities completed" );
                    }

                    if ( profile?.Ship?.Name != null )
                    {
                        // Names are lower-cased before lookup; an empty lookup result keeps the
                        // name the service sent.
                        var name = profile.Ship.Name.ToLower();
                        var translatedName = this.configurator.CompanionMemoryManager.GetShipNameByFdName( name );
                        if ( !string.IsNullOrEmpty( translatedName ) )
                        {
                            profile.Ship.Name = translatedName;
                        }
                    }

                    if ( profile?.Ships != null )
                    {
                        foreach ( var ship in profile.Ships )
                        {
                            ship.Name_original = ship.Name;
                            var translatedName = this.configurator.CompanionMemoryManager.GetShipNameByFdName( ship.Name.ToLower() );
                            if ( !string.IsNullOrEmpty( translatedName ) )
                            {
                                ship.Name = translatedName;
                            }
                        }

                        Trace.TraceInformation( "Ship names translated" );
                    }

                    // Saved so the next non-forced read at the same starport Id can reuse this
                    // fully merged data.
                    this.lastStarport = profile.LastStarport;
                }

                TraceProfileSummary( profile, profileSource, profileJson ?? preloadedProfileJson, marketJson, shipyardJson );

                this.cachedProfile = profile;

                if ( profile != null )
                {
                    // Only a non-null profile starts the 30-second cache window and resets the
                    // failure count.
                    this.failedAttempts = 0;
                    // cache profile information for 30 seconds from now on.
                    this.cachedProfileExpirationDate = DateTime.Now.AddSeconds( 30 );
                }
            }
            catch ( Exception ex )
            {
                {
                    Trace.TraceError( "Error converting Companion Json: " + ex.Message );
                    Trace.TraceInformation( ex.ToString() );
                    Trace.TraceInformation( "JSON:\n" + ( profileJson ?? "{{nothing received}}" ) );
                }
            }
            finally
            {
                profileLock.Release();
            }

            // Retries only from READY and at most five times in a row: the post-increment lets
            // counts 0 through 4 pass. LOGGEDOUT forces a fresh login inside the recursive call.
            if ( retry && this.CurrentState == State.READY && this.failedAttempts++ < MAX_FAILED_ATTEMPTS && !token.IsCancellationRequested )
            {
                Trace.TraceInformation( $"Retrieving profile failed - retrying (attempt {this.failedAttempts})" );
                this.CurrentState = State.LOGGEDOUT;
                return await this.GetProfile( auth, token, forceRefresh );
            }

            // Can be null: the cache was cleared earlier and is set again only when this read got
            // that far.
            return this.cachedProfile;
        }

        /// <summary>
        /// Writes one summary line, and only when a starport is known. The JSON arguments are
        /// checked just for null to report whether each answer arrived.
        /// </summary>
        private static void TraceProfileSummary( Profile profile, string source, string profileJson, string marketJson, string shipyardJson )
        {
            var starport = profile?.LastStarport;
            if ( starport == null )
            {
                return;
            }

            Trace.TraceInformation(
                $"CAPI profile source={source}; docked={profile.Commander?.Docked}; " +
                $"system={profile.LastSystem?.Name ?? "<none>"} ({profile.LastSystem?.Id ?? "<none>"}); " +
                $"station={starport.Name ?? "<none>"} ({starport.Id ?? "<none>"}); " +
                $"commodities={starport.Commodities?.Length ?? 0}; " +
                $"marketResponse={( marketJson == null ? "unavailable" : "received" )}; " +
                $"shipyardResponse={( shipyardJson == null ? "unavailable" : "received" )}" );
        }

        /// <summary>
        /// Returns null when login fails or the token is cancelled. GetResponse passes that null
        /// on, so callers see it as "no response".
        /// </summary>
        private async Task<HttpRequestMessage> GetRequest( string url, AuthorizationInfo auth, CancellationToken token )
        {
            // if we aren't ready then try re-logging in
            if ( this.CurrentState != State.READY && !await this.Login( auth, token ) )
            {
                return null;
            }

            // ensure we don't do too many API calls in one minute to meet CAPI rules

            if ( this.CurrentState == State.READY && url.EndsWith( PROFILE_URL ) )
            {
                // Loops because the delay can end a little early. A cancelled token makes
                // Task.Delay throw, which the callers' catch blocks handle.
                while ( DateTime.UtcNow < this.nextAllowedCall )
                {
                    await Task.Delay( this.nextAllowedCall - DateTime.UtcNow, token );
                }

                this.nextAllowedCall = DateTime.UtcNow + TimeSpan.FromSeconds( 10 );
            }

            return token.IsCancellationRequested ? null : this.PrepareUncheckedRequest( url, auth );
        }

        /// <summary>
        /// Builds the GET with the stored token type and access token, without any login or spacing
        /// checks.
        /// </summary>
        private HttpRequestMessage PrepareUncheckedRequest( string url, AuthorizationInfo auth )
        {
            var request = new HttpRequestMessage( HttpMethod.Get, url );
            request.Headers.Add( "Accept-Encoding", "gzip, deflate" );
            request.Headers.Add( "Authorization", auth.TokenType + " " + auth.AccessToken );
            request.Headers.UserAgent.ParseAdd( $"EDCD-EliteGeeNineteenEs-{this.configurator.AppVersion}" );

            return request;
        }

        private async Task<HttpResponseMessage> GetResponse( HttpRequestMessage request, CancellationToken token )
        {
            if ( request == null )
            {
                return null;
            }

            try
            {
                Trace.TraceInformation( "Firing request to " + request.RequestUri.AbsoluteUri );
                // Limits each send to 10 seconds, or less if the caller cancels first.
                // ResponseHeadersRead means only the headers are covered; ParseResponse reads the
                // body later under the caller's token only.
                var loopTimeout = CancellationTokenSource.CreateLinkedTokenSource( token );
                loopTimeout.CancelAfter( TimeSpan.FromSeconds( 10 ) );
                return await httpClient.SendAsync( request, HttpCompletionOption.ResponseHeadersRead, loopTimeout.Token );
            }
            catch ( TaskCanceledException ex )
            {
                Trace.TraceError( "Companion App Service request timed out: " + ex.Message );
                return null;
            }
            catch ( HttpRequestException ex )
            {
                Trace.TraceError( "Companion App Service HttpRequestException: " + ex.Message );
                return null;
            }
            catch ( Exception ex )
            {
                Trace.TraceError( "Companion App Service Exception: " + ex.Message );
                return null;
            }
        }

        /// <summary>
        /// Returns null for no auth or a start time in the future. Otherwise it returns the journal
        /// lines after start, possibly empty.
        /// </summary>
        public async Task<string> DownloadLatestJournal( AuthorizationInfo auth, DateTime start, CancellationToken token )
        {
            if ( auth == null )
            {
                return null;
            }

            // frontier explicitly does not keep journals for more than 1 week
            var x = ( DateTime.Now - start ).TotalDays;
            if ( x < 0 )
            {
                return null;
            }

            // Older starts are clamped to seven days before now. Example: a start ten days back
            // becomes now minus seven days, the loop then fetches eight calendar days including
            // today, and the timestamp filter drops the first day's entries that come before the
            // clamped time.
            if ( x > 7 )
            {
                start = DateTime.Now.AddDays( -7 );
            }

            var date = start.Date;
            var journal = new StringBuilder();
            while ( date <= DateTime.Today )
            {
                // The first day that fails ends the download; the days already gathered are still
                // filtered and returned.
                if ( !await this.AppendToJournal( date, journal, auth, token ) )
                {
                    break;
                }

                date = date.AddDays( 1 );
            }

            var verifiedJournal = new StringBuilder();
            // Splitting on both characters leaves an empty entry between each "\r\n" pair, which
            // the check below skips.
            var lines = journal.ToString().Split( '\r', '\n' );

            foreach ( var line in lines )
            {
                if ( string.IsNullOrEmpty( line ) )
                {
                    continue;
                }

                try
                {
                    var json = JObject.Parse( line );

                    // ignore limited edition:
                    if ( !string.IsNullOrEmpty( json.Value<string>( "limited" ) ) )
                    {
                        continue;
                    }

                    // Timestamps are parsed as UTC, so start is compared in UTC as well.
                    var timestamp = DateTime.Parse( json.Value<string>( "timestamp" ), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal );
                    // Only entries strictly after start are kept, which removes the earlier part
                    // of the first day.
                    if ( timestamp > start.ToUniversalTime() )
                    {
                        verifiedJournal.AppendLine( line );
                    }
                }

                catch ( Exception ex )
                {
                    Trace.TraceError( "Error parsing journal line " + line + ": " + ex.Message );
                    Trace.TraceInformation( ex.ToString() );
                    // An unreadable line stops processing, so later lines are dropped even if they
                    // are valid.
                    break;
                }
            }

            return verifiedJournal.ToString();
        }

        /// <summary>
        /// A zero timeout returns at once. When a profile download holds the lock, the method
        /// reports true without testing anything.
        /// </summary>
        public async Task<bool> TestProfile( CancellationToken token )
        {
            // no - can't ask twice at the same time!
            if ( !profileLock.Wait( 0 ) )
            {
                return true;
            }

            try
            {
                // The cache is cleared before logging in again, so the next GetProfile downloads.
                // Login does not take profileLock, so holding it here cannot deadlock.
                this.Logout();
                return await this.Login( null, token );
            }
            finally
            {
                profileLock.Release();
            }
        }

        /// <summary>
        /// Fetches one day's journal, repeating while the server answers 206 Partial Content or
        /// gives no response, for at most MAX_FAILED_ATTEMPTS requests. A day that keeps failing
        /// therefore returns false.
        /// </summary>
        private async Task<bool> AppendToJournal( DateTime date, StringBuilder journal, AuthorizationInfo auth, CancellationToken token )
        {
            try
            {
                // The date parts are not zero-padded in the path.
                var url = BASE_URL + $"/journal/{date.Year}/{date.Month}/{date.Day}";
                var repeat = true;
                var attempts = 0;
                while ( repeat )
                {
                    // The check comes before each request, so the fifth request is the last one.
                    if ( attempts++ >= MAX_FAILED_ATTEMPTS )
                    {
                        return false;
                    }

                    var request = await this.GetRequest( url, auth, token );
                    using ( var response = await this.GetResponse( request, token ) )
                    {
                        // Every body is appended, including partial (206) and error bodies. A null
                        // body appends nothing.
                        journal.Append( await this.ParseResponse( response, token ) );
                        // Repeats on a missing response or a 206 answer; any other status,
                        // including an error, ends the day as successful.
                        repeat = response == null || response.StatusCode == HttpStatusCode.PartialContent;
                    }
                }

                return true;
            }
            catch ( Exception ex )
            {
                Trace.TraceError( "Error retrieving Companion API profile: " + ex.Message );
                return false;
            }
        }


        #region IDisposable Support

        /// <summary>
        /// Only records that Dispose ran; the instance owns no resource that needs releasing.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// The semaphores are static and shared by every instance, so no instance disposes them.
        /// </summary>
        protected virtual void Dispose( bool disposing )
        {
            if ( !this.disposedValue )
            {
                this.disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put clean-up code in Dispose( bool disposing ) above.
            this.Dispose( true );

            GC.SuppressFinalize( this );
        }

        #endregion
    }
}
