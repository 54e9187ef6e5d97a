using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using EliteG19s;
using Xunit;

namespace EliteG19s.Core.Tests;

public class UdpJournalReceiverTests
{
    private static int FreeUdpPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
    }

    private static void Send(int port, string text)
    {
        using var sender = new UdpClient();
        byte[] data = Encoding.UTF8.GetBytes(text);
        sender.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
    }

    private static (UdpJournalReceiver, BlockingCollection<JournalDataReceivedEventArgs>) Start(int port)
    {
        var receiver = new UdpJournalReceiver(IPAddress.Loopback.ToString(), port);
        var received = new BlockingCollection<JournalDataReceivedEventArgs>();
        receiver.JournalDataReceived += (_, e) => received.Add(e);
        receiver.StartListening().Wait();
        return (receiver, received);
    }

    [Fact]
    public void JournalLineSentOverUdpArrivesAsParsedEvent()
    {
        int port = FreeUdpPort();
        var (receiver, received) = Start(port);
        using (receiver)
        {
            Assert.False(receiver.IsConnected);
            Send(port, "{\"timestamp\":\"2026-01-01T00:00:00Z\",\"event\":\"FSDJump\",\"StarSystem\":\"Sol\"}");
            Assert.True(received.TryTake(out var e, 5000));
            Assert.Equal("FSDJump", (string)e.JournalEvent["event"]);
            Assert.Equal("Sol", (string)e.JournalEvent["StarSystem"]);
            Assert.True(receiver.IsConnected);
        }
    }

    [Fact]
    public void UnreadableDatagramIsSkippedAndByteOrderMarkIsIgnored()
    {
        int port = FreeUdpPort();
        var (receiver, received) = Start(port);
        using (receiver)
        {
            Send(port, "{not json");
            Send(port, "\uFEFF{\"event\":\"Docked\",\"StationName\":\"Abraham Lincoln\"}\r\n");
            Assert.True(received.TryTake(out var e, 5000));
            Assert.Equal("Docked", (string)e.JournalEvent["event"]);
            Assert.False(received.TryTake(out _, 200));
        }
    }

    [Fact]
    public async Task StopFreesThePortSoTheReceiverCanListenAgain()
    {
        int port = FreeUdpPort();
        var (receiver, received) = Start(port);
        using (receiver)
        {
            Send(port, "{\"event\":\"Music\"}");
            Assert.True(received.TryTake(out _, 5000));
            await receiver.StopListening();
            Assert.False(receiver.IsListening);
            Assert.False(receiver.IsConnected);

            await receiver.StartListening();
            Send(port, "{\"event\":\"Shutdown\"}");
            Assert.True(received.TryTake(out var e, 5000));
            Assert.Equal("Shutdown", (string)e.JournalEvent["event"]);
        }
    }

    [Fact]
    public async Task JournalWatcherWithUdpOnIsDisposedWhileItWaitsForTheGame()
    {
        using var folder = new TempFolder();
        var options = new EliteG19sOptions(new Version(1, 0), ["--portable", folder.Path]);
        options.UdpJournal.IsEnabled = true;
        options.UdpJournal.ListenPort = FreeUdpPort();
        var watcher = new UdpJournalWatcher(folder.Path, options);
        await watcher.StartWatching();
        Assert.Equal("File (monitoring for UDP)", watcher.CurrentMode);
        // As the program's exit stops and disposes it; a throw here left the exit waiting for ever.
        watcher.StopWatching();
        watcher.Dispose();
    }
}
