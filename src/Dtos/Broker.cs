/*
 * Copies a broker's id, host and port from Confluent metadata into an immutable object.
 */
using Confluent.Kafka;

namespace Weltetor.Wildcat.Kafka.Dtos
{
    internal class Broker : IBroker
    {
        public Broker(BrokerMetadata broker)
        {
            BrokerId = broker.BrokerId;
            Host = broker.Host;
            Port = broker.Port;
        }

        public int BrokerId { get; }

        public string Host { get; }

        public int Port { get; }
    }
}
