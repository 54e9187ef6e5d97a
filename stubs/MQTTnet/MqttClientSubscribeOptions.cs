// Stand-in for MQTTnet's subscribe options, topic filters and subscribe result (MQTTnet 5 has no net48 asset).
using MQTTnet.Protocol;

namespace MQTTnet
{
    public sealed class MqttTopicFilter
    {
        public string Topic { get; internal set; } = string.Empty;
        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; internal set; }
    }

    public sealed class MqttTopicFilterBuilder
    {
        private readonly MqttTopicFilter _filter = new();
        public MqttTopicFilterBuilder WithTopic(string topic) { _filter.Topic = topic; return this; }
        public MqttTopicFilterBuilder WithQualityOfServiceLevel(MqttQualityOfServiceLevel level) { _filter.QualityOfServiceLevel = level; return this; }
        public MqttTopicFilter Build() => _filter;
    }

    public sealed class MqttClientSubscribeOptions
    {
        public List<MqttTopicFilter> TopicFilters { get; } = new();
    }

    public sealed class MqttClientSubscribeOptionsBuilder
    {
        private readonly MqttClientSubscribeOptions _options = new();

        public MqttClientSubscribeOptionsBuilder WithTopicFilter(Action<MqttTopicFilterBuilder> configure)
        {
            var builder = new MqttTopicFilterBuilder();
            configure(builder);
            _options.TopicFilters.Add(builder.Build());
            return this;
        }

        public MqttClientSubscribeOptions Build() => _options;
    }

    public enum MqttClientSubscribeResultCode { GrantedQoS0 = 0, GrantedQoS1 = 1, GrantedQoS2 = 2, UnspecifiedError = 0x80 }

    public sealed class MqttClientSubscribeResultItem
    {
        internal MqttClientSubscribeResultItem(MqttTopicFilter filter, MqttClientSubscribeResultCode code) { TopicFilter = filter; ResultCode = code; }
        public MqttTopicFilter TopicFilter { get; }
        public MqttClientSubscribeResultCode ResultCode { get; }
    }

    public sealed class MqttClientSubscribeResult
    {
        internal MqttClientSubscribeResult(IReadOnlyCollection<MqttClientSubscribeResultItem> items) => Items = items;
        public IReadOnlyCollection<MqttClientSubscribeResultItem> Items { get; }
    }
}
