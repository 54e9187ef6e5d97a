// Stand-in for the companion API and its sign-in service (token, /me, /profile, /market, /shipyard, /journal).
// No account can sign in here: every request is answered 401 "not signed in", the way the real services answer
// a missing or rejected token. Point ELITEG19S_CAPI_URL and ELITEG19S_CAPI_AUTH_URL at its address.
using System.Net;
using System.Text;
using System.Threading;

namespace CompanionApiStandIn;

public sealed class CompanionApiServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private int requestCount;

    /// <param name="baseAddress">e.g. http://localhost:8719/</param>
    public CompanionApiServer(string baseAddress)
    {
        BaseAddress = baseAddress.EndsWith("/") ? baseAddress : baseAddress + "/";
        listener.Prefixes.Add(BaseAddress);
    }

    public string BaseAddress { get; }
    public int RequestCount => Volatile.Read(ref requestCount);

    public void Start()
    {
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) { return; }
            Interlocked.Increment(ref requestCount);
            bool token = context.Request.Url.AbsolutePath.EndsWith("/token", StringComparison.Ordinal);
            string body = token
                ? "{\"error\":\"invalid_grant\",\"error_description\":\"not signed in\"}"
                : "{\"status\":401,\"message\":\"not signed in\"}";
            var bytes = Encoding.UTF8.GetBytes(body);
            try
            {
                context.Response.StatusCode = 401;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                context.Response.Close();
            }
            catch (Exception) { }
        }
    }

    public void Dispose()
    {
        try { listener.Stop(); listener.Close(); } catch (ObjectDisposedException) { }
    }

    public static void Main(string[] args)
    {
        using var server = new CompanionApiServer(args.Length > 0 ? args[0] : "http://localhost:8719/");
        server.Start();
        Console.WriteLine("Companion API stand-in at " + server.BaseAddress);
        Thread.Sleep(Timeout.Infinite);
    }
}
