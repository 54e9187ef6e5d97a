// Stand-in for MQTTnet's application message, its builder and the QoS enum (MQTTnet 5 has no net48 asset).
using System.Text;
using MQTTnet.Protocol;

namespace MQTTnet.Protocol
{
    public enum MqttQualityOfServiceLevel { AtMostOnce = 0, AtLeastOnce = 1, ExactlyOnce = 2 }
}

namespace MQTTnet
{
    public sealed class MqttApplicationMessage
    {
        public string Topic { get; internal set; } = string.Empty;
        public byte[] Payload { get; internal set; } = [];
        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; internal set; }
        public bool Retain { get; internal set; }

        public string ConvertPayloadToString() => Encoding.UTF8.GetString(Payload);
    }

    public sealed class MqttApplicationMessageBuilder
    {
        private readonly MqttApplicationMessage _message = new();

        public MqttApplicationMessageBuilder WithTopic(string topic) { _message.Topic = topic; return this; }
        public MqttApplicationMessageBuilder WithPayload(string? payload) { _message.Payload = Encoding.UTF8.GetBytes(payload ?? string.Empty); return this; }
        public MqttApplicationMessageBuilder WithPayload(byte[]? payload) { _message.Payload = payload ?? []; return this; }
        public MqttApplicationMessageBuilder WithQualityOfServiceLevel(MqttQualityOfServiceLevel level) { _message.QualityOfServiceLevel = level; return this; }
        public MqttApplicationMessageBuilder WithRetainFlag(bool value = true) { _message.Retain = value; return this; }
        public MqttApplicationMessage Build() => _message;
    }

    public sealed class MqttApplicationMessageReceivedEventArgs : EventArgs
    {
        public MqttApplicationMessageReceivedEventArgs(MqttApplicationMessage message) => ApplicationMessage = message;
        public MqttApplicationMessage ApplicationMessage { get; }
    }
}
