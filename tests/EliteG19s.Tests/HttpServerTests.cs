using System.Net;
using System.Net.Http;
using meHttpServer;
using Xunit;

namespace EliteG19s.Tests;

public class HttpServerTests
{
    [Fact]
    public async Task ServesAGetThroughTheRequestHandler()
    {
        using var server = new HttpServer();
        server.Request = request => request.Url == "/hello" && request.Query["name"] == "cmdr"
            ? new HttpResponse { ContentType = "text/plain", Text = "hello " + request.Method }
            : null;
        var port = server.Start(IPAddress.Loopback);

        using var client = new HttpClient();
        var ok = await client.GetAsync($"http://127.0.0.1:{port}/hello?name=cmdr");
        var missing = await client.GetAsync($"http://127.0.0.1:{port}/other");

        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        Assert.Equal("hello GET", await ok.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task AnEmptyConnectionReachesNoHandlerAndAFlagParameterKeepsTheOthers()
    {
        using var server = new HttpServer();
        var urls = new System.Collections.Concurrent.ConcurrentQueue<string>();
        server.Request = request =>
        {
            urls.Enqueue(request.Url);
            return request.Query["name"] == "cmdr" ? new HttpResponse { ContentType = "text/plain", Text = "hello" } : null;
        };
        var port = server.Start(IPAddress.Loopback);

        using (var empty = new System.Net.Sockets.TcpClient())
            await empty.ConnectAsync(IPAddress.Loopback, port);
        await Task.Delay(500);
        using var client = new HttpClient();
        var ok = await client.GetAsync($"http://127.0.0.1:{port}/hello?flag&name=cmdr");

        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        Assert.Equal(new[] { "/hello" }, urls);
    }
}
