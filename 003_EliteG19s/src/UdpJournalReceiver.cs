/*
 * Receives game journal events as UDP datagrams and raises them as .NET events. StartListening
 * binds a UdpClient, on any local address when the configured address is blank, and starts a
 * background receive loop. Each datagram is decoded as UTF-8, trimmed of whitespace and the
 * byte-order mark, and parsed as a JSON object. The result is handed to JournalDataReceived
 * handlers on a thread-pool thread. The tick count of the last datagram, read and written with
 * Interlocked, drives IsConnected. StopListening closes the socket to end the pending receive and
 * waits for the loop.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using EliteJournalReader;
using Newtonsoft.Json.Linq;

namespace EliteG19s;

/// <summary>
/// One journal line received over UDP: the parsed event and its text.
/// </summary>
public class JournalDataReceivedEventArgs : EventArgs
{
    public JournalDataReceivedEventArgs(JObject journalEvent, string json)
    {
        JournalEvent = journalEvent;
        Json = json;
    }

    public JObject JournalEvent { get; }
    public string Json { get; }
}

/// <summary>
/// Listens on the address and port the game broadcasts its journal to (one JSON line per
/// datagram). The game counts as connected while datagrams keep arriving.
/// </summary>
public class UdpJournalReceiver : IDisposable
{
    private static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(60);
    private readonly string listenAddress;
    private readonly int listenPort;
    private UdpClient? client;
    private CancellationTokenSource? cts;
    private Task? receiveTask;
    /// <summary>
    /// Zero until the first datagram arrives and again after StopListening, so IsConnected is false
    /// then, because now minus zero is far beyond the timeout.
    /// </summary>
    private long lastReceivedTicks;

    public event EventHandler<JournalDataReceivedEventArgs>? JournalDataReceived;
    public event EventHandler<ErrorEventArgs>? Error;

    public UdpJournalReceiver(string listenAddress, int listenPort)
    {
        this.listenAddress = listenAddress;
        this.listenPort = listenPort;
    }

    public bool IsListening => client != null;

    /// <summary>
    /// A datagram 30 seconds ago counts as connected; one 61 seconds ago does not.
    /// </summary>
    public bool IsConnected => IsListening && DateTime.UtcNow.Ticks - Interlocked.Read(ref lastReceivedTicks) < ConnectionTimeout.Ticks;

    public Task StartListening()
    {
        if (client != null)
            return Task.CompletedTask;
        // An unparsable address or a port already in use throws here or on the next line, before
        // client is set, so StartListening can be called again.
        var address = string.IsNullOrWhiteSpace(listenAddress) ? IPAddress.Any : IPAddress.Parse(listenAddress);
        client = new UdpClient(new IPEndPoint(address, listenPort));
        cts = new CancellationTokenSource();
        var token = cts.Token;
        // The loop keeps its own reference to the client, because StopListening sets the field to
        // null before closing the socket.
        var udp = client;
        receiveTask = Task.Run(() => ReceiveLoop(udp, token));
        Trace.TraceInformation($"UDP journal receiver listening on {address}:{listenPort}");
        return Task.CompletedTask;
    }

    private async Task ReceiveLoop(UdpClient udp, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try
            {
                // ReceiveAsync takes no token; stopping works by closing the socket, and the
                // filter below treats that failure as a normal end.
                result = await udp.ReceiveAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is ObjectDisposedException || token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Error?.Invoke(this, new ErrorEventArgs(ex));
                return;
            }

            // Stamped before parsing, so an empty or unreadable datagram still counts as the game
            // being connected.
            Interlocked.Exchange(ref lastReceivedTicks, DateTime.UtcNow.Ticks);
            string json = Encoding.UTF8.GetString(result.Buffer).Trim().TrimStart('\uFEFF');
            if (json.Length == 0)
                continue;
            JObject evt;
            try
            {
                evt = JObject.Parse(json);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"UDP journal receiver: skipped unreadable datagram ({ex.Message})");
                continue;
            }
            JournalDataReceived?.Invoke(this, new JournalDataReceivedEventArgs(evt, json));
        }
    }

    public async Task StopListening()
    {
        var udp = client;
        // Cleared first, so IsListening turns false at once and a later StartListening binds a new
        // client.
        client = null;
        cts?.Cancel();
        udp?.Close();
        if (receiveTask != null)
            await Task.WhenAny(receiveTask, Task.Delay(2000)).ConfigureAwait(false);
        receiveTask = null;
        Interlocked.Exchange(ref lastReceivedTicks, 0);
    }

    public void Dispose()
    {
        // Dispose blocks for at most two seconds and swallows any failure of the stop.
        try { StopListening().Wait(2000); } catch { }
        cts?.Dispose();
    }
}
