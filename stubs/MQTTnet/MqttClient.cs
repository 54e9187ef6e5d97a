// Stand-in for the MQTTnet client (MQTTnet 5 has no net48 asset): a small MQTT 3.1.1 client over TCP that connects,
// subscribes, publishes with QoS 0/1 and retain, answers keep-alives and hands received messages to its handler.
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using MQTTnet.Exceptions;
using MQTTnet.Protocol;

namespace MQTTnet.Exceptions
{
    public class MqttClientNotConnectedException : Exception
    {
        public MqttClientNotConnectedException() : base("The MQTT client is not connected.") { }
    }
}

namespace MQTTnet
{
    public enum MqttClientConnectResultCode { Success = 0, UnsupportedProtocolVersion = 1, ClientIdentifierNotValid = 2, ServerUnavailable = 3, BadUserNameOrPassword = 4, NotAuthorized = 5 }
    public enum MqttClientPublishReasonCode { Success = 0 }
    public enum MqttClientDisconnectReason { NormalDisconnection = 0, UnspecifiedError = 0x80 }

    public sealed class MqttClientConnectResult
    {
        internal MqttClientConnectResult(MqttClientConnectResultCode code)
        {
            ResultCode = code;
            ReasonString = code.ToString();
        }

        public MqttClientConnectResultCode ResultCode { get; }
        public string ReasonString { get; }
    }

    /// <summary>A publish that fails throws; one that returns was sent (QoS 0) or acknowledged (QoS 1).</summary>
    public sealed class MqttClientPublishResult
    {
        public MqttClientPublishReasonCode ReasonCode => MqttClientPublishReasonCode.Success;
    }

    public sealed class MqttClientConnectedEventArgs : EventArgs
    {
        internal MqttClientConnectedEventArgs(MqttClientConnectResult result) => ConnectResult = result;
        public MqttClientConnectResult ConnectResult { get; }
    }

    public sealed class MqttClientDisconnectedEventArgs : EventArgs
    {
        internal MqttClientDisconnectedEventArgs(MqttClientDisconnectReason reason, Exception? exception)
        {
            Reason = reason;
            Exception = exception;
        }

        public MqttClientDisconnectReason Reason { get; }
        public Exception? Exception { get; }
    }

    public interface IMqttClient : IDisposable
    {
        bool IsConnected { get; }
        event Func<MqttClientConnectedEventArgs, Task> ConnectedAsync;
        event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync;
        event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;
        Task<MqttClientConnectResult> ConnectAsync(MqttClientOptions options, CancellationToken cancellationToken = default);
        Task DisconnectAsync(MqttClientDisconnectOptions? options = null, CancellationToken cancellationToken = default);
        Task<MqttClientSubscribeResult> SubscribeAsync(MqttClientSubscribeOptions options, CancellationToken cancellationToken = default);
        Task<MqttClientPublishResult> PublishAsync(MqttApplicationMessage message, CancellationToken cancellationToken = default);
    }

    public sealed class MqttClientFactory
    {
        public IMqttClient CreateMqttClient() => new MqttClient();
    }

    internal sealed class MqttClient : IMqttClient
    {
        private const byte Connect = 0x10, ConnAck = 0x20, Publish = 0x30, PubAck = 0x40, Subscribe = 0x82, SubAck = 0x90,
            PingReq = 0xC0, Disconnect = 0xE0;

        private readonly SemaphoreSlim _writeLock = new(1, 1);
        private readonly ConcurrentDictionary<ushort, TaskCompletionSource<byte[]>> _pending = new();
        private TaskCompletionSource<byte[]>? _connAck;
        private TcpClient? _tcp;
        private Stream? _stream;
        private CancellationTokenSource? _sessionCts;
        private TimeSpan _timeout = TimeSpan.FromSeconds(10);
        private int _lastPacketId;
        private volatile bool _connected, _disconnecting, _disposed;

        public bool IsConnected => _connected;
        public event Func<MqttClientConnectedEventArgs, Task>? ConnectedAsync;
        public event Func<MqttClientDisconnectedEventArgs, Task>? DisconnectedAsync;
        public event Func<MqttApplicationMessageReceivedEventArgs, Task>? ApplicationMessageReceivedAsync;

        public async Task<MqttClientConnectResult> ConnectAsync(MqttClientOptions options, CancellationToken cancellationToken = default)
        {
            if (_connected) throw new InvalidOperationException("The MQTT client is already connected.");
            _timeout = options.Timeout;
            var tcp = new TcpClient();
            try
            {
                using (cancellationToken.Register(() => tcp.Close()))
                {
                    try { await tcp.ConnectAsync(options.Server, options.Port).ConfigureAwait(false); }
                    catch when (cancellationToken.IsCancellationRequested) { throw new OperationCanceledException(cancellationToken); }
                }

                _tcp = tcp;
                _stream = tcp.GetStream();
                _disconnecting = false;
                _sessionCts = new CancellationTokenSource();
                _connAck = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                _ = Task.Run(() => ReceiveLoopAsync(_stream, _sessionCts.Token));

                var body = new MemoryStream();
                WriteString(body, "MQTT");
                body.WriteByte((byte)options.ProtocolVersion);
                byte flags = (byte)((options.CleanSession ? 0x02 : 0) | (options.UserName != null ? 0x80 : 0) | (options.Password != null ? 0x40 : 0));
                body.WriteByte(flags);
                WriteUInt16(body, (ushort)options.KeepAlivePeriod.TotalSeconds);
                WriteString(body, options.ClientId);
                if (options.UserName != null) WriteString(body, options.UserName);
                if (options.Password != null) WriteString(body, options.Password);
                await SendAsync(Connect, body.ToArray(), cancellationToken).ConfigureAwait(false);

                var ack = await _connAck.Task.WaitAsync(_timeout, cancellationToken).ConfigureAwait(false);
                var result = new MqttClientConnectResult((MqttClientConnectResultCode)ack[1]);
                if (result.ResultCode != MqttClientConnectResultCode.Success)
                {
                    CloseSession();
                    return result;
                }

                _connected = true;
                _ = KeepAliveLoopAsync(options.KeepAlivePeriod, _sessionCts.Token);
                // The handler runs beside the caller, which goes on with its own work once connected.
                _ = Task.Run(() => RaiseAsync(ConnectedAsync, new MqttClientConnectedEventArgs(result)));
                return result;
            }
            catch (TimeoutException) when (!cancellationToken.IsCancellationRequested)
            {
                CloseSession();
                throw new OperationCanceledException("The MQTT broker did not answer CONNECT in time.");
            }
            catch
            {
                CloseSession();
                tcp.Close();
                throw;
            }
        }

        public async Task DisconnectAsync(MqttClientDisconnectOptions? options = null, CancellationToken cancellationToken = default)
        {
            if (!_connected) return;
            _disconnecting = true;
            try { await SendAsync(Disconnect, [], cancellationToken).ConfigureAwait(false); }
            catch (IOException) { }
            CloseSession();
        }

        public async Task<MqttClientSubscribeResult> SubscribeAsync(MqttClientSubscribeOptions options, CancellationToken cancellationToken = default)
        {
            var id = NextPacketId();
            var body = new MemoryStream();
            WriteUInt16(body, id);
            foreach (var filter in options.TopicFilters)
            {
                WriteString(body, filter.Topic);
                body.WriteByte((byte)filter.QualityOfServiceLevel);
            }

            var ack = await SendAndWaitAsync(Subscribe, body.ToArray(), id, cancellationToken).ConfigureAwait(false);
            var items = options.TopicFilters
                .Select((f, i) => new MqttClientSubscribeResultItem(f, 2 + i < ack.Length ? (MqttClientSubscribeResultCode)ack[2 + i] : MqttClientSubscribeResultCode.UnspecifiedError))
                .ToList();
            return new MqttClientSubscribeResult(items);
        }

        public async Task<MqttClientPublishResult> PublishAsync(MqttApplicationMessage message, CancellationToken cancellationToken = default)
        {
            if (message.QualityOfServiceLevel == MqttQualityOfServiceLevel.ExactlyOnce)
                throw new NotSupportedException("QoS 2 publishing is not supported.");
            var qos1 = message.QualityOfServiceLevel == MqttQualityOfServiceLevel.AtLeastOnce;
            var id = qos1 ? NextPacketId() : (ushort)0;
            var body = new MemoryStream();
            WriteString(body, message.Topic);
            if (qos1) WriteUInt16(body, id);
            body.Write(message.Payload, 0, message.Payload.Length);
            var header = (byte)(Publish | ((int)message.QualityOfServiceLevel << 1) | (message.Retain ? 1 : 0));

            if (!qos1)
            {
                await SendAsync(header, body.ToArray(), cancellationToken).ConfigureAwait(false);
                return new MqttClientPublishResult();
            }

            await SendAndWaitAsync(header, body.ToArray(), id, cancellationToken).ConfigureAwait(false);
            return new MqttClientPublishResult();
        }

        public void Dispose()
        {
            _disposed = true;
            CloseSession();
        }

        private async Task<byte[]> SendAndWaitAsync(byte header, byte[] body, ushort id, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = tcs;
            try
            {
                await SendAsync(header, body, cancellationToken).ConfigureAwait(false);
                return await tcs.Task.WaitAsync(_timeout, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _pending.TryRemove(id, out _);
            }
        }

        private async Task SendAsync(byte header, byte[] body, CancellationToken cancellationToken)
        {
            var stream = _stream;
            if (stream == null || (!_connected && header != Connect)) throw new MqttClientNotConnectedException();

            var packet = new MemoryStream(body.Length + 5);
            packet.WriteByte(header);
            var length = body.Length;
            do
            {
                var digit = (byte)(length % 128);
                length /= 128;
                packet.WriteByte(length > 0 ? (byte)(digit | 0x80) : digit);
            }
            while (length > 0);
            packet.Write(body, 0, body.Length);

            await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await stream.WriteAsync(packet.GetBuffer(), 0, (int)packet.Length, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                throw new MqttClientNotConnectedException();
            }
            finally
            {
                _writeLock.Release();
            }
        }

        private async Task ReceiveLoopAsync(Stream stream, CancellationToken cancellationToken)
        {
            Exception? error = null;
            try
            {
                var one = new byte[1];
                while (!cancellationToken.IsCancellationRequested && await ReadExactAsync(stream, one, cancellationToken).ConfigureAwait(false))
                {
                    var header = one[0];
                    int length = 0, multiplier = 1;
                    do
                    {
                        if (!await ReadExactAsync(stream, one, cancellationToken).ConfigureAwait(false)) throw new EndOfStreamException();
                        length += (one[0] & 0x7F) * multiplier;
                        multiplier *= 128;
                    }
                    while ((one[0] & 0x80) != 0);

                    var body = new byte[length];
                    if (!await ReadExactAsync(stream, body, cancellationToken).ConfigureAwait(false)) throw new EndOfStreamException();
                    await HandlePacketAsync(header, body).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }

            OnConnectionLost(error);
        }

        private async Task HandlePacketAsync(byte header, byte[] body)
        {
            switch (header & 0xF0)
            {
                case ConnAck:
                    _connAck?.TrySetResult(body);
                    break;
                case PubAck:
                case SubAck:
                    if (body.Length >= 2 && _pending.TryGetValue((ushort)(body[0] << 8 | body[1]), out var tcs)) tcs.TrySetResult(body);
                    break;
                case Publish:
                    var qos = (header >> 1) & 3;
                    var topicLength = body[0] << 8 | body[1];
                    var offset = 2 + topicLength;
                    var message = new MqttApplicationMessage
                    {
                        Topic = Encoding.UTF8.GetString(body, 2, topicLength),
                        QualityOfServiceLevel = (MqttQualityOfServiceLevel)qos,
                        Retain = (header & 1) != 0,
                    };
                    if (qos > 0)
                    {
                        // Acknowledged before the handler runs: the message counts as received once it is here.
                        _ = SendAsync(PubAck, [body[offset], body[offset + 1]], CancellationToken.None);
                        offset += 2;
                    }
                    message.Payload = body.Skip(offset).ToArray();
                    await RaiseAsync(ApplicationMessageReceivedAsync, new MqttApplicationMessageReceivedEventArgs(message)).ConfigureAwait(false);
                    break;
            }
        }

        private async Task KeepAliveLoopAsync(TimeSpan period, CancellationToken cancellationToken)
        {
            if (period <= TimeSpan.Zero) return;
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(period, cancellationToken).ConfigureAwait(false);
                    await SendAsync(PingReq, [], cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                CloseSession();
            }
        }

        private void OnConnectionLost(Exception? error)
        {
            var wasConnected = _connected;
            _connected = false;
            CloseSession();
            _connAck?.TrySetException(error ?? new IOException("The MQTT broker closed the connection."));
            foreach (var pending in _pending.Values) pending.TrySetException(new MqttClientNotConnectedException());
            if (wasConnected && !_disposed)
            {
                var reason = _disconnecting ? MqttClientDisconnectReason.NormalDisconnection : MqttClientDisconnectReason.UnspecifiedError;
                _ = RaiseAsync(DisconnectedAsync, new MqttClientDisconnectedEventArgs(reason, _disconnecting ? null : error));
            }
        }

        private void CloseSession()
        {
            _sessionCts?.Cancel();
            _stream?.Dispose();
            _tcp?.Close();
        }

        private ushort NextPacketId()
        {
            var id = (ushort)Interlocked.Increment(ref _lastPacketId);
            return id == 0 ? NextPacketId() : id;
        }

        private static async Task RaiseAsync<T>(Func<T, Task>? handlers, T args)
        {
            if (handlers == null) return;
            foreach (Func<T, Task> handler in handlers.GetInvocationList())
            {
                try { await handler(args).ConfigureAwait(false); }
                catch (Exception ex) { System.Diagnostics.Trace.TraceError("MQTT event handler failed: " + ex.Message); }
            }
        }

        private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
        {
            for (int read = 0; read < buffer.Length;)
            {
                var n = await stream.ReadAsync(buffer, read, buffer.Length - read, cancellationToken).ConfigureAwait(false);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        private static void WriteString(Stream stream, string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            WriteUInt16(stream, (ushort)bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void WriteUInt16(Stream stream, ushort value)
        {
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)value);
        }
    }
}
