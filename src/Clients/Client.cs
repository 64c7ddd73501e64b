using System;
using Confluent.Kafka;
using Serilog;

namespace Weltetor.Wildcat.Kafka.Clients;

/// <summary>
/// Base of the admin, producer and consumer clients: holds the logger, fills in the shared
/// settings and runs the dispose pattern.
/// </summary>
public abstract class Client : IDisposable
{
    protected Client(ILogger logger)
    {
        Logger = logger;
    }

    protected ILogger Logger { get; }

    /// <summary>
    /// Puts the connection, SSL, SASL, size and timeout settings onto the config; a setting that is
    /// null or empty leaves the config's value in place.
    /// </summary>
    protected T FillInConfig<T>(T config, IKafkaClientSettings kafkaClientSettings) where T : ClientConfig
    {
        config.BootstrapServers = string.Join(",", kafkaClientSettings.BootstrapServers);

        if (!string.IsNullOrEmpty(kafkaClientSettings.ClientId)) config.ClientId = kafkaClientSettings.ClientId;

        if (!string.IsNullOrEmpty(kafkaClientSettings.SslCertificate))
        {
            config.SecurityProtocol = SecurityProtocol.Ssl;
            config.SslCaLocation = kafkaClientSettings.SslCertificate;
        }

        if (kafkaClientSettings.SslEndpointIdentificationAlgorithm != null)
            config.SslEndpointIdentificationAlgorithm = kafkaClientSettings.SslEndpointIdentificationAlgorithm;

        // SASL credentials are sent over SSL.
        if (!string.IsNullOrEmpty(kafkaClientSettings.SaslUsername))
        {
            config.SecurityProtocol = SecurityProtocol.SaslSsl;
            config.SaslUsername = kafkaClientSettings.SaslUsername;
            config.SaslPassword = kafkaClientSettings.SaslPassword;
            config.SaslMechanism = kafkaClientSettings.SaslMechanism ?? SaslMechanism.Plain;
        }

        if (kafkaClientSettings.MessageMaxBytes != null) config.MessageMaxBytes = kafkaClientSettings.MessageMaxBytes;

        if (kafkaClientSettings.Timeout != null)
            config.SocketTimeoutMs = (int)kafkaClientSettings.Timeout.Value.TotalMilliseconds;

        return config;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }
}
