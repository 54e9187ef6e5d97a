// Stand-in for the MQTTnet client options (MQTTnet 5 has no net48 asset): only what MqttManager sets.
using MQTTnet.Formatter;

namespace MQTTnet.Formatter
{
    public enum MqttProtocolVersion { V311 = 4 }
}

namespace MQTTnet
{
    public sealed class MqttClientOptions
    {
        public string Server { get; internal set; } = "localhost";
        public int Port { get; internal set; } = 1883;
        public string ClientId { get; internal set; } = Guid.NewGuid().ToString("N");
        public MqttProtocolVersion ProtocolVersion { get; internal set; } = MqttProtocolVersion.V311;
        public bool CleanSession { get; internal set; } = true;
        public string? UserName { get; internal set; }
        public string? Password { get; internal set; }
        public TimeSpan KeepAlivePeriod { get; internal set; } = TimeSpan.FromSeconds(15);
        public TimeSpan Timeout { get; internal set; } = TimeSpan.FromSeconds(10);
    }

    public sealed class MqttClientOptionsBuilder
    {
        private readonly MqttClientOptions _options = new();

        public MqttClientOptionsBuilder WithTcpServer(string host, int? port = null)
        {
            _options.Server = host;
            _options.Port = port ?? 1883;
            return this;
        }

        public MqttClientOptionsBuilder WithClientId(string clientId) { _options.ClientId = clientId; return this; }
        public MqttClientOptionsBuilder WithProtocolVersion(MqttProtocolVersion version) { _options.ProtocolVersion = version; return this; }
        public MqttClientOptionsBuilder WithCleanSession(bool value = true) { _options.CleanSession = value; return this; }

        public MqttClientOptionsBuilder WithCredentials(string userName, string? password = null)
        {
            _options.UserName = userName;
            _options.Password = password;
            return this;
        }

        public MqttClientOptions Build() => _options;
    }

    public enum MqttClientDisconnectOptionsReason { NormalDisconnection = 0 }

    public sealed class MqttClientDisconnectOptions
    {
        public MqttClientDisconnectOptionsReason Reason { get; internal set; }
    }

    public sealed class MqttClientDisconnectOptionsBuilder
    {
        private readonly MqttClientDisconnectOptions _options = new();
        public MqttClientDisconnectOptionsBuilder WithReason(MqttClientDisconnectOptionsReason reason) { _options.Reason = reason; return this; }
        public MqttClientDisconnectOptions Build() => _options;
    }
}
