/*
 * Wraps the EDSM web API behind IEDSMInfoProvider. Public lookups fill the URL format constants,
 * call Query, and build StarSystem objects with bodies, stations, factions and shipyard ship
 * names. The lookups other than SelectRandomStarSystemAsync and RetrieveNearbyStarSystemIds hold a
 * static semaphore, so only one of them runs at a time across all instances, and they mostly turn
 * failures into null, zero or empty results. Query rebases each URL onto BaseAddress, applies a
 * per-attempt timeout and waits on the static RateLimitGate before every request. On HTTP 429 it
 * derives a delay from headers, body text or exponential backoff, registers it with the gate and
 * retries. A process-wide flag turns off sphere (nearby-system) queries after the first failure
 * that is neither a timeout nor a caller cancellation.
 */
using EDDBInfo.Models.Edsm;
using EliteG19s.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace EDDBInfo
{
    /// <summary>
    /// Instance state is only the HTTP client, user agent, delay function and the 429 counter. The
    /// semaphore, the nearby-query flag and the rate-limit gate are static and shared by every
    /// instance.
    /// </summary>
    public class EDSMInfoProvider : IEDSMInfoProvider
    {
        /// <summary>
        /// Fallback backoff starts here and doubles with each consecutive 429 until
        /// MAXIMUM_RATE_LIMIT_DELAY caps it (see GetFallbackRateLimitDelay).
        /// </summary>
        private static readonly TimeSpan INITIAL_RATE_LIMIT_DELAY = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan MAXIMUM_RATE_LIMIT_DELAY = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Finds a wait hint in a 429 body: a phrase such as retry after, retry-in, cooldown
        /// seconds, wait for or try again in, then optional quotes, colons, equals signs or spaces,
        /// a number and an optional unit. Example: {"retry_after": 2.5} gives value 2.5 with no
        /// unit, which TryParseRateLimitBody reads as 2500 ms.
        /// </summary>
        private static readonly Regex rateLimitDelayRegex = new(
            @"(?:retry[\s_-]*after|retry[\s_-]*in|cooldown(?:[\s_-]*(?:period|seconds?))?|wait(?:[\s_-]*for)?|try[\s_-]*again[\s_-]*in)[\s""':=]*(?<value>\d+(?:\.\d+)?)[\s""']*(?<unit>milliseconds?|millis?|ms|seconds?|secs?|s|minutes?|mins?|m)?",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Query looks for this exact prefix in each formatted URL and replaces it with
        /// BaseAddress, so every URL constant below must begin with it to be redirected.
        /// </summary>
        public const string DEFAULT_BASE_ADDRESS = "https://www.edsm.net";
        /// <summary>
        /// Where the service lives; ELITEG19S_EDSM_URL points it at another host (a local
        /// stand-in), otherwise the real address. The URLs below are rebased onto it.
        /// </summary>
        public static string BaseAddress { get; set; } = Environment.GetEnvironmentVariable("ELITEG19S_EDSM_URL") is { Length: > 0 } url ? url.TrimEnd('/') : DEFAULT_BASE_ADDRESS;

        /// <summary>
        /// Query fills these with string.Format under the invariant culture, so coordinates and
        /// radii always use a dot as the decimal separator. Name placeholders expect text already
        /// passed through UrlEncode; numeric ids are inserted as they are.
        /// </summary>
        public const string SYSTEM_URL = "https://www.edsm.net/api-v1/system?showId=1&showCoordinates=1&showInformation=1&systemName={0}";
        public const string SYSTEM_ID_URL = "https://www.edsm.net/api-v1/system?showId=1&systemName={0}";
        public const string SYSTEM_ID64_URL = "https://www.edsm.net/api-v1/system?showId=1&showCoordinates=1&showInformation=1&systemId64={0}";
        public const string BODIES_URL = "https://www.edsm.net/api-system-v1/bodies?systemId={0}";
        public const string BODIES_BY_NAME_URL = "https://www.edsm.net/api-system-v1/bodies?systemName={0}";
        public const string STATIONS_URL = "https://www.edsm.net/api-system-v1/stations?systemId={0}";
        public const string FACTIONS_URL = "https://www.edsm.net/api-system-v1/factions?systemId={0}";
        /// <summary>
        /// The four placeholders are x, y, z and radius, in that order.
        /// </summary>
        public const string SPHERE_URL = "https://www.edsm.net/api-v1/sphere-systems?showInformation=1&showCoordinates=1&showId=1&x={0}&y={1}&z={2}&radius={3}";
        public const string SPHERE_ID_URL = "https://www.edsm.net/api-v1/sphere-systems?showId=1&x={0}&y={1}&z={2}&radius={3}";
        public const string CUBE_URL = "https://www.edsm.net/api-v1/cube-systems?x={0}&y={1}&z={2}&radius={3}";
        public const string SHIPYARD_URL = "https://www.edsm.net/api-system-v1/stations/shipyard?marketId={0}";

        /// <summary>
        /// Milliseconds allowed for each single HTTP attempt in Query. A 429 retry gets a fresh
        /// allowance, and the rate-limit wait happens before the timer starts.
        /// </summary>
        private const int DEFAULT_TIMEOUT = 6000;
        /// <summary>
        /// The first 429 counts as one, so a single Query call fails on its fifth 429: at most five
        /// requests and four cooldowns.
        /// </summary>
        private const int MAX_RATE_LIMIT_ATTEMPTS = 5;
        /// <summary>
        /// Characters UrlEncode rewrites as %XX; every other character, non-ASCII letters included,
        /// is copied unchanged.
        /// </summary>
        private const string reservedCharacters = "!*'();:@&=+$,/?%#[]- ";
        /// <summary>
        /// Static, so it serialises the guarded lookups across every provider instance, not just
        /// within one.
        /// </summary>
        private static readonly SemaphoreSlim mutex = new(initialCount: 1, maxCount: 1);
        /// <summary>
        /// Once any sphere query fails other than by cancellation or a timeout, nearby-system
        /// lookups are skipped for the rest of the process. The flag is never cleared.
        /// </summary>
        private static volatile bool disableNearbySystemQueries = false;

        private readonly string userAgent;
        private readonly HttpClient httpClient;
        /// <summary>
        /// Wait used to run each new rate-limit cooldown. RateLimitGate.Register calls it with
        /// CancellationToken.None, so the cooldown runs regardless of any caller's token.
        /// </summary>
        private readonly Func<TimeSpan, CancellationToken, Task> rateLimitDelayAsync;
        private readonly object rateLimitSync = new();
        /// <summary>
        /// Number of 429 responses since the last non-429 one on this instance; it sets the
        /// fallback backoff exponent. It is guarded by rateLimitSync because parallel queries, such
        /// as the weight lookups in SelectRandomStarSystemAsync, can update it at the same time.
        /// </summary>
        private int consecutiveRateLimitResponses;

        public EDSMInfoProvider(string userAgent, HttpClient? httpClient = null, Func<TimeSpan, CancellationToken, Task>? rateLimitDelayAsync = null)
        {
            this.userAgent = userAgent;
            // The user agent below goes into this client's default headers, so it applies to every
            // request made through the client, not only this provider's.
            this.httpClient = httpClient ?? HttpHelper.Client;
            this.rateLimitDelayAsync = rateLimitDelayAsync ?? ((delay, token) => Task.Delay(delay, token));

            try
            {
                if (!string.IsNullOrEmpty(userAgent))
                {
                    // ParseAdd throws on a value that is not a valid product list. The catch below
                    // only logs it, and requests then go out without this user agent.
                    this.httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceInformation($"Could not set EDSMInfoProvider user-agent '{userAgent}': {ex.Message}");
            }
        }

        /**
         * Obtains the EDSM system id for the specified starsystem name.
         */
        public async Task<long> RetrieveStarSystemId(string systemName, CancellationToken token)
        {
            // An already-cancelled token returns 0 without touching the semaphore.
            if (token.IsCancellationRequested)
            {
                return 0L;
            }

            // Acquired outside the try: if this wait is cancelled, OperationCanceledException
            // reaches the caller, and the finally does not release a slot that was never taken.
            await mutex.WaitAsync(token);
            try
            {
                // Checked again because the token may have been cancelled while this call was
                // queued behind another lookup.
                if (token.IsCancellationRequested)
                {
                    return 0L;
                }

                (StarSystem? system, _) = await Query<StarSystem>(SYSTEM_ID_URL, DEFAULT_TIMEOUT, token, UrlEncode(systemName));

                // 0 means not found. An empty {} response makes Query return a null system, which
                // becomes 0 here.
                return system?.Id64 ?? 0L;
            }
            catch
            {
                // Any failure is reported as 0, including a timeout, an exhausted rate limit or a
                // cancellation during the request.
                return 0L;
            }
            finally
            {
                mutex.Release();
            }
        }

        /**
         * Obtains the EDSM system by name.
         */
        public async Task<StarSystem?> RetrieveStarSystem(string systemName, CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return null;
            }

            await mutex.WaitAsync(token);
            try
            {
                // The full lookup fills bodies and, for populated systems, stations, factions and
                // shipyards, all under this one hold of the semaphore.
                return token.IsCancellationRequested
                    ? null
                    : await RetrieveStarSystemAsync(systemName, token);
            }
            catch
            {
                // An error in the first system query propagates out of RetrieveStarSystemAsync and
                // ends here as null. Web and timeout errors after that point are absorbed inside
                // it.
                return null;
            }
            finally
            {
                mutex.Release();
            }
        }

        /**
         * Obtains the EDSM system by 64-bit system id.
         */
        public async Task<StarSystem?> RetrieveStarSystemById64(long systemId64, CancellationToken token)
        {
            // An id of zero or below is treated as absent and never sent.
            if (token.IsCancellationRequested || systemId64 <= 0)
            {
                return null;
            }

            await mutex.WaitAsync(token);
            try
            {
                return token.IsCancellationRequested
                    ? null
                    : await RetrieveStarSystemAsync(SYSTEM_ID64_URL, systemId64, token);
            }
            catch
            {
                return null;
            }
            finally
            {
                mutex.Release();
            }
        }

        /**
         * Obtains a starsystem select at random from within a statistically likely area of the galaxy.
         *
         * The distribution of stars leads to some areas having many more eligible targets than others.
         * To counterbalance, we create a non-linear formula that converts any random number from 0 to 1 
         * into a much smaller number. EasingFunctions offers an implementation. We'll use that 
         * value to influence the radius to use for the sphere and the range for the X, Y and Z
         * coordinates to generate the sphere around.
         * 
         * From there, get the list of starsystems found within the sphere and assign a weight to each based
         * on the bodies within the system. Bodies with rings weigh 3 points, stars and planets
         * weigh 1 point. Other bodies don't count.
         * 
         * Pick at random among the star systems that share the largest weight.
         *  
         * If no starsystem was found, or the there were no systems with weighting, try again. This may happen if the selected
         * sphere is stretching beyond the borders of the galaxy.
         */
        public async Task<string?> SelectRandomStarSystemAsync(CancellationToken token)
        {
            string? systemName = null;
            var attempt = 0;
            // Takes up to 25 sphere samples. The loop stops at the first sample whose systems have
            // a positive total weight; if none does, null is returned.
            while (string.IsNullOrEmpty(systemName) && attempt < 25)
            {
                try
                {
                    var rnd = new Random();
                    // r comes from EasingFunctions.EaseInQuad and scales both the coordinate
                    // ranges and the radius below.
                    var r = EasingFunctions.EaseInQuad(rnd.NextDouble(), 0.1, 0.9, 1.0);

                    // Random.Next has an exclusive upper bound. With r = 0.5 the x range is -21107
                    // to 20251 and the radius is 15 + 42 = 57.
                    var x = rnd.Next((int)(-42214 * r), (int)(40504 * r));
                    var y = rnd.Next((int)(-17162 * r), (int)(6794 * r));
                    var z = rnd.Next((int)(-16900 * r), (int)(65630 * r));
                    var radius = 15 + (int)(r * 85);

                    NearbySystem[]? systems = null;
                    try
                    {
                        (systems, _) = await Query<NearbySystem[]>(SPHERE_URL, DEFAULT_TIMEOUT, token, x, y, z, radius);
                    }
                    catch (Exception ex)
                    {
                        // Any failure other than a timeout, while the caller is still active,
                        // disables nearby queries for the process. The sample is then treated as
                        // empty and the loop moves on to the next attempt.
                        if (!disableNearbySystemQueries && ex is not TimeoutException && !token.IsCancellationRequested)
                        {
                            disableNearbySystemQueries = true;
                            Trace.TraceInformation("EDSM nearby-system queries disabled for this session due to EDSM errors.");
                        }
                        systems = null;
                    }

                    if (systems != null && systems.Any())
                    {
                        (string, int)[] results;
                        // All systems' bodies are fetched in parallel. A single failed body query
                        // faults WhenAll, and if it is a WebException or TimeoutException the
                        // catch below abandons the whole attempt.
                        var body = systems.Select(s => GetWeight(s, token));
                        results = await Task.WhenAll(body);
                        // A zero total means no system had a ringed body, a star or a planet, so
                        // the attempt counts as a miss.
                        if (results.Sum(s => s.Item2) > 0)
                        {
                            var largestWeight = results.Max(t => t.Item2);
                            var largestValues = results
                                .Where(t => t.Item2 == largestWeight)
                                .ToArray();
                            // Ties at the top weight are broken uniformly: with weights 5, 2 and
                            // 5, one of the two 5s is picked at random.
                            var index = rnd.Next(0, largestValues.Length);
                            systemName = largestValues[index].Item1;
                        }
                    }
                }
                catch (Exception ex) when (ex is WebException or TimeoutException)
                {
                    // Other exception types, such as cancellation, leave the method.
                    Trace.TraceInformation(ex.ToString());
                    systemName = null;
                }
                attempt++;
            }

            return systemName;
        }

        /// <summary>
        /// Scores one system: 3 for each body with at least one ring, otherwise 1 for each star or
        /// planet, so a ringed star counts 3 and not 4. Example: one star, one ringed planet and
        /// two plain planets give 1 + 3 + 1 + 1 = 6.
        /// </summary>
        private async Task<(string, int)> GetWeight(NearbySystem system, CancellationToken token)
        {
            // A cancelled token skips the request and gives weight 1, which keeps the attempt's
            // total above zero.
            if (token.IsCancellationRequested)
            {
                return (system.Name, 1);
            }

            (var bodyLookup, _) = await Query<SystemBodies>(BODIES_URL, DEFAULT_TIMEOUT, token, system.Id);
            var bodies = bodyLookup;
            var result = 0;
            if (bodies?.Bodies != null && bodies.Bodies.Any())
            {
                foreach (var body in bodies.Bodies)
                {
                    if (body.Rings != null && body.Rings.Any())
                    {
                        result += 3;
                    }
                    else if (body.IsStar || body.IsPlanet)
                    {
                        result += 1;
                    }
                }
            }
            return (system.Name, result);
        }

        /// <summary>
        /// The name is encoded here so the overload below can insert any lookup value as it is.
        /// </summary>
        private Task<StarSystem?> RetrieveStarSystemAsync(string systemName, CancellationToken token)
        {
            return RetrieveStarSystemAsync(SYSTEM_URL, UrlEncode(systemName), token);
        }

        /// <summary>
        /// Fills in bodies for any found system. Stations and factions are only fetched for
        /// populated systems. A WebException or timeout part-way through returns the system with
        /// whatever was filled in so far.
        /// </summary>
        private async Task<StarSystem?> RetrieveStarSystemAsync(string url, object lookupValue, CancellationToken token)
        {
            (StarSystem? system, _) = await Query<StarSystem>(url, DEFAULT_TIMEOUT, token, lookupValue);

            if (system != null)
            {
                try
                {
                    (SystemBodies? bodies, _) = await Query<SystemBodies>(BODIES_URL, DEFAULT_TIMEOUT, token, system.Id);
                    // Each body gets a back-reference to its system. A missing bodies list becomes
                    // an empty array rather than staying null.
                    if (bodies?.Bodies != null)
                    {
                        system.Bodies = bodies.Bodies;
                        foreach (var body in system.Bodies)
                        {
                            body.System = system;
                        }
                    }
                    else
                    {
                        system.Bodies = Array.Empty<Body>();
                    }

                    // For unpopulated systems, stations and factions are left as they were
                    // deserialized.
                    if (system.Population > 0)
                    {
                        // GetStations absorbs its own web and timeout errors. It returns null only
                        // when the response had no stations list, and then the deserialized
                        // stations are kept.
                        var stations = await GetStations(system, token);
                        if (stations != null)
                        {
                            system.Stations = stations;
                        }

                        (SystemFactions? factions, _) = await Query<SystemFactions>(FACTIONS_URL, DEFAULT_TIMEOUT, token, system.Id);
                        // Update the system
                        if (factions != null)
                        {
                            if (factions.Factions != null)
                            {
                                system.Factions = factions.Factions;
                            }

                            // A bit of defensive checking here to update the system state
                            if (factions.ControllingFaction != null)
                            {
                                // The summary controlling faction is replaced by the entry with
                                // the same name in the full faction list. If no entry matches, the
                                // deserialized value stays.
                                var controllingId = factions.ControllingFaction.Name;
                                var controlling = factions.Factions?.FirstOrDefault(f => f.Name == controllingId);
                                if (controlling != null)
                                {
                                    system.ControllingFaction = controlling;
                                }
                            }
                        }

                        // This is only going to be new data back from EDSM and should trump anything we had prior
                        if (stations != null)
                        {
                            // Commodity lists are always reset to empty. A shipyard request goes
                            // out only for stations that are not fleet carriers and report both a
                            // market id and a shipyard, one request per station, in order.
                            foreach (var station in system.Stations)
                            {
                                if (string.Equals(station.Type, "Fleet Carrier", StringComparison.OrdinalIgnoreCase))
                                {
                                    station.ImportCommodities = Array.Empty<Commodity>();
                                    station.ExportCommodities = Array.Empty<Commodity>();
                                    station.SellingShips = Array.Empty<string>();
                                }
                                else
                                {
                                    station.ImportCommodities = Array.Empty<Commodity>();
                                    station.ExportCommodities = Array.Empty<Commodity>();

                                    if (station.MarketId > 0 && station.HaveShipyard == true)
                                    {
                                        (StationShips? shipyard, _) = await Query<StationShips>(SHIPYARD_URL, DEFAULT_TIMEOUT, token, station.MarketId);
                                        // Only ship names are kept; a missing shipyard or ship
                                        // list gives an empty sequence.
                                        station.SellingShips = shipyard?.Ships?.Select(s => s.Name) ?? Array.Empty<string>();
                                    }
                                    else
                                    {
                                        station.SellingShips = Array.Empty<string>();
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex) when (ex is WebException or TimeoutException)
                {
                }
            }
            return system;
        }

        /**
         * Retrieves nearby Star Systems.
         */
        public async Task<List<StarSystem>?> RetrieveNearbyStarSystems(StarSystem system, double distanceLy, CancellationToken token)
        {
            // A null system or an already-cancelled token returns null, while the later guards
            // return an empty list.
            if (system == null || token.IsCancellationRequested)
            {
                return null;
            }

            // Checked before the semaphore, so a disabled session causes no wait.
            if (disableNearbySystemQueries)
            {
                return new List<StarSystem>();
            }

            await mutex.WaitAsync(token);
            try
            {
                // Systems without an Id64 get an empty list, and so do systems with unknown
                // coordinates below.
                if (token.IsCancellationRequested || system.Id64 == null)
                {
                    return new List<StarSystem>();
                }

                var systems = new List<StarSystem>();

                if (!system.Coords.IsUnknown)
                {
                    try
                    {
                        NearbySystem[]? nearby = null;
                        try
                        {
                            (nearby, _) = await Query<NearbySystem[]>(SPHERE_URL, DEFAULT_TIMEOUT, token, system.Coords.X, system.Coords.Y, system.Coords.Z, distanceLy);
                        }
                        catch (Exception ex)
                        {
                            // Same rule as in SelectRandomStarSystemAsync: anything but a timeout
                            // or a caller cancellation turns nearby queries off for good, and this
                            // call returns an empty list.
                            if (!disableNearbySystemQueries && ex is not TimeoutException && !token.IsCancellationRequested)
                            {
                                disableNearbySystemQueries = true;
                                Trace.TraceInformation("EDSM nearby-system queries disabled for this session due to EDSM errors.");
                            }
                            nearby = null;
                        }

                        if (nearby != null)
                        {
                            // Each neighbour is built from the sphere result's information block.
                            // Populated neighbours get one station request each, in sequence,
                            // while the semaphore is held, so a large radius can mean many
                            // requests.
                            foreach (var near in nearby)
                            {
                                var ss = new StarSystem
                                {
                                    Id = near.Id,
                                    Id64 = near.Id64,
                                    Name = near.Name,
                                    Allegiance = near.Information.Allegiance,
                                    Coords = near.Coords,
                                    Economy = near.Information.Economy,
                                    SecondEconomy = near.Information.SecondEconomy,
                                    Population = near.Information.Population,
                                    Security = near.Information.Security,
                                    Stations = Array.Empty<Station>()
                                };

                                if (ss.Population > 0)
                                {
                                    var stations = await GetStations(ss, token);
                                    if (stations != null)
                                    {
                                        ss.Stations = stations;
                                    }
                                }

                                systems.Add(ss);
                            }
                        }
                    }
                    catch (WebException ex)
                    {
                        // A WebException anywhere in this block discards the systems gathered so
                        // far and returns an empty list.
                        Trace.TraceInformation(ex.ToString());
                        systems = new List<StarSystem>();
                    }
                }

                return systems;
            }
            catch (Exception ex)
            {
                // Anything else, such as a cancellation during a station request, is logged and
                // rethrown after the finally releases the semaphore.
                Trace.TraceError($"Error retrieving nearby star systems: {ex.Message}");
                Trace.TraceInformation(ex.StackTrace);
                throw;
            }
            finally
            {
                mutex.Release();
            }
        }

        /// <summary>
        /// Does not take the semaphore; both callers already hold it. Returns an empty array on a
        /// web or timeout error and null when the response had no stations list. Each returned
        /// station gets a back-reference to the system.
        /// </summary>
        private async Task<IEnumerable<Station>> GetStations(StarSystem system, CancellationToken token)
        {
            IEnumerable<Station>? stations = Array.Empty<Station>();
            try
            {
                (SystemStations? stationLookup, _) = await Query<SystemStations>(STATIONS_URL, DEFAULT_TIMEOUT, token, system.Id);
                stations = stationLookup?.Stations;
                if (stations != null)
                {
                    foreach (var s in stations)
                    {
                        s.System = system;
                    }
                }
            }
            catch (Exception ex) when (ex is WebException or TimeoutException)
            {
                Trace.TraceInformation(ex.ToString());
                stations = Array.Empty<Station>();
            }
            return stations;
        }

        public async Task<IEnumerable<Body>?> RetrieveBodies(StarSystem system, CancellationToken token)
        {
            // Unlike the other guarded lookups, this waits on the semaphore even when the token is
            // already cancelled, and the wait then throws OperationCanceledException to the
            // caller.
            await mutex.WaitAsync(token);
            try
            {
                if (token.IsCancellationRequested)
                {
                    return null;
                }

                var ret = new List<Body>();

                // Ensure we don't loose the existing bodies
                if (system.Bodies != null)
                {
                    ret.AddRange(system.Bodies);
                }

                IEnumerable<Body>? bodies = null;
                try
                {
                    (SystemBodies? bodyLookup, _) = await Query<SystemBodies>(BODIES_URL, DEFAULT_TIMEOUT, token, system.Id);
                    // A {} response leaves bodies null, so the method returns null; a web or
                    // timeout error returns an empty list.
                    if (bodyLookup != null)
                    {
                        bodies = bodyLookup.Bodies;
                    }
                }
                catch (Exception ex) when (ex is WebException or TimeoutException)
                {
                    Trace.TraceInformation(ex.ToString());
                    bodies = Array.Empty<Body>();
                }
                // The result is a new list holding only the freshly fetched bodies.
                return bodies?.ToList();
            }
            finally
            {
                mutex.Release();
            }
        }

        /// <summary>
        /// Queries EDSM for the specified URL that takes arguments, or waits for the current rate limit window to expire.
        /// </summary>
        /// <param name="maxTimeout">Time to allow for each request attempt.</param>
        /// <returns>The parsed result and the JSON response string, or defaults for an empty object</returns>
        async Task<(TResult? result, string? json)> Query<TResult>(string url, int maxTimeout, CancellationToken token, params object[] args)
        {
            // Example: SPHERE_URL with 1.5, 0, -2 and 20 formats as x=1.5&y=0&z=-2&radius=20
            // whatever the thread culture.
            url = string.Format(CultureInfo.InvariantCulture, url, args);
            // Only the fixed prefix is swapped for BaseAddress; the path and query string are
            // kept.
            if (url.StartsWith(DEFAULT_BASE_ADDRESS, StringComparison.Ordinal))
                url = BaseAddress + url.Substring(DEFAULT_BASE_ADDRESS.Length);
            Trace.TraceInformation($@"Executing EDSM API query: {url}");

            var rateLimitAttempts = 0;
            while (true)
            {
                // Every attempt, from any instance, first waits out a cooldown registered by an
                // earlier 429. Cancelling token ends this wait but not the cooldown.
                await RateLimitGate.WaitAsync(token).ConfigureAwait(false);

                // A new linked source for each attempt, so every attempt gets the full maxTimeout
                // and a caller cancellation still aborts it.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
                cts.CancelAfter(maxTimeout);
                try
                {
                    using var resp = await httpClient.GetAsync(url, cts.Token).ConfigureAwait(false);
                    if (resp.StatusCode == (HttpStatusCode)429)
                    {
                        // The 429 body is read before the delay is worked out because
                        // TryParseRateLimitBody searches its text for a wait hint.
                        var responseBody = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                        var delay = GetRateLimitDelay(resp, responseBody, out var delaySource);
                        // This WebException is thrown inside the try, so it passes through the
                        // general catch below and reaches the caller as the inner exception of an
                        // "EDSM Query failed" WebException.
                        if (++rateLimitAttempts >= MAX_RATE_LIMIT_ATTEMPTS)
                        {
                            throw new WebException($"EDSM rate limit persisted after {rateLimitAttempts} attempts for {url}");
                        }

                        // Registering before continue makes the next pass's
                        // RateLimitGate.WaitAsync block for the delay, and concurrent queries on
                        // any instance block too.
                        RateLimitGate.Register(delay, rateLimitDelayAsync);
                        Trace.TraceWarning($@"EDSM rate limit (HTTP 429) for {url}; delaying {delay.TotalSeconds:0.###} seconds before retry ({delaySource}).");
                        // A 429 is retried up to MAX_RATE_LIMIT_ATTEMPTS times, or until the
                        // caller's token ends it.
                        continue;
                    }

                    // Any non-429 status, error statuses included, clears this instance's 429
                    // count before EnsureSuccessStatusCode can throw.
                    ResetRateLimitBackoff(url);

                    resp.EnsureSuccessStatusCode();
                    var json = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                    if (string.IsNullOrEmpty(json))
                    {
                        throw new WebException("Received empty response from " + url);
                    }

                    // An empty JSON object becomes (default, null) without deserializing.
                    if ("{}" == json)
                    {
                        return (default, null);
                    }

                    return (ParseJson<TResult>(json), json);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    // With the caller's token still live, a cancellation comes from the
                    // per-attempt timer or from the client's own timeout, so it is reported as a
                    // TimeoutException.
                    Trace.TraceWarning(@"Timeout expired for " + url);
                    throw new TimeoutException(@"Timeout expired for " + url);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // The caller's own cancellation passes through unchanged.
                    throw;
                }
                catch (Exception ex)
                {
                    // Every other failure, including EnsureSuccessStatusCode errors and JSON parse
                    // errors, becomes a WebException that wraps the original.
                    Trace.TraceWarning(@"Exception caught for " + url + ": " + ex.Message);
                    Trace.TraceInformation(ex.ToString());
                    throw new WebException(@"EDSM Query failed", ex);
                }
            }
        }

        private TimeSpan GetRateLimitDelay(HttpResponseMessage response, string responseBody, out string delaySource)
        {
            int consecutiveResponses;
            lock (rateLimitSync)
            {
                // The counter goes up even when the server supplies the delay, so a later fallback
                // continues the sequence. Example: after two 429s with Retry-After, a third 429
                // without hints waits 20 seconds.
                consecutiveResponses = ++consecutiveRateLimitResponses;
            }

            if (TryGetServerRateLimitDelay(response, responseBody, out var serverDelay, out delaySource))
            {
                delaySource += " + 1-second safety margin";
                return ApplyRateLimitSafetyMargin(serverDelay);
            }

            delaySource = $"fallback attempt {consecutiveResponses}";
            return GetFallbackRateLimitDelay(consecutiveResponses);
        }

        /// <summary>
        /// Negatives become zero, then one second is added without overflowing. A Retry-After of 10
        /// seconds gives 11 seconds, and a date already past gives 1 second.
        /// </summary>
        private static TimeSpan ApplyRateLimitSafetyMargin(TimeSpan delay)
        {
            delay = NormalizeRateLimitDelay(delay);
            var safetyMargin = TimeSpan.FromSeconds(1);
            return delay > TimeSpan.MaxValue - safetyMargin
                ? TimeSpan.MaxValue
                : delay + safetyMargin;
        }

        private void ResetRateLimitBackoff(string url)
        {
            bool resetOutage;
            lock (rateLimitSync)
            {
                resetOutage = consecutiveRateLimitResponses > 0;
                consecutiveRateLimitResponses = 0;
            }

            // Logs only when a backoff was actually in progress.
            if (resetOutage)
            {
                Trace.TraceInformation($@"EDSM rate-limit backoff reset after non-429 response from {url}.");
            }
        }

        private static TimeSpan GetFallbackRateLimitDelay(int consecutiveResponses)
        {
            // Worked values: 1 consecutive 429 gives 5 s, 2 gives 10 s, 3 gives 20 s, 4 gives 40
            // s, 5 gives 80 s, 6 gives 160 s, and 7 would give 320 s but is capped at 300 s. The
            // exponent cap keeps Math.Pow bounded for huge counts.
            var exponent = Math.Min(Math.Max(0, consecutiveResponses - 1), 30);
            var seconds = Math.Min(INITIAL_RATE_LIMIT_DELAY.TotalSeconds * Math.Pow(2, exponent), MAXIMUM_RATE_LIMIT_DELAY.TotalSeconds);
            return TimeSpan.FromSeconds(seconds);
        }

        private static bool TryGetServerRateLimitDelay(HttpResponseMessage response, string responseBody, out TimeSpan delay, out string delaySource)
        {
            // Sources are tried in this order and the first usable one wins; a Retry-After delta
            // wins even when it is zero.
            if (response.Headers.RetryAfter?.Delta is { } retryAfterDelta)
            {
                delay = NormalizeRateLimitDelay(retryAfterDelta);
                delaySource = "Retry-After header";
                return true;
            }

            // A date in the past normalizes to zero, which the safety margin later turns into one
            // second.
            if (response.Headers.RetryAfter?.Date is { } retryAfterDate)
            {
                delay = NormalizeRateLimitDelay(retryAfterDate - DateTimeOffset.UtcNow);
                delaySource = "Retry-After date header";
                return true;
            }

            // These two headers carry seconds. A missing, non-numeric or negative value moves on
            // to the next source.
            foreach (var headerName in new[] { "X-RateLimit-Reset-After", "X-Retry-After" })
            {
                if (response.Headers.TryGetValues(headerName, out var values) &&
                    TryParseSeconds(values.FirstOrDefault(), out delay))
                {
                    delaySource = $"{headerName} header";
                    return true;
                }
            }

            if (response.Headers.TryGetValues("X-RateLimit-Reset", out var resetValues) &&
                TryParseSeconds(resetValues.FirstOrDefault(), out double resetSeconds))
            {
                // Some APIs send an absolute UTC Unix timestamp in X-RateLimit-Reset instead of a delay.
                var secondsRemaining = resetSeconds > 1_000_000_000
                    ? resetSeconds - DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                    : resetSeconds;

                // A reset time already past gives a negative remainder, which
                // TryCreateRateLimitDelay rejects, so the body is tried next. Example: a timestamp
                // 30 seconds ahead gives a 30-second delay.
                if (TryCreateRateLimitDelay(secondsRemaining, out delay))
                {
                    delaySource = "X-RateLimit-Reset header";
                    return true;
                }
            }

            // The body is the last resort after all headers; a body with no match sends the caller
            // to the fallback backoff.
            if (TryParseRateLimitBody(responseBody, out delay))
            {
                delaySource = "response body";
                return true;
            }

            delay = default;
            delaySource = null;
            return false;
        }

        private static bool TryParseRateLimitBody(string? responseBody, out TimeSpan delay)
        {
            var match = rateLimitDelayRegex.Match(responseBody ?? string.Empty);
            if (!match.Success ||
                !double.TryParse(match.Groups["value"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount))
            {
                delay = default;
                return false;
            }

            // The ms and milli prefixes are checked before the bare m, so milliseconds and minutes
            // are not confused. An empty unit or any s form means seconds. Example: "try again in
            // 2 min" gives 120000 ms.
            var unit = match.Groups["unit"].Value;
            var milliseconds = unit.StartsWith("ms", StringComparison.OrdinalIgnoreCase) ||
                unit.StartsWith("milli", StringComparison.OrdinalIgnoreCase)
                ? amount
                : unit.StartsWith("m", StringComparison.OrdinalIgnoreCase)
                    ? amount * 60000
                    : amount * 1000;

            // Rejects results TimeSpan cannot hold. The regex admits no minus sign, but a very
            // long digit string can parse as infinity.
            if (double.IsNaN(milliseconds) || double.IsInfinity(milliseconds) ||
                milliseconds < 0 || milliseconds > TimeSpan.MaxValue.TotalMilliseconds)
            {
                delay = default;
                return false;
            }

            delay = TimeSpan.FromMilliseconds(milliseconds);
            return true;
        }

        /// <summary>
        /// Converts a seconds string to a delay; negative values and values beyond TimeSpan's range
        /// fail.
        /// </summary>
        private static bool TryParseSeconds(string? value, out TimeSpan delay)
        {
            if (TryParseSeconds(value, out double seconds) && TryCreateRateLimitDelay(seconds, out delay))
            {
                return true;
            }

            delay = default;
            return false;
        }

        private static bool TryParseSeconds(string? value, out double seconds)
        {
            // NaN and infinity are rejected because NumberStyles.Float under the invariant culture
            // accepts their text forms.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) &&
                !double.IsNaN(seconds) &&
                !double.IsInfinity(seconds);
        }

        private static bool TryCreateRateLimitDelay(double seconds, out TimeSpan delay)
        {
            if (seconds < 0 || seconds > TimeSpan.MaxValue.TotalSeconds)
            {
                delay = default;
                return false;
            }

            delay = TimeSpan.FromSeconds(seconds);
            return true;
        }

        private static TimeSpan NormalizeRateLimitDelay(TimeSpan delay)
        {
            // Clamps a negative delay to zero, such as one computed from a Retry-After date
            // already past.
            return delay < TimeSpan.Zero ? TimeSpan.Zero : delay;
        }

        /// <summary>
        /// A new settings object with StarSystemJsonConverter is built for every parse, and the
        /// converter is registered whichever TResult is requested.
        /// </summary>
        protected TResult? ParseJson<TResult>(string json)
        {
            var serializerSettings = new JsonSerializerSettings();
            serializerSettings.Converters.Add(new StarSystemJsonConverter());
            return JsonConvert.DeserializeObject<TResult>(json, serializerSettings);
        }

        /// <summary>
        /// Example: "Sol A" becomes "Sol%20A" and a hyphen becomes %2D. Null or empty input gives
        /// an empty string. Each escaped character is written as its UTF-16 code in two hex digits.
        /// </summary>
        public static string UrlEncode(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var sb = new StringBuilder();

            foreach (var symbol in value)
            {
                if (reservedCharacters.Contains(symbol))
                {
                    sb.AppendFormat("%{0:X2}", (int)symbol);
                }
                else
                {
                    sb.Append(symbol);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the error response body when there is one. Any failure while reading it falls
        /// back to the exception message.
        /// </summary>
        public static string GetWebError(WebException e)
        {
            try
            {
                if (e.Response == null)
                {
                    return e.Message;
                }

                using var r = new StreamReader(e.Response.GetResponseStream());
                return r.ReadToEnd();
            }
            catch
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Process-wide cooldown shared by all provider instances. Register starts a delay task,
        /// and WaitAsync lets a caller through only after the current one has completed.
        /// </summary>
        private static class RateLimitGate
        {
            private static readonly object sync = new();
            /// <summary>
            /// Already completed when no cooldown is active; Register replaces it and WaitAsync
            /// resets it.
            /// </summary>
            private static Task cooldownTask = Task.CompletedTask;
            /// <summary>
            /// End time of the active cooldown, compared by Register; MinValue when none is active.
            /// </summary>
            private static DateTimeOffset cooldownUntilUtc = DateTimeOffset.MinValue;

            public static void Register(TimeSpan delay, Func<TimeSpan, CancellationToken, Task> delayAsync)
            {
                var candidateCooldownUntilUtc = GetCooldownUntilUtc(delay);

                lock (sync)
                {
                    // An active cooldown that ends at or after the new one is kept; a finished
                    // cooldown or a later end time is replaced. Example: with one active until now
                    // + 10 s, a new 5 s request is ignored and a new 30 s request replaces it.
                    if (!cooldownTask.IsCompleted && candidateCooldownUntilUtc <= cooldownUntilUtc)
                    {
                        return;
                    }

                    cooldownUntilUtc = candidateCooldownUntilUtc;
                    // Started with CancellationToken.None, so no single caller's cancellation ends
                    // the cooldown for the others.
                    cooldownTask = delayAsync(delay, CancellationToken.None);
                }
            }

            public static async Task WaitAsync(CancellationToken token)
            {
                while (true)
                {
                    Task currentCooldown;
                    lock (sync)
                    {
                        currentCooldown = cooldownTask;
                    }

                    if (!currentCooldown.IsCompleted)
                    {
                        // Only this caller's wait is cancelled by token; the cooldown task keeps
                        // running.
                        await currentCooldown.WaitAsync(token).ConfigureAwait(false);
                    }

                    lock (sync)
                    {
                        // If Register swapped in a new cooldown while this caller waited, the loop
                        // waits on that one too. Otherwise the finished cooldown is cleared so
                        // later callers pass at once.
                        if (ReferenceEquals(cooldownTask, currentCooldown))
                        {
                            cooldownTask = Task.CompletedTask;
                            cooldownUntilUtc = DateTimeOffset.MinValue;
                            return;
                        }
                    }
                }
            }

            private static DateTimeOffset GetCooldownUntilUtc(TimeSpan delay)
            {
                var now = DateTimeOffset.UtcNow;
                // Clamps rather than overflowing DateTimeOffset when the delay is enormous, such
                // as TimeSpan.MaxValue from the safety margin.
                return delay >= DateTimeOffset.MaxValue - now
                    ? DateTimeOffset.MaxValue
                    : now + delay;
            }
        }

        /// <summary>
        /// Retrieves nearby Star System Ids.
        /// </summary>
        public async Task<IEnumerable<NearbySystem>> RetrieveNearbyStarSystemIds(
            long originId64,
            StarPosition coords,
            double distanceLy,
            CancellationToken token)
        {
            // Runs without the semaphore, so it can overlap the guarded lookups, but it still
            // waits on the rate-limit gate inside Query.
            if (token.IsCancellationRequested || coords.IsUnknown)
            {
                return Array.Empty<NearbySystem>();
            }

            if (disableNearbySystemQueries)
            {
                return Array.Empty<NearbySystem>();
            }

            try
            {
                NearbySystem[]? systems = null;
                try
                {
                    (systems, _) = await Query<NearbySystem[]>(SPHERE_ID_URL, DEFAULT_TIMEOUT, token, coords.X, coords.Y, coords.Z, distanceLy);
                }
                catch (Exception ex)
                {
                    // Same disabling rule as the other sphere queries. Every exception here
                    // returns an empty array, including the caller's own cancellation.
                    if (!disableNearbySystemQueries && ex is not TimeoutException && !token.IsCancellationRequested)
                    {
                        disableNearbySystemQueries = true;
                        Trace.TraceInformation("EDSM nearby-system queries disabled for this session due to EDSM errors.");
                    }
                    return Array.Empty<NearbySystem>();
                }

                // A {} response yields null and falls through to the empty array below.
                if (systems != null)
                {
                    return systems;
                }
            }
            catch (WebException)
            {
                // ignored
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error retrieving nearby system ids: {ex.Message}");
            }

            return Array.Empty<NearbySystem>();
        }
    }
}
