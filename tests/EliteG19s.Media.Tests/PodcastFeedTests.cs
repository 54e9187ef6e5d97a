using System.Text;
using EliteG19s.Memories;
using EliteG19s.Music;
using Xunit;

namespace EliteG19s.Media.Tests;

// A podcast's RSS feed, served on this machine, lists its episodes.
public class PodcastFeedTests
{
    private static readonly byte[] Cover = Encoding.ASCII.GetBytes("cover-art");

    [Fact]
    public async Task AFeedListsItsAudioEpisodesAndFetchesItsCover()
    {
        var requests = new List<string>();
        using var server = new LoopbackHttpServer(context =>
        {
            lock (requests) requests.Add(context.Request.Url.AbsolutePath);
            byte[] body = context.Request.Url.AbsolutePath == "/cover.png" ? Cover : Encoding.UTF8.GetBytes(Feed($"http://{context.Request.Url.Authority}/"));
            context.Response.ContentType = context.Request.Url.AbsolutePath == "/cover.png" ? "image/png" : "application/rss+xml";
            context.Response.OutputStream.Write(body, 0, body.Length);
        });
        using var folder = new TempFolder();
        var options = new EliteG19sOptions(new Version(1, 0), new[] { "--portable", folder.Path });
        var podcasts = new PodcastManager(Path.Combine(folder.Path, "MusicCache"), options, new MemoryManager(folder.Path, options));
        var feedUrl = new Uri(server.BaseUrl + "feed.xml");

        Podcast podcast = await podcasts.DownloadFeed(feedUrl, CancellationToken.None);

        Assert.Equal("Loopback Radio", podcast.Title);
        Assert.Equal(new[] { "Episode 2", "Episode 1" }, podcast.Episodes.Select(e => e.Title));
        Assert.Equal(new Uri(server.BaseUrl + "ep2.mp3"), podcast.Episodes[0].Url);
        Assert.Equal(new DateTimeOffset(2024, 1, 2, 10, 0, 0, TimeSpan.Zero), podcast.Episodes[0].Date);
        Assert.Equal(Cover, File.ReadAllBytes(podcast.CoverArtPath));
        Assert.Equal(new[] { "/feed.xml", "/cover.png" }, requests);
    }

    [Fact]
    public async Task ARefreshAddsNewEpisodesAndKeepsWhereEpisodesWereLeft()
    {
        string feed = null;
        using var server = new LoopbackHttpServer(context =>
        {
            byte[] body = Encoding.UTF8.GetBytes(feed.Replace("{base}", $"http://{context.Request.Url.Authority}/"));
            context.Response.OutputStream.Write(body, 0, body.Length);
        });
        using var folder = new TempFolder();
        var options = new EliteG19sOptions(new Version(1, 0), new[] { "--portable", folder.Path });
        var memories = new MemoryManager(folder.Path, options);
        var podcasts = new PodcastManager(Path.Combine(folder.Path, "MusicCache"), options, memories);
        var feedUrl = new Uri(server.BaseUrl + "feed.xml");
        feed = Rss(Item("Episode 2", 2), Item("Episode 1", 1));
        var first = await podcasts.DownloadFeed(feedUrl, CancellationToken.None);
        var listenedTo = first.Episodes[0];
        listenedTo.Position = 60_000;
        memories.SavePodcastEpisode(listenedTo);
        first.LastDownloaded = DateTime.UtcNow.AddHours(-4);
        memories.SavePodcast(first);

        feed = Rss(Item("Episode 3", 3), Item("Episode 2", 2));
        var refreshed = await podcasts.DownloadFeed(feedUrl, CancellationToken.None);

        Assert.Equal(new[] { "Episode 3", "Episode 2" }, refreshed.Episodes.Take(2).Select(e => e.Title));
        Assert.Equal(60_000, refreshed.Episodes[1].Position);
    }

    private static string Rss(params string[] items) =>
        $"<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>Loopback Radio</title><link>{{base}}</link><description>d</description>{string.Concat(items)}</channel></rss>";

    private static string Item(string title, int day) =>
        $"<item><title>{title}</title><pubDate>{new DateTime(2024, 1, day, 10, 0, 0):R}</pubDate><enclosure url=\"{{base}}ep{day}.mp3\" type=\"audio/mpeg\" length=\"1\"/></item>";

    private static string Feed(string baseUrl) => $"""
        <?xml version="1.0" encoding="UTF-8"?>
        <rss version="2.0" xmlns:itunes="http://www.itunes.com/dtds/podcast-1.0.dtd">
          <channel>
            <title>Loopback Radio</title>
            <link>{baseUrl}</link>
            <description>Talk from the black.</description>
            <itunes:image href="{baseUrl}cover.png"/>
            <item>
              <title>Episode 2</title>
              <pubDate>Tue, 02 Jan 2024 10:00:00 GMT</pubDate>
              <enclosure url="{baseUrl}ep2.mp3" type="audio/mpeg" length="1000"/>
            </item>
            <item>
              <title>Show notes</title>
              <pubDate>Mon, 01 Jan 2024 12:00:00 GMT</pubDate>
              <link>{baseUrl}notes.html</link>
            </item>
            <item>
              <title>Episode 1</title>
              <pubDate>Mon, 01 Jan 2024 10:00:00 GMT</pubDate>
              <enclosure url="{baseUrl}ep1.mp3" type="audio/mpeg" length="1000"/>
            </item>
          </channel>
        </rss>
        """;
}
