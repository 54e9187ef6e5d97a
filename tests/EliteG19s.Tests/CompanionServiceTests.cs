using System.Net;
using CompanionService;
using meHttpServer;
using Xunit;

namespace EliteG19s.Tests;

// Part 010: the companion API client against an unreachable service and a loopback one that never finishes.
public class CompanionServiceTests
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(60);

    [Fact]
    public async Task AnUnreachableServiceGivesNoProfileKeepsTheTokensAndDoesNotThrow()
    {
        CompanionServiceManager.AUTH_URL = CompanionServiceManager.BASE_URL = StarSystemInfoTests.ClosedLoopbackAddress();
        var auth = SignedIn();
        var capi = new CompanionServiceManager(new Configurator(auth));
        // Another instance that is disposed leaves the shared locks usable.
        new CompanionServiceManager(new Configurator(SignedIn())).Dispose();

        Assert.False(await capi.TestProfile(CancellationToken.None).WaitAsync(Patience));
        Assert.Null(await capi.GetProfile(CancellationToken.None, true).WaitAsync(Patience));
        Assert.Equal(CompanionServiceManager.State.UNAVAILABLE, capi.CurrentState);
        Assert.Equal(("token", "refresh"), (auth.AccessToken, auth.RefreshToken));
    }

    [Fact]
    public async Task AJournalDayThatStaysPartialEndsAfterBoundedRetries()
    {
        var journalCalls = 0;
        using var server = new HttpServer
        {
            Request = r =>
            {
                if (!r.Url.StartsWith("/journal/"))
                    return r.Url == "/me" ? Json("""{"platform":"steam"}""") : r.Url == "/profile" ? Json("""{"commander":{"name":"Jameson","docked":false}}""") : null;
                Interlocked.Increment(ref journalCalls);
                // Entries are kept from the local start time on, whatever the machine's UTC offset.
                return new HttpResponse { ResultCode = "206 Partial Content", ContentType = "text/plain", Text = """{"timestamp":"2999-01-01T00:00:00Z","event":"Music","MusicTrack":"NoTrack"}""" + "\n"
                    + Music(DateTime.UtcNow.AddMinutes(-10), "Before") + Music(DateTime.UtcNow, "After") };
            },
        };
        CompanionServiceManager.AUTH_URL = CompanionServiceManager.BASE_URL = "http://127.0.0.1:" + server.Start(IPAddress.Loopback);
        var auth = SignedIn();
        var capi = new CompanionServiceManager(new Configurator(auth));

        var journal = await capi.DownloadLatestJournal(auth, DateTime.Now.AddMinutes(-5), CancellationToken.None).WaitAsync(Patience);

        Assert.Equal(CompanionServiceManager.State.READY, capi.CurrentState);
        Assert.InRange(journalCalls, 2, 10);
        Assert.Contains("\"MusicTrack\":\"NoTrack\"", journal);
        Assert.Contains("\"MusicTrack\":\"After\"", journal);
        Assert.DoesNotContain("\"MusicTrack\":\"Before\"", journal);
    }

    private static string Music(DateTime utc, string track) => $$"""{"timestamp":"{{utc:yyyy-MM-ddTHH:mm:ssZ}}","event":"Music","MusicTrack":"{{track}}"}""" + "\n";

    private static HttpResponse Json(string json) => new() { ContentType = "application/json", Text = json };

    private static AuthorizationInfo SignedIn() => new()
    {
        AccessToken = "token", RefreshToken = "refresh", TokenType = "Bearer", ExpiresAt = DateTime.UtcNow.AddHours(1), Name = "Jameson", Platform = "pc",
    };

    private sealed class Configurator(AuthorizationInfo auth) : ICompanionServiceConfigurator
    {
        public bool IsProfileDownloadAllowed => true;
        public AuthorizationInfo GetCurrentAuthorizationInfo() => auth;
        public void UpdateAuthorizationInfo(string commanderName, string platform, AuthorizationInfo info) { }
        public void Save() { }
        public string GetPathToTestFiles() => null;
        public string AppVersion => "tests";
        public string RedirectUri => "http://localhost/callback";
        public Task<Uri> Authenticate(string url) => Task.FromResult<Uri>(null);
        public ICompanionMemoryManager CompanionMemoryManager => null;
    }
}
