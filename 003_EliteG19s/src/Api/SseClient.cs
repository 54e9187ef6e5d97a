/*
 * Wraps one server-sent-events connection. It writes event frames and keep-alive comments to the
 * writer and reports IO, socket or disposal failures as false instead of throwing. Its own linked
 * token is cancelled on Dispose, so code watching ClientDisconnected stops whether the client left
 * or the server closed the connection.
 */
using System.IO;
using System.Threading;

namespace EliteG19s.Api;

internal sealed class SseClient : IDisposable
{
    private readonly CancellationTokenSource _cts;

    public SseClient(StreamWriter writer, CancellationToken clientDisconnected)
    {
        Writer = writer;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(clientDisconnected);
        ClientDisconnected = _cts.Token;
        LastKeepAlive = DateTime.UtcNow;
    }

    public StreamWriter Writer { get; }
    public CancellationToken ClientDisconnected { get; }
    public DateTime LastKeepAlive { get; set; }

    public bool TrySendEvent(string eventType, string data)
    {
        try
        {
            // Frame format is "event: <type>\ndata: <data>\n\n"; the blank line ends the event,
            // and Flush pushes it out at once.
            Writer.Write("event: ");
            Writer.Write(eventType);
            Writer.Write('\n');
            Writer.Write("data: ");
            Writer.Write(data);
            Writer.Write("\n\n");
            Writer.Flush();
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or System.Net.Sockets.SocketException)
        {
            return false;
        }
    }

    public bool TrySendKeepAlive()
    {
        try
        {
            // A line starting with a colon is a comment that SSE clients ignore. LastKeepAlive
            // moves only after a successful write.
            Writer.Write(": keepalive\n\n");
            Writer.Flush();
            LastKeepAlive = DateTime.UtcNow;
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or System.Net.Sockets.SocketException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        // Cancelled before disposal so waiting code sees cancellation; the writer is disposed
        // last.
        _cts.Cancel();
        _cts.Dispose();
        Writer.Dispose();
    }
}
