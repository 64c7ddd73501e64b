using System;
using System.Collections.Generic;
using Confluent.Kafka;

namespace Weltetor.Wildcat.Kafka;

/// <summary>
///     Defines a kafka client configuration.
/// </summary>
public interface IKafkaClientSettings
{
    /// <summary>
    ///     Gets the comma separated list of brokers including port number. I.e. localhost:9092.
    /// </summary>
    IEnumerable<string> BootstrapServers { get; }

    /// <summary>
    ///     Gets the group name.  This is required for producers/workers.
    /// </summary>
    string GroupId { get; }

    /// <summary>
    ///     Gets the SSL certificate location.
    /// </summary>
    string SslCertificate { get; }

    /// <summary>
    ///     Gets the SSL algorithm for validating certs.
    /// </summary>
    SslEndpointIdentificationAlgorithm? SslEndpointIdentificationAlgorithm { get; }

    /// <summary>
    ///     Gets the Sasl username.
    /// </summary>
    string SaslUsername { get; }

    /// <summary>
    ///     Gets the sasl password.
    /// </summary>
    string SaslPassword { get; }

    /// <summary>
    ///     Gets the sasl mechanism.  By default, this is plain.
    /// </summary>
    SaslMechanism? SaslMechanism { get; }

    /// <summary>
    ///     Gets the client identifier.
    /// </summary>
    string ClientId { get; }

    /// <summary>
    ///     Gets the type of partition.
    /// </summary>
    Partitioner? Partitioner { get; }

    /// <summary>
    ///     Gets if the client should stop at the end of a partition (consumer only).
    /// </summary>
    bool EnablePartitionEof { get; }

    /// <summary>
    ///     Gets the client timeout.
    /// </summary>
    TimeSpan? Timeout { get; }

    /// <summary>
    ///     Gets the max milliseconds a consumer should wait when consuming message (consumer only).  0 means don't wait.
    /// </summary>
    int MaxConsumerBlockMs { get; }

    /// <summary>
    ///     Gets if the consumer auto commits.  True is often not ideal as it could result in lost messages.
    /// </summary>
    bool EnableAutoCommit { get; }

    /// <summary>
    ///     Gets the auto offset reset state (consumers only).
    /// </summary>
    AutoOffsetReset? AutoOffsetReset { get; }

    /// <summary>
    ///     Gets the number of retries when sending messages (producers).
    /// </summary>
    int? MessageSendMaxRetries { get; }

    /// <summary>
    ///     Gets the message acknowledge ment kind (client).
    /// </summary>
    Acks? Acknowledgements { get; }

    /// <summary>
    ///     Gets the message max bytes.
    /// </summary>
    int? MessageMaxBytes { get; }

    /// <summary>
    ///     Gets any custom configurations.
    /// </summary>
    IDictionary<string, string>? Configs { get; }

    /// <summary>
    ///     Gets the maximum number of messages to keep in memory on the Producer if you're producing to many brokers.  Adjust
    ///     this to fine-tune the producer.
    /// </summary>
    int MaxProducerQueue { get; }
}
