/*
 * Settings for one plaintext broker and a consumer group: the group reads from the earliest
 * offset, reports each partition end, and sends with acks from all replicas.
 */
using Confluent.Kafka;
using Weltetor.Wildcat.Kafka;

namespace Example;

/// <summary>
/// The caller's settings for the library's clients: a plain-TCP broker and the caller's group.
/// </summary>
public class ClientSettings : IKafkaClientSettings
{
    public ClientSettings(string bootstrapServers, string groupId = "example")
    {
        // FillInConfig joins these addresses with commas, so a single address reaches the config
        // unchanged.
        BootstrapServers = new[] { bootstrapServers };
        GroupId = groupId;
    }

    public IEnumerable<string> BootstrapServers { get; }
    public string GroupId { get; }
    /// <summary>
    /// Empty strings make FillInConfig skip its SSL branch, and the same holds for SaslUsername and
    /// its SASL_SSL branch, so the connection stays plain TCP.
    /// </summary>
    public string SslCertificate { get; set; } = "";
    public SslEndpointIdentificationAlgorithm? SslEndpointIdentificationAlgorithm { get; set; }
    public string SaslUsername { get; set; } = "";
    public string SaslPassword { get; set; } = "";
    public SaslMechanism? SaslMechanism { get; set; }
    public string ClientId { get; set; } = "example";
    public Partitioner? Partitioner { get; set; }
    /// <summary>
    /// Program's consume loop counts these end-of-partition signals to know when to stop.
    /// </summary>
    public bool EnablePartitionEof { get; set; } = true;
    public TimeSpan? Timeout { get; set; }
    public int MaxConsumerBlockMs { get; set; }
    public bool EnableAutoCommit { get; set; }
    /// <summary>
    /// Earliest lets a group with no committed offset read messages that were produced before it
    /// subscribed, as Program does.
    /// </summary>
    public AutoOffsetReset? AutoOffsetReset { get; set; } = Confluent.Kafka.AutoOffsetReset.Earliest;
    public int? MessageSendMaxRetries { get; set; }
    public Acks? Acknowledgements { get; set; } = Acks.All;
    public int? MessageMaxBytes { get; set; }
    public IDictionary<string, string>? Configs { get; set; }
    public int MaxProducerQueue { get; set; } = 100;
}
