using System.Net;
using System.Net.Http;
using EliteG19s.Music;
using Xunit;

namespace EliteG19s.Core.Tests;

public class PodcastDownloaderTests
{
    private static readonly byte[] Audio = Data(50_000);

    private static byte[] Data(int length) => Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray();

    // Serves the data; honours a Range header with 206 unless ignoreRange; records the Range it got.
    private static LoopbackHttpServer Server(List<string> ranges, bool ignoreRange = false, int status = 200, byte[] data = null) => new(ctx =>
    {
        var Audio = data ?? PodcastDownloaderTests.Audio;
        string range = ctx.Request.Headers["Range"];
        lock (ranges) ranges.Add(range);
        var res = ctx.Response;
        if (status != 200) { res.StatusCode = status; return; }
        int from = 0;
        if (range != null && !ignoreRange)
        {
            from = int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
            if (from >= Audio.Length) { res.StatusCode = 416; return; }
            res.StatusCode = 206;
            res.AddHeader("Content-Range", $"bytes {from}-{Audio.Length - 1}/{Audio.Length}");
        }
        res.ContentLength64 = Audio.Length - from;
        res.OutputStream.Write(Audio, from, Audio.Length - from);
    });

    private static PodcastEpisode Episode(LoopbackHttpServer server) => new() { Title = "Episode 1", Url = new Uri(server.BaseUrl + "ep1.mp3") };

    [Fact]
    public async Task EpisodeIsDownloadedToTheLocalFile()
    {
        var ranges = new List<string>();
        var audio = Data(1_100_000);
        using var server = Server(ranges, data: audio);
        using var folder = new TempFolder();
        string path = Path.Combine(folder.Path, "ep1.mp3");
        var episode = Episode(server);
        var progress = new List<double>();
        int streamReady = 0;
        using var downloader = new PodcastDownloader(episode, path);

        await downloader.StartDownload(CancellationToken.None, progress.Add, () => streamReady++);

        Assert.Equal(audio, File.ReadAllBytes(path));
        Assert.True(downloader.IsComplete);
        Assert.True(episode.IsDownloaded);
        Assert.Equal(100, progress.Last(), 3);
        Assert.Equal(1, streamReady);
        Assert.Equal(new string[] { null }, ranges);
    }

    [Fact]
    public async Task PartialFileIsResumedFromItsLength()
    {
        var ranges = new List<string>();
        using var server = Server(ranges);
        using var folder = new TempFolder();
        string path = Path.Combine(folder.Path, "ep1.mp3");
        File.WriteAllBytes(path, Audio.Take(20_000).ToArray());
        using var downloader = new PodcastDownloader(Episode(server), path);

        await downloader.StartDownload(CancellationToken.None, null, null);

        Assert.Equal(new[] { "bytes=20000-" }, ranges);
        Assert.Equal(Audio, File.ReadAllBytes(path));
        Assert.Equal(Audio.Length, downloader.TotalBytes);
    }

    [Fact]
    public async Task ServerIgnoringTheRangeReplacesThePartialFile()
    {
        var ranges = new List<string>();
        using var server = Server(ranges, ignoreRange: true);
        using var folder = new TempFolder();
        string path = Path.Combine(folder.Path, "ep1.mp3");
        File.WriteAllBytes(path, Audio.Take(20_000).ToArray());
        using var downloader = new PodcastDownloader(Episode(server), path);

        await downloader.StartDownload(CancellationToken.None, null, null);

        Assert.Equal(Audio, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task FullyDownloadedFileAnsweredWith416CountsAsComplete()
    {
        var ranges = new List<string>();
        using var server = Server(ranges);
        using var folder = new TempFolder();
        string path = Path.Combine(folder.Path, "ep1.mp3");
        File.WriteAllBytes(path, Audio);
        var episode = Episode(server);
        using var downloader = new PodcastDownloader(episode, path);

        await downloader.StartDownload(CancellationToken.None, null, null);

        Assert.True(downloader.IsComplete);
        Assert.True(episode.IsDownloaded);
        Assert.Equal(Audio, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task HttpErrorFailsTheDownloadAndLeavesTheEpisodeNotDownloaded()
    {
        using var server = Server(new List<string>(), status: 404);
        using var folder = new TempFolder();
        var episode = Episode(server);
        episode.IsDownloaded = true;
        using var downloader = new PodcastDownloader(episode, Path.Combine(folder.Path, "ep1.mp3"));

        await Assert.ThrowsAnyAsync<HttpRequestException>(() => downloader.StartDownload(CancellationToken.None, null, null));

        Assert.False(episode.IsDownloaded);
        Assert.False(downloader.IsComplete);
    }
}
